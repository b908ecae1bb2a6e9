/*
 * Client calls against APIC REST objects for bridge domains, subnets, VRFs, EPG external
 * connectivity, NAT, load-balancer and public IP data. Most methods build a distinguished name
 * from tenant, BD, ctx or EPG names, ask the connector returned by VersionUtil.GetApiConnector()
 * for a URL, and send it through the private GetAsync, PostAsync or PutAsync wrappers or the
 * DeleteAsync helpers. Several list methods return an empty list when the response is null. Others
 * read imdata directly, so a null response surfaces as an exception. The external-network methods
 * combine these queries with the deviceLBs and nativeDevices collections to pick a contract or a
 * load-balancer device.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.ApicAPIConnector;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.ApiClient
{
    /// <summary>
    /// ACIClient will implement APIs for talking to APIC REST endpoints that are exposed for provisioning components
    /// that would come into play for operations on the resource provider
    /// </summary>
    public partial class ACIClient
    {
        /// <summary>
        /// Lists the subnets of one BD. It builds a tenant object whose single child names the BD,
        /// queries the tenant subtree for config-only fvSubnet objects, and parses the result
        /// filtered by TenantBD. For example, tenantName "t1" and bdName "web" give tDn "uni/tn-t1"
        /// and bdDn "uni/tn-t1/BD-web".
        /// </summary>
        public async Task<List<BDSubnet>> ListBDSubnets(string subscriptionId, BD TenantBD)
        {
            List<BDSubnet> bdsubnets = new List<BDSubnet>();
            List<BDSubnetsFvSubnet> subnets = new List<BDSubnetsFvSubnet>();
            BDSubnetList bdsubnetList;
            Uri requestUrl;
            string tDn;
            string bdDn;
            
            // construct the resource path
            tDn = "uni/tn-" + TenantBD.tenantName;
            bdDn = tDn + "/BD-" + TenantBD.bdName;
            //Construct the tenant tree
            BDSubnetsFvBD fvBD = new BDSubnetsFvBD();
            fvBD.dn = bdDn;

            BDSubnetsFvBDList fvBDs = new BDSubnetsFvBDList();
            fvBDs.fvBD = fvBD;

            BDSubnetsChildren child = new BDSubnetsChildren();
            // The BD list object replaces the empty child created just above and becomes the
            // tenant's only child.
            child = fvBDs;

            BDSubnetsFvTenant fvTenant = new BDSubnetsFvTenant();
            fvTenant.dn = tDn;
            fvTenant.children = new List<BDSubnetsChildren>();
            fvTenant.children.Add(child);

            BDSubnetsFvTenantList fvTenantList = new BDSubnetsFvTenantList();
            fvTenantList.fvTenant = fvTenant;

            // The query targets the tenant DN, not the BD DN; the BD tree is sent as the POST
            // body.
            requestUrl= VersionUtil.GetApiConnector().BuildQueryTreeApiUrl(subscriptionId, "mo", tDn, "subtree", "fvSubnet", "config-only", "");
            RequestDispatcher.Instance.PrepareAndDispatchRequest(requestUrl, PresentationTypeEnum.JSON);

            Logger.GetInstance("BDSubnetListParser").LogTrace("listBD subnets tree = {0}", fvTenantList.ToString());
            
            // A null response ends the method with the empty list created at the top.
            var response = await PostAsync<BDSubnetList, BDSubnetsFvTenantList>(requestUrl, fvTenantList);
            if (response != null)
            {
                Logger.GetInstance("BDSubnetListParser").LogTrace("API response DN count = {0}", response.imdata.Count());
            }
            else
            {
                Logger.GetInstance("BDSubnetListParser").LogTrace("API response is NULL");
                return bdsubnets;
            }

            // Passing TenantBD selects the parser overload that takes the requested BD.
            bdsubnets = GetBDSubnetsFromJson(response.imdata, TenantBD);
            // now return the BDSubnets list which got filled in above while parsing..
            return bdsubnets;
        }
        /// <summary>
        /// Overload that sends a plain GET against the target DN (by default "tenant") with the
        /// "config" filter instead of "config-only", and parses every returned subnet without a BD
        /// filter.
        /// </summary>
        public async Task<List<BDSubnet>> ListBDSubnets(string subscriptionId, string target = "tenant")
        {
            List<BDSubnet> bdsubnets = new List<BDSubnet>();
            var requestUrl = VersionUtil.GetApiConnector().BuildQueryTreeApiUrl(subscriptionId,
                                                                 "mo", target,
                                                                 "subtree", "fvSubnet",
                                                                 "config", "");
            var response = await GetAsync<BDSubnetList>(requestUrl);
            if (response != null)
            {
                Logger.GetInstance("BDSubnetListParser").LogTrace("API response DN count = {0}", response.imdata.Count());
            }
            else
            {
                Logger.GetInstance("BDSubnetListParser").LogTrace("API response is NULL");
                return bdsubnets;
            }

            bdsubnets = GetBDSubnetsFromJson(response.imdata);
            // now return the BDSubnets list which got filled in above while parsing..
            return bdsubnets;                        
        }

        /// <summary>
        /// Lists the BDs that are direct children of one VRF. For tenantName "t1" and ctx name
        /// "v1", the DN queried is "uni/tn-t1/ctx-v1". A null response yields an empty list.
        /// </summary>
        public async Task<List<Calranex.ACI.WAP.ApiClient.DataContracts.BD>> ListBDs(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.Ctx TenantCtx)
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.BD> bds = new List<Calranex.ACI.WAP.ApiClient.DataContracts.BD>();
            List<ListAllBDsFvBD> fvBDList = new List<ListAllBDsFvBD>();
            ListAllBDList AllBDList;
            Uri requestUrl;

            // construct the resource path
            string ctxDn, tDn;
            tDn = "uni/tn-" + TenantCtx.tenantName;
            ctxDn = tDn + "/ctx-" + TenantCtx.name;
            //"{APIC-URL}/api/node/mo/uni/tn-{tenant}/ctx-{ctx}.json?query-target=children&target-subtree-class=fvBD&query-target-filter="
            requestUrl = VersionUtil.GetApiConnector().BuildQueryTreeApiUrl(subscriptionId, "mo", ctxDn, "children", "fvBD", "", "");
            RequestDispatcher.Instance.PrepareAndDispatchRequest(requestUrl, PresentationTypeEnum.JSON);

            var response = await GetAsync<ListAllBDList>(requestUrl);
            if (response != null)
            {
                Logger.GetInstance("BDSubnetListParser").LogTrace("API response DN count = {0}", response.imdata.Count());
            }
            else
            {
                Logger.GetInstance("BDSubnetListParser").LogTrace("API response is NULL");
                return bds;
            }

            // now return the BDs list which got filled in above while parsing..
            return Calranex.ACI.WAP.ApiClient.DataContracts.BD.CreateTenantBDsFromList(response.imdata);
        }

        /// <summary>
        /// Walks tenants, then each tenant's ctxes, then each ctx's BDs, awaiting each request in
        /// turn, so the total number of calls is one tenant list plus one per tenant plus one per
        /// ctx. An exception from any call propagates, and the BDs collected so far are not
        /// returned.
        /// </summary>
        public async Task<List<Calranex.ACI.WAP.ApiClient.DataContracts.BD>> ListAllBDs(string subscriptionId, string planId)
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.BD> listAllBds = new List<BD>();
            List<Calranex.ACI.WAP.ApiClient.DataContracts.Tenant> listTenants = await VersionUtil.GetApiConnector().ListTenants(subscriptionId, planId);
            foreach (Calranex.ACI.WAP.ApiClient.DataContracts.Tenant Tenant in listTenants)
            {
                // The tenant name is passed as ListTenantCtxes' planId argument.
                List<Calranex.ACI.WAP.ApiClient.DataContracts.Ctx> listCtxs = await ListTenantCtxes(subscriptionId, Tenant.name);
                foreach (Calranex.ACI.WAP.ApiClient.DataContracts.Ctx Ctx in listCtxs)
                {
                    List<Calranex.ACI.WAP.ApiClient.DataContracts.BD> bds = await this.ListBDs(subscriptionId, Ctx);
                    listAllBds.AddRange(bds);
                }
            }

            return listAllBds;
        }
        /// <summary>
        /// Creates one BD at "uni/tn-{tenantName}/BD-{bdName}" by posting it wrapped in a BaseBD.
        /// Any failure, including URL building, is rethrown as an ApiException with status 500, the
        /// "BadRequest" label and the BD name in the message.
        /// </summary>
        public async Task AddBD(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.BD bd)
        {
            Uri requestUrl;
            string tDn, bdDn;
            try
            {
                // construct the resource path
                //  POST    "{APIC-URL}/api/node/mo/uni/tn-common/BD-{bdName}.json"
                tDn = "uni/tn-" + bd.tenantName;
                bdDn = tDn + "/BD-" + bd.bdName;
                BaseBD newBD = new BaseBD();
                newBD.fvBD = new BD();
                // The caller's BD object replaces the placeholder assigned on the line above and
                // becomes the body that is sent.
                newBD.fvBD = bd;
                // create the request and dispatch..
                requestUrl = VersionUtil.GetApiConnector().BuildCreateBDApiUrl(subscriptionId, bdDn);
                await PostAsync(requestUrl, newBD);
            }

            catch (Exception e)
            {
                throw new ApiException(HttpStatusCode.InternalServerError,
                                       "BadRequest",
                                       string.Format("Error validating bd {0} {1}", bd.bdName, e.Message));
            }
        }
        /// <summary>
        /// Deletes a BD using the same DN and URL builder as AddBD, with the BaseBD-wrapped BD as
        /// the body. Failures are converted to an ApiException with status 500 in the same way.
        /// </summary>
        public async Task RemoveBD(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.BD bd)
        {
            Uri requestUrl;
            string tDn, bdDn;
            try
            {
                // construct the resource path
                //  DELETE    "{APIC-URL}/api/node/mo/uni/tn-common/BD-{bdName}.json"
                tDn = "uni/tn-" + bd.tenantName;
                bdDn = tDn + "/BD-" + bd.bdName;
                BaseBD newBD = new BaseBD() { fvBD = bd };
                // create the request and dispatch..
                requestUrl = VersionUtil.GetApiConnector().BuildCreateBDApiUrl(subscriptionId, bdDn);

                await DeleteAsync(requestUrl, newBD);
            }

            catch (Exception e)
            {
                throw new ApiException(HttpStatusCode.InternalServerError,
                                       "BadRequest",
                                       string.Format("Error leaving tenant {0} {1}", bd.bdName, e.Message));
            }
        }
        /// <summary>
        /// Fetches the collection URL and converts its imdata into Ctx objects, passing planId to
        /// the converter. There is no null check, so a null response throws instead of returning an
        /// empty list.
        /// </summary>
        public async Task<List<Calranex.ACI.WAP.ApiClient.DataContracts.Ctx>> ListTenantCtxes(string subscriptionId, string planId)
        {
            Calranex.ACI.WAP.ApiClient.DataContracts.VRFTenantList vrfTenants = new VRFTenantList();
            var requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            vrfTenants = await GetAsync<VRFTenantList>(requestUrl);
            return Calranex.ACI.WAP.ApiClient.DataContracts.Ctx.CreateFromTenantVRFFvCtxs(vrfTenants.imdata, planId);
        }

        public async Task UpdateBDSubnet(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.BDSubnet subnet)
        {
            Uri requestUrl;
            FvSubnetList fvsubnet = new FvSubnetList();

            // construct the resource path
            string subnetDn, tDn, bdDn;
            tDn = "uni/tn-" + subnet.tenantName;
            bdDn = tDn + "/BD-" + subnet.bdName;
            subnetDn = bdDn + "/subnet-[" + subnet.subnetAddress + "]";
            fvsubnet.fvSubnet.dn = subnetDn;
            fvsubnet.fvSubnet.ip = subnet.subnetAddress;
            // The bool is sent as its .NET string form, "True" or "False".
            fvsubnet.fvSubnet.preferred = subnet.preferredSubnet.ToString();
            fvsubnet.fvSubnet.scope = subnet.scope;
            // The subnet's addressType is sent as the APIC ctrl attribute.
            fvsubnet.fvSubnet.ctrl = subnet.addressType;
            
            requestUrl = VersionUtil.GetApiConnector().BuildCreateBDSubnetApiUrl(subscriptionId, subnetDn);
            RequestDispatcher.Instance.PrepareAndDispatchRequest(requestUrl, PresentationTypeEnum.JSON);
            await PostAsync(requestUrl, fvsubnet);
        }

        /// <summary>
        /// Posts a tenant named after ctx.tenantName whose children list holds the ctx itself. The
        /// children list provided by ctxBasedAddTenantChild is relied on.
        /// </summary>
        public async Task AddTenantCtx(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.Ctx ctx)
        {
            Uri requestUrl;

            ctxBasedAddTenant vrfBasedTenant = new ctxBasedAddTenant();
            vrfBasedTenant.fvTenant = new ctxBasedAddTenantChild();
            vrfBasedTenant.fvTenant.name = ctx.tenantName;
            vrfBasedTenant.fvTenant.children.Add(ctx);

            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            await PostAsync(requestUrl, vrfBasedTenant);
        }

        /// <summary>
        /// Sends a DELETE to the collection URL with a tenant tree holding a copy of the ctx. The
        /// copy keeps the name and tenant and takes a modified DN.
        /// </summary>
        public async Task DeleteTenantCtx(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.Ctx ctx)
        {
            Uri requestUrl;
            BD_fvTenant fvTenant = new BD_fvTenant() { children = new List<VRF_fvTenantChildren>() };

            // Create Ctx object and Tenant name
            Calranex.ACI.WAP.ApiClient.DataContracts.Ctx newCtx = new Calranex.ACI.WAP.ApiClient.DataContracts.Ctx();
            var dn = ctx.dn;
            // Replace removes every "ctx-" substring, so "uni/tn-t1/ctx-v1" becomes
            // "uni/tn-t1/v1".
            var trimDn = dn.Replace("ctx-", "");
            newCtx.name = ctx.name;
            newCtx.dn = trimDn;
            fvTenant.name = ctx.tenantName;

            VRFeChildren childrens = new VRFeChildren();
            List<Calranex.ACI.WAP.ApiClient.DataContracts.Ctx> fvCtxs = new List<Calranex.ACI.WAP.ApiClient.DataContracts.Ctx>();

            fvCtxs.Add(newCtx);
            childrens.fvCtxs = fvCtxs;

            fvTenant.children.Add(childrens);

            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            await DeleteAsync(requestUrl, fvTenant);
        }
        /// <summary>
        /// Converts the collection response into EpgSubnet objects; a null response throws because
        /// imdata is read directly.
        /// </summary>
        public async Task<List<Calranex.ACI.WAP.ApiClient.DataContracts.EpgSubnet>> ListEpgSubnets(string subscriptionId)
        {
            Uri requestUrl;
            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            EpgSubnetsList epgSubnetsList = await GetAsync<EpgSubnetsList>(requestUrl);

            return Calranex.ACI.WAP.ApiClient.DataContracts.EpgSubnet.CreateEpgSubnetFromList(epgSubnetsList.imdata);
        }

        /// <summary>
        /// Posts an EPG subnet to a URL built from the subnet's own DN.
        /// </summary>
        public async Task UpdateEpgSubnet(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.EpgSubnet subnet)
        {
            Uri requestUrl;
            FvSubnetList fvsubnet = new FvSubnetList();

            // construct the resource path
            //POST    "{APIC-URL}/api/node/mo/uni/tn-{tenant}/ap-{app}/epg-{epg}/subnet-[{subnet}]"
            string dn = subnet.dn;
            string subnetDn, epgDn;

            epgDn = dn.Replace("/subnet-[" + subnet.address + "]", "");
            subnetDn = epgDn + "/subnet-[" + subnet.address + "]";
            fvsubnet.fvSubnet.dn = subnetDn;
            fvsubnet.fvSubnet.ip = subnet.address;
            // Sent as "True" or "False"; usageType becomes the ctrl attribute.
            fvsubnet.fvSubnet.preferred = subnet.preferred.ToString();
            fvsubnet.fvSubnet.scope = subnet.scope;
            fvsubnet.fvSubnet.ctrl = subnet.usageType;

            requestUrl = VersionUtil.GetApiConnector().BuildCreateEpgSubnetApiUrl(subscriptionId, subnetDn);
            RequestDispatcher.Instance.PrepareAndDispatchRequest(requestUrl, PresentationTypeEnum.JSON);
            await PostAsync(requestUrl, fvsubnet);
        }

        /// <summary>
        /// Queries every fvRsCons relation in the subtree of "uni/tn-mgmt" and converts the
        /// response into TenantSharedService entries. A null response yields an empty list.
        /// </summary>
        public async Task<List<Calranex.ACI.WAP.ApiClient.DataContracts.TenantSharedService>> GetConsumersForSharedServices(string subscriptionId, string srvcName)
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.TenantSharedService> listTenantSharedServices = new List<TenantSharedService>();
            List<GetConsumerRspFvRsFvRsConsResp> listGetConsumerRspFvRsFvRsConsResp = new List<GetConsumerRspFvRsFvRsConsResp>();
            GetConsumerResponse getConsumerRsp = new GetConsumerResponse();
            Uri requestUrl;

            // POST    {apic}/api/node/mo/uni/tn-mgmt.json?query-target=subtree&target-subtree-class=fvRsCons
            requestUrl = VersionUtil.GetApiConnector().BuildQueryTreeApiUrl(subscriptionId, "mo", "uni/tn-mgmt", "subtree", "fvRsCons", "", "");
            RequestDispatcher.Instance.PrepareAndDispatchRequest(requestUrl, PresentationTypeEnum.JSON);

            var response = await GetAsync<GetConsumerRspJson>(requestUrl);
            if (response != null)
            {
                Logger.GetInstance("GetConsumerRspParser").LogTrace("Get Consumer API response DN count = {0}", response.Count());
                return Calranex.ACI.WAP.ApiClient.DataContracts.TenantSharedService.CreateTenantSharedServices(response);
            }
            else
            {
                Logger.GetInstance("GetConsumerRspParser").LogTrace("Get Consumer API response is NULL");
                return listTenantSharedServices;
            }
        }

        /// <summary>
        /// Queries the vzSubj subjects under the contract "uni/tn-mgmt/brc-{srvcName}"; for
        /// srvcName "web", that is "uni/tn-mgmt/brc-web". Returns the parsed entries, or an empty
        /// list on a null response.
        /// </summary>
        public async Task<List<Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry>> GetAclsForSharedServices(string subscriptionId, string srvcName)
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry> listACIContractEntries = new List<ACIContractEntry>();
            GetAclsResponse getAclRsp = new GetAclsResponse();
            Uri requestUrl;

            requestUrl = VersionUtil.GetApiConnector().BuildQueryTreeApiUrl(subscriptionId, "mo", "uni/tn-mgmt/brc-" + srvcName, "subtree", "vzSubj", "", "");
            RequestDispatcher.Instance.PrepareAndDispatchRequest(requestUrl, PresentationTypeEnum.JSON);
            var response = await GetAsync<GetAclRspJson>(requestUrl);

            if (response != null)
            {
                Logger.GetInstance("GetAclRspParser").LogTrace("Get Acl API response DN count = {0}", response.Count());
                return ACIContractEntry.CreateFromGetAclsResponse(response);
            }
            else
            {
                Logger.GetInstance("GetAclRspParser").LogTrace("Get Acl API response is NULL");
                return listACIContractEntries;
            }
        }

        // Add a modify tenant
        public async Task UpdateTenant(string subscriptionId, Calranex.ACI.WAP.ApiClient.DataContracts.Tenant tenant)
        {
            Uri requestUrl;
            BD_fvTenant tenantTree = new BD_fvTenant();
            tenantTree.children = new List<VRF_fvTenantChildren>();

            tenantTree.dn = tenant.dn;
            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            await PostAsync(requestUrl, tenantTree);
        }


        /// <summary>
        /// Chooses how the EPG reaches the external network. A matching shared-service consumer
        /// supplies its contract name. Otherwise, a deviceLBs entry for the app and EPG leads to
        /// binding the EPG to that load balancer's native device. If neither exists, a
        /// "{tenant}|vzBrCp|Permit_All" name is used. A contract entry is then built from the
        /// tenant, application, EPG and external-network EPG DNs.
        /// </summary>
        public async Task ConnectEPGToExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            string vzBrCp_Name = null;

            // For "uni/tn-t1" this gives "t1", which is used in the Permit_All name.
            var tenantName = epgExtInfo.TenantDn.Replace("uni/tn-", "");

            List<TenantSharedService> tsServices = await GetConsumersForSharedServices(subscriptionId, tenantName);
            // Find returns the first consumer whose tenant and application match exactly and whose
            // EPG equals either the EPG or the external-network EPG.
            TenantSharedService tsSer = tsServices.Find(delegate (Calranex.ACI.WAP.ApiClient.DataContracts.TenantSharedService tenantSharedService)
            {
                if (tenantSharedService.consTenant == epgExtInfo.TenantDn && tenantSharedService.consAp == epgExtInfo.ApplicationDn &&
                (tenantSharedService.consEpg == epgExtInfo.EpgDn || tenantSharedService.consEpg == epgExtInfo.ExtNetEpgDN))
                {
                    return true;
                }
                return false;
            });

            if (tsSer != null)
            {
                vzBrCp_Name = tsSer.contractName;
            }
            else
            {
                // SingleOrDefault throws if more than one deviceLBs entry matches the application
                // and EPG names.
                Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo epgExtInfo2 = (from l in deviceLBs
                                                                                where l.Item1.ApplicationName == epgExtInfo.ApplicationDn
                                                                                && l.Item1.EPGName == epgExtInfo.EpgDn
                                                                                select l.Item1).SingleOrDefault();
                if (epgExtInfo2 != null)
                {
                    Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration lbConfig = new Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration();
                    lbConfig.ApplicationName = epgExtInfo2.ApplicationName;
                    lbConfig.EPGName = epgExtInfo2.EPGName;
                    List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration> lbConfigList = await this.ListEPGLBVirtualServers(subscriptionId, lbConfig);

                    // Indexing [0] throws when no LB configuration matches. The second element of
                    // the decoded primary LB DN is matched against the device names in
                    // nativeDevices.
                    var tupl2 = decodeDn(lbConfigList[0].PrimaryLB_DN);
                    Calranex.ACI.WAP.ApiClient.DataContracts.Device fooDevice = (from d in nativeDevices
                                                                              where d.Item1.name == tupl2.Item2
                                                                              select d.Item1).SingleOrDefault();

                    // On this path vzBrCp_Name stays null, so the contract DN built below ends in
                    // "/rsprov-".
                    await VersionUtil.GetApiConnector().EPGBindToLBDevice(subscriptionId, epgExtInfo.ApplicationDn, epgExtInfo.EpgDn,
                        epgExtInfo.L3extOutDn, epgExtInfo.ExtNetDn, fooDevice);
                }
                else
                {
                    vzBrCp_Name = tenantName + "|" + "vzBrCp" + "|" + "Permit_All"; //so basically vzAny gets attached to this epg and hence permit all will take effect
                }
            }

            List<Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry> ACIList = new List<ACIContractEntry>();
            Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry ACIContractEntry = new Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry();
            // The consumer DN is the EPG path followed by an rsprov segment carrying the chosen
            // contract name. The provider DN points at the external-network EPG under the same
            // application.
            ACIContractEntry.ConsumerDn = "/uni/tn-" + epgExtInfo.TenantDn + "/ap-" + epgExtInfo.ApplicationDn + "/epg-" + epgExtInfo.EpgDn + "/rsprov-" + vzBrCp_Name;
            ACIContractEntry.ProviderDn = "/uni/tn-" + epgExtInfo.TenantDn + "/ap-" + epgExtInfo.ApplicationDn + "/epg-" + epgExtInfo.ExtNetEpgDN;

            ACIList.Add(ACIContractEntry);
        }

        /// <summary>
        /// Mirror of ConnectEPGToExtNet that unbinds instead of binding. It differs in several
        /// ways: it queries consumers with the full TenantDn, matches the tenant with Contains
        /// instead of equality, uses SingleOrDefault (which throws on several matches), and builds
        /// the Permit_All name from the full TenantDn.
        /// </summary>
        public async Task DisconnectEPGFromExtNet(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            string vzBrCp_Name = null;
            List<TenantSharedService> listConsumers = await GetConsumersForSharedServices(subscriptionId, epgExtInfo.TenantDn);

            Func<TenantSharedService, bool> predSharedSrvc = (n => n.consTenant.Contains(epgExtInfo.TenantDn) &&
                                                                   n.consAp == epgExtInfo.ApplicationDn &&
                                                                   (n.consEpg == epgExtInfo.EpgDn ||
                                                                   n.consEpg == epgExtInfo.ExtNetEpgDN));

            TenantSharedService eESService = listConsumers.SingleOrDefault(predSharedSrvc);

            if (eESService != null)
            {
                vzBrCp_Name = eESService.contractName;
            }
            else
            {
                //Chcking for native services

                Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo epgExtInfo2 = (from l in deviceLBs
                                                                                where l.Item1.ApplicationName == epgExtInfo.ApplicationDn
                                                                                && l.Item1.EPGName == epgExtInfo.EpgDn
                                                                                select l.Item1).SingleOrDefault();
                if (epgExtInfo2 != null)
                {
                    Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration lbConfig = new Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration();
                    lbConfig.ApplicationName = epgExtInfo2.ApplicationName;
                    lbConfig.EPGName = epgExtInfo2.EPGName;

                    List<Calranex.ACI.WAP.ApiClient.DataContracts.LBConfiguration> lbConfigList = await this.ListEPGLBVirtualServers(subscriptionId, lbConfig);
                    // Throws when no LB configuration matches the application and EPG.
                    var lbConfigRes = lbConfigList[0];
                    var tupl2 = decodeDn(lbConfigRes.PrimaryLB_DN);
                    Calranex.ACI.WAP.ApiClient.DataContracts.Device fooDevice = (from d in nativeDevices
                                                                              where d.Item1.name == tupl2.Item2
                                                                              select d.Item1).SingleOrDefault();

                    await VersionUtil.GetApiConnector().EPGUnBindToLBDevice(subscriptionId, epgExtInfo.ApplicationDn, epgExtInfo.EpgDn,
                        epgExtInfo.L3extOutDn, epgExtInfo.ExtNetDn, fooDevice);
                }
                else
                {
                    vzBrCp_Name = epgExtInfo.TenantDn + "|" + "vzBrCp" + "|" + "Permit_All";
                }
            }

            List<Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry> ACIList = new List<ACIContractEntry>();

            Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry ACIContractEntry = new Calranex.ACI.WAP.ApiClient.DataContracts.ACIContractEntry();

            ACIContractEntry.ConsumerDn = "/uni/tn-" + epgExtInfo.TenantDn + "/ap-" + epgExtInfo.ApplicationDn + "/epg-" + epgExtInfo.EpgDn + "/rsprov-" + vzBrCp_Name;
            ACIContractEntry.ProviderDn = "/uni/tn-" + epgExtInfo.TenantDn + "/ap-" + epgExtInfo.ApplicationDn + "/epg-" + epgExtInfo.ExtNetEpgDN;

            ACIList.Add(ACIContractEntry);
        }

        /// <summary>
        /// Finds the external-network attachment for an EPG from the tenant's attachment list. The
        /// order of preference is a match on L3extOutDn, then an exact tenant|app|epg key, then an
        /// app-level entry returned as Permit_All, then the first entry in the list. The infra
        /// tenant's svcMgmt-VMM application always gets null.
        /// </summary>
        public async Task<Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo> GetEPGExtNetInfo(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            if (epgExtInfo.TenantDn.Equals("uni/tn-infra") && epgExtInfo.ApplicationDn.Equals("svcMgmt-VMM"))
                return null;
            // The tenant name without its "uni/tn-" prefix is what the attachment query takes.
            var tenantDn = epgExtInfo.TenantDn.Replace("uni/tn-", "");

            // We query from the tenant as epg's L3 connection can be done from both...
            //getL3OutReq  =        "{APIC-URL}/api/node/mo/uni/tn-{tenant}.json?query-target=subtree&target-subtree-class=fvRsConsIf,l3extRsInstPToProfile"
            List<Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo> fvRsConsIfList = await GetTenantEPGExtNetAttachmentRequest(subscriptionId, tenantDn);

            // after we get the l3extNet name and its parent name search for a matching entry in our list
            Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo extNetEpgApp = (from a in fvRsConsIfList
                                                                             where a.L3extOutDn.Equals(epgExtInfo.L3extOutDn)
                                                                             select a).SingleOrDefault();

            if (extNetEpgApp != null)
                return extNetEpgApp;

            // App-level key, for example "uni/tn-t1|a" for TenantDn "uni/tn-t1" and ApplicationDn
            // "a". It is computed, and can throw on duplicates, before the EPG-level match is
            // tried.
            var appOnlyDn = epgExtInfo.TenantDn + "|" + epgExtInfo.ApplicationDn;
            var epgFilter = (from a in fvRsConsIfList
                             where a.ApplicationDn.Equals(appOnlyDn)
                             select a).SingleOrDefault();

            // EPG-level key, for example "uni/tn-t1|a|e".
            Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo extNetEpgAppEpg = (from a in fvRsConsIfList
                                                                                where a.ApplicationEPGDn.Equals(epgExtInfo.TenantDn + "|" + epgExtInfo.ApplicationDn + "|" + epgExtInfo.EpgDn)
                                                                                select a).SingleOrDefault();

            if (extNetEpgAppEpg != null)
            {
                return extNetEpgAppEpg;
            }

            // External FW services: contract name hardcoded says "Permit_All" -- its a common hardcoded variable which is used everywhere.
            // If you intend to change this....then change it in all places

            if (epgFilter != null)
            {
                //basically our epg is using a vzAny contract with permit-all filter name, nothing to emulate...
                Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo ePGExtInfo = fvRsConsIfList[0];
                ePGExtInfo.L3extOutDn = epgExtInfo.L3extOutDn;
                ePGExtInfo.L3extOutName = epgExtInfo.L3extOutName;
                ePGExtInfo.ExtNetDn = epgExtInfo.ExtNetDn;
                ePGExtInfo.ExtNetEpgDN = epgExtInfo.ExtNetEpgDN;
                ePGExtInfo.ContractName = Calranex.ACI.WAP.ApiClient.DataContracts.EPGExtInfo.PERMIT_ALL_CONTRACT;
                return ePGExtInfo;
            }
            else
            {
                // Null when the tenant has no attachments.
                return fvRsConsIfList.FirstOrDefault(); //if nothing found, return first item from list (pre-array item)
            }
        }


        /// <summary>
        /// Posts the NAT rule as the request body to the NAT URL.
        /// </summary>
        public async Task AddEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
        {
            Uri requestUrl;

            requestUrl = VersionUtil.GetApiConnector().BuildCreateNATApiUrl(subscriptionId);
            await PostAsync<EPG_NAT_Rule>(requestUrl, natRule);
        }
        public async Task RemoveEPGNATRule(string subscriptionId, EPG_NAT_Rule natRule)
        {
            Uri requestUrl;

            requestUrl = VersionUtil.GetApiConnector().BuildCreateNATApiUrl(subscriptionId);
            // Removal reuses the NAT URL and sends the rule through DeleteRequestAsync.
            await DeleteRequestAsync(requestUrl, natRule);
        }
        public async Task<List<EPG_NAT_Rule>> ListEPGNATRules(string subscriptionId, EPG_NAT_Rule natRule)
        {
            Uri requestUrl;

            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            // All NAT rules from the collection response are returned; a null response throws
            // because imdata is read directly.
            EPG_NAT_RuleList epgNatRuleList = await GetAsync<EPG_NAT_RuleList>(requestUrl);

            return Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule.CreateList(epgNatRuleList.imdata);
        }
        /// <summary>
        /// Adds an FindEpgDNLB descriptor with devType "existing" to the caller's configuration
        /// object, so the argument is modified, and then posts it to the load-balancing URL.
        /// </summary>
        public async Task AddEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            Uri requestUrl;
            FindEpgDNLB epgDn = new FindEpgDNLB()
            {
                EpgName = LBVirtSvr.EPGName,
                ApplicationName = LBVirtSvr.ApplicationName,
                devType = "existing"
            };

            LBVirtSvr.FindEpgDNLB = epgDn;
            requestUrl = VersionUtil.GetApiConnector().BuildCreateLoadBalancingApiUrl(subscriptionId);

            await PostAsync(requestUrl, LBVirtSvr);
        }
        public async Task RemoveEPGLBVirtualServer(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            Uri requestUrl;

            requestUrl = VersionUtil.GetApiConnector().BuildCreateLoadBalancingApiUrl(subscriptionId);
            // Deletes with the same load-balancing URL and the configuration as the body.
            await DeleteAsync(requestUrl, LBVirtSvr);
        }
        /// <summary>
        /// Parses every LB configuration in the collection and keeps those whose application and
        /// EPG names both equal the given ones.
        /// </summary>
        public async Task<List<LBConfiguration>> ListEPGLBVirtualServers(string subscriptionId, LBConfiguration LBVirtSvr)
        {
            Uri requestUrl;

            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            LBConfigurationList lbConfigList = await GetAsync<LBConfigurationList>(requestUrl);

            return Calranex.ACI.WAP.ApiClient.DataContracts.EPG_NAT_Rule.CreateLBList(lbConfigList.imdata)
                .Where(l => l.ApplicationName == LBVirtSvr.ApplicationName && l.EPGName == LBVirtSvr.EPGName).ToList();
        }

        /// <summary>
        /// Returns the first VRF DN from the ctx lookup for the tenant, application and EPG. An
        /// empty result throws on [0].
        /// </summary>
        public async Task<string> GetCtxDnFromEpgInfo(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            Uri requestUrl;
            requestUrl = VersionUtil.GetApiConnector().BuildCtxLookupUrl(subscriptionId, epgExtInfo.TenantDn, epgExtInfo.ApplicationDn, epgExtInfo.EpgDn);
            List<string> ctxList = await VersionUtil.GetApiConnector().PostRequestAsync<List<string>>(requestUrl);
            return ctxList[0];
        }

        public async Task GrantPublicIPAddress(string subscriptionId, string vrfDn, EPGExtInfo epgExtInfo)
        {
            Uri requestUrl;

            // The request is built inactive, bound to the VRF DN and the EPG's external-network
            // info, and posted to the collection URL.
            var ipRequest = new PublicIPAddress()
            {
                IsActive = false,
                IntfIpAddr = "1.2.3.4",
                subnetMask = "255.255.255.0",
                ExtEpgInfo = epgExtInfo,
                VrfName = vrfDn
            };

            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            await PostAsync<PublicIPAddress>(requestUrl, ipRequest);
        }

        /// <summary>
        /// Clears userSetLB and sets the VRF on the caller's object, then posts it (a POST, not a
        /// DELETE), so the argument is modified.
        /// </summary>
        public async Task RevokePublicIPAddress(string subscriptionId, string vrf, PublicIPAddress ipAddress)
        {
            Uri requestUrl;
            ipAddress.userSetLB = "";
            ipAddress.VrfName = vrf;

            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            await PostAsync<PublicIPAddress>(requestUrl, ipAddress);
        }

        public async Task<List<PublicIPAddress>> ListPublicIPAddresses(string subscriptionId, string vrfDn)
        {
            Uri requestUrl;
            requestUrl = VersionUtil.GetApiConnector().BuildQueryCollectionApiUrl(subscriptionId);
            PublicIPAddressList publicIpPoolList = await GetAsync<PublicIPAddressList>(requestUrl);
            // Keeps only entries whose VrfName exactly equals vrfDn.
            return PublicIPAddress.CreateList(publicIpPoolList.imdata).Where(p => p.VrfName == vrfDn).ToList();
        }

        /// <summary>
        /// Copies the external-network fields of epgInfo onto an EPGExtInfo keyed by the given
        /// tenant, app and EPG. It looks up the VRF and returns the PublicIPAddr of each free entry
        /// in that VRF's public IP pool, or an empty list when none are free.
        /// </summary>
        public async Task<List<string>> ListLBMethods(string subscriptionId, string tenant, string app, string epg, EPGExtInfo epgInfo)
        {
            Uri requestUrl;
            EPGExtInfo newExtInfo = new EPGExtInfo()
            {
                TenantDn = tenant,
                ApplicationDn = app,
                EpgDn = epg
            };
            newExtInfo.L3extOutDn = epgInfo.L3extOutDn;
            newExtInfo.L3extOutName = epgInfo.L3extOutName;
            newExtInfo.ExtNetDn = epgInfo.ExtNetDn;
            newExtInfo.ExtNetEpgDN = epgInfo.ExtNetEpgDN;
            newExtInfo.CIDR = epgInfo.CIDR;

            requestUrl = VersionUtil.GetApiConnector().BuildCtxLookupUrl(subscriptionId, newExtInfo.TenantDn, newExtInfo.ApplicationDn, newExtInfo.EpgDn);
            List<string> ctxList = await VersionUtil.GetApiConnector().PostRequestAsync<List<string>>(requestUrl);

            // Only the first VRF from the lookup is used; an empty lookup throws.
            List<PublicIPAddress> publicIpPoolList = await ListPublicIPAddresses(subscriptionId, ctxList[0]);

            var logger = Logger.GetInstance("DEFAULT");
            logger.LogInfo("Tenant Info {0} {1} {2} {3}", tenant, app, epgInfo.L3extOutDn, epgInfo.ExtNetEpgDN);
            logger.LogInfo("Public IP Pool contents {0}", publicIpPoolList);
            List<PublicIPAddress> availableList = PublicIPAddress.FilterFreeEntriesInList(publicIpPoolList);
            logger.LogInfo("{0} free entries available from Public IP pool", availableList.Count);
            List<string> retList = new List<string>();
            if (availableList.Count > 0)
            {
                retList = availableList.Select(p => p.PublicIPAddr).ToList();
            }
            return retList;
        }

        /// <summary>
        /// Returns the raw string from a GET of "uni/tn-mgmt/out-l3ext/instP-{ExtNetDn}.json"; for
        /// ExtNetDn "web" the path ends "instP-web.json".
        /// </summary>
        public async Task<string> IsSharedServicesSupported(string subscriptionId, EPGExtInfo epgExtInfo)
        {
            var epgInfoStr = epgExtInfo.TenantDn.Replace("uni/tn-", "");
            epgInfoStr = epgInfoStr + "|" + epgExtInfo.ApplicationDn + "|" + epgExtInfo.ExtNetDn;
            string response = await VersionUtil.GetApiConnector().GetRequestAsync<string>(subscriptionId, "uni/tn-mgmt/out-l3ext/instP-" + epgExtInfo.ExtNetDn + ".json");
            return response;
        }

        /// <summary>
        /// Used to format TCP/UDP/ICMP/ICMPv6 protocol values from INT values to strings expected by the APIC.
        /// </summary>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public static string GetApicProtocol(string protocol)
        {
            string protocolStr = protocol;
            if (!string.IsNullOrEmpty(protocol))
            {
                int protocolNum = 0;
                if (int.TryParse(protocol, out protocolNum))
                {
                    if (protocolNum == (int)System.Net.Sockets.ProtocolType.Tcp)
                    {
                        protocolStr = "tcp";
                    }
                    else if (protocolNum == (int)System.Net.Sockets.ProtocolType.Udp)
                    {
                        protocolStr = "udp";
                    }
                    else if (protocolNum == (int)System.Net.Sockets.ProtocolType.Icmp)
                    {
                        protocolStr = "icmp";
                    }
                    else if (protocolNum == (int)System.Net.Sockets.ProtocolType.IcmpV6)
                    {
                        protocolStr = "icmpv6";
                    }
                }
            }
            return protocolStr;
        }

        #region Private Helper Methods
        /// <summary>
        /// Each wrapper resolves the connector through VersionUtil.GetApiConnector() at call time
        /// and only forwards the request and its result.
        /// </summary>
        private async Task<T> GetAsync<T>(System.Uri requestUrl)
        {
            var response = await VersionUtil.GetApiConnector().GetRequestAsync<T>(requestUrl);
            return response;
        }
        /// <summary>
        /// Typed variant that returns the connector's deserialised response of type R for a body of
        /// type T.
        /// </summary>
        private async Task<R> PostAsync<R, T>(System.Uri requestUrl, T content)
        {
            var response = await VersionUtil.GetApiConnector().PostRequestAsync<R, T>(requestUrl, content);
            return response;
        }

        private async Task PostAsync<T>(System.Uri requestUrl, T content)
        {
            await VersionUtil.GetApiConnector().PostRequestAsync<T>(requestUrl, content);
        }
        private async Task PutAsync<T>(System.Uri requestUrl, T content)
        {
            await VersionUtil.GetApiConnector().PutRequestAsync<T>(requestUrl, content);
        }
        #endregion
    }
}
