/*
 * Data contracts for the quota and usage exchange between WAP and a resource provider. A
 * QuotaUpdateBatch carries a base quota and any add-on quotas, each a list of key/value settings,
 * plus the IDs of the subscriptions to update. The reply, QuotaUpdateResultBatch, lists the
 * subscriptions that were updated. UsageRecord and ServiceUsageSummary with its Usage entries
 * carry usage data. Every type uses the windowsazure XML namespace, and the Order values fix the
 * element order the DataContractSerializer writes and expects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calranex.ACI.WAP.Contracts.DataContracts
{
    /// <summary>
    /// One quota setting of a plan (key and value), as WAP sends it to a resource provider.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ServiceQuotaSetting
    {
        /// <summary>
        /// IsRequired makes deserialization fail when the Key element is absent, rather than
        /// leaving Key null.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public string Key { get; set; }

        [DataMember(Order = 1, IsRequired = true)]
        public string Value { get; set; }
    }

    /// <summary>
    /// The Name and ItemName give the XML shape of a list: a ServiceQuotaSettings element holding
    /// one ServiceQuotaSetting element per entry.
    /// </summary>
    [CollectionDataContract(Namespace = "http://schemas.microsoft.com/windowsazure", Name = "ServiceQuotaSettings", ItemName = "ServiceQuotaSetting")]
    public class ServiceQuotaSettingList : List<ServiceQuotaSetting>
    {
    }

    /// <summary>
    /// The quota WAP asks a resource provider to validate or apply for some subscriptions.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class QuotaUpdateBatch
    {
        [DataMember(Order = 0)]
        public ServiceQuotaSettingList BaseQuota { get; set; }

        [DataMember(Order = 1)]
        public IList<ServiceQuotaSettingList> AddOnQuotas { get; set; }

        [DataMember(Order = 2)]
        public IList<string> SubscriptionIdsToUpdate { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class QuotaUpdateResultBatch
    {
        [DataMember(Order = 1)]
        public IList<string> UpdatedSubscriptionIds { get; set; }
    }

    /// <summary>
    /// One usage record a resource provider reports to WAP.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class UsageRecord
    {
        /// <summary>
        /// These members have no Order, so the serializer writes them in alphabetical order of
        /// their names.
        /// </summary>
        [DataMember]
        public long EventId { get; set; }

        [DataMember]
        public DateTime StartTime { get; set; }

        [DataMember]
        public DateTime EndTime { get; set; }

        [DataMember]
        public string ServiceType { get; set; }

        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public IDictionary<string, string> Properties { get; set; }

        [DataMember]
        public IDictionary<string, string> Resources { get; set; }
    }

    /// <summary>
    /// The usage summary of one service for a subscription.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ServiceUsageSummary
    {
        [DataMember(Order = 0)]
        public string ServiceName { get; set; }

        [DataMember(Order = 1)]
        public string ServiceDisplayName { get; set; }

        [DataMember(Order = 2)]
        public bool RetrievedSuccessfully { get; set; }

        /// <summary>
        /// Order 4 follows Order 2. Gaps are allowed, because only the relative order of the values
        /// matters to the serializer.
        /// </summary>
        [DataMember(Order = 4)]
        public IList<Usage> Usages { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Usage
    {
        [DataMember(Order = 0)]
        public string DisplayName { get; set; }

        [DataMember(Order = 1)]
        public long CurrentValue { get; set; }

        [DataMember(Order = 2)]
        public long Limit { get; set; }

        [DataMember(Order = 3)]
        public string UnitDisplayName { get; set; }

        [DataMember(Order = 5)]
        public string GroupDisplayName { get; set; }
    }
}
