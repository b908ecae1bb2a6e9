/*
 * Adds the current principal's bearer token to each outgoing HTTP request before the inner handler
 * sends it, and passes responses back unchanged.
 */
using Microsoft.WindowsAzure.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Calranex.ACI.WAP.TenantExtension
{
    public class BearerMessageProcessingHandler : MessageProcessingHandler
    {
        public BearerMessageProcessingHandler(HttpMessageHandler innerHandler) : base(innerHandler)
        {
        }

        protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string token = AuthenticationHelper.GetPrincipalBearerToken();
            // A null, empty or whitespace token leaves the request without an Authorization header
            // rather than sending an empty Bearer value.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            return request;
        }

        protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
        {
            return response;
        }
    }
}
