namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum ACISupportedLBMfctr
    {
        [EnumMember]
        UNKNOWN = 0,
        [EnumMember]
        CITRIX = 1,
        [EnumMember]
        F5 = 2,

        // The names the resource provider uses for the same values.
        Invalid = UNKNOWN,
        /// <summary>
        /// The aliases have no EnumMember, so the wire names stay UNKNOWN and CITRIX. F5 has no
        /// alias.
        /// </summary>
        Citrix = CITRIX
    }
}
