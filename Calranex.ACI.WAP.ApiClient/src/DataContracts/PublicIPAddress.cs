namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A public IP address of a VRF, granted to an EPG.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class PublicIPAddress
    {
        [DataMember]
        public string Tenant { get; set; }

        [DataMember]
        public string VRF { get; set; }

        [DataMember]
        public string InternalName { get; set; }

        [DataMember]
        public string IPAddress { get; set; }

        /// <summary>
        /// Serialized whole, with its own addresses. Null when absent from the XML.
        /// </summary>
        [DataMember]
        public EPGExtInfo EpgInfo { get; set; }
    }
}
