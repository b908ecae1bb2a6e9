/*
 * Records one shared service that a subscription provides or consumes, keyed by subscription and
 * account, with its contract, EPG, status and Type.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A shared service (contract) that a tenant provides or consumes.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class TenantSharedService
    {
        /// <summary>
        /// Declaring the two-argument constructor removes the implicit parameterless one, so this
        /// empty one is what new TenantSharedService() relies on.
        /// </summary>
        public TenantSharedService()
        {
        }

        /// <summary>
        /// Fills only the owner, and the other members stay null until set. DataContractSerializer
        /// runs neither constructor when it reads.
        /// </summary>
        public TenantSharedService(string subscriptionId, string accountName)
        {
            this.SubscriptionId = subscriptionId;
            this.AccountName = accountName;
        }

        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ContractDn { get; set; }

        [DataMember]
        public string EpgName { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Type { get; set; }
    }
}
