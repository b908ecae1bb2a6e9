/*
 * Carries one bridge-domain subnet with BdDn and CtxDn beside the plain names. EpgSubnet derives
 * from it and adds EpgName, which the serializer writes after all the members here.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A subnet (gateway address) of a bridge domain.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class BDSubnet
    {
        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string BDName { get; set; }

        [DataMember]
        public string BdDn { get; set; }

        [DataMember]
        public string Ctx { get; set; }

        [DataMember]
        public string CtxDn { get; set; }

        /// <summary>
        /// Subnet is free text; nothing here parses or checks the address.
        /// </summary>
        [DataMember]
        public string Subnet { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string __PATH { get; set; }
    }
}
