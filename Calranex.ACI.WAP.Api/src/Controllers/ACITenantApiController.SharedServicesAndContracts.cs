/*
 * Web API actions that let a tenant subscription read and change shared-service contracts on an
 * APIC fabric. Every action first maps the subscription ID to an APIC tenant name through
 * PoliciesController.GetApicTenantName. Read paths then query APIC through ApicClient and merge
 * the results into view models. Write paths validate the input, build an fvTenant object tree in
 * memory and send it with ApicClient.PolUpdate, or hand the work to PoliciesController. Several
 * public actions delegate to internal static counterparts ending in "Int", so other code can call
 * the same logic without a controller instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public partial class ACITenantApiController : ApiController
    {
        /// <summary>
        /// Builds a new plan for the caller's subscription from the request's PlanId only; the
        /// body's SubscriptionId appears only in the log. If APIC has no DN for the plan, a DN is
        /// built under the subscription's VMM domain: with domain D and PlanId p1 it becomes
        /// D/orchs-&lt;PLAN_PROV_NAME&gt;/plan-p1. PopulatePlanAndTenantServices then fills the
        /// plan's services for that DN and tenant.
        /// </summary>
        [HttpPost]
        public ACITenantPlan FindTenantPlan(string subscriptionId, ACITenantPlan tenantPlan)
        {
            Logger.Writeline("FindTenantPlan ----- {0} ----- {1}", tenantPlan.SubscriptionId, tenantPlan.PlanId);
            ACITenantPlan plan = new ACITenantPlan();
            plan.SubscriptionId = subscriptionId;
            plan.PlanId = tenantPlan.PlanId;
            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            string planDn = PoliciesController.GetPlanDnByIDFromApic(plan.PlanId);
            // Only an empty string from GetPlanDnByIDFromApic selects the fallback that builds the
            // DN.
            if (planDn == string.Empty)
            {
                // Plan not found, find the corresponding cloud for the subscription (this is the tenant cloud)
                // and cloud name
                string vmmDomain = PoliciesController.GetVmmDomainForCachedTenant(subscriptionId);
                if (string.IsNullOrEmpty(vmmDomain))
                {
                    // Fallback used when the cached tenant lookup gives no VMM domain.
                    vmmDomain = PoliciesController.GetVmmDomDnForSubscription(subscriptionId);
                }
                if (string.IsNullOrEmpty(vmmDomain))
                {
                    string faultMsg = string.Format("The subscription {0} is not associated with any cloud", subscriptionId);
                    Logger.Writeline(faultMsg);
                    // Reports a subscription with no VMM domain as a web fault; the DN build below
                    // needs a domain.
                    PoliciesController.HandleWebException(faultMsg);
                }
                // Form a plan DN
                planDn = vmmDomain + "/orchs-" + ACIAdminApiController.PLAN_PROV_NAME + "/plan-" + plan.PlanId;
            }
            // Fills the plan object in place; the log line below reads AvailableServices.Count, so
            // it must be set after this call.
            PopulatePlanAndTenantServices(subscriptionId, tenantName, planDn, plan);
            Logger.Writeline("Services count in plan {0}", plan.AvailableServices.Count);
            return plan;
        }

        /// <summary>
        /// Thin HTTP entry point; all logic lives in the static variant so other code can reuse it.
        /// </summary>
        [HttpPut]
        public ACITenantPlan UpdateConsumedSharedServices(string subscriptionId, ACITenantPlan tenantPlan)
        {
            return UpdateConsumedSharedServicesInt(subscriptionId, tenantPlan);
        }

        /// <summary>
        /// Turns the plan's consumed services into a single APIC tenant update. Each service
        /// becomes an opted-plan-service record and a consumer relation on its EPG, plus a
        /// tenant-level contract interface. Everything goes out in one PolUpdate, and the input
        /// plan is returned unchanged.
        /// </summary>
        internal static ACITenantPlan UpdateConsumedSharedServicesInt(string subscriptionId, ACITenantPlan tenantPlan)
        {
            Logger.Writeline("UpdateTenantPlan ----- {0} ----- {1}", tenantPlan.SubscriptionId, tenantPlan.PlanId);
            // A null or empty ConsumedServices list returns the input as is, with no APIC call.
            if ((tenantPlan.ConsumedServices == null) || (!tenantPlan.ConsumedServices.Any()))
            {
                return tenantPlan;
            }

            // The caller's tenant name is used both for the ownership check and as the name of the
            // tenant object being written.
            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            // If we are modifying someone else's plan, we can't touch their contracts
            if (tenantPlan.SubscriptionId != subscriptionId)
            {
                foreach (TenantSharedService service in tenantPlan.ConsumedServices)
                {
                    // When the plan belongs to another subscription, every consumed contract must
                    // sit in the caller's own tenant (tenant parsed from the contract DN, compared
                    // ordinally). Any mismatch is reported as a fault.
                    if (!string.Equals(Utils.GetTenantFromContractDn(service.ContractDn), tenantName, StringComparison.Ordinal))
                    {
                        string faultMsg = string.Format("Unauthorized attempt to affect service {0} in tenant {1} by tenant {2}", service.ContractDn, tenantPlan.SubscriptionId, subscriptionId);
                        Logger.Writeline(faultMsg);
                        PoliciesController.HandleWebException(faultMsg);
                    }
                }
            }

            try
            {
                fvTenant tenant = new fvTenant() { name = tenantName };
                fvTenantFvAp tenantApp = new fvTenantFvAp();
                // These maps are keyed by EPG name, so several services on the same EPG gather
                // under one EPG object and its child lists.
                var epgMap = new Dictionary<string, fvTenantFvApFvAEPg>();
                var fvOptedPlanSrvcMap = new Dictionary<string, List<fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc>>();
                var tenantVzCPIfList = new List<fvTenantVzCPIf>();
                var fvRsConsIfMap = new Dictionary<string, List<fvRsConsIf>>();
                foreach (TenantSharedService sservice in tenantPlan.ConsumedServices)
                {
                    Logger.Writeline("Processing EPG {0} consuming shared service {1}", sservice.EpgName, sservice.ContractDn);
                    string epgName = sservice.EpgName;
                    string apName = PoliciesController.DEFAULT_AP_NAME;
                    // Every EPG goes under the one default application profile; the name is set on
                    // each pass but is always the same.
                    tenantApp.name = apName;
                    if (!epgMap.ContainsKey(epgName))
                    {
                        // Created once per distinct EPG name, with status "modified" so the
                        // existing EPG is changed and not replaced.
                        epgMap[epgName] = new fvTenantFvApFvAEPg() { name = epgName, status = "modified" };
                        fvOptedPlanSrvcMap[epgName] = new List<fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc>();
                        fvRsConsIfMap[epgName] = new List<fvRsConsIf>();
                    }

                    fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc fvOptedPlanSrvc = new fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc();
                    fvOptedPlanSrvc.srvcDn = sservice.ContractDn;
                    fvOptedPlanSrvc.name = Utils.GetContractFromDn(sservice.ContractDn);
                    // Status comes from the request, so the same call can add or remove an opted
                    // service.
                    fvOptedPlanSrvc.status = sservice.Status;
                    fvOptedPlanSrvc.descr = sservice.Description;
                    fvOptedPlanSrvcMap[epgName].Add(fvOptedPlanSrvc);

                    // The interface name joins the contract's tenant, the contract name and the
                    // EPG. For tenant T, contract web and EPG e1 it is "Cs_T_web_e1".
                    // GetContractsInt later splits consumer interface names on "Cs_".
                    string subjName = "Cs_" + Utils.GetTenantFromContractDn(sservice.ContractDn) + "_" + fvOptedPlanSrvc.name + "_" + epgName;
                    var tnVzRsIf = new fvTenantVzCPIfVzRsIf() { tDn = fvOptedPlanSrvc.srvcDn };
                    // The interface points at the shared contract DN through vzRsIf, so the EPG
                    // consumes the contract through this local interface.
                    fvTenantVzCPIf tVzCPIf = new fvTenantVzCPIf() { name = subjName, status = sservice.Status, vzRsIf = new fvTenantVzCPIfVzRsIf[] { tnVzRsIf } };
                    tenantVzCPIfList.Add(tVzCPIf);

                    fvRsConsIf rfvRsConsIf = new fvRsConsIf();
                    // Links the EPG's consumer relation to the interface above by name, so both
                    // must use the same subjName.
                    rfvRsConsIf.tnVzCPIfName = tVzCPIf.name;
                    rfvRsConsIf.status = sservice.Status;
                    fvRsConsIfMap[epgName].Add(rfvRsConsIf);
                }
                // Second pass: only after all services are grouped are the gathered lists turned
                // into arrays on each EPG.
                foreach (fvTenantFvApFvAEPg epg in epgMap.Values)
                {
                    var fvOrchsInfo = new fvTenantFvApFvAEPgFvOrchsInfo();
                    fvOrchsInfo.name = epg.name;
                    fvOrchsInfo.fvOptedPlanSrvc = fvOptedPlanSrvcMap[epg.name].ToArray();
                    epg.fvOrchsInfo = new fvTenantFvApFvAEPgFvOrchsInfo[] { fvOrchsInfo };
                    epg.fvRsConsIf = fvRsConsIfMap[epg.name].ToArray();
                }
                // EPG order in the request follows dictionary enumeration, not request order.
                tenantApp.fvAEPg = epgMap.Values.ToArray();
                tenant.fvAp = new fvTenantFvAp[] { tenantApp };
                tenant.vzCPIf = tenantVzCPIfList.ToArray();

                Logger.Writeline("Services count in plan {0}", tenantPlan.ConsumedServices.Count);
                // The whole tenant subtree goes out in one call.
                ApicClient.PolUpdate<fvTenant>(tenant);
            }
            catch (Exception e)
            {
                Logger.Writeline("UpdateTenantPlan failed {0}", e);
                // Logs and rethrows with the original stack, so the caller still sees the failure.
                throw;
            }

            return tenantPlan;
        }

        /// <summary>
        /// Normalizes the protocol and requires a destination EPG. It then runs deletion checks or
        /// duplicate checks depending on Status, and refuses a contract name already bound to
        /// another EPG in the same tenant. The write is handed to
        /// PoliciesController.UpdateSharedServiceContract under the default application profile.
        /// </summary>
        [HttpPut]
        public void UpdateSharedService(string subscriptionId, ACISharedServiceContractEntry entry)
        {
            Logger.Writeline("Update shared service tenant {0} contract {1} action {2}", subscriptionId, entry.ContractName, entry.Status, entry.EntryStatus);

            // Converts the protocol to APIC's form before validation and the write, so both see
            // the same value.
            entry.Protocol = ACIClient.GetApicProtocol(entry.Protocol); 

            if (string.IsNullOrEmpty(entry.ToEpgName))
            {
                string faultMsg = string.Format("Invalid destination EPG Name in {0}", entry.ToEpgName);
                PoliciesController.HandleWebException(faultMsg);
            }
            string toTenantName = PoliciesController.GetApicTenantName(subscriptionId);
            string toEpgName = entry.ToEpgName;
            string toApName = PoliciesController.DEFAULT_AP_NAME;

            // Only the exact status "deleted" runs the deletion checks; any other status counts as
            // a create or update.
            if (entry.Status == "deleted")
            {
                ValidateSharedServiceDeletion(toTenantName, entry);
            }
            else
            {
                ValidateNoDuplicate(toTenantName, entry);
            }
            // We don't want duplicate contracts with same name with different EPGs to be created
            // for a tenant.
            imdata fvOptedPlanSrvcs = ApicClient.GetApicTenantPlanSrvces(toTenantName);
            // Items is null when the tenant has no opted plan services, and then the name check is
            // skipped.
            if (fvOptedPlanSrvcs.Items != null)
            {
                foreach (imdataFvOptedPlanSrvc item in fvOptedPlanSrvcs.Items)
                {
                    string tName = string.Empty;
                    string aName = string.Empty;
                    string epgName = string.Empty;
                    // Splits each service DN into tenant, application profile and EPG; only tenant
                    // and EPG are used below.
                    Utils.ParseTenantACIPlanSrvc(item.dn, out tName, out aName, out epgName);
                    if (tName == toTenantName)
                    {
                        if (item.name == entry.ContractName)
                        {
                            // Example: "web" already on EPG e1 and requested for e2 is refused; a
                            // request for e1 passes, so existing bindings can be updated.
                            if (epgName != toEpgName)
                            {
                                string faultMsg = string.Format("Shared service {0} is already associated with EPG {1} cannot associate with {2}. Choose a different name", item.name, epgName, toEpgName);
                                Logger.Writeline(faultMsg);
                                PoliciesController.HandleWebException(faultMsg);
                            }
                        }
                    }
                }
            }

            // Entry fields and both statuses (entry and contract) go to PoliciesController
            // unchanged.
            PoliciesController.UpdateSharedServiceContract(entry.ContractName, toEpgName, toApName, toTenantName, entry.dFromPort, entry.dToPort, entry.Protocol, entry.EntryStatus, entry.Status, entry.Description, entry.Name);
        }

        /// <summary>
        /// Writes one contract named after the service, with global scope, one subject and one
        /// filter of the same name. There is one filter entry per rule, and the subject is tied to
        /// the filter by name.
        /// </summary>
        [HttpPut]
        public void UpdateSharedServiceRules(string subscriptionId, SharedService service)
        {
            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            fvTenant tenant = new fvTenant() { name = tenantName };

            // "global" scope lets EPGs in other tenants consume this contract.
            fvTenantVzBrCP brcp = new fvTenantVzBrCP() { name = service.Name, scope = "global" };
            string subjectName = PoliciesController.GetSubjectName(service.Name);
            fvTenantVzFilter filter = new fvTenantVzFilter() { name = service.Name };
            List<fvTenantVzFilterVzEntry> filterEntries = new List<fvTenantVzFilterVzEntry>();
            foreach (ACIContractEntry aciEntry in service.Rules)
            {
                aciEntry.Protocol = ACIClient.GetApicProtocol(aciEntry.Protocol);

                fvTenantVzFilterVzEntry entry = new fvTenantVzFilterVzEntry();
                // When deleting, it is possible we do not have the name of the contract
                // so we will do a best effort and construct the name
                if (aciEntry.EntryStatus != "deleted")
                {
                    // Entry names join ports and protocol with no separator: ports 80 and 80 over
                    // tcp give "vzE_8080tcp".
                    entry.name = "vzE_" + aciEntry.dFromPort + aciEntry.dToPort + aciEntry.Protocol;
                }
                else
                {
                    // On delete, a supplied name wins so entries saved under another name can be
                    // removed; otherwise the create formula is rebuilt.
                    if (string.IsNullOrEmpty(aciEntry.Name))
                    {
                        entry.name = "vzE_" + aciEntry.dFromPort + aciEntry.dToPort + aciEntry.Protocol;
                    }
                    else
                    {
                        entry.name = aciEntry.Name;
                    }
                }
                entry.dFromPort = aciEntry.dFromPort;
                entry.dToPort = aciEntry.dToPort;
                entry.prot = aciEntry.Protocol;
                // Every entry is an IP entry; only ports and protocol vary.
                entry.etherT = "ip";
                // Each rule's own status decides whether that entry is added or deleted.
                entry.status = aciEntry.EntryStatus;
                filterEntries.Add(entry);
            }
            filter.vzEntry = filterEntries.ToArray();
            tenant.vzFilter = new fvTenantVzFilter[] { filter };
            fvTenantVzBrCPVzSubjVzRsSubjFiltAtt vzRsSubj = new fvTenantVzBrCPVzSubjVzRsSubjFiltAtt();
            vzRsSubj.tnVzFilterName = filter.name;
            fvTenantVzBrCPVzSubj vzSubj = new fvTenantVzBrCPVzSubj();
            vzSubj.name = subjectName;
            vzSubj.vzRsSubjFiltAtt = new fvTenantVzBrCPVzSubjVzRsSubjFiltAtt[] { vzRsSubj };
            // The contract is attached before its subject; both are references, so the finished
            // tree holds the subject either way.
            tenant.vzBrCP = new fvTenantVzBrCP[] { brcp };
            brcp.vzSubj = new fvTenantVzBrCPVzSubj[] { vzSubj };
            try
            {
                Logger.Writeline("Calling APIC to Update Tenant");
                ApicClient.PolUpdate<fvTenant>(tenant);
                Logger.Writeline("Update tenant from Config for subscription {0} done", subscriptionId);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Tenant Update from config in APIC failed due to exception {0}", ex.ToString());
                Logger.Writeline(msg);
                // Logs the full exception, then rethrows the original.
                throw;
            }
        }

        /// <summary>
        /// Lists only the names of the tenant's L3 external outs; returns an empty list when APIC
        /// has none.
        /// </summary>
        [HttpGet]
        public List<ACIL3ExtOut> GetL3ExtOuts(string subscriptionId)
        {
            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            List<ACIL3ExtOut> connections = new List<ACIL3ExtOut>();
            imdata fvExtNetIfs = ApicClient.GetApicL3ExtOuts(tenantName);
            if (fvExtNetIfs.Items != null)
            {
                foreach (imdataL3extOut item in fvExtNetIfs.Items)
                {
                    ACIL3ExtOut exOut = new ACIL3ExtOut() { Name = item.name };
                    connections.Add(exOut);
                }
            }            
            return connections;
        }

        /// <summary>
        /// HTTP entry point for the static contract listing below.
        /// </summary>
        [HttpGet]
        public List<ACIContractEntry> GetContracts(string subscriptionId)
        {
            return GetContractsInt(subscriptionId);
        }

        // This API returns a list of contract rules managed by the Admin on behalf of this Tenant
        internal static List<ACIContractEntry> GetContractsInt(string subscriptionId)
        {
            // Builds contract entries from the tenant's filter entries and fills in destination
            // and source EPGs from provided, consumed and local consumed relations. Entries that
            // end with no source EPG are left out.
            string TenantName = PoliciesController.GetApicTenantName(subscriptionId);
            List<ACIContractEntry> entries = new List<ACIContractEntry>();

            Logger.Writeline("<====== GetContracts for {0} ======>", subscriptionId);
            try
            {
                // Keyed by filter name; a later filter entry with the same name replaces an
                // earlier one.
                Dictionary<string, ACIContractEntry> entryNameMap = new Dictionary<string, ACIContractEntry>();
                imdata vzEntries = ApicClient.GetApicFilterEntriesInTenant(TenantName);
                // With no filter entries there is nothing to match, so the relation queries are
                // skipped.
                if (vzEntries.Items == null)
                {
                    Logger.Writeline("No filter entries in tenant {0}", TenantName);
                    return entries;
                }
                foreach (imdataVzEntry item in vzEntries.Items)
                {
                    ACIContractEntry entry = new ACIContractEntry();
                    entry.dFromPort = item.dFromPort;
                    entry.dToPort = item.dToPort;
                    entry.Protocol = item.prot;
                    // The key is the filter name from the entry DN. Below it is matched against
                    // contract names, so only contracts named like their filter are found, as
                    // UpdateSharedServiceRules creates them.
                    entry.Name = Utils.GetFilterNameFromEntry(item.dn);
                    entry.SetDisplay();
                    entryNameMap[entry.Name] = entry;
                }

                imdata fvRsProvs = ApicClient.GetProvContractsFromApic(TenantName);
                if (fvRsProvs.Items != null)
                {
                    foreach (imdataFvRsProv item in fvRsProvs.Items)
                    {
                        try
                        {
                            string epgName = string.Empty;
                            string appName = string.Empty;
                            // wap-mt-tenant-1/AP-tenant-1/EPG-epg--1
                            Utils.ParseProvContract(item.dn, out epgName, out appName);

                            // A provided contract fills in its entry only when a filter of the
                            // same name exists.
                            string provContractName = item.tnVzBrCPName;
                            if (entryNameMap.ContainsKey(provContractName))
                            {
                                // Names holding the L3Ext prefix get source "external", which
                                // keeps the entry through the final filter even with no consumer
                                // EPG.
                                if (item.tnVzBrCPName.Contains(Calranex.ACI.SCVMM.Contracts.Abbreviation.L3ExtPrefix))
                                {
                                    // This is the case that this shared service is provided to something else outside the tenant
                                    // This is the L3Ext shared connection case - external is a special string in Contract DB that signifies this
                                    entryNameMap[provContractName].FromEpgName = "external"; 
                                }
                                // In all cases, the EPG name remains the same
                                entryNameMap[provContractName].ToEpgName = epgName;

                                // The destination tenant is recorded as the subscription ID, not
                                // the APIC tenant name.
                                entryNameMap[provContractName].ToTenant = subscriptionId;
                            }
                        }
                        catch (Exception e)
                        {
                            // A DN that fails to parse is logged and skipped, so one bad relation
                            // doesn't stop the listing.
                            Calranex.ACI.Utils.Logger.Logger.Writeline("Unable to Parse fvRsProv:{0}, for subscriptionID:{1}, Message:{2}", item.dn, TenantName, e.Message);
                            // No-op, move onto the next contract
                        }
                    }
                }

                // Same variable, now holding consumer interface relations.
                fvRsProvs = ApicClient.GetConsContractsFromApic(TenantName);
                if (fvRsProvs.Items != null)
                {
                    foreach (imdataFvRsConsIf item in fvRsProvs.Items)
                    {
                        // Could be a contract to shared service running in the current tenant or an
                        // L3 external network
                        if (item.tnVzCPIfName.Contains(Calranex.ACI.SCVMM.Contracts.Abbreviation.L3ExtPrefix))
                        {
                            // Splitting on "T_" for tenant T turns "T_svc" into "svc", which is
                            // then looked up as the contract name.
                            string contractToken = TenantName + "_"; // This is done since end user can provided names such as Tenantname_Admin-L3Ext5
                            string[] l3ExtTokens = { contractToken };
                            // L3Ext interface names without the tenant token are ignored.
                            if (item.tnVzCPIfName.Contains(contractToken))
                            {
                                string[] tokens = item.tnVzCPIfName.Split(l3ExtTokens, StringSplitOptions.RemoveEmptyEntries);
                                string provContractName = tokens[0];
                                if (entryNameMap.ContainsKey(provContractName))
                                {
                                    // Setting both FromEpgName and L3ExtName makes
                                    // UpdateContractEntryInt send this entry down the external
                                    // connection path.
                                    string l3ExtName = Utils.GetL3ExtName(item.dn);
                                    if (!string.IsNullOrEmpty(l3ExtName))
                                    {
                                        entryNameMap[provContractName].FromEpgName = l3ExtName;
                                        entryNameMap[provContractName].L3ExtName = l3ExtName;
                                    }
                                }
                            }

                        }
                        else // Contract inside tenant
                        {
                            // Consumed contract, if a contract in the Consumed Subject tab, eliminate entries without the FromEpgName, from the contract DB
                            // NOTE- we can't eliminate these entries because the queries have come already - but we can eliminate from the user interface ...
                            string consContractName = string.Empty;
                            // Names built as "Cs_..." lose that prefix here: "Cs_abc" gives "abc",
                            // which is looked up whole.
                            string[] tokens = new string[] { "Cs_" };
                            string[] l3ExtNodes = item.tnVzCPIfName.Split(tokens, StringSplitOptions.RemoveEmptyEntries);
                            // A name that is exactly "Cs_" yields no tokens, so the empty default
                            // stays and the lookup is skipped.
                            if (l3ExtNodes.Length >= 1)
                            {
                                consContractName = l3ExtNodes[0];
                            }
                            if (!string.IsNullOrEmpty(consContractName) && entryNameMap.ContainsKey(consContractName))
                            {
                                string epgName = string.Empty;
                                string appName = string.Empty;
                                string tenantName = string.Empty;
                                // wap-mt-tenant-1/AP-tenant-1/EPG-epg--1
                                Utils.ParseConsIf(item.dn, out tenantName, out epgName, out appName);
                                // The consuming EPG becomes the entry's source.
                                entryNameMap[consContractName].FromEpgName = epgName;
                            }
                        }
                    }
                }

                // -------- Contracts within Application Profiles - used to build HeatMap like topology -------------------------
                fvRsProvs = ApicClient.GetLocalConsContractsFromApic(TenantName);
                // Local consumer relations inside the tenant's application profiles; the contract
                // name comes from the target DN.
                if (fvRsProvs.Items != null)
                {
                    foreach (imdataFvRsCons item in fvRsProvs.Items)
                    {
                        if (!string.IsNullOrEmpty(item.tDn))
                        {
                            string contractName = Utils.GetContractFromDn(item.tDn);
                            if (!string.IsNullOrEmpty(contractName))
                            {
                                if (entryNameMap.ContainsKey(contractName))
                                {
                                    string epgName = string.Empty;
                                    string appName = string.Empty;
                                    string tenantName = string.Empty;
                                    Utils.ParseLocalConsIf(item.dn, out tenantName, out epgName, out appName);
                                    // Passes run in order and overwrite FromEpgName, so a local
                                    // consumer replaces a source set by an interface or the
                                    // "external" marker.
                                    entryNameMap[contractName].FromEpgName = epgName;
                                }
                            }
                        }
                    }
                }
                // -------- END Contracts within Application Profiles - used to build HeatMap like topology -------------------------
                foreach (var item in entryNameMap.ToArray())
                {
                    // Iterates a snapshot via ToArray so entries can be removed from the map
                    // inside the loop.
                    if (string.IsNullOrEmpty(item.Value.FromEpgName))
                    {
                        entryNameMap.Remove(item.Key);
                    }
                }
                // Only entries with a source EPG are returned.
                entries.AddRange(entryNameMap.Values);
            }
            catch (Exception ex)
            {
                Logger.Writeline("Get Contracts threw an exception {0}", ex);
                // Rethrows after logging so callers see the APIC failure.
                throw;
            }

            return entries;
        }

        /// <summary>
        /// HTTP entry point; the static variant holds the logic.
        /// </summary>
        [HttpPost]
        public void UpdateContractEntry(string subscriptionId, ACIContractEntry entry)
        {
            UpdateContractEntryInt(subscriptionId, entry);
        }

        /// <summary>
        /// Sends external connections to UpdateExtConnInt. Otherwise it checks that both EPGs have
        /// the same type, splits their names into EPG, application profile and tenant, and requires
        /// a local destination tenant and distinct EPGs. Missing names are filled in before the
        /// write goes to PoliciesController.UpdateContractEntry.
        /// </summary>
        internal static void UpdateContractEntryInt(string subscriptionId, ACIContractEntry entry)
        {
            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            Logger.Writeline("Name: {0} subscription {1}, from EPG: {2}, toEpg {3} Status {4} ======>  ", entry.Name, subscriptionId, entry.FromEpgName, entry.ToEpgName, entry.EntryStatus);

            // Protocol is converted first, so the generated name and the write both use APIC's
            // form.
            entry.Protocol = ACIClient.GetApicProtocol(entry.Protocol);

            // Case-insensitive match; the value is normalized to lowercase "external" before it is
            // passed on.
            if (string.Compare(entry.FromEpgName, "external", true) == 0)
            {
                // Handle Consumed Contract for Shared Connection Case
                // Provided SSL on Admin and consumed by SSL Terminator on tenant-1
                entry.FromEpgName = "external"; 
                UpdateExtConnInt(tenantName, entry);
                return;
            }

            // A non-empty L3ExtName, as GetContractsInt sets for L3Ext consumers, also takes the
            // external path.
            if (!string.IsNullOrEmpty(entry.L3ExtName))
            {
                // Internal definition of an External connection 
                UpdateExtConnInt(tenantName, entry);
                return;
            }

            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType fromEpgType = Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.None;
            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType toEpgType = Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.None;
            try
            {
                fromEpgType = PoliciesController.ValidateEpgType(tenantName, entry.FromEpgName);
                toEpgType = PoliciesController.ValidateEpgType(tenantName, entry.ToEpgName);
            }
            catch(Exception ex)
            {
                // The client gets a generic message; exception details go only to the log.
                string error = $"Unable to Update/Remove APIC Admin managed object";
                Logger.Writeline("{0}, Exception:{1}", error, ex.Message);
                PoliciesController.HandleWebException($"{error}");
            }
            // Can't create a contract between these two EPG types
            if (fromEpgType != toEpgType)
            {
                // An EPG type mismatch on either side is reported as a fault.
                string faultMsg = string.Format("Contracts cannot be created between from EPG type {0}  to ToEpg type {1}", fromEpgType, toEpgType);
                Logger.Writeline(faultMsg);
                PoliciesController.HandleWebException(faultMsg);
            }

            string toEpgName;
            string toApName;
            string toTenantName;
            // Splits the API-form EPG string into EPG, application profile and tenant parts.
            Utils.GetEpgFromApiFormat(entry.ToEpgName, out toEpgName, out toApName, out toTenantName);
            if (string.IsNullOrEmpty(toEpgName))
            {
                string faultMsg = string.Format("Invalid destination EPG Name in {0}", entry.ToEpgName);
                PoliciesController.HandleWebException(faultMsg);
            }
            // A missing application profile falls back to the default one.
            if (string.IsNullOrEmpty(toApName))
            {
                toApName = PoliciesController.DEFAULT_AP_NAME;
            }

            if (!string.IsNullOrEmpty(toTenantName))
            {
                // An empty tenant part means local; a different tenant is refused.
                if (toTenantName != tenantName)
                {
                    string faultMsg = string.Format("Invalid local tenant Name {0}", entry.ToEpgName);
                    PoliciesController.HandleWebException(faultMsg);
                }
            }

            string fromEpgName;
            string fromApName;
            string fromTenantName;
            // The source tenant part is passed on unchanged to UpdateContractEntry.
            Utils.GetEpgFromApiFormat(entry.FromEpgName, out fromEpgName, out fromApName, out fromTenantName);
            if (string.IsNullOrEmpty(fromEpgName))
            {
                string faultMsg = string.Format("Invalid src EPG Name in {0}", entry.FromEpgName);
                PoliciesController.HandleWebException(faultMsg);
            }
            // Only EPG names are compared; application profiles play no part in this check.
            if (fromEpgName == toEpgName)
            {
                string faultMsg = string.Format("From and To EPG are the same {0}", fromEpgName);
                Logger.Writeline(faultMsg);
                PoliciesController.HandleWebException(faultMsg);
            }
            if (string.IsNullOrEmpty(fromApName))
            {
                fromApName = PoliciesController.DEFAULT_AP_NAME;
            }
            // Name needs to be unique for creation but not for deletion
            if (entry.EntryStatus != "deleted")
            {
                if (string.IsNullOrEmpty(entry.Name))
                {
                    // Generated from the endpoints: web to db over tcp, ports 3306 to 3306, gives
                    // "web_db_tcp_3306_3306".
                    entry.Name = fromEpgName + "_" + toEpgName + "_" + entry.Protocol + "_" + entry.dFromPort + "_" + entry.dToPort;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(entry.Name))
                {
                    // A delete needs the stored name; it is never rebuilt here.
                    string faultMsg = "Entry name cannot be empty, while deleting a contract";
                    Logger.Writeline(faultMsg);
                    PoliciesController.HandleWebException(faultMsg);
                }
            }
            // The write uses the caller's tenant as the destination tenant, with the normalized
            // names and defaults from above.
            PoliciesController.UpdateContractEntry(entry.Name, toEpgName, toApName, tenantName, fromEpgName, fromApName, fromTenantName, entry.dFromPort, entry.dToPort, entry.Protocol, entry.EntryStatus);
        }

        /// <summary>
        /// Instance wrapper that passes its arguments straight to UpdateExtConnInt.
        /// </summary>
        private void UpdateExtConn(string subscriptionId, ACIContractEntry entry)
        {
            UpdateExtConnInt(subscriptionId, entry);
        }
    }
}
