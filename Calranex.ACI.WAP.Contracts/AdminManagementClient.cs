using System;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Contracts
{
    /// <summary>
    /// Client of the WAP admin management API: resource-provider registration and the subscriptions of all tenants.
    /// </summary>
    public class AdminManagementClient : ManagementClient
    {
        public AdminManagementClient(Uri baseEndpoint, MessageProcessingHandler handler)
            : base(baseEndpoint, handler)
        {
        }

        public Task<ResourceProvider> GetResourceProviderAsync(string name, string instanceId)
        {
            // Name and instance id become two path segments, as in
            // "resourceproviders/{name}/{instanceId}".
            return this.GetAsync<ResourceProvider>(this.CreateRequestUri(string.Format(CultureInfo.InvariantCulture, "resourceproviders/{0}/{1}", name, instanceId)));
        }

        /// <summary>
        /// Wraps the provider and its tests into one ResourceProviderVerification body and posts
        /// it.
        /// </summary>
        public Task<ResourceProviderVerificationResult> VerifyResourceProviderAsync(ResourceProvider resourceProvider, ResourceProviderVerificationTestList verificationTests)
        {
            var verification = new ResourceProviderVerification { ResourceProvider = resourceProvider, Tests = verificationTests };
            return this.SendAsync<ResourceProviderVerification, ResourceProviderVerificationResult>(this.CreateRequestUri("resourceproviderverification"), HttpMethod.Post, verification);
        }

        public Task<ResourceProvider> CreateResourceProviderAsync(ResourceProvider resourceProvider)
        {
            return this.SendAsync<ResourceProvider, ResourceProvider>(this.CreateRequestUri("resourceproviders"), HttpMethod.Post, resourceProvider);
        }

        /// <summary>
        /// Update uses PUT on the same per-instance path that GetResourceProviderAsync reads;
        /// create uses POST on the collection.
        /// </summary>
        public Task<ResourceProvider> UpdateResourceProviderAsync(string name, string instanceId, ResourceProvider resourceProvider)
        {
            return this.SendAsync<ResourceProvider, ResourceProvider>(this.CreateRequestUri(string.Format(CultureInfo.InvariantCulture, "resourceproviders/{0}/{1}", name, instanceId)), HttpMethod.Put, resourceProvider);
        }

        public Task<QueryResult<Subscription>> ListSubscriptionsAsync(Query query)
        {
            return this.GetAsync<QueryResult<Subscription>>(this.CreateRequestUri("subscriptions"));
        }

        public Task<QueryResult<Subscription>> ListPlanSubscriptionsAsync(string planId, Query query)
        {
            // The plan id is escaped for the query string, so "a b" is sent as "planId=a%20b"; a
            // null planId throws ArgumentNullException before any request is sent.
            return this.GetAsync<QueryResult<Subscription>>(this.CreateRequestUri("subscriptions", "planId=" + Uri.EscapeDataString(planId)));
        }
    }
}
