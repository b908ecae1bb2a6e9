/*
 * Wraps a REST service's HTTP API in typed async methods, each building a URI under the "ACI"
 * prefix relative to BaseEndpoint. Every method uses the shared httpClient: GET for reads, POST or
 * PUT with a JSON body for updates. After each call, CheckErrors.CheckForResponseErrorsAsync is
 * awaited before any response body is read into the matching data contract. Credentials and
 * timeout are fixed once, in whichever constructor is used, and then apply to every request.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Collections.Generic;
using Calranex.ACI.WAP.ApiClient.Utils;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.ApiClient
{
    public partial class ACIClient
    {
        public Uri BaseEndpoint { get; set; }

        /// <summary>
        /// One instance serves every request method, so default headers and timeout set on it reach
        /// all calls made through this client.
        /// </summary>
        public  HttpClient httpClient;

        /// <summary>
        /// Sends all requests through the given handler, which can add credentials or other
        /// processing; this constructor sets no authorization header itself.
        /// </summary>
        public ACIClient(Uri baseEndpoint, MessageProcessingHandler handler)
        {
            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            BaseEndpoint = baseEndpoint;
            httpClient = new HttpClient(handler);
        }

        /// <summary>
        /// Every request carries an "Authorization: Bearer &lt;token&gt;" header from the client's
        /// default headers.
        /// </summary>
        public ACIClient(Uri baseEndpoint, String bearerToken, TimeSpan? timeout = null)
        {
            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            BaseEndpoint = baseEndpoint;            
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            // When no timeout is passed, HttpClient keeps its own default of 100 seconds.
            if (timeout != null)
                httpClient.Timeout = (TimeSpan)timeout;
        }

        /// <summary>
        /// Prefix of every relative path built below.
        /// </summary>
        public const string RegisteredServiceName = "ACI";

        public const string RegisteredPath = "services/ACI";

        public const string AdminSettings = "services/ACI/settings";

        /// <summary>
        /// Picks the message to report for a failed call; ex must not be null, since its properties
        /// are read without a check.
        /// </summary>
        public string GetPSCmdLetErrorId(Exception ex)
        {
                String ret = string.Empty;

                // A non-empty inner exception message is preferred over the wrapper's. For
                // example, an outer "One or more errors occurred." wrapping "Not Found" yields
                // "Not Found"; an empty or missing inner message falls back to the outer one.
                if (ex.InnerException != null && ex.InnerException.Message != string.Empty)
                {
                    ret = ex.InnerException.Message;
                }
                else
                {
                    ret = ex.Message;
                }

                return ret;
        }


        /// <summary>
        /// Reads the tenant list from "ACI/tenants" and deserializes it as end point groups.
        /// </summary>
        public async Task<List<EndPointGroup>> GetTenantList()
        {

            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/tenants");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            // The status check finishes before the body is read, so content is only parsed after
            // CheckErrors has handled the response.
            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        /// <summary>
        /// Returns the code of the first attribute in the "ACI/apicVersion" response.
        /// </summary>
        public async Task<string> GetApicVersion()
        {

            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/apicVersion");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            var result = await response.Content.ReadAsAsync<ACIObjectAttributes>();

            // An empty attributes list yields the literal "Not Available" instead of an exception;
            // extra entries after the first are ignored.
            if (result.attributes.Count > 0)
            {
                return result.attributes[0].code;
            }
            else
            {
                return "Not Available";
            }
         }

        #region VLAN Namespace Operations

        /// <summary>
        /// Reads the same "ACI/vlanNs" path that UpdateVlanNs posts to.
        /// </summary>
        public async Task<List<VlanNsUpdate>> GetVlanNs( string scvmm)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/vlanNs");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<VlanNsUpdate>>();
        }

        public async Task UpdateVlanNs(VlanNsUpdate VlanNs)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/vlanNs");
            // The namespace is serialized to JSON by the formatter and sent as the POST body.
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<VlanNsUpdate>(VlanNs, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }
        #endregion

        #region HA Operations

        /// <summary>
        /// Fetches the single HA pairing object from "ACI/haPairing".
        /// </summary>
        public async Task<HAConfiguration> GetHAConfiguration()
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/haPairing");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<HAConfiguration>();
        }

        #endregion

        #region ACIObject operations

        /// <summary>
        /// Always requests the fixed path "ACI/objects" and returns every object in the response.
        /// </summary>
        public async Task<List<ACIGenericObject>> GetACIObjects(String objectType)
        {
            String uriString =  RegisteredServiceName + "/objects";
            Uri endpoint = new Uri(BaseEndpoint, uriString);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIGenericObject>>();
        }

        #endregion

        #region Contract Operation

        public async Task<List<ACIContractEntry>> GetContracts(String subscriptionId)
        {
            // The subscription id is appended as given, e.g. "sub1" gives "ACI/contracts/sub1".
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/contracts/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIContractEntry>>();
        }

        public async Task<List<ACIL3ExtOut>> GetL3ExtOuts(String subscriptionId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/l3extouts/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIL3ExtOut>>();
        }

        public async Task UpdateSharedService(String subscriptionId, ACISharedServiceContractEntry entry)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/contracts/" + subscriptionId);
            // Posts to the same per-subscription contracts path that GetContracts reads from.
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<ACISharedServiceContractEntry>(entry, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        public async Task UpdateSharedServiceRules(String subscriptionId, SharedService service)
        {
            // For subscription "sub1" the rules are posted to "ACI/sharedServices/sub1/rules".
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/sharedServices/" + subscriptionId + "/rules");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<SharedService>(service, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }


        #endregion

        #region EPG Operations

        /// <summary>
        /// Without a subscription id, lists groups from "ACI/endpointgroups"; with one, only that
        /// subscription's path is used.
        /// </summary>
        public async Task<List<EndPointGroup>> ListEndPointGroups(String subscriptionId=null)
        {
            Uri endpoint = null;

            // Only null selects the unfiltered path; an empty string still takes the second branch
            // and yields "ACI/endpointgroups/".
            if(subscriptionId==null)
                endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups");
            else
                endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        /// <summary>
        /// Same path as the one-argument form for a given subscription, but sent as a POST carrying
        /// the bridge domain as a JSON body, and the response is read as a group list.
        /// </summary>
        public async Task<List<EndPointGroup>> ListEndPointGroups(String subscriptionId, BD TenantBD)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.PostAsync(endpoint, new ObjectContent<BD>(TenantBD, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        public async Task CreateEndPointGroup(String subscriptionId, EndPointGroup epgConfig)
        {
            // Creation goes by PUT to the "/create" suffix under the subscription's endpoint group
            // path, with the group as the JSON body.
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId + "/create");
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<EndPointGroup>(epgConfig, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        public async Task DeleteEndpointGroup(String subscriptionId, EndPointGroup epgConfig)
        {
            // Deletion also uses PUT, not DELETE, sending the full group as JSON to the "/delete"
            // suffix.
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId + "/delete");
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<EndPointGroup>(epgConfig, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        #region Endpoint Operations

        /// <summary>
        /// Lists the endpoints under "ACI/endpoints/" followed by the subscription id.
        /// </summary>
        public async Task<List<Endpoint>> ListEndpoints(String subscriptionId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpoints/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<Endpoint>>();
        }

        #endregion


    }
}
