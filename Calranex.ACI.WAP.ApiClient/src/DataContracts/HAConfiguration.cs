namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The SCVMM servers of an HA pair.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class HAConfiguration
    {
        /// <summary>
        /// One string for several addresses. The producer picks the separator.
        /// </summary>
        [DataMember]
        public string ScvmmAddresses { get; set; }
    }
}
