using Calranex.ACI.WAP.ApiClient.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Globalization;

namespace Calranex.ACI.WAP.ApiClient
{
    public partial class ACIClient
    {

        #region HA config APIs
        /// <summary>
        /// Put operation on a HAConfiguration object via the WAP external services.
        /// </summary>
        /// <param name="HaConfig">The object to be put</param>
        /// <returns>The non-generic Task object for tracking the completion of the action</returns>
        public async Task UpdateHAConfiguration(HAConfiguration HaConfig)
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/UpdateHAConfiguration";
            // string.Format with no arguments returns the text unchanged, but a brace in
            // partialUrl would throw FormatException. The same holds for every method in this
            // file.
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // Update calls check the status through ValidateResponse instead of
            // EnsureSuccessStatusCode, which the read calls use.
            response = await httpClient.PutAsJsonAsync<HAConfiguration>(requestUri.ToString(), HaConfig);

            this.ValidateResponse(response);
        }
        #endregion HA config APIs


        #region LBDevice APIs

        /// <summary>
        /// Put operation on a LBDevice object via the WAP external services.
        /// </summary>
        /// <param name="device">The object to be put</param>
        /// <returns>The non-generic Task object for tracking the completion of the action</returns>
        public async Task UpdateLBDevice(LBDevice device)
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/UpdateLBDevice";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            response = await httpClient.PutAsJsonAsync<LBDevice>(requestUri.ToString(), device);

            this.ValidateResponse(response);
        }

        #endregion LBDevice APIs


        #region Opflex APIs
        /// <summary>
        /// Get client operation for Opflex information 
        /// </summary>
        /// <returns>The list of HostOpflexInfo object obtained</returns>
        public async Task<List<HostOpflexInfo>> GetOpflexInfo()
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/GetOpflexInfo";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // ResponseContentRead buffers the full body before this await completes, so the read
            // below works from memory.
            response = await httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseContentRead);

            // Throws HttpRequestException on any non-2xx status, before any attempt to deserialize
            // the body.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadAsAsync<List<HostOpflexInfo>>();

            return result;
        }

#pragma warning disable 1591
        public async Task OpflexUpdate(OpflexOperation opflexOperation)
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/OpflexUpdate";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // This body is sent as XML, unlike the JSON updates in this file, so OpflexOperation
            // must be serializable by the XML formatter.
            response = await httpClient.PostAsXmlAsync<OpflexOperation>(requestUri.ToString(), opflexOperation);

            this.ValidateResponse(response);
        }

#pragma warning restore 1591

        #endregion Opflex APIs

        #region ACI Plan APIs

        /// <summary>
        /// Get method for ACI Plans from WAP service
        /// </summary>
        /// <returns>List of ACI Plans</returns>
        public async Task<List<ACIPlan>> GetACIPlans()
        {
            HttpResponseMessage response;

            string partialUrl = "services/ACI/GetACIPlans";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // Same buffered GET pattern as GetOpflexInfo: the body is fully read before
            // deserialization.
            response = await httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadAsAsync<List<ACIPlan>>();

            return result;
        }

        /// <summary>
        /// Put method for ACI Plans
        /// </summary>
        /// <param name="sub">System ACI object</param>
        /// <returns>The non-generic Task object for tracking the completion of the action</returns>
        public async Task UpdateACIPlan(ACIPlan sub)
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/UpdateACIPlan";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // Sent as a PUT with the plan as the JSON body. The endpoint path carries no plan
            // identifier.
            response = await httpClient.PutAsJsonAsync<ACIPlan>(requestUri.ToString(), sub);

            this.ValidateResponse(response);
        }

        /// <summary>
        /// Delete method for ACI plans
        /// </summary>
        /// <param name="sub">System ACI object</param>
        /// <returns>The non-generic Task object for tracking the completion of the action</returns>
        public async Task DeleteACIPlan(ACIPlan sub)
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/DeleteACIPlan";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // Deletion is sent as a POST with the whole plan serialized as JSON in the body, so
            // the server gets the plan from that body rather than from the URL.
            response = await httpClient.PostAsJsonAsync<ACIPlan>(requestUri.ToString(), sub);

            this.ValidateResponse(response);
        }

        #endregion ACI Plan APIs

        #region ACIServicesResourcePool APIs

        /// <summary>
        /// Get client operation for ACIServicesResourcePool. 
        /// </summary>
        /// <returns>The list of ACIServicesResourcePool objects obtained</returns>
        public async Task<List<ACIServicesResourcePool>> GetACIServicesResourcePools()
        {

            HttpResponseMessage response;
            string partialUrl = "services/ACI/GetACIServicesResourcePools";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // Same buffered GET pattern as GetOpflexInfo: the body is fully read before
            // deserialization.
            response = await httpClient.GetAsync(requestUri, HttpCompletionOption.ResponseContentRead);

            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadAsAsync<List<ACIServicesResourcePool>>();

            return result;

        }

        #endregion ACIServicesResourcePool APIs

        /// <summary>
        /// Get client operation for an ACISharedServiceContractEntry
        /// </summary>
        /// <param name="query">The object that identifies the ACISharedServiceContractEntry being requested</param>
        /// <returns>The responding ACISharedServiceContractEntry object (if found)</returns>
        public async Task<ACISharedServiceContractEntry> ACISharedServiceContractQuery(ACISharedServiceContractQuery query)
        {
            HttpResponseMessage response;
            string partialUrl = "services/ACI/ACISharedServiceContractQuery";
            string startUrl = string.Format(CultureInfo.InvariantCulture, partialUrl);
            Uri requestUri = this.CreateRequestUri(startUrl);

            // The query is posted as XML, and the reply below is read with whichever formatter
            // matches the response content type.
            response = await httpClient.PostAsXmlAsync<ACISharedServiceContractQuery>(requestUri.ToString(), query);

            // A non-success status throws HttpRequestException here. An entry reported missing by
            // status code therefore surfaces as an exception, not a null result.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadAsAsync<ACISharedServiceContractEntry>();

            return result;
        }
    }

}
