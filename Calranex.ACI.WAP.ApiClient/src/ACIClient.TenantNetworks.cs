/*
 * Wraps ACI tenant-network operations as async calls scoped to one subscription. Each method
 * formats the subscription id, plus extra path values for some lookups, into a fixed
 * "{0}/services/ACI/..." template. It turns that path into a Uri with CreateRequestUri, then sends
 * it through the class's shared PostAsync for changes or GetAsync for reads. Write methods send
 * the passed object as the request body and return nothing, while read methods return what the
 * awaited GetAsync yields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.ApiClient
{
	public partial class ACIClient
	{
		
		/// <summary>
		/// Posts the subnet to the UpdateBDSubnet route; for subscriptionId "sub1" the path is
		/// "sub1/services/ACI/UpdateBDSubnet".
		/// </summary>
		public async Task UpdateBDSubnet(string subscriptionId, BDSubnet subnet)
		{
			string ARMUrlTemplateNode = "{0}/services/ACI/UpdateBDSubnet";
			string ARMUrlNode = String.Format(CultureInfo.InvariantCulture, ARMUrlTemplateNode, subscriptionId);

			Uri requestUri = CreateRequestUri(ARMUrlNode, "");



			await PostAsync(requestUri, subnet);
		}
		
		public async Task AddTenantCtx(string subscriptionId, Ctx ctx)
		{
			// Reads ctx.Name for the log line, so a null ctx throws here before any request is
			// built.
			Logger.Writeline("-------- AddTenantCtx------------" + subscriptionId, ctx.Name);
			string uriTemplate = "{0}/services/ACI/AddTenantCtx";
			string requestUriExtendedPath = String.Format(CultureInfo.InvariantCulture, uriTemplate, subscriptionId);

			Uri requestUri = CreateRequestUri(requestUriExtendedPath, "");

			await PostAsync(requestUri, ctx);

			return;
		}
		
		public async Task DeleteTenantCtx(string subscriptionId, Ctx ctx)
		{
			// Logs the same way as AddTenantCtx; only the route segment differs, and the body is
			// again the whole Ctx.
			Logger.Writeline("-------- DeleteTenantCtx------------" + subscriptionId, ctx.Name);
			string uriTemplate = "{0}/services/ACI/DeleteTenantCtx";
			string requestUriExtendedPath = String.Format(CultureInfo.InvariantCulture, uriTemplate, subscriptionId);

			Uri requestUri = CreateRequestUri(requestUriExtendedPath, "");

			await PostAsync(requestUri, ctx);

			return;
		}
		
		/// <summary>
		/// Takes no filter: the path carries only the subscription id, so any narrowing is left to
		/// the server route.
		/// </summary>
		public async Task<List<EpgSubnet>> ListEpgSubnets(string subscriptionId)
		{
			string uriTemplate = "{0}/services/ACI/ListEpgSubnets";
			string requestUriExtendedPath = String.Format(CultureInfo.InvariantCulture, uriTemplate, subscriptionId);

			Uri requestUri = CreateRequestUri(requestUriExtendedPath, "");

			return await GetAsync<List<EpgSubnet>>(requestUri);
		}
		
		public async Task UpdateEpgSubnet(string subscriptionId, EpgSubnet subnet)
		{
			string ARMUrlTemplateNode = "{0}/services/ACI/UpdateEpgSubnet";
			string ARMUrlNode = String.Format(CultureInfo.InvariantCulture, ARMUrlTemplateNode, subscriptionId);

			Uri requestUri = CreateRequestUri(ARMUrlNode, "");



			await PostAsync(requestUri, subnet);
		}
		
		public async Task<List<TenantSharedService>> GetConsumersForSharedServices(string subscriptionId, string srvcName)
		{
			// srvcName is inserted into the path as given, after the subscription id, e.g.
			// "sub1/services/ACI/GetConsumersForSharedServices/web".
			string uriTemplate = "{0}/services/ACI/GetConsumersForSharedServices/{1}";
			string requestUriExtendedPath = String.Format(CultureInfo.InvariantCulture, uriTemplate, subscriptionId, srvcName);

			Uri requestUri = CreateRequestUri(requestUriExtendedPath, "");

			return await GetAsync<List<TenantSharedService>>(requestUri);
		}
		
		/// <summary>
		/// Builds the same shape of path as GetConsumersForSharedServices, only on the
		/// GetAclsForSharedServices route.
		/// </summary>
		public async Task<List<ACIContractEntry>> GetAclsForSharedServices(string subscriptionId, string srvcName)
		{
			string uriTemplate = "{0}/services/ACI/GetAclsForSharedServices/{1}";
			string requestUriExtendedPath = String.Format(CultureInfo.InvariantCulture, uriTemplate, subscriptionId, srvcName);

			Uri requestUri = CreateRequestUri(requestUriExtendedPath, "");

			return await GetAsync<List<ACIContractEntry>>(requestUri);
		}

		/// <summary>
		/// Sends the whole Tenant object as the body of the UpdateTenant request.
		/// </summary>
		public async Task UpdateTenant(string subscriptionId, Tenant tenant)
		{
			string ARMUrlTemplateNode = "{0}/services/ACI/UpdateTenant";
			string ARMUrlNode = String.Format(CultureInfo.InvariantCulture, ARMUrlTemplateNode, subscriptionId);

			Uri requestUri = CreateRequestUri(ARMUrlNode, "");



			await PostAsync(requestUri, tenant);
		}
		
		public async Task ConnectEpgToExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
		{
			// The route segment spells "EPG" in upper case, unlike the method name.
			string ARMUrlTemplateNode = "{0}/services/ACI/ConnectEPGToExtNet";
			string ARMUrlNode = String.Format(CultureInfo.InvariantCulture, ARMUrlTemplateNode, subscriptionId);

			Uri requestUri = CreateRequestUri(ARMUrlNode, "");

			await PostAsync(requestUri, epgExtInfo);
		}

		public async Task DisconnectEpgFromExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
		{
			// Mirrors ConnectEpgToExtNet with the same EPGExtInfo body, on the
			// DisconnectEPGFromExtNet route.
			string ARMUrlTemplateNode = "{0}/services/ACI/DisconnectEPGFromExtNet";
			string ARMUrlNode = String.Format(CultureInfo.InvariantCulture, ARMUrlTemplateNode, subscriptionId);

			Uri requestUri = CreateRequestUri(ARMUrlNode, "");

			await PostAsync(requestUri, epgExtInfo);
		}
		
		/// <summary>
		/// Only Tenant, App and Epg of the argument are used, as path segments, and the result is
		/// whatever GetAsync returns, not the argument. For example, Tenant "t1", App "a1" and Epg
		/// "e1" under "sub1" give "sub1/services/ACI/GetEPGExtNetInfo/t1/a1/e1".
		/// </summary>
		public async Task<EPGExtInfo> GetEpgExtInfo(string subscriptionId, EPGExtInfo epgExtInfo)
		{
			string uriTemplate = "{0}/services/ACI/GetEPGExtNetInfo/{1}/{2}/{3}";
			string requestUriExtendedPath = String.Format(CultureInfo.InvariantCulture, uriTemplate, subscriptionId, 
				epgExtInfo.Tenant, epgExtInfo.App, epgExtInfo.Epg);

			Uri requestUri = CreateRequestUri(requestUriExtendedPath, "");

			return await GetAsync<EPGExtInfo>(requestUri);
		}
	}
}
