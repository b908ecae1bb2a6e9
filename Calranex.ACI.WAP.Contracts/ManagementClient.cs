/*
 * Common base of the WAP management API clients. Each request is built from a path resolved
 * against BaseEndpoint. It carries an XML body when one is given, and an x-ms-principal-id header
 * when a user is named. A successful response is read into the requested type. A failed one
 * becomes a ManagementClientException built from the response's error body, or from the status
 * line when that body cannot be read. Authentication comes either from a message handler the
 * caller passes in or from a bearer token set as a default header.
 */
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Contracts
{
    /// <summary>
    /// What the WAP admin and tenant management clients share: the HTTP client, XML bodies (DataContractSerializer,
    /// as WAP's management API speaks) and the error rule (a failed call becomes a ManagementClientException).
    /// </summary>
    public abstract class ManagementClient
    {
        private const string PrincipalIdHeader = "x-ms-principal-id";

        private readonly HttpClient httpClient;

        protected ManagementClient(Uri baseEndpoint, MessageProcessingHandler handler)
        {
            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            this.BaseEndpoint = baseEndpoint;
            // A null handler gives a plain HttpClient, with no extra processing of messages.
            this.httpClient = handler == null ? new HttpClient() : new HttpClient(handler);
        }

        /// <summary>
        /// Chains to the handler constructor with no handler, then sets the token as the default
        /// Authorization header, so every request carries it.
        /// </summary>
        protected ManagementClient(Uri baseEndpoint, string bearerToken)
            : this(baseEndpoint, (MessageProcessingHandler)null)
        {
            this.httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        public Uri BaseEndpoint { get; private set; }

        protected Uri CreateRequestUri(string relativePath, string queryString = "")
        {
            var uriBuilder = new UriBuilder(new Uri(this.BaseEndpoint, relativePath));
            uriBuilder.Query = queryString;
            return uriBuilder.Uri;
        }

        protected Task<T> GetAsync<T>(Uri requestUri, string userId = null)
        {
            return this.SendAsync<object, T>(requestUri, HttpMethod.Get, null, userId);
        }

        protected async Task<TOutput> SendAsync<TInput, TOutput>(Uri requestUri, HttpMethod method, TInput body, string userId = null)
        {
            // With a null body the request has no content. This is the case for every GET made
            // through GetAsync.
            var message = new HttpRequestMessage(method, requestUri);
            if (body != null)
            {
                message.Content = new ObjectContent<TInput>(body, new XmlMediaTypeFormatter());
            }

            if (!string.IsNullOrEmpty(userId))
            {
                message.Headers.Add(PrincipalIdHeader, userId);
            }

            // The response is disposed once its body has been read or the exception has been
            // built.
            using (HttpResponseMessage response = await this.httpClient.SendAsync(message))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw await CreateExceptionAsync(response);
                }

                // ReadAsAsync picks a formatter from the response's content type, so both XML and
                // JSON replies can be read into TOutput.
                return await response.Content.ReadAsAsync<TOutput>();
            }
        }

        private static async Task<ManagementClientException> CreateExceptionAsync(HttpResponseMessage response)
        {
            // These defaults stand when the error body is empty or cannot be read as a
            // ManagementServiceError.
            string errorCode = "UnknownError";
            string message = response.ReasonPhrase;
            try
            {
                var error = await response.Content.ReadAsAsync<ManagementServiceError>();
                if (error != null)
                {
                    errorCode = error.Code;
                    message = error.Message;
                }
            }
            catch (Exception)
            {
                // No error body WAP's formatters read: the status line tells the error.
            }

            return new ManagementClientException(response.StatusCode, errorCode, message);
        }
    }
}
