/*
 * Exposes controller actions for load-balancer queries, the shared-services check and granting,
 * listing and revoking public IP addresses. Every action logs its inputs, fetches the tenant's
 * subscription through ClientFactory.TenantManagementClient, and then calls
 * ClientFactory.ACIClient. Where the action passes an EPGExtInfo to the client, it first copies
 * the subscription's PlanId into it. Only HttpRequestException from the ACIClient call is
 * converted with GetExceptionForPortal, because each subscription lookup sits outside the try
 * block. List and string results go back through JsonDataSet, while the grant and revoke actions
 * return the object they sent as plain Json.
 */
using mdl = Calranex.ACI.WAP.ApiClient.DataContracts;
using Contract = Calranex.ACI.WAP.Contracts.DataContracts;
using logger = Calranex.ACI.Utils.Logger;
using System.Threading.Tasks;
using System;
using System.Net.Http;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.UI;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.ApiClient;
using System.Collections.Generic;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Microsoft.Azure.Portal.Configuration;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// Returns the load-balancing methods supported for one tenant, application and EPG, as
        /// reported by ACIClient once the request carries the subscription's plan.
        /// </summary>
        public async Task<JsonResult> ListLBMethods(string subscriptionId, string tenant, string app, string epg, EPGExtInfo epgExtInfo)
        {
            // 1. Get subscription
            // 2. Get PlanId and save it in epgExtInfo.PlanId
            // 3. Call ACIClient method

            List<string> supportLBMethods = new List<string>();

            logger.Logger.Writeline("<==== ListEPGLBVirtualServerMethods ====> " + subscriptionId + ":" + tenant + ":" + app + ":" + epg);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

          

            try
            {
                logger.Logger.Writeline("ACITC - subscription " + subscription);
                // The PlanId must be set before ListLBMethodsAsync runs, since this is the only
                // place the action fills it in from the subscription.
                epgExtInfo.PlanId = subscription.PlanId;
                logger.Logger.Writeline("ACITC - ResourcePoolName " + epgExtInfo.PlanId);
                logger.Logger.Writeline("ACITC - Services Mode " + epgExtInfo.ServicesMode);
                supportLBMethods = await ClientFactory.ACIClient.ListLBMethodsAsync(subscriptionId, tenant, app, epg, epgExtInfo);
                logger.Logger.Writeline("ACITC - supportLBMethods " + supportLBMethods);
            }
            catch (HttpRequestException e)
            {
                throw GetExceptionForPortal(e);
            }

            return JsonDataSet(supportLBMethods);
        }
        /// <summary>
        /// Returns the client's answer on shared-services support as a string, after setting the
        /// subscription's PlanId on epgExtInfo.
        /// </summary>
        public async Task<JsonResult> IsSharedServicesSupported(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            logger.Logger.Writeline("<==== IsSharedServicesSupported ====>");

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            // This value is replaced by the client's result whenever the call completes, and a
            // failing call throws instead of returning it.
            string isSharedServicesSupported = "yes";

            try
            {
                epgExtInfo.PlanId = subscription.PlanId;
                logger.Logger.Writeline("ACITC - ResourcePoolName " + epgExtInfo.PlanId);
                isSharedServicesSupported = await ClientFactory.ACIClient.IsSharedServicesSupported(subscriptionId, epgExtInfo);
                logger.Logger.Writeline("ACITC - isSharedServicesSupported " + isSharedServicesSupported);
            }
            catch (HttpRequestException e)
            {
                throw GetExceptionForPortal(e);
            }

            return JsonDataSet(isSharedServicesSupported);
        }

        public async Task<JsonResult> ListLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            // 1. Get subscription

            // 2. Call ACIClient method

            List<LBConfiguration> lbVirtSvrs = new List<LBConfiguration>();

            // This check has to come before the log line below, which reads TenantName, ApName and
            // EpgName from LBVirtSvr.
            if (LBVirtSvr == null)
            {
                logger.Logger.Writeline("The Virtual Server is null");
                throw new System.ArgumentNullException("LBVirtSvr");
            }
      
            logger.Logger.Writeline("<==== ListEPGLBVirtualServer ====> " + subscriptionId + ":" + LBVirtSvr.TenantName + ":" + LBVirtSvr.ApName + ":" + LBVirtSvr.EpgName);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
           
            try
            {
                // The whole LBConfiguration goes to the client as the filter, so the tenant,
                // application and EPG names travel inside it rather than as separate arguments.
                lbVirtSvrs = await ClientFactory.ACIClient.ListEPGLBVirtualServerAsync(subscriptionId, LBVirtSvr);
            }
            catch (HttpRequestException e)
            {
                throw GetExceptionForPortal(e);
            }

            return JsonDataSet(lbVirtSvrs);
        }
        
        /// <summary>
        /// Asks the client to grant a public IP for the EPG under the given VRF and returns the
        /// same epgExtInfo, now carrying the plan id.
        /// </summary>
        public async Task<JsonResult> GrantPublicIPAddress(string subscriptionId, string vrfDn, EPGExtInfo epgExtInfo)
        {
            // 1. Validate parameters
            // 2. Get subscription and save the PlanId in EpgInfo
            // 3. Call client method

            if (epgExtInfo == null)
            {
                // This check runs before logging, because the log line reads Tenant, App and Epg
                // from epgExtInfo.
                throw new System.ArgumentNullException("epgExtInfo");
            }

            logger.Logger.Writeline("<==== GrantPublicIPAddress ====> " + subscriptionId + ":" + epgExtInfo.Tenant + ":" + epgExtInfo.App + ":" + epgExtInfo.Epg);

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            // The assignment sits outside the try block, so any exception from the subscription
            // lookup reaches the caller unconverted.
            epgExtInfo.PlanId = subscription.PlanId;


            try
            {
                // The VRF DN goes through EncodeDn before it reaches the client, and the list and
                // revoke actions encode it the same way.
                await ClientFactory.ACIClient.GrantPublicIPAddressAsync(subscriptionId, EncodeDn(vrfDn), epgExtInfo);
            }
            catch (HttpRequestException e)
            {
                throw GetExceptionForPortal(e);
            }
            
            return Json(epgExtInfo);
        }

        public async Task<JsonResult> ListPublicIPAddresses(string subscriptionId, string vrfDn)
        {
            // 1. Get subscription
            // 2. Call client method

            var ipAddrList = new List<mdl.PublicIPAddress>();
        
            logger.Logger.Writeline("<==== ListPublicIPAddresses ====> " + subscriptionId + ", vrfDn=" + vrfDn);
           
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);

            try
            {
               // A successful call replaces the empty list created above, and the filled list is
               // then returned through JsonDataSet.
               ipAddrList =  await ClientFactory.ACIClient.ListPublicIPAddressesAsync(subscriptionId, EncodeDn(vrfDn));
            }
            catch (HttpRequestException e)
            {
                throw GetExceptionForPortal(e);
            }

            return JsonDataSet(ipAddrList);
        }

        /// <summary>
        /// Revokes one public IP under the given VRF and echoes the address object, with its EPG
        /// context attached, back to the portal.
        /// </summary>
        public async Task<JsonResult> RevokePublicIPAddress(string subscriptionId, string vrfDn, EPGExtInfo epgExtInfo, PublicIPAddress ipAddress)
        {
            // 1. Validate parameters
            // 2. Get subscription
            // 3. Call client method

            if (ipAddress == null)
            {
                throw new System.ArgumentNullException("ipAddress");
            }

            logger.Logger.Writeline("<==== RevokePublicIPAddress ====> " + subscriptionId + " Vrfdn: " + vrfDn);          

            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
           
            try
            {
                // The EPG details travel inside the address object, because
                // RevokePublicIPAddressAsync takes no separate EPGExtInfo argument. They are
                // attached without a PlanId, unlike in the grant action.
                ipAddress.EpgInfo = epgExtInfo;
                await ClientFactory.ACIClient.RevokePublicIPAddressAsync(subscriptionId, EncodeDn(vrfDn), ipAddress);
            }
            catch (HttpRequestException e)
            {
                throw GetExceptionForPortal(e);
            }

            return Json(ipAddress);
        }
    }
}
