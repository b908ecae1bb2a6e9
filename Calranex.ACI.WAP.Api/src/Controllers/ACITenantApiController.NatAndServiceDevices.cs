/*
 * Answers tenant-portal questions about NAT and load-balancer service devices by querying the APIC
 * through ApicClient and walking each returned imdata item array, keeping only items whose runtime
 * type is exactly the expected generated class. The two function-profile lookups feed
 * ListLBMethods, which reads the chosen profile's parameter source mapping to build the list of
 * load-balancing methods. GetEPGExtNetInfo derives an EPG's services-mode string and its NAT, LB
 * and ILB addresses from VIP configuration and service IP objects. AddEPGNATRule checks a new rule
 * against the rules of every EPG sharing the target EPG's VRF, resolves contract, graph and
 * consumer, and posts a tenant object tree in one of two shapes chosen by the resource pool
 * version. The methods keep no state of their own between calls; each builds its result from fresh
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public partial class ACITenantApiController : ApiController
    {
        /// <summary>
        /// Returns the tDn of the function profile linked to the "ADC" node of a service graph
        /// referenced under the resource pool srpDn, or null when none qualifies. A graph is used
        /// only when its abstract-node count fits the mode: exactly one node for "lb", exactly two
        /// for "nat_lb". The first qualifying relation found is returned at once, so later graphs
        /// are never inspected.
        /// </summary>
        [HttpGet]
        public string getFunctionProfileDnFromResourcePool(string srpDn, string mode)
        {
            string funcProfileDn = null;
            // The wildcard filter matches every orchsRsAbsGraphRef whose dn contains srpDn, which
            // picks up graph references that sit anywhere below the pool; srpDn is concatenated
            // into the filter text unchanged.
            imdata imdata = ApicClient.ClassQuery("orchsRsAbsGraphRef",
                          "and(wcard(orchsRsAbsGraphRef.dn,\"" + srpDn + "\"))");
            if ((imdata != null) && (imdata.Items != null))
            {
                foreach (object item in imdata.Items)
                {
                    // Items holds objects of mixed generated classes, so each one is checked by
                    // exact runtime type before the cast below; a subclass would not match.
                    Type imdataType = item.GetType();
                    if (imdataType.Equals(typeof(imdataOrchsRsAbsGraphRef)))
                    {
                        imdataOrchsRsAbsGraphRef absGraphRef = item as imdataOrchsRsAbsGraphRef;
                        String tdn = absGraphRef.tDn;
                        // The graph reference's target dn becomes the wildcard for a second query
                        // that collects the abstract nodes belonging to that graph.
                        imdata graphNodeData = ApicClient.ClassQuery("vnsAbsNode", 
                                               "and(wcard(vnsAbsNode.dn,\"" + tdn + "\"))");
                        
                        // Nodes are counted first in a separate pass because the mode test needs
                        // the total before any node is examined by name.
                        int count = 0;
                        foreach (object graphNodeItem in graphNodeData.Items)
                        {
                            Type graphNodeType = graphNodeItem.GetType();
                            if (graphNodeType.Equals(typeof(imdataVnsAbsNode)))
                            {
                                count ++;
                            }

                        }
                        // The && operators bind tighter than ||, so this reads as (one node and
                        // "lb") or (two nodes and "nat_lb"). Example: a graph with an FW node and
                        // an ADC node has count 2, so it passes for "nat_lb" but is skipped for
                        // "lb"; any other mode string never passes.
                        if ((count == 1) && (mode == "lb") || (count == 2) && (mode == "nat_lb"))
                        {
                            foreach (object graphNodeItem in graphNodeData.Items)
                            {
                                Type graphNodeType = graphNodeItem.GetType();
                                if (graphNodeType.Equals(typeof(imdataVnsAbsNode)))
                                {
                                    imdataVnsAbsNode vnsNode = graphNodeItem as imdataVnsAbsNode;
                                    // Only the node named exactly "ADC" (case-sensitive) carries
                                    // the function profile relation that this method looks for.
                                    if (vnsNode.name == "ADC")
                                    {
                                        // The relation object lives at the node dn plus
                                        // "/rsNodeToAbsFuncProf"; the tDn of the first relation
                                        // item of the right type is the answer.
                                        imdata imdataNode = ApicClient.DnQuery(vnsNode.dn + "/rsNodeToAbsFuncProf");
                                        foreach(object imdataNodeObj in imdataNode.Items)
                                        {
                                            Type imdataNodeType = imdataNodeObj.GetType();
                                            if (imdataNodeType.Equals(typeof(imdataVnsRsNodeToAbsFuncProf)))
                                            {
                                                imdataVnsRsNodeToAbsFuncProf funcProfile = imdataNodeObj as imdataVnsRsNodeToAbsFuncProf;
                                                Logger.Writeline("Function Profile Returned is :  " + funcProfile.tDn);
                                                return funcProfile.tDn;
                                            }
                                        }
                                    }

                                }
                            }

                        }
                    }
                }

            }
            // Still null here when no graph reference matched, no graph had a fitting node count,
            // or no ADC node had a profile relation.
            return funcProfileDn;
        }

        /// <summary>
        /// Looks up the function profile for a tenant's VRF and mode through
        /// ApicClient.GetFpFrofile and returns its tDn, or null. Any exception is logged and
        /// swallowed, so callers see null rather than an error.
        /// </summary>
        [HttpGet]
        public string getFunctionProfileDnLB(string tenant, string vrf, string mode)
        {
            string profile = null;
            try
            {
                var imdata = ApicClient.GetFpFrofile(tenant, vrf, mode);
                if ((imdata != null) && (imdata.Items != null))
                {
                    foreach (object item in imdata.Items)
                    {
                        Type imdataType = item.GetType();
                        if (imdataType.Equals(typeof(imdataVnsRsNodeToAbsFuncProf)))
                        {
                            imdataVnsRsNodeToAbsFuncProf nodeAbsFp = item as imdataVnsRsNodeToAbsFuncProf;
                            // The variable is overwritten on each matching item, so when several
                            // relations come back the last one in the array wins.
                            profile = nodeAbsFp.tDn;
                        }                        
                    }
                }
            }
            catch (Exception exc)
            {
                // Swallowing here keeps ListLBMethods running; it falls back to null as the
                // profile dn.
                Logger.Writeline("getFunctionProfileLB - getFunctionProfileLB exception {0}", exc.ToString());
            }

            return profile;
        }

        /// <summary>
        /// Reports the plan's service resource pool enableSharedGraphs value as the raw string
        /// stored on the APIC object. The first pool item found decides the answer.
        /// </summary>
        [HttpGet]
        public string IsSharedServicesSupported(string subscriptionId, string planId)
        {
            Logger.Writeline("--- ACITenantApiController - IsSharedServicesSupported --");
            imdataVmmOrchsProvPlan plan = PoliciesController.GetPlanFromApicForSubcription(subscriptionId, planId);
            Logger.Writeline("Service Resource Pool Name is {0}", plan.svcRsrcPoolName);
            // The plan stores the pool's full dn in svcRsrcPoolName, so it is queried directly by
            // dn rather than by class.
            imdata imdata = ApicClient.DnQuery(plan.svcRsrcPoolName);

            // Check if Service resource Pool is Shared graphs
            foreach (object item in imdata.Items)
            {
                Type imdataType = item.GetType();
                if (imdataType.Equals(typeof(imdataOrchsSvcRsrcPool)))
                {
                    imdataOrchsSvcRsrcPool resourcePool = item as imdataOrchsSvcRsrcPool;
                    Logger.Writeline("Resource pool : " + resourcePool.name);
                    string isShared = resourcePool.enableSharedGraphs;
                    return isShared;                    
                }
            }

            // Reached when the query returns no orchsSvcRsrcPool item, in which case shared
            // services are reported as supported.
            return "yes";
        }
        /// <summary>
        /// Builds the load-balancing method names offered for an EPG. The function profile comes
        /// from the plan's resource pool when the EPG's bridge domain lives in tenant "common", and
        /// from the tenant/VRF lookup otherwise; the profile's parameters are then parsed into
        /// names, with "LEAST_CONNECTIONS" as the fallback.
        /// </summary>
        [HttpGet]
        public List<string> ListLBMethods(string subscriptionId, string tenant, string app, string epg, string planId, string servicesMode)
        {
            Logger.Writeline("--- ACITenantApiController - ListLBMethods --");
            List<string> lbMethods = new List<string>();
            
            // The BD name must be known before the VRF can be resolved, since GetCtxFromEpg takes
            // the BD as input.
            string bd = GetBdFromEpg(tenant, app, epg);
            string bdTenant = GetBdTenantFromEpg(tenant, app, epg);           
            string vrf = GetCtxFromEpg(tenant, bd);

            imdataVmmOrchsProvPlan plan = PoliciesController.GetPlanFromApicForSubcription(subscriptionId, planId);
            Logger.Writeline("Service Resource Pool Name is {0}", plan.svcRsrcPoolName);
            Logger.Writeline("Services Mode is {0}", servicesMode);

            string funcProfileDn = null;
            // An EPG whose bridge domain belongs to "common" has no per-tenant VRF profile to
            // read, so the plan's shared resource pool is searched instead, filtered by
            // servicesMode.
            if (bdTenant == "common")
            {
                funcProfileDn = getFunctionProfileDnFromResourcePool(plan.svcRsrcPoolName, servicesMode);
            }
            else
            {
                funcProfileDn = getFunctionProfileDnLB(tenant, vrf, servicesMode);
            }            

            EPGExtInfo extInfo;
            try
            {
                // The EPG external info is fetched only to log its services mode; the list built
                // below does not depend on it.
                extInfo = GetEPGExtNetInfo(subscriptionId, tenant, app, epg);
                Logger.Writeline("NNJ Services mode is {0}", extInfo.ServicesMode);
                // funcProfileDn is passed on exactly as found by the branch above.
                imdata iData = ApicClient.GetLBMethods(funcProfileDn);
                if ((iData != null) && (iData.Items != null))
                {
                    foreach (object item in iData.Items)
                    {
                        Type imdataType = item.GetType();
                        if (imdataType.Equals(typeof(imdataVnsAbsParam)))
                        {
                            imdataVnsAbsParam param = item as imdataVnsAbsParam;
                            string fields = param.srcMapping;
                            Logger.Writeline("Fields -- {0}", fields);
                            // srcMapping is read as comma-separated entries of the form
                            // name:value, keeping only the text before the first colon. Example:
                            // "ROUND_ROBIN:rr,LEAST_CONNECTIONS:lc" yields ROUND_ROBIN and
                            // LEAST_CONNECTIONS; an entry with no colon is kept whole. Several
                            // parameter items all append, and duplicates are kept.
                            string[] lbMethodsArray = fields.Split(',');
                            foreach (string lbmethod in lbMethodsArray)
                            {
                                string[] parts = lbmethod.Split(':');
                                lbMethods.Add(parts[0]);
                            }
                        }
                    }
                }
                else
                {
                    // The fallback applies only when the query returns nothing; a result holding
                    // no vnsAbsParam items leaves the list empty.
                    string defaultLBMethod = "LEAST_CONNECTIONS";
                    lbMethods.Add(defaultLBMethod);
                }
            }
            catch (System.Exception exc)
            {
                Logger.Writeline("ACITenantApiController - ListLBMethods exception {0}", exc.ToString());
                // Any exception adds the fallback after whatever names were already appended
                // before the failure, so the list may hold both.
                string defaultLBMethod = "LEAST_CONNECTIONS";
                lbMethods.Add(defaultLBMethod);
            }

            foreach (string lbMethod in lbMethods)
            {
                Logger.Writeline("Populated LB Methods are -- {0}", lbMethod);
            }
            return lbMethods;
        }

        /// <summary>
        /// Builds an EPGExtInfo for the EPG in two passes over one APIC result. The first pass
        /// reads VIP configurations to set the NAT, LB and ILB flags and build the mode string; the
        /// second matches service IP object names against those flags to fill the addresses.
        /// Exceptions are logged and a partly filled object is returned.
        /// </summary>
        [HttpGet]
        public EPGExtInfo GetEPGExtNetInfo(string subscriptionId, string tenant, string app, string epg)
        {
            EPGExtInfo extInfo = new EPGExtInfo();
            Logger.Writeline("ACITenantApiController - GetEPGExtNetInfo");
            extInfo.Tenant = tenant;
            extInfo.App = app;
            extInfo.Epg = epg;
            // Starting empty lets the first mode appended go in without a leading underscore;
            // later modes are joined with "_".
            extInfo.ServicesMode = "";
            // These 0/1 flags gate the address matching in the second pass, so an IP is only taken
            // for a mode that a VIP configuration declared.
            int nat = 0;            
            int lb = 0;
            int ilb = 0;
            try
            {
                imdata imdata = ApicClient.GetEpgExtNetInfo(extInfo.Tenant, extInfo.App, extInfo.Epg);
                if ((imdata != null) && (imdata.Items != null))
                {
                    foreach (object item in imdata.Items)
                    {
                        Type imdataType = item.GetType();
                        if (imdataType.Equals(typeof(imdataOrchsLDevVipCfg)))
                        {
                            imdataOrchsLDevVipCfg vipCfg = item as imdataOrchsLDevVipCfg;
                            Logger.Writeline("GetEPGExtNetInfo : APIC Mode: {0}", vipCfg.nodeType);
                            // nodeType is compared with EPGServicesModes entries 0, 1 and 2, which
                            // map to nat, lb and ilb. Modes appear in the string in item order;
                            // example: a NAT item followed by an LB item gives "nat_lb", while the
                            // reverse order gives "lb_nat".
                            if (vipCfg.nodeType == EPGExtInfo.EPGServicesModes[0])
                            {
                                nat = 1;
                                if(!String.IsNullOrEmpty(extInfo.ServicesMode))
                                {
                                    extInfo.ServicesMode += "_";
                                }
                                    
                                extInfo.ServicesMode += EPGServicesModeType.NAT.ToString().ToLower();
                            }
                            else if(vipCfg.nodeType == EPGExtInfo.EPGServicesModes[1])
                            {
                                lb = 1;
                                if(!String.IsNullOrEmpty(extInfo.ServicesMode))
                                {
                                    extInfo.ServicesMode += "_";
                                }
                                    
                                extInfo.ServicesMode += EPGServicesModeType.LB.ToString().ToLower();                                

                                // For an LB configuration, each attribute equal to
                                // ServiceDeviceModes[2] appends an underscore and its lowercased
                                // value to the mode string.
                                if(vipCfg.orchsLDevVipAttr != null)
                                {
                                    foreach(var attr in vipCfg.orchsLDevVipAttr)
                                    {
                                        if(attr.nodeAttr == EPGExtInfo.ServiceDeviceModes[2])                                        
                                        {
                                            extInfo.ServicesMode = extInfo.ServicesMode + "_" + attr.nodeAttr.ToString().ToLower();
                                        }
                                    }
                                }                             
                            }
                            else if (vipCfg.nodeType == EPGExtInfo.EPGServicesModes[2])
                            {
                                ilb = 1;
                                if(!String.IsNullOrEmpty(extInfo.ServicesMode))
                                {
                                    extInfo.ServicesMode += "_";
                                }

                                extInfo.ServicesMode += EPGServicesModeType.ILB.ToString().ToLower();
                            }
                        }
                    }
                    Logger.Writeline("GetEPGExtNetInfo : parsed Modes: {0} : {1} : {2} : {3} ", nat, lb, ilb, extInfo.ServicesMode);

                    // A second loop is needed because IP items can come before VIP configurations
                    // in the array, and the flags must be final before any address is matched.
                    foreach (object item in imdata.Items)
                    {
                        Type imdataType = item.GetType();
                        if (imdataType.Equals(typeof(imdataOrchsSvcsIp)))
                        {
                            imdataOrchsSvcsIp ipEntry = item as imdataOrchsSvcsIp;
                            Logger.Writeline("GetEPGExtNetInfo : Name : {0} : IP : {1} ", ipEntry.name, ipEntry.address);
                            // Any IP object whose name ends in "dynNatExt", ignoring case,
                            // supplies the NAT address; if several match, the last one in the
                            // array wins.
                            if (nat == 1 && ipEntry.name.EndsWith("dynNatExt", StringComparison.OrdinalIgnoreCase)) //App_EPG_dynNatExt
                            {                            
                                extInfo.NATIPAddress = ipEntry.address;
                            }
                            // The LB address is matched in two name forms, with and without a
                            // tenant suffix; whichever matching item comes later in the array
                            // overwrites the other.
                            if (lb == 1 && ipEntry.name.Equals("SrvDevIp_" + app + "_" + epg + "_LB_VIP", StringComparison.OrdinalIgnoreCase)) //SrvDevIp_App_EPG_LB_VIP 
                            {
                                extInfo.LBIPAddress = ipEntry.address;
                            }
                            if (lb == 1 && ipEntry.name.Equals("SrvDevIp_" + app + "_" + epg + "_LB_VIP_" + tenant, StringComparison.OrdinalIgnoreCase)) //SrvDevIp_App_EPG_LB_VIP_Tenant for common Tenant
                            {
                                extInfo.LBIPAddress = ipEntry.address;
                            }
                            // ILB addresses follow the same two name forms as LB, with "ILB" in
                            // place of "LB".
                            if (ilb == 1 && ipEntry.name.Equals("SrvDevIp_" + app + "_" + epg + "_ILB_VIP", StringComparison.OrdinalIgnoreCase))
                            {
                                extInfo.ILBIPAddress = ipEntry.address;
                            }
                            if (ilb == 1 && ipEntry.name.Equals("SrvDevIp_" + app + "_" + epg + "_ILB_VIP_" + tenant, StringComparison.OrdinalIgnoreCase)) //SrvDevIp_App_EPG_ILB_VIP_Tenant for common Tenant 
                            {
                                extInfo.ILBIPAddress = ipEntry.address;
                            }
                        }
                    }                
                }
            }
            catch (System.Exception exc)
            {
                // Swallowing the exception returns the object with tenant, app, epg and whatever
                // mode and addresses were set before the failure.
                Logger.Writeline("ACITenantApiController - GetEPGExtNetInfo exception {0}", exc.ToString());
            }
            return extInfo;
        }

        #region Internal Networks

        /// <summary>
        /// Adds a NAT/PAT rule to an EPG. It first rejects the rule if any EPG on the same VRF
        /// already has a rule with the same name, or the same external IP, protocol and port. It
        /// then builds the NAT request, fills contract, graph and consumer from the EPG's provided
        /// contract, and posts the tenant tree shaped by the resource pool version. All errors are
        /// rethrown to the caller.
        /// </summary>
        [HttpPost]
        public void AddEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
        {
            Logger.Writeline("ACITenantApiController - AddEPGNATRule");
            try
            {
                // Every BD relation and every context relation in the tenant is fetched, so the
                // VRF-wide duplicate check can map VRF to BDs to EPGs.
                var tenantRsBd = ApicClient.GetTenantRsBdFromApic(natRule.Tenant);
                var rsCtx = ApicClient.GetApicTenantRsCtx(natRule.Tenant);
                
                //Build up BD -> EPG dictionary
                if(tenantRsBd != null && tenantRsBd.Items != null && rsCtx != null && rsCtx.Items != null)
                {                
                    // The rsbd dn of the target EPG identifies which BD it uses, among all the
                    // tenant's BD relations.
                    string matchBDStr = "uni/tn-" + natRule.Tenant + "/ap-" + natRule.App + "/epg-" + natRule.Epg + "/rsbd";
                    string splitStr = "/rsbd";
                    var splitDelim = new string[] { splitStr };
                    string matchBD = "";
                    bool bdFound = false;
                    var bdToEpg = new Dictionary<string, List<string>>();
                    var ctxToBd = new Dictionary<string, List<string>>();
                    // Each item is cast to imdataFvRsBd; an item of another type throws, which the
                    // outer handler rethrows.
                    foreach(imdataFvRsBd rsBd in tenantRsBd.Items){
                        // Splitting at "/rsbd" leaves the EPG dn; example:
                        // "uni/tn-T/ap-A/epg-E/rsbd" gives "uni/tn-T/ap-A/epg-E", recorded under
                        // the BD's target dn in bdToEpg.
                        var strParts = rsBd.dn.Split(splitDelim, StringSplitOptions.RemoveEmptyEntries);
                        if(strParts != null && !String.IsNullOrEmpty(strParts[0]))
                        {
                            if (!bdToEpg.ContainsKey(rsBd.tDn))
                            {
                                bdToEpg.Add(rsBd.tDn, new List<string>());
                            }
                            bdToEpg[rsBd.tDn].Add(strParts[0]);
                            Logger.Writeline("AddEPGNATRule Add {0}:{1}", rsBd.tDn, strParts[0]);
                        }
                        // Case-insensitive match of the target EPG's own relation dn gives the BD
                        // whose VRF must be checked.
                        if (String.Compare(rsBd.dn, matchBDStr, true) == 0)
                        {
                            Logger.Writeline("AddEPGNATRule BD Found : {0}", rsBd.tDn);
                            matchBD = rsBd.tDn;
                            bdFound = true;
                        }
                    }         
                    
                    if (bdFound)
                    {
                        string splitStrCtx = "/rsctx";
                        var splitDelimCtx = new string[] { splitStrCtx };
                        // The BD's context relation dn is the BD dn plus "/rsctx", and its target
                        // is the VRF in use.
                        var matchCtx = matchBD + splitStrCtx;
                        string matchCTX = "";
                        bool ctxFound = false;                        
                        foreach (imdataFvRsCtx ctx in rsCtx.Items)
                        {
                            // Splitting a context relation dn at "/rsctx" leaves the BD dn, so
                            // ctxToBd maps each VRF to its BDs.
                            var parts = ctx.dn.Split(splitDelimCtx, StringSplitOptions.RemoveEmptyEntries);
                            if(parts != null && !String.IsNullOrEmpty(parts[0]))
                            {
                                if (!ctxToBd.ContainsKey(ctx.tDn))
                                {
                                    ctxToBd.Add(ctx.tDn, new List<string>());
                                }
                                ctxToBd[ctx.tDn].Add(parts[0]);
                                Logger.Writeline("AddEPGNATRule Add {0}:{1}", ctx.tDn, parts[0]);
                            }                            
                            if (String.Compare(ctx.dn, matchCtx, true) == 0)
                            {
                                Logger.Writeline("AddEPGNATRule CTX Found : {0}", ctx.tDn);
                                matchCTX = ctx.tDn;
                                ctxFound = true;
                            }    
                        }

                        if (ctxFound)
                        {
                            // All BDs on the matched VRF are checked, not only the target's own
                            // BD; a BD absent from bdToEpg has no EPG relation in this tenant and
                            // is skipped.
                            var bds = ctxToBd[matchCTX];
                            foreach (string bd in bds)
                            {
                                if(!bdToEpg.ContainsKey(bd))
                                {
                                    Logger.Writeline("Skipping BD with no associated EPGs: {0}", bd);
                                    continue;
                                }
                                var epgs = bdToEpg[bd];
                                foreach(string epg in epgs)
                                {
                                    Logger.Writeline("AddEPGNATRule Processing: {0} : {1} : {2} ", matchCTX, bd, epg);
                                    
                                    String tenantName = String.Empty;
                                    String appName = String.Empty;
                                    String epgName = String.Empty;
                                    // The EPG dn is parsed into tenant, app and EPG names because
                                    // ListEPGNATRules is keyed by names; unparsable dns are
                                    // skipped.
                                    if(!Utils.ParseEpgDn(epg, out tenantName, out appName, out epgName))
                                    {
                                        Logger.Writeline("Unable to parse epgDn:{0}", epg);
                                        continue;
                                    }

                                    // The target EPG itself is in this set, so its own existing
                                    // rules are checked as well.
                                    var existingNATRules =  ListEPGNATRules(subscriptionId, tenantName, appName,  epgName);
                                    foreach(EPG_NAT_Rule existingRule in existingNATRules)
                                    {
                                        Logger.Writeline("AddEPGNATRule Processing against rule Name:{0} IP:{1} Protocol:{2} Port:{3} ", existingRule.RuleName,
                                        existingRule.SourceIP, existingRule.Protocol, existingRule.SourcePort);

                                        String errorMsg = String.Empty;
                                        // Rule names are compared ignoring case across the whole
                                        // VRF.
                                        if (string.Compare(natRule.RuleName, existingRule.RuleName, true) == 0)
                                        {
                                            errorMsg = String.Format("The rule with same name in the VRF. Specify the different name and try again.");
                                        }
                                        else if (String.Compare(natRule.SourceIP + natRule.Protocol.ToLower() + natRule.SourcePort,
                                                existingRule.SourceIP + existingRule.Protocol.ToLower() + existingRule.SourcePort, true) == 0)
                                        {
                                            errorMsg = String.Format("The rule with External IP/Port/Protocol is already present on the VRF. Specify  value and try again.");
                                        }

                                        if (errorMsg != String.Empty)
                                        {
                                            // The first conflict aborts with an HTTP 404 carrying
                                            // the message, before anything is sent to the APIC.
                                            var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMsg);
                                            throw new HttpResponseException(message);
                                        }
                                    }                                    
                                }                                
                            }
                        }
                    }
                }
                

                // The tenant, application profile and EPG objects form the tree posted at the end;
                // they are linked together only in the version-specific branch below.
                fvTenant fvTenant = new fvTenant();
                fvTenant.name = natRule.Tenant;
                fvTenant.dn = "uni/tn-" + fvTenant.name;

                fvTenantFvAp fvTenantFvAp = new fvTenantFvAp();
                fvTenantFvAp.name = natRule.App;

                fvTenantFvApFvAEPg fvTenantFvApFvAEPg = new fvTenantFvApFvAEPg();
                fvTenantFvApFvAEPg.name = natRule.Epg;

                fvTenantFvApFvAEPgVnsNATPATReq fvTenantFvApFvAEPgVnsNATPATReq = new fvTenantFvApFvAEPgVnsNATPATReq();
                // The request is always bound to the graph node named "FW".
                fvTenantFvApFvAEPgVnsNATPATReq.node = "FW";
                fvTenantFvApFvAEPgVnsNATPATReq.natRule = natRule.RuleName;
                fvTenantFvApFvAEPgVnsNATPATReq.prov = "uni/tn-" + natRule.Tenant + "/ap-" + natRule.App + "/epg-" + natRule.Epg;
                fvTenantFvApFvAEPgVnsNATPATReq.service = natRule.Protocol.ToLower();

                // Destination fields become the real (inside) address and port, and source fields
                // the mapped (outside) ones; order reuses the source port.
                fvTenantFvApFvAEPgVnsNATPATReq.realIp = natRule.DestIP;
                fvTenantFvApFvAEPgVnsNATPATReq.realPort = natRule.DestPort;
                fvTenantFvApFvAEPgVnsNATPATReq.mappedIp = natRule.SourceIP;
                fvTenantFvApFvAEPgVnsNATPATReq.mappedPort = natRule.SourcePort;
                fvTenantFvApFvAEPgVnsNATPATReq.order = natRule.SourcePort;
                
                Logger.Writeline("Processing Done");

                // Only contracts that the EPG provides are examined to find the contract carrying
                // the firewall graph.
                var contracts = ApicClient.GetAllEpgContractsFromApic(natRule.Tenant, natRule.App, natRule.Epg);
                if ((contracts != null) && (contracts.Items != null))
                {
                    bool bFoundNAT = false;
                    foreach (imdataVzRtProv provBrCP in contracts.Items)
                    {
                        Logger.Writeline("AddEPGNATRule - DN: {0}  tDN: {1}", provBrCP.dn, provBrCP.tDn);
                        var apicContract = Utils.GetContractFromRtProv(provBrCP.dn);
                        // Four contract names are accepted. Example: tenant "t1", app "web", EPG
                        // "db" match web_db, web_db_nat, web_db_nat_ilb or t1_web_db, ignoring
                        // case.
                        var matchContract1 = natRule.App + "_" + natRule.Epg;
                        var matchCotnract2 = natRule.App + "_" + natRule.Epg + "_nat";
                        var matchContract3 = natRule.App + "_" + natRule.Epg + "_nat_ilb";
                        var matchCotnract4 = natRule.Tenant + "_" + natRule.App + "_" + natRule.Epg;
                        Logger.Writeline("AddEPGNATRule - APIC: {0} MatchTo: {1} : {2} : {3}", apicContract, matchContract1, 
                            matchContract3, matchCotnract2);
                        if (0 == string.Compare(apicContract, matchContract1, true) || 
                            0 == string.Compare(apicContract, matchContract3, true) ||
                            0 == string.Compare(apicContract, matchCotnract4, true) ||
                            0 == string.Compare(apicContract, matchCotnract2, true))
                        {
                            fvTenantFvApFvAEPgVnsNATPATReq.ctrct = apicContract;
                            // The contract's detail query under its brc dn returns both graph
                            // containers and interface relations, which are handled by type below.
                            var contractBriefDetails = ApicClient.GetEpgContractDetailsFromApic("uni/tn-" +
                                                                natRule.Tenant + "/brc-" + apicContract);
                            if ((contractBriefDetails != null) && (contractBriefDetails.Items != null))
                            {
                                foreach (object item in contractBriefDetails.Items)
                                {
                                    Type imdataType = item.GetType();
                                    // A graph container leads to graph definitions and then
                                    // abstract nodes; the first node named "FW" sets the graph
                                    // name, and bFoundNAT stops searching further graphs.
                                    if (imdataType.Equals(typeof(imdataVzGraphCont)))
                                    {
                                        var vzGrpCont = item as imdataVzGraphCont;
                                        var graphBrief = ApicClient.GetContractServiceGraphInfoFromApic(vzGrpCont.dn);
                                        if ((graphBrief != null) && (graphBrief.Items != null) && (!bFoundNAT))
                                        {
                                            foreach (imdataVzGraphDef graphDefItem in graphBrief.Items)
                                            {
                                                var vzGraphDef = graphDefItem as imdataVzGraphDef;
                                                var graphDetailsBrief = ApicClient.GetContractServiceGraphNodeInfoFromApic(vzGraphDef.graphDn);
                                                if ((graphDetailsBrief != null) && (graphDetailsBrief.Items != null) && (!bFoundNAT))
                                                {
                                                    foreach (imdataVnsAbsNode absNodeItem in graphDetailsBrief.Items)
                                                    {
                                                        var absNodeDetails = absNodeItem as imdataVnsAbsNode;
                                                        if (absNodeDetails.name == "FW")
                                                        {
                                                            //Setup NAT
                                                            fvTenantFvApFvAEPgVnsNATPATReq.graph = Utils.GetAbsGraphNamefromGraphDefDn(vzGraphDef.graphDn);
                                                            bFoundNAT = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else if (imdataType.Equals(typeof(imdataVzRtIf)))
                                    {
                                        // An interface relation leads to consumer interfaces, and
                                        // the first consumer's tDn is taken as the consumer.
                                        var vzRtIf = item as imdataVzRtIf;
                                        var rsIfCons = ApicClient.GetContractConsumerFromRtIfFromApic(vzRtIf.tDn);
                                        if ((rsIfCons != null) && (rsIfCons.Items != null))
                                        {
                                            foreach (imdataVzRtConsIf cons in rsIfCons.Items)
                                            {
                                                fvTenantFvApFvAEPgVnsNATPATReq.cons = cons.tDn;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                            // The first matching contract ends the search whether or not an FW
                            // graph was found, so ctrct comes from that contract alone.
                            bFoundNAT = true;
                            break; //vzRtProv contract found
                        }
                    }
                }
                
                // Support internal networks
                // 1. Get bridge domain for epg
                var bridgeDomain = GetBdFromEpg(natRule.Tenant, natRule.App, natRule.Epg);
                var vrf = GetCtxFromEpg(natRule.Tenant, bridgeDomain);
                var resPoolVer = String.Empty;
                // The two default BD names are treated as normalized without querying the resource
                // pool version.
                if (bridgeDomain == "default" || bridgeDomain == "vpcDefault")
                {
                    resPoolVer = "normalized";
                }
                else
                {
                    // 2. Get Service device version
                    resPoolVer = GetResourcePoolVersionFromTnVrf(natRule.Tenant, vrf);
                }
                Logger.Writeline("Resource Pool Version is: {0}", resPoolVer);

                try
                {
                    // The normalized path converts the request into a service policy through
                    // CreateNormalizedNATPATRule; the consumer field is not passed, and this tree
                    // is posted only by PolUpdate below.
                    if (resPoolVer.Equals("normalized"))
                    {
                        Logger.Writeline("Creating with the following params {0} {1} {2} {3} {4}",
                            fvTenantFvApFvAEPgVnsNATPATReq.ctrct, fvTenantFvApFvAEPgVnsNATPATReq.graph,
                            fvTenantFvApFvAEPgVnsNATPATReq.node, fvTenantFvApFvAEPgVnsNATPATReq.realIp,
                            fvTenantFvApFvAEPgVnsNATPATReq.mappedPort);

                        fvTenantFvApFvAEPg.vnsSvcPol = new fvTenantFvApFvAEPgVnsSvcPol[]{ 
                                CreateNormalizedNATPATRule("FW",
                                                            fvTenantFvApFvAEPgVnsNATPATReq.ctrct, 
                                                            fvTenantFvApFvAEPgVnsNATPATReq.graph,
                                                            fvTenantFvApFvAEPgVnsNATPATReq.natRule, 
                                                            fvTenantFvApFvAEPgVnsNATPATReq.order, 
                                                            fvTenantFvApFvAEPgVnsNATPATReq.service,
                                                            fvTenantFvApFvAEPgVnsNATPATReq.mappedPort, 
                                                            fvTenantFvApFvAEPgVnsNATPATReq.realPort,
                                                            fvTenantFvApFvAEPgVnsNATPATReq.mappedIp, 
                                                            fvTenantFvApFvAEPgVnsNATPATReq.realIp)};

                        fvTenantFvAp.fvAEPg = new fvTenantFvApFvAEPg[] { fvTenantFvApFvAEPg };
                        fvTenant.fvAp = new fvTenantFvAp[] { fvTenantFvAp };
                    }
                    else
                    {
                        Logger.Writeline("NNJ Creating with the following params {0} {1} {2} {3} {4}",
                            fvTenantFvApFvAEPgVnsNATPATReq.ctrct, fvTenantFvApFvAEPgVnsNATPATReq.graph,
                            fvTenantFvApFvAEPgVnsNATPATReq.node, fvTenantFvApFvAEPgVnsNATPATReq.realIp,
                            fvTenantFvApFvAEPgVnsNATPATReq.mappedPort);                        

                        // On other versions the NAT request object is attached directly and sent
                        // through NatPatRuleUpdate; PolUpdate below then posts the same tenant
                        // tree again.
                        fvTenantFvApFvAEPg.vnsNATPATReq = new fvTenantFvApFvAEPgVnsNATPATReq[] { fvTenantFvApFvAEPgVnsNATPATReq };

                        fvTenantFvAp.fvAEPg = new fvTenantFvApFvAEPg[] { fvTenantFvApFvAEPg };
                        fvTenant.fvAp = new fvTenantFvAp[] { fvTenantFvAp };

                        ApicClient.NatPatRuleUpdate<fvTenant>(fvTenant, true);
                    }
                }
                catch (Exception e)
                {
                    string.Format("Params Creation Failed {0}", e.ToString());
                    // The exception goes to the outer handler, which rethrows it again.
                    throw e;
                }                

                try
                {
                    // This post runs for both resource pool versions.
                    ApicClient.PolUpdate<fvTenant>(fvTenant);
                    Logger.Writeline("Posted to Tenant");
                }
                catch (System.Exception e)
                {
                    // The failure is logged before being rethrown.
                    Logger.Writeline("Tenant Update in APIC for Epg Subnet failed due to exception: {0}", e);
                    string.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}", e.ToString());
                    throw e;
                }
            }
            catch (Exception e)
            {
                string.Format("failed {0}", e.ToString());
                // The HttpResponseException from the duplicate check also passes through here, so
                // the 404 response reaches the client unchanged.
                throw e; //Propagate this error to the caller
            }
        }        
        #endregion
    }
}
