namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using Calranex.ACI.WAP.Contracts.DataContracts;

    /// <summary>
    /// A subscription as WAP notifies the resource provider of it (members in the order of WAP's resource-provider
    /// subscription contract).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Subscription
    {
        /// <summary>
        /// Explicit orders fix the element sequence. Orders 2 to 4 are left open, so a new member
        /// must take a value that keeps the WAP contract's sequence.
        /// </summary>
        [DataMember(Order = 0)]
        public string SubscriptionId { get; set; }

        [DataMember(Order = 1)]
        public string SubscriptionName { get; set; }

        [DataMember(Order = 5)]
        public IList<ServiceQuotaSetting> QuotaSettings { get; set; }

        [DataMember(Order = 6)]
        public string AdminId { get; set; }
    }
}
