namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The APIC connection settings of the resource provider and of the Apic VMM Service.
    /// The members are declared in the order DataContractSerializer reads them (ordinal by name),
    /// so that XML written in declaration order (013 cmdlets) is read whole by the service (005).
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class AdminSettings
    {
        /// <summary>
        /// Add new members in ordinal name order too. Lower-case certificateSubjectName sorts after
        /// Username ordinally ('c' &gt; 'U'), so it stays last.
        /// </summary>
        [DataMember]
        public string ApicAddresses { get; set; }

        [DataMember]
        public string ConnectionStatus { get; set; }

        [DataMember]
        public string EndpointAddress { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string certificateSubjectName { get; set; }
    }
}
