/*
 * Builds the link list for a three-column Sankey diagram that runs from VRF contexts to bridge
 * domains to endpoint groups, for a set of subscriptions. For each subscription it looks up the
 * plan, then lists that subscription's contexts, and pools all of them. For each pooled context it
 * gathers BDs from every subscription and emits one context-to-BD link per BD. For each BD whose
 * EPG count is not "0", it fetches the EPGs and emits one BD-to-EPG link per EPG. HTTP request
 * failures are turned into a portal exception, and the links go back as JSON.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.TenantExtension.Models;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using TenantObjects = Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// Returns a flat list of source/target links rather than a tree, so the same BD path can
        /// appear as a target in one link and as a source in others.
        /// </summary>
        private async Task<JsonResult> GetVrfBdEpgSankeyMapping(
            string[] subscriptionIds)
        {
            Logger.Writeline("<==== VrfBdEpgSankeyMapping ====>");

            List<Ctx> contexts = new List<Ctx>();
            List<VrfBdEpg> VrfBdEpgObjects = new List<VrfBdEpg>();

            try
            {
                // The HttpException thrown here is not an HttpRequestException, so the catch below
                // does not handle it and it reaches the caller unchanged.
                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (string subId in subscriptionIds)
                {
                    // The plan lookup is needed because ListTenantCtxes takes the PlanId along
                    // with the subscription id.
                    var planDetails = await ClientFactory.TenantManagementClient
                        .GetSubscriptionAsync(subId);

                    Logger.Writeline("<==== VrfBdEpgSankeyMapping ====>");

                    List<Ctx> tenantCtxes = await ClientFactory.ACIClient
                        .ListTenantCtxes(subId, planDetails.PlanId);

                    if (tenantCtxes.Count > 0)
                    {
                        contexts.AddRange(tenantCtxes);
                    }
                }

                if (contexts != null)
                {
                    foreach (Ctx ctx in contexts)
                    {
                        Logger.Writeline("<==== ListBDs ====>");
                        List<BD> bds = new List<BD>();

                        // The BDs for one context are queried against every subscription, not only
                        // the one the context came from.
                        foreach (string subId in subscriptionIds)
                        {
                            List<BD> bdObject = await ClientFactory.ACIClient
                            .ListBDs(subId, ctx);

                            bds.AddRange(bdObject);
                        }

                        // This is a string comparison, so only the exact text "0" skips the
                        // context. The BDs were already fetched above, and for a skipped context
                        // they are discarded.
                        if (ctx.BD_Count == "0")
                        {
                            Logger.Writeline("BD count 0 for vrf -" + ctx.Name);
                            continue;
                        }

                        foreach(BD bd in bds)
                        {
                            //Add bd object in Mapping
                            VrfBdEpg obj = new VrfBdEpg();
                            obj.source = ctx.__PATH;
                            obj.target = bd.__PATH;
                            // xPos places the link's column: 2 for context-to-BD links and 3 for
                            // BD-to-EPG links. The weight is fixed at 2 for every link.
                            obj.value = 2;
                            obj.xPos = 2;
                            VrfBdEpgObjects.Add(obj);

                            Logger.Writeline("VrfBdEpg object added to final bd " + bd.__PATH 
                                +" for Vrf " + ctx.__PATH);

                            if (bd.EPG_Count != "0")
                            {
                                // The EPG query uses the BD's own SubscriptionId rather than the
                                // loop's subscription.
                                List<EndPointGroup> epgObject = await ClientFactory.ACIClient
                                .GetEndpointGroupsInfo(bd.SubscriptionId, bd);

                                foreach (var epg in epgObject)
                                {
                                    obj = new VrfBdEpg();
                                    obj.source = bd.__PATH;
                                    // EPG nodes are keyed by name, while context and BD nodes are
                                    // keyed by their __PATH.
                                    obj.target = epg.Name;
                                    obj.value = 2;
                                    obj.xPos = 3;
                                    VrfBdEpgObjects.Add(obj);

                                    Logger.Writeline("VrfBdEpg object added to final epg "
                                        + epg.Name + " under BD " + epg.BDName);
                                }

                            }
                        }
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                Logger.Writeline("ListTenantCtxes: " +
                    "Failed With Exception {0} \n Details: {1}", ex.Message, ex.ToString());

                // Only HttpRequestException is converted for the portal here; any other exception
                // propagates unchanged.
                throw ACITenantController.GetExceptionForPortal(ex);
            }

            // For example, one context with two BDs, each holding one EPG, gives four links: two
            // at xPos 2 and two at xPos 3.
            return JsonDataSet(VrfBdEpgObjects, "source");
        }
    }
}
