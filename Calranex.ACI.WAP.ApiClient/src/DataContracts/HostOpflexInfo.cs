namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The opflex state of one Hyper-V host.
    /// The members are declared in the order DataContractSerializer reads them (ordinal by name).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class HostOpflexInfo
    {
        /// <summary>
        /// Add members only in ordinal name order: ConnectedLeafs precedes ConnectionStatus ('e'
        /// &lt; 'i'), LastError precedes LastHB.
        /// </summary>
        [DataMember]
        public string ConnectedLeafs { get; set; }

        [DataMember]
        public string ConnectionStatus { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string LastError { get; set; }

        [DataMember]
        public string LastHB { get; set; }

        [DataMember]
        public string SCVMM { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string VtepIpAddress { get; set; }

        [DataMember]
        public string VtepMacAddress { get; set; }
    }
}
