/*
 * Wraps a subscription's ACI service actions as async calls. Each method builds a path of the form
 * "{subscriptionId}/services/ACI/{Action}" and passes it to CreateRequestUri with an empty second
 * argument. It then either hands the resulting URI to the shared GetAsync, PostAsync or PutAsync
 * helpers, or sends a JSON body through the shared httpClient and passes the reply to
 * ValidateResponse. No method here keeps state of its own, so the calls can be made in any order.
 * The subscription id is inserted as given, with no check for null or empty values.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.ApiClient
{
    /// <summary>
    /// A .NET client for calling the ACI APIs of Windows Azure Pack.
    /// </summary>
    public partial class ACIClient
    {
        public async Task<List<ACIContractEntry>> GetContractsList(string subscriptionId)
        {
            // For a subscription id "sub1" this yields "sub1/services/ACI/GetContracts"; every
            // other method builds its path the same way with its own action name.
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/GetContracts", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            return await GetAsync<List<ACIContractEntry>>(requestUrl);
        }

        public async Task<List<ACIL3ExtOut>> GetL3ExtOutsList(string subscriptionId)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/GetL3ExtOuts", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            return await GetAsync<List<ACIL3ExtOut>>(requestUrl);
        }

        public async Task UpdateSharedServiceContracts(string subscriptionId, ACISharedServiceContractEntry entry)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/UpdateSharedService", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            // The entry is serialized as JSON and sent with PUT. The awaited response is handed to
            // ValidateResponse without its body being read, so the method returns nothing on
            // success.
            var promise = this.httpClient.PutAsJsonAsync(requestUrl.ToString(), entry);
            var response = await promise;
            this.ValidateResponse(response);
        }

        public async Task UpdateRulesSharedServiceContract(string subscriptionId, SharedService service)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/UpdateSharedServiceRules", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            // Only the SharedService rules payload is sent, to its own action path, apart from the
            // shared service contract entry updated above.
            var promise = this.httpClient.PutAsJsonAsync(requestUrl.ToString(), service);
            var response = await promise;
            this.ValidateResponse(response);
        }

        public async Task UpdateContractEntry(string subscriptionId, ACIContractEntry entry)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/UpdateContractEntry", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            // This update sends POST with the entry as its JSON body, while the two shared service
            // updates above use PUT.
            var promise = this.httpClient.PostAsJsonAsync(requestUrl.ToString(), entry);
            var response = await promise;
            this.ValidateResponse(response);
        }

        public async Task<List<EndPointGroup>> GetEndpointGroupsInfo (string subscriptionId)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/ListEndPointGroups", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            return await GetAsync<List<EndPointGroup>>(requestUrl);
        }

        /// <summary>
        /// This overload targets the same ListEndPointGroups path as the one above. It sends the
        /// bridge domain as a POST body instead of issuing a plain GET, and reads the reply as the
        /// endpoint group list.
        /// </summary>
        public async Task<List<EndPointGroup>> GetEndpointGroupsInfo(string subscriptionId, BD TenantBD)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/ListEndPointGroups", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            return await PostAsync <List<EndPointGroup>, BD>(requestUrl, TenantBD);
        }

        public async Task AddEndPointGroup(string subscriptionId, EndPointGroup epgConfig)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/CreateEndPointGroup", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            // The group configuration is sent as the POST body, and no result is returned to the
            // caller.
            await this.PostAsync(requestUrl, epgConfig);
        }

        public async Task DeleteEndPointGroup(string subscriptionId, EndPointGroup epgConfig)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/DeleteEndpointGroup", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            // Removal is requested with PUT carrying the whole endpoint group as the body, not
            // with an HTTP DELETE.
            await this.PutAsync(requestUrl, epgConfig);
        }

        public async Task<List<Endpoint>> GetEndPointsInfo(string subscriptionId)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/ListEndpoints", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            return await GetAsync<List<Endpoint>>(requestUrl);
        }

        public async Task<List<LBConfiguration>> GetVnetsInfo(string subscriptionId)
        {
            var relativeUrl = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/ListVnets", subscriptionId);
            var requestUrl = this.CreateRequestUri(relativeUrl,"");
            // The ListVnets reply is deserialized as LBConfiguration entries, so callers receive
            // that type's fields for each item.
            return await GetAsync<List<LBConfiguration>>(requestUrl);
        }
    }
}
