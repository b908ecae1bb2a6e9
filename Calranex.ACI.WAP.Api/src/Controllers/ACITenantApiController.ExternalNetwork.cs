 /*
  * Builds and posts APIC policy for an endpoint group's external-network services, and answers
  * lookups about its bridge domain, context and service resource pool. The connect path reads the
  * plan list and the EPG's current service device configs, compares them with the requested modes,
  * and rejects invalid combinations. It then removes modes no longer requested, along with their
  * NAT rules or load-balancer virtual servers, and posts a tree rooted at "uni" that holds the
  * tenant's EPG and the common tenant's resource pool. The disconnect methods build the same
  * tenant/app/EPG tree, optionally delete device state first, and post it with false as
  * EpgtoExtNetUpdate's second argument. The lookup methods each issue one ApicClient query and
  * pick items out of the returned imdata by exact runtime type; GetBdFromEpg, GetBdTenantFromEpg,
  * GetCtxFromEpg and GetResourcePoolVersionFromTnVrf swallow exceptions, while the rest rethrow.
  */
 using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Collections.Generic;
using System.Management.Automation;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.APIC.RestClient;

namespace Calranex.ACI.WAP.Api.Controllers
{
   
    public partial class ACITenantApiController : ApiController
    {
        /// <summary>
        /// Applies the requested service modes to one EPG by diffing them against what the APIC
        /// already holds. It finds the plan named by PlanId, parses ServicesMode into four
        /// requested flags, and reads the EPG's existing orchsLDevVipCfg items into four current
        /// flags. It then runs the combination checks, removes modes that are current but not
        /// requested, and posts the requested set. Every rejection is an HttpResponseException with
        /// status NotFound and a text reason; on success it returns nothing.
        /// </summary>
        [HttpPost()]
        public void ConnectEPGToExtNet(string subscriptionId,
                                       EPGExtInfo epgExtInfo)
        {
            Logger.Writeline("ACITenantApiController - ConnectEPGToExtNet");
            // Separator for ServicesMode tokens; with RemoveEmptyEntries, "nat__lb" and "nat_lb_"
            // both give the tokens nat and lb.
            string[] split = { "_" };
            // Cleared by any failing combination check; fail_reason keeps the message of the last
            // check that failed, since later checks overwrite it.
            bool pass_precheck = true;
            string fail_reason = "";

            // Requested modes parsed from ServicesMode: rnat, lb_poxy (token lb), lb_ilb (token
            // ilb) and nat.
            bool rnat = false;
            bool lb_poxy = false;
            bool lb_ilb = false;
            bool nat = false;

            // Current modes read from the EPG's existing configs; rnatMode is set only inside an
            // existing lb-type config that carries the ServiceDeviceModes[2] attribute.
            bool lbMode = false;
            bool rnatMode = false;
            bool natMode = false;
            bool ilbMode = false;

            // The method refuses when the plan list has no items or when ServicesMode is null or
            // empty, so an empty mode string cannot be used here to clear all modes.
            imdata imdataProvPlans = ApicClient.GetVmmProvPlans();
            if (imdataProvPlans.Items != null && !string.IsNullOrEmpty(epgExtInfo.ServicesMode))
            {
                foreach (imdataVmmOrchsProvPlan plan in imdataProvPlans.Items)
                {
                    // Plan names match case-insensitively; the first match is handled and the
                    // method returns, so later plans with the same name are never looked at.
                    if ((string.Compare(plan.name, epgExtInfo.PlanId, true) == 0))
                    {
                        // The catch below logs and rethrows everything, including the
                        // HttpResponseExceptions raised by the checks inside this block, so
                        // callers still receive those error responses.
                        try
                        {
                            // Two tenants are built: the EPG's own tenant and the common tenant
                            // that carries the service resource pool; both go into the single
                            // polUni posted at the end.
                            polUniFvTenant polUniFvTenant = new polUniFvTenant();
                            polUniFvTenant polUniFvCommonTenant = new polUniFvTenant();

                            polUniFvTenant.name = epgExtInfo.Tenant;
                            // For Tenant "t1" the dn becomes "uni/tn-t1".
                            polUniFvTenant.dn = "uni/tn-" + polUniFvTenant.name;

                            polUniFvTenantFvAp polUniFvTenantFvAp = new polUniFvTenantFvAp();
                            polUniFvTenantFvAp.name = epgExtInfo.App;

                            polUniFvTenantFvApFvAEPg polUniFvTenantFvApFvAEPg = new polUniFvTenantFvApFvAEPg();
                            polUniFvTenantFvApFvAEPg.name = epgExtInfo.Epg;

                            string[] servicesModes = epgExtInfo.ServicesMode.Split(split, StringSplitOptions.RemoveEmptyEntries);

                            // Tokens are lowercased, so "NAT_Lb" sets nat and lb_poxy. Unknown
                            // tokens are ignored; if all tokens are unknown, every requested flag
                            // stays false, the pre-check is skipped, and every current mode is
                            // removed below.
                            foreach (string str in servicesModes)
                            {
                                switch (str.ToLower())
                                {
                                    case "nat":
                                        nat = true;
                                        break;

                                    case "lb":
                                        lb_poxy = true;
                                        break;

                                    case "ilb":
                                        lb_ilb = true;
                                        break;

                                    case "rnat":
                                        rnat = true;
                                        break;
                                }
                            }

                            Logger.Writeline("ConnectEPGToExtNet New : {0} : {1} : {2} : {3} : {4}", epgExtInfo.ServicesMode, nat, lb_poxy, lb_ilb, rnat);

                            // Only items whose runtime type is exactly imdataOrchsLDevVipCfg are
                            // read; a null result leaves all current flags false, so nothing is
                            // removed later.
                            imdata imdata = ApicClient.GetEpgExtNetInfo(epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                            if (imdata != null && imdata.Items != null)
                            {
                                foreach (var item in imdata.Items)
                                {
                                    var type = item.GetType();
                                    if (type.Equals(typeof(imdataOrchsLDevVipCfg)))
                                    {
                                        var data = item as imdataOrchsLDevVipCfg;
                                        Logger.Writeline("ConnectEPGToExtNet : APIC Mode: {0}", data.nodeType);

                                        // Index 0 of EPGServicesModes is the node type paired with
                                        // the nat flag, 1 with lb and 2 with ilb; the same indices
                                        // are used when the remove and add configs are built
                                        // below.
                                        if (data.nodeType == EPGExtInfo.EPGServicesModes[0])
                                        {
                                            natMode = true;
                                        }
                                        else if (data.nodeType == EPGExtInfo.EPGServicesModes[1])
                                        {
                                            lbMode = true;
                                            if (data.orchsLDevVipAttr != null)
                                            {
                                                // The rnat state exists only as an attribute on the
                                                // lb config, so it is looked for only when the lb
                                                // node type is present.
                                                foreach (var attr in data.orchsLDevVipAttr)
                                                {
                                                    if (attr.nodeAttr == EPGExtInfo.ServiceDeviceModes[2])
                                                    {
                                                        rnatMode = true;
                                                    }
                                                }
                                            }
                                        }
                                        else if (data.nodeType == EPGExtInfo.EPGServicesModes[2])
                                        {
                                            ilbMode = true;
                                        }
                                    }
                                }
                            }

                            Logger.Writeline("ConnectEPGToExtNet Current : {0} : {1} : {2} : {3}", natMode, lbMode, ilbMode, rnatMode);

                            // The pre-check runs only when at least one known mode was requested.
                            // Current NAT+ILB rejects a request that keeps nat without ilb.
                            // Current NAT without ILB rejects adding ilb or rnat. Current LB with
                            // rnat rejects nat. A request for lb together with ilb is always
                            // rejected.
                            if (nat || lb_poxy || rnat || lb_ilb)
                            {
                                Logger.Writeline("ConnectEPGToExtNet : New mode detected. run pre-check");
                                if (natMode && ilbMode)
                                {
                                    // Example: current NAT+ILB with request "nat_lb" gives nat
                                    // true and lb_ilb false, so it is rejected; request "ilb"
                                    // passes here and NAT is then removed in the removal phase.
                                    if (nat && !lb_ilb)
                                    {
                                        // Can remvoe ILB if NAT is being removed.
                                        Logger.Writeline("ConnectEPGToExtNet : Only ILB cannot be removed, need to remove NAT mode too");
                                        fail_reason = "NAT and Internal load balancer needs to be removed together. Please refer to documentation for details.";
                                        pass_precheck = false;
                                    }
                                }
                                else if (natMode)
                                {
                                    if (lb_ilb)
                                    {
                                        Logger.Writeline("ConnectEPGToExtNet : ILB cannot be enabled if NAT is already configured.");
                                        fail_reason = "Disconnect NAT from the network and then add NAT and Internal Load Balancer together. Please refer to documentation for details.";
                                        pass_precheck = false;
                                    }
                                    else if (rnat)
                                    {
                                        Logger.Writeline("ConnectEPGToExtNet : ILB cannot be enabled if LB Proxy is already configured.");
                                        fail_reason = "NAT and Load Balancer Allow Outbound Connections cannot be enabled at the same time . Please refer to documentation for details.";
                                        pass_precheck = false;
                                    }
                                }
                                else if (lbMode)
                                {
                                    // Reached only when NAT is not current, so with both NAT and
                                    // LB current this rule is not applied.
                                    if (rnatMode)
                                    {
                                        if ((nat))
                                        {
                                            Logger.Writeline("ConnectEPGToExtNet : NAT cannot be enabled if LB Proxy is present.");
                                            fail_reason = "NAT and Load Balancer Allow Outbound Connections cannot be enabled at the same time . Please refer to documentation for details.";
                                            pass_precheck = false;
                                        }
                                    }
                                }

                                // Checked whatever the current state, after the chain above, so
                                // its message replaces any earlier fail_reason.
                                if (lb_poxy)
                                {
                                    if (lb_ilb)
                                    {
                                        Logger.Writeline("ConnectEPGToExtNet: LB & ILB cannot be enabled at the same timee .");
                                        fail_reason = "Load Balancer and Internal Load Balancer cannot be enabled at the same time . Please refer to documentation for details.";
                                        pass_precheck = false;
                                    }
                                }

                            }

                            // Rejection happens before this method has written anything to the
                            // APIC; up to here it has only read plans and the EPG's configs.
                            if (!pass_precheck)
                            {
                                HttpResponseMessage response = Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                   fail_reason);
                                throw new HttpResponseException(response);
                            }

                            // Removal phase: removeSvcLDevs collects bare configs naming each
                            // current mode that was not requested. rmoenatLb marks that NAT rules
                            // must be deleted, and rmoLb that LB virtual servers must be deleted,
                            // before the configs themselves are removed.
                            List<polUniFvTenantFvApFvAEPgOrchsLDevVipCfg> removeSvcLDevs = new List<polUniFvTenantFvApFvAEPgOrchsLDevVipCfg>();
                            bool removeOld = false;
                            bool rmoenatLb, rmoLb;
                            rmoenatLb = rmoLb = false;

                            if (natMode && !nat)
                            {
                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfg natOrchsLDevVipCfg = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfg();
                                // The removal entry carries only the node type, with no
                                // attributes.
                                natOrchsLDevVipCfg.nodeType = EPGExtInfo.EPGServicesModes[0];
                                removeSvcLDevs.Add(natOrchsLDevVipCfg);
                                Logger.Writeline("ConnectEPGToExtNet : Remove NAT Mode !!! $$DEVUSER ");
                                removeOld = true;
                                rmoenatLb = true;
                            }

                            if (ilbMode && !lb_ilb)
                            {
                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfg ilbOrchsLDevVipCfg = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfg();
                                ilbOrchsLDevVipCfg.nodeType = EPGExtInfo.EPGServicesModes[2];
                                removeSvcLDevs.Add(ilbOrchsLDevVipCfg);
                                Logger.Writeline("ConnectEPGToExtNet : Remove ILB Mode !!! $$DEVUSER ");
                                removeOld = true;
                                rmoLb = true;
                            }

                            // When lb itself is dropped, its removal config also carries the rnat
                            // attribute if that is current, so both go at once. When lb stays and
                            // only rnat is dropped, RemoveEPGLBRNATRules is called and the method
                            // returns at once; any NAT or ILB removals queued above and the
                            // posting of the requested set are not done in that call.
                            if ((lbMode && !lb_poxy) || (rnatMode && !rnat))
                            {
                                if (lbMode && !lb_poxy)
                                {
                                    polUniFvTenantFvApFvAEPgOrchsLDevVipCfg lbOrchsLDevVipCfg = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfg();
                                    lbOrchsLDevVipCfg.nodeType = EPGExtInfo.EPGServicesModes[1];
                                    Logger.Writeline("ConnectEPGToExtNet : Remove LB Mode !!! $$DEVUSER ");
                                    if (rnatMode)
                                    {
                                        polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr d = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr()
                                        {
                                            nodeAttr = EPGExtInfo.ServiceDeviceModes[2]
                                        };
                                        lbOrchsLDevVipCfg.orchsLDevVipAttr = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr[] { d };
                                        Logger.Writeline("ConnectEPGToExtNet : Remove LB RNAT Mode !!! $$DEVUSER ");
                                    }
                                    removeSvcLDevs.Add(lbOrchsLDevVipCfg);
                                    rmoLb = true;
                                    removeOld = true;
                                }
                                else if (rnatMode && !rnat)
                                {
                                    RemoveEPGLBRNATRules(subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                                    return;
                                }
                            }

                            // NAT rules are deleted one at a time through RemoveEPGNATRule; a null
                            // or empty list means there is nothing to delete.
                            if (rmoenatLb)
                            {
                                List<EPG_NAT_Rule> rules = ListEPGNATRules(subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                                if (rules != null && rules.Count > 0)
                                {
                                    foreach (EPG_NAT_Rule rule in rules)
                                    {
                                        RemoveEPGNATRule(subscriptionId, rule);
                                    }
                                }
                            }

                            // Dropping either ILB or LB deletes every virtual server that
                            // ListEPGLBVirtualServers returns for the EPG, not only those of the
                            // dropped mode.
                            if (rmoLb)
                            {
                                List<LBConfiguration> lbList = ListEPGLBVirtualServers(subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                                if (lbList != null && lbList.Count > 0)
                                {
                                    foreach (LBConfiguration lb in lbList)
                                    {
                                        RemoveEPGLBVirtualServer(subscriptionId, lb);
                                    }
                                }
                            }

                            // delDeviceConfig is false because virtual servers were already
                            // handled just above; the queued configs are posted as the EPG's
                            // orchsLDevVipCfg through DisconnectEPGFromExtNetExt.
                            if (removeOld)
                            {
                                Logger.Writeline("ConnectEPGToExtNet : cleanup old modes ");
                                DisconnectEPGFromExtNetExt(subscriptionId, epgExtInfo, false, removeSvcLDevs);
                            }

                            // Add phase: the requested set is rebuilt in full, not only the new
                            // modes, so modes kept from before are posted again alongside any
                            // added ones.
                            List<polUniFvTenantFvApFvAEPgOrchsLDevVipCfg> svcLDevs = new List<polUniFvTenantFvApFvAEPgOrchsLDevVipCfg>();
                            // A NAT config always carries two attributes, ServiceDeviceModes[0]
                            // and ServiceDeviceModes[1].
                            if (nat)
                            {
                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfg natOrchsLDevVipCfg = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfg();
                                natOrchsLDevVipCfg.nodeType = EPGExtInfo.EPGServicesModes[0];
                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr natOrchsLDevVipAttrEth1 =
                                    new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr()
                                    {
                                        nodeAttr = EPGExtInfo.ServiceDeviceModes[0]
                                    };

                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr natOrchsLDevVipAttrEth2 =
                                    new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr()
                                    {
                                        nodeAttr = EPGExtInfo.ServiceDeviceModes[1]
                                    };

                                natOrchsLDevVipCfg.orchsLDevVipAttr = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr[] { natOrchsLDevVipAttrEth1, natOrchsLDevVipAttrEth2 };
                                svcLDevs.Add(natOrchsLDevVipCfg);
                            }
                            if (lb_poxy)
                            {

                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfg lbOrchsLDevVipCfg = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfg();
                                lbOrchsLDevVipCfg.nodeType = EPGExtInfo.EPGServicesModes[1];
                                // rnat is sent only as an attribute of the lb config; an rnat
                                // token without lb sets the flag but adds nothing here.
                                if (rnat)
                                {
                                    polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr lbOrchsLDevVipAttrRnat = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr()
                                    {
                                        nodeAttr = EPGExtInfo.ServiceDeviceModes[2]
                                    };
                                    lbOrchsLDevVipCfg.orchsLDevVipAttr = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfgOrchsLDevVipAttr[] { lbOrchsLDevVipAttrRnat };
                                }
                                svcLDevs.Add(lbOrchsLDevVipCfg);
                            }
                            if (lb_ilb)
                            {
                                polUniFvTenantFvApFvAEPgOrchsLDevVipCfg ilbOrchsLDevVipCfg = new polUniFvTenantFvApFvAEPgOrchsLDevVipCfg();
                                ilbOrchsLDevVipCfg.nodeType = EPGExtInfo.EPGServicesModes[2];
                                svcLDevs.Add(ilbOrchsLDevVipCfg);
                            }

                            // If no known token was requested, this is an empty array.
                            polUniFvTenantFvApFvAEPg.orchsLDevVipCfg = svcLDevs.ToArray();

                            polUniFvTenantFvAp.fvAEPg = new polUniFvTenantFvApFvAEPg[] { polUniFvTenantFvApFvAEPg };
                            polUniFvTenant.fvAp = new polUniFvTenantFvAp[] { polUniFvTenantFvAp };

                            Logger.Writeline("ACITenantApiController - ConnectEPGToExtNet: Tenant Private updated..");
                            Logger.Writeline("ACITenantApiController - ConnectEPGToExtNet: Service pool: {0}", plan.svcRsrcPoolName);

                            // This check comes after the removal phase, so when it fails, old
                            // modes may already have been removed from the APIC.
                            if (String.IsNullOrEmpty(plan.svcRsrcPoolName))
                            {
                                string reason = string.Format("Plan is not configured to configure services for this network.");
                                HttpResponseMessage response = Request.CreateErrorResponse(HttpStatusCode.NotFound,
                                    reason);
                                throw new HttpResponseException(response);
                            }
                            // The common tenant's dn is built the same way, giving
                            // "uni/tn-common".
                            polUniFvCommonTenant.name = "common";
                            polUniFvCommonTenant.dn = "uni/tn-" + polUniFvCommonTenant.name;

                            polUniFvTenantOrchsSvcRsrcPool polUniFvTenantOrchsSvcRsrcPool = new polUniFvTenantOrchsSvcRsrcPool();
                            // The pool's dn is the full svcRsrcPoolName, while its name is only
                            // the pool part filled in by Utils.ParseTenantSrvcPool; srcTenant is
                            // not used afterwards.
                            polUniFvTenantOrchsSvcRsrcPool.dn = plan.svcRsrcPoolName;
                            string srcTenant = string.Empty;
                            string svcResourcePoolName = string.Empty;
                            Utils.ParseTenantSrvcPool(plan.svcRsrcPoolName, out srcTenant, out svcResourcePoolName);
                            polUniFvTenantOrchsSvcRsrcPool.name = svcResourcePoolName;

                            polUniFvCommonTenant.orchsSvcRsrcPool = new polUniFvTenantOrchsSvcRsrcPool[] { polUniFvTenantOrchsSvcRsrcPool };

                            Logger.Writeline("ACITenantApiController - ConnectEPGToExtNet: Tenant common updated..");

                            // Both tenants go under the root "uni" in one post. delDeviceConfig is
                            // passed as true here, while the disconnect methods pass false as that
                            // argument.
                            polUni polUni = new polUni();
                            polUni.dn = "uni";
                            polUni.fvTenant = new polUniFvTenant[] { polUniFvTenant, polUniFvCommonTenant };

                            Logger.Writeline("ACITenantApiController - ConnectEPGToExtNet");
                            ApicClient.EpgtoExtNetUpdate(polUni, delDeviceConfig: true);
                        }
                        catch (Exception ex)
                        {
                            // The reason text is logged and the same exception object is rethrown,
                            // so the caller sees the original exception type,
                            // HttpResponseException included.
                            string reason = string.Format(
                                "ACITenantApiController - ConnectEPGToExtNet Exception: {0}",
                                ex.ToString());
                            Logger.Writeline(reason);
                            throw ex;
                        }
                        // Reached only on success. It leaves the plan loop, so the "plan not
                        // found" response below is reached only when no plan name matched.
                        return;
                    }
                }
                string planReason = string.Format("Requested plan was not found.");
                HttpResponseMessage planResponse = Request.CreateErrorResponse(HttpStatusCode.NotFound,
                    planReason);
                throw new HttpResponseException(planResponse);
            }
            else
            {
                string reason = string.Format("Requested service cannot be configured at this time.");
                HttpResponseMessage response = Request.CreateErrorResponse(HttpStatusCode.NotFound,
                    reason);
                throw new HttpResponseException(response);
            }
        }

        /// <summary>
        /// Clears an EPG's device state with no input list. It deletes every listed LB virtual
        /// server, then every NAT rule, then posts the tenant/app/EPG tree with no orchsLDevVipCfg
        /// set and false as the second argument. Unlike DisconnectEPGFromExtNetExt, it always
        /// deletes NAT rules and always handles virtual servers. Exceptions are rethrown to the
        /// caller.
        /// </summary>
        [HttpPost()]
        public void DisconnectEPGFromExtNet(string subscriptionId,
                                                EPGExtInfo epgExtInfo)
        {
            Logger.Writeline("ACITenantApiController - DisconnectEPGFromExtNet");
            polUniFvTenant polUniFvTenant = new polUniFvTenant();

            polUniFvTenant.name = epgExtInfo.Tenant;
            polUniFvTenant.dn = "uni/tn-" + polUniFvTenant.name;

            polUniFvTenantFvAp polUniFvTenantFvAp = new polUniFvTenantFvAp();
            polUniFvTenantFvAp.name = epgExtInfo.App;

            polUniFvTenantFvApFvAEPg polUniFvTenantFvApFvAEPg = new polUniFvTenantFvApFvAEPg();
            polUniFvTenantFvApFvAEPg.name = epgExtInfo.Epg;

            try
            {
                // Virtual servers are deleted before NAT rules; a null or empty list skips that
                // step.
                List<LBConfiguration> lbList = ListEPGLBVirtualServers(subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                if (lbList != null && lbList.Count > 0)
                {
                    foreach (LBConfiguration lb in lbList)
                    {
                        RemoveEPGLBVirtualServer(subscriptionId, lb);
                    }
                }

                List<EPG_NAT_Rule> rules = ListEPGNATRules(subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                if (rules != null && rules.Count > 0)
                {
                    foreach (EPG_NAT_Rule rule in rules)
                    {
                        RemoveEPGNATRule(subscriptionId, rule);
                    }
                }

                // The EPG node carries only its name, nested under its app and tenant, so the post
                // identifies the EPG without naming any service config.
                polUniFvTenantFvAp.fvAEPg = new polUniFvTenantFvApFvAEPg[] { polUniFvTenantFvApFvAEPg };
                polUniFvTenant.fvAp = new polUniFvTenantFvAp[] { polUniFvTenantFvAp };

                polUni polUni = new polUni();
                polUni.dn = "uni";
                polUni.fvTenant = new polUniFvTenant[] { polUniFvTenant };

                ApicClient.EpgtoExtNetUpdate(polUni, false);
                return;
            }
            catch (Exception ex)
            {
                string reason = string.Format(
                    "Tenant Update in APIC for Epg Subnet failed due to exception {0}",
                    ex.ToString());                throw ex;
            }
        }

        /// <summary>
        /// Posts the EPG with a chosen list of service configs and false as EpgtoExtNetUpdate's
        /// second argument. With delDeviceConfig true, the default, it first deletes every listed
        /// LB virtual server; ConnectEPGToExtNet passes false because it has already done so. When
        /// delSvcLDevVipCfgList is null, the EPG is posted with only its name. NAT rules are not
        /// touched here.
        /// </summary>
        [HttpPost()]
        public void DisconnectEPGFromExtNetExt(string subscriptionId,
                                               EPGExtInfo epgExtInfo,
                                               bool delDeviceConfig = true,
                                               List<polUniFvTenantFvApFvAEPgOrchsLDevVipCfg> delSvcLDevVipCfgList = null)
        {
            Logger.Writeline("ACITenantApiController - DisconnectEPGFromExtNet");
            polUniFvTenant polUniFvTenant = new polUniFvTenant();

            polUniFvTenant.name = epgExtInfo.Tenant;
            polUniFvTenant.dn = "uni/tn-" + polUniFvTenant.name;

            polUniFvTenantFvAp polUniFvTenantFvAp = new polUniFvTenantFvAp();
            polUniFvTenantFvAp.name = epgExtInfo.App;

            polUniFvTenantFvApFvAEPg polUniFvTenantFvApFvAEPg = new polUniFvTenantFvApFvAEPg();
            polUniFvTenantFvApFvAEPg.name = epgExtInfo.Epg;

            try
            {
                if (delDeviceConfig)
                {
                    List<LBConfiguration> lbList = ListEPGLBVirtualServers(subscriptionId, epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);
                    if (lbList != null && lbList.Count > 0)
                    {
                        foreach (LBConfiguration lb in lbList)
                        {
                            RemoveEPGLBVirtualServer(subscriptionId, lb);
                        }
                    }
                }

                if (delSvcLDevVipCfgList != null)
                {
                    // The given configs become the EPG's orchsLDevVipCfg in the posted tree;
                    // ConnectEPGToExtNet fills these with node types, plus the rnat attribute when
                    // that is dropped with lb.
                    polUniFvTenantFvApFvAEPg.orchsLDevVipCfg = delSvcLDevVipCfgList.ToArray();
                }
                polUniFvTenantFvAp.fvAEPg = new polUniFvTenantFvApFvAEPg[] { polUniFvTenantFvApFvAEPg };
                polUniFvTenant.fvAp = new polUniFvTenantFvAp[] { polUniFvTenantFvAp };

                polUni polUni = new polUni();
                polUni.dn = "uni";
                polUni.fvTenant = new polUniFvTenant[] { polUniFvTenant };

                ApicClient.EpgtoExtNetUpdate(polUni, false);
                return;
            }
            catch (Exception ex)
            {
                string reason = string.Format(
                    "Tenant Update in APIC for Epg Subnet failed due to exception {0}",
                    ex.ToString());
                // Rethrown after the reason is built, so the caller receives the original
                // exception.
                throw ex;
            }
        }

        /// <summary>
        /// This is an api to determined if the nat connectivity should use the default snat or EPG specific labels.
        /// Typically removing of network definition causes default labels to be used.
        /// We have to use EPG specific lables if there are multiple NAT rules defined per EPG.
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="app"></param>
        /// <param name="epg"></param>
        /// <param name="contractName"></param>
        /// <param name="graphName"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        [HttpGet()]
        public bool IsLastNatRule(string tenant,
                                  string app,
                                  string epg,
                                  string contractName,
                                  string graphName,
                                  string node)
        {
            try
            {
                imdata items = ApicClient.GetPatRuleCount(tenant, app, epg, contractName, graphName, node);

                // True only when the query returns exactly one item; a null result or any other
                // count, zero included, gives false.
                if ((items != null) && (items.Items.Count() == 1))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                string reason = string.Format(
                    "IsLastNatRule failed due to exception {0}",
                    ex.ToString());
                // The exception is passed on to the caller rather than turned into false.
                throw ex;
            }

            return false;
        }

        /// <summary>
        /// This is placeholder API, returns false so far as LB is not fully implemented.
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="app"></param>
        /// <param name="epg"></param>
        /// <param name="contractName"></param>
        /// <param name="graphName"></param>
        /// <param name="node"></param>
        /// <returns></returns>
        [HttpGet()]
        public bool IsLastLBVserver(string tenant,
                                    string app,
                                    string epg,
                                    string contractName,
                                    string graphName,
                                    string node)
        {
            return false;
        }

        /// <summary>
        /// Utility API to get the BD associated with EPG
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="app"></param>
        /// <param name="epg"></param>
        /// <returns></returns>
        [HttpGet()]
        public string GetBdFromEpg(string tenant,
                                   string app,
                                   string epg)
        {
            string bd = null;
            try
            {
                imdata imdata = ApicClient.GetEpgBD(tenant, app, epg);
                // A null result or null item list leaves bd null.
                if (imdata != null && imdata.Items != null)
                {
                    // There is no break, so when more than one fvRsBd item comes back, the last
                    // one parsed sets bd.
                    foreach (var item in imdata.Items)
                    {
                        var type = item.GetType();

                        if (type.Equals(typeof(imdataFvRsBd)))
                        {
                            string tdnTn = string.Empty;
                            string tdnBd = string.Empty;
                            var val = item as imdataFvRsBd;
                            Logger.Writeline("RsBD DN:{0}, tDn:{1}", val.dn, val.tDn);
                            // Utils.ParseRsBdDn fills a tenant part and a BD part from the
                            // relation's target dn; only the BD part is kept here, and
                            // GetBdTenantFromEpg keeps the tenant part.
                            Utils.ParseRsBdDn(val.tDn, out tdnTn, out tdnBd);
                            bd = tdnBd;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get null both on failure and when no
                // fvRsBd item exists.
                Logger.Writeline("GetBdFromEpg - GetBdFromEpg exception {0}", ex.ToString());
            }

            return bd;
        }

        [HttpGet()]
        public string GetBdTenantFromEpg(string tenant,
                                         string app,
                                         string epg)
        {
            // Same query and parsing as GetBdFromEpg, but the tenant part of the BD relation's
            // target dn is returned. The last fvRsBd item wins, and the result is null on no match
            // or on an error, which is logged and swallowed.
            string bdTenant = null;
            try
            {
                imdata imdata = ApicClient.GetEpgBD(tenant, app, epg);
                if (imdata != null && imdata.Items != null)
                {
                    foreach (var item in imdata.Items)
                    {
                        var type = item.GetType();

                        if (type.Equals(typeof(imdataFvRsBd)))
                        {
                            string tdnTn = string.Empty;
                            string tdnBd = string.Empty;
                            var val = item as imdataFvRsBd;
                            Logger.Writeline("RsBD DN:{0}, tDn:{1}", val.dn, val.tDn);
                            Utils.ParseRsBdDn(val.tDn, out tdnTn, out tdnBd);
                            bdTenant = tdnTn;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetBdTenantFromEpg - GetBdTenantFromEpg exception {0}", ex.ToString());
            }

            return bdTenant;
        }

        /// <summary>
        /// Utility API to find the CTX associated with an EPG
        /// </summary>
        /// <param name="tenant"></param>
        /// <param name="app"></param>
        /// <param name="epg"></param>
        /// <returns></returns>
        [HttpGet()]
        public string GetCtxDn(string tenant,
                               string app,
                               string epg)
        {
            string bdTenant = String.Empty;
            string etDn = String.Empty;

            try
            {
                imdata imdata = ApicClient.GetEpgBD(tenant, app, epg);
                if (imdata != null && imdata.Items != null)
                {
                    foreach (var item in imdata.Items)
                    {
                        var type = item.GetType();

                        if (type.Equals(typeof(imdataFvRsBd)))
                        {
                            var val = item as imdataFvRsBd;
                            Logger.Writeline("RsBD DN:{0}, tDn:{1}", val.dn, val.tDn);
                            etDn = val.tDn;
                            // Unlike GetBdFromEpg, the first fvRsBd item is taken and the loop
                            // stops.
                            break;
                        }
                    }
                }
                // If no fvRsBd item was found, the empty etDn is passed on, and the result is
                // whatever GetCtxDnFromBdDn returns for it.
                bdTenant = GetCtxDnFromBdDn(etDn);
                return bdTenant;
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetCtxDnFromEpg - Exception {0}", ex.ToString());
                // Errors here and in GetCtxDnFromBdDn are logged and rethrown, unlike the BD
                // lookups, which return null.
                throw ex;
            }
        }

        // Utility API to get ctx from epg name
        [HttpGet()]
        public string GetCtxFromEpg(string tenant,
                               string bd)
        {
            // Takes tenant and bd rather than an EPG and queries with GetEpgCtx. It returns
            // tnFvCtxName of the last fvRsCtx item, or null when none is found or on an error,
            // which is logged and swallowed.
            string ctx = null;

            try
            {
                imdata imdata = ApicClient.GetEpgCtx(tenant, bd);
                if (imdata != null && imdata.Items != null)
                {
                    foreach (var item in imdata.Items)
                    {
                        var type = item.GetType();

                        if (type.Equals(typeof(imdataFvRsCtx)))
                        {
                            var val = item as imdataFvRsCtx;
                            ctx = val.tnFvCtxName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetCtxFromEpg - GetCtxFromEpg exception {0}", ex.ToString());
            }

            return ctx;
        }
        
        // Utility API to get Ctx dn from Bd DN
        [HttpGet()]
        public string GetCtxDnFromBdDn(string bdDn)
        {
            // Returns the tDn of the first fvRsCtx item found for bdDn, or null when there is
            // none; errors are logged and rethrown.
            string ctx = null;

            try
            {
                imdata imdata = ApicClient.GetCtxDn(bdDn);
                if (imdata != null && imdata.Items != null)
                {
                    foreach (var item in imdata.Items)
                    {
                        var type = item.GetType();

                        if (type.Equals(typeof(imdataFvRsCtx)))
                        {
                            var val = item as imdataFvRsCtx;
                            ctx = val.tDn;
                            Logger.Writeline("Found ctxDn:{0} for bdDn:{1}", ctx, bdDn);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetCtxDnFromBdDn - Exception {0}", ex.ToString());
                throw ex;
            }

            return ctx;
        }

        // Get resource pool name from apic
        [HttpGet()]
        public string GetResourcePoolName(string tenant, string vrf)
        {
            string svcAllocPath = null;
            string resourcePoolName = null;

            try
            {
                // Queries service allocations for tenant and vrf; there is no break, so the dn of
                // the last imdataOrchsSvcAlloc item is used.
                imdata imdata = ApicClient.GetSvcAllocs(tenant, vrf);
                if (imdata != null && imdata.Items != null)
                {
                    foreach (var item in imdata.Items)
                    {
                        var type = item.GetType();
                        if (type.Equals(typeof(imdataOrchsSvcAlloc)))
                        {
                            var val = item as imdataOrchsSvcAlloc;
                            svcAllocPath = val.dn;
                        }
                    }

                    // The pool name is the text between "/svcs-" and the next "/alloc-": a dn of
                    // the form X/svcs-P/alloc-Q yields P. The parse needs an alloc item whose dn
                    // contains "/svcs-"; otherwise the resulting exception is logged and rethrown.
                    string[] split = svcAllocPath.Split(new string[] { "/svcs-" }, StringSplitOptions.None);
                    string[] split2 = split[1].Split(new string[] { "/alloc-" }, StringSplitOptions.None);
                    resourcePoolName = split2[0];
                    Logger.Writeline("Resource Pool: {0}", resourcePoolName);

                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetResourcePoolName - GetResourcePoolName exception {0}", ex.ToString());
                throw ex;
            }

            // Null when the query returns no item list.
            return resourcePoolName;
        }

        // Get resource pool version from apic
        [HttpGet()]
        public string GetResourcePoolVersionFromTnVrf(string tenant, string vrf)
        {
            string resourcePoolName = null;
            // Default returned when no pool item is found, or when any step fails, since errors
            // here are logged and swallowed.
            string poolVersion = "classic";

            try
            {
                resourcePoolName = GetResourcePoolName(tenant, vrf);
                if (resourcePoolName != string.Empty)
                {
                    Logger.Writeline("Found ResourcePool with Name: {0}", resourcePoolName);
                }

                if (resourcePoolName != string.Empty)
                {
                    // Looks up the pool by the name parsed from the allocation dn; the version of
                    // the last imdataOrchsSvcRsrcPool item wins.
                    imdata imdata = ApicClient.GetResourcePool(resourcePoolName);
                    if (imdata != null && imdata.Items != null)
                    {
                        foreach (var item in imdata.Items)
                        {
                            var type = item.GetType();
                            if (type.Equals(typeof(imdataOrchsSvcRsrcPool)))
                            {
                                var val = item as imdataOrchsSvcRsrcPool;
                                poolVersion = val.version;
                                Logger.Writeline("Found Resource Pool Version: {0}", poolVersion);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetResourcePoolVersionFromTnVrf - GetResourcePoolVersionFromTnVrf exception {0}", ex.ToString());
            }

            Logger.Writeline("Returning Resource Pool Version: {0}", poolVersion);
            return poolVersion;
        }
    }
}
