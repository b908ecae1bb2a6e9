/*
 * Lists, adds and removes BD objects and lists BD subnets for the tenant portal. Each action first
 * fetches the subscription from the tenant management client to get its PlanId, then calls the
 * matching ACI client method. The list actions loop over several subscription ids and merge every
 * result into one list, returned through JsonDataSet keyed on "Name". Add and remove work on a
 * single subscription and return the BD as JSON. An HttpRequestException raised inside a try block
 * is passed to GetExceptionForPortal and rethrown.
 */
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.Utils.Logger;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// Picks one of three ACI lookups per subscription. A non-empty target wins, then a
        /// non-empty BDDN, else all subnets in the plan. For example, target "a" with BDDN "b"
        /// lists by target and ignores BDDN.
        /// </summary>
        public async Task<JsonResult> ListBDSubnets(string[] subscriptionIds, string BDDN, string target)
        {
            Logger.Writeline("<==== ListBDSubnets ====>");
            List<BDSubnet> _BDSubnetList = new List<BDSubnet>();
            try
            {
                // HttpException is not an HttpRequestException, so the catch below does not
                // convert it and it reaches the caller as is.
                if ((subscriptionIds == null) || (subscriptionIds.Length == 0))
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (string subscriptionId in subscriptionIds)
                {
                    // The subscription is fetched on every pass, even in the target branch, which
                    // never reads PlanId.
                    Subscription _Subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
                    if (!string.IsNullOrEmpty(target))
                    {
                        List<BDSubnet> _BDSubnet = await ClientFactory.ACIClient.ListBDSubnets(subscriptionId, target);
                        _BDSubnetList.AddRange(_BDSubnet);
                    }
                    else if (!string.IsNullOrEmpty(BDDN))
                    {
                        // This BD is only a query key, carrying the BDDN path and the plan; no
                        // other fields are set.
                        BD bd = new BD();
                        bd.__PATH = BDDN;
                        bd.PlanId = _Subscription.PlanId;
                        List<BDSubnet> _BDSubnet = await ClientFactory.ACIClient.ListBDSubnetsV2(subscriptionId, bd);
                        _BDSubnetList.AddRange(_BDSubnet);
                    }
                    else
                    {
                        List<BDSubnet> _BDSubnet = await ClientFactory.ACIClient.ListAllBDSubnets(subscriptionId, _Subscription.PlanId);
                        _BDSubnetList.AddRange(_BDSubnet);

                    }
                }
            }
            catch (HttpRequestException exception)
            {
                // One failing subscription ends the whole loop, and results gathered for earlier
                // subscriptions are dropped.
                throw GetExceptionForPortal(exception);
            }
            return JsonDataSet(_BDSubnetList, "Name",null, null);
        }

        /// <summary>
        /// VRFDN goes unchecked into the Ctx path, so a null or empty value is forwarded to the ACI
        /// client for every subscription.
        /// </summary>
        public async Task<JsonResult> ListBDs(string[] subscriptionIds, string VRFDN)
        {
            Logger.Writeline("<==== ListBDs ====>");
            List<BD> _BDList = new List<BD>();

            try
            {
                if ((subscriptionIds == null) || (subscriptionIds.Length == 0))
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (string subscriptionId in subscriptionIds)
                {
                    Subscription _Subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
                    Ctx _Ctx = new Ctx();
                    _Ctx.__PATH = VRFDN;
                    _Ctx.PlanId = _Subscription.PlanId;
                    List<BD> _BD = await ClientFactory.ACIClient.ListBDs(subscriptionId, _Ctx);
                    _BDList.AddRange(_BD);

                }
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }
            return JsonDataSet(_BDList, "Name", null, null);
        }

        /// <summary>
        /// Rejects a null bd before any remote call. Any PlanId sent by the client is overwritten
        /// with the subscription's plan.
        /// </summary>
        public async Task<JsonResult> AddBD(string subscriptionId, BD bd)
        {
            if (bd == null)
            {
                Logger.Writeline("The BD object is null");
                throw new ArgumentNullException("BD");
            }
            Logger.Writeline("<==== AddBD ====> " + subscriptionId + " BD Name " + bd.Name + "BD Path" + bd.__PATH);

            Logger.Writeline("-- BD Object to add is --" + bd);

            // This call sits outside the try, so an HttpRequestException here is not converted by
            // GetExceptionForPortal.
            Subscription _Subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            bd.PlanId = _Subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.AddBD(subscriptionId,bd);
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }
            // Returns the same bd instance that was passed in, now holding the PlanId resolved
            // from the subscription.
            return Json(bd);
        }

        /// <summary>
        /// Follows the same steps as AddBD: a null check, plan lookup and PlanId overwrite, then
        /// the ACI call, with only that call wrapped in the try.
        /// </summary>
        public async Task<JsonResult> RemoveBD(string subscriptionId, BD BD)
        {
            if (BD == null)
            {
                Logger.Writeline("The BD is null");
                throw new ArgumentNullException("BD");
            }
            Logger.Writeline("<==== RemoveBD ====> " + subscriptionId + " BDName " + BD.Name);
            Logger.Writeline("-- BD Object to delete --" + BD);
            // As in AddBD, a failure fetching the subscription is not converted for the portal.
            Subscription _Subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            BD.PlanId = _Subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.RemoveBD(subscriptionId, BD);
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }
            return Json(BD);
        }

        /// <summary>
        /// Lists every BD in each subscription's plan. AddRange appends with no de-duplication, so
        /// two ids that return the same BD show it twice.
        /// </summary>
        public async Task<JsonResult> ListAllBDs(string[] subscriptionIds)
        {
            Logger.Writeline("<==== ListAllBDs ====>");
            List<BD> _BDList = new List<BD>();

            try
            {
                if ((subscriptionIds == null) || (subscriptionIds.Length == 0))
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (string subscriptionId in subscriptionIds)
                {
                    Subscription _Subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
                    List<BD> _BD = await ClientFactory.ACIClient.ListAllBDsInPlan(subscriptionId,_Subscription.PlanId);
                    _BDList.AddRange(_BD);

                }
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }
            return JsonDataSet(_BDList, "Name", null, null);
        }
    }
}
