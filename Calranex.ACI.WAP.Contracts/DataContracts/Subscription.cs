using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calranex.ACI.WAP.Contracts.DataContracts
{
    /// <summary>
    /// A WAP subscription as the WAP tenant and admin management APIs return it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Subscription
    {
        [DataMember(Order = 0)]
        public string SubscriptionID { get; set; }

        [DataMember(Order = 2)]
        public string AccountAdminLiveEmailId { get; set; }

        [DataMember(Order = 11)]
        public string PlanId { get; set; }
    }

    /// <summary>
    /// The subscriptions of a user, as the WAP tenant management API returns them.
    /// </summary>
    [CollectionDataContract(Namespace = "http://schemas.microsoft.com/windowsazure", Name = "Subscriptions", ItemName = "Subscription")]
    public class SubscriptionList : List<Subscription>
    {
    }
}
