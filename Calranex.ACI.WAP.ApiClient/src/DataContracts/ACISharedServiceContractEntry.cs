/*
 * Extends a contract entry with its contract's name, status and description; the serializer writes
 * the inherited members first, then ContractName, Description and Status.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A shared-service contract with its entries.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ACISharedServiceContractEntry : ACIContractEntry
    {
        [DataMember]
        public string ContractName { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
