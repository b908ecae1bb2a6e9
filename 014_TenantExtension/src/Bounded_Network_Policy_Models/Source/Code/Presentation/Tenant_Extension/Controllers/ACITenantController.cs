using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.TenantExtension.Models;
using Microsoft.WindowsAzure.Management.Common.HttpClient;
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
        /// List NAT Rules for a given EPG name
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="natRule">NAT Rule info for filter</param>
        /// <returns>A list of NAT Rules</returns>
        [HttpPost]
        public async Task<JsonResult> ListEPGNATRules(string subscriptionId, EPG_NAT_Rule natRule)
        {
            return await EpgConfigurationApis(subscriptionId, EpgConfigurationType.Rules, natRule);
        }

        /// <summary>
        /// Add the LB Virtual Server to the EPG using the Cloud Center call
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="LBVirtSvr">LB Virtual Server config</param>
        /// <returns>A confirmation message</returns>
        [HttpPost]
        public async Task<JsonResult> AddEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            return await LBConfigurationApis(subscriptionId, LBConfigurationType.Add, LBVirtSvr);
        }

        /// <summary>
        /// Remove the LB Virtual Server from the EPG using the Cloud Center call
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="LBVirtSvr">LB Virtual Server config</param>
        /// <returns>A confirmation message</returns>
        [HttpPost]
        public async Task<JsonResult> RemoveEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            return await LBConfigurationApis(subscriptionId, LBConfigurationType.Remove, LBVirtSvr);
        }

        /// <summary>
        /// List the methods for an LB device using the whole app vs. the external info (VRF and subscribed public IP ranges) of EPGs
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="tenant">Name of the current tenant</param>
        /// <param name="app">Name of the currently selected app</param>
        /// <param name="epg">Name of the currently selected EPG</param>
        /// <param name="epgExtInfo">EPG external info - VRF and list of subscribed IP prefixes</param>
        /// <returns>List of LB methods</returns>
        [HttpPost]
        public async Task<JsonResult> ListLBMethods(string subscriptionId, string tenant, string app, string epg, EPGExtInfo epgExtInfo)
        {
            return await EpgConfigurationApis(subscriptionId, EpgConfigurationType.Methods, null, tenant, app, epg, epgExtInfo);
        }

        /// <summary>
        /// Check if shared services extension is supported
        /// </summary>
        /// <param name="subscriptionId">subscription Id</param>
        /// <param name="epgExtInfo">EPG Extension Info</param>
        /// <returns>True of supported or False if not</returns>
        [HttpPost]
        public async Task<JsonResult> IsSharedServicesSupported(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            var extensionSupported = WebConfigurationManager.AppSettings["IsSharedServicesSupported"];
            if (string.IsNullOrEmpty(extensionSupported) || bool.Parse(extensionSupported) == false)
            {
                return Json(false);
            }

            return await EpgConfigurationApis(subscriptionId, EpgConfigurationType.SharedServices, null, null, null, null, epgExtInfo);
        }
        
        /// <summary>
        /// List the EPG LB virtual servers
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="LBVirtSvr">LB Virtual Server config</param>
        /// <returns>A list of LB virtual servers for the EPG</returns>
        [HttpPost]
        public async Task<JsonResult> ListEPGLBVirtualServers(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            return await LBConfigurationApis(subscriptionId, LBConfigurationType.List, LBVirtSvr);
        }

        /// <summary>
        /// Create an IP prefix for a VRF that has no NAT / LB devices - to be used for certificate set up
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="vrfDn">VRF distinguished name</param>
        /// <param name="epgExtInfo">EPG external info - VRF and list of subscribed IP prefixes</param>
        /// <returns>List public IP prefixes</returns>
        [HttpPost]
        public async Task<JsonResult> GrantPublicIPAddress(string subscriptionId, string vrfDn, EPGExtInfo epgExtInfo)
        {
            return await EpgConfigurationApis(subscriptionId, EpgConfigurationType.GrantIP, null, null, null, null, epgExtInfo, vrfDn);
        }

        /// <summary>
        /// Remove an IP prefix that has no NAT / LB devices - to be used for certificate set up
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="vrfDn">VRF distinguished name</param>
        /// <param name="epgExtInfo">EPG external info - VRF and list of subscribed IP prefixes</param>
        /// <param name="ipAddress">IP prefix to be removed</param>
        /// <returns>List public IP prefixes</returns>
        [HttpPost]
        public async Task<JsonResult> RevokePublicIPAddress(string subscriptionId, string vrfDn, EPGExtInfo epgExtInfo, PublicIPAddress ipAddress)
        {
            return await EpgConfigurationApis(subscriptionId, EpgConfigurationType.RevokeIP, null, null, null, null, epgExtInfo, vrfDn, ipAddress);
        }

        /// <summary>
        /// List public IP prefixes that have no NAT / LB devices - possibly to be used for certificate set up
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="vrfDn">VRF distinguished name</param>
        /// <returns>List public IP prefixes</returns>
        [HttpPost]
        public async Task<JsonResult> ListPublicIPAddresses(string subscriptionId, string vrfDn)
        {
            return await EpgConfigurationApis(subscriptionId, EpgConfigurationType.ListIP, null, null, null, null, null, vrfDn);
        }

        /// <summary>
        /// Get a list of VRF dn, BD dn, and EPG names for Sankey diagram
        /// </summary>
        /// <param name="subscriptionIds">Subscription Ids</param>
        /// <returns>A list of JSON objects with VRF dn, BD dn and EPG names</returns>
        [HttpPost]
        public async Task<JsonResult> VrfBdEpgSankeyMapping(string[] subscriptionIds)
        {
            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                Logger.Writeline("Subscription ID is empty");
                throw new HttpException("Subscription Id not found");
            }

            List<object[]> mappingRecords = new List<object[]>();
            List<BD> tenantBDs;
            List<EndPointGroup> bdEpgs;
            string vrfDn;
            string encodedBdDn;
            BDSubnet[] bdSubnets;
            EPGExtInfo epgExtInfo;

            foreach (string subscriptionId in subscriptionIds)
            {
                Logger.Writeline(string.Format("<==== VrfBdEpgSankeyMapping for Subscription {0} ====>", subscriptionId));
                try
                {
                    tenantBDs = await ClientFactory.ACIClient.ListBridgeDomains(subscriptionId);
                    foreach (BD bd in tenantBDs)
                    {
                        vrfDn = bd.VrfConfiguration.Vrf.Dn;

                        encodedBdDn = ACITenantController.EncodeDn(bd.Dn);

                        bdEpgs = await ClientFactory.ACIClient.ListEndPointGroupsInBD(subscriptionId, encodedBdDn);
                        bdSubnets = bd.Subnets.Where(item => item.ScopeIntersight.Any()).ToArray();
                        bdSubnets.ToList().ForEach(subnet => subnet.ScopeIntersight = subnet.ScopeIntersight.Concat(subnet.Scope));
                        epgExtInfo = new EPGExtInfo
                        {
                            ProviderVrf = vrfDn,
                            ConsumedPrefixes = bdSubnets,
                            IsShared = false
                        };

                        if (bdEpgs.Count > 0)
                        {
                            foreach (EndPointGroup epg in bdEpgs)
                            {
                                // Filter out EPGs that are not public
                                if (epg.FwdCtrl == "proxy-arp" && epg.IsAttrBasedEPg == false)
                                {
                                    mappingRecords.Add(new object[] { vrfDn, bd.Dn, epg.Name, epgExtInfo });
                                }
                            }
                        }
                        else
                        {
                            // No EPGs under this BD
                            mappingRecords.Add(new object[] { vrfDn, bd.Dn, bd.Name + "[BD]", epgExtInfo });
                        }
                    }
                }
                catch (HttpRequestException ex)
                {
                    throw ACITenantController.GetExceptionForPortal(ex);
                }
            }

            return Json(mappingRecords);
        }

        #region API configuration methods
        /// <summary>
        /// Asynchronous call to UpdateTenant API
        /// </summary>
        /// <param name="subscriptionId">Subscription Id</param>
        /// <param name="tenant">Tenant Template object</param>
        /// <returns>Resultant Tenant Template</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "API call")]
        private async Task<JsonResult> UpdateTenant(string subscriptionId, string tenant)
        {
            Logger.Writeline("<==== UpdateTenant ====> " + subscriptionId);
            Logger.Writeline("<==== Tenant ====> " + tenant);
            var result = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            var ownerAccount = result;
            Logger.Writeline("UpdateTenant has been called by - {0} Account {1}", subscriptionId, ownerAccount.AccountAdminLiveEmailId);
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

            return Json(tenant);
        }

        /// <summary>
        /// Asynchronous call to ListEndPointGroups API
        /// </summary>
        /// <param name="subscriptionIds">Subscription Ids</param>
        /// <returns>List of the EPGs for the subscription</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2234:PassSystemUriObjectsInsteadOfStrings", Justification = "API call")]
        private async Task<JsonResult> ListEndPointGroups(params string[] subscriptionIds)
        {
            Logger.Writeline("<==== ListEndPointGroups ====>");

            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                Logger.Writeline("Subscription ID is empty");
                throw new HttpException("Subscription Id not found");
            }

            List<EndPointGroupModel> result = new List<EndPointGroupModel>();
            List<EndPointGroup> epgs;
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
