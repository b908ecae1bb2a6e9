namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A subnet of an EPG.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class EpgSubnet : BDSubnet
    {
        /// <summary>
        /// Written after every BDSubnet member, since base members come first.
        /// </summary>
        [DataMember]
        public string EpgName { get; set; }
    }
}
