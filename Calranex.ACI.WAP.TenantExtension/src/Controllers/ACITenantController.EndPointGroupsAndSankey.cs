using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.TenantExtension.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// List the EPG LB virtual servers
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="LBVirtSvr">LB Virtual Server config</param>
        /// <returns>A list of LB virtual servers for the EPG</returns>
        [HttpPost]
        public async Task<JsonResult> ListEPGLBVirtualServers(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            // This delegates to ListLBVirtualServer. It is kept as a separate POST action for the
            // EPG view.
            return await ListLBVirtualServer(subscriptionId, LBVirtSvr);
        }

        /// <summary>
        /// Get a list of VRF dn, BD dn, and EPG names for Sankey diagram
        /// </summary>
        /// <param name="subscriptionIds">Subscription Ids</param>
        /// <returns>A list of JSON objects with VRF dn, BD dn and EPG names</returns>
        [HttpPost]
        public async Task<JsonResult> VrfBdEpgSankeyMapping(string[] subscriptionIds)
        {
            // The bridge domains and EPGs of this product's data contracts: the mapping of GetVrfBdEpgSankeyMapping
            return await GetVrfBdEpgSankeyMapping(subscriptionIds);
        }

        #region API configuration methods
        /// <summary>
        /// Asynchronous call to UpdateTenant API
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="tenant">Tenant Template object</param>
        /// <returns>Resultant Tenant Template</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "API call")]
        public async Task<JsonResult> UpdateTenant(string subscriptionId, string tenant)
        {
            // The raw tenant configuration string is logged in full.
            Logger.Writeline("<==== UpdateTenant ====> " + subscriptionId);
            Logger.Writeline("<==== Tenant ====> " + tenant);
            var result = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            var ownerAccount = result;
            Logger.Writeline("UpdateTenant has been called by - {0} Account {1}", subscriptionId, ownerAccount.AccountAdminLiveEmailId);
            // AccountName comes from the subscription's account admin email. The configuration
            // string is passed through without being parsed.
            Tenant createdTenantDetails = new Tenant
            {
                SubscriptionId = subscriptionId,
                AccountName = ownerAccount.AccountAdminLiveEmailId,
                Configuration = tenant,
                PlanId = ownerAccount.PlanId
            };

            try
            {
                await ClientFactory.ACIClient.UpdateTenant(subscriptionId, createdTenantDetails);
            }
            catch (HttpRequestException ex)
            {
                throw ACITenantController.GetExceptionForPortal(ex);
            }

            // This echoes the input configuration, not anything returned by UpdateTenant.
            return Json(tenant);
        }

        /// <summary>
        /// Asynchronous call to ListEndPointGroups API
        /// </summary>
        /// <param name="subscriptionIds">Subscription Ids</param>
        /// <returns>List of the EPGs for the subscription</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "API call")]
        public async Task<JsonResult> ListEndPointGroups(params string[] subscriptionIds)
        {
            Logger.Writeline("<==== ListEndPointGroups ====>");

            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                Logger.Writeline("Subscription ID is empty");
                throw new HttpException("Subscription Id not found");
            }

            List<EndPointGroupModel> result = new List<EndPointGroupModel>();
            List<EndPointGroup> epgs;
            // Subscriptions are queried one after another. The first HTTP failure aborts the call
            // and discards the partial result.
            foreach (string subscriptionId in subscriptionIds)
            {
                try
                {
                    epgs = await ClientFactory.ACIClient.GetEndpointGroupsInfo(subscriptionId);
                    result.AddRange(epgs.Select(d => new EndPointGroupModel(d)));
                }
                catch (HttpRequestException ex)
                {
                    throw ACITenantController.GetExceptionForPortal(ex);
                }
            }

            return JsonDataSet(result, "Name", null, null, true);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Validates end point group model object
        /// </summary>
        /// <param name="epg">EPG model object</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.ApiDesignGuidelines", "CA1020:AvoidNamespacesWithFewTypes", Justification = "Inner classes")]
        private static void ValidateEndPointGroup(EndPointGroupModel epg)
        {
            // Empty strings are reported with ArgumentNullException as well as nulls.
            if (string.IsNullOrEmpty(epg.SubscriptionId))
            {
                throw new ArgumentNullException("SubscriptionId");
            }

            if (string.IsNullOrEmpty(epg.Name))
            {
                throw new ArgumentNullException("EPG name");
            }
        }

        /// <summary>
        /// Validates EPG model object
        /// </summary>
        /// <param name="entry">EPG model object</param>
        private static void ValidateEpgACL(ACIContractEntry entry)
        {
            // Both ends of a contract must be named. The exception type comes from System.IO.
            if (string.IsNullOrEmpty(entry.FromEpgName))
            {
                throw new InvalidDataException("Contract From Epg is empty");
            }

            if (string.IsNullOrEmpty(entry.ToEpgName))
            {
                throw new InvalidDataException("Contract To Epg is empty");
            }
        }

        /// <summary>
        /// Http Exception wrapper to Portal Exception
        /// </summary>
        /// <param name="ex">HttpRequestException</param>
        /// <returns>PortalException</returns>
        private static PortalException GetExceptionForPortal(HttpRequestException ex)
        {
            // The original status code is dropped. Every client HTTP failure reaches the portal as
            // 400 with the original message.
            return new PortalException(ex.Message, HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Replaces the slash character with a space so that the tenant extension portal can retrieve the full DN by reverse sub()
        /// </summary>
        /// <param name="dn">the distinguished name of this object</param>
        /// <returns>encoded distinguished name</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1055:UriReturnValuesShouldNotBeStrings", Justification = "Diverging from the trend")]
        public static string EncodeDn(string dn)
        {
            return dn.Replace('/', ' ');
        }
        #endregion
    }
}
