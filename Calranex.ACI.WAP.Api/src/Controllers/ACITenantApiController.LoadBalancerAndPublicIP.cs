/*
 * Removes load-balancer virtual servers and NAT/PAT rules, lists virtual servers, and grants,
 * revokes and lists public IP addresses for an EPG. Each write builds a small nested APIC object
 * tree (tenant, then application profile, then EPG, and under it the change itself) and posts it
 * through one ApicClient update call. A bridge domain named "vpcDefault" or "default" always takes
 * the "normalized" path; any other bridge domain asks for a resource pool version. Granting an
 * address first counts the existing ones through ListPublicIPAddresses and checks them against the
 * subscription's plan. The private helpers at the end check shared-service contracts and subnets,
 * and they report failures through PoliciesController.HandleWebException instead of returning a
 * status.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Utils = Calranex.ACI.WAP.Api.Utils;

using Logger = Calranex.ACI.Utils.Logger.Logger;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Api.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;

    using Calranex.ACI.Utils.Logger;
    using System.Net;
    using System.Web.Http;
    using System.Net.Http;
    using System.Linq ;

    using Calranex.ACI.Apic.RestClient;
    using Calranex.ACI.WAP.ApiClient.DataContracts;
    using Calranex.ACI.WAP.Api.Controllers;
    using Calranex.ACI.SCVMM.Contracts;

    using Microsoft.SystemCenter.VirtualMachineManager;

    using Utils = Calranex.ACI.WAP.Api.Utils;

    public partial class ACITenantApiController : System.Web.Http.ApiController
    {
        /// <summary>
        /// NonAction keeps Web API from routing this public method as an HTTP action. It returns a
        /// service-policy node that names the contract, graph and node and carries status
        /// "deleted", so posting it inside a tenant tree asks APIC to remove that policy.
        /// </summary>
        [NonAction]
        public fvTenantFvApFvAEPgVnsSvcPol DeleteSvcPol(string contractName, string graphName, string node, string name)
        {

            return (new fvTenantFvApFvAEPgVnsSvcPol { ctrct = contractName, graph = graphName, node = node, status = "deleted" });

        }

        /// <summary>
        /// NonAction keeps this builder from being exposed as an HTTP action. It returns a service
        /// policy whose folder chain runs fw, network, interface, external, pat and then a "static"
        /// folder named after the rule, and only that innermost folder is marked deleted.
        /// </summary>
        [NonAction]
        public fvTenantFvApFvAEPgVnsSvcPol DeleteNATPATRule(string contractName, string graphName, string node, string name)
        {
            fvTenantFvApFvAEPgVnsSvcPol svcPol = new fvTenantFvApFvAEPgVnsSvcPol();
            svcPol.ctrct = contractName;
            svcPol.graph = graphName;
            svcPol.node = node;

            // Each of these five containers is created with its key repeated as its name. The
            // "static" folder is the only one created with the caller's rule name.
            vnsFolderInst fw = createFolder(node, contractName, graphName, "fw", "fw");
            vnsFolderInst network = createFolder(node, contractName, graphName, "network", "network");
            vnsFolderInst interfaceObj = createFolder(node, contractName, graphName, "interface", "interface");
            vnsFolderInst external = createFolder(node, contractName, graphName, "external", "external");
            vnsFolderInst pat = createFolder(node, contractName, graphName, "pat", "pat");
            vnsFolderInst hostFolder = createFolder(node, contractName, graphName, "static", name);
            // Only the leaf carries the deleted status, so the outer folders just give the path
            // that locates it and stay as they are.
            hostFolder.status = "deleted";

            // Linking runs from the inside out, and each folder holds exactly one child, so the
            // tree is a single path from fw down to the rule.
            pat.vnsFolderInst1 = new vnsFolderInst[] { hostFolder };
            external.vnsFolderInst1 = new vnsFolderInst[] { pat };
            interfaceObj.vnsFolderInst1 = new vnsFolderInst[] { external };
            network.vnsFolderInst1 = new vnsFolderInst[] { interfaceObj };
            fw.vnsFolderInst1 = new vnsFolderInst[] { network };

            svcPol.vnsFolderInst = new vnsFolderInst[] { fw };
            return svcPol;

        }
        /// <summary>
        /// Deletes one LB virtual server from an EPG. In the normalized mode it first finds the EPG
        /// contract whose graph holds an "ADC" node, then posts a service-policy deletion. In the
        /// other mode it looks the server up by its composed name and posts that server's request
        /// back through LBVirtualServerUpdate.
        /// </summary>
        [HttpPost]
        public void RemoveEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            Logger.Writeline("ACITenantApiController - RemoveEPGLBVirtualServer");
            try
            {
                // The bridge domain is read from the EPG, and the VRF (context) is read from that
                // bridge domain. The VRF is needed only when the bridge domain is not one of the
                // defaults.
                string bdName = GetBdFromEpg(LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName);
                string contextName = GetCtxFromEpg(LBVirtSvr.TenantName, bdName);

                string resourcePoolVersion = String.Empty;
                Boolean useDefaultContract = false;
                // The default bridge domains never ask for a pool version. They always use the
                // normalized path, and their contracts are matched by a name that includes the
                // tenant.
                if (bdName == "vpcDefault" || bdName == "default")
                {
                    resourcePoolVersion = "normalized";
                    useDefaultContract = true;
                }
                else
                {
                    resourcePoolVersion = GetResourcePoolVersionFromTnVrf(LBVirtSvr.TenantName, contextName);
                }
                Logger.Writeline("Resource Pool Version is: {0}", resourcePoolVersion);

                // Equals is case-sensitive, so only the exact string "normalized" picks this
                // branch.
                if (resourcePoolVersion.Equals("normalized"))
                {
                    fvTenant fvTenant = new fvTenant();
                    fvTenant.name = LBVirtSvr.TenantName;
                    fvTenant.dn = "uni/tn-" + fvTenant.name;

                    fvTenantFvAp app = new fvTenantFvAp();
                    app.name = LBVirtSvr.ApName;

                    fvTenantFvApFvAEPg epg = new fvTenantFvApFvAEPg();
                    epg.name = LBVirtSvr.EpgName;

                    String contractName = String.Empty;
                    String graphName = String.Empty;

                    var epgExtInfo = this.GetEPGExtNetInfo(subscriptionId, LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName);
                    Logger.Writeline("NNJ Services mode is {0}", epgExtInfo.ServicesMode);

                    // The foreach casts every returned item to imdataVzRtProv, so any item of
                    // another type would throw InvalidCastException.
                    imdata items = ApicClient.GetAllEpgContractsFromApic(LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName);

                    if (items != null && items.Items != null)
                    {
                        Boolean foundContractGraph = false;
                        foreach (imdataVzRtProv contract in items.Items)
                        {
                            Logger.Writeline("RemoveEPGLBVirtualServer - DN: {0}  tDN: {1}", contract.dn, contract.tDn);
                            // contractName is overwritten on each pass. Because the loop breaks as
                            // soon as a graph is found, it holds the matched contract when the
                            // search succeeds.
                            contractName = Utils.GetContractFromRtProv(contract.dn);
                            string toMatchSubscriptionId = string.Empty;
                            string toMatchDefaultContractName = string.Empty;
                            string toMatchContractName = string.Empty;
                            // The expected contract name depends on the bridge domain. For tenant
                            // "T1", app "Web" and EPG "Front", a default bridge domain expects
                            // "T1_Web_Front", and any other expects "Web_Front".
                            if (useDefaultContract)
                            {
                                toMatchSubscriptionId = string.Concat(LBVirtSvr.TenantName, "_", LBVirtSvr.ApName, "_",
                                    LBVirtSvr.EpgName);
                            }
                            else
                            {
                                toMatchSubscriptionId = string.Concat(LBVirtSvr.ApName, "_",
                                    LBVirtSvr.EpgName);

                            }
                            toMatchDefaultContractName = toMatchSubscriptionId;
                            toMatchContractName = toMatchSubscriptionId;
                            Logger.Writeline("RemoveEPGLBVirtualServer - APIC: {0} MatchTo: {1} : {2}", contractName,
                                toMatchDefaultContractName, toMatchContractName);
                            // The third argument, true, makes the comparison ignore case, so
                            // "web_front" matches "Web_Front".
                            if (String.Compare(contractName, toMatchDefaultContractName, true) == 0
                                || String.Compare(contractName, toMatchContractName, true) == 0)
                            {
                                Logger.Writeline("Matched contractName:{0}", contractName);
                                // Builds the contract DN under the tenant, for example
                                // "uni/tn-T1/brc-Web_Front", and asks for the graph containers
                                // attached to it.
                                var dn = "uni/tn-" + LBVirtSvr.TenantName + "/brc-" + contractName;
                                imdata graphs = ApicClient.GetEpgContractGraphsDetailsFromApic(dn);
                                foreach (imdataVzGraphCont graph in graphs.Items)
                                {
                                    imdata vzGraphDef = ApicClient.GetContractServiceGraphInfoFromApic(graph.dn);
                                    // Checking foundContractGraph here and at the node list stops
                                    // later graph containers and graph definitions from replacing
                                    // the graph already chosen. The break inside only leaves the
                                    // innermost node loop.
                                    if (vzGraphDef != null && vzGraphDef.Items != null && !foundContractGraph)
                                    {
                                        foreach (imdataVzGraphDef contractGraph in vzGraphDef.Items)
                                        {
                                            imdata vnsAbsNodeList = ApicClient.GetContractServiceGraphNodeInfoFromApic(contractGraph.graphDn);
                                            if (vnsAbsNodeList != null && vnsAbsNodeList.Items != null &&
                                                !foundContractGraph)
                                            {
                                                foreach (imdataVnsAbsNode absNode in vnsAbsNodeList.Items)
                                                {
                                                    // The graph that holds a node named "ADC" is the one
                                                    // used. Its name is taken from the graph definition
                                                    // DN, and the whole search stops at the first such
                                                    // graph.
                                                    if (absNode.name == "ADC")
                                                    {
                                                        graphName = Utils.GetAbsGraphNamefromGraphDefDn(
                                                            contractGraph.graphDn);
                                                        foundContractGraph = true;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Stops at the first contract that produced a graph, so contractName
                            // keeps that contract and is not overwritten by later ones.
                            if (foundContractGraph)
                            {
                                break;
                            }
                        }
                        // When contracts came back but none had an "ADC" graph, the caller gets
                        // 404 Not Found. When the contract query itself returns nothing, this
                        // check is skipped and the delete below is posted with empty contract and
                        // graph names.
                        if (!foundContractGraph)
                        {
                            var msg = String.Format(
                                "LB needs to be configured to add the virtual server.");
                            HttpResponseMessage createErrorResponse = Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                msg);
                            throw new HttpResponseException(createErrorResponse);
                        }
                    }
                            // The node is always "ADC", and the name of the server to delete comes
                            // from the request. The deletion policy is then wrapped into the EPG,
                            // then the app, then the tenant, before it is posted.
                            String nodeName = LBVirtSvr.Name;
                            Logger.Writeline("Deleting request: contractName=" + contractName + " graphName=" + graphName + " reqName" + nodeName);
                            epg.vnsSvcPol = new fvTenantFvApFvAEPgVnsSvcPol[] { DeleteNormalizedLBVserver(contractName, graphName, "ADC", nodeName) };
                            app.fvAEPg = new fvTenantFvApFvAEPg[] { epg };
                            fvTenant.fvAp = new fvTenantFvAp[] { app };
                            ApicClient.PolUpdate<fvTenant>(fvTenant);
                }
                else
                {
                    // In this mode the server is stored under "app_epg_name". For example, app
                    // "Web", EPG "Front" and server "vs1" give "Web_Front_vs1".
                    var name = LBVirtSvr.ApName + "_" + LBVirtSvr.EpgName + "_" + LBVirtSvr.Name;
                    imdata lbItems = ApicClient.GetLBVirtualServerByName(LBVirtSvr.TenantName,LBVirtSvr.ApName,LBVirtSvr.EpgName, name);
                    if (lbItems != null && lbItems.Items != null)
                    {
                        // Copies the identifying fields of the stored server request into a new
                        // request object and posts it under a fresh tenant tree. The false flag
                        // goes to LBVirtualServerUpdate unchanged.
                        foreach (imdataVnsLBVSvrReq vs in lbItems.Items)
                        {
                            fvTenant fvTenant = new fvTenant();
                            fvTenant.name = LBVirtSvr.TenantName;
                            fvTenant.dn = "uni/tn-" + fvTenant.name;

                            fvTenantFvAp app = new fvTenantFvAp();
                            app.name = LBVirtSvr.ApName;

                            fvTenantFvApFvAEPg epg = new fvTenantFvApFvAEPg();
                            epg.name = LBVirtSvr.EpgName;

                            fvTenantFvApFvAEPgVnsLBVSvrReq lbVsvrReq = new fvTenantFvApFvAEPgVnsLBVSvrReq();
                            lbVsvrReq.lbName = vs.lbName;
                            lbVsvrReq.node = vs.node;
                            lbVsvrReq.prov = vs.prov;
                            lbVsvrReq.vipIp = vs.vipIp;
                            lbVsvrReq.vipPort = vs.vipPort;
                            lbVsvrReq.vipSvcType = vs.vipSvcType;
                            lbVsvrReq.ctrct = vs.ctrct;
                            lbVsvrReq.graph = vs.graph;
                            Logger.Writeline("Posted to Tenant");
                            epg.vnsLBVSvrReq = new fvTenantFvApFvAEPgVnsLBVSvrReq[] { lbVsvrReq };
                            app.fvAEPg = new fvTenantFvApFvAEPg[] { epg };
                            fvTenant.fvAp = new fvTenantFvAp[] { app };
                            ApicClient.LBVirtualServerUpdate<fvTenant>(fvTenant, false);
                            // Only the first returned server is handled. If none is returned,
                            // nothing is posted and the method returns without an error.
                            break;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                string formatted = String.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}", e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Reads the folder instances under the EPG DN
        /// "uni/tn-&lt;tenant&gt;/ap-&lt;app&gt;/epg-&lt;epg&gt;". Each top-level
        /// imdataVnsFolderInst becomes one LBConfiguration named after that folder.
        /// </summary>
        [HttpGet]
        public List<LBConfiguration> ListEPGLBVirtualServersNormalized(string subscriptionId, string tenant, string app, string epg)
        {
            List<LBConfiguration> result = new List<LBConfiguration>();

            Logger.Writeline("ACITenantApiController - ListEPGLBVirtualServersNormalized NNJ");
            try
            {
                String dn = "uni/tn-" + tenant + "/ap-" + app + "/epg-" + epg;

                imdata items = ApicClient.GetLBVirtualServersNormalized(dn);

                if (items != null && items.Items != null)
                {
                    foreach (Object itemObj in items.Items)
                    {
                        Type objType = itemObj.GetType();
                        // The test is an exact type match, so items of any other type, derived
                        // types included, are skipped.
                        if (objType.Equals(typeof(imdataVnsFolderInst)))
                        {
                            imdataVnsFolderInst folderObj = itemObj as imdataVnsFolderInst;
                            LBConfiguration serverItem = new LBConfiguration();
                            serverItem.TenantName = tenant;
                            serverItem.ApName = app;
                            serverItem.EpgName = epg;
                            serverItem.Name = folderObj.name;

                            // Parameters are collected from every child folder. If a key appears
                            // more than once, the last value read wins. SvrPort is never set on
                            // this path.
                            foreach (Object fObj in folderObj.vnsFolderInst)
                            {
                                imdataVnsFolderInst innerFolderObj = fObj as imdataVnsFolderInst;
                                foreach (Object pObj in innerFolderObj.vnsParamInst)
                                {
                                    imdataVnsFolderInstVnsParamInst paramObj = pObj as imdataVnsFolderInstVnsParamInst;
                                    // The keys are compared case-sensitively. Any key other than
                                    // port, ipaddress, protocol or lbmethod is ignored.
                                    if (paramObj.key.Equals("port"))
                                        serverItem.Port = paramObj.value;

                                    if (paramObj.key.Equals("ipaddress"))
                                        serverItem.Vip = paramObj.value;

                                    if (paramObj.key.Equals("protocol"))
                                        serverItem.Protocol = paramObj.value;

                                    if (paramObj.key.Equals("lbmethod"))
                                        serverItem.Method = paramObj.value;
                                }
                            }

                            result.Add(serverItem);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string formatted = String.Format("ListEPGLBVirtualServersNormalized failed due to exception {0}", e.ToString());
                throw e;
            }
            return result;
        }

        /// <summary>
        /// Lists an EPG's virtual servers in a common LBConfiguration shape, whichever mode the EPG
        /// uses. Here the pool version for a non-default bridge domain is looked up from tenant,
        /// app and EPG, not from the VRF as RemoveEPGLBVirtualServer does.
        /// </summary>
        [HttpGet]
        public List<LBConfiguration> ListEPGLBVirtualServers(string subscriptionId, string tenant, string app, string epg)
        {
            List<LBConfiguration> result = new List<LBConfiguration>();
            Logger.Writeline("ACITenantApiController - ListEPGLBVirtualServers");

            string bdName = GetBdFromEpg(tenant, app, epg);

            string resourcePoolVersion = String.Empty;

            if (bdName == "vpcDefault" || bdName == "default")
            {
                resourcePoolVersion = "normalized";
            }
            else
            {
                resourcePoolVersion = GetResourcePoolVersion(tenant, app, epg);
            }

            if (resourcePoolVersion.Equals("normalized"))
            {
                try
                {
                    // The normalized listing is delegated, and whatever it builds replaces the
                    // empty result list.
                    result = this.ListEPGLBVirtualServersNormalized(subscriptionId, tenant, app, epg);
                }
                catch (Exception e)
                {
                    string formatted = String.Format("ListEPGLBVirtualServers failed due to exception {0}", e.ToString());
                    throw e;
                }

            }
            else
            {
                try
                {
                    var items = ApicClient.GetLBVirtualServers(tenant, app, epg);
                    if (items != null && items.Items != null)
                    {
                        foreach (var item in items.Items)
                        {
                            Type objType = item.GetType();

                            // Only imdataVnsLBVSvrReq items are mapped. The port is converted with
                            // GetNumericPortValue, and the backend port comes from svcGrpPort.
                            if (objType.Equals(typeof(imdataVnsLBVSvrReq)))
                            {
                                imdataVnsLBVSvrReq lbVirtSvr = item as imdataVnsLBVSvrReq;

                                LBConfiguration serverItem = new LBConfiguration();
                                serverItem.TenantName = tenant;
                                serverItem.ApName = app;
                                serverItem.EpgName = epg;
                                serverItem.Name = lbVirtSvr.name;
                                serverItem.Vip = lbVirtSvr.vipIp;
                                serverItem.Port = Utils.GetNumericPortValue(lbVirtSvr.vipPort);
                                serverItem.Protocol = lbVirtSvr.vipSvcType;
                                serverItem.SvrPort = lbVirtSvr.svcGrpPort;
                                // This mode has no method field to read, so every entry reports
                                // "LEAST_CONNECTIONS".
                                serverItem.Method = "LEAST_CONNECTIONS";
                                result.Add(serverItem);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    string formatted = String.Format("ListEPGLBVirtualServers failed due to exception {0}", e.ToString());
                    throw e;
                }
            }
            return result;
        }
        /// <summary>
        /// Posts a polUni tree that holds only tenant, app and EPG with no rule children. The false
        /// flag is passed to LBRNatUpdate as it stands.
        /// </summary>
        [HttpPost]
        public void RemoveEPGLBRNATRules(string subscriptionId, string tenant, string app, string epg)
        {
            Logger.Writeline("ACITenantApiController - RemoveEPGLBRNATRules");
            try
            {
                polUniFvTenant fvTenant = new polUniFvTenant();
                fvTenant.name = tenant;
                fvTenant.dn = "uni/tn-" + fvTenant.name;

                polUniFvTenantFvAp app1 = new polUniFvTenantFvAp();
                app1.name = app;

                polUniFvTenantFvApFvAEPg epg1 = new polUniFvTenantFvApFvAEPg();
                epg1.name = epg;

                app1.fvAEPg = new polUniFvTenantFvApFvAEPg[] { epg1 };
                fvTenant.fvAp = new polUniFvTenantFvAp[] { app1 };

                polUni polUniInfo = new polUni();
                polUniInfo.dn = "uni";
                polUniInfo.fvTenant = new polUniFvTenant[] { fvTenant };
                ApicClient.LBRNatUpdate<polUni>(polUniInfo, false);
            }
            catch (Exception e)
            {
                string formatted = String.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}", e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Grants a public IP for an EPG after checking the plan limit. The request is posted only
        /// when a provisioning plan's name matches epgExtInfo.PlanId, ignoring case, and that plan
        /// names a service resource pool.
        /// </summary>
        [HttpPost]
        public void GrantPublicIPAddress(string subscriptionId, string vrfDn, EPGExtInfo epgExtInfo)
        {
            // The count comes from ListPublicIPAddresses, which decodes its own copy of vrfDn. The
            // raw value is therefore passed here, before the decode a few lines below.
            int tenantAllowedPublicIPs = ListPublicIPAddresses(subscriptionId, vrfDn).Count;

            var theCurrentPlan = PoliciesController.GetPlanFromApicForSubcription(subscriptionId, epgExtInfo.PlanId);
            int iMaxPublicIPsAllowed = 0;

            // If maxPublicIPAllowed does not parse as an integer, the limit check is skipped. For
            // example, with 3 existing addresses and a limit of "3", 3 >= 3 reports the limit.
            if (int.TryParse(theCurrentPlan.maxPublicIPAllowed, out iMaxPublicIPsAllowed))
            {
                if (tenantAllowedPublicIPs >= iMaxPublicIPsAllowed)
                {
                    var msg = string.Format(" Current tenant has reached 'maximum allowed Public IP Addresses' plan limit. Tenant has created total {0} Public IPs. Admin plan 'maximum Public IP Addresses allowed per tenant' is {1}.",tenantAllowedPublicIPs,
                        theCurrentPlan.maxPublicIPAllowed);
                    Logger.Writeline(msg);
                    PoliciesController.HandleWebException(msg);
                }
            }

            Logger.Writeline("ACITenantApiController - GrantPublicIPAddress");
            vrfDn = Utils.DecodeDn(vrfDn);
            // A null Items list sends 404 Not Found. When no plan name matches, the loop ends and
            // the method returns without posting anything.
            imdata plans = ApicClient.GetVmmProvPlans();
            if (plans.Items != null)
            {
                foreach (imdataVmmOrchsProvPlan plan in plans.Items)
                {
                    if (String.Compare(plan.name, epgExtInfo.PlanId, true) == 0)
                    {
                        try
                        {
                            // The private tenant carries only the app and EPG. The common tenant
                            // carries the plan's service resource pool, and both are sent in one
                            // request.
                            polUniFvTenant privateTenant = new polUniFvTenant();
                            polUniFvTenant commonTenant = new polUniFvTenant();
                            privateTenant.name = epgExtInfo.Tenant;
                            privateTenant.dn = "uni/tn-" + privateTenant.name;

                            polUniFvTenantFvAp fvAp = new polUniFvTenantFvAp();
                            fvAp.name = epgExtInfo.App;

                            polUniFvTenantFvApFvAEPg fvEpg = new polUniFvTenantFvApFvAEPg();
                            fvEpg.name = epgExtInfo.Epg;

                            fvAp.fvAEPg = new polUniFvTenantFvApFvAEPg[] { fvEpg };
                            privateTenant.fvAp = new polUniFvTenantFvAp[] { fvAp };

                            Logger.Writeline("ACITenantApiController - GrantPublicIPAddress: Tenant Private updated..");


                            Logger.Writeline("ACITenantApiController - GrantPublicIPAddress: Service pool: {0}", plan.svcRsrcPoolName);
                            // This is thrown inside the try, so the catch below logs it and throws
                            // it again, and the 404 still reaches the caller.
                            if (String.IsNullOrEmpty(plan.svcRsrcPoolName))
                            {
                                var msg = String.Format("Plan is not configured to configure services for this network.");
                                HttpResponseMessage createErrorResponse = Request.CreateErrorResponse(HttpStatusCode.NotFound, msg);
                                throw new HttpResponseException(createErrorResponse);
                            }

                            commonTenant.name = "common";
                            commonTenant.dn = "uni/tn-" + commonTenant.name;
                            // The pool DN is set to the full svcRsrcPoolName. Its name is the pool
                            // part that ParseTenantSrvcPool splits out, and the tenant part it
                            // returns is not used.
                            polUniFvTenantOrchsSvcRsrcPool svcpool = new polUniFvTenantOrchsSvcRsrcPool();
                            svcpool.dn = plan.svcRsrcPoolName;

                            string defaultTenantName = string.Empty;
                            string defaultSvcResourcePoolName = string.Empty;
                            Utils.ParseTenantSrvcPool(plan.svcRsrcPoolName, out defaultTenantName, out defaultSvcResourcePoolName);

                            svcpool.name = defaultSvcResourcePoolName;
                            commonTenant.orchsSvcRsrcPool = new polUniFvTenantOrchsSvcRsrcPool[] { svcpool };
                            Logger.Writeline("ACITenantApiController - GrantPublicIPAddress: Tenant common updated..");


                            polUni polUniInfo = new polUni();
                            polUniInfo.dn = "uni";
                            // Both tenants go in one polUni rooted at "uni". The true flag is
                            // passed to PublicIPUpdate, while revoke passes false.
                            polUniInfo.fvTenant = new polUniFvTenant[] { privateTenant, commonTenant };
                            Logger.Writeline("ACITenantApiController - GrantPublicIPAddress");
                            ApicClient.PublicIPUpdate<polUni>(polUniInfo, true);
                        }
                        catch (Exception e)
                        {
                            string formatted = String.Format("ACITenantApiController - GrantPublicIPAddress Exception: {0}", e.ToString());
                            Logger.Writeline(formatted);
                            throw e;
                        }
                        break;
                    }
                }
            }
            else
            {
                var msg = String.Format("Requested service cannot be configured at this time.");
                HttpResponseMessage createErrorResponse = Request.CreateErrorResponse(HttpStatusCode.NotFound, msg);
                throw new HttpResponseException(createErrorResponse);
            }
        }
        /// <summary>
        /// Revokes a public IP by looking it up through tenant, decoded VRF DN and internal name.
        /// It posts the address under the VRF's "orchconfig" node together with the EPG path, and
        /// passes false to PublicIPUpdate.
        /// </summary>
        [HttpPost]
        public void RevokePublicIPAddress(string subscriptionId, string vrfDn, PublicIPAddress ipAddress)
        {
            EPGExtInfo epgExtInfo = ipAddress.EpgInfo;
            Logger.Writeline("ACITenantApiController - RevokePublicIPAddress");
            try
            {
                vrfDn = Utils.DecodeDn(vrfDn);
                // If nothing matches, no update is posted and the call returns normally.
                imdata orchsSvcs = ApicClient.GetPublicIPByName(ipAddress.Tenant, vrfDn, ipAddress.InternalName);
                if (orchsSvcs != null && orchsSvcs.Items != null)
                {
                    foreach (imdataOrchsSvcsIp currIp in orchsSvcs.Items)
                    {
                        Logger.Writeline("RevokeIpAddress vrf: " + ipAddress.VRF + " ipaddress Internal Name" + ipAddress.InternalName);

                        polUniFvTenant fvTenant = new polUniFvTenant();
                        fvTenant.name = ipAddress.Tenant;
                        fvTenant.dn = "uni/tn-" + fvTenant.name;

                        polUniFvTenantFvCtx fvCtx = new polUniFvTenantFvCtx();
                        // The context name comes from ipAddress.VRF, not from the decoded vrfDn,
                        // so the two are expected to name the same VRF.
                        fvCtx.name = ipAddress.VRF;

                        polUniFvTenantFvAp fvAp = new polUniFvTenantFvAp();
                        fvAp.name = epgExtInfo.App;

                        polUniFvTenantFvApFvAEPg fvEpg = new polUniFvTenantFvApFvAEPg();
                        fvEpg.name = epgExtInfo.Epg;



                        polUniFvTenantFvCtxOrchsConfig orchsConfig = new polUniFvTenantFvCtxOrchsConfig();
                        orchsConfig.name = "orchconfig";

                        polUniFvTenantFvCtxOrchsConfigOrchsSvcsIp svcsIp = new polUniFvTenantFvCtxOrchsConfigOrchsSvcsIp();
                        svcsIp.name = ipAddress.InternalName;
                        // The address is taken from the stored entry, not from the caller's
                        // object, so the posted pair is the same name and address that APIC
                        // already holds.
                        svcsIp.address = currIp.address;
                        orchsConfig.orchsSvcsIp = new polUniFvTenantFvCtxOrchsConfigOrchsSvcsIp[] { svcsIp };
                        fvCtx.orchsConfig = new polUniFvTenantFvCtxOrchsConfig[] { orchsConfig };

                        fvTenant.fvCtx = new polUniFvTenantFvCtx[] { fvCtx };

                        fvAp.fvAEPg = new polUniFvTenantFvApFvAEPg[] { fvEpg };
                        fvTenant.fvAp = new polUniFvTenantFvAp[] { fvAp };


                        polUni polUniInfo = new polUni();
                        polUniInfo.dn = "uni";
                        polUniInfo.fvTenant = new polUniFvTenant[] { fvTenant };


                        Logger.Writeline("ACITenantApiController - RevokePublicIPAddress");
                        ApicClient.PublicIPUpdate<polUni>(polUniInfo, false);
                        // Only the first matching entry is revoked.
                        break;
                    }

                }
            }
            catch (Exception e)
            {
                string formatted = String.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}", e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Lists the public IPs stored under one VRF of the subscription's APIC tenant.
        /// GrantPublicIPAddress uses the length of this list as its limit count.
        /// </summary>
        [HttpGet]
        public List<PublicIPAddress> ListPublicIPAddresses(string subscriptionId, string vrfDn)
        {
            List<PublicIPAddress> publicIPAddresses = new List<Calranex.ACI.WAP.ApiClient.DataContracts.PublicIPAddress>();
            Logger.Writeline("ACITenantApiController - ListPublicIPAddresses");
            try
            {
                string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
                vrfDn = Utils.DecodeDn(vrfDn);
                // This is the same lookup that revoke uses, but without an internal name, so it
                // returns every address under the VRF.
                imdata orchsSvcs = ApicClient.GetPublicIPByName(tenantName, vrfDn);
                if (orchsSvcs != null && orchsSvcs.Items != null)
                {
                    foreach (imdataOrchsSvcsIp currIp in orchsSvcs.Items)
                    {
                        var ipAddress = new Calranex.ACI.WAP.ApiClient.DataContracts.PublicIPAddress();
                        ipAddress.IPAddress = currIp.address;
                        ipAddress.InternalName = currIp.name;
                        publicIPAddresses.Add(ipAddress);

                        string dummy;
                        string vrfName;
                        // Only the VRF name from the decoded DN is kept, and the first output is
                        // discarded. The same DN is parsed on every pass, so every entry gets the
                        // same VRF. EpgInfo is left unset.
                        Utils.ParseFvCtxDn(vrfDn, out dummy, out vrfName);
                        ipAddress.VRF = vrfName;
                        ipAddress.Tenant = tenantName;
                    }

                }
            }
            catch (Exception e)
            {
                string formatted = String.Format("ListPublicIPAddresses failed due to exception {0}", e.ToString());
                throw e;
            }
            return publicIPAddresses;
        }
        /// <summary>
        /// The tenant update is delegated entirely to PoliciesController.
        /// </summary>
        [HttpPost]
        public void UpdateTenant(Tenant tenant)
        {
            PoliciesController.UpdateTenant(tenant);
        }
        /// <summary>
        /// Checks whether a shared-service contract can be deleted. It reports when a tenant other
        /// than the owner consumes the contract, or when any plan still offers it.
        /// </summary>
        private static void ValidateSharedServiceDeletion(string apicTenantName, ACISharedServiceContractEntry entry)
        {
            // Contract DN under the owning tenant, for example "uni/tn-T1/brc-Shared1". Both
            // queries below are keyed on this DN.
            String dn = "uni/tn-" + apicTenantName + "/brc-" + entry.ContractName;
            imdata sharedTenantServiceConsumers = ApicClient.GetApicSharedSrvcConsumers(dn);
            // A null Items list means there are no consumers, and the plan check below still runs.
            if (sharedTenantServiceConsumers.Items != null)
            {
                foreach (imdataFvOptedPlanSrvc srvc in sharedTenantServiceConsumers.Items)
                {
                    string tenantName = string.Empty;
                    string appName = string.Empty;
                    string epgName = string.Empty;
                    Utils.ParseTenantACIPlanSrvc(srvc.dn, out tenantName, out appName, out epgName);

                    // The tenant name parsed from each consumer DN is compared with != and is
                    // therefore case-sensitive. Consumers inside the owning tenant do not block
                    // the deletion.
                    if (tenantName != apicTenantName)
                    {
                        string s =
                            String.Format("The shared service {0} is being usied by tenant {1} epg {2}", dn, tenantName,
                                epgName);
                        Logger.Writeline(s);
                        PoliciesController.HandleWebException(s);
                    }
                }
            }
            // check the plan list
            sharedTenantServiceConsumers = ApicClient.GetApicSharedSrvcConsumersPlan(dn);
            if (sharedTenantServiceConsumers.Items != null)
            {
                foreach (imdataVmmOrchsProvPlanSrvc srvc in sharedTenantServiceConsumers.Items)
                {
                    // Only plan services whose contract DN equals this DN exactly, with case
                    // counting, are reported. The plan name is taken from the service's own DN.
                    if (srvc.ctrctDn == dn)
                    {
                        var planName = Utils.GetPlanNameFromSrvcDn(srvc.dn);
                        var msg = String.Format("the shared service {0} is available in plan {1}", entry.ContractName, planName);
                        Logger.Writeline(msg);
                        PoliciesController.HandleWebException(msg);
                    }

                }
            }
        }
        /// <summary>
        /// Reports whether two IPv4 networks overlap. Network A arrives as a number and a prefix
        /// length, and network B as a CIDR string. Two prefixes overlap exactly when they agree on
        /// the bits of the shorter mask.
        /// </summary>
        private static bool CheckNetworkOverlap(uint ipANum, ushort ipAMaskLen, string ipBcidr)
        {
            string subnetB = string.Empty;
            string maskB = string.Empty;
            Utils.SplitSubnetAndMask(ipBcidr, out subnetB, out maskB);

            ushort ipBMaskLen = ushort.Parse(maskB);

            uint ipBNum = System.BitConverter.ToUInt32(System.Net.IPAddress.Parse(subnetB).GetAddressBytes().Reverse().ToArray(), 0);

            ushort minMaskLen = ipBMaskLen < ipAMaskLen ? ipBMaskLen : ipAMaskLen;

            Logger.Writeline("Min mask is {0}", minMaskLen);
            // A C# shift of a uint uses only the low five bits of its count, so shifting by 32
            // would leave uint.MaxValue. A zero length therefore sets the mask to 0 directly, and
            // every network then overlaps.
            uint diffMask = minMaskLen == 0 ? 0u : uint.MaxValue << (32 - minMaskLen);

            Logger.Writeline("Matching {0}-{1} with {2}", ipANum, ipAMaskLen, ipBcidr);

            if ((ipBNum & diffMask) == (ipANum & diffMask))
            {
                string msg = string.Format("Validation Failure: overlapping networks");
                Logger.Writeline(msg);
                return true;
            }

            return false;
        }
        /// <summary>
        /// Reports when a different tenant already provides a plan service with the same contract
        /// name. All provider services are read, and only the imdataFvOptedPlanSrvc items are
        /// examined.
        /// </summary>
        private static void ValidateNoDuplicate(string apicTenantName, ACISharedServiceContractEntry entry)
        {
            imdata tenantServiceEntries = ApicClient.GetApicPlanProviderSrvcs();
            if (tenantServiceEntries.Items != null)
            {
                foreach (var item in tenantServiceEntries.Items)
                {
                    var tenantServiceEntry = item as imdataFvOptedPlanSrvc;
                    if (tenantServiceEntry != null)
                    {
                        string tenantName = string.Empty;
                        string appName = string.Empty;
                        string epgName = string.Empty;
                        Utils.ParseTenantACIPlanSrvc(tenantServiceEntry.dn, out tenantName, out appName, out epgName);

                        // An entry counts when its srvcDn contains the tenant name parsed from its
                        // own DN and its name equals the contract name, ignoring case.
                        if (tenantServiceEntry.srvcDn.Contains(tenantName) &&
                            string.Compare(tenantServiceEntry.name, entry.ContractName, true) == 0)
                        {
                            if (tenantName != apicTenantName)
                            {
                                string msg =
                                    string.Format("The shared service name {0} is being used by another tenant {1}",
                                    tenantServiceEntry.name, tenantName);
                                // The logged message names the other tenant. The message passed on
                                // to HandleWebException leaves that tenant out.
                                Logger.Writeline(msg);
                                msg = string.Format("The shared service name {0} is being used by another tenant",
                                    tenantServiceEntry.name);
                                PoliciesController.HandleWebException(msg);
                            }
                        }
                    }
                }
            }
        }
    }
}
