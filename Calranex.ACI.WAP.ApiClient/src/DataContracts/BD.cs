/*
 * Carries one bridge domain with its owner, Ctx name, health, EPG count and subnets as a data
 * contract; the count and the health travel as text.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A bridge domain of a tenant.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class BD
    {
        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Ctx { get; set; }

        [DataMember]
        public string Health { get; set; }

        [DataMember]
        public string EPG_Count { get; set; }

        /// <summary>
        /// Holds full BDSubnet items. When the element is absent, the list is null after
        /// deserialization, not empty.
        /// </summary>
        [DataMember]
        public List<BDSubnet> SubnetGatewayList { get; set; }

        [DataMember]
        public string __PATH { get; set; }
    }
}
