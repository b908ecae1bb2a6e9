/*
 * Serves the tenant portal controller's JSON actions, which read and change a subscription's
 * network data through ClientFactory.ACIClient. EpgContractMapping, GetL3ExtOuts and
 * ListLBConfiguration take subscription IDs and throw HttpException on a null or empty array. They
 * gather results one subscription at a time. The connect and disconnect actions look up the
 * subscription's plan, set it on the EPG info and forward that info. An HttpRequestException from
 * the ACI calls inside each action's try is rethrown as GetExceptionForPortal's result, while
 * other exceptions pass through unchanged.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.TenantExtension.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    [RequireHttps]
    [PortalExceptionHandler]
    [OutputCache(Location = System.Web.UI.OutputCacheLocation.None)]
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// Shared by all controller instances, so Logger.Init runs on the first construction in the
        /// AppDomain and is skipped on later requests.
        /// </summary>
        private static bool bLogInitialized = false;

        public ACITenantController()
        {
            if (ACITenantController.bLogInitialized == false)
            {
                Logger.Init(Logger.eLogSource.LOG_SOURCE_WAP_TENANT_EXTN, System.Reflection.Assembly.GetExecutingAssembly());
                ACITenantController.bLogInitialized = true;
            }
        }

        /// <summary>
        /// Builds a nested map for each subscription, SubscriptionId → consumer EPG → provider
        /// tenant → provider EPG → number of contracts on that route, plus one tooltip text per
        /// route. Every EPG gets an entry even without contracts. Example: two contracts from Web
        /// to Tenant1/Db give ContractMap[sub][Web][Tenant1][Db] = 2 and one tooltip key
        /// sub:Web:Tenant1:Db holding both descriptions.
        /// </summary>
        public async Task<JsonResult> EpgContractMapping(string[] subscriptionIds)
        {
            List<ACIContractEntry> contractList;
            List<EndPointGroupModel> epgList;
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, Int32>>>> MainList;
            Dictionary<string, string> ToolTipList;

            try
            {
                Logger.Writeline("<==== EpgContractMapping ====>");

                // Set to true the first time any route is recorded in any subscription, and stays
                // false when no subscription has contracts.
                bool ContractsPresent = false;
                contractList = new List<ACIContractEntry>();
                epgList = new List<EndPointGroupModel>();

                // SubscriptionId, FromEpg, ToTenant, ToEpg, count
                Logger.Writeline("Created FromTenant dictionary");
                MainList = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, int>>>>();

                ToolTipList = new Dictionary<string, string>();

                // HttpException is not an HttpRequestException, so it leaves the method without
                // being converted by the catch below.
                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (var SubId in subscriptionIds)
                {
                    // Both lists are reused for every subscription, so they are cleared before
                    // each fetch to keep one subscription's contracts and EPGs out of the next.
                    contractList.Clear();
                    epgList.Clear();
                    contractList.AddRange(await ClientFactory.ACIClient.GetContractsList(SubId));
                    epgList.AddRange((await ClientFactory.ACIClient.GetEndpointGroupsInfo(SubId)).Select(d => new EndPointGroupModel(d)));


                    Dictionary<string, Dictionary<string, Dictionary<string, int>>> FromTenantList;
                    FromTenantList = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>();
                    // Add throws ArgumentException if the same subscription ID appears twice in
                    // the array.
                    MainList.Add(SubId, FromTenantList);
                    Logger.Writeline("Created FromEPG dictionary");

                    foreach (EndPointGroupModel EPG in epgList)
                    {
                        Dictionary<string, Dictionary<string, int>> FromEPGList;
                        FromEPGList = new Dictionary<string, Dictionary<string, int>>();
                        // Indexer assignment, so if two EPGs share a name the later one replaces
                        // the earlier empty map instead of throwing.
                        MainList[SubId][EPG.Name] = FromEPGList;
                        Logger.Writeline("Created ToTenant dictionary");
                    }
                
                    foreach (ACIContractEntry _acitmp in contractList)
                    {
                        // Joins subscription, consumer EPG, provider tenant and provider EPG with
                        // colons, e.g. sub1:Web:Tenant1:Db, which matches one leaf of MainList.
                        String key = SubId + ":" + _acitmp.FromEpgName + ":" + _acitmp.ToTenant + ":" + _acitmp.ToEpgName;
                        String value = "Consumer: " + _acitmp.FromEpgName + " Provider: " + _acitmp.ToEpgName + " Protocol: " + _acitmp.Protocol + "[" + _acitmp.dFromPort + "-" + _acitmp.dToPort + "]";

                        // Each contract's FromEpgName must be one of the EPG names loaded above,
                        // otherwise this lookup throws KeyNotFoundException, which the catch does
                        // not handle.
                        if (!MainList[SubId][_acitmp.FromEpgName].ContainsKey(_acitmp.ToTenant))
                        {
                            Dictionary<string, int> ToEPGList;
                            ToEPGList = new Dictionary<string, int>();
                            MainList[SubId][_acitmp.FromEpgName].Add(_acitmp.ToTenant, ToEPGList);
                            Logger.Writeline("Created ToEPG dictionary");
                        }
                        // On the first contract for this route, the count starts at 1 and the
                        // tooltip entry is created with this contract's text.
                        if (!MainList[SubId][_acitmp.FromEpgName][_acitmp.ToTenant].ContainsKey(_acitmp.ToEpgName))
                        {
                            MainList[SubId][_acitmp.FromEpgName][_acitmp.ToTenant].Add(_acitmp.ToEpgName, 1);
                            ToolTipList.Add(key, value);
                            if (ContractsPresent != true)
                                ContractsPresent = true;
                        }
                        else
                        {
                            // For a route already counted, the loop finds its entry by a
                            // case-insensitive name comparison, and the count becomes the stored
                            // value plus one.
                            bool EPGFound = false;
                            int count = 0;
                            foreach (KeyValuePair<string, int> items in MainList[SubId][_acitmp.FromEpgName][_acitmp.ToTenant])
                            {
                                if (string.Compare(items.Key.ToString(), _acitmp.ToEpgName, true) == 0)
                                {
                                    EPGFound = true;
                                    count = items.Value + 1;
                                    break;
                                }

                            }
                            if (EPGFound == true)
                            {
                                MainList[SubId][_acitmp.FromEpgName][_acitmp.ToTenant][_acitmp.ToEpgName] = count;
                                string temp = "";
                                // Appends this contract's description after a line break and <br>,
                                // so a route with three contracts shows three lines in its
                                // tooltip.
                                if (ToolTipList.TryGetValue(key, out temp))
                                    ToolTipList[key] = temp + "\r\n" + "\x20" + "<br>" + value;
                            }
                        }
                    }
                }

                // The keys the response carries: the ContractsPresent flag, ContractMap with the
                // nested counts, and ToolTipMap with the texts.
                var data = new Dictionary<string, object>();
                data.Add("ContractsPresent", ContractsPresent);
                data.Add("ContractMap", MainList);
                data.Add("ToolTipMap", ToolTipList);

                return JsonDataSet(data);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }
        }

        /// <summary>
        /// Concatenates the L3 external outs of all given subscriptions in array order, awaiting
        /// each call in turn; a failure in any call ends the whole action.
        /// </summary>
        public async Task<JsonResult> GetL3ExtOuts(string[] subscriptionIds)
        {
            try
            {
                Logger.Writeline("<==== GetL3ExtOuts ====>");
                List<ACIL3ExtOut> outList;
                outList = new List<ACIL3ExtOut>();

                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (var SubId in subscriptionIds)
                {
                    outList.AddRange(await ClientFactory.ACIClient.GetL3ExtOutsList(SubId));
                }

                return JsonDataSet(outList, "Name");
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }
        }

        /// <summary>
        /// Follows the same pattern as GetL3ExtOuts, for load balancer configurations.
        /// </summary>
        public async Task<JsonResult> ListLBConfiguration(string[] subscriptionIds)
        {            
            try
            {
                Logger.Writeline("<==== ListLBConfiguration ====>");
                List<LBConfiguration> configList;
                configList = new List<LBConfiguration>();

                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (var SubId in subscriptionIds)
                {
                    configList.AddRange(await ClientFactory.ACIClient.GetLBConfigurations(SubId));
                }

                return JsonDataSet(configList, "Name");
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }
        }

        /// <summary>
        /// Looks up the subscription first so the info sent to ACIClient carries its PlanId; the
        /// same object, with PlanId set, is returned as JSON.
        /// </summary>
        public async Task<JsonResult> ConnectEPGToExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            if (epgExtInfo == null)
            {
                throw new ArgumentNullException("epgExtInfo");
            }
            Logger.Writeline("<==== ConnectEPGToExtNet ====> " + subscriptionId + ":" + epgExtInfo.Tenant + ":" + epgExtInfo.App + ":" + epgExtInfo.Epg);

            // This call sits outside the try, so an HttpRequestException from it is not converted
            // by GetExceptionForPortal.
            Subscription subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            epgExtInfo.PlanId = subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.ConnectEpgToExtNet(subscriptionId, epgExtInfo);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(epgExtInfo);
        }

        /// <summary>
        /// Mirrors ConnectEPGToExtNet with the same plan lookup, but calls DisconnectEpgFromExtNet;
        /// again the subscription lookup is outside the try.
        /// </summary>
        public async Task<JsonResult> DisconnectEPGFromExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            if (epgExtInfo == null)
            {
                throw new ArgumentNullException("epgExtInfo");
            }
            Logger.Writeline("<==== DisconnectEPGFromExtNet ====> " + subscriptionId + ":" + epgExtInfo.Tenant + ":" + epgExtInfo.App + ":" + epgExtInfo.Epg);

            Subscription subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            epgExtInfo.PlanId = subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.DisconnectEpgFromExtNet(subscriptionId,epgExtInfo);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(epgExtInfo);
        }
    }
}
