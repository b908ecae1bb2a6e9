/*
 * Carries one load-balancer virtual server of an EPG: where it lives, its Vip and ports, protocol,
 * Monitor and Method, and the Dips behind it.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A load-balancer virtual server of an EPG.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class LBConfiguration
    {
        /// <summary>
        /// The lowercase subscriptionId must match that exact element name, and it sorts after
        /// every uppercase member in serialization order.
        /// </summary>
        [DataMember]
        public string subscriptionId { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        [DataMember]
        public string TenantName { get; set; }

        [DataMember]
        public string ApName { get; set; }

        [DataMember]
        public string EpgName { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Vip { get; set; }

        [DataMember]
        public string Port { get; set; }

        [DataMember]
        public string SvrPort { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        [DataMember]
        public string Monitor { get; set; }

        [DataMember]
        public string Method { get; set; }

        /// <summary>
        /// Dips is a list and DipsDisplay a separate string; nothing here keeps them in step, and
        /// Dips is null when it is absent from the XML.
        /// </summary>
        [DataMember]
        public List<string> Dips { get; set; }

        [DataMember]
        public string DipsDisplay { get; set; }

        [DataMember]
        public string Act { get; set; }
    }
}
