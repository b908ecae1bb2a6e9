namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// One entry (filter) of a connectivity contract between two EPGs.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACIContractEntry
    {
        /// <summary>
        /// Shows the protocol by its name (tcp, udp, icmp, icmpv6) where it was given by number.
        /// </summary>
        public void SetDisplay()
        {
            // Overwrites Protocol in place, so after this call the entry carries the display name
            // rather than the value it arrived with.
            this.Protocol = ACIClient.GetApicProtocol(this.Protocol);
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FromEpgName { get; set; }

        [DataMember]
        public string ToEpgName { get; set; }

        [DataMember]
        public string ToTenant { get; set; }

        [DataMember]
        public string L3ExtName { get; set; }

        [DataMember]
        public string EntryStatus { get; set; }

        [DataMember]
        public string Protocol { get; set; }

        /// <summary>
        /// The ports are kept as text. Parse them before comparing, since as strings "80" sorts
        /// after "443".
        /// </summary>
        [DataMember]
        public string dFromPort { get; set; }

        [DataMember]
        public string dToPort { get; set; }
    }
}
