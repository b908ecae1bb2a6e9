/*
 * Builds two REST clients on first use, both pointed at the unified management service URI from
 * configuration and both sending through one shared bearer-token handler. The static constructor
 * sets the URI and handler before any Lazy factory can run, so each client is created with both
 * already set.
 */
using Microsoft.Azure.Portal.Configuration;
using Calranex.ACI.WAP.ApiClient;
using System;
using System.Net.Http;
using System.Threading;
using System.Web;
using Calranex.ACI.WAP.Contracts;
namespace Calranex.ACI.WAP.TenantExtension
{
    public static class ClientFactory
    {
        private static Uri tenantApiUri;
        private static BearerMessageProcessingHandler messageHandler;
        /// <summary>
        /// ExecutionAndPublication makes concurrent first callers share one instance, so each
        /// factory runs at most once.
        /// </summary>
        private static Lazy<ACIClient> aciRestClient = new Lazy<ACIClient>(() => { return new ACIClient(tenantApiUri, messageHandler); }, LazyThreadSafetyMode.ExecutionAndPublication);
        private static Lazy<TenantManagementClient> tenantApiRestClient = new Lazy<TenantManagementClient>(() => { return new TenantManagementClient(tenantApiUri, messageHandler); }, LazyThreadSafetyMode.ExecutionAndPublication);

        static ClientFactory()
        {
            tenantApiUri = new Uri(ConfigurationBase<AppManagementConfiguration>.Instance.RdfeUnifiedManagementServiceUri);
            messageHandler = new BearerMessageProcessingHandler(new System.Net.Http.WebRequestHandler());
        }

        public static ACIClient ACIClient
        {
            get
            {
                return aciRestClient.Value;
            }
        }

        public static TenantManagementClient TenantManagementClient
        {
            get
            {
                return tenantApiRestClient.Value;
            }
        }

    }
}
