/*
 * Describes one VLAN range of an SCVMM cloud and stamp, with its status, as a data contract.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A VLAN range (namespace) of an SCVMM cloud.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class VlanNsUpdate
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string SCVMMCloud { get; set; }

        [DataMember]
        public string SCVMMStamp { get; set; }

        [DataMember]
        public string Status { get; set; }

        /// <summary>
        /// Start and End are text; this type neither parses them nor checks that Start is not above
        /// End.
        /// </summary>
        [DataMember]
        public string Start { get; set; }

        [DataMember]
        public string End { get; set; }
    }
}
