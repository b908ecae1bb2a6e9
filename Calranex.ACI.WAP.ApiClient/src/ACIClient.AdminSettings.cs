/*
 * Wraps REST calls for admin settings, tenant endpoint groups, APIC version, VLAN namespaces and
 * HA configuration, all sent through the instance's shared httpClient. Each method builds its URI
 * with CreateRequestUri, sends one request, and then either deserializes the response body or, for
 * updates, only checks the status. The read methods and the admin-settings update fail through
 * EnsureSuccessStatusCode. The VLAN namespace and HA updates go through ValidateResponse instead,
 * so the HttpRequestException they throw carries the server's error text.
 */
namespace Calranex.ACI.WAP.ApiClient
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Diagnostics;
    using Calranex.ACI.Utils.Logger;
    using Calranex.ACI.WAP.ApiClient.DataContracts;

    public partial class ACIClient
    {
        /// <summary>
        /// Throws HttpRequestException for any non-success status, using the response body as the
        /// message; on success it returns without touching the body. The body is read by blocking
        /// on the async read.
        /// </summary>
        private void ValidateResponse(HttpResponseMessage response)
        {
            // Check if failed
            if (!response.IsSuccessStatusCode)
            {
                string err = response.Content.ReadAsStringAsync().Result;
                // The prefix is local time, process id and managed thread id, then the method name
                // between double bars, so log lines from concurrent calls can be told apart.
                string errPrefix = String.Format("{0}-{1}-{2}||{3}|| ", DateTime.Now, Process.GetCurrentProcess().Id.ToString(), Thread.CurrentThread.ManagedThreadId.ToString(),"ValidateResponse");
                try
                {
                    Logger.Writeline("{0} Error: {1}", errPrefix, err);
                    if (!string.IsNullOrEmpty(err))
                    {
                        // Strips the XML error wrapper so only the message text remains, e.g.
                        // "<Error><Message>Bad VLAN</Message></Error>" becomes "Bad VLAN".
                        err = err.Replace("<Error><Message>", "");
                        err = err.Replace("</Message></Error>", "");
                    }
                    else
                    {
                        // With an empty body the message is built from the status instead, e.g. a
                        // 404 gives " Request failed with Http Status Code: NotFound. Not Found".
                        err = " Request failed with Http Status Code: " + response.StatusCode;
                        if(!string.IsNullOrEmpty(response.ReasonPhrase))
                        {
                            err = err + ". " + response.ReasonPhrase;
                        }
                        Logger.Writeline("{0} Content is empty, Error: {1}", errPrefix, err);
                    }
                    
                }
                catch (Exception e)
                {
                    // A failure while logging or trimming is only logged; the throw below still
                    // runs with err as it stood at that point.
                    Logger.Writeline("{0} Exception Message: {1}, Exception details : \n {2}",errPrefix, e.Message, e.ToString());
                }
                throw new HttpRequestException(err);
            }
        }

        private Uri CreateRequestUri(string relativePath, string queryString = "")
        {
            var endpoint = new Uri(BaseEndpoint, relativePath);
            var uriBuilder = new UriBuilder(endpoint);
            uriBuilder.Query = queryString;
            return uriBuilder.Uri;
        }

        public async Task<AdminSettings> GetAdminSettingsAsync()
        {
            var reqUri = CreateRequestUri(AdminSettings);
            Logger.Writeline("==> ACIClient: GetAdminSettingsAsync : URI: " + reqUri);
            var response = await httpClient.GetAsync(reqUri);

            // Throws on a non-success status before the body is deserialized, so no server error
            // text reaches the caller.
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<AdminSettings>();
        }

        public async Task UpdateAdminSettingsAsync(AdminSettings newSettings)
        {
            var reqUri = CreateRequestUri(AdminSettings);
            Logger.Writeline("==> ACIClient: UpdateAdminSettingsAsync : URI: " + reqUri);
            // newSettings is serialized as JSON into the PUT body; nothing is read back from the
            // response.
            var response = await httpClient.PutAsJsonAsync(reqUri.ToString(), newSettings);

            response.EnsureSuccessStatusCode();
        }

        public async Task<List<EndPointGroup>> GetEPgsBasedOnTyperAsync()
        {
            string realPath = "services/ACI/GetTenantList";
            var relativePath = String.Format(CultureInfo.InvariantCulture, realPath);
            var reqUri = CreateRequestUri(relativePath);
            var response = await httpClient.GetAsync(reqUri);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        public async Task<string> GetApicVersionAsync()
        {
            string realPath = "services/ACI/GetApicVersion";
            var relativePath = String.Format(CultureInfo.InvariantCulture, realPath);
            var reqUri = CreateRequestUri(relativePath);
            var response = await httpClient.GetAsync(reqUri);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<string>();
        }
        public async Task<List<VlanNsUpdate>> GetVlanNsAsync()
        {
            string realPath = "services/ACI/GetVlanNs";
            var relativePath = String.Format(CultureInfo.InvariantCulture, realPath);
            var reqUri = CreateRequestUri(relativePath);
            var response = await httpClient.GetAsync(reqUri);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<List<VlanNsUpdate>>();
        }

        public async Task UpdateVlanNsAsync(VlanNsUpdate VlanNs)
        {
            string realPath = "services/ACI/UpdateVlanNs";
            var relativePath = String.Format(CultureInfo.InvariantCulture, realPath);
            var reqUri = CreateRequestUri(relativePath);
            // Sends the namespace as JSON in a PUT; errors go through ValidateResponse so the
            // server's message reaches the caller.
            var response = await httpClient.PutAsJsonAsync(reqUri.ToString(), VlanNs);

            ValidateResponse(response);

        }

        public async Task<HAConfiguration> GetHAConfigurationAsync()
        {
            string realPath = "services/ACI/GetHAConfiguration";
            var relativePath = String.Format(CultureInfo.InvariantCulture, realPath);
            var reqUri = CreateRequestUri(relativePath);
            var response = await httpClient.GetAsync(reqUri);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsAsync<HAConfiguration>();
        }

        public async Task UpdateHAConfigurationAsync(HAConfiguration HaConfig)
        {
            string realPath = "services/ACI/UpdateHAConfiguration";
            var relativePath = String.Format(CultureInfo.InvariantCulture, realPath);
            var reqUri = CreateRequestUri(relativePath);
            // Unlike the VLAN update, the HA configuration is sent with POST.
            var response = await httpClient.PostAsJsonAsync(reqUri.ToString(), HaConfig);

            ValidateResponse(response);

        }


    }
}
