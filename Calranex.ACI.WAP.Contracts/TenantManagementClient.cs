/*
 * Tenant-side WAP client built on ManagementClient, with read-only calls: it fetches one
 * subscription by ID, or the subscriptions of a user named in the principal-id header.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Contracts
{
    /// <summary>
    /// Client of the WAP tenant management API (the subscriptions of the signed-in tenant).
    /// </summary>
    public class TenantManagementClient : ManagementClient
    {
        public TenantManagementClient(Uri baseEndpoint, string bearerToken)
            : base(baseEndpoint, bearerToken)
        {
        }

        public TenantManagementClient(Uri baseEndpoint, MessageProcessingHandler handler)
            : base(baseEndpoint, handler)
        {
        }

        public Task<Subscription> GetSubscriptionAsync(string subscriptionId)
        {
            // The ID is placed into the path as given. For "abc" the request goes to
            // <base>/subscriptions/abc.
            return this.GetAsync<Subscription>(this.CreateRequestUri(string.Format(CultureInfo.InvariantCulture, "subscriptions/{0}", subscriptionId)));
        }

        public Task<SubscriptionList> ListSubscriptionsAsync(string userId)
        {
            // The userId travels in the x-ms-principal-id header, not in the URL.
            return this.GetAsync<SubscriptionList>(this.CreateRequestUri("subscriptions"), userId);
        }
    }
}
