namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// A shared service of a plan: a provider contract and its rules.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class SharedService
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ContractDn { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Items must be plain ACIContractEntry. A derived ACISharedServiceContractEntry needs a
        /// known-type declaration, or serialization throws.
        /// </summary>
        [DataMember]
        public List<ACIContractEntry> Rules { get; set; }
    }
}
