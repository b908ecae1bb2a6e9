/*
 * Fills an ACITenantPlan from APIC in three passes over one plan DN and one tenant. First it reads
 * the plan object's limits, VPC flag, service pool and shared-service permission. Next it lists
 * the plan's children as available services and detects a load balancer. Last it splits the
 * tenant's opted plan services into consumed and provided. The method only adds to the plan's
 * service lists, so the caller must create them before the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.Utils.Logger;
using Microsoft.SystemCenter.VirtualMachineManager;
using Calranex.ACI.Apic.RestClient;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public partial class ACITenantApiController : ApiController
    {
        public string defaultBDDN = "uni/tn-common/BD-default";
        public string vpcDefaultBDDN = "uni/tn-common/BD-vpcDefault";

        /// <summary>
        /// Indexed by errorMessageType, so the order of these strings must match that enum's order.
        /// </summary>
        private string[] errorMessages =
            {
                "Internal error occured. Please contact administrator.",
                "This plan doesn't support this operation.",
                "You have reached max limit.",
                "Object with same name already exists",
                "Entered name is not valid for this object.",
            };
        enum PlanType
        {
            PLAN_UNKNOWN,
            PLAN_SHARED,
            PLAN_VPC
        };

        /// <summary>
        /// Each value's position selects a string in errorMessages; for example, MaxLimitError is 2
        /// and picks "You have reached max limit."
        /// </summary>
        enum errorMessageType
        {
            InternalError,
            PlanUnsupportedError,
            MaxLimitError,
            AlreadyExistsError,
            InvalidNameError
        };

        private void PopulatePlanAndTenantServices(
            string subscriptionId,
            string apicTenantName,
            string planDn,
            ACITenantPlan plan)
        {
            // Starts false so that only a plan object that says yes turns it on.
            plan.AllowSharedServiceCreation = false;
            List<ACIGenericObject> planConsumerTenants = new List<ACIGenericObject>();

            var obj = ApicClient.GetApicMoByDn(planDn);
            if (obj.Items != null)
            {
                // The explicit cast in foreach throws InvalidCastException if Items holds any
                // other object type.
                foreach (imdataVmmOrchsProvPlan apicPlan in obj.Items)
                {
                    Logger.Writeline("Value for VPC flag {0}", apicPlan.vpcEnabled);
                    plan.IsVpcEnabled = PoliciesController.IsVpcEnabled(apicPlan);
                    plan.L4L7ServicesPool = apicPlan.svcRsrcPoolName;
                    // Convert.ToInt32 turns a null value into 0.
                    plan.maxEPGAllowed = Convert.ToInt32(apicPlan.maxEPGAllowed);
                    plan.maxBDAllowed = Convert.ToInt32(apicPlan.maxBDAllowed);
                    plan.maxCtxAllowed = Convert.ToInt32(apicPlan.maxCtxAllowed);
                    // The comparison ignores case, so "YES" and "Yes" also match. The break stops
                    // at the first matching plan object, so later objects are not read.
                    if (String.Compare(apicPlan.creShrdSvc, "yes", true) == 0)
                    {
                        plan.AllowSharedServiceCreation = true;
                        break;
                    }
                }
            }

            Logger.Writeline("Finding available services in the plan");
            // Discover Available services in the plan
            // Available services are instances or services inside the plan
            var imdata2 = ApicClient.GetChildren(planDn);
            if (imdata2.Items != null)
            {
                foreach (var moPlanObj in imdata2.Items)
                {
                    // Children that are not plan services fall through to the load-balancer check.
                    imdataVmmOrchsProvPlanSrvc service = moPlanObj as imdataVmmOrchsProvPlanSrvc;
                    if (service != null)
                    {
                        SharedService availableService = new SharedService();
                        availableService.ContractDn = service.ctrctDn;
                        availableService.Name = service.name;
                        availableService.Description = service.descr;
                        plan.AvailableServices.Add(availableService);
                    }
                    else
                    {
                        imdataVmmOrchsProvPlanLB lbService = moPlanObj as imdataVmmOrchsProvPlanLB;
                        // A load-balancer child counts only when it has a management IP.
                        if (lbService != null && !String.IsNullOrEmpty(lbService.devMgmtIp))
                            plan.IsLBEnabled = true;
                    }
                }
            }
            Logger.Writeline("Available services count in the plan: {0}", plan.AvailableServices.Count);

            // Discover current provided or consumed services by the tenant
            string planDnFromContractDn;
            string tenantDnFromContractDn;
            string epgName;

            imdata2 = ApicClient.GetApicTenantPlanSrvces(apicTenantName);
            if (imdata2.Items != null)
            {
                foreach (imdataFvOptedPlanSrvc servce in imdata2.Items)
                {
                    planDnFromContractDn = string.Empty;
                    tenantDnFromContractDn = string.Empty;
                    epgName = String.Empty;
                    // Only epgName is used from this parse, because the tenant is taken again from
                    // srvcDn below.
                    Utils.ParseTenantACIPlanSrvc(servce.dn, out planDnFromContractDn, out tenantDnFromContractDn, out epgName);
                    TenantSharedService myContract =
                        new TenantSharedService(subscriptionId, string.Empty);
                    myContract.ContractDn = servce.srvcDn;
                    myContract.Name = servce.name;
                    myContract.EpgName = epgName;
                    myContract.Description = servce.descr;

                    tenantDnFromContractDn = Utils.GetTenantFromContractDn(servce.srvcDn);
                    // The comparison is exact and case-sensitive. A contract owned by another
                    // tenant is consumed, and one owned by this tenant is provided.
                    if (tenantDnFromContractDn != apicTenantName)
                    {
                        plan.ConsumedServices.Add(myContract);
                    }
                    else
                    {
                        plan.ProvidedServices.Add(myContract);
                    }
                }
            }
        }

    }
}
