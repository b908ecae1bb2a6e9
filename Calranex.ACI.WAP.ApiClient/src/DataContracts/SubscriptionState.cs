/*
 * Data contract enum for a subscription's status; implicit numbering makes Active 0 and the
 * default, Suspended 1 and DeletePending 2.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum SubscriptionState
    {
        [EnumMember]
        Active,

        [EnumMember]
        Suspended,

        [EnumMember]
        DeletePending
    }
}
