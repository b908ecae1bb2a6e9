namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Asks for the filter entries of a shared-service contract.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACISharedServiceContractQuery
    {
        /// <summary>
        /// The wire name is "Contractdn" with a lower-case dn, unlike ContractDn in SharedService.
        /// </summary>
        [DataMember]
        public string Contractdn { get; set; }
    }
}
