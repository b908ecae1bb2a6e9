/*
 * Exposes portal JSON actions that each pass one tenant operation to a matching ApiAdapter method,
 * covering bridge domains, contexts, endpoint groups, subnets, contracts, shared services,
 * load-balancer settings, external network links and NAT rules. Every action gives a subscription
 * id and a lambda to WrapJsonApiCallAsync. The lambda receives a DCNMRestClient and a Subscription
 * and calls ApiAdapter with the subscription's Name as the user. Some actions reshape the
 * wrapper's result in a ContinueWith before awaiting it. The only shared state is a static flag
 * that gates logger setup in the constructor.
 */
namespace Calranex.ACI.WAP.TenantExtension.Controllers
{
	using Calranex.ACI.Utils.Logger;
	using Calranex.ACI.WAP.ApiClient;
	using Calranex.ACI.WAP.ApiClient.DataContracts;
	using Calranex.ACI.WAP.Common;
	using Calranex.ACI.WAP.TenantExtension.Models;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Threading.Tasks;
	using System.Web.Mvc;

    /// <summary>
    /// Every action requires HTTPS and carries the PortalExceptionHandler filter. Output caching is
    /// set to None, so each JSON response is built per request and not served from a cache.
    /// </summary>
    [RequireHttps]
	[PortalExceptionHandler]
	[OutputCache(Location = System.Web.UI.OutputCacheLocation.None)]
	public sealed class ACITenantController : ExtensionController
	{
		#region Constructor

		/// <summary>
		/// Static, so one value is shared by all controller instances in the process. MVC normally
		/// builds a new controller per request, and this flag lets later constructions skip
		/// Logger.Init once it has run.
		/// </summary>
		private static bool bLogInitialized;

		#endregion Constructor

		/// <summary>
		/// Initializes the logger with the TEp source and the executing assembly on first
		/// construction, then sets the flag so later requests do not repeat the call.
		/// </summary>
		public ACITenantController()
		{
			if (!ACITenantController.bLogInitialized)
			{
				Logger.Init(Logger.eLogSource.TEp, Assembly.GetExecutingAssembly());
				ACITenantController.bLogInitialized = true;
			}
		}

		#region JSON Methods
		/// <summary>
		/// Passes the tenant string unchanged to ApiAdapter.UpdateTenant for the subscription's
		/// user and returns the wrapper's JsonResult as is.
		/// </summary>
		[HttpPost]
		public async Task<JsonResult> UpdateTenant(string subscriptionId, string tenant)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId, (DCNMRestClient dcnmclnt, Subscription subsc) => ApiAdapter.UpdateTenant(dcnmClient: dcnmclnt, user: subsc.Name,
				tenant: tenant));
			return retVal;
		}

        /// <summary>
        /// Only the first subscription id is used. An empty array throws IndexOutOfRangeException
        /// and a null one throws NullReferenceException before any API call; the same holds for
        /// every action taking string[] subscriptionIds.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListEndPointGroups(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListEndPointGroups(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
						{
							// Data must be a List<EndPointGroup>. Because of the as-cast, any
							// other type gives null, and the Select below then throws
							// ArgumentNullException.
							var temp = antecedent.Result.Data as List<EndPointGroup>;
							// Select is deferred, so EndPointGroupModel.Convert runs only when the
							// sequence is enumerated, such as during serialization. A list of
							// three groups becomes three models in the same order.
							var temp1 = temp.Select((a) => EndPointGroupModel.Convert(a));

							// Passes both the wrapper's result and the converted models to a new
							// ExtensionJsonResult, which the outer await then returns.
							return new ExtensionJsonResult(antecedent.Result, temp1);
						});

			return retVal;
		}


        /// <summary>
        /// Lists the subnets of the bridge domain named by BDDN. The optional target argument is
        /// forwarded unchanged to ApiAdapter.ListBDSubnets.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListBDSubnets(string[] subscriptionIds, string BDDN,string target= "")
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListBDSubnets(dcnmClient: dcnmClnt, user: subsc.Name, BDDN: BDDN, target: target));
			return retVal;
		}

        /// <summary>
        /// Lists bridge domains under the VRF given by VRFDN, which is forwarded as vrfDN. The
        /// wrapper's result is returned without reshaping.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListBDs(string[] subscriptionIds, string VRFDN)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
					 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListBDs(dcnmClient: dcnmClnt, user: subsc.Name, vrfDN: VRFDN));

			return retVal;
		}

        /// <summary>
        /// The continuation rewraps the wrapper's result in a new one-argument ExtensionJsonResult.
        /// ContinueWith runs after the wrapper task completes, and the await then yields the new
        /// object. Several actions below repeat this pattern.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> AddBD(string subscriptionId, BD bd)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.AddBD(dcnmClient: dcnmClnt, user: subsc.Name,
				bd: bd)).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return rt;
		}

        /// <summary>
        /// Lists every bridge domain for the first subscription's user with no VRF filter, then
        /// rewraps the result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListAllBDs(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListAllBDs(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
						{
							return new ExtensionJsonResult(antecedent.Result);
						});

			return retVal;
		}

        /// <summary>
        /// Removes the model-bound BD for the subscription's user and returns the wrapper's result
        /// unchanged.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> RemoveBD(string subscriptionId, BD BD)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				  (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.RemoveBD(dcnmClient: dcnmClnt, user: subsc.Name,
				 bd: BD));

			return retVal;
		}


        /// <summary>
        /// Adds the posted Ctx, which reaches the adapter as its ctx argument, then rewraps the
        /// result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> AddTenantCtx(string subscriptionId, Ctx vrf)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.AddTenantCtx(dcnmClient: dcnmClnt, user: subsc.Name,
				ctx: vrf)).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return rt;
		}

        /// <summary>
        /// Lists the contexts of the first subscription's user and rewraps the result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListTenantCtxes(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListTenantCtxes(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
						{
							return new ExtensionJsonResult(antecedent.Result);
						});

			return retVal;
		}

		
		/// <summary>
		/// Unlike the other actions, this one has no HttpPost attribute, so MVC selects it for any
		/// HTTP verb. It lists endpoint group subnets for the first subscription's user.
		/// </summary>
		public async Task<JsonResult> ListEpgSubnets(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListEpgSubnets(dcnmClient: dcnmClnt, user: subsc.Name));
			return retVal;
		}

        /// <summary>
        /// Lists endpoints for the first subscription's user and rewraps the result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListEndPoints(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListEndPoints(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
						{
							return new ExtensionJsonResult(antecedent.Result);
						});

			return retVal;
		}

        /// <summary>
        /// Turns the posted EndPointGroupModel into the API data contract with
        /// EndPointGroupModel.Convert inside the lambda. The conversion therefore runs only when
        /// the wrapper invokes the lambda.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> CreateEndPointGroup(string subscriptionId, EndPointGroupModel endPointGroupToCreate)
        {
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.CreateEndPointGroup(dcnmClient: dcnmClnt, user: subsc.Name,
				endPointGroup: EndPointGroupModel.Convert(epgModel: endPointGroupToCreate))).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return rt;
		}


       

        /// <summary>
        /// Passes the model-bound BDSubnet to ApiAdapter.UpdateBDSubnet and returns the wrapper's
        /// result directly.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> UpdateBDSubnet(string subscriptionId, BDSubnet subnet)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.UpdateBDSubnet(dcnmClient: dcnmClnt, user: subsc.Name, subnet: subnet));
			return retVal;
		}

        /// <summary>
        /// Deletes the given context for the subscription's user and returns the result without
        /// rewrapping.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> DeleteTenantCtx(string subscriptionId, Ctx ctx)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				  (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.DeleteTenantCtx(dcnmClient: dcnmClnt, user: subsc.Name,
				 ctx: ctx));

			return retVal;
		}

        /// <summary>
        /// Passes the posted EpgSubnet to ApiAdapter.UpdateEpgSubnet for the subscription's user.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> UpdateEpgSubnet(string subscriptionId, EpgSubnet subnet)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.UpdateEpgSubnet(dcnmClient: dcnmClnt, user: subsc.Name, subnet: subnet));
			return retVal;
		}

        /// <summary>
        /// Sends the posted LBConfiguration to the adapter as lbConfig and returns the wrapper's
        /// result unchanged.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> UpdateLBConfig(string subscriptionId, LBConfiguration lbConfig)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.UpdateLBConfig(dcnmClient: dcnmClnt, user: subsc.Name, lbConfig: lbConfig));
			return retVal;
		}

        /// <summary>
        /// Uses the same model-to-contract conversion as CreateEndPointGroup, but returns the
        /// wrapper's result without a continuation.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> DeleteEndPointGroup(string subscriptionId, EndPointGroupModel endPointGroupToDelete)
        {
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.DeleteEndPointGroup(dcnmClient: dcnmClnt, user: subsc.Name,
				endPointGroup: EndPointGroupModel.Convert(epgModel: endPointGroupToDelete)));
			return retVal;
		}

        /// <summary>
        /// The filter parameter is passed to the adapter as its contract argument. CreateEpgAcls
        /// below does the same with an ACIContractEntry.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> CreateSharedServiceContract(string subscriptionId, ACISharedServiceContractEntry filter)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.CreateSharedServiceContract(dcnmClient: dcnmClnt, user: subsc.Name,
					contract: filter)).ContinueWith((antecedent) =>
						{
							return new ExtensionJsonResult(antecedent.Result);
						});

			return rt;
		}

        /// <summary>
        /// Sends the posted SharedService to the adapter as sharedService and returns the wrapper's
        /// result directly.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> UpdateSharedServiceRules(string subscriptionId, SharedService service)
        {
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.UpdateSharedServiceRules(dcnmClient: dcnmClnt, user: subsc.Name, sharedService: service));
			return retVal;
		}


        /// <summary>
        /// Creates EPG ACLs from the posted ACIContractEntry, passed as contract, then rewraps the
        /// result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> CreateEpgAcls(string subscriptionId, ACIContractEntry filter)
        {
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.CreateEpgAcls(dcnmClient: dcnmClnt, user: subsc.Name,
					contract: filter)).ContinueWith((antecedent) =>
						{
							return new ExtensionJsonResult(antecedent.Result);
						});

			return rt;
		}

        /// <summary>
        /// svcDn selects the shared service whose consumers are looked up for the subscription's
        /// user.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> FindConsumersForSharedSvc(string subscriptionId, string svcDn)
        {
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.FindConsumersForSharedSvc(dcnmClient: dcnmClnt, user: subsc.Name, svcDn: svcDn));

			return rt;
		}

        /// <summary>
        /// Looks up the ACLs of the shared service named by svcDn; the result is not reshaped.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> FindACLsForSharedSvc(string subscriptionId, string svcDn)
        {
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.FindACLsForSharedSvc(dcnmClient: dcnmClnt, user: subsc.Name, svcDn: svcDn));

			return rt;
		}

        /// <summary>
        /// Lists the shared services of the first subscription's user.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> FindTenantSharedServices(string[] subscriptionIds)
        {
			var rt = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.FindTenantSharedServices(dcnmClient: dcnmClnt, user: subsc.Name));

			return rt;

		}

        /// <summary>
        /// Reads the tenant plan using only the first subscription id. UpdateTenantPlan below
        /// writes a plan for a single id.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> FindTenantPlan(string[] subscriptionIds)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.FindTenantPlan(dcnmClient: dcnmClnt, user: subsc.Name));

			return rt;
		}

        /// <summary>
        /// Forwards the posted ACITenantPlan as plan and returns the wrapper's result unchanged.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> UpdateTenantPlan(string subscriptionId, ACITenantPlan plan)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionId,
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.UpdateTenantPlan(dcnmClient: dcnmClnt, user: subsc.Name, plan: plan));
			return rt;

		}

        /// <summary>
        /// Lists contracts for the first subscription's user and rewraps the result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListContracts(string[] subscriptionIds)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListContracts(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return rt;
		}


        /// <summary>
        /// Fetches the EPG-to-contract mapping for the first subscription's user and rewraps it.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> EpgContractMapping(string[] subscriptionIds)
		{
			var rt = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.EpgContractMapping(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return rt;
		}
        /// <summary>
        /// Fetches the L3 external outs for the first subscription's user and rewraps the result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> GetL3ExtOuts(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.GetL3ExtOuts(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return retVal;
		}
        /// <summary>
        /// Lists load-balancer configuration for the first subscription's user and rewraps it.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ListLBConfiguration(string[] subscriptionIds)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionIds[0],
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ListLBConfiguration(dcnmClient: dcnmClnt, user: subsc.Name)).ContinueWith((antecedent) =>
					{
						return new ExtensionJsonResult(antecedent.Result);
					});

			return retVal;
		}

        /// <summary>
        /// Connects an EPG to an external network. It shares the EPGExtInfo input with
        /// DisconnectEPGFromExtNet and GetEPGExtNetInfo, and all three forward it as epgExtInfo.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> ConnectEPGToExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.ConnectEPGToExtNet(dcnmClient: dcnmClnt, user: subsc.Name, epgExtInfo: epgExtInfo));
			return retVal;
		}

        /// <summary>
        /// Disconnects the EPG described by epgExtInfo and returns the wrapper's result directly.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> DisconnectEPGFromExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.DisconnectEPGFromExtNet(dcnmClient: dcnmClnt, user: subsc.Name, epgExtInfo: epgExtInfo));
			return retVal;
		}

        /// <summary>
        /// Reads external network details for the given EPG. It is the only one of the three that
        /// rewraps its result.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> GetEPGExtNetInfo(string subscriptionId, EPGExtInfo epgExtInfo)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
					(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.GetEPGExtNetInfo(dcnmClient: dcnmClnt, user: subsc.Name,
					epgExtInfo: epgExtInfo)).ContinueWith((antecedent) =>
						{
							return new ExtensionJsonResult(antecedent.Result);
						});

			return retVal;
		}

        /// <summary>
        /// Adds the posted EPG_NAT_Rule, passed as natRule; RemoveEPGNATRule below takes the same
        /// input.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> AddEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				(DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.AddEPGNATRule(dcnmClient: dcnmClnt, user: subsc.Name, natRule: natRule));
			return retVal;
		}

        /// <summary>
        /// Removes the given NAT rule for the subscription's user and returns the wrapper's result
        /// unchanged.
        /// </summary>
        [HttpPost]
		public async Task<JsonResult> RemoveEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
		{
			var retVal = await this.WrapJsonApiCallAsync(subscriptionId,
				 (DCNMRestClient dcnmClnt, Subscription subsc) => ApiAdapter.RemoveEPGNATRule(dcnmClient: dcnmClnt, user: subsc.Name, natRule: natRule));
			return retVal;

		}
		#endregion
	}
}
