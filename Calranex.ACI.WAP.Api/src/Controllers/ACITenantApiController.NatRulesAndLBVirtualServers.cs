/*
 * Creates, lists and removes NAT/PAT rules and load-balancer virtual servers on an EPG through
 * ApicClient calls. Every public action first picks a mode from the EPG's bridge domain. The names
 * "default" and "vpcDefault" force "normalized". Any other bridge domain takes its mode from
 * GetResourcePoolVersionFromTnVrf. In normalized mode the code builds nested
 * vnsFolderInst/vnsParamInst trees under a vnsSvcPol, using createFolder and mkParam, and posts
 * them with PolUpdate. In other modes it writes flat vnsNATPATReq or vnsLBVSvrReq objects. Each
 * write wraps its change in a tenant, application profile and EPG chain in which every level has
 * exactly one child.
 */
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Api;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Management.Automation.Runspaces;
using System.Management.Automation;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public partial class ACITenantApiController : ApiController
    {
        /// <summary>
        /// Removes one named NAT rule from an EPG. In normalized mode it finds the contract and
        /// graph from the EPG's first provided contract, then posts a vnsSvcPol change for the "FW"
        /// node. In any other mode it reads the existing vnsNATPATReq by rule name and reposts a
        /// copy through NatPatRuleUpdate. Exceptions are logged and rethrown.
        /// </summary>
        [System.Web.Http.HttpPost]
        public void RemoveEPGNATRule(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule natRule)
        {
            Calranex.ACI.Utils.Logger.Logger.Writeline("ACITenantApiController - RemoveEPGNATRule");
            try
            {
                // The bridge domain name decides the mode below. The context name is only used
                // when the bridge domain is not one of the two default names.
                string normalizedBd = GetBdFromEpg(natRule.Tenant, natRule.App, natRule.Epg);
                string normalizedCtx = GetCtxFromEpg(natRule.Tenant, normalizedBd);
                string resourcePoolVersion = String.Empty;
                bool isDefaultBD = false;
                // Both default bridge domain names skip the VRF lookup. For example, bridge domain
                // "vpcDefault" gives resourcePoolVersion "normalized" and isDefaultBD true.
                // isDefaultBD later allows the whole service policy to be removed.
                if (normalizedBd == "default" || normalizedBd == "vpcDefault")
                {
                    resourcePoolVersion = "normalized";
                    isDefaultBD = true;
                }
                else
                {
                    // The comparison below is exact and case-sensitive. Any returned value other
                    // than "normalized", including an empty string, takes the classic branch.
                    resourcePoolVersion = GetResourcePoolVersionFromTnVrf(natRule.Tenant, normalizedCtx);
                }
                Calranex.ACI.Utils.Logger.Logger.Writeline("Resource Pool Version is: {0}", resourcePoolVersion);
                #region New way of doing this using epg-contract
                // Determine relevant device context to apply configuration
                string graphName = "";
                // contractName and graphName stay empty when APIC returns no provided contract or
                // no graph, and the delete request is still built and posted with those empty
                // values.
                string contractName = "";
                imdata EpgIdentity;
                if (resourcePoolVersion == "normalized")
                {
                    EpgIdentity = Calranex.ACI.Apic.RestClient.ApicClient.GetAllEpgContractsFromApic(natRule.Tenant, natRule.App, natRule.Epg);
                    if (EpgIdentity != null && EpgIdentity.Items != null)
                    {
                        // Each item is cast to imdataVzRtProv as the loop runs. The contract name
                        // comes from the relation's DN, not from its tDn.
                        foreach (imdataVzRtProv epgIdentitities in EpgIdentity.Items)
                        {
                            Calranex.ACI.Utils.Logger.Logger.Writeline("RemoveEPGNATRule - DN: {0}  tDN: {1}", epgIdentitities.dn, epgIdentitities.tDn);
                            contractName = Utils.GetContractFromRtProv(epgIdentitities.dn);
                            // The contract DN has the form uni/tn-<tenant>/brc-<contract>. For
                            // example, tenant "T1" and contract "web" give "uni/tn-T1/brc-web".
                            imdata epgIdesciptionDetail = Calranex.ACI.Apic.RestClient.ApicClient.GetEpgContractDetailsFromApic("uni/tn-" + natRule.Tenant + "/brc-" + contractName);
                            if (epgIdesciptionDetail != null && epgIdesciptionDetail.Items != null)
                            {
                                foreach (object items in epgIdesciptionDetail.Items)
                                {
                                    var temp = items.GetType();
                                    // The check matches the exact runtime type, so only
                                    // imdataVzGraphCont children are followed and all other child
                                    // types of the contract are skipped.
                                    if (temp.Equals(typeof(imdataVzGraphCont)))
                                    {
                                        imdataVzGraphCont tempcont = items as imdataVzGraphCont;
                                        imdata graphContDetails = Calranex.ACI.Apic.RestClient.ApicClient.GetContractServiceGraphInfoFromApic(tempcont.dn);
                                        if (graphContDetails != null && graphContDetails.Items != null)
                                        {
                                            // When several graph definitions come back, graphName
                                            // is overwritten each time, so the last one returned
                                            // is the one used.
                                            foreach (imdataVzGraphDef temp1 in graphContDetails.Items)
                                            {
                                                graphName = Utils.GetAbsGraphNamefromGraphDefDn(temp1.graphDn);
                                            }
                                        }

                                    }
                                }
                            }
                            // This break runs unconditionally, so only the first provided-contract
                            // relation is ever examined, even if it yielded no graph.
                            break;
                        }

                    }

                    // The tenant DN is "uni/tn-" plus the tenant name. With one AP and one EPG
                    // beneath it, the posted change is scoped to this single EPG.
                    var updateObj = new fvTenant();
                    updateObj.name = natRule.Tenant;
                    updateObj.dn = "uni/tn-" + updateObj.name;

                    var fvApObj = new fvTenantFvAp();
                    fvApObj.name = natRule.App;

                    var fvAEPgObj = new fvTenantFvApFvAEPg();
                    fvAEPgObj.name = natRule.Epg;

                    string ruleName = natRule.RuleName;

                    Calranex.ACI.Utils.Logger.Logger.Writeline("Deleting request: " + contractName + ' ' + graphName + ' ' + ruleName);
                    // isDefaultBD is tested first, so IsLastNatRule is only consulted for default
                    // bridge domains. When it reports the last rule, DeleteSvcPol's result
                    // replaces the rule-level DeleteNATPATRule result as the EPG's single
                    // vnsSvcPol.
                    if (isDefaultBD && IsLastNatRule(natRule.Tenant, natRule.App, natRule.Epg, contractName, graphName, "FW"))
                    {
                        Calranex.ACI.Utils.Logger.Logger.Writeline("Last rule, deleting svcpol");
                        fvAEPgObj.vnsSvcPol = new fvTenantFvApFvAEPgVnsSvcPol[] {DeleteSvcPol(contractName, graphName,"FW",ruleName)};
                    }
                    else
                    {
                        fvAEPgObj.vnsSvcPol = new fvTenantFvApFvAEPgVnsSvcPol[] { DeleteNATPATRule(contractName, graphName, "FW", ruleName) };
                    }
                    fvApObj.fvAEPg = new fvTenantFvApFvAEPg[] { fvAEPgObj };
                    updateObj.fvAp = new fvTenantFvAp[] { fvApObj };

                    Calranex.ACI.Apic.RestClient.ApicClient.PolUpdate<fvTenant>(updateObj);
                }
                else
                {
                    //Classic mode
                    imdata natPatRules = Calranex.ACI.Apic.RestClient.ApicClient.GetNatPatRuleByName(natRule.Tenant, natRule.App, natRule.Epg, natRule.RuleName);
                    // When APIC finds no rule with this name, nothing is posted and the method
                    // returns without error.
                    if (natPatRules != null && natPatRules.Items != null)
                    {
                        // Only the first matching request is handled, because of the break after
                        // the update.
                        foreach (imdataVnsNATPATReq epgIdentitities in natPatRules.Items)
                        {
                            var updateObj = new fvTenant();
                            updateObj.name = natRule.Tenant;
                            updateObj.dn = "uni/tn-" + updateObj.name;

                            var fvApObj = new fvTenantFvAp();
                            fvApObj.name = natRule.App;

                            var fvAEPgObj = new fvTenantFvApFvAEPg();
                            fvAEPgObj.name = natRule.Epg;

                            // Every field of the existing request is copied onto the new object.
                            // The reposted object therefore carries the same provider, consumer,
                            // contract, graph, node, addresses and ports as the stored rule.
                            var vnsNatPatReqObj = new fvTenantFvApFvAEPgVnsNATPATReq();

                            vnsNatPatReqObj.natRule = natRule.RuleName;

                            vnsNatPatReqObj.prov = epgIdentitities.prov;
                            vnsNatPatReqObj.cons = epgIdentitities.cons;
                            vnsNatPatReqObj.ctrct = epgIdentitities.ctrct;
                            vnsNatPatReqObj.graph = epgIdentitities.graph;
                            vnsNatPatReqObj.mappedIp = epgIdentitities.mappedIp;
                            vnsNatPatReqObj.mappedPort = epgIdentitities.mappedPort;
                            vnsNatPatReqObj.node = epgIdentitities.node;
                            vnsNatPatReqObj.order = epgIdentitities.order;
                            vnsNatPatReqObj.realIp = epgIdentitities.realIp;
                            vnsNatPatReqObj.realPort = epgIdentitities.realPort;
                            vnsNatPatReqObj.service = epgIdentitities.service;

                            fvAEPgObj.vnsNATPATReq = new fvTenantFvApFvAEPgVnsNATPATReq[] { vnsNatPatReqObj };
                            fvApObj.fvAEPg = new fvTenantFvApFvAEPg[] { fvAEPgObj };
                            updateObj.fvAp = new fvTenantFvAp[] { fvApObj };

                            Calranex.ACI.Apic.RestClient.ApicClient.NatPatRuleUpdate<fvTenant>(updateObj, false);
                            break;
                        }
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                string errorMessage = string.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}, skipping deletion", e.ToString());
                // Only the exception is logged, and the bare throw passes the original exception
                // on to the caller.
                Calranex.ACI.Utils.Logger.Logger.Writeline(e);
                throw;
            }
        }

        /// <summary>
        /// Reads the normalized NAT rules of one EPG and maps each top-level vnsFolderInst to an
        /// EPG_NAT_Rule, taking the folder's name as the rule name. It scans the child folders
        /// named outsideip, insideip, protocol, outsideport and insideport, which are the leaf
        /// folders that CreateNormalizedNATPATRule builds. It returns an empty list when APIC
        /// returns nothing.
        /// </summary>
        [System.Web.Http.HttpGet]
        public List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule> ListEPGNATRulesNormalized(string subscriptionId, string tenant, string app, string epg)
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule> rulelist = new List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule>();
            Calranex.ACI.Utils.Logger.Logger.Writeline("ACITenantApiController - ListEPGNATRulesNormalized NNJ");
            try
            {
                // For tenant "T1", app "A" and EPG "E", the DN is "uni/tn-T1/ap-A/epg-E".
                string normalizedEPGDn = ("uni" + '/' + "tn-" + tenant + '/' + "ap-" + app + '/' + "epg-" + epg);
                imdata epgSvcPolInfo = Calranex.ACI.Apic.RestClient.ApicClient.GetNATPATRulesNormalized(normalizedEPGDn);
                if (epgSvcPolInfo != null && epgSvcPolInfo.Items != null)
                {
                    foreach (object item in epgSvcPolInfo.Items)
                    {
                        var tempType = item.GetType();
                        // Only imdataVnsFolderInst items become rules. Items of any other type in
                        // the response are skipped.
                        if (tempType.Equals(typeof(imdataVnsFolderInst)))
                        {
                            imdataVnsFolderInst tempObj = item as imdataVnsFolderInst;
                            Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule natRuleObj = new Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule();
                            natRuleObj.Tenant = tenant;
                            natRuleObj.App = app;
                            natRuleObj.Epg = epg;
                            natRuleObj.RuleName = tempObj.name;
                            Calranex.ACI.Utils.Logger.Logger.Writeline("NNJ: PatRule " + natRuleObj.RuleName);
                            foreach (object vnsFolder in tempObj.vnsFolderInst)
                            {
                                var folderObj = vnsFolder as imdataVnsFolderInst;
                                if(folderObj.name.Equals("outsideip"))
                                {
                                    foreach (object param in folderObj.vnsParamInst)
                                    {
                                        var paramObj = param as imdataVnsFolderInstVnsParamInst;
                                        // Params are matched by key. If a key repeats within a
                                        // folder, the last value read wins.
                                        if(paramObj.key.Equals("ipaddress"))
                                        {
                                            natRuleObj.SourceIP = paramObj.value;
                                        }
                                    }
                                }
                                if (folderObj.name.Equals("insideip"))
                                {
                                    foreach (object param in folderObj.vnsParamInst)
                                    {
                                        var paramObj = param as imdataVnsFolderInstVnsParamInst;
                                        if (paramObj.key.Equals("ipaddress"))
                                        {
                                            // The naming maps inside to Dest and outside to
                                            // Source: insideip becomes DestIP and outsideip
                                            // becomes SourceIP. The ports below follow the same
                                            // rule.
                                            natRuleObj.DestIP = paramObj.value;
                                        }
                                    }
                                }
                                if (folderObj.name.Equals("protocol"))
                                {
                                    foreach (object param in folderObj.vnsParamInst)
                                    {
                                        var paramObj = param as imdataVnsFolderInstVnsParamInst;
                                        if (paramObj.key.Equals("protocol"))
                                        {
                                            natRuleObj.Protocol = paramObj.value;
                                        }
                                    }
                                }
                                if (folderObj.name.Equals("outsideport"))
                                {
                                    foreach (object param in folderObj.vnsParamInst)
                                    {
                                        var paramObj = param as imdataVnsFolderInstVnsParamInst;
                                        if (paramObj.key.Equals("port"))
                                        {
                                            natRuleObj.SourcePort = paramObj.value;
                                        }
                                    }
                                }
                                if (folderObj.name.Equals("insideport"))
                                {
                                    foreach (object param in folderObj.vnsParamInst)
                                    {
                                        var paramObj = param as imdataVnsFolderInstVnsParamInst;
                                        if (paramObj.key.Equals("port"))
                                        {
                                            natRuleObj.DestPort = paramObj.value;
                                        }
                                    }
                                }
                            }
                            // A rule is added even when some of its folders are absent, and its
                            // missing fields keep their default values.
                            rulelist.Add(natRuleObj);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string.Format("ListEPGNATRulesNormalized failed due to exception {0}", e.ToString());
                throw e;
            }
            return rulelist;
        }

        /// <summary>
        /// Lists an EPG's NAT rules using the same bridge-domain mode decision as RemoveEPGNATRule.
        /// Normalized mode delegates to ListEPGNATRulesNormalized. Any other mode reads flat
        /// vnsNATPATReq objects from APIC.
        /// </summary>
        [System.Web.Http.HttpGet]
        public List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule> ListEPGNATRules(string subscriptionId, string tenant, string app, string epg)
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule> rulelist = new List<Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule>();
            Calranex.ACI.Utils.Logger.Logger.Writeline("ACITenantApiController - ListEPGNATPATRules");
            try
            {
                string normalizedBd = GetBdFromEpg(tenant, app, epg);
                string normalizedCtx = GetCtxFromEpg(tenant, normalizedBd);
                string resourcePoolVersion = String.Empty;
                if (normalizedBd == "default" || normalizedBd == "vpcDefault")
                {
                    resourcePoolVersion = "normalized";
                }
                else
                {
                    resourcePoolVersion = GetResourcePoolVersionFromTnVrf(tenant, normalizedCtx);
                }
                Calranex.ACI.Utils.Logger.Logger.Writeline("Resource Pool Version is: {0}", resourcePoolVersion);
                // This is an exact, case-sensitive match. On a match the normalized list is
                // returned directly and the classic query is never made.
                if (resourcePoolVersion.Equals("normalized"))
                {
                    return ListEPGNATRulesNormalized(subscriptionId, tenant, app, epg);
                }
                imdata natPatRules = Calranex.ACI.Apic.RestClient.ApicClient.GetNatPatRules(tenant, app, epg);
                if (natPatRules != null && natPatRules.Items != null)
                {
                    foreach (object item in natPatRules.Items)
                    {
                        var tempType = item.GetType();
                        // Only vnsNATPATReq items are converted, and any other item type in the
                        // response is skipped.
                        if (tempType.Equals(typeof(imdataVnsNATPATReq)))
                        {
                            imdataVnsNATPATReq tempObj = item as imdataVnsNATPATReq;
                            Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule natRuleObj = new Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule();
                            natRuleObj.Tenant = tenant;
                            natRuleObj.App = app;
                            natRuleObj.Epg = epg;
                            natRuleObj.RuleName = tempObj.natRule;
                            // In classic mode realIp becomes DestIP and mappedIp becomes SourceIP.
                            // Both ports pass through GetNumericPortValue, whereas the normalized
                            // listing returns the raw port param values.
                            natRuleObj.Protocol = tempObj.service;
                            natRuleObj.DestIP = tempObj.realIp;
                            natRuleObj.DestPort = Utils.GetNumericPortValue(tempObj.realPort);
                            natRuleObj.SourceIP = tempObj.mappedIp;
                            natRuleObj.SourcePort = Utils.GetNumericPortValue(tempObj.mappedPort);
                            rulelist.Add(natRuleObj);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string.Format("ListEPGNATRules failed due to exception {0}", e.ToString());
                throw e;
            }
            return rulelist;
        }

        /// <summary>
        /// Creates one folder node that carries the contract, graph and node identifiers, which
        /// every folder in a tree repeats. key gives the folder's kind and name gives the instance.
        /// Callers attach child folders and params afterwards.
        /// </summary>
        private vnsFolderInst createFolder(string node, string contract, string graph, string key, string name)
        {
            var fvnsFolderInst = new vnsFolderInst();
            fvnsFolderInst.ctrctNameOrLbl = contract;
            fvnsFolderInst.graphNameOrLbl = graph;
            fvnsFolderInst.nodeNameOrLbl = node;
            fvnsFolderInst.key = key;
            fvnsFolderInst.name = name;
            return fvnsFolderInst;
        }

        /// <summary>
        /// Creates one name/key/value parameter. Every caller in this code passes the same string
        /// for name and key.
        /// </summary>
        private vnsFolderInstVnsParamInst mkParam(string name, string key, string value)
        {
            var fvnsFolderInstVnsParamInst = new vnsFolderInstVnsParamInst();
            fvnsFolderInstVnsParamInst.name = name;
            fvnsFolderInstVnsParamInst.key = key;
            fvnsFolderInstVnsParamInst.value = value;
            return fvnsFolderInstVnsParamInst;
        }

        /// <summary>
        /// Builds a normalized service policy for a virtual server as the tree lb, then service
        /// (named lbname), then vip (named name), then pool (also named name). The vip carries
        /// lbmethod, ipaddress, port and protocol params. The pool carries port and protocol. Both
        /// use vipPort and vipSvcType.
        /// </summary>
        [NonAction]
        public fvTenantFvApFvAEPgVnsSvcPol CreateNormalizedLBVserver(string node, string contractName, string graphName, string name, string lbname, string prov, string vipIp, string vipPort, string vipSvcType, string svcGrpPort, string svcGrpSvcType, string lbmethod)
        {
            var fvObj = new fvTenantFvApFvAEPgVnsSvcPol();
            fvObj.ctrct = contractName;
            fvObj.graph = graphName;
            fvObj.node = node;

            var lbObj = createFolder(node, contractName, graphName, "lb", "lb");
            // AddEPGLBVirtualServer passes its composite lbName as name and the virtual server's
            // own name as lbname. So the service folder gets the user's name, while the vip and
            // pool get the AP_EPG_Name form.
            var lbServiceObj = createFolder(node, contractName, graphName, "service", lbname);
            var lbVipObj = createFolder(node, contractName, graphName, "vip", name);
            var lbVipListObj = new List<vnsFolderInst>();
            var lbVipParamListObj = new List<vnsFolderInstVnsParamInst>();
            var lbVipPoolObj = createFolder(node, contractName, graphName, "pool", name);
            var lbPoolParamObj = new List<vnsFolderInstVnsParamInst>();

            // The pool's port and protocol are the same values as the vip's, so the pool always
            // listens on the same port and protocol as the VIP.
            lbVipParamListObj.Add(mkParam("lbmethod", "lbmethod", lbmethod));
            lbVipParamListObj.Add(mkParam("ipaddress", "ipaddress", vipIp));
            lbPoolParamObj.Add(mkParam("port", "port", vipPort));
            lbVipParamListObj.Add(mkParam("port", "port", vipPort));
            lbVipParamListObj.Add(mkParam("protocol", "protocol", vipSvcType));
            lbPoolParamObj.Add(mkParam("protocol", "protocol", vipSvcType));
            // The pool is attached as the vip's only child folder, next to the vip's own params.
            lbVipPoolObj.vnsParamInst = lbPoolParamObj.ToArray();
            lbVipListObj.Add(lbVipPoolObj);
            lbVipObj.vnsFolderInst1 = lbVipListObj.ToArray();
            lbVipObj.vnsParamInst = lbVipParamListObj.ToArray();

            var lbServiceListObj = new List<vnsFolderInst>();
            lbServiceListObj.Add(lbVipObj);

            lbServiceObj.vnsFolderInst1 = lbServiceListObj.ToArray();
            var lbListObj = new List<vnsFolderInst>();
            lbListObj.Add(lbServiceObj);
            lbObj.vnsFolderInst1 = lbListObj.ToArray();
            var tempvnsFolderListObj = new List<vnsFolderInst>();
            tempvnsFolderListObj.Add(lbObj);
            // The svcpol's only top-level folder is the lb root. The levels are linked from the
            // inside out, each holding one child.
            fvObj.vnsFolderInst = tempvnsFolderListObj.ToArray();
            return fvObj;
        }

        /// <summary>
        /// Builds a normalized NAT/PAT rule as a single chain of folders: fw, network, interface,
        /// external, pat, then static. Only the static folder is named after the rule, and it holds
        /// the order param. It has five leaf folders: insideip, outsideip, protocol, insideport and
        /// outsideport, each with one param.
        /// </summary>
        [NonAction]
        public fvTenantFvApFvAEPgVnsSvcPol CreateNormalizedNATPATRule(string node, string contractName, string graphName, string name, string order, string protocol, string outsidePort, string insidePort, string outsideIp, string insideIp)
        {

            var fvObj = new fvTenantFvApFvAEPgVnsSvcPol();
            fvObj.ctrct = contractName;
            fvObj.graph = graphName;
            fvObj.node = node;

            var fwObj = createFolder(node, contractName, graphName, "fw", "fw");
            var natObj = createFolder(node, contractName, graphName, "network", "network");
            var natInterfaceObj = createFolder(node, contractName, graphName, "interface", "interface");
            var natExtObj = createFolder(node, contractName, graphName, "external", "external");
            var natPatObj = createFolder(node, contractName, graphName, "pat", "pat");
            // This folder's key is "static" but its name is the rule name. It is the one level
            // whose name tells rules apart, and ListEPGNATRulesNormalized reads that name back as
            // RuleName.
            var natStaticObj = createFolder(node, contractName, graphName, "static", name);
            var patProtocolObj = createFolder(node, contractName, graphName, "protocol", "protocol");
            var patInPortObj = createFolder(node, contractName, graphName, "insideport", "insideport");
            var patOutPortObj = createFolder(node, contractName, graphName, "outsideport", "outsideport");

            var listParam = new List<vnsFolderInstVnsParamInst>();
            listParam.Add(mkParam("order", "order", order)); //Order is taken as input from controller

            var protocolList = new List<vnsFolderInstVnsParamInst>();
            // The protocol is upper-cased, so "tcp" is stored as "TCP". A null protocol raises
            // NullReferenceException here.
            protocolList.Add(mkParam("protocol", "protocol", protocol.ToUpper()));

            var inPortList = new List<vnsFolderInstVnsParamInst>();
            inPortList.Add(mkParam("port", "port", insidePort));

            var outPortList = new List<vnsFolderInstVnsParamInst>();
            outPortList.Add(mkParam("port", "port", outsidePort));

            var outIpObj = createFolder(node, contractName, graphName, "outsideip", "outsideip");
            var outIpParamList = new List<vnsFolderInstVnsParamInst>();
            outIpParamList.Add(mkParam("ipaddress", "ipaddress", outsideIp));

            var inIpObj = createFolder(node, contractName, graphName, "insideip", "insideip");
            var inIpParamList = new List<vnsFolderInstVnsParamInst>();
            inIpParamList.Add(mkParam("ipaddress", "ipaddress", insideIp));
            inIpObj.vnsParamInst = inIpParamList.ToArray();

            outIpObj.vnsParamInst = outIpParamList.ToArray();
            natStaticObj.vnsParamInst = listParam.ToArray();
            patProtocolObj.vnsParamInst = protocolList.ToArray();
            patInPortObj.vnsParamInst = inPortList.ToArray();
            patOutPortObj.vnsParamInst = outPortList.ToArray();

            //Static obj child order list
            var localListInner = new List<vnsFolderInst>();
            // These five leaf names must stay in step with the names that
            // ListEPGNATRulesNormalized matches, or rules will read back with empty fields.
            localListInner.Add(inIpObj);
            localListInner.Add(outIpObj);
            localListInner.Add(patProtocolObj);
            localListInner.Add(patInPortObj);
            localListInner.Add(patOutPortObj);
            natStaticObj.vnsFolderInst1 = localListInner.ToArray();

            // Each enclosing level gets exactly one child, wrapped outward from pat to fw.
            var localList = new List<vnsFolderInst>();
            localList.Add(natStaticObj);
            natPatObj.vnsFolderInst1 = localList.ToArray();

            var localListTwo = new List<vnsFolderInst>();
            localListTwo.Add(natPatObj);
            natExtObj.vnsFolderInst1 = localListTwo.ToArray();

            var localListThree = new List<vnsFolderInst>();
            localListThree.Add(natExtObj);
            natInterfaceObj.vnsFolderInst1 = localListThree.ToArray();

            var localListFour = new List<vnsFolderInst>();
            localListFour.Add(natInterfaceObj);
            natObj.vnsFolderInst1 = localListFour.ToArray();

            var localListFive = new List<vnsFolderInst>();
            localListFive.Add(natObj);
            fwObj.vnsFolderInst1 = localListFive.ToArray();

            var tempvnsFolderListObj = new List<vnsFolderInst>();
            tempvnsFolderListObj.Add(fwObj);
            fvObj.vnsFolderInst = tempvnsFolderListObj.ToArray();

            return fvObj;
        }

        /// <summary>
        /// Adds a load-balancer virtual server to an EPG in four stages. First it picks the mode.
        /// Next it rejects duplicates. Then it finds the contract and the service graph that has an
        /// "ADC" node. Last it builds a normalized vnsSvcPol or a classic vnsLBVSvrReq and posts
        /// the tenant tree. Failures reach the client as HttpResponseException.
        /// </summary>
        [System.Web.Http.HttpPost]
        public void AddEPGLBVirtualServer(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration LBVirtSvr)
        {
            Calranex.ACI.Utils.Logger.Logger.Writeline("ACITenantApiController - AddEPGLBVirtualServer");
            string normalizedBd = GetBdFromEpg(LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName);
            string normalizedCtx = GetCtxFromEpg(LBVirtSvr.TenantName, normalizedBd);
            string resourcePoolVersion = String.Empty;
            bool isDefaultBD = false;
            // This is the same default bridge-domain rule as in RemoveEPGNATRule. isDefaultBD also
            // changes the contract name expected below.
            if (normalizedBd == "vpcDefault" || normalizedBd == "default")
            {
                resourcePoolVersion = "normalized";
                isDefaultBD = true;
            }
            else
            {
                resourcePoolVersion = GetResourcePoolVersionFromTnVrf(LBVirtSvr.TenantName, normalizedCtx);
            }
            Calranex.ACI.Utils.Logger.Logger.Writeline("Resource Pool Version is: {0}", resourcePoolVersion);

            imdata tenantRsBdInfo = Calranex.ACI.Apic.RestClient.ApicClient.GetTenantRsBdFromApic(LBVirtSvr.TenantName);
            imdata allNormalizedVrf = Calranex.ACI.Apic.RestClient.ApicClient.GetApicTenantRsCtx(LBVirtSvr.TenantName);
            // The duplicate check only runs when both tenant queries return items. Their contents
            // are not read here.
            if (tenantRsBdInfo != null && tenantRsBdInfo.Items != null && allNormalizedVrf != null && allNormalizedVrf.Items != null)
            {
                string fDn = "uni/tn-" + LBVirtSvr.TenantName + '/' + "ap-" + LBVirtSvr.ApName + '/' + "epg-" + LBVirtSvr.EpgName;
                if (resourcePoolVersion.Equals("normalized"))
                {
                    List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration> lbVipList = new List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration>();
                    lbVipList = ListEPGLBVirtualServersNormalized(subscriptionId, LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName);
                    foreach (Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration obj in (List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration>)lbVipList)
                    {
                        // A normalized duplicate is either the same port and protocol, or the same
                        // name, compared case-insensitively. For example, an existing "80"/"http"
                        // blocks a new "80"/"HTTP".
                        if ((string.Compare(obj.Port, LBVirtSvr.Port, true) == 0 && string.Compare(obj.Protocol, LBVirtSvr.Protocol, true) == 0) || string.Compare(obj.Name, LBVirtSvr.Name, true) == 0)
                        {
                            string errorMessage = string.Format("The virtual server with same name or port is already present on the VRF. Specify the different value and try again.");
                            var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage);
                            throw new HttpResponseException(message);
                        }
                    }
                }
                else
                {
                    imdata lbvserObj = Calranex.ACI.Apic.RestClient.ApicClient.GetLBVirtualServers(fDn);
                    if (lbvserObj != null && lbvserObj.Items != null)
                    {
                        foreach (imdataVnsLBVSvrReq obj in lbvserObj.Items)
                        {
                            // Classic compares the lowercase protocol plus port with the existing
                            // svc type plus its numeric port. For example, "HTTP" and "80" give
                            // "http80", which is compared against "http" plus GetNumericPortValue
                            // of vipPort.
                            if (string.Compare(LBVirtSvr.Name, obj.name, true) == 0 || string.Compare((LBVirtSvr.Protocol.ToLower() + LBVirtSvr.Port), (obj.vipSvcType.ToLower() + Utils.GetNumericPortValue(obj.vipPort)), true) == 0)
                            {
                                string errorMessage = string.Format("The virtual server with same name or port is already present on the VRF. Specify the different value and try again.");
                                var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage);
                                throw new HttpResponseException(message);
                            }
                        }
                    }
                }
            }

            #region New way of doing this using epg-contract
            var fvX = new fvTenant();
            fvX.name = LBVirtSvr.TenantName;
            fvX.dn = "uni/tn-" + fvX.name;

            var fvApObj = new fvTenantFvAp();
            fvApObj.name = LBVirtSvr.ApName;

            var fvAEPgObj = new fvTenantFvApFvAEPg();
            fvAEPgObj.name = LBVirtSvr.EpgName;

            //Source code for ADC modified to be used for normalized mode
            var vnsLBVSvrReqObj = new fvTenantFvApFvAEPgVnsLBVSvrReq();
            // The node is fixed as "ADC", matching the node name the graph search below requires.
            // lbName joins AP, EPG and name: "A", "E" and "vs1" give "A_E_vs1".
            vnsLBVSvrReqObj.node = "ADC";
            vnsLBVSvrReqObj.name = LBVirtSvr.Name;
            vnsLBVSvrReqObj.lbName = LBVirtSvr.ApName + '_' + LBVirtSvr.EpgName + '_' + LBVirtSvr.Name;
            vnsLBVSvrReqObj.prov = "uni/tn-" + LBVirtSvr.TenantName + '/' + "ap-" + LBVirtSvr.ApName + '/' + "epg-" + LBVirtSvr.EpgName;
            vnsLBVSvrReqObj.vipIp = LBVirtSvr.Vip;
            vnsLBVSvrReqObj.vipPort = LBVirtSvr.Port;
            vnsLBVSvrReqObj.vipSvcType = LBVirtSvr.Protocol;
            // The service group port and type are copied from the VIP port and protocol, so the
            // two always match.
            vnsLBVSvrReqObj.svcGrpPort = LBVirtSvr.Port;
            vnsLBVSvrReqObj.svcGrpSvcType = LBVirtSvr.Protocol;

            // Determine service graph details
            imdata EpgIdentity;
            try
            {
                EpgIdentity = Calranex.ACI.Apic.RestClient.ApicClient.GetAllEpgContractsFromApic(LBVirtSvr.TenantName, LBVirtSvr.ApName, LBVirtSvr.EpgName);
                if (EpgIdentity != null && EpgIdentity.Items != null)
                {
                    bool found = false;
                    foreach (imdataVzRtProv epgIdentitities in EpgIdentity.Items)
                    {
                        Calranex.ACI.Utils.Logger.Logger.Writeline("AddEPGLBVirtualServer - DN: {0}  tDN: {1}", epgIdentitities.dn, epgIdentitities.tDn);
                        string apicContractName = Utils.GetContractFromRtProv(epgIdentitities.dn);

                        string normalContractName = String.Empty;
                        string classicContractName = String.Empty;
                        // For a mode of exactly "classic", either "A_E_lb" or "A_E_nat_ilb" is
                        // accepted. Otherwise a default bridge domain expects "T_A_E" and any
                        // other expects "A_E". The comparison is case-insensitive.
                        if (resourcePoolVersion == "classic")
                        {
                            normalContractName = LBVirtSvr.ApName + '_' + LBVirtSvr.EpgName + "_lb";
                            classicContractName = LBVirtSvr.ApName + '_' + LBVirtSvr.EpgName + "_nat_ilb";
                        }
                        else
                        {
                            string tempContractName = string.Empty;
                            if(isDefaultBD)
                            {
                                tempContractName = LBVirtSvr.TenantName + '_' +  LBVirtSvr.ApName + '_' + LBVirtSvr.EpgName;
                            }
                            else
                            {
                                tempContractName = LBVirtSvr.ApName + '_' + LBVirtSvr.EpgName;
                            }
                            normalContractName = tempContractName;
                            classicContractName = tempContractName;
                        }

                        Calranex.ACI.Utils.Logger.Logger.Writeline("AddEPGLBVirtualServer - APIC: {0} MatchTo: {1} : {2}", apicContractName, normalContractName, classicContractName);
                        if (0 == String.Compare(apicContractName, normalContractName, true) || 0 == String.Compare(apicContractName, classicContractName, true))
                        {
                            Calranex.ACI.Utils.Logger.Logger.Writeline("Matched contractName:{0}", apicContractName);
                            // ctrct is set for each contract that matches. If several match, the
                            // last one wins, even though the graph may come from an earlier one.
                            vnsLBVSvrReqObj.ctrct = apicContractName;
                            string tempContDn = "uni/tn-" + LBVirtSvr.TenantName + "/brc-" + apicContractName;
                            imdata contGraphObj = Calranex.ACI.Apic.RestClient.ApicClient.GetEpgContractGraphsDetailsFromApic(tempContDn);

                            foreach (imdataVzGraphCont item in contGraphObj.Items)
                            {
                                imdata tenantGraphObj = Calranex.ACI.Apic.RestClient.ApicClient.GetContractServiceGraphInfoFromApic(item.dn);
                                // Once found is set, no further graphs or nodes are examined. The
                                // break below only leaves the innermost node loop.
                                if (tenantGraphObj != null && tenantGraphObj.Items != null && !found)
                                {
                                    foreach (imdataVzGraphDef temp in tenantGraphObj.Items)
                                    {
                                        imdata tempNode = Calranex.ACI.Apic.RestClient.ApicClient.GetContractServiceGraphNodeInfoFromApic(temp.graphDn);
                                        if (tempNode != null && tempNode.Items != null && !found)
                                        {
                                            foreach (imdataVnsAbsNode temp1 in tempNode.Items)
                                            {
                                                // The node name must equal "ADC" exactly. The graph
                                                // name is derived from the graph definition's DN.
                                                if (temp1.name == "ADC")
                                                {
                                                    vnsLBVSvrReqObj.graph = Utils.GetAbsGraphNamefromGraphDefDn(temp.graphDn);
                                                    found = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // This check only runs when contracts were returned. With no contracts at all,
                    // the code continues with ctrct and graph left unset.
                    if (!found)
                    {
                        // No LB graph found with the ADC node. So return failure.
                        string errorMessage = string.Format("LB needs to be configured to add the virtual server.");
                        var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage);
                        throw new HttpResponseException(message);
                    }
                }
            }
            catch (Exception e)
            {
                Calranex.ACI.Utils.Logger.Logger.Writeline(e);
                string errorMessage = e.Message;
                var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage);
                throw new HttpResponseException(message);
            }

            try
            {
                if (resourcePoolVersion.Equals("normalized"))
                {
                    // The hash methods need Protocol to be exactly "HTTP", case-sensitive, so
                    // "http" is rejected.
                    if(LBVirtSvr.Method == "URL_HASH" || LBVirtSvr.Method == "DOMAIN_HASH")
                    {
                        if(LBVirtSvr.Protocol != "HTTP")
                        {
                            string errorMessage = string.Format("URL_HASH and DOMAIN_HASH are supported only for HTTP protocol");
                            var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage);
                            Calranex.ACI.Utils.Logger.Logger.Writeline("URL_HASH and DOMAIN_HASH are supported only for HTTP protocol");
                            throw new HttpResponseException(message);
                        }
                    }
                    // The composite lbName goes into the name parameter and LBVirtSvr.Name goes
                    // into lbname, which names the service folder.
                    var tempVss = CreateNormalizedLBVserver("ADC", vnsLBVSvrReqObj.ctrct, vnsLBVSvrReqObj.graph, vnsLBVSvrReqObj.lbName, LBVirtSvr.Name, vnsLBVSvrReqObj.prov, vnsLBVSvrReqObj.vipIp, vnsLBVSvrReqObj.vipPort, vnsLBVSvrReqObj.vipSvcType, vnsLBVSvrReqObj.svcGrpPort, vnsLBVSvrReqObj.svcGrpSvcType, LBVirtSvr.Method);

                    // In normalized mode the tree is only assembled here. It is posted by
                    // PolUpdate after this block.
                    fvAEPgObj.vnsSvcPol = new fvTenantFvApFvAEPgVnsSvcPol[] { tempVss };
                    fvApObj.fvAEPg = new fvTenantFvApFvAEPg[] { fvAEPgObj };
                    fvX.fvAp = new fvTenantFvAp[] { fvApObj };
                }
                else
                {
                    // An empty or null method defaults to LEAST_CONNECTIONS and is written back
                    // onto the request object. Any other value is rejected in this mode.
                    if (string.IsNullOrEmpty(LBVirtSvr.Method))
                    {
                        LBVirtSvr.Method = "LEAST_CONNECTIONS";
                    }

                    if (LBVirtSvr.Method != "LEAST_CONNECTIONS")
                    {
                        string errorMessage = string.Format("Only LEAST_CONNECTIONS method can be used in classic mode");
                        var message = Request.CreateErrorResponse(HttpStatusCode.NotFound, errorMessage);
                        Calranex.ACI.Utils.Logger.Logger.Writeline("Only LEAST_CONNECTIONS method can be used in classic mode");
                        throw new HttpResponseException(message);
                    }
                    fvAEPgObj.vnsLBVSvrReq = new fvTenantFvApFvAEPgVnsLBVSvrReq[] { vnsLBVSvrReqObj };
                    fvApObj.fvAEPg = new fvTenantFvApFvAEPg[] { fvAEPgObj };
                    fvX.fvAp = new fvTenantFvAp[] { fvApObj };
                    // In classic mode the request is posted here with true as the second argument,
                    // and the same fvX is posted again by PolUpdate below.
                    Calranex.ACI.Apic.RestClient.ApicClient.LBVirtualServerUpdate<fvTenant>(fvX, true);
                }
            }
            catch (Exception e)
            {
                string.Format("Creating Params Failed");
                throw e;
            }

            try
            {
                // This post runs in both modes, sending whatever tree the previous block attached
                // to fvX.
                Calranex.ACI.Apic.RestClient.ApicClient.PolUpdate<fvTenant>(fvX);
                Calranex.ACI.Utils.Logger.Logger.Writeline("Posted to Tenant");
            }
            catch (Exception e)
            {
                string errorMessage = string.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}", e.ToString());
                throw e;
            }
            #endregion
        }

        /// <summary>
        /// Builds a normalized delete that marks only the service folder named lbname as "deleted"
        /// under the lb root. The parameter order (contract, graph, node, name) differs from
        /// CreateNormalizedLBVserver. To remove a server made by AddEPGLBVirtualServer, lbname must
        /// be the virtual server's own name.
        /// </summary>
        [NonAction]
        public fvTenantFvApFvAEPgVnsSvcPol DeleteNormalizedLBVserver(string contractName, string graphName, string node, string lbname)
        {
            var fvObj = new fvTenantFvApFvAEPgVnsSvcPol();
            fvObj.ctrct = contractName;
            fvObj.graph = graphName;
            fvObj.node = node;

            var lbObj = createFolder(node, contractName, graphName, "lb", "lb");
            var lbServiceObj = createFolder(node, contractName, graphName, "service", lbname);
            // Only the service folder is marked deleted. Its vip and pool children are not listed,
            // and the lb parent carries no status.
            lbServiceObj.status = "deleted";

            var lbServiceListObj = new List<vnsFolderInst>();
            lbServiceListObj.Add(lbServiceObj);

            lbObj.vnsFolderInst1 = lbServiceListObj.ToArray();

            var tempvnsFolderListObj = new List<vnsFolderInst>();
            tempvnsFolderListObj.Add(lbObj);

            fvObj.vnsFolderInst = tempvnsFolderListObj.ToArray();

            return fvObj;
        }
    }
}
