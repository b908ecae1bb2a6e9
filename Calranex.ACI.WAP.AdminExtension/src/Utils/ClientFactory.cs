using Microsoft.Azure.Portal.Configuration;
using Calranex.ACI.WAP.ApiClient;
using System;
using System.Threading;
using Calranex.ACI.WAP.Contracts;
using BearerMessageProcessingHandler = Calranex.ACI.WAP.TenantExtension.BearerMessageProcessingHandler;

namespace Calranex.ACI.WAP.AdminExtension
{
    /// <summary>
    /// The clients of the admin extension: the ACI resource provider and the WAP admin API, both reached through the
    /// WAP admin API (services/ACI/... is forwarded to the registered resource provider), with the admin's bearer token.
    /// </summary>
    public static class ClientFactory
    {
        private static Uri adminApiUri;
        private static BearerMessageProcessingHandler messageHandler;
        /// <summary>
        /// The factories read adminApiUri and messageHandler only on the first .Value, after the
        /// static constructor has set them. ExecutionAndPublication builds exactly one client even
        /// if the first accesses are concurrent.
        /// </summary>
        private static Lazy<ACIClient> aciRestClient = new Lazy<ACIClient>(() => { return new ACIClient(adminApiUri, messageHandler); }, LazyThreadSafetyMode.ExecutionAndPublication);
        private static Lazy<AdminManagementClient> adminApiRestClient = new Lazy<AdminManagementClient>(() => { return new AdminManagementClient(adminApiUri, messageHandler); }, LazyThreadSafetyMode.ExecutionAndPublication);

        static ClientFactory()
        {
            adminApiUri = new Uri(ConfigurationBase<OnPremPortalConfiguration>.Instance.RdfeAdminUri);
            // Both clients share this one handler, which attaches the admin's bearer token.
            messageHandler = new BearerMessageProcessingHandler(new System.Net.Http.WebRequestHandler());
        }

        public static ACIClient ACIClient
        {
            get
            {
                return aciRestClient.Value;
            }
        }

        public static AdminManagementClient AdminManagementClient
        {
            get
            {
                return adminApiRestClient.Value;
            }
        }
    }
}
