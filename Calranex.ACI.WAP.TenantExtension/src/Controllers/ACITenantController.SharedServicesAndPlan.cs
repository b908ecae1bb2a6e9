/*
 * MVC actions for the tenant portal that read and update shared-service and tenant-plan data. Plan
 * lookups first fetch the subscription from the tenant management client to get its PlanId, then
 * ask the ACI client for the plan under that id. The actions that take several subscription ids
 * reject a null or empty array with HttpException and merge the results for every subscription
 * into one list. In every action an HttpRequestException from the wrapped calls is rethrown
 * through GetExceptionForPortal, and results go back through JsonDataSet.
 */
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.TenantExtension.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    using ACI.Utils.Logger;

    public sealed partial class ACITenantController : ExtensionController
    {
        #region Sub-Apps

        /// <summary>
        /// Finds the ACLs available for shared services of the specified provider.
        /// </summary>
        /// <returns></returns>
        public async Task<JsonResult> FindACLsForSharedServices(string subscriptionId, string svcDn)
        {
            var aclNames = new List<ACIContractEntry>();
            // Splitting on "/brc-" and taking a[1] passes on the text after the first "/brc-". For
            // example, "uni/tn-Common/brc-Web" splits into ["uni/tn-Common", "Web"], giving "Web".
            // Anything after a second "/brc-" lands in a[2] and is ignored. A DN without "/brc-"
            // yields one element, so a[1] throws IndexOutOfRangeException before the try block is
            // reached.
            var a = svcDn.Split(new[] { "/brc-" }, StringSplitOptions.RemoveEmptyEntries);
            var tenantName = a[1]; // e.g. uni/tn-<TenantName>/out-<NAme>/instP-<NAme> & uni/brc-
            // Query contract details
            try
            {
                // Only HttpRequestException is converted for the portal; any other exception from
                // this call propagates unchanged.
                aclNames = await ClientFactory.ACIClient.GetAclsForSharedServices(subscriptionId, tenantName);
                Logger.Writeline("For provider {0} ACL count is {1}", svcDn, aclNames.Count);
            }
            catch (HttpRequestException hre)
            {
                throw GetExceptionForPortal(hre);
            }
            Logger.Writeline("Successfully received shared srvc ACLs");
            return JsonDataSet(aclNames);
        }

        /// <summary>
        /// Loads all the shared provider contracts done for deployment
        /// </summary>
        public async Task<JsonResult> FindTenantSharedServices(params string[] subscriptionIds)
        {
            List<TenantSharedService> data = new List<TenantSharedService>();
            Logger.Writeline("<============= FindTenantSharedServices ==============>");
            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                Logger.Writeline("Subscription ID is empty");
                // This is thrown outside the try block, and HttpException is not an
                // HttpRequestException, so it reaches the caller as is.
                throw new HttpException("Subscription Id not found");
            }

            try
            {
                foreach (var subscriptionId in subscriptionIds)
                {
                    // Each subscription costs two awaited calls in sequence. A failure for any one
                    // subscription aborts the whole request, so no partial list is returned.
                    var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
                    var apiPlan = new ACITenantPlan { SubscriptionId = subscriptionId, PlanId = subscription.PlanId };
                    var p = await ClientFactory.ACIClient.FindTenantPlan(subscriptionId, apiPlan);
                    foreach (var prov in p.ProvidedServices)
                    {
                        // The Type value tags each entry's role, so the single flat list can still
                        // be split into provided and consumed services. For each subscription,
                        // providers are added before consumers.
                        prov.Type = "Provider";
                        data.Add(prov);
                    }
                    foreach (var cons in p.ConsumedServices)
                    {
                        cons.Type = "Consumer";
                        data.Add(cons);
                    }
                }
            }
            catch (HttpRequestException hre)
            {
                throw GetExceptionForPortal(hre);
            }
            return JsonDataSet(data);
        }

        /// <summary>
        /// Encapsulates the deployed Tenant plan
        /// </summary>
        /// <param name="subscriptionIds"></param>
        /// <returns></returns>
        public async Task<JsonResult> FindTenantPlan(params string[] subscriptionIds)
        {
            Logger.Writeline("<============= FindTenantPlan ==============>");
            // SubscriptionId to ACI Tenant Plan
            var plans = new List<ACITenantPlan>();
            // A single variable is reused across iterations; each pass overwrites it after the
            // previous plan has already been added to the list.
            ACITenantPlan plan = null;

            if (subscriptionIds == null || subscriptionIds.Length == 0)
            {
                Logger.Writeline("Subscription ID is empty");
                throw new HttpException("Subscription Id not found");
            }

            try
            {
                foreach (var subscriptionId in subscriptionIds)
                {
                    var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
                    var apiPlan = new ACITenantPlan { SubscriptionId = subscriptionId, PlanId = subscription.PlanId };
                    plan = await ClientFactory.ACIClient.FindTenantPlan(subscriptionId, apiPlan);
                    plans.Add(plan);
                }
            }
            catch (HttpRequestException hre)
            {
                throw GetExceptionForPortal(hre);
            }
            return JsonDataSet(plans);
        }

        /// <summary>
        /// Updates the tenant plan deployed
        /// </summary>
        public async Task<JsonResult> UpdateTenantPlan(string subscriptionId, ACITenantPlan plan)
        {
            Logger.Writeline("<============= UpdateTenantPlan {0} ==============>", subscriptionId);
            // Provided and available services are nulled before the update, so the plan passed to
            // UpdateConsumedSharedServices carries only its consumed services among these three
            // lists.
            plan.ProvidedServices = null;
            plan.AvailableServices = null;
            if (plan.ConsumedServices != null)
            {
                foreach (var cons in plan.ConsumedServices)
                    Logger.Writeline("Tenant plan epg {0} service {1} -- contract {2}", cons.EpgName, cons.Name, cons.ContractDn);
            }
            // This call sits outside the try block, so an HttpRequestException here is not
            // converted by GetExceptionForPortal.
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            var planId = subscription.PlanId;
            // Any PlanId the caller supplied is overwritten with the plan id of the subscription.
            plan.PlanId = planId;

            try
            {
                // The returned plan replaces the input, so the response reflects what the ACI
                // client returned rather than what was posted.
                plan = await ClientFactory.ACIClient.UpdateConsumedSharedServices(subscriptionId, plan);
            }
            catch (HttpRequestException hre)
            {
                throw GetExceptionForPortal(hre);
            }
            return JsonDataSet(plan);
        }

        /// <summary>
        /// Look up for all the deployed contracts
        /// </summary>
        public async Task<JsonResult> ListContract(params string[] subscriptionIds)
        {
            Logger.Writeline("<==== ListContract ====>");
            var allContracts = new List<ACIContractEntry>();

            try
            {
                // This check sits inside the try block, but the catch handles only
                // HttpRequestException, so this HttpException still propagates unchanged.
                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (var subscriptionId in subscriptionIds)
                {
                    // Contracts from each subscription are appended in the order the ids were
                    // given; duplicates across subscriptions are kept.
                    var contracts = await ClientFactory.ACIClient.GetContractsList(subscriptionId);
                    allContracts.AddRange(contracts);
                }
            }
            catch (HttpRequestException hre)
            {
                throw GetExceptionForPortal(hre);
            }
            Logger.Writeline("Before JSON contracts -- ", allContracts);
            return JsonDataSet(allContracts, "Name");
        }

        #endregion
    }
}
