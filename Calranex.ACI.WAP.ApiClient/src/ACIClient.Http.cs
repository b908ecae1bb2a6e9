namespace Calranex.ACI.WAP.ApiClient
{
    using System;
    using System.Globalization;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Calranex.ACI.WAP.ApiClient.DataContracts;

    /// <summary>
    /// The HTTP helpers the REST pieces of ACIClient send their requests with (JSON bodies, ValidateResponse on
    /// every reply), and the members of ApicClient.cs (left out of the build) that callers still use.
    /// </summary>
    public partial class ACIClient
    {
        /// <summary>
        /// ValidateResponse runs before the body is read, so a reply it rejects is never
        /// deserialized as T.
        /// </summary>
        private async Task<T> GetAsync<T>(Uri requestUrl)
        {
            HttpResponseMessage response = await this.httpClient.GetAsync(requestUrl);
            this.ValidateResponse(response);
            return await response.Content.ReadAsAsync<T>();
        }

        private async Task<R> PostAsync<R, T>(Uri requestUrl, T content)
        {
            HttpResponseMessage response = await this.httpClient.PostAsJsonAsync(requestUrl.ToString(), content);
            this.ValidateResponse(response);
            return await response.Content.ReadAsAsync<R>();
        }

        /// <summary>
        /// This overload never reads the reply body; only ValidateResponse looks at the response.
        /// </summary>
        private async Task PostAsync<T>(Uri requestUrl, T content)
        {
            HttpResponseMessage response = await this.httpClient.PostAsJsonAsync(requestUrl.ToString(), content);
            this.ValidateResponse(response);
        }

        private async Task PutAsync<T>(Uri requestUrl, T content)
        {
            HttpResponseMessage response = await this.httpClient.PutAsJsonAsync(requestUrl.ToString(), content);
            this.ValidateResponse(response);
        }

        /// <summary>
        /// Whether the shared services (the common L3 out of the mgmt tenant) can be used by the plan of the EPG.
        /// </summary>
        public async Task<string> IsSharedServicesSupported(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            // The plan id is read from epgExtInfo, and subscriptionId goes in unescaped as the
            // first path segment.
            string requestUri = string.Format(CultureInfo.InvariantCulture, "{0}/services/ACI/IsSharedServicesSupported/{1}", subscriptionId, epgExtInfo.PlanId);
            return await this.GetAsync<string>(this.CreateRequestUri(requestUri, ""));
        }

        /// <summary>
        /// Used to format TCP/UDP/ICMP/ICMPv6 protocol values from INT values to strings expected by the APIC.
        /// (Same as in ApicClient.cs, which is left out of the build.)
        /// </summary>
        public static string GetApicProtocol(string protocol)
        {
            // Anything that is not one of the four protocol numbers is returned unchanged: "6"
            // gives "tcp", "17" gives "udp", "1" gives "icmp", "58" gives "icmpv6", while "47",
            // "tcp", null and "" come back as given.
            string protocolStr = protocol;
            if (!string.IsNullOrEmpty(protocol))
            {
                int protocolNum = 0;
                if (int.TryParse(protocol, out protocolNum))
                {
                    if (protocolNum == (int)System.Net.Sockets.ProtocolType.Tcp)
                    {
                        protocolStr = "tcp";
                    }
                    else if (protocolNum == (int)System.Net.Sockets.ProtocolType.Udp)
                    {
                        protocolStr = "udp";
                    }
                    else if (protocolNum == (int)System.Net.Sockets.ProtocolType.Icmp)
                    {
                        protocolStr = "icmp";
                    }
                    else if (protocolNum == (int)System.Net.Sockets.ProtocolType.IcmpV6)
                    {
                        protocolStr = "icmpv6";
                    }
                }
            }
            return protocolStr;
        }
    }
}
