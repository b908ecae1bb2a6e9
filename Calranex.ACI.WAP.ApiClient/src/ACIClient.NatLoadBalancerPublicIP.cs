/*
 * Wraps a set of ACI service endpoints as async calls on the client, covering EPG NAT rules, EPG
 * load-balancer virtual servers, an EPG's context DN, public IP addresses per VRF, and
 * load-balancing methods. Every method formats a path that begins with the subscription ID and
 * "/services/ACI/", turns it into a Uri through CreateRequestUri with an empty second argument,
 * and then calls PostAsync or GetAsync. Add, remove, grant and revoke calls send their data
 * contract as the request body. List and lookup calls send no body and place identifying fields
 * into the path instead.
 */
namespace Calranex.ACI.WAP.ApiClient {
    using System;

    public partial class ACIClient {
        /// <summary>
        /// The path carries only the subscription ID, so the rule to add is identified solely by
        /// the posted natRule body.
        /// </summary>
        public async System.Threading.Tasks.Task AddEPGNATRuleAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule natRule) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/AddEPGNATRule", subscriptionId)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            await this.PostAsync<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule>(uri, natRule);
        }
        
        /// <summary>
        /// Uses the same body-only pattern as the add call, differing only in the route segment.
        /// </summary>
        public async System.Threading.Tasks.Task RemoveEPGNATRuleAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule natRule) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/RemoveEPGNATRule", subscriptionId)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            await this.PostAsync<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule>(uri, natRule);
        }
        
        /// <summary>
        /// Only Tenant, App and Epg of natRule reach the request, and a null natRule throws
        /// NullReferenceException before any request is built. String.Format writes a null field as
        /// an empty string, so Tenant "t1", App null and Epg "e1" produce
        /// "sub/services/ACI/ListEPGNATRules/t1//e1".
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule>> ListEPGNATRulesAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule natRule) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/ListEPGNATRules/{1}/{2}/{3}", subscriptionId, natRule.Tenant, natRule.App, natRule.Epg)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            return await this.GetAsync<System.Collections.Generic.List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule>>(uri);
        }
        
        /// <summary>
        /// The whole LBConfiguration is posted, and the path names only the subscription.
        /// </summary>
        public async System.Threading.Tasks.Task AddEPGLBVirtualServerAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration LBVirtSvr) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/AddEPGLBVirtualServer", subscriptionId)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            await this.PostAsync<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration>(uri, LBVirtSvr);
        }
        
        /// <summary>
        /// Removal posts the full LBConfiguration in the same way as the add call.
        /// </summary>
        public async System.Threading.Tasks.Task RemoveEPGLBVirtualServerAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration LBVirtSvr) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/RemoveEPGLBVirtualServer", subscriptionId)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            await this.PostAsync<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration>(uri, LBVirtSvr);
        }
        
        /// <summary>
        /// The route segment is the plural "ListEPGLBVirtualServers" even though the method name is
        /// singular. Only TenantName, ApName and EpgName go into the path.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration>> ListEPGLBVirtualServerAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration LBVirtSvr) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/ListEPGLBVirtualServers/{1}/{2}/{3}", subscriptionId, LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            return await this.GetAsync<System.Collections.Generic.List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration>>(uri);
        }
        
        /// <summary>
        /// Issues a GET and returns the response deserialized as a plain string rather than as a
        /// data contract.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetEPGCtxDnAsync(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo epgExtInfo) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/GetCtxDn/{1}/{2}/{3}", subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            return await this.GetAsync<string>(uri);
        }
        
        /// <summary>
        /// vrfDn is inserted as-is, without escaping, so a value containing '/' spans several
        /// segments of the formatted path. The EPG details travel in the body.
        /// </summary>
        public async System.Threading.Tasks.Task GrantPublicIPAddressAsync(string subscriptionId, string vrfDn, Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo epgExtInfo) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/GrantPublicIPAddress/{1}", subscriptionId, vrfDn)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            await this.PostAsync<Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo>(uri, epgExtInfo);
        }
        
        /// <summary>
        /// The log line is written before the URI is built, so it appears even when the request
        /// later fails.
        /// </summary>
        public async System.Threading.Tasks.Task RevokePublicIPAddressAsync(string subscriptionId, string vrf, Calranex.ACI.WAP.ApiClient.DataContracts.PublicIPAddress ipAddress) {
            Calranex.ACI.Utils.Logger.Logger.Writeline(new object[] {
                        "--- RevokePublicIPAddress : ResourceProviderClient ----- "});
            // The VRF goes into the path and the address to revoke goes into the body.
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/RevokePublicIPAddress/{1}", subscriptionId, vrf)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            await this.PostAsync<Calranex.ACI.WAP.ApiClient.DataContracts.PublicIPAddress>(uri, ipAddress);
        }
        
        /// <summary>
        /// Only the subscription ID and vrfDn identify the list, and no body is sent.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<Calranex.ACI.WAP.ApiClient.DataContracts.PublicIPAddress>> ListPublicIPAddressesAsync(string subscriptionId, string vrfDn) {
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/ListPublicIPAddresses/{1}", subscriptionId, vrfDn)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            return await this.GetAsync<System.Collections.Generic.List<Calranex.ACI.WAP.ApiClient.DataContracts.PublicIPAddress>>(uri);
        }
        
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> ListLBMethodsAsync(string subscriptionId, string tenant, string app, string epg, Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo epgInfo) {
            // tenant, app and epg come from separate parameters, while only PlanId and
            // ServicesMode are read from epgInfo. The invariant culture keeps the formatting of
            // these values independent of the current thread culture.
            string requestUri = ((string)(global::System.String.Format(global::System.Globalization.CultureInfo.InvariantCulture, "{0}/services/ACI/ListLBMethods/{1}/{2}/{3}/{4}/{5}", subscriptionId, tenant, app, epg, epgInfo.PlanId, epgInfo.ServicesMode)));
            global::System.Uri uri = this.CreateRequestUri(requestUri, "");
            return await this.GetAsync<System.Collections.Generic.List<string>>(uri);
        }
    }
}
