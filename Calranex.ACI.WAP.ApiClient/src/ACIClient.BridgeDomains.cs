using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Globalization;
using System.Xml.Serialization;

namespace Calranex.ACI.WAP.ApiClient
{
    /// <summary>
    /// To be used for accessing our API system. This class understands how to make web requests against the API endpoints and also how to
    /// serialize the objects based on what it needs to send.
    /// </summary>
    public partial class ACIClient
    {
        /// <summary>
        /// Gets the list of LBConfigurations associated with a plan
        /// </summary>
        /// <param name="subscriptionId">The subscription used.</param>
        /// <returns>A List of LBConfiguration</returns>
        public async Task<List<LBConfiguration>> GetLBConfigurations(string subscriptionId)
        {
            // The route is keyed by subscription only, with no plan segment, so every
            // configuration visible to the subscription is returned.
            string relativeUrl = "{0}/services/ACI/GetLBConfigurations";
            // The subscription id is inserted as given, as the first path segment. A value
            // containing '/' or '?' would change the route.
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            List<LBConfiguration> lbConfigs = await GetAsync<List<LBConfiguration>>(requestUri);

            return lbConfigs;
        }

        /// <summary>
        /// Saves the LBConfiguration in RP
        /// </summary>
        /// <param name="subscriptionId">The subscription used.</param>
        /// <param name="lbConfig">The LBConfiguration to be saved</param>
        /// <returns></returns>
        public async Task UpdateLBConfiguration(string subscriptionId, LBConfiguration lbConfig)
        {
            string relativeUrl = "{0}/services/ACI/UpdateLBConfiguration";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            // No response body is read. Only the completion of the POST signals success.
            await this.PostAsync(requestUri, lbConfig);
        }

        /// <summary>
        /// "Returns all the Bridge Domain Subnets deployed in a tenancy"
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="planId">The plan for which subnets are returned</param>
        /// <returns></returns>
        public async Task<List<BDSubnet>> ListAllBDSubnets(string subscriptionId, string planId)
        {
            string relativeUrl = "{0}/services/ACI/ListAllBDSubnets/{1}";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, planId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");

            List<BDSubnet> bds = await GetAsync<List<BDSubnet>>(requestUri);

            return bds;
        }

        /// <summary>
        /// Returns all Subnets associated with BD
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="TenantBD">The BD Profile object</param>
        /// <returns></returns>
        public async Task<List<BDSubnet>> ListBDSubnetsV2(string subscriptionId, BD TenantBD)
        {
            string relativeUrl = "{0}/services/ACI/ListBDSubnetsV2/{1}";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, TenantBD.PlanId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            // The whole BD goes in the POST body while its PlanId also forms the second path
            // segment, so both must describe the same plan. A null TenantBD throws before any
            // request is sent.
            List<BDSubnet> bds = await this.PostAsync<List<BDSubnet>, BD>(requestUri, TenantBD);

            return bds;
        }

        /// <summary>
        /// “Returns all the Bridge Domain Subnets deployed in a Tenant under the specified plan" 
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="target">The target object</param>
        /// <returns></returns>
        public async Task<List<BDSubnet>> ListBDSubnets(string subscriptionId, string target)
        {
            string relativeUrl = "{0}/services/ACI/ListBDSubnets/{1}";
            // target is used as given for the second path segment, so it must already be in the
            // form the service expects under the plan.
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, target);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            List<BDSubnet> bds = await GetAsync<List<BDSubnet>>(requestUri);

            return bds;
        }

        /// <summary>
        /// Returns all Bridge Domains in a tenancy.
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="planId">The plan for which Bridge Domains are returned</param>
        /// <returns></returns>
        public async Task<List<BD>> ListAllBDsInPlan(string subscriptionId, string planId)
        {
            // The route is ListAllBDs, not the method's name. Keep this string in step with the
            // service, not with the method.
            string relativeUrl = "{0}/services/ACI/ListAllBDs/{1}";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, planId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            List<BD> BDs = await GetAsync<List<BD>>(requestUri);

            return BDs;
        }

        /// <summary>
        /// Returns all Bridge Domains in a tenancy.
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="TenantCtx">The Ctx whose Bridge Domains are returned</param>
        /// <returns></returns>
        public async Task<List<BD>> ListBDs(string subscriptionId, Ctx TenantCtx )
        {
            string relativeUrl = "{0}/services/ACI/ListBDs/{1}";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, TenantCtx.PlanId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            // Listing uses POST because the Ctx travels in the body. Its PlanId is also the second
            // path segment, and a null TenantCtx throws before any request.
            List<BD> BDs = await this.PostAsync<List<BD>, Ctx>(requestUri, TenantCtx);

            return BDs;
        }

        /// <summary>
        /// Adds a BD
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="bd">The BD to be added</param>
        /// <returns></returns>
        public async Task AddBD(string subscriptionId, BD bd)
        {
            // Concatenating a null bd yields an empty string, so this line does not throw and the
            // POST still runs with a null body.
            Logger.Writeline("--- RP Client - Add BD " + subscriptionId + " BD " + bd);

            string relativeUrl = "{0}/services/ACI/AddBD";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            await this.PostAsync(requestUri, bd);
        }

        /// <summary>
        /// Removes a BD
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="bd">The BD to be removed</param>
        /// <returns></returns>
        public async Task RemoveBD(string subscriptionId, BD bd)
        {
            // This reads bd.Name, so a null bd throws here, before the request is built.
            Logger.Writeline("-------- Remove BD------------" + subscriptionId, bd.Name);

            string relativeUrl = "{0}/services/ACI/RemoveBD";
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            await this.PostAsync(requestUri, bd);
        }

        /// <summary>
        /// Return all the Ctxs under the plan
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId corresponding to the tenant</param>
        /// <param name="planId">The target plan for which resources are returned</param>
        /// <returns></returns>
        public async Task<List<Ctx>> ListTenantCtxes(string subscriptionId, string planId)
        {
            string relativeUrl = "{0}/services/ACI/ListTenantCtxes/{1}";           
            var relativeUri = string.Format(CultureInfo.InvariantCulture, relativeUrl, subscriptionId, planId);

            Uri requestUri = this.CreateRequestUri(relativeUri, "");
            List<Ctx> ctxes = await GetAsync<List<Ctx>>(requestUri);

            return ctxes;
        }
    }
}
