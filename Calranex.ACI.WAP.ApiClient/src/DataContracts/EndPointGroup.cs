/*
 * Carries one EPG as the resource provider lists and creates it: owner, tenant, bridge domain, IP
 * pool, DNS and WINS settings, state and VLAN. With no Order set, the serializer uses ordinal name
 * order, so AccountName, Action and ApName come first, and __BD_PATH, __CTX_PATH and __PATH come
 * last.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// An endpoint group (EPG) of a tenant, as the resource provider lists and creates it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class EndPointGroup
    {
        [DataMember]
        public string SubscriptionId { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string TenantName { get; set; }

        [DataMember]
        public string ApName { get; set; }

        [DataMember]
        public string BDName { get; set; }

        [DataMember]
        public string Configuration { get; set; }

        [DataMember]
        public string OperState { get; set; }

        [DataMember]
        public string Subnet { get; set; }

        /// <summary>
        /// StartIP and EndIP are text; this type checks neither that they fall inside Subnet nor
        /// that StartIP comes before EndIP.
        /// </summary>
        [DataMember]
        public string StartIP { get; set; }

        [DataMember]
        public string EndIP { get; set; }

        [DataMember]
        public string DnsServers { get; set; }

        [DataMember]
        public string DnsSearchSuffix { get; set; }

        [DataMember]
        public string DnsSuffix { get; set; }

        [DataMember]
        public string WinsServers { get; set; }

        [DataMember]
        public string Health { get; set; }

        /// <summary>
        /// Vlan is an int and FeaturesSupported a uint, so each is 0 when its element is missing,
        /// and FeaturesSupported cannot hold a negative value.
        /// </summary>
        [DataMember]
        public int Vlan { get; set; }

        [DataMember]
        public string IsolationEnforced { get; set; }

        [DataMember]
        public uint FeaturesSupported { get; set; }

        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public string __PATH { get; set; }

        [DataMember]
        public string __BD_PATH { get; set; }

        [DataMember]
        public string __CTX_PATH { get; set; }
    }
}
