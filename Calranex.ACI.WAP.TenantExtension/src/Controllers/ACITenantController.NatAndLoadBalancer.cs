/*
 * Tenant-facing MVC actions that pass EPG information, EPG NAT rule and load-balancer
 * virtual-server requests to the ACI client. Each action rejects a null payload with
 * ArgumentNullException, logs the tenant, app and EPG names, and awaits the tenant's subscription
 * from the tenant management client before calling ACI. The add and remove actions copy the
 * subscription's PlanId onto the payload first, so both the ACI call and the JSON reply carry it.
 * An HttpRequestException from the ACI call is rethrown as the exception built by
 * GetExceptionForPortal; exceptions from the subscription lookup are not wrapped.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts.DataContracts;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// Get EPG Information of a tenant
        /// </summary>
        /// <param name="subscriptionId">The tenant subscription</param>        
        /// <param name="epgExtInfo">EPG Info</param>        
        /// <returns>EPG Details of a tenant</returns>
        public async Task<JsonResult> GetEPGExtNetInfo(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            var resultepgExtInfo = new EPGExtInfo(); 

            // The check has to come before the log line below, which dereferences epgExtInfo;
            // unlike the other actions here, nothing is logged on null.
            if (epgExtInfo == null)
                throw new ArgumentNullException("epgExtInfo");

            Logger.Writeline("<==== GetEPGExtNetInfo ====> " + subscriptionId + ":" + epgExtInfo.Tenant + ":" +
                              epgExtInfo.App + ":" + epgExtInfo.Epg);
                       
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // Only the ACI call sits inside the try, so an exception from the subscription lookup
            // above propagates unchanged.
            try
            {
                resultepgExtInfo = await ClientFactory.ACIClient.GetEpgExtInfo(subscriptionId, epgExtInfo);
                
            }
            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }
            // Returns the object produced by the ACI client, not the request that was posted.
            return Json(resultepgExtInfo);

        }

        /// <summary>
        /// Adds a new EPG NAT rule for the tenant
        /// </summary>
        /// <param name="subscriptionId">The tenant Subscription</param>
        /// <param name="natRule">The EPG NAT rule to be added</param>
        public async Task<JsonResult> AddEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
        {
            // Logging before throwing records the null payload in the log, since the later log
            // line cannot run without natRule.
            if (natRule == null)
            {
                Logger.Writeline("The natRule is null");
                throw new ArgumentNullException("natRule");
            }


            Logger.Writeline("<==== AddEPGNATRule ====> " + subscriptionId + ":" + natRule.Tenant + ":" + natRule.App + ":" + natRule.Epg);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // Overwrites any PlanId the caller sent, so the plan always comes from the
            // subscription record: if the request carries PlanId "X" and the subscription's plan
            // is "P1", ACI receives "P1" and the reply echoes "P1".
            natRule.PlanId = subscription.PlanId;


            try
            {
                await ClientFactory.ACIClient.AddEPGNATRuleAsync(subscriptionId, natRule);
            }

            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            // Echoes the request object, now holding the subscription's PlanId, rather than
            // anything returned by ACI.
            return Json(natRule);
        }


        /// <summary>
        /// Removes a EPG NAT Rule for the tenant
        /// </summary>
        /// <param name="subscriptionId">The tenant Subscription</param>
        /// <param name="natRule">The EPG NAT rule to be removed</param>
        public async Task<JsonResult> RemoveEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
        {
            if (natRule == null)
            {
                Logger.Writeline("The natRule is null");
                throw new ArgumentNullException("natRule");
            }

            Logger.Writeline("<==== RemoveEPGNATRule ====> " + subscriptionId + ":" + natRule.Tenant + ":" + natRule.App + ":" + natRule.Epg);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // The same plan stamping as in AddEPGNATRule, done before the removal request so ACI
            // sees the subscription's plan.
            natRule.PlanId = subscription.PlanId;


            try
            {
                await ClientFactory.ACIClient.RemoveEPGNATRuleAsync(subscriptionId, natRule);
            }

            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            // The reply is the posted rule with PlanId filled in; it does not confirm what ACI
            // removed.
            return Json(natRule);
        }


        /// <summary>
        /// Lists the EPG NAT rules
        /// </summary>
        /// <param name="subscriptionId">The tenant Subscription</param>
        /// <param name="natRule">The EPG whose rules needs to listed</param>
        public async Task<JsonResult> ListEPGNATRules(string subscriptionId, EPG_NAT_Rule natRule)
        {
            // On success the ACI result replaces this list; if the call fails, the method throws,
            // so this empty list is not returned on failure.
            List<EPG_NAT_Rule> retNatRule = new List<EPG_NAT_Rule>();

            if (natRule == null)
            {
                Logger.Writeline("The natRule is null");
                throw new ArgumentNullException("natRule");
            }

            Logger.Writeline("<==== ListEPGNATRules ====> " + subscriptionId + ":" + natRule.Tenant + ":" + natRule.App + ":" + natRule.Epg);

            // Unlike add and remove, listing leaves natRule.PlanId as the caller sent it.
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            try
            {
                retNatRule = await ClientFactory.ACIClient.ListEPGNATRulesAsync(subscriptionId, natRule);
            }

            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            // List results go through JsonDataSet, whereas the single-object actions use Json.
            return JsonDataSet(retNatRule);
        }

        /// <summary>
        /// Adds a new EPG LB Virtual Server for the tenant
        /// </summary>
        /// <param name="subscriptionId">The tenant Subscription</param>
        /// <param name="LBVirtSvr">The EPG LB Virtual Server to be added</param>
        public async Task<JsonResult> AddEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            if (LBVirtSvr == null)
            {
                Logger.Writeline("The Virtual Server is null");
                throw new ArgumentNullException("LBVirtSvr");
            }

            // LBConfiguration names its fields TenantName, ApName and EpgName, unlike Tenant, App
            // and Epg on the NAT rule.
            Logger.Writeline("<==== AddEPGLBVirtualServer ====> " + subscriptionId + ":" + LBVirtSvr.TenantName + ":" + LBVirtSvr.ApName + ":" + LBVirtSvr.EpgName);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // Stamped before the ACI call, overriding any PlanId in the request, as with the NAT
            // rule actions.
            LBVirtSvr.PlanId = subscription.PlanId;


            try
            {
                await ClientFactory.ACIClient.AddEPGLBVirtualServerAsync(subscriptionId, LBVirtSvr);
            }

            catch (HttpRequestException ex)
            {
                throw GetExceptionForPortal(ex);
            }

            // Echoes the posted configuration with the subscription's PlanId set.
            return Json(LBVirtSvr);
        }


        /// <summary>
        /// Removes a EPG LB Virtual Server for the tenant
        /// </summary>
        /// <param name="subscriptionId">The tenant Subscription</param>
        /// <param name="LBVirtSvr">The EPG LB Virtual Server to be removed</param>
        public async Task<JsonResult> RemoveEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            if (LBVirtSvr == null)
            {
                Logger.Writeline("The Virtual Server is null");
                throw new ArgumentNullException("LBVirtSvr");
            }

            Logger.Writeline("<==== RemoveEPGLBVirtualServer ====> " + subscriptionId + ":" + LBVirtSvr.TenantName + ":" + LBVirtSvr.ApName + ":" + LBVirtSvr.EpgName);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // The removal request also carries the subscription's plan, set here before the ACI
            // client is called.
            LBVirtSvr.PlanId = subscription.PlanId;


            try
            {
                await ClientFactory.ACIClient.RemoveEPGLBVirtualServerAsync(subscriptionId, LBVirtSvr);
            }

            catch (HttpRequestException ex)
            {
                // The HTTP failure is rethrown as the exception built by GetExceptionForPortal, so
                // callers receive that exception instead of the raw HttpRequestException.
                throw GetExceptionForPortal(ex);
            }

            return Json(LBVirtSvr);
        }
    }
}
