/*
 * Data contract enum for the IP version, with IPv4 fixed at 0 so an unset field reads as IPv4.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum IPAddressFamily
    {
        [EnumMember]
        IPv4 = 0,
        [EnumMember]
        IPv6 = 1
    }
}
