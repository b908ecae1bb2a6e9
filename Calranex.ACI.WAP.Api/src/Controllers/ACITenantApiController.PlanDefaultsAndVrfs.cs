/*
 * Serves tenant-facing operations on an APIC fabric for one subscription: it validates and applies
 * external L3 connection contracts for an EPG, lists tenant VRFs (contexts), creates and removes
 * them, and lists bridge domains with their subnets and EPG counts.
 * PoliciesController.GetApicTenantName maps each subscription to an APIC tenant name. Objects are
 * read through ApicClient queries and written by posting an fvTenant tree to ApicClient.PolUpdate.
 * A plan's default bridge domain and its context are looked up from one of two fixed DNs, chosen
 * by the plan's vpcEnabled flag, and are relabelled default so listings can show them beside the
 * tenant's own objects. The list methods log exceptions and return what they have gathered, while
 * the write methods report failures through ReportError with an entry of errorMessages.
 */
namespace Calranex.ACI.WAP.Api.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Authentication.ExtendedProtection;
    using System.Web;
    using System.Web.Http;

    using Calranex.ACI.Apic.RestClient;
    using Calranex.ACI.Utils.Logger;
    using Calranex.ACI.WAP.ApiClient.DataContracts;
    using Calranex.ACI.WAP.Contracts;

    using System.Net.Http;
    using System.Net;
    using Microsoft.Win32;
    using SCVMM.Contracts;


    using HttpControllerContext = System.Web.Http.Controllers.HttpControllerContext;
    using System.Security.Cryptography;
    using System.Net.Http.Formatting;


    public partial class ACITenantApiController : ApiController
    {
       /// <summary>
       /// Validates and applies one external L3 connection entry for a subscription. It resolves
       /// the destination EPG and picks the L3Out name from the EPG type. For an add, it checks
       /// that the EPG's bridge domain shares a context with the L3Out and that the entry name is
       /// unused. It then passes everything to PoliciesController.UpdateL3Ext. When entry.Name is
       /// empty on an add, this method fills it in.
       /// </summary>
       internal static void UpdateExtConnInt(string subscriptionId, ACIContractEntry entry)
        {
            string dstTenantName;
            string dstApName;
            string dstEpgName;
            // ToEpgName is split into EPG, application profile and tenant parts; the tenant part
            // is later replaced by the subscription's own APIC tenant.
            Utils.GetEpgFromApiFormat(entry.ToEpgName, out dstEpgName, out dstApName, out dstTenantName);

            string apicTenant = PoliciesController.GetApicTenantName(subscriptionId);

            // The L3Out name stays default unless the EPG type selects another: DEFAULT_EVA takes
            // the name carried by the entry, and VPC_NON_CUSTOM uses vpcDefault.
            string l3ExtName = "default";

            WAPACIEPGType epgTypeAct = WAPACIEPGType.WAPEPGTYPE_NONE;
            try
            {
                epgTypeAct = PoliciesController.ValidateEpgType(subscriptionId, entry.ToEpgName);

                if (epgTypeAct == WAPACIEPGType.WAPEPGTYPE_DEFAULT_EVA)
                {
                    string logstr = string.Format("Direct external connection for VPC EPG {0} L3Ext {1}", dstEpgName, entry.L3ExtName);

                    Logger.Writeline(logstr);
                    l3ExtName = entry.L3ExtName;
                }
                else if (epgTypeAct == WAPACIEPGType.WAPEPGTYPE_VPC_NON_CUSTOM)
                {
                    l3ExtName = "vpcDefault";
                }
            }
            catch (Exception ex)
            {
                // A failure while classifying the EPG is passed to HandleWebException; if
                // execution continues, epgTypeAct stays WAPEPGTYPE_NONE and l3ExtName stays
                // default.
                Logger.Writeline("Unable to Update/Remove APIC Admin managed object, Exception:{0}", ex.Message);
                string msg = string.Format("Unable to Update/Remove APIC Admin managed object");
                PoliciesController.HandleWebException(msg);
            }

            if ( (string.IsNullOrEmpty(dstEpgName)))
            {
                string message = string.Format("Invalid destination EPG Name in {0}", entry.ToEpgName);
                PoliciesController.HandleWebException(message);
            }

            if (string.IsNullOrEmpty(dstApName))
            {
                // An EPG string without an application profile falls back to the controller's
                // default AP name.
                dstApName = PoliciesController.DEFAULT_AP_NAME;
            }

            // The destination tenant always becomes the subscription's tenant, whatever tenant
            // ToEpgName named.
            dstTenantName = apicTenant;
            if (entry.EntryStatus != "deleted")
            {
               if (string.IsNullOrEmpty(entry.Name))
               {
                   // The generated name joins prefix, EPG, protocol and both ports with no
                   // separators. For example, EPG web with tcp, 80 and 80 gives the prefix
                   // followed by webtcp8080. The duplicate check below compares against this name.
                   entry.Name = Abbreviation.L3ExtPrefix + dstEpgName + entry.Protocol + entry.dFromPort + entry.dToPort;
               }
            }
            else if (string.IsNullOrEmpty(entry.Name))
            {
                // A delete must carry the name, because the name is what identifies the L3
                // external objects to remove.
                string message = "Entry name cannot be empty, while deleting a contract";
                Logger.Writeline(message);
                PoliciesController.HandleWebException(message);
            }

            //fetch contracts from apic
            List<ACIContractEntry> contractEntries = GetContractsInt(apicTenant);
            {
                // Existing contracts for the tenant are used twice: the add path checks them for a
                // duplicate name, and the delete path counts sibling entries among them.
                if (entry.EntryStatus != "deleted")
                {
                    string dstTenant = string.Empty;
                    string dstContext = string.Empty;
                    string dstBDTenant = string.Empty;
                    string dstBD = string.Empty;
                    // Reads the EPG's relation to its bridge domain; exactly one is expected, and
                    // its target DN yields the BD's tenant and name.
                    imdata rsBdDn = ApicClient.GetTenantRsBdFromApic(apicTenant, dstApName, dstEpgName);
                    if (rsBdDn.Items != null)
                    {
                        Logger.Writeline("Number of RsBDs:{0}", rsBdDn.Items.Count());
                        if (rsBdDn.Items.Count() != 1)
                        {
                            string message = string.Format("EPG:{0} does not have an associated Bridge Domain", dstEpgName);
                            Logger.Writeline(message);
                            PoliciesController.HandleWebException(message);
                        }

                        foreach (imdataFvRsBd rsbddn in rsBdDn.Items)
                        {
                            try
                            {
                                Logger.Writeline("RsBD DN:{0}, tDn:{1}", rsbddn.dn, rsbddn.tDn);
                                Utils.ParseRsBdDn(rsbddn.tDn, out dstBDTenant, out dstBD);
                            }
                            catch (Exception ex)
                            {
                                string message = string.Format("Exception:{0}", ex.Message);
                                Logger.Writeline(message);
                                PoliciesController.HandleWebException(message);
                            }
                        }
                    }

                    // Context
                    imdata rct = ApicClient.GetApicTenantRsCtx(dstBDTenant);
                    // Context relations in the BD's tenant are scanned for the one whose owning BD
                    // is dstBD; its target DN gives the context name that the L3Out has to share.
                    if (rct.Items != null)
                    {
                        string dstCtxTenant = string.Empty;
                        string dstCtxName = string.Empty;
                        foreach (imdataFvRsCtx ct in rct.Items)
                        {
                            if (string.Equals(Utils.GetBDFromRsCtx(ct.dn), dstBD))
                            {
                                Logger.Writeline("rsContext DN:{0}", ct.dn);
                                Utils.ParseFvCtxDn(ct.tDn, out dstCtxTenant, out dstCtxName);
                                Logger.Writeline("Target Context in tn-{0}, ctx-{1}", dstCtxTenant, dstCtxName);
                                dstContext = dstCtxName;
                            }
                        }
                    }

                    bool l3OutRsECtxMatches = false;
                    // Reads the L3Out's context relations in the BD tenant. The add is accepted
                    // only if one of them targets the same context name as the BD. ParseFvCtxDn
                    // writes each examined relation's tenant back into dstBDTenant.
                    imdata l3OutRsEctx = ApicClient.GetApicL3ExtRsEctx(dstBDTenant, l3ExtName);
                    foreach (imdataL3extRsEctx e in l3OutRsEctx.Items)
                    {
                        if (!string.IsNullOrEmpty(e.tDn))
                        {
                            string l3extCtx = string.Empty;
                            Logger.Writeline("L3ExtOutRs DN: {0}, CTX:{1}", e.dn, e.tDn);
                            Utils.ParseFvCtxDn(e.tDn, out dstBDTenant, out l3extCtx);
                            // Only context names are compared here, not their tenants.
                            if (string.Equals(dstContext, l3extCtx))
                            {
                                Logger.Writeline("Found Matching tn-{0}, ctx-{1}",dstBDTenant, l3extCtx);
                                l3OutRsECtxMatches = true;
                                break;
                            }
                        }
                    }

                    if (!l3OutRsECtxMatches)
                    {
                        string message = "L3ExtOut and Target Network are not in the same Context";
                        Logger.Writeline(message);
                        PoliciesController.HandleWebException(message);
                    }

                    //validate user under the same tenant already doesn't have a contract associated to this bd
                    var lAssociatedBd = contractEntries.Find(x =>
                                                             String.Equals(x.Name, entry.Name));
                    // An existing contract with the same name, generated or supplied, means this
                    // EPG, protocol and port combination is already connected, so the add is
                    // refused.
                    if (lAssociatedBd != null)
                    {
                        var message = "Target Network/Protocol already associated to an external L3 network.";
                        Logger.Writeline(message);
                        PoliciesController.HandleWebException(message);
                    }
                }

                {
                    // Becomes true only when the deleted entry is the last contract whose name
                    // starts with the prefix plus this EPG name. That lets UpdateL3Ext also clean
                    // up objects shared by those contracts. For example, contracts for EPG web on
                    // ports 80 and 443 count 2 on the first delete and 1 on the second. Names of
                    // an EPG such as web2 also match the prefix web.
                    bool deleteL3EpgRelates = false;
                    if (entry.EntryStatus == "deleted")
                    {
                        string L3epgPrefix = Abbreviation.L3ExtPrefix + dstEpgName;
                        var fileteredEntriesByL3EpgPrefix =
                                        contractEntries.FindAll(x => x.Name.StartsWith(L3epgPrefix));
                        if (fileteredEntriesByL3EpgPrefix.Count() == 1)
                        {
                            //Perform all the object clean-up
                            deleteL3EpgRelates = true;
                        }
                    }
                    // The final argument tells UpdateL3Ext whether the EPG is of the DEFAULT_EVA
                    // type, whose L3Out name came from the entry.
                    PoliciesController.UpdateL3Ext(entry.Name, dstEpgName, dstApName,
                                                   dstTenantName, entry.dFromPort,
                                                   entry.dToPort,
                                                   entry.Protocol, l3ExtName,
                                                   entry.EntryStatus,
                                                   deleteL3EpgRelates,
                                                   epgTypeAct == WAPACIEPGType.WAPEPGTYPE_DEFAULT_EVA);
                }
            }
        }

        /// <summary>
        /// Classifies a plan by reading it from APIC. A lookup that does not return exactly one
        /// plan gives PLAN_UNKNOWN.
        /// </summary>
        private PlanType GetPlanType(string planId)
        {
            PlanType retVal = PlanType.PLAN_UNKNOWN;

            imdata imdataPlan = ApicClient.GetApicPlanByID(planId);
            if (imdataPlan.Items != null && imdataPlan.Items.Count() == 1) 
            {
                imdataVmmOrchsProvPlan prov_plan = imdataPlan.Items[0] as imdataVmmOrchsProvPlan ;

                // vpcEnabled counts as on when it equals yes or true, ignoring case; any other
                // value, null included, makes the plan shared.
                if (string.Compare(prov_plan.vpcEnabled, "yes", true) == 0 ||
                    string.Compare(prov_plan.vpcEnabled, "true", true) == 0 ) 
                {
                    retVal = PlanType.PLAN_VPC;
                }
                else
                {
                    retVal = PlanType.PLAN_SHARED;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the plan's default bridge domain, read from vpcDefaultBDDN for VPC plans or
        /// defaultBDDN for shared plans. It returns null for an unknown plan or when the DN lookup
        /// does not yield exactly one BD.
        /// </summary>
        private imdataFvBD GetPlanDefaultBD(string planId)
        {
            imdataFvBD retVal = null;

            imdata rspPlanBD = null;
            if (string.IsNullOrWhiteSpace(planId))
            {
                // Whitespace-only ids are rejected here too, before any APIC call.
                throw new ArgumentNullException("planId", "planId is NULL");
            }

            PlanType planType = GetPlanType(planId);
            switch (planType)
            {
                case PlanType.PLAN_VPC:
                    rspPlanBD = ApicClient.GetTenantBDbyDnFromApic(vpcDefaultBDDN);
                    break;
                case PlanType.PLAN_SHARED:
                    rspPlanBD = ApicClient.GetTenantBDbyDnFromApic(defaultBDDN);
                    break;
                // rspPlanBD stays null here, so the method returns null.
                case PlanType.PLAN_UNKNOWN:
                    break;
            }

            if (rspPlanBD != null && rspPlanBD.Items != null && rspPlanBD.Items.Count() == 1)
            {
                retVal = rspPlanBD.Items[0] as imdataFvBD;
                // The BD is relabelled default whatever its name on APIC, so both plan kinds show
                // the same name in ListBDs; its dn is left as read.
                retVal.name = "default";
            }

            return retVal;
        }

        /// <summary>
        /// Follows the plan default BD's single context relation to the context object. It returns
        /// null when the BD, the relation or the context is missing, or when either is not unique.
        /// </summary>
        private imdataFvCtx GetPlanDefaultCtx(string planId)
        {
            imdataFvCtx retVal = null;

            imdataFvBD rspPlanBD = GetPlanDefaultBD(planId);

            if (null != rspPlanBD && 
                rspPlanBD.fvRsCtx != null &&
                rspPlanBD.fvRsCtx.Count() == 1)
            {
                imdataFvRsCtx fvRsCtx = rspPlanBD.fvRsCtx[0];
                imdata rankFvCtxTDN = ApicClient.GetTenantCtxbyDnFromApic(fvRsCtx.tDn);

                if (null != rankFvCtxTDN   && 
                    rankFvCtxTDN.Items != null && 
                    rankFvCtxTDN.Items.Count() == 1)
                {
                    retVal = rankFvCtxTDN.Items[0] as imdataFvCtx;
                    // The context is relabelled default, which is one of the names AddTenantCtx
                    // refuses for tenant-created contexts.
                    retVal.name = "default";
                }
            }

            return retVal;
        }

        /// <summary>
        /// Blocks operations on any object whose DN lies in the common tenant, where the plan
        /// defaults live. A null path passes.
        /// </summary>
        private void RestrictDefaultObjectOperation(string objectPath)
        {
            if ((objectPath != null) && (objectPath.StartsWith("uni/tn-common/")))
            {
                string msg = string.Format("You don't have required permissions to perform this operation.");
                // The rejection is sent as 404 NotFound with a permission message and thrown as
                // HttpResponseException.
                var message = this.Request.CreateErrorResponse(HttpStatusCode.NotFound, msg);
                throw new HttpResponseException(message);
            }
        }

        /// <summary>
        /// Returns at most one entry: the context of the plan's default BD. Unlike
        /// GetPlanDefaultCtx, it keeps the context's APIC name and leaves Status and PlanId unset.
        /// </summary>
        [HttpGet]
        public List<Ctx> ListDefaultTenantCtxes(string subscriptionId, string planId)
        {
            Logger.Writeline("<=== ListDefaultTenantCtxes ===>");

            List<Ctx> vrfs = new List<Ctx>();

            try
            {
                imdata rspAllPlan = ApicClient.GetApicPlanByID(planId);

                if (rspAllPlan.Items != null && rspAllPlan.Items.Count() == 1)
                {
                    imdataVmmOrchsProvPlan planNode = rspAllPlan.Items[0] as imdataVmmOrchsProvPlan;

                    imdata rspPlanBD = null;
                    imdataFvBD fvbd = null;

                    // Same vpcEnabled rule as GetPlanType: yes or true, ignoring case, selects the
                    // VPC default BD DN.
                    if (string.Compare(planNode.vpcEnabled, "yes", true) == 0 ||
                        string.Compare(planNode.vpcEnabled, "true", true) == 0)
                    {
                        rspPlanBD = ApicClient.GetTenantBDbyDnFromApic(vpcDefaultBDDN);
                    }
                    else
                    {
                        rspPlanBD = ApicClient.GetTenantBDbyDnFromApic(defaultBDDN);
                    }

                    if (rspPlanBD.Items != null &&
                        rspPlanBD.Items.Count() == 1)
                    {
                        fvbd = rspPlanBD.Items[0] as imdataFvBD;
                    }

                    // fvbd is still null when the BD query did not return exactly one item; the
                    // exception raised here is caught below and the empty list is returned.
                    if (fvbd.fvRsCtx != null &&
                        fvbd.fvRsCtx.Count() == 1)
                    {
                        imdataFvRsCtx fvRsCtx = fvbd.fvRsCtx[0];
                        imdata rankFvCtxTDN = ApicClient.GetTenantCtxbyDnFromApic(fvRsCtx.tDn);

                        if (rankFvCtxTDN != null &&
                            rankFvCtxTDN.Items != null &&
                            rankFvCtxTDN.Items.Count() == 1)
                        {
                            imdataFvCtx fvCtx = rankFvCtxTDN.Items[0] as imdataFvCtx;
                            Ctx vrf = new Ctx();
                            vrf.Name = fvCtx.name;
                            vrf.SubscriptionId = subscriptionId;
                            // Health is the current value of the first health instance, rendered
                            // as a string.
                            vrf.Health = fvCtx.healthInst[0].cur.ToString();
                            vrf.__PATH = fvCtx.dn;
                            vrfs.Add(vrf);
                            Logger.Writeline(" ctx: {0} status {1} SubId {2} PlanID {3}", vrf.Name, vrf.Status, vrf.SubscriptionId, vrf.PlanId);
                        }
                    }
                }
           }
           catch (Exception ex)
           {
               // Any failure is only logged, so callers get whatever was collected, possibly an
               // empty list.
               string msg = string.Format("ListDefaultTenantCtxes failed due to exception {0} \n {1}", ex.Message, ex.ToString());
               Logger.Writeline(msg);
           }

            return vrfs;
        }

        /// <summary>
        /// Lists the tenant's own contexts with a deletability status and a count of bridge domains
        /// pointing at each. When planId is given, it appends the plan's default context under the
        /// name default.
        /// </summary>
        [HttpGet]
        public List<Ctx> ListTenantCtxes(string subscriptionId, string planId)
        {
            Logger.Writeline("<=== ListTenantCtxes ===>");

            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            List<Ctx> vrfs = new List<Ctx>();
            // Maps a context DN to every BD-to-context relation in the tenant that targets it.
            Dictionary<string, List<imdataFvRsCtx>> referenceCountMap = new Dictionary<string, List<imdataFvRsCtx>>();
            try
            {
                imdata rspCtxs = ApicClient.GetTenantCtxsFromApic(tenantName);
                imdata rspRsCtx = ApicClient.GetApicTenantRsCtx(tenantName);

                if (rspRsCtx != null && rspRsCtx.Items != null)
                {
                    
                    foreach (imdataFvRsCtx rsctx in rspRsCtx.Items)
                    {
                        // Relations are grouped by target DN; for example, two BDs pointing at one
                        // context give a single key holding a two-item list.
                        if (!referenceCountMap.ContainsKey(rsctx.tDn))
                        {
                            referenceCountMap.Add(rsctx.tDn, new List<imdataFvRsCtx>());
                        }
                        referenceCountMap[rsctx.tDn].Add(rsctx);
                    }
                }

                if (rspCtxs.Items != null)
                {
                    Logger.Writeline(" SubId {0} tenant {1} fvCtxCount {2} ", subscriptionId, tenantName, rspCtxs.Items.Count());
                    foreach (imdataFvCtx fvCtx in rspCtxs.Items)
                    {
                        int referenceCount = 0;
                        Ctx vrf = new Ctx();
                        vrf.Name = fvCtx.name;
                        vrf.SubscriptionId =subscriptionId;
                        // Each context starts as deletable; the loop below clears the status if
                        // any BD relation to it is formed.
                        vrf.Status = "allow_to_be_deleted";
                        vrf.Health = fvCtx.healthInst[0].cur.ToString();
                        vrf.PlanId = planId;
                        vrf.__PATH = fvCtx.dn;

                        if (referenceCountMap.ContainsKey(fvCtx.dn))
                        {
                            List<imdataFvRsCtx> rsctx = new List<imdataFvRsCtx>();
                            if (referenceCountMap.TryGetValue(fvCtx.dn, out rsctx))
                            {

                                foreach (imdataFvRsCtx fvRsCtx in rsctx)
                                {
                                    referenceCount++;
                                    // The state comparison ignores case. For example, three
                                    // relations of which one is formed give Status empty and
                                    // BD_Count 3.
                                    if (string.Equals(fvRsCtx.state, "formed", StringComparison.OrdinalIgnoreCase))
                                    {
                                        vrf.Status = "";
                                    }
                                }
                            }
                        }

                        // BD_Count counts every relation, whatever its state; a context with no
                        // relations gets 0 and stays deletable.
                        vrf.BD_Count = Convert.ToString(referenceCount);
                        vrfs.Add(vrf);
                        Logger.Writeline(" ctx: {0} status {1} SubId {2} PlanID {3}", vrf.Name, vrf.Status, vrf.SubscriptionId, vrf.PlanId);
                    }
                }

                // When a plan id is given, the plan default context is appended after the tenant's
                // own contexts.
                if (planId != null)
                {
                    // Get plan default BD
                    imdataFvCtx pdCtx = GetPlanDefaultCtx(planId);
                    if (pdCtx != null)
                    {

                        Ctx vrf = new Ctx();
                        vrf.Name = pdCtx.name;
                        vrf.SubscriptionId = subscriptionId;
                        vrf.Health = pdCtx.healthInst[0].cur.ToString();
                        vrf.PlanId = planId;
                        vrf.__PATH = pdCtx.dn;
                        // The default context's BD count is fixed at 1, and its Status is left
                        // unset, so it never shows as deletable.
                        vrf.BD_Count = "1";
                        vrfs.Add(vrf);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("ListTenantCtx failed due to exception {0} \n {1}", ex.Message, ex.ToString());
                Logger.Writeline(msg);
            }

            return vrfs;
        }

        /// <summary>
        /// Lists every bridge domain by calling ListBDs with no context filter.
        /// </summary>
        [HttpGet]
        public List<BD> ListAllBDs(string subscriptionId, string planId)
        {
            Logger.Writeline("<=== ListAllBDs ===>");

            return ListBDs(subscriptionId, planId, null);
        }

        /// <summary>
        /// Lists the tenant's bridge domains plus, when planId is given, the plan default BD. With
        /// a TenantCtx whose __PATH is set, only BDs whose first context relation targets that DN
        /// are kept. Each result carries its subnets and the number of EPGs bound to it.
        /// </summary>
        [HttpPost]
        public List<BD> ListBDs(string subscriptionId, string planId, Ctx TenantCtx)
        {
            Logger.Writeline("<=== ListBDs ===>");

            string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            List<BD> bds = new List<BD>();
            // Maps a BD DN to the EPG-to-BD relations that target it; the list length becomes
            // EPG_Count.
            Dictionary<string, List<imdataFvRsBd>> referenceCountMap = new Dictionary<string, List<imdataFvRsBd>>();
            try
            {
                // Items from this query are treated below as bridge domains with their child
                // fvSubnet objects.
                imdata rspSubNets = ApicClient.GetApicTenantSubnets(tenantName);
                imdata rRsBds = ApicClient.GetTenantRsBdFromApic(tenantName);
                List<object> fvBDList = new List<object>();


                if (null != rRsBds && rRsBds.Items != null)
                {
                    foreach (imdataFvRsBd rsBD in rRsBds.Items)
                    {
                        if (!referenceCountMap.ContainsKey(rsBD.tDn))
                        {
                            referenceCountMap.Add(rsBD.tDn, new List<imdataFvRsBd>());
                        }
                        referenceCountMap[rsBD.tDn].Add(rsBD);
                    }
                }

                if (null != rspSubNets && rspSubNets.Items != null)
                {
                    // The items are copied into a list so the plan default BD can be appended to
                    // the same loop.
                    fvBDList = rspSubNets.Items.ToList();
                }

                if (planId != null)
                {
                    // Get plan default BD
                    imdataFvBD pdBD = GetPlanDefaultBD(planId);
                    if (null != pdBD)
                    {
                        fvBDList.Add(pdBD);
                    }
                }


                // Each item is cast to imdataFvBD; an item of another type throws, and the catch
                // below ends the listing with the BDs gathered so far.
                foreach (imdataFvBD fvBD in fvBDList)
                {
                    // A BD is kept when no context or an empty __PATH is given, or when its first
                    // context relation's tDn equals __PATH. __PATH holds a context DN as set by
                    // ListTenantCtxes, including the plan default context's real DN.
                    if ((null == TenantCtx) ||
                        (null != TenantCtx &&
                        (string.IsNullOrEmpty(TenantCtx.__PATH) || 
                        (!string.IsNullOrEmpty(TenantCtx.__PATH) &&
                            (null != fvBD.fvRsCtx && string.Compare(TenantCtx.__PATH, fvBD.fvRsCtx[0].tDn)==0)) )))
                    {
                        int referenceCount = 0;

                        BD bd = new BD();
                        bd.Name = fvBD.name;
                        bd.SubscriptionId = subscriptionId;

                        if (!string.IsNullOrEmpty(fvBD.dn) && fvBD.dn.StartsWith("uni/tn-common/"))
                        {
                            // Common-tenant BDs, such as the plan default, report context default,
                            // matching the name given to the plan default context.
                            bd.Ctx = "default";
                        }
                        else
                        {
                            // Other BDs report the context name from their first context relation.
                            bd.Ctx = fvBD.fvRsCtx[0].tnFvCtxName;
                        }

                        bd.Health = fvBD.healthInst[0].cur;
                        bd.__PATH = fvBD.dn;
                        bd.SubnetGatewayList = new List<BDSubnet>();

                        if (referenceCountMap.ContainsKey(fvBD.dn))
                        {
                            List<imdataFvRsBd> rsbd = new List<imdataFvRsBd>();
                            if (referenceCountMap.TryGetValue(fvBD.dn, out rsbd))
                            {

                                foreach (imdataFvRsBd fvRsbd in rsbd)
                                {
                                    referenceCount++;
                                }
                            }
                        }
                        // EPG_Count is the number of EPG relations to this BD, or 0 when none
                        // exist.
                        bd.EPG_Count= Convert.ToString(referenceCount) ;
                        if (fvBD.fvSubnet != null)
                        {
                            foreach (imdataFvSubnet fvSubnet in fvBD.fvSubnet)
                            {
                                BDSubnet bdSubnet = new BDSubnet();
                                bdSubnet.BDName = fvBD.name;
                                bdSubnet.SubscriptionId = subscriptionId;
                                bdSubnet.Ctx = fvBD.fvRsCtx[0].tnFvCtxName;
                                // A subnet's path is the BD DN plus the subnet's relative name, so
                                // it addresses the subnet object directly.
                                bdSubnet.__PATH = fvBD.dn + "/" + fvSubnet.rn;
                                bdSubnet.Subnet = fvSubnet.ip;
                                bd.SubnetGatewayList.Add(bdSubnet);
                            }
                        }
                        bds.Add(bd);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("ListBDs failed due to exception {0} \n {1}", ex.Message, ex.ToString());
                Logger.Writeline(msg);
            }

            return bds;
        }

        [HttpPost]
        public void AddTenantCtx(string subscriptionId, Ctx vrf)
        {
            string errMsg = "";
            try
            {
                Logger.Writeline("AddTenantCtx sub id: " + subscriptionId + "VRF: " + vrf.Name);

                // default and vpcdefault, compared ignoring case, are refused because the plan
                // default context is listed under that name.
                if (string.IsNullOrEmpty(vrf.Name) ||
                    string.Equals(vrf.Name, "default", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(vrf.Name, "vpcdefault", StringComparison.OrdinalIgnoreCase))
                {
                    errMsg = errorMessages[4];
                }
                else
                {
                    string tenantName = PoliciesController.GetApicTenantName(subscriptionId);

                    imdata rspCtx = ApicClient.GetTenantSingleCtxFromApic(tenantName, vrf.Name);
                    // The context is created only when no context with this name exists in the
                    // tenant; otherwise errorMessages[3] is reported.
                    if (rspCtx == null || (rspCtx != null && rspCtx.Items == null) || (rspCtx != null && rspCtx.Items.Count()== 0))
                    {
                        imdata rspAllPlan = ApicClient.GetApicPlanByID(vrf.PlanId);

                        if (rspAllPlan != null && rspAllPlan.Items != null && rspAllPlan.Items.Count() == 1)
                        {
                            imdataVmmOrchsProvPlan planNode = rspAllPlan.Items[0] as imdataVmmOrchsProvPlan;

                            // Only VPC-enabled plans allow tenant contexts; shared plans get
                            // errorMessages[1].
                            if (string.Compare(planNode.vpcEnabled, "yes", true) == 0 ||
                                string.Compare(planNode.vpcEnabled, "true", true) == 0)
                            {
                                imdata rspCtxs = ApicClient.GetTenantCtxsFromApic(tenantName);

                                // Creation is allowed while the current count is below
                                // maxCtxAllowed. For example, a limit of 3 accepts a new context
                                // when 2 exist and refuses it when 3 exist. A non-numeric limit
                                // throws and ends in errorMessages[0].
                                if (rspCtxs == null ||
                                    (rspCtxs != null && rspCtxs.Items == null) ||
                                    (rspCtxs != null && rspCtxs.Items != null && rspCtxs.Items.Count() < Convert.ToInt32(planNode.maxCtxAllowed)))
                                {
                                    // Only the tenant name and one context name are posted;
                                    // PolUpdate adds the context under the existing tenant.
                                    fvTenant tenant = new fvTenant();
                                    tenant.name = tenantName;

                                    fvTenantFvCtx ctx = new fvTenantFvCtx();
                                    ctx.name = vrf.Name;

                                    tenant.fvCtx = new fvTenantFvCtx[] { ctx };
                                    ApicClient.PolUpdate(tenant);
                                }
                                else
                                {
                                    errMsg = errorMessages[2];
                                }
                            }
                            else
                            {
                                errMsg = errorMessages[1];
                            }
                        }
                        else
                        {
                            errMsg = errorMessages[0];
                        }
                    }
                    else
                    {
                        errMsg = errorMessages[3];
                    }
                }
            }
            catch (Exception ex)
            {
                this.LogException("AddTenantCtx", ex);
                // Any exception, including a null vrf, is logged and mapped to the generic
                // errorMessages[0].
                errMsg = errorMessages[0];
            }

            // ReportError is reached on every path, with errMsg still empty when the context was
            // created.
            ReportError("AddTenantCtx", errMsg);
        }

        [HttpPost]
        public void RemoveVRF(string subscriptionId, Ctx vrf)
        {
            // The common-tenant check runs outside the try, so its HttpResponseException reaches
            // the client instead of being turned into errorMessages[0].
            RestrictDefaultObjectOperation(vrf.__PATH);
            try
            {
                string tenantName = PoliciesController.GetApicTenantName(subscriptionId);

                // The trailing slash matters: for tenant t1, a path under uni/tn-t10/ does not
                // match the prefix.
                string tenantDnPrefix = "uni/tn-" + tenantName + "/";
                if (string.IsNullOrEmpty(vrf.__PATH) ||
                    !vrf.__PATH.StartsWith(tenantDnPrefix, StringComparison.Ordinal))
                {
                    this.ReportError("RemoveVRF", errorMessages[0]);
                    return;
                }

                imdata rspCtx = ApicClient.GetTenantCtxbyDnFromApic(vrf.__PATH);
                // When APIC does not find the context, nothing is posted and no error is reported.
                if (rspCtx != null && rspCtx.Items != null && rspCtx.Items.Count() > 0)
                {
                    imdataFvCtx ctx = rspCtx.Items[0] as imdataFvCtx;
                    fvTenant tenant = new fvTenant();
                    tenant.name = tenantName;

                    fvTenantFvCtx ctxDel = new fvTenantFvCtx();
                    ctxDel.dn = vrf.__PATH;
                    // The context is identified by its DN and marked deleted, so PolUpdate removes
                    // it while leaving the rest of the tenant unchanged.
                    ctxDel.status = "deleted";

                    tenant.fvCtx = new fvTenantFvCtx[] { ctxDel };
                    ApicClient.PolUpdate(tenant);
                }
            }
            catch (Exception ex)
            {
                this.LogException("RemoveVRF", ex);
                // Failures during lookup or deletion are logged and reported with the generic
                // errorMessages[0].
                this.ReportError("RemoveVRF", errorMessages[0]);
                return;
            }

        }
    }
}
