namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The external connection (services: NAT, load balancer, internal load balancer) of an EPG.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class EPGExtInfo
    {
        /// <summary>The APIC node types of the service modes, in the order of EPGServicesModeType (NAT, LB, ILB).</summary>
        public static string[] EPGServicesModes = { "NAT", "LB", "ILB" };

        /// <summary>The APIC node attributes of the service devices: the two NAT modes and the reverse NAT of a load balancer.
        /// The last one is also the "rnat" token of ServicesMode.</summary>
        public static string[] ServiceDeviceModes = { "DynamicPAT", "StaticPAT", "RNAT" };

        /// <summary>
        /// The static arrays above are not data members and are never serialized. Only these
        /// properties travel.
        /// </summary>
        [DataMember]
        public string Tenant { get; set; }

        [DataMember]
        public string App { get; set; }

        [DataMember]
        public string Epg { get; set; }

        [DataMember]
        public string PlanId { get; set; }

        /// <summary>
        /// May hold the "rnat" token named by ServiceDeviceModes.
        /// </summary>
        [DataMember]
        public string ServicesMode { get; set; }

        /// <summary>
        /// One address per service mode, in the NAT, LB, ILB order of EPGServicesModes.
        /// </summary>
        [DataMember]
        public string NATIPAddress { get; set; }

        [DataMember]
        public string LBIPAddress { get; set; }

        [DataMember]
        public string ILBIPAddress { get; set; }
    }
}
