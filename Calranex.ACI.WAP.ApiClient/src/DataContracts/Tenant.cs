/*
 * Ties a subscription to its account name and plan, with Configuration carried as one opaque
 * string; the members are written in the ordinal order AccountName, Configuration, PlanId,
 * SubscriptionId.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The tenant of a subscription, with its configuration.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Tenant
    {
        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string Configuration { get; set; }
    }
}
