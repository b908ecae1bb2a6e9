using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calranex.ACI.WAP.Contracts.DataContracts
{
    /// <summary>
    /// A resource provider registered with WAP.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ResourceProvider
    {
        /// <summary>
        /// The Order values fix the element order on the wire, and gaps such as 6, 10 and 12 are
        /// allowed; renumbering changes the XML the service receives. IsRequired makes
        /// deserialization fail when Name is absent.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Order = 1)]
        public string DisplayName { get; set; }

        [DataMember(Order = 2)]
        public string InstanceId { get; set; }

        /// <summary>
        /// The bool and int members always serialize, defaulting to false or 0 when unset.
        /// </summary>
        [DataMember(Order = 3)]
        public bool Enabled { get; set; }

        [DataMember(Order = 4)]
        public bool PassThroughEnabled { get; set; }

        [DataMember(Order = 5)]
        public bool AllowAnonymousAccess { get; set; }

        [DataMember(Order = 7)]
        public ResourceProviderEndpoint AdminEndpoint { get; set; }

        [DataMember(Order = 8)]
        public TenantEndpoint TenantEndpoint { get; set; }

        [DataMember(Order = 9)]
        public ResourceProviderEndpoint UsageEndpoint { get; set; }

        [DataMember(Order = 11)]
        public ResourceProviderEndpoint NotificationEndpoint { get; set; }

        [DataMember(Order = 13)]
        public string InstanceDisplayName { get; set; }

        [DataMember(Order = 14)]
        public int MaxQuotaUpdateBatchSize { get; set; }
    }

    /// <summary>
    /// Where WAP forwards the calls of one kind to a resource provider, and how it signs in there.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ResourceProviderEndpoint
    {
        /// <summary>
        /// A reply without ForwardingAddress fails to deserialize because of IsRequired.
        /// </summary>
        [DataMember(Order = 0, IsRequired = true)]
        public Uri ForwardingAddress { get; set; }

        [DataMember(Order = 1)]
        public AuthenticationMode AuthenticationMode { get; set; }

        [DataMember(Order = 2)]
        public string AuthenticationUsername { get; set; }

        [DataMember(Order = 3)]
        public string AuthenticationPassword { get; set; }
    }

    /// <summary>
    /// The tenant endpoint of a resource provider, with the URI templates WAP maps tenant calls with.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class TenantEndpoint : ResourceProviderEndpoint
    {
        /// <summary>
        /// The base class members (orders 0 to 3) are written first, then these two, so their
        /// orders 4 and 5 continue the base numbering.
        /// </summary>
        [DataMember(Order = 4)]
        public string SourceUriTemplate { get; set; }

        [DataMember(Order = 5)]
        public string TargetUriTemplate { get; set; }
    }

    /// <summary>
    /// The members serialize by name, so renaming one changes the value sent.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public enum AuthenticationMode
    {
        [EnumMember]
        None,

        [EnumMember]
        Basic,

        [EnumMember]
        Windows,
    }

    /// <summary>
    /// One URI that WAP calls to verify a resource provider before registering it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ResourceProviderVerificationTest
    {
        [DataMember(Order = 0)]
        public Uri TestUri { get; set; }

        [DataMember(Order = 1)]
        public bool IsAdmin { get; set; }
    }

    /// <summary>
    /// Serializes as a Tests element holding one Test element per entry.
    /// </summary>
    [CollectionDataContract(Namespace = "http://schemas.microsoft.com/windowsazure", Name = "Tests", ItemName = "Test")]
    public class ResourceProviderVerificationTestList : List<ResourceProviderVerificationTest>
    {
    }

    /// <summary>
    /// The body of a verification request: the resource provider and the tests to run against it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ResourceProviderVerification
    {
        [DataMember(Order = 0)]
        public ResourceProvider ResourceProvider { get; set; }

        [DataMember(Order = 1)]
        public ResourceProviderVerificationTestList Tests { get; set; }
    }

    [DataContract(Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ResourceProviderVerificationResult
    {
        [DataMember(Order = 0)]
        public bool HasFailures { get; set; }
    }

    /// <summary>
    /// The error body the WAP management APIs answer a failed call with.
    /// </summary>
    [DataContract(Name = "Error", Namespace = "http://schemas.microsoft.com/windowsazure")]
    public class ManagementServiceError
    {
        [DataMember(Order = 0)]
        public string Code { get; set; }

        [DataMember(Order = 1)]
        public string Message { get; set; }
    }
}
