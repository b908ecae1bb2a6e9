/*
 * Data contract enum for the provisioning stage of a subscription. No values are set, so members
 * number from 0 in declaration order and Provisioned is the default of an unset field.
 */
namespace Calranex.ACI.WAP.ApiClient.DataContracts
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum SubscriptionLifecycleState
    {
        [EnumMember]
        Provisioned,

        [EnumMember]
        Provisioning,

        [EnumMember]
        Updating,

        [EnumMember]
        Deleting,

        [EnumMember]
        Deleted,

        [EnumMember]
        OutOfSync
    }
}
