/*
 * Web API actions that create, remove, list and check bridge domains (BDs) and their subnets,
 * tenant contexts and EPG subnets on an APIC controller. Most writes build a nested object tree
 * under the tenant, such as tenant → BD → subnet or tenant → application profile → EPG → subnet,
 * and post it with ApicClient.PolUpdate; a "deleted" status on a child marks it for removal. The
 * APIC tenant name comes from the subscription id through PoliciesController.GetApicTenantName,
 * except when ListBDSubnets is asked for the "common" tenant. AddBD creates the BD and then calls
 * AddBDSubnet for each requested subnet. UpdateBDSubnet uses ListBDSubnets and ListEpgSubnets to
 * check for overlaps before passing the change to PoliciesController.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Net.Mail;
using System.Net.Sockets;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Management.Automation;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public partial class ACITenantApiController : ApiController
    {
        /// <summary>
        /// Creates a BD in the subscription's tenant, tied to the context named by bd.__PATH, and
        /// then adds its subnets. Checks run in order: a reserved or empty name gives
        /// errorMessages[4], an existing BD gives [3], a context or plan that is not found gives
        /// [0], a plan without vPC gives [1], and a BD quota that is already used up gives [2].
        /// </summary>
        [HttpPost]
        public void AddBD(string subscriptionId, BD bd)
        {
            // Stays empty when every check passes. Every path, success included, reaches the
            // ReportError label with this value.
            string errMsg = "";
            RestrictDefaultObjectOperation(bd.__PATH);
            try
            {
                Logger.Writeline(String.Format("---AddBD---- sub id:: {0}", subscriptionId));
                Logger.Writeline(String.Format("--- BD.Name--- ::{0}", bd.Name));
                Logger.Writeline(String.Format("----Ctx path--- ::{0}", bd.__PATH));
                // Names are compared without regard to case, so "Default" and "VPCDEFAULT" are
                // refused as well.
                if (string.IsNullOrEmpty(bd.Name) || string.Equals(bd.Name, "default",
                    StringComparison.OrdinalIgnoreCase) || string.Equals(bd.Name, "vpcdefault",
                    StringComparison.OrdinalIgnoreCase))
                {
                    errMsg = this.errorMessages[4];
                    goto ReportError;
                }

                string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
                fvTenant ten = new fvTenant();
                fvTenantFvBD fvBD = new fvTenantFvBD();

                ten.name = tenantName;
                fvBD.name = bd.Name;

                // Looks up the BD by the dn it would get, for example "uni/tn-T1/BD-web". The BD
                // counts as new only when the lookup returns null, has null Items or has no items.
                imdata bdInstance = ApicClient.GetTenantBDbyDnFromApic("uni/tn-" + tenantName +"/BD-" + bd.Name);
                if (bdInstance == null || (bdInstance != null && bdInstance.Items == null
                   || bdInstance != null && bdInstance.Items.Count() == 0))
                {
                    imdata tenantCtx = ApicClient.GetTenantCtxbyDnFromApic(bd.__PATH);
                    // bd.__PATH must resolve to exactly one context. Zero matches or several
                    // matches both give errorMessages[0].
                    if ((tenantCtx != null) && tenantCtx.Items.Count() == 1)
                    {
                        imdata plan = ApicClient.GetApicPlanByID(bd.PlanId);
                        if ((plan != null) && plan.Items != null && plan.Items.Count() == 1)
                        {
                            imdataVmmOrchsProvPlan planObj = plan.Items[0] as imdataVmmOrchsProvPlan;
                            // vpcEnabled is accepted as "yes" or "true" in any letter case.
                            if ((string.Compare(planObj.vpcEnabled, "yes", true) == 0 || string.Compare(planObj.vpcEnabled, "true", true) == 0))
                            {
                                imdata subnets = ApicClient.GetApicTenantSubnets(tenantName);
                                // The tenant's BD count must be below the plan's maxBDAllowed. For
                                // example, with maxBDAllowed "5", 4 existing BDs pass and 5 are
                                // refused. A null result or null Items from the lookup skips the
                                // limit.
                                if (subnets == null || (subnets != null && subnets.Items == null ||
                                    subnets.Items.Count() < Convert.ToInt32(planObj.maxBDAllowed)))
                                {
                                    imdataFvCtx tenctx = tenantCtx.Items[0] as imdataFvCtx;
                                    fvTenantFvBDFvRsCtx bdCtx = new fvTenantFvBDFvRsCtx();
                                    bdCtx.tnFvCtxName = tenctx.name;
                                    fvBD.fvRsCtx = new fvTenantFvBDFvRsCtx[] { bdCtx };
                                    // The BD is sent inside its tenant, with a single relation to
                                    // the context found above.
                                    ten.fvBD = new fvTenantFvBD[] { fvBD };

                                    ApicClient.PolUpdate<fvTenant>(ten);
                                    if (bd.SubnetGatewayList != null && bd.SubnetGatewayList.Count() >= 1)
                                    {
                                        foreach (BDSubnet subnet in bd.SubnetGatewayList)
                                        {
                                            // Each subnet is pointed at the BD just created, so
                                            // AddBDSubnet writes under that BD. AddBDSubnet
                                            // rethrows its exceptions, so a failure here lands in
                                            // the catch below after the BD already exists.
                                            subnet.__PATH = "uni/tn-" + tenantName + "/BD-" + bd.Name;
                                            AddBDSubnet(subscriptionId, subnet);
                                        }
                                    }
                                }
                                else
                                {
                                    errMsg = this.errorMessages[2];
                                }
                            }
                            else
                            {
                                errMsg = this.errorMessages[1];
                            }
                        }
                        else
                        {
                            errMsg = this.errorMessages[0];
                        }
                    }
                    else
                    {
                        errMsg = this.errorMessages[0];
                    }
                }
                else
                {
                    errMsg = this.errorMessages[3];
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from AddBDSubnet, is logged and reported as
                // errorMessages[0].
                LogException("AddBD", e);
                errMsg = this.errorMessages[0];
            }
        ReportError:
            ReportError("AddTenantCtx", errMsg);
        }

        /// <summary>
        /// Deletes the BD at bd.__PATH, but only if APIC returns exactly one object for that dn.
        /// Otherwise nothing is sent and the call still logs completion.
        /// </summary>
        [HttpPost]
        public void RemoveBD(String subscriptionId, BD bd)
        {
            RestrictDefaultObjectOperation(bd.__PATH);
            Logger.Writeline("------ RemoveBD ACITenantAPIController ----" + bd.__PATH + " "
                + bd.Name);
            try
            {
                String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
                imdata ctxF1 = ApicClient.GetTenantBDbyDnFromApic(bd.__PATH);
                if ((ctxF1 != null) && ctxF1.Items.Count() == 1)
                {
                    fvTenant ten = new fvTenant();
                    ten.name = tenantName;
                    fvTenantFvBD fvBD = new fvTenantFvBD();
                    fvBD.dn = bd.__PATH;
                    // Sending the BD by dn with status "deleted" inside the tenant tree tells APIC
                    // to remove it.
                    fvBD.status = "deleted";
                    ten.fvBD = new fvTenantFvBD[] { fvBD };
                    ApicClient.PolUpdate<fvTenant>(ten);
                }
                Logger.Writeline("BD delete completed");
            }
            catch (Exception e)
            {
                LogException("RemoveBD", e);
                ReportError("RemoveBD", this.errorMessages[0]);
            }
        }

        /// <summary>
        /// Adds one subnet with "shared" scope to the BD whose dn is in bdsubnet.__PATH. Exceptions
        /// are logged and rethrown, so the caller (for example AddBD) decides how to report them.
        /// </summary>
        [HttpPost]
        public void AddBDSubnet(String subscriptionId, BDSubnet bdsubnet)
        {
            RestrictDefaultObjectOperation(bdsubnet.__PATH);
            try
            {
                String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
                fvTenant ten = new fvTenant();
                ten.name = tenantName;
                fvTenantFvBD fvBD = new fvTenantFvBD();
                fvBD.dn = bdsubnet.__PATH;
                fvSubnet fSubnet = new fvSubnet();
                fSubnet.ip = bdsubnet.Subnet;
                fSubnet.scope = "shared";
                fvBD.fvSubnet = new fvSubnet[] { fSubnet };
                ten.fvBD = new fvTenantFvBD[] { fvBD };

                ApicClient.PolUpdate<fvTenant>(ten);
            }
            catch (Exception e)
            {
                string message = string.Format("AddBD failed due to exception {0} \n {1}", e.Message,
                                     e.ToString());
                Logger.Writeline(message);
                throw;
            }
        }

        /// <summary>
        /// Removes the subnet whose dn is in bdsubnet.__PATH, but only when APIC returns exactly
        /// one match for that dn.
        /// </summary>
        [HttpPost]
        public void RemoveBDSubnet(String subscriptionId, BDSubnet bdsubnet)
        {
            RestrictDefaultObjectOperation(bdsubnet.__PATH);
            try
            {
                String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
                imdata subnet = ApicClient.GetTenantSubnetbyDnFromApic(bdsubnet.__PATH);
                if ((subnet != null) && subnet.Items.Count() == 1)
                {
                    var temp = subnet.Items[0];
                    fvSubnet fvSubnet = new fvSubnet();
                    // The subnet is posted on its own by dn with status "deleted", not wrapped in
                    // a tenant tree as the add path does.
                    fvSubnet.dn = bdsubnet.__PATH;
                    fvSubnet.status = "deleted";
                    ApicClient.PolUpdate<fvSubnet>(fvSubnet);
                }
            }
            catch (Exception e)
            {
                string message = string.Format("RemoveBD failed due to exception {0} \n {1}", e.Message,
                                     e.ToString());
                Logger.Writeline(message);
                throw;
            }
        }

        /// <summary>
        /// Lists subnets for all of the tenant's BDs plus the plan's default BD. Passing a null BD
        /// turns off the dn filter in ListBDSubnetsV2.
        /// </summary>
        [HttpGet]
        public List<BDSubnet> ListAllBDSubnets(String subscriptionId, String planId)
        {
            Logger.Writeline("<=== ListAllBDSubnets ===>");
            return ListBDSubnetsV2(subscriptionId, planId, null);
        }

        [HttpGet]
        public List<BDSubnet> ListBDSubnets(String subscriptionId, String target)
        {
            Logger.Writeline(String.Format("<=== ListBDSubnets (subId={0}, target={1}) ===>", subscriptionId, target));
            // Only the exact value "common" selects the shared tenant. Any other target, such as
            // "tenant", uses the subscription's own tenant.
            String tenantName = (target == "common") ? "common" : PoliciesController.GetApicTenantName(subscriptionId);
            List<BDSubnet> bdSubnetList = new List<BDSubnet>();
            imdata subnets = ApicClient.GetApicTenantSubnets(tenantName);
            if (subnets.Items != null)
            {
                //Build bdToCtx dictionary
                var bdToCtx = new Dictionary<String, String>();
				var ctxToDn = new Dictionary<String, String> ();
				// Two maps are built from the BD-to-context relations: BD name to context name,
				// and context name to the context's dn. For each BD, or each context, the first
				// relation seen wins.
				imdata rsctxs = ApicClient.GetApicTenantRsCtx(tenantName);
                if (rsctxs.Items != null)
                {
                    foreach (imdataFvRsCtx rsctx in rsctxs.Items)
                    {
                        String bdName = Utils.GetBDFromRsCtx(rsctx.dn);
                        if (!string.IsNullOrEmpty(bdName) && !bdToCtx.ContainsKey(bdName))
                        {
							bdToCtx.Add(bdName, rsctx.tnFvCtxName);
							if (!ctxToDn.ContainsKey(rsctx.tnFvCtxName)) {
								ctxToDn.Add (rsctx.tnFvCtxName, rsctx.tDn);
							}
						}
                    }
                }

                //Build BD list
                foreach (imdataFvBD bd in subnets.Items)
                {
                    // A BD with no context relation keeps an empty Ctx and gets no CtxDn.
                    String ctx = String.Empty;
                    if (bdToCtx.ContainsKey(bd.name))
                    {
                        ctx = bdToCtx[bd.name];
                    }
                    if (bd.fvSubnet == null || !bd.fvSubnet.Any())
                    {
						BDSubnet newBDSubnet = new BDSubnet ();
						newBDSubnet.BDName = bd.name;
						newBDSubnet.BdDn = bd.dn;
						newBDSubnet.Subnet = "0.0.0.0/0";
						newBDSubnet.SubscriptionId = subscriptionId;
                        newBDSubnet.Ctx = ctx;
						if (ctxToDn.ContainsKey (ctx)) {
							newBDSubnet.CtxDn = ctxToDn [ctx];
						}
						Console.WriteLine ("NNJ ctx: " + newBDSubnet.Ctx + " dn " + newBDSubnet.CtxDn);
						bdSubnetList.Add (newBDSubnet);
                    }
                    else
                    {

						foreach (imdataFvSubnet s in bd.fvSubnet)
						{
							BDSubnet newBDSubnet = new BDSubnet();
							newBDSubnet.Ctx = ctx;
							if (ctxToDn.ContainsKey(ctx))
							{
								newBDSubnet.CtxDn = ctxToDn[ctx];
							}

							newBDSubnet.BDName = bd.name;
							newBDSubnet.BdDn = bd.dn;
							// The subnet path joins the BD dn and the subnet's rn with "/", giving
							// the dn that RemoveBDSubnet expects.
							newBDSubnet.__PATH = bd.dn + "/" + s.rn;
							newBDSubnet.Subnet = s.ip;
							newBDSubnet.SubscriptionId = subscriptionId;
							Console.WriteLine("NNJ ctx: " + newBDSubnet.Ctx + " dn " + newBDSubnet.CtxDn);
							bdSubnetList.Add(newBDSubnet);
						}
                    }
                }
            }
            return bdSubnetList;
        }

        /// <summary>
        /// Lists subnets for the tenant's BDs and, when planId is set, the plan's default BD. If
        /// TenantBd has a non-empty __PATH, only the BD with that exact dn is kept. Unlike
        /// ListBDSubnets, a BD with no subnets adds no entry.
        /// </summary>
        [HttpPost]
        public List<BDSubnet> ListBDSubnetsV2(String subscriptionId, String planId, BD TenantBd)
        {
            Logger.Writeline(String.Format("<=== ListBDSubnets ===>"));
            String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            List<BDSubnet> bdSubnetList = new List<BDSubnet>();
            try
            {
                imdata subnets = ApicClient.GetApicTenantSubnets(tenantName);
                List<dynamic> allBDlist = new List<dynamic>();
                if ((subnets != null) && (subnets.Items != null))
                {
                    // Items is copied into a dynamic list so the plan default BD can be added to
                    // it.
                    allBDlist = subnets.Items.ToList();
                }

                if ((planId != null) && (planId != null))
                {
                    imdataFvBD BD = GetPlanDefaultBD(planId);
                    allBDlist.Add(BD);
                }

                foreach (imdataFvBD bd in allBDlist)
                {
                    // A null TenantBd, or one with an empty __PATH, lets every BD through.
                    // Otherwise the dn must match with a case-sensitive compare.
                    if ((TenantBd == null) || (TenantBd != null &&
                        ((String.IsNullOrEmpty(TenantBd.__PATH) || (!String.IsNullOrEmpty(TenantBd.__PATH)
                        && String.Compare(TenantBd.__PATH, bd.dn) == 0)))))
                    {
                        if (bd.fvSubnet != null)
                        {
                            foreach (imdataFvSubnet s in bd.fvSubnet)
                            {
                                BDSubnet newBDSubnet = new BDSubnet();
                                newBDSubnet.BDName = bd.name;
                                newBDSubnet.Subnet = s.ip;
                                newBDSubnet.SubscriptionId = subscriptionId;
                                // The context comes from the BD's first context relation. A BD
                                // with subnets but no relations throws here, and the catch returns
                                // the entries collected so far.
                                newBDSubnet.Ctx = bd.fvRsCtx[0].tnFvCtxName;
                                newBDSubnet.__PATH = bd.dn + "/" + s.rn;
                                newBDSubnet.BdDn = bd.dn;
                                newBDSubnet.CtxDn = bd.fvRsCtx[0].tDn;
                                bdSubnetList.Add(newBDSubnet);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so callers receive a partial or empty
                // list instead of an error.
                string message = string.Format("ListBDSubnets failed due to exception {0} \n {1}", e.Message,
                                     e.ToString());
                Logger.Writeline(message);
            }
            return bdSubnetList;
        }

        /// <summary>
        /// Checks a BD subnet change and then hands it to PoliciesController.UpdateBDSubnet. The
        /// BDs "default" and "vpcDefault" are refused, a delete is refused while any EPG still uses
        /// the BD, and a new or changed IPv4 subnet is refused if it overlaps the common vPC BD,
        /// BDs in the same context, or EPG subnets on those BDs.
        /// </summary>
        [HttpPost]
        public void UpdateBDSubnet(String subscriptionId, BDSubnet subnet)
        {
            Logger.Writeline("<=== UpdateBDSubnet ===>");

            // Default BD is currently offered as read-only
            if (string.Compare(subnet.BDName, "vpcDefault", true) == 0 ||
                string.Compare(subnet.BDName, "default", true) == 0)
            {
                String errMessage = string.Format("Address space name {0} is not allowed to be modified", subnet.BDName);
                Logger.Writeline(errMessage);
                PoliciesController.HandleWebException(errMessage);
            }

            if (string.IsNullOrWhiteSpace(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId), "SubscriptionId is NULL");
            }
            Logger.Writeline("Subscription: {0} ", subscriptionId);

            String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            if (subnet == null)
            {
                Logger.Writeline("Subnet is null");
                PoliciesController.HandleWebException("Subnet cannot be null");
            }

            // Placeholder to keep the subnet ctx same in update subnet.
            if (string.IsNullOrEmpty(subnet.Ctx) && subnet.Status != "deleted")
            {
                // With no context given, the BD name is used as the context name. The same-context
                // overlap check below depends on this value.
                subnet.Ctx = subnet.BDName;
            }

            Logger.Writeline("The value for subnet is {0}", subnet.Subnet);
            if (!string.IsNullOrEmpty(subnet.Ctx))
            {
                Logger.Writeline("The value for subnet Ctx is {0}", subnet.Ctx);
            }

            // Check if delete is invoked on an used Bd
            if (subnet.Status == "deleted")
            {
                // Reads the tenant's EPG-to-BD relations. A relation whose BD name exactly matches
                // subnet.BDName blocks the delete.
                imdata status = ApicClient.GetTenantRsBdFromApic(tenantName);
                if ((status.Items != null))
                {
                    foreach (imdataFvRsBd bd in status.Items)
                    {
                        if (bd.tnFvBDName == subnet.BDName)
                        {
                            string errorMessage = string.Format("BD {0} is in use by the tenant network", subnet.BDName);
                            Logger.Writeline(errorMessage);
                            PoliciesController.HandleWebException(errorMessage);
                        }
                    }
                }
            }

            // Check if the new subnet overlaps with other subnets
            string ipAddress = String.Empty;
            string maskBits = String.Empty;
            System.Net.IPAddress ip = null;
            if (subnet.Subnet != null)
            {
                Utils.SplitSubnetAndMask(subnet.Subnet, out ipAddress, out maskBits);
                ip = System.Net.IPAddress.Parse(ipAddress);
            }

            // The Subnet null check comes first, so ip is never read when it was not parsed.
            // Deletes and IPv6 addresses skip all overlap checks.
            if (subnet.Subnet != null && subnet.Status != "deleted" &&
                ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                ushort mask = ushort.Parse(maskBits);
                uint netMask = BitConverter.ToUInt32(System.Net.IPAddress.Parse(ipAddress).GetAddressBytes().Reverse().ToArray(), 0);
                // Check against the vPC BD subnet
                List<BDSubnet> allCommonBDlist = ListBDSubnets(subscriptionId, "common");
                foreach (BDSubnet bdSubnet in allCommonBDlist)
                {
                    // Only entries of the common tenant's default vPC BD are compared. Other
                    // common BDs are ignored.
                    if (string.Equals(bdSubnet.BDName, PoliciesController.DEFAULT_VPC_BD_NAME))
                    {
                        if (CheckNetworkOverlap(netMask, mask, bdSubnet.Subnet))
                        {
                            string errorMessage = string.Format("Validation Failure: subnet {0} overlaps with BD {1}", subnet.Subnet, bdSubnet.BDName);
                            Logger.Writeline(errorMessage);
                            PoliciesController.HandleWebException(errorMessage);
                        }
                    }
                }

                // Check against other BDs in the same context
                List<BDSubnet> allBDlist = ListBDSubnets(subscriptionId, "tenant");
                // Collects the names of BDs that share the updated subnet's context, so that only
                // EPG subnets on those BDs are checked next. A BD appears once for each of its
                // subnets.
                List<String> sameCtxBd = new List<String>();
                foreach (BDSubnet bdSubnet in allBDlist)
                {
                    if (string.Equals(bdSubnet.Ctx, subnet.Ctx))
                    {
                        sameCtxBd.Add(bdSubnet.BDName);
                        if (CheckNetworkOverlap(netMask, mask, bdSubnet.Subnet))
                        {
                            string errorMessage = string.Format("Validation Failure: subnet {0} overlaps with BD {1}", subnet.Subnet, bdSubnet.BDName);
                            Logger.Writeline(errorMessage);
                            PoliciesController.HandleWebException(errorMessage);
                        }
                    }
                }

                // Check against existing network subnets
                List<EpgSubnet> epgSubnetList = ListEpgSubnets(subscriptionId);
                foreach (EpgSubnet networkSubnet in epgSubnetList)
                {
                    if (sameCtxBd.Contains(networkSubnet.BDName) && CheckNetworkOverlap(netMask, mask, networkSubnet.Subnet))
                    {
                        string errorMessage = string.Format("Validation Failure: subnet {0} overlaps with Network {1}", subnet.Subnet, networkSubnet.EpgName);
                        Logger.Writeline(errorMessage);
                        PoliciesController.HandleWebException(errorMessage);
                    }
                }
            }

            // The actual write is done by PoliciesController. It runs only if none of the checks
            // above stopped the call.
            PoliciesController.UpdateBDSubnet(subscriptionId, subnet);
        }

        /// <summary>
        /// Deletes a tenant context unless a BD still points to it. It collects the names of BDs
        /// whose relation targets this context, matched without regard to case and in state
        /// "formed", and reports them as an error instead of deleting.
        /// </summary>
        [HttpPost]
        public void DeleteTenantCtx(String subscriptionId, Ctx ctx)
        {
            Logger.Writeline("<=== DeleteTenantCtx ===>");

            if (string.IsNullOrWhiteSpace(subscriptionId))
            {
                Logger.Writeline("subscriptionId is null");
                PoliciesController.HandleWebException("subscriptionId is null");
            }

            if (ctx == null)
            {
                Logger.Writeline("Tenant context is null");
                PoliciesController.HandleWebException("Ctx cannot be null");
            }

            String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            Logger.Writeline("Subscription: {0} ctxName {1} PlanId {2} status {3} apicTenantName {4}", subscriptionId,
                ctx.Name, ctx.PlanId, ctx.Status, tenantName);

            // Check if any of the BD is pointing to this tenant context
            String bdList = string.Empty;
            int bdCount = 0;
            imdata rsctxs = ApicClient.GetApicTenantRsCtx(tenantName);
            if ((rsctxs.Items != null))
            {
                foreach (imdataFvRsCtx rsctx in rsctxs.Items)
                {
                    if (string.Equals(rsctx.tnFvCtxName, ctx.Name, StringComparison.OrdinalIgnoreCase) &&
                        String.Equals(rsctx.state, "formed", StringComparison.OrdinalIgnoreCase))
                    {
                        String bdName = Utils.GetBDFromRsCtx(rsctx.dn);
                        if (!string.IsNullOrEmpty(bdName))
                        {
                            // Builds a comma-separated list, for example "web,db" with bdCount 2.
                            // The count chooses between the plural and singular wording of the
                            // message.
                            if (string.IsNullOrEmpty(bdList))
                            {
                                bdList = bdName;
                            }
                            else
                            {
                                bdList = bdList + "," + bdName;
                            }
                            bdCount++;
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(bdList))
            {
                string errorMessage;
                if (bdCount > 1)
                    errorMessage = string.Format("Tenant context '{0}' cannot be deleted since its in use by the tenant network's list of BD: {1}.", ctx.Name, bdList);
                else
                    errorMessage = string.Format("Tenant context '{0}' cannot be deleted since its in use by the tenant network's BD {1}.", ctx.Name, bdList);
                Logger.Writeline(errorMessage);
                PoliciesController.HandleWebException(errorMessage);
            }
            // Reached when no BD uses the context, or after HandleWebException returns.
            PoliciesController.DeleteTenantCtx(subscriptionId, ctx);
        }

        /// <summary>
        /// Returns one entry per EPG that has a subnet in the subscription's tenant. Each entry
        /// carries the EPG name, the EPG's first subnet seen, and the BD name resolved through the
        /// cached tenant data.
        /// </summary>
        [HttpGet]
        public List<EpgSubnet> ListEpgSubnets(String subscriptionId)
        {
            Logger.Writeline("<=== ListEpgSubnets ===>");
            String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            List<EpgSubnet> epgSubnetList = new List<EpgSubnet>();
            imdata subnets = ApicClient.GetApicTenantAllSubnets(tenantName);
            var epgs = new Dictionary<String, EpgSubnet>();
            if (subnets.Items != null)
            {
                foreach (imdataFvSubnet s in subnets.Items)
                {
                    // Subnets whose dn contains "/BD-" belong to BDs, not EPGs, so only EPG
                    // subnets pass.
                    if (s.dn.Contains("/BD-"))
                    {
                        continue;
                    }
                    String dn = Utils.GetEpgDnFromSubnet(s.dn);
                    // The dictionary is keyed by EPG dn, so a later subnet of the same EPG is
                    // ignored.
                    if (!string.IsNullOrEmpty(dn) && !epgs.ContainsKey(dn))
                    {
                        EpgSubnet epgSubnetObj = new EpgSubnet();
                        epgSubnetObj.SubscriptionId = subscriptionId;
                        epgSubnetObj.EpgName = Utils.GetEpgRnFromDn(dn);
                        if (epgSubnetObj.EpgName == String.Empty)
                        {
                            // An EPG whose name cannot be taken from its dn is skipped before it
                            // is added. A later subnet of the same EPG can therefore still be
                            // tried.
                            continue;
                        }

                        epgSubnetObj.Subnet = s.ip;
                        string ApplicationName = string.Empty;
                        string BDName = string.Empty;
                        // Fills BDName from the tenant cache for this EPG name. Only the BD name
                        // is used from this call.
                        var status = PoliciesController.GetorUpdateBdInfoInCachedTenant(tenantName,
                            epgSubnetObj.EpgName, out BDName, out ApplicationName).ToString();
                        epgSubnetObj.BDName = BDName;
                        epgs.Add(dn, epgSubnetObj);
                        Logger.Writeline("EPG {0} has subnet {1} ", dn, s.ip);
                    }
                }
            }
            // The list order follows the dictionary's enumeration, not the order APIC returned.
            return epgs.Values.ToList();
        }

        /// <summary>
        /// Adds, changes or removes one subnet on an EPG, with the status taken from subnet.Status.
        /// The EPG is addressed by name under the application profile "default" only, so EPGs in
        /// other profiles are not reached.
        /// </summary>
        [HttpPost]
        public void UpdateEpgSubnet(String subscriptionId, EpgSubnet subnet)
        {
            Logger.Writeline("<=== UpdateEpgSubnet ===> {0} subnet {1} ", subscriptionId, subnet.Subnet);

            // Default BD is currently offered as read-only
            if (string.Compare(subnet.BDName, "vpcDefault", true) == 0 ||
                string.Compare(subnet.BDName, "default", true) == 0)
            {
                String errMessage = string.Format("Address space name {0} is not allowed to be modified", subnet.BDName);
                Logger.Writeline(errMessage);
                PoliciesController.HandleWebException(errMessage);
            }

            if (string.IsNullOrWhiteSpace(subscriptionId))
            {
                throw new ArgumentNullException(nameof(subscriptionId), "SubscriptionId is NULL");
            }

            if (subnet == null)
            {
                Logger.Writeline("Subnet is null");
                PoliciesController.HandleWebException("Subnet cannot be null");
            }

            String tenantName = PoliciesController.GetApicTenantName(subscriptionId);
            fvTenant ten = new fvTenant();
            ten.name = tenantName;
            fvTenantFvAp fvap = new fvTenantFvAp();
            fvap.name = "default";
            fvTenantFvApFvAEPg fvepg = new fvTenantFvApFvAEPg();
            fvepg.name = subnet.EpgName;
            // The EPG is sent with status "modified", so the post changes its subnet child rather
            // than creating the EPG.
            fvepg.status = "modified";
            fvSubnet fvSub = new fvSubnet();
            fvSub.ip = subnet.Subnet;
            fvSub.scope = "shared";
            // The caller's status is passed straight through. "deleted" removes the subnet, and an
            // empty status leaves APIC's default handling.
            fvSub.status = subnet.Status;
            fvepg.fvSubnet = new fvSubnet[] { fvSub };
            fvap.fvAEPg = new fvTenantFvApFvAEPg[] { fvepg };
            ten.fvAp = new fvTenantFvAp[] { fvap };

            try
            {
                Logger.Writeline("Calling APIC to Update Tenant for Epg Subnet {0}", subnet.Subnet);
                ApicClient.PolUpdate<fvTenant>(ten);
                Logger.Writeline("Update tenant {0} for Epg Subnet done", tenantName);
            }
            catch (Exception e)
            {
                string message = string.Format("Tenant Update in APIC for Epg Subnet failed due to exception {0}",
                                     e.ToString());
                // The exception is rethrown to the Web API caller. The formatted message is not
                // logged.
                throw e;
            }
            return;
        }

        /// <summary>
        /// Returns the resource pool version for the tenant's VRF that serves the EPG. The context
        /// is resolved from the BD that GetBdFromEpg gives before the APIC read below runs.
        /// </summary>
        [HttpGet]
        private String GetResourcePoolVersion(String tenant, String app, String epg)
        {
            String bd = GetBdFromEpg(tenant, app, epg);
            String ctx = GetCtxFromEpg(tenant, bd);
            try
            {
                // Reads the EPG's BD relation from APIC. If several relations come back, the last
                // one sets bd. Errors are only logged.
                imdata bds = ApicClient.GetEpgBD(tenant, app, epg);
                if (bds != null && bds.Items != null)
                {
                    foreach (var item in bds.Items)
                    {
                        var type = item.GetType();
                        if (type.Equals(typeof(imdataFvRsBd)))
                        {
                            var fvrsbd = item as imdataFvRsBd;
                            bd = fvrsbd.tnFvBDName;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("GetBdFromEpg - GetBdFromEpg exception {0}", e.ToString());
            }

            // The result depends on tenant and ctx alone.
            return GetResourcePoolVersionFromTnVrf(tenant, ctx);
        }
    }
}
