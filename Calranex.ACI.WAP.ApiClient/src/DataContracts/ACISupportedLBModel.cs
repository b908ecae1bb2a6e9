/*
 * Data contract enum of load balancer models with explicit values, where UNKNOWN at 0 is what an
 * unset field holds.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum ACISupportedLBModel
    {
        [EnumMember]
        UNKNOWN = 0,
        [EnumMember]
        VPX = 1,
        [EnumMember]
        SDX = 2,
        [EnumMember]
        BIGIP = 3
    }
}
