/*
 * Mirrors subscription lifecycle callbacks onto APIC tenants. AddSubscription reads the ACI plan
 * from the subscription's single quota setting and keeps the subscription in a process-wide static
 * list. Unless the plan leaves mapping to an APIC admin, it creates a tenant named after the
 * subscription id. DeleteSubscription resolves the tenant through PoliciesController and withdraws
 * load balancers, shared services and contracts through ACITenantApiController. It then sends one
 * final PolUpdate that deletes the tenant or only its link to the subscription, plus the EPGs of
 * the default application profile. UpdateSubscription only looks up the mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.APIC.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using ApiClient = Calranex.ACI.WAP.ApiClient;


namespace Calranex.ACI.WAP.Api.Controllers
{
    public class SubscriptionsController : ApiController
    {
        /// <summary>
        /// Static, so one list is shared by all controller instances and requests for the life of
        /// the application domain. AddSubscription appends to it and DeleteSubscription removes
        /// entries by id.
        /// </summary>
        public static List<Subscription> subscriptions = new List<Subscription>();

        /// <summary>
        /// Returns 200 OK for both mapped and unmapped subscriptions and changes nothing. Only an
        /// HttpResponseException from the lookup without the "not mapped" reason phrase propagates.
        /// </summary>
        [ActionName("NonUsage")]
        [HttpPut]
        public HttpResponseMessage UpdateSubscription(Subscription subscription)
        {
            Logger.Writeline("Update subscription ID:{0} Name:{1} Started", subscription.SubscriptionId, subscription.SubscriptionName);
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);

            String tenantName = string.Empty;
            try
            {
                tenantName = PoliciesController.GetApicTenantName(subscription.SubscriptionId);

                if (string.IsNullOrEmpty(tenantName))
                {
                    Logger.Writeline("No Match found for Subscription ID - Allow Update to complete.  SubscriptionID:{0}", subscription.SubscriptionId);
                    return response;
                }
            }
            catch (HttpResponseException ex)
            {
                // A reason phrase containing this text is treated the same as an empty tenant
                // name; any other HttpResponseException is rethrown.
                if (ex.Response.ReasonPhrase.Contains("currently not mapped to a Calranex APIC Tenant"))
                {
                    Logger.Writeline("No Match found for Subscription ID - Allow Update to complete.  SubscriptionID:{0}", subscription.SubscriptionId);
                    return response;
                }
                throw ex;
            }

            Logger.Writeline("Update subscription ID:{0} Name:{1} Completed", subscription.SubscriptionId, subscription.SubscriptionName);
            return response;
        }

        [HttpPost]
        public HttpResponseMessage AddSubscription(Subscription subscription)
        {
            // A null body yields 400 Bad Request before anything is logged.
            if (subscription == null)
            {
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest));
            }
            Logger.Writeline("New subscription ID {0} Name {1}", subscription.SubscriptionId, subscription.SubscriptionName);
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);

            ACIPlan plan = null;
            // Exactly one quota setting is required, and any other count throws a plain Exception
            // rather than an HttpResponseException. A single setting whose key is not
            // "aciPlanData" leaves plan null, which ends in 400 below.
            if (subscription.QuotaSettings.Count == 1)
            {
                var quotaSetting = subscription.QuotaSettings[0];
                Logger.Writeline("Quota Key {0} Value {1}", quotaSetting.Key, quotaSetting.Value);
                if (quotaSetting.Key == "aciPlanData")
                {
                    try
                    {
                        plan = Calranex.ACI.WAP.Api.Utils.JsonDeserializeFromString<ACIPlan>(quotaSetting.Value);
                        if (plan == null)
                        {
                            Logger.Writeline("Failed to deserialize plan data json string");
                        }
                        else
                        {
                            Logger.Writeline("Success deserialize plan data json string");
                        }
                    }
                    catch (System.Exception e)
                    {
                        Logger.Writeline("Exception in serializing plan data json string {0}", e);
                        throw e;
                    }
                }
            }
            else
            {
                var ex = new System.Exception("QuotaSettings missing from Subscription");
                response.StatusCode = HttpStatusCode.BadRequest;
                throw ex;
            }

            if (plan == null)
            {
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest));
            }

            // The subscription is recorded before any APIC call, so it stays in the list even if
            // tenant creation is skipped or PolUpdate throws.
            subscriptions.Add(subscription);
            // When the plan sets MapApicTenant, tenant creation is left to an APIC administrator
            // and the request succeeds without contacting APIC.
            if (plan.MapApicTenant == true)
            {
                Logger.Writeline("Skipping call APIC to add Tenant, Plan requires APIC Admin to add subscriptionId:{0}", subscription.SubscriptionId);
                return response;
            }

            // Naming the tenant with the subscription id is what DeleteSubscription later checks
            // to decide whether to delete the whole tenant. The admin id goes into the
            // description.
            var tenant = new fvTenant();
            tenant.name = subscription.SubscriptionId;
            tenant.descr = subscription.AdminId;

            try
            {
                Logger.Writeline("Calling APIC to add Tenant {0}", subscription.SubscriptionId);
                ApicClient.PolUpdate<fvTenant>(tenant);
                Logger.Writeline("Added tenant {0} done", subscription.SubscriptionId);
            }
            catch (System.Exception e)
            {
                response.StatusCode = HttpStatusCode.BadRequest;
                throw e;
            }
            return response;
        }

        [ActionName("NonUsage")]
        [HttpDelete]
        public HttpResponseMessage DeleteSubscription(string subscriptionId)
        {
            Logger.Writeline("DeleteSubscription({0})", subscriptionId);
            // The in-memory entry is removed first, whether or not the lookup and APIC cleanup
            // below succeed.
            subscriptions.RemoveAll(s => s.SubscriptionId == subscriptionId);
            HttpResponseMessage response = Request.CreateResponse(HttpStatusCode.OK);

            String tenantName = string.Empty;
            try
            {
                // As in UpdateSubscription, an empty name or the "not mapped" reason phrase ends
                // the request with 200 OK and no APIC cleanup.
                tenantName = PoliciesController.GetApicTenantName(subscriptionId);

                if (string.IsNullOrEmpty(tenantName))
                {
                    Logger.Writeline("No Match found for Subscription ID - Allow Deletion to complete.  SubscriptionID:{0}", subscriptionId);
                    return response;
                }
            }
            catch (HttpResponseException ex)
            {
                if (ex.Response.ReasonPhrase.Contains("currently not mapped to a Calranex APIC Tenant"))
                {
                    Logger.Writeline("No Match found for Subscription ID - Allow Deletion to complete.  SubscriptionID:{0}", subscriptionId);
                    return response;
                }
                throw ex;
            }

            ACITenantApiController.DeleteAllTenantServices(subscriptionId);

            // This object is only assembled here and reaches APIC through the single PolUpdate at
            // the end of the try block, after all other cleanup.
            var fvTenant = new fvTenant();
            fvTenant.name = tenantName;

            // String.Compare is case-sensitive here. For subscription "s1" on tenant "s1", the
            // whole tenant is marked deleted. On tenant "T", only the vmmOrchsExtTenant child with
            // guid "s1" is marked deleted and the tenant remains.
            if (String.Compare(subscriptionId, tenantName) == 0)
            {
                fvTenant.status = "deleted";
            }
            else
            {
                fvTenant.vmmOrchsExtTenant = new fvTenantVmmOrchsExtTenant[1];
                fvTenant.vmmOrchsExtTenant[0] = new fvTenantVmmOrchsExtTenant();
                fvTenant.vmmOrchsExtTenant[0].guid = subscriptionId;
                fvTenant.vmmOrchsExtTenant[0].status = "deleted";
            }

            try
            {
                Logger.Writeline("Calling APIC to cleanup Tenant {0}", tenantName);

                // Each load balancer gets Act "Delete" and is sent back through
                // UpdateLBConfigurationEx. Entries without a PlanId are only logged and left in
                // place.
                var lbs = ACITenantApiController.GetLBConfigurationsEx(subscriptionId);
                foreach (Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration lb in lbs)
                {
                    lb.subscriptionId = subscriptionId;
                    lb.Act = "Delete";
                    if (!string.IsNullOrEmpty(lb.PlanId))
                    {
                        ACITenantApiController.UpdateLBConfigurationEx(subscriptionId, lb);
                    }
                    else
                    {
                        Logger.Writeline("Not cleaning up shared Loadbalancer {0} because of invalid config (missing planId)", lb.Name);
                    }
                }

                // Stop providing/consuming any shared contracts (not just the ones in this subscription)
                var tenantSrvcs = ApicClient.GetApicTenantPlanSrvces(tenantName);
                // A null Items list skips shared service cleanup altogether.
                if (tenantSrvcs.Items != null)
                {
                    foreach (imdataFvOptedPlanSrvc srvc in tenantSrvcs.Items)
                    {
                        string srvcTenantName = string.Empty;
                        string srvcAppProfileName = string.Empty;
                        string srvcEPGName = string.Empty;
                        Utils.ParseTenantACIPlanSrvc(srvc.dn, out srvcTenantName, out srvcAppProfileName, out srvcEPGName);
                        var tenantSharedService = new TenantSharedService(subscriptionId/*not essential*/, string.Empty);
                        tenantSharedService.ContractDn = srvc.srvcDn;
                        tenantSharedService.Name = srvc.name;
                        tenantSharedService.EpgName = srvcEPGName;
                        tenantSharedService.Description = srvc.descr;

                        // Comparing the contract's tenant with this tenant separates services this
                        // tenant provides from services it consumes from another tenant.
                        string srvcPlanTenName = Utils.GetTenantFromContractDn(srvc.srvcDn);
                        if (srvcPlanTenName == tenantName)
                        {
                            // Stop providing to the consumers
                            List<TenantSharedService> consumers = ACITenantApiController.GetConsumersForSharedServicesInt(tenantName, tenantSharedService.Name);
                            // As provider, each consumer's entry is marked deleted and sent under
                            // that consumer's own subscription id, one ACITenantPlan per consumer.
                            foreach (TenantSharedService consumer in consumers)
                            {
                                consumer.Status = "deleted";
                                ACITenantPlan tenPlan = new ACITenantPlan();
                                tenPlan.SubscriptionId = consumer.SubscriptionId;
                                tenPlan.ConsumedServices = new List<TenantSharedService>();
                                tenPlan.ConsumedServices.Add(consumer);
                                ACITenantApiController.UpdateConsumedSharedServicesInt(tenPlan.SubscriptionId, tenPlan);
                            }

                            continue;
                        }

                        // Stop consuming the contract (only one consumer)
                        if (String.Compare(subscriptionId, tenantName) != 0)
                        {
                            tenantSharedService.Status = "deleted";
                            ACITenantPlan tenPlan = new ACITenantPlan();
                            tenPlan.SubscriptionId = subscriptionId;
                            tenPlan.ConsumedServices = new List<TenantSharedService>();
                            tenPlan.ConsumedServices.Add(tenantSharedService);
                            ACITenantApiController.UpdateConsumedSharedServicesInt(tenPlan.SubscriptionId, tenPlan);
                        }
                    }
                }

                Logger.Writeline("Cleaning up contracts");
                var contracts = ApicClient.GetApicTenantContractsWithConsProv(tenantName);
                List<ACIContractEntry> apicContracts = ACITenantApiController.GetContractsInt(subscriptionId);
                var entriesToDelete = new List<ACIContractEntry>();
                // If either list is missing, contract and EPG cleanup are both skipped, and the
                // final PolUpdate carries only the tenant or link deletion.
                if (contracts.Items != null && apicContracts != null)
                {
                    foreach (ACIContractEntry adminContract in apicContracts)
                    {
                        Logger.Writeline("Handling entry {0} (From: {1}, To: {2})", adminContract.Name, adminContract.FromEpgName, adminContract.ToEpgName);
                        string contractName = adminContract.Name;
                        // Matching is by exact, case-sensitive name. For entries without L3ExtName
                        // whose FromEpgName is not "external", an APIC contract is skipped unless
                        // both EPG types resolve and are equal. A match whose consumers and
                        // providers all lie in the default profile queues the entry once and ends
                        // the inner loop.
                        foreach (imdataVzBrCP apicContract in contracts.Items)
                        {
                            // Check if the contract is a match
                            if (apicContract.name.Equals(contractName))
                            {
                                Logger.Writeline("Matching Contract Found: {0}", apicContract.dn);
                                if (string.IsNullOrEmpty(adminContract.L3ExtName) && !("external".Equals(adminContract.FromEpgName)) )
                                {
                                    // Check if the EPG's match type (we avoid deleting the expanded GOLD(PROD)-SILVER(MULTITIER) contracts
                                    WAPACIEPGType fromType = 0;
                                    WAPACIEPGType toType = 0;
                                    try
                                    {
                                        fromType = PoliciesController.ValidateEpgType(tenantName, adminContract.FromEpgName);
                                        toType = PoliciesController.ValidateEpgType(tenantName, adminContract.ToEpgName);
                                    }
                                    catch (Exception e) 
                                    {
                                        Logger.Writeline("Excluding {0} from cleanup because types for source and dest could not be resolved, Exception:{1}", apicContract.dn, e.Message);
                                        continue;
                                    }

                                    if (fromType != toType)
                                    {
                                        Logger.Writeline("Excluding {0} from cleanup because difference between FromEPG type {1} and ToEpg type {2}. This Contract was not pushed by WAP or something was altered via APIC", apicContract.dn, fromType, toType);
                                        continue;
                                    }
                                }

                                if (Utils.AllConsAndProvInAppDefault(apicContract.vzRtCons, apicContract.vzRtProv))
                                {
                                    Logger.Writeline("Contract {0} is valid for cleanup", apicContract.dn);
                                    entriesToDelete.Add(adminContract);
                                    break;
                                }
                                else
                                {
                                    Logger.Writeline("Excluding {0} from cleanup because some consumer/provider of the Contract are not in the application profile default", apicContract.dn);
                                }
                            }
                        }
                    }

                    // Iterate on entries to delete (needed to include the 2-way contract deletion)
                    foreach (ACIContractEntry entry in entriesToDelete)
                    {
                        // Entries with an L3ExtName are sent with FromEpgName forced to "external"
                        // before UpdateContractEntryInt is called.
                        entry.EntryStatus = "deleted";
                        if (!string.IsNullOrEmpty(entry.L3ExtName))
                        {
                            entry.FromEpgName = "external";
                        }
                        ACITenantApiController.UpdateContractEntryInt(subscriptionId, entry);
                    }

                    Logger.Writeline("Cleaning EPGs");

                    // Only EPGs whose ApName is "default" become deleted children of a "default"
                    // application profile; EPGs of other profiles are left alone.
                    var fvAp = new fvTenantFvAp();
                    fvAp.name = "default";

                    var fvAEPgs = new List<fvTenantFvApFvAEPg>();
                    var epgsInDefaultAp = ACITenantApiController.ListEndPointGroupsInt(subscriptionId);
                    foreach(EndPointGroup epg in epgsInDefaultAp)
                    {
                        if ("default".Equals(epg.ApName))
                        {
                            Logger.Writeline("Cleaning EPG {0}", epg.Name);
                            var fvAEPg = new fvTenantFvApFvAEPg();
                            fvAEPg.name = epg.Name;
                            fvAEPg.status = "deleted";
                            fvAEPgs.Add(fvAEPg);
                        }
                    }

                    // Attaching the profile to fvTenant folds the EPG deletions into the same
                    // update as the tenant or link deletion.
                    fvAp.fvAEPg = fvAEPgs.ToArray();
                    fvTenant.fvAp = new fvTenantFvAp[1];
                    fvTenant.fvAp[0] = fvAp;
                }

                // Everything assembled above goes to APIC in this one call. Any exception in the
                // block, including from the earlier cleanup calls, is rethrown, and steps already
                // done are not rolled back.
                ApicClient.PolUpdate<fvTenant>(fvTenant);

                Logger.Writeline("Cleanup of tenant {0} done", tenantName);
            }
            catch (System.Exception e)
            {
                response.StatusCode = HttpStatusCode.BadRequest;
                throw e;
            }
            return response;
        }
    }
}
