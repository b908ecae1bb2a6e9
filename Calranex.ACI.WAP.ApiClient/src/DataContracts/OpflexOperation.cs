namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// An operation on the opflex agent of a host.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class OpflexOperation
    {
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// A free string, with no check on the operation named.
        /// </summary>
        [DataMember]
        public string Operation { get; set; }
    }
}
