/*
 * Describes one NAT rule of an EPG, addressed by Tenant, App, Epg and PlanId, as a data contract
 * of strings.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A NAT rule of an EPG.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class EPG_NAT_Rule
    {
        [DataMember]
        public string Tenant { get; set; }

        [DataMember]
        public string App { get; set; }

        [DataMember]
        public string Epg { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string RuleName { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        /// <summary>
        /// Addresses and ports are all strings, so a port such as "8080" is not range-checked here,
        /// and an empty value passes through unchanged.
        /// </summary>
        [DataMember]
        public string SourceIP { get; set; }

        [DataMember]
        public string SourcePort { get; set; }

        [DataMember]
        public string DestIP { get; set; }

        [DataMember]
        public string DestPort { get; set; }
    }
}
