using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Logger = Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.TenantExtension.Models;

namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
    // Web API controllers must derive from the base controller

    /// <summary>
    /// ACI Tenant controller. 
    /// Action methods in this class will be invoked on demand.
    /// </summary>
    public sealed partial class ACITenantController : ExtensionController
    {
        /// <summary>
        /// Sends a request to add new tenant VRF using the parameters specified in the VRFParameters object
        /// </summary>
        /// <param name="subscriptionId">Specifies the subscription ID for which add tenant VRF request
        /// is to be placed</param>
        /// <param name="vrf"> Tenant objet to be added to the ACI fabric</param>
        /// <returns>Returns the status of this request as a Json.Net Object.</returns>
        public async Task<JsonResult> AddTenantCtx(string subscriptionId, Ctx vrf)
        {
            // Checked before logging, which reads vrf.Name.
            if(vrf == null)
            {
                Logger.Logger.Writeline("The VRF object is null");
                throw new ArgumentNullException("VRF");
            }
          
            Logger.Logger.Writeline("<==== AddTenantCtx ====> " + subscriptionId +  " VRF Name " + vrf.Name);
            // String concatenation logs whatever Ctx's ToString produces.
            Logger.Logger.Writeline("-- VRF Object to add is --" + vrf);

            //Add plan ID from subscription.
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            // The subscription's PlanId overwrites any PlanId the caller set on the VRF.
            vrf.PlanId = subscription.PlanId;
            try
            {
                await ClientFactory.ACIClient.AddTenantCtx(subscriptionId, vrf);
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }

            // Echoes the caller's VRF with the PlanId filled in; nothing from the ACI response is
            // returned.
            return Json(vrf);
        }

        /// <summary>
        /// Sends a request to get the tenant context for a given subscription.
        /// </summary>
        /// <param name="subscriptionIds">Specifies the subscription ID for which list of clusters 
        /// must be obtained.</param>
        /// <returns>Returns the list of VRF objects as a Json.Net Object.</returns>
        public async Task<JsonResult> ListTenantCtxes(string[] subscriptionIds)
        {
            Logger.Logger.Writeline("<==== ListTenantCtxes ====>");
            var vrfList = new List<Ctx>();

            try
            {
                // Thrown inside the try, but the catch only handles HttpRequestException, so this
                // HttpException propagates as is.
                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }
                    
                foreach (string id in subscriptionIds)
                {
                    //Add plan ID from subscription.
                    var subscription =  await ClientFactory.TenantManagementClient.GetSubscriptionAsync(id);
                    // Each subscription's own PlanId is passed, and results are concatenated in
                    // subscription order. A failure for any one subscription aborts the whole
                    // list.
                    var listVrfs = await ClientFactory.ACIClient.ListTenantCtxes(id, subscription.PlanId);
                    if (listVrfs.Count > 0)
                        vrfList.AddRange(listVrfs);
                }
  
            }
            catch (HttpRequestException exception)
            {
                Logger.Logger.Writeline("ListTenantCtxes: Failed With Exception {0} \n Details: {1}", exception.Message,
                    exception.ToString());
                throw GetExceptionForPortal(exception);
            }

            return JsonDataSet(vrfList, "Name");
        }

        /// <summary>
        /// Sends a request to get the tenant endpoints given a subscription.
        /// </summary>
        /// <param name="subscriptionIds">Array specifying the subscription IDs for which list of endpoints 
        /// must be obtained.</param>
        /// <returns> Returns the list of endpoint objects as a Json.Net Object.</returns>
        public async Task<JsonResult> ListEndpoints(string[] subscriptionIds)
        {
            Logger.Logger.Writeline("<==== ListEndPoints ====>");
            var endPointList = new List<Endpoint>();
            try
            {

                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (string id in subscriptionIds)
                {
                    // Unlike ListTenantCtxes, no subscription or plan lookup is made; endpoints
                    // are fetched by subscription ID alone.
                    var epList = await ClientFactory.ACIClient.GetEndPointsInfo(id);
                    endPointList.AddRange(epList);
                }
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }
            return JsonDataSet(endPointList, "Name");
        }

        /// <summary>
        /// Sends a request to get the Tenant EPG subnet given a subscription.
        /// </summary>
        /// <param name="subscriptionIds">Array specifying the subscription IDs for which list of EPG subnet 
        /// must be obtained.</param>
        /// <returns> Returns the list of EPG subnet objects as a Json.Net Object.</returns>
        public async Task<JsonResult> ListEpgSubnets(string[] subscriptionIds)
        {
            Logger.Logger.Writeline("<==== ListEpgSubnets ====>");
            var epgSubnetList = new List<EpgSubnet>();
            try
            {

                if (subscriptionIds == null || subscriptionIds.Length == 0)
                {
                    Logger.Logger.Writeline("Subscription ID is empty");
                    throw new HttpException("Subscription Id not found");
                }

                foreach (string id in subscriptionIds)
                {
                    // Fetched by subscription ID alone, with no plan lookup; one failure aborts
                    // the whole list.
                    var sbList = await ClientFactory.ACIClient.ListEpgSubnets(id);
                    epgSubnetList.AddRange(sbList);
                }
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }
            return JsonDataSet(epgSubnetList, "Name");
        }

        // EPG CRUD Operations

        /// <summary>
        /// Sends a request to create an EPG for a subscription.
        /// </summary>
        /// <param name="subscriptionId">Specifies the subscription ID for which this request must be placed.</param>
        /// <param name="endPointGroupToCreate"> Endpoint Group to be created on the ACI fabric.</param>
        /// <returns> Returns a detailed status of the operation in JSON Format.</returns>
        public async Task<JsonResult> CreateEndPointGroup(string subscriptionId, EndPointGroupModel endPointGroupToCreate)
        {
            Logger.Logger.Writeline("<==== CreateEndPointGroup ====> " + subscriptionId);
            // Called before the subscription lookup, so anything it rejects is rejected without a
            // remote call.
            ValidateEndPointGroup(endPointGroupToCreate);
               
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
                
            // Must be set before ToApiObject, which builds the API object from the model.
            endPointGroupToCreate.AccountName = subscription.AccountAdminLiveEmailId;

            EndPointGroup apiEndPointGroup = endPointGroupToCreate.ToApiObject();
            // PlanId is set only on the converted object, after conversion; the model returned
            // below is not given it here.
            apiEndPointGroup.PlanId = subscription.PlanId;

            // SubscriptionId here is whatever ToApiObject produced from the model; this method
            // does not set it from the subscriptionId parameter.
            Logger.Logger.Writeline("CreateEndpoint has been called by - {0} Account {1} in plan {2}"
                , apiEndPointGroup.SubscriptionId, apiEndPointGroup.AccountName, apiEndPointGroup.PlanId);

            try
            {
                await ClientFactory.ACIClient.AddEndPointGroup(subscriptionId, apiEndPointGroup);
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }

            // return JSON data
            return Json(endPointGroupToCreate);
        }

        /// <summary>
        /// Sends a request to update an Bridge Domain subnet.
        /// </summary>
        /// <param name="subscriptionId">Specifies the subscription ID for which request to be placed.</param>
        /// <param name="subnet">Subnet to be updated in a bridge domain on ACI fabric.</param>
        /// <returns> Returns a detailed status of the operation in JSON Format.</returns>
        public async Task<JsonResult> UpdateBDSubnet(string subscriptionId, BDSubnet subnet)
        {
            // Checked before logging, which reads subnet.BDName.
            if (subnet == null)
            {
                Logger.Logger.Writeline("The subnet is null");
                throw new ArgumentNullException("subnet");
            }
            Logger.Logger.Writeline("<==== UpdateBDSubnet ====> " + subscriptionId + " BDName " + subnet.BDName);
            var subscription = await ClientFactory.TenantManagementClient.GetSubscriptionAsync(subscriptionId);
            // The subscription's PlanId replaces any value on the subnet before it is sent.
            subnet.PlanId = subscription.PlanId;

            try
            {
                await ClientFactory.ACIClient.UpdateBDSubnet(subscriptionId, subnet);
            }
            catch (HttpRequestException exception)
            {
                throw GetExceptionForPortal(exception);
            }

            // Echoes the caller's subnet with PlanId set; the ACI response is not returned.
            return Json(subnet);
        }
    }
}
