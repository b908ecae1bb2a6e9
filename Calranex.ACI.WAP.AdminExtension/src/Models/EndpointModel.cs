using Calranex.ACI.WAP.Contracts.DataContracts;
using System;

namespace Calranex.ACI.WAP.AdminExtension.Models
{
    /// <summary>
    /// The admin settings page: where the ACI resource provider is and the credentials WAP calls it with, the APIC
    /// addresses and certificate given to the resource provider, and which of the two parts the page changed.
    /// </summary>
    public class EndpointModel
    {
        /// <summary>
        /// Base address of the resource provider. ToEndpoint trims a trailing '/', and the result
        /// must parse as an absolute URI, or new Uri throws.
        /// </summary>
        public string EndpointAddress { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string ApicAddresses { get; set; }

        public string CertificateSubjectName { get; set; }

        public int adminSettingsFlags { get; set; }

        /// <summary>
        /// The endpoint that WAP forwards admin calls (services/ACI/...) to: the resource provider's admin path.
        /// </summary>
        public ResourceProviderEndpoint ToAdminEndpoint(string resourceProvider, string resourcePlanID)
        {
            // The admin path is the base plus "/" + resourceProvider. FromResourceProviderEndpoint
            // relies on this when it drops the last segment.
            return this.ToEndpoint(new ResourceProviderEndpoint(), resourceProvider);
        }

        /// <summary>
        /// The endpoint that WAP forwards tenant calls ({subscriptionId}/services/ACI/...) to.
        /// </summary>
        public TenantEndpoint ToTenantEndpoint(string resourceProvider, string resourcePlanID)
        {
            TenantEndpoint endpoint = this.ToEndpoint(new TenantEndpoint(), null);
            // No path is appended for tenants, so a call to "{subid}/services/ACI/networks" is
            // forwarded to "subscriptions/{subid}/networks" under the bare address.
            endpoint.SourceUriTemplate = "{subid}/services/ACI/{*path}";
            endpoint.TargetUriTemplate = "subscriptions/{subid}/{*path}";
            return endpoint;
        }

        /// <summary>
        /// The endpoint that WAP sends its subscription and plan notifications to (the admin path).
        /// </summary>
        public ResourceProviderEndpoint ToNotificationEndpoint(string resourceProvider, string resourcePlanID)
        {
            return this.ToEndpoint(new ResourceProviderEndpoint(), resourceProvider);
        }

        /// <summary>
        /// The endpoint that WAP asks for usage data.
        /// </summary>
        public ResourceProviderEndpoint ToUsageEndpoint(string resourceProvider, string resourcePlanID)
        {
            // Usage always goes to "/usage", whatever resourceProvider is.
            return this.ToEndpoint(new ResourceProviderEndpoint(), "usage");
        }

        /// <summary>
        /// The settings of a registered resource provider, from its admin endpoint (the address without its admin path).
        /// </summary>
        public static EndpointModel FromResourceProviderEndpoint(ResourceProviderEndpoint endpoint)
        {
            // This undoes ToAdminEndpoint. "X/aci/" trims to "X/aci", and cutting at the last '/'
            // gives "X". The APIC fields and the flags are left unset.
            string address = endpoint.ForwardingAddress.ToString().TrimEnd('/');
            return new EndpointModel
            {
                EndpointAddress = address.Substring(0, address.LastIndexOf('/')),
                Username = endpoint.AuthenticationUsername,
                Password = endpoint.AuthenticationPassword
            };
        }

        /// <summary>
        /// Shared by all To* methods. A base "X/" with path "usage" forwards to "X/usage", and a
        /// null path keeps the bare "X". A null EndpointAddress throws at TrimEnd.
        /// </summary>
        private T ToEndpoint<T>(T endpoint, string path) where T : ResourceProviderEndpoint
        {
            string address = this.EndpointAddress.TrimEnd('/');
            endpoint.ForwardingAddress = new Uri(path == null ? address : address + "/" + path);
            endpoint.AuthenticationMode = AuthenticationMode.Basic;
            endpoint.AuthenticationUsername = this.Username;
            endpoint.AuthenticationPassword = this.Password;
            return endpoint;
        }
    }
}
