/*
 * Carries one VRF of a subscription's tenant, with its status, health and bridge-domain count, as
 * a data contract of strings only.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A VRF (context) of a tenant.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Ctx
    {
        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Health { get; set; }

        /// <summary>
        /// The count is text, so code that compares or sums it must parse it first, for example "3"
        /// to 3.
        /// </summary>
        [DataMember]
        public string BD_Count { get; set; }

        [DataMember]
        public string __PATH { get; set; }
    }
}
