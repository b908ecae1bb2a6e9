/*
 * Forwards tenant portal edits and lookups to the ACI API client through the shared clients on
 * ClientFactory. The update and delete actions share one pattern: log the request, check or
 * validate the payload, call the ACI client, turn an HttpRequestException into a portal error with
 * GetExceptionForPortal, and echo the posted object back as JSON. Four of them first fetch the
 * subscription from the tenant management client and copy its plan id or admin account onto the
 * payload. The last two actions cut a contract name out of a distinguished name and return the
 * list the ACI client gives back through JsonDataSet.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.TenantExtension.Models;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    public sealed partial class ACITenantController : ExtensionController
    {
        //// Actions that modify data must be HttpPost; routing maps all other actions to HttpGet that won't modify data.

        /// <summary>
        /// Invoke this action to delete tenant context
        /// </summary>
        /// <param name="subscriptionId">SubscriptionId parameter.</param>
        /// <param name="ctx">Context to be deleted.</param>
        /// <returns>Deleted context.</returns>
        [HttpPost]
        public async Task<JsonResult> DeleteTenantCtx(string subscriptionId, Ctx ctx)
        {
            // The check comes before the first log line because that line reads ctx.__PATH and
            // would fail on null.
            if (ctx == null)
            {
                Logger.Writeline("The ctx is null");
                throw new ArgumentNullException("ctx");
            }

            Logger.Writeline("<==== DeleteTenantCtx ====> " + subscriptionId + " CtxPATH " + ctx.__PATH);

            // This lookup sits outside the try, so its exceptions reach the caller without going
            // through GetExceptionForPortal.
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            // The plan id always comes from the subscription, replacing whatever the posted ctx
            // carried.
            ctx.PlanId = subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.DeleteTenantCtx(subscriptionId, ctx);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is translated; any other exception type from the ACI
                // call propagates unchanged.
                throw GetExceptionForPortal(ex);
            }

            // The response is the posted object itself, now with the server-side PlanId filled in.
            return Json(ctx);
        }

        /// <summary>
        /// Invoke this action to update sharing subnets for EPG.
        /// For more information see: http://go.microsoft.com/fwlink/?LinkID=761536
        /// </summary>
        /// <returns>Save Configuration.</returns>
        [HttpPost]
        public async Task<JsonResult> UpdateEpgSubnet(string subscriptionId, EpgSubnet subnet)
        {
            if (subnet == null)
            {
                Logger.Writeline("The subnet is null");
                throw new ArgumentNullException("subnet");
            }
            Logger.Writeline("<==== UpdateEpgSubnet ====> " + subscriptionId + " EpgName " + subnet.EpgName);
            // The plan id is written through the BDSubnet cast on the next line, and that subnet
            // object is what gets sent and returned.
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            ((BDSubnet)subnet).PlanId = subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.UpdateEpgSubnet(subscriptionId, subnet);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(subnet);
        }

        /// <summary>
        /// Invoke this action to update Load Balance Configuration.
        /// Context variables
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> UpdateLBConfig(string subscriptionId, LBConfiguration lbConfig)
        {
            // lbConfig has no null guard, so a null value fails right here with a
            // NullReferenceException before any remote call.
            Logger.Writeline("<==== Action ====> " + lbConfig.Act);
            // The log text depends on how LBConfiguration overrides ToString.
            Logger.Writeline("<==== UpdateLBConfig ====> " + lbConfig.ToString());

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            lbConfig.PlanId = subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.UpdateLBConfiguration(subscriptionId, lbConfig);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(lbConfig);
        }

        /// <summary>
        /// Invoke this action to delete an endpoint group.
        /// </summary>
        /// <param name="subscriptionId">Subscription Id.</param>
        /// <param name="endPointGroupToDelete">End point group to be deleted</param>
        /// <returns>Action status.</returns>
        [HttpPost]
        public async Task<JsonResult> DeleteEndPointGroup(string subscriptionId, EndPointGroupModel endPointGroupToDelete)
        {
            Logger.Writeline("<==== DeleteEndPointGroup ====>");
            // Validation runs before the subscription lookup, so it sees the payload exactly as
            // posted.
            ValidateEndPointGroup(endPointGroupToDelete);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // The account name is taken from the subscription's admin id and replaces any posted
            // value.
            endPointGroupToDelete.AccountName = subscription.AccountAdminLiveEmailId;

            // This logs the SubscriptionId carried inside the model, which is not necessarily the
            // same as the subscriptionId argument.
            Logger.Writeline("DeleteEndPointGroup has been called by - {0} Account {1}", endPointGroupToDelete.SubscriptionId, endPointGroupToDelete.AccountName);

            // Action is set only on the converted API object, so the model returned at the end
            // does not carry "Delete".
            var endPointGroup = endPointGroupToDelete.ToApiObject();
            endPointGroup.Action = "Delete";

            try
            {
                await ClientFactory.ACIClient.DeleteEndPointGroup(subscriptionId, endPointGroup);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(endPointGroupToDelete);
        }
        /// <summary>
        /// Update shared service context entry.
        /// </summary>
        /// <returns>Action status.</returns>
        [HttpPost]
        public async Task<JsonResult> ACISharedServiceContractEntry(string subscriptionId, ACISharedServiceContractEntry filter)
        {
            Logger.Writeline("<============= ACISharedServiceContractEntry ==============>");
            try
            {
                // The null check is inside the try, but InvalidDataException is not caught by the
                // HttpRequestException handler, so it reaches the caller.
                if (filter == null)
                {
                    Logger.Writeline("Filter entry is null");
                    throw new InvalidDataException();
                }

                // FromEpgName is read through the ACIContractEntry cast, while ContractName is
                // read directly from the filter.
                Logger.Writeline("<==== Create ACL ====> in tenant {0} in epg {1} contract {2}", subscriptionId, ((ACIContractEntry)filter).FromEpgName, filter.ContractName);

                await ClientFactory.ACIClient.UpdateSharedServiceContracts(subscriptionId, filter);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(filter);
        }
        /// <summary>
        /// Update shared services means a provider of communication via security policies.
        /// </summary>
        /// <returns>Action status.</returns>
        [HttpPost]
        public async Task<JsonResult> UpdateSharedServiceRules(string subscriptionId, SharedService service)
        {
            Logger.Writeline("<============= UpdateSharedServiceRules ==============>");
            try
            {
                // As in the action above, a null service throws InvalidDataException, which passes
                // straight through the catch.
                if (service == null)
                {
                    Logger.Writeline("service is null");
                    throw new InvalidDataException();
                }

                await ClientFactory.ACIClient.UpdateRulesSharedServiceContract(subscriptionId, service);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(service);
        }
        /// <summary>
        /// Update contract entry used in restore default and calranex recommended security policies.
        /// </summary>
        /// <returns>Action status.</returns>
        [HttpPost]
        public async Task<JsonResult> CreateEpgAcls(string subscriptionId, ACIContractEntry filter)
        {
            Logger.Writeline("<============= CreateEpgAcls ==============>");
            // The validator receives the filter before the null check below, so a null filter
            // reaches it first.
            ValidateEpgACL(filter);

            try
            {
                if (filter == null)
                {
                    Logger.Writeline("Filter entry is null");
                    throw new InvalidDataException();
                }

                Logger.Writeline("<==== Create ACL ====> in tenant {0} from {1} to epg {2} status {3} ", subscriptionId, filter.FromEpgName, filter.ToEpgName, filter.EntryStatus);

                await ClientFactory.ACIClient.UpdateContractEntry(subscriptionId, filter);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            return Json(filter);
        }
        /// <summary>
        /// Get the consumer tenants of a shared service contract.
        /// </summary>
        /// <returns>Action status.</returns>
        [HttpPost]
        public async Task<JsonResult> UpdateConsumersForSharedServices(string subscriptionId, string svcDn)
        {
            // The empty list never leaves the method: either the call replaces it, or the catch
            // throws.
            List<TenantSharedService> csmtntlst = new List<TenantSharedService>();
            // For example, "uni/tn-a/brc-web" splits into "uni/tn-a" and "web", and array[1] is
            // "web". A string without "/brc-", or one starting with it such as "/brc-web", leaves
            // a single entry after empty entries are removed, so array[1] throws
            // IndexOutOfRangeException. A null svcDn throws before the split.
            var array = svcDn.Split(new string[] { "/brc-" }, StringSplitOptions.RemoveEmptyEntries);
            var providerContractName = array[1];

            try
            {
                // The provider contract name is passed on without the rest of the distinguished
                // name.
                csmtntlst = await ClientFactory.ACIClient.GetConsumersForSharedServices(subscriptionId, providerContractName);
                Logger.Writeline("For provider {0} consumer count is {1}", svcDn, csmtntlst.Count);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            Logger.Writeline("Successfully received shared srvc");
            // Unlike the update actions, the list is returned through JsonDataSet rather than
            // Json.
            return JsonDataSet(csmtntlst, null, null, null, true);
        }

        /// <summary>
        /// Get the contract entries of a contract.
        /// </summary>
        /// <returns>Action status.</returns>
        [HttpPost]
        public async Task<JsonResult> GetAcisByCotractList(string subscriptionId, string svcDn)
        {
            List<ACIContractEntry> list = new List<ACIContractEntry>();
            // This is the same split as in UpdateConsumersForSharedServices, with the same
            // failures on input that has fewer than two non-empty pieces. Only the piece after the
            // first "/brc-" is used.
            var array = svcDn.Split(new string[] { "/brc-" }, StringSplitOptions.RemoveEmptyEntries);
            var contractName = array[1];

            try
            {
                // Any count written to the log comes from the list returned by the ACI client,
                // never from the empty placeholder above.
                list = await ClientFactory.ACIClient.GetAclsForSharedServices(subscriptionId, contractName);
                Logger.Writeline("ACI per contract count is {0}", list.Count);
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            Logger.Writeline("Successfully received ACI per contract");
            return JsonDataSet(list, null, null, null, true);
        }
    }
}
