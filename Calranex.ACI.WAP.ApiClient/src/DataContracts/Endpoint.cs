/*
 * Describes one endpoint by name, EPG, MAC and IP address as a data contract of strings.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// An endpoint (VM network adapter) learnt in an EPG.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class Endpoint
    {
        /// <summary>
        /// Because the name starts lowercase, the XML element must be subscriptionId exactly, and
        /// in ordinal order it is written after all the other members.
        /// </summary>
        [DataMember]
        public string subscriptionId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ApName { get; set; }

        [DataMember]
        public string EpgName { get; set; }

        [DataMember]
        public string MacAddress { get; set; }

        [DataMember]
        public string IPAddress { get; set; }
    }
}
