using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Globalization;

namespace Calranex.ACI.WAP.ApiClient
{
    /// <summary>
    /// The Class <c>ACIClient</c>
    /// </summary>
    public partial class ACIClient 
    {
        /// <summary>
        /// Gets all ACI objects.
        /// </summary>
        /// <returns><c>List</c> of <c>ACIGenericObject</c></returns>
        public async Task<List<ACIGenericObject>> GetACIObjects()
        {
            var relativeUrl = "services/ACI/GetACIObjects";
            // With no placeholders this returns relativeUrl unchanged. Adding a literal brace to
            // the template would make it throw FormatException.
            var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl);
            Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);
            // ResponseContentRead makes the task finish only once the whole body is buffered, so
            // the read below does not wait on the network again.
            HttpResponseMessage response1 = await this.httpClient.GetAsync(absoluteUrl, HttpCompletionOption.ResponseContentRead);
            // The GET calls fail through EnsureSuccessStatusCode, which throws
            // HttpRequestException on any non-2xx status. The PUT and POST calls rely on
            // ValidateResponse instead, so callers may see different exceptions for the two
            // groups.
            response1.EnsureSuccessStatusCode();

            return await response1.Content.ReadAsAsync<List<ACIGenericObject>>();
        }

        /// <summary>
        /// Gets all ACI objects by object type.
        /// </summary>
        /// <param name="objectType">The ACI object type.</param>
        /// <returns><c>List</c> of <c>ACIGenericObject</c></returns> 
        public async Task<List<ACIGenericObject>> GetACIObjectsByType(string objectType)
        {
            var relativeUrl = "services/ACI/GetACIObjectsByType/{0}";
            // A null objectType is formatted as an empty string, giving
            // "services/ACI/GetACIObjectsByType/" with an empty last segment.
            var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl, objectType);
            Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);

            HttpResponseMessage response1 = await this.httpClient.GetAsync(absoluteUrl, HttpCompletionOption.ResponseContentRead);
            response1.EnsureSuccessStatusCode();

            return await response1.Content.ReadAsAsync<List<ACIGenericObject>>();
         }
        
        /// <summary>
        /// Gets all shared services being consumed by a tenant.
        /// </summary>
        /// <param name="planSrvc">The shared service being consumed by the tenant.</param>
        /// <returns> <c>List</c> of <c>TenantSharedServices</c> </returns>
        public async Task<List<TenantSharedService>> FindSharedServiceConsumers(SharedService planSrvc)
        {
            var relativeUrl = "services/ACI/FindSharedServiceConsumers";
            var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl);
            Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);

            // The lookup is sent as a PUT whose JSON body is planSrvc, and the consumer list comes
            // back in the response body.
            HttpResponseMessage response1 = await this.httpClient.PutAsJsonAsync(absoluteUrl.ToString(), planSrvc);
            ValidateResponse(response1);

            return await response1.Content.ReadAsAsync<List<TenantSharedService>>();
        }
 
 		/// <summary>
        /// Updates the network services being consumed by the tenant usng the custom shared service name.
        /// </summary>
		/// <param name="tenantPlan">The <c>ACITenantPlan</c></param>
        public async Task UpdateTenantConsumedServices(ACITenantPlan tenantPlan)
        {
            var relativeUrl = "services/ACI/UpdateTenantConsumedServices";
            var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl);
            Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);

			HttpResponseMessage response1 =
				await this.httpClient.PostAsJsonAsync(absoluteUrl.ToString(), tenantPlan);
			// The service's reply body is never read; the call only waits for the status check.
			ValidateResponse(response1);
		}
        
		/// <summary>
        /// Populate the filter entries of the shared service contract.
        /// </summary>
        /// <param name="query">The shared service query</param>
        /// <returns> <c>ACISharedServiceContractEntry</c></returns>
        public async Task<ACISharedServiceContractEntry> PopulateFilterForContract(ACISharedServiceContractQuery query)
        {
            var relativeUrl = "services/ACI/PopulateFilterForContract";
			var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl);
			Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);

	        HttpResponseMessage response1 =
		        await this.httpClient.PostAsJsonAsync(absoluteUrl.ToString(), query);
	        ValidateResponse(response1);

	        // The body is read only after ValidateResponse returns, so a failed status stops the
	        // call before any deserialization.
	        return (await response1.Content.ReadAsAsync<ACISharedServiceContractEntry>());
        }

        /// <summary>
        /// Gets the tenant plan.
        /// </summary>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="plan">The ACI tenant.</param>
        /// <returns><c>ACITenantPlan</c></returns>
        public async Task<ACITenantPlan> FindTenantPlan(string subscriptionId, ACITenantPlan plan)
        {            
			// The subscription id comes before "services" here, so "abc" gives
			// "abc/services/ACI/FindTenantPlan". FindConsumedContracts puts it after
			// "services/ACI/" instead, so keep each order when editing.
			var relativeUrl = "{0}/services/ACI/FindTenantPlan";
	        var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId); 
			Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl); 
 
			HttpResponseMessage response1 = await 
                this.httpClient.PostAsJsonAsync(absoluteUrl.ToString(), plan);
			ValidateResponse(response1);

			return (await response1.Content.ReadAsAsync<ACITenantPlan>());
        }
      
		/// <summary>
        /// Updates the shared services that tenant is consuming.
        /// </summary>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="plan">The ACI tenant plan.</param>
        /// <returns><c>ACITenantPlan</c></returns>
        public async Task<ACITenantPlan> UpdateConsumedSharedServices(string subscriptionId, ACITenantPlan plan)
        {            
			var relativeUrl = "{0}/services/ACI/UpdateConsumedSharedServices";
	        var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId);
            Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);

			HttpResponseMessage response1 = await 
				this.httpClient.PutAsJsonAsync(absoluteUrl.ToString(), plan);
			ValidateResponse(response1);

			return (await response1.Content.ReadAsAsync<ACITenantPlan>());
		}

        /// <summary>
        /// Gets All physical domains.
        /// </summary>
        /// <returns><c>List</c> of <c>string</c> </returns>
        public async Task<List<string>> ListAllPhysDomains()
        {
            Uri absoluteUrl = CreateRequestUri("services/ACI/ListAllPhysDomains");
            HttpResponseMessage response1 = await this.httpClient.GetAsync(absoluteUrl, HttpCompletionOption.ResponseContentRead);
            response1.EnsureSuccessStatusCode();
            return await response1.Content.ReadAsAsync<List<string>>();
        }

        /// <summary>
        /// Gets the contracts being consumed by the tenant
        /// for the respective subscription.
        /// </summary>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="contractScope">The contract scope to include in the result</param>
        /// <returns><c>List</c> of <c>ACIContractEntry</c></returns>
        public async Task<List<ACIContractEntry>> FindConsumedContracts(string subscriptionId, int contractScope = 1)
        {
            // Both values go into the path, so "abc" with scope 2 gives
            // "services/ACI/abc/FindConsumedContracts/2". The invariant culture keeps the integer
            // free of culture-specific signs or digits.
            var relativeUrl = "services/ACI/{0}/FindConsumedContracts/{1}";
            var serviceRelativeUrl = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, contractScope);
            Uri absoluteUrl = CreateRequestUri(serviceRelativeUrl);

            HttpResponseMessage response1 = await this.httpClient.GetAsync(absoluteUrl, HttpCompletionOption.ResponseContentRead);
            this.ValidateResponse(response1);

            return await response1.Content.ReadAsAsync<List<ACIContractEntry>>();
        }      
    }
}
