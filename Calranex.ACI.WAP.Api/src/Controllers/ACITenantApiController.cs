/*
 * Serves tenant Web API actions for ACI endpoints, endpoint groups, load-balancer settings and
 * shared services. Read actions typically resolve the subscription's APIC tenant through
 * PoliciesController, fetch APIC managed objects through ApicClient, index them in dictionaries
 * keyed by DN or MAC, and join them into data contracts. Write actions validate before handing off
 * to PoliciesController: EPG deletion refuses EPGs that still have contracts, shared services or
 * attached VMs, and EPG creation rejects IPv4 subnets that clash within the VRF. Several actions
 * delegate to static workers that do not touch the HTTP request.
 */
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.vLeaf.Contracts;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts;
using Microsoft.SystemCenter.VirtualMachineManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Web.Http.Dependencies;

namespace Calranex.ACI.WAP.Api.Controllers
{
    public partial class ACITenantApiController : ApiController
    {
        public static string PLAN_PROV_NAME = "AzurePack";

        /// <summary>
        /// Does nothing for a null or empty message. Otherwise it logs the function name and
        /// message joined with no separator, then aborts the request by throwing an
        /// HttpResponseException that carries a 404 Not Found response built from this controller's
        /// Request.
        /// </summary>
        private void ReportError(string FunctionName, string ErrorMessage)
        {
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                Logger.Writeline("Error: " + FunctionName + ErrorMessage);
                var pCheck = this.Request.CreateErrorResponse(HttpStatusCode.NotFound, ErrorMessage);
                throw new HttpResponseException(pCheck);
            }
        }

        /// <summary>
        /// Logs the exception's message followed by its full ToString text. The function name is
        /// prepended to the format string itself, so it is written immediately before the word
        /// failed.
        /// </summary>
        private void LogException(string FunctionName, Exception e)
        {
            string ExceptionLog = string.Format(FunctionName + "failed due to exception {0} \n {1}", e.Message, e.ToString());
            Logger.Writeline(ExceptionLog);
        }

        public static string FindIpFromCep(imdataFvCEp cep)
        {
            string strIp = string.Empty;
            if (cep.fvIp != null)
            {
                foreach (imdataFvCEpFvIp ip in cep.fvIp)
                {
                    if (!string.IsNullOrEmpty(ip.addr) && !ip.addr.StartsWith("169.254"))
                    {
                        if (string.IsNullOrEmpty(strIp))
                            strIp = ip.addr;
                        else
                            strIp += ";" + ip.addr; 
                    }                            
                }
            }
            return strIp;
        }

        #region Endpoint APIs
        /// <summary>
        /// Lists the VMM-learned endpoints of the subscription's APIC tenant, naming each by the VM
        /// that owns its MAC in the tenant's VMM domain and controller. Endpoints whose MAC matches
        /// no VM are left out. Returns an empty list when the domain or controller name cannot be
        /// resolved or when the tenant has no endpoints. Other failures are logged and rethrown.
        /// </summary>
        [HttpGet]
        public List<Calranex.ACI.WAP.ApiClient.DataContracts.Endpoint> ListEndpoints(string subscriptionId) 
        {
            List<Calranex.ACI.WAP.ApiClient.DataContracts.Endpoint> endPoints = new List<Calranex.ACI.WAP.ApiClient.DataContracts.Endpoint>();
            Logger.Writeline("<====== GetEndpoints for {0} ======>", subscriptionId);
            try
            {
                string apicTenantName = PoliciesController.GetApicTenantName(subscriptionId);
                string vmmDomainDn = PoliciesController.GetVmmDomainForCachedTenant(subscriptionId);
                string vmmDomainName = string.Empty;

                Dictionary<string, string> VMMMacs = new Dictionary<string, string>();
                // Derives the short domain name from the cached domain DN, because the compVm
                // query below is given the name, not the DN.
                Utils.GetDomNameFromDomDn(vmmDomainDn,out vmmDomainName);
                string vmmCtrlrName = PoliciesController.GetVmmCtrlrNameForCachedTenant(subscriptionId);

                if (string.IsNullOrEmpty(vmmDomainName) || string.IsNullOrEmpty(vmmCtrlrName))
                {
                    string Errmessage = "Unable to find associated APIC Domain/Controller for Subscription: " + subscriptionId;
                    Logger.Writeline(Errmessage);
                    return endPoints;
                }

                var tenantEps = ApicClient.GetTenantEndpointsFromApic(apicTenantName);

                imdata vmmEps = null;

                // The VM inventory query is skipped when the tenant has no endpoints, since there
                // would be nothing to match it against.
                if (tenantEps.Items != null && tenantEps.Items.Count() > 0)
                {
                    
                    vmmEps = ApicClient.GetAllCompVmFromApic(vmmDomainName, vmmCtrlrName);

                    if (vmmEps.Items.Count() > 0)
                    {
                        foreach (imdataCompVm compVm in vmmEps.Items)
                        {
                            if (compVm.compVNic != null && compVm.compVNic.Count() > 0)
                            {
                                foreach (imdataCompVmCompVNic compVnic in compVm.compVNic)
                                {
                                    // Builds the MAC-to-VM-name map from every vNIC that has both
                                    // a MAC and a VM name.
                                    if (string.Compare(compVnic.mac, String.Empty) != 0 && string.Compare(compVm.name, String.Empty) != 0)
                                    {
                                        try
                                        {
                                            // Dictionary.Add throws ArgumentException on a
                                            // duplicate key. Swallowing it means the first VM seen
                                            // for a MAC keeps the entry and later VMs with the
                                            // same MAC are ignored.
                                            VMMMacs.Add(compVnic.mac, compVm.name);
                                        }
                                        catch (ArgumentException)
                                        {
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Logger.Writeline("The compVm MO {0} has no compVNic children", compVm.dn);
                            }
                        }
                    }

                    foreach (imdataFvCEp cep in tenantEps.Items)
                    {
                        Logger.Writeline("{0} ===== {1} ==== {2} ", cep.dn, cep.mac, cep.ip);

                        // Only endpoints whose lcC mentions vmm, compared case-insensitively, are
                        // reported. All others are skipped without logging.
                        if (cep.lcC.IndexOf("vmm", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string strIpsList = FindIpFromCep(cep);
                            try
                            {
                                string epgName = null;
                                string apName = null;
                                string tName = null;
                                string vmName = string.Empty;

                                // The endpoint DN is split into EPG, application profile and
                                // tenant names. The tenant part becomes the endpoint's
                                // subscriptionId field.
                                Utils.ParseCEpDn(cep.dn, out epgName, out apName, out tName);

                                Calranex.ACI.WAP.ApiClient.DataContracts.Endpoint newEp = new Calranex.ACI.WAP.ApiClient.DataContracts.Endpoint();
                                newEp.subscriptionId = tName;
                                newEp.ApName = apName;
                                newEp.EpgName = epgName;
                                newEp.MacAddress = cep.mac;
                                newEp.IPAddress = strIpsList;
                                // TryGetValue leaves vmName null on a miss, so an endpoint with no
                                // matching VM reaches the continue and is not added.
                                VMMMacs.TryGetValue(cep.mac, out vmName);
                                if (string.IsNullOrEmpty(vmName))
                                    continue;

                                newEp.Name = vmName;
                                endPoints.Add(newEp);
                            }
                            catch (Exception e)
                            {
                                // A DN that fails to parse drops only this endpoint; the loop goes
                                // on with the rest.
                                Logger.Writeline("Failed to parse cep {0}, exception {1}", cep.dn, e);

                            }
                        }
                        
                   }
                }
                
            }
            catch (Exception ex)
            {
                Logger.Writeline(ex);
                throw ex;
            }

            return endPoints;
            
        }
        #endregion

        #region EndPointGroup APIs

        /// <summary>
        /// Returns the EPGs bound to the bridge domain identified by bd.__PATH. Each EPG is filled
        /// with its VRF path, health, VLAN and isolation from the VMM view, application profile
        /// name, and the first subnet's address pool and DNS/WINS settings. The result is empty
        /// when no fvRsBd in the tenant targets that BD. Exceptions are logged and swallowed, so
        /// the caller may get a partial list.
        /// </summary>
        [HttpPost]
        public List<EndPointGroup> ListEndPointGroups(string subscriptionId, BD bd)
        {
            List<EndPointGroup> epgs = new List<EndPointGroup>();
            
            Dictionary<string, List<imdataFvRsBd>> DictFvRsBd = new Dictionary<string, List<imdataFvRsBd>>();

            string apicTenantName = PoliciesController.GetApicTenantName(subscriptionId);
            string vmmDomainDn = PoliciesController.GetVmmDomainForCachedTenant(subscriptionId);

            string vmmDomainName = string.Empty;
            Utils.GetDomNameFromDomDn(vmmDomainDn, out vmmDomainName);

            //<EpgDn, VmEpg>
            Dictionary<string, EndPointGroup> VmNetworks = PoliciesController.ListEndPointGroupsByVmmEpPD(vmmDomainName, apicTenantName);

            try
            {
                //All fvRsBd MOs in the tenant
                imdata fvRsBds = ApicClient.GetTenantRsBdFromApic(apicTenantName);

                // Groups the tenant's fvRsBd relations by target BD DN (tDn), so one lookup yields
                // every relation pointing at a given BD.
                if (fvRsBds != null && fvRsBds.Items != null)
                {
                    foreach (imdataFvRsBd fvRsBd in fvRsBds.Items)
                    {
                        if (!DictFvRsBd.ContainsKey(fvRsBd.tDn))
                        {
                            DictFvRsBd.Add(fvRsBd.tDn, new List<imdataFvRsBd>());
                        }

                        DictFvRsBd[fvRsBd.tDn].Add(fvRsBd);
                    }
                }

                // When no relation targets this BD, EPG and BD details are never fetched and the
                // empty list is returned.
                if (DictFvRsBd.ContainsKey(bd.__PATH))
                {
                    Dictionary<string, imdataFvAEPg> dictDnEpgs = new Dictionary<string, imdataFvAEPg>();

                    imdata imdataEpgs = ApicClient.GetTenantEpgsDetailsFromApic(apicTenantName);
                    imdata imdataBds = ApicClient.GetTenantBDbyDnFromApic(bd.__PATH);

                    foreach (imdataFvAEPg epg in imdataEpgs.Items)
                    {
                        // Keys are the EPG DN plus /rsbd so they match fvRsBd.dn, the DN of the
                        // relation object under its EPG. For example, an EPG DN X becomes X/rsbd.
                        // Add throws if two EPGs share a DN, and the outer catch then logs it.
                        dictDnEpgs.Add(epg.dn + "/rsbd", epg);
                    }

                    List<imdataFvRsBd> fvRsBdList = new List<imdataFvRsBd>();
                    if (DictFvRsBd.TryGetValue(bd.__PATH, out fvRsBdList))
                    {
                        foreach (imdataFvRsBd fvRsBd in fvRsBdList)
                        {
                            EndPointGroup myepg = new EndPointGroup();
                            imdataFvAEPg epg = null;
                            if (dictDnEpgs.TryGetValue(fvRsBd.dn, out epg))
                            {
                                if (imdataBds != null && imdataBds.Items != null)
                                {
                                    foreach (imdataFvBD fvBd in imdataBds.Items)
                                    {
                                        // Only the first BD returned and its first fvRsCtx are
                                        // read. The loop breaks at once, so __CTX_PATH holds that
                                        // context's DN.
                                        imdataFvRsCtx fvRsCtx = fvBd.fvRsCtx[0];
                                        myepg.__CTX_PATH = fvRsCtx.tDn;
                                        break;
                                    }
                                }

                                myepg.Name = epg.name;
                                myepg.PlanId = bd.PlanId;
                                myepg.SubscriptionId = bd.SubscriptionId;
                                myepg.TenantName = apicTenantName;
                                myepg.BDName = bd.Name;
                                // Health comes from the first healthInst child's current score,
                                // converted to text.
                                myepg.Health = epg.healthInst[0].cur.ToString();
                                EndPointGroup vmNet = null;
                                // VmNetworks is keyed by EPG DN and supplies VLAN and isolation
                                // only for EPGs that have a VMM network. Other EPGs keep the
                                // default values of those fields.
                                if (VmNetworks.TryGetValue(epg.dn, out vmNet))
                                {
                                    myepg.Vlan = vmNet.Vlan;
                                    myepg.IsolationEnforced = vmNet.IsolationEnforced;
                                }
                                myepg.__BD_PATH = bd.__PATH;
                                myepg.__PATH = epg.dn;
                                myepg.FeaturesSupported = 1u;

                                string aci_tname = null;
                                string aci_apname = null;
                                string aci_epgname = null;


                                // ApName is filled only when the EPG DN parses; the tenant and EPG
                                // parts of the parse are discarded.
                                bool success = Utils.ParseEpgDn(myepg.__PATH, out aci_tname, out aci_apname, out aci_epgname);
                                if (success)
                                {
                                    myepg.ApName = aci_apname;
                                }


                                // Subnet and address-pool settings come only from the first
                                // fvSubnet and its first fvCepNetCfgPol. Any additional subnets
                                // are not reported.
                                if (epg.fvSubnet != null && epg.fvSubnet[0] != null)
                                {
                                    myepg.Subnet = epg.fvSubnet[0].ip;
                                    if (epg.fvSubnet[0].fvCepNetCfgPol != null && epg.fvSubnet[0].fvCepNetCfgPol[0] != null)
                                    {
                                        myepg.StartIP = epg.fvSubnet[0].fvCepNetCfgPol[0].startIp;
                                        myepg.EndIP = epg.fvSubnet[0].fvCepNetCfgPol[0].endIp;
                                        myepg.DnsServers = epg.fvSubnet[0].fvCepNetCfgPol[0].dnsServers;
                                        myepg.DnsSearchSuffix = epg.fvSubnet[0].fvCepNetCfgPol[0].dnsSearchSuffix;
                                        myepg.DnsSuffix = epg.fvSubnet[0].fvCepNetCfgPol[0].dnsSuffix;
                                        myepg.WinsServers = epg.fvSubnet[0].fvCepNetCfgPol[0].winsServers;
                                    }
                                }

                            }

                            epgs.Add(myepg);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Writeline("ListEndPointGroups failed with an error: {0}", e);
                
            }

            return epgs;
        }
        /// <summary>
        /// List all the EPGs in a tenant
        /// Ideally we should filter the EPGs returned
        /// This is retained for backward compatibility
        /// </summary>
        /// <param name="subscriptionId"> SubscriptionId representing the tenant</param>
        /// <returns></returns>
        [HttpGet]
        public List<EndPointGroup> ListEndPointGroups(string subscriptionId)
        {
            return ListEndPointGroupsInt(subscriptionId);
        }

        /// <summary>
        /// Static, so it can list a subscription's EPGs without a controller instance. It only logs
        /// and delegates to PoliciesController.
        /// </summary>
        internal static List<EndPointGroup> ListEndPointGroupsInt(string subscriptionId)
        {

            Logger.Writeline("<=== ListEndPointGroups ===>");
            return PoliciesController.ListEndPointGroups(subscriptionId);
        }

        /// <summary>
        /// Asks APIC to remove all services of the subscription's tenant. It does this by sending a
        /// polUni rooted at uni that contains only that tenant, with DN uni/tn- followed by the
        /// tenant name. Any failure, including the tenant name lookup, is logged and not rethrown.
        /// </summary>
        public static void DeleteAllTenantServices(string subscriptionId)
        {
            try
            {
                string apicTenantName = PoliciesController.GetApicTenantName(subscriptionId);

                polUniFvTenant tenant = new polUniFvTenant();
                tenant.name = apicTenantName;
                tenant.dn = "uni/tn-" + tenant.name;

                ApicClient.DelAllTenantServicestUpdate(new polUni() { dn = "uni", fvTenant = new polUniFvTenant[] { tenant } });
                
            }
            catch (Exception e)
            {
                Logger.Writeline("DeleteAllTenantServices: Tenant services cleanup failed. {0}", e.ToString());
            }

        }

        /// <summary>
        /// Validates and then deletes an EPG. The checks run in this order: subscription and EPG
        /// present, application profile is default, no shared-service opt-ins or firewall contracts
        /// among the EPG's children, and no VMs attached through its VMM network. Only when Action
        /// equals delete, ignoring case, is the EPG disconnected from external networks and
        /// removed. Any other Action runs the checks and stops.
        /// </summary>
        [HttpPut]
        public void DeleteEndpointGroup(string subscriptionId, EndPointGroup endPointGroup)
        {
            Logger.Writeline("<=== DeleteEndpointGroup ===>");

            if (string.IsNullOrWhiteSpace(subscriptionId))
                PoliciesController.HandleWebException("SubscriptionId cannot be null");

            if(endPointGroup == null)
                PoliciesController.HandleWebException("Endpointgroup cannot be null");
            
            // An empty ApName is treated as the default profile. Any other name is rejected, so
            // only EPGs under default can be removed here.
            if (string.IsNullOrEmpty(endPointGroup.ApName))
                endPointGroup.ApName = "default";

            if (endPointGroup.ApName != "default")
                PoliciesController.HandleWebException("Unable to Remove APIC Endpoint Group: Application Profile is not default");

            string apicTenantName = PoliciesController.GetApicTenantName(subscriptionId);
            string epgDn = Utils.GetEpgDn(apicTenantName, endPointGroup.ApName, endPointGroup.Name);

            var children = ApicClient.GetChildren(epgDn);
            if (children.Items != null)
            {
                string errorMsg = string.Empty;
                // Each child is tested against three types; a single object matches at most one of
                // the casts.
                foreach (var child in children.Items as object[])
                {
                    var splAf = child as imdataFvOptedPlanSrvc;
                    if (splAf != null)
                    {
                        // A srvcDn containing this tenant's name is reported as a provided
                        // service, and any other as a consumed one. Because this is a substring
                        // test, a tenant whose name occurs inside another DN is also counted as
                        // the provider.
                        if (splAf.srvcDn.Contains(apicTenantName))
                        {
                            errorMsg = string.Format("EPG is a provider of shared service {0}", splAf.srvcDn);
                        }
                        else
                        {
                            errorMsg = string.Format("EPG is a consumer of shared service {0}", splAf.srvcDn);
                        }
                        PoliciesController.HandleWebException(errorMsg);
                    }

                    var pol = child as imdataFvRsProv;
                    if (pol != null)
                    {
                        errorMsg = string.Format("EPG is a provider of a firewall rule {0}", pol.tnVzBrCPName);
                        PoliciesController.HandleWebException(errorMsg);
                    }

                    var cons = child as imdataFvRsConsIf;
                    if (cons != null)
                    {
                        // Consumed contract interfaces whose name starts with the L3Ext prefix are
                        // tolerated and only logged. Every other consumed interface blocks
                        // deletion.
                        if (!string.IsNullOrEmpty(cons.tnVzCPIfName) && cons.tnVzCPIfName.StartsWith(Abbreviation.L3ExtPrefix))
                        {
                            Logger.Writeline("Ignoring L3Ext consumer {0}", cons.tnVzCPIfName);
                        }
                        else
                        {
                            errorMsg = string.Format("EPG is a consumer of a firewall rule {0}", cons.tnVzCPIfName);
                            PoliciesController.HandleWebException(errorMsg);
                        }
                    }
                 }
            }

            VmmDomain vmmDomain = PoliciesController.GetVmmDomainForSubscription(subscriptionId);
            
            // When no VMM domain is found for the subscription, the attached-VM check is skipped.
            if (vmmDomain != null)
            {
                if (vmmDomain.EndPointGroupHasVmAttached(subscriptionId, apicTenantName, endPointGroup))
                {
                    var msg = string.Format("Virtual Machines are currently using the VMNetwork associated with this EPG. Detach all Virtual Machines from the VMNetwork before deleting this EPG.");
                    PoliciesController.HandleWebException(msg);
                }
            } 

            if (string.Compare("delete", endPointGroup.Action, true) == 0)
            {
                // An EPG that has an external-network services mode is disconnected from that
                // network first, before PoliciesController deletes the EPG itself.
                EPGExtInfo extInfo = GetEPGExtNetInfo(subscriptionId, apicTenantName, endPointGroup.ApName, endPointGroup.Name);
                if (!string.IsNullOrEmpty(extInfo.ServicesMode))
                {
                    DisconnectEPGFromExtNet(subscriptionId, extInfo);
                }

                Logger.Writeline(string.Format("Delete Epg {0}, AP {1} Subscription {2}", endPointGroup.Name, endPointGroup.ApName, endPointGroup.SubscriptionId));
                // PoliciesController receives a 200 OK response built from this request along with
                // the EPG.
                PoliciesController.DeleteEndpointGroup(endPointGroup, this.Request.CreateResponse(HttpStatusCode.OK));
            }
        }

        /// <summary>
        /// Validates a new EPG and passes it, with a 200 OK response, to PoliciesController. For an
        /// IPv4 subnet it rejects three cases: overlaps with other BDs in the same VRF as the EPG's
        /// BD, a changed subnet for an existing EPG of the same name, and overlaps with EPG subnets
        /// in those BDs. An empty or IPv6 subnet skips all of these checks.
        /// </summary>
        [HttpPost]
        public void CreateEndPointGroup(EndPointGroup endPointGroup)
        {
            Logger.Writeline("Create Endpoint group has been called");
            if (endPointGroup == null)
                PoliciesController.HandleWebException("endPointGroup cannot be null");

            if (string.IsNullOrEmpty(endPointGroup.AccountName))
                PoliciesController.HandleWebException("AccountName cannot be null");

            // Unlike the other checks, a blank SubscriptionId throws ArgumentNullException
            // directly.
            if (string.IsNullOrWhiteSpace(endPointGroup.SubscriptionId)) throw new ArgumentNullException("subscriptionId", "SubscriptionId is NULL");
            
            Logger.Writeline("Subscription: {0} ", endPointGroup.SubscriptionId);

            //Fail the EPG creation operation if EPG and BD subnet do not match.
            string subnetAddress = string.Empty; string subnetMask = string.Empty;
            System.Net.IPAddress epgIP = null;
            Boolean restrictEpgSubnetCreation = false;
            string failureReason = string.Empty;
            if(!string.IsNullOrEmpty(endPointGroup.Subnet))
            {
                // The subnet text is split into address and mask. IPAddress.Parse then throws
                // FormatException on an address that is not a valid IP literal.
                Utils.SplitSubnetAndMask(endPointGroup.Subnet, out subnetAddress, out subnetMask);
                epgIP = System.Net.IPAddress.Parse(subnetAddress);
            }
            
            if (epgIP != null && epgIP.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                ushort epgMask = ushort.Parse(subnetMask);

                uint epgSubnetPrefix = BitConverter.ToUInt32(IPAddress.Parse(subnetAddress).GetAddressBytes().Reverse().ToArray(), 0);

                List<BDSubnet> bdSubnets = ListBDSubnets(endPointGroup.SubscriptionId, "tenant");
                // parentBD is the tenant BD named in the request. Every BD with the same Ctx, the
                // parent included, is collected into parentTenantBDList for the EPG checks below,
                // and every other BD in that Ctx is tested for overlap with the new subnet.
                BDSubnet parentBD = bdSubnets.Find(x => string.Equals(x.BDName, endPointGroup.BDName));
                List<string> parentTenantBDList = new List<string>();
                foreach (BDSubnet bd in bdSubnets)
                {
                    if (string.Equals(parentBD.Ctx, bd.Ctx))
                    {
                        //Second check on BD subnet overlap.
                        parentTenantBDList.Add(bd.BDName);
                        if (!string.Equals(parentBD.BDName, bd.BDName))
                        {
                            if (CheckNetworkOverlap(epgSubnetPrefix, epgMask, bd.Subnet))
                            {
                                string err = string.Format("Validation Failure: subnet {0} overlaps with BD {1}", bd.Subnet, bd.BDName);
                                Logger.Writeline(err);
                                PoliciesController.HandleWebException(err);
                            }
                        }
                    }
                }

                //Second check on EPG subnet overlap.
                try
                {
                    //Excercise to list all the EPG subnets across all VRFs.
                    List<EpgSubnet> tenantEpgSubnets = ListEpgSubnets(endPointGroup.SubscriptionId);

                    // Only EPG subnets under BDs of the same VRF are considered; subnets in other
                    // VRFs may overlap freely.
                    foreach (EpgSubnet epgSubInfo in tenantEpgSubnets)
                    {
                        if (parentTenantBDList.Contains(epgSubInfo.BDName))
                        {
                            //EPG AS can be auto-created w/o preset subnet.
                            if ((endPointGroup.Name == epgSubInfo.EpgName) && (string.Compare(epgSubInfo.Subnet,string.Empty) !=0) &&(epgSubInfo.Subnet != endPointGroup.Subnet))
                            {
                                // An existing EPG with the same name and a non-empty, different
                                // subnet blocks the request, so a subnet cannot be changed through
                                // creation. An existing EPG without a subnet is allowed.
                                restrictEpgSubnetCreation = true;
                                failureReason = string.Format("Validation Failure: New subnet {0} does not match exisiting subnet {1}", endPointGroup.Subnet, epgSubInfo.Subnet);
                                Logger.Writeline(failureReason);
                                PoliciesController.HandleWebException(failureReason);
                            }
                            Logger.Writeline("EpgName: {0}, EpgSubnet:{1}", epgSubInfo.EpgName, epgSubInfo.Subnet);
                            // The overlap test runs for every EPG in those BDs, including one with
                            // the same name as the new EPG.
                            if (CheckNetworkOverlap(epgSubnetPrefix, epgMask, epgSubInfo.Subnet))
                            {
                                restrictEpgSubnetCreation = true;
                                failureReason = string.Format("Validation Failure: subnet {0} overlaps with Network {1}", epgSubInfo.Subnet, epgSubInfo.EpgName);
                                Logger.Writeline(failureReason);
                                PoliciesController.HandleWebException(failureReason);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // If HandleWebException throws inside the try, this catch receives that
                    // exception. restrictEpgSubnetCreation separates the two cases: a validation
                    // failure has its stored reason reported again, while any other exception is
                    // reported with its full text.
                    string failureMsg = string.Empty;
                    if (restrictEpgSubnetCreation)
                    {
                        failureMsg = failureReason;
                    }
                    else
                    {
                        failureMsg = string.Format("Validation Failure with Exception:{0}", e);
                    }
                    Logger.Writeline(failureMsg);
                    PoliciesController.HandleWebException(failureMsg);
                }
            }

            Logger.Writeline(string.Format("Called by Account Name {0}", endPointGroup.AccountName));
            PoliciesController.CreateEndPointGroup(endPointGroup, this.Request.CreateResponse(HttpStatusCode.OK));

        }
        #endregion

        #region LBConfiguration APIs

        /// <summary>
        /// GetLBConfigurations (used by the current azure pack resource provider)
        /// </summary>
        /// <param name="subscriptionId">Tenant Subscription Id</param>
        /// <returns></returns>
        [HttpGet]
        public List<LBConfiguration> GetLBConfigurations(string subscriptionId)
        {
            // Delegates to the static worker, which needs no controller instance or request.
            return GetLBConfigurationsEx(subscriptionId); 
        }

        /// <summary>
        /// Builds one LBConfiguration for each load-balancer config under each orchestration-info
        /// object of the tenant. Server IPs come from the tenant's client endpoints, grouped by the
        /// EPG DN derived from each endpoint DN. Exceptions are logged and rethrown.
        /// </summary>
        public static List<LBConfiguration> GetLBConfigurationsEx(string subscriptionId)
        {
            Logger.Writeline("<==== Call to GetLBConfigurations ====>");
            List<LBConfiguration> lbConfigs = new List<LBConfiguration>();
            try
            {
                Dictionary<string, string> epgIPsMap = new Dictionary<string, string>();
                Dictionary<string, List<string>> epgIPlistMap = new Dictionary<string, List<string>>();
                string tenantName = PoliciesController.GetApicTenantName(subscriptionId);
                var eps = ApicClient.GetTenantEndpointsFromApic(tenantName);
                if (eps.Items != null)
                {
                    foreach (imdataFvCEp cep in eps.Items as object[])
                    {
                        string epgDn = Utils.GetEpgDnFromCEpDn(cep.dn);
                        string ip = FindIpFromCep(cep);
                        if (!epgIPsMap.ContainsKey(epgDn))
                        {
                            epgIPsMap.Add(epgDn, ip);
                        }
                        else
                        {
                            epgIPsMap[epgDn] = epgIPsMap[epgDn] + ";" + ip;
                        }

                        if (!epgIPlistMap.ContainsKey(epgDn))
                        {
                            epgIPlistMap.Add(epgDn, new List<string>());
                        }
                        epgIPlistMap[epgDn].Add(ip);
                    }
                }

                var orchsInfos = ApicClient.GetApicTenantOrchsInfo(tenantName);
                if (orchsInfos.Items != null)
                {
                    foreach (imdataFvOrchsInfo orchInfo in orchsInfos.Items as object[])
                    {
                        string epgDn = Utils.GetEpgDnFromFvOrchsInfo(orchInfo.dn);
                        string serverNames = string.Empty;
                        List<string> serverIPs = null;
                        // TryGetValue leaves both values null when the EPG has no endpoints, so
                        // Dips and DipsDisplay are null for that EPG.
                        epgIPsMap.TryGetValue(epgDn, out serverNames);
                        epgIPlistMap.TryGetValue(epgDn, out serverIPs);

                        string vip = orchInfo.vip;

                        var lbCfgs = ApicClient.GetLBEpgConfig(orchInfo.dn);
                        if (lbCfgs.Items != null)
                        {
                            foreach (imdataFvOrchsLBCfg lbCfg in lbCfgs.Items as object[])
                            {
                                // When the plan is empty, addrNsName is used as the plan id
                                // instead.
                                string planId = string.IsNullOrEmpty(orchInfo.plan) ? orchInfo.addrNsName : orchInfo.plan;

                                LBConfiguration lbConfiguration = new LBConfiguration();
                                lbConfiguration.subscriptionId = subscriptionId;
                                // EPG and application profile names are derived from the EPG DN.
                                // Port, protocol and monitor come from each config, and the VIP
                                // comes from the owning orchestration info.
                                lbConfiguration.EpgName = Utils.GetEpgRnFromDn(epgDn);
                                lbConfiguration.ApName = Utils.GetApRnFromEpgDn(epgDn);
                                lbConfiguration.Name = lbCfg.name;
                                lbConfiguration.PlanId = planId;
                                lbConfiguration.Port = lbCfg.port;
                                lbConfiguration.Protocol = lbCfg.prot;
                                lbConfiguration.Monitor = lbCfg.mntr;
                                lbConfiguration.Vip = vip;
                                lbConfiguration.Dips = serverIPs;
                                lbConfiguration.DipsDisplay = serverNames;

                                lbConfigs.Add(lbConfiguration);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Writeline("Failed to get LB Settings {0}", e);
                throw e;
            }

            return lbConfigs;
        }


        /// <summary>
        /// UpdateLBConfiguration (used by the current azure pack resource provider)
        /// </summary>
        /// <param name="subscriptionId">Tenant Subscription Id</param>
        /// <param name="lbConfiguration">the LBConfiguration to create</param>
        [HttpPost]
        public void UpdateLBConfiguration(string subscriptionId, LBConfiguration lbConfiguration)
        {
            UpdateLBConfigurationEx(subscriptionId, lbConfiguration); 
        }

        /// <summary>
        /// Converts the caller's protocol value in place to the form APIC expects before
        /// PoliciesController updates the configuration, so the passed object is changed even if
        /// the update fails. Errors are logged and rethrown.
        /// </summary>
        public static void UpdateLBConfigurationEx(string subscriptionId, LBConfiguration lbConfiguration)
        {
            Logger.Writeline("Call to CreateLBConfiguration");
            try
            {
                lbConfiguration.Protocol = ACIClient.GetApicProtocol(lbConfiguration.Protocol);

                PoliciesController.UpdateLBConfig(lbConfiguration);
            }
            catch (Exception e)
            {
                Logger.Writeline("CreateLBConfiguration threw an exception {0}", e);
                throw e;
            }
        }	
        #endregion
        #region Shared Services APIs

        [HttpGet]
        public List<TenantSharedService> GetConsumersForSharedServices(string subscriptionId, string srvcName)
        {
            string apicTenantName = PoliciesController.GetApicTenantName(subscriptionId);

            // The subscription is mapped to its APIC tenant here; the static worker takes the
            // tenant name directly.
            return GetConsumersForSharedServicesInt(apicTenantName, srvcName);
        }

        internal static List<TenantSharedService> GetConsumersForSharedServicesInt(string apicTenantName, string srvcName)
        {

            // Lists shared-service consumers from other tenants for a contract in this tenant.
            // siteDn is the contract's DN, built as uni/tn-, the tenant, /brc-, and the service
            // name.
            string siteDn = "uni/tn-" + apicTenantName + "/brc-" + srvcName;

            List<TenantSharedService> consumers = new List<TenantSharedService>();
            try
            {
                var optedIns = ApicClient.GetApicSharedSrvcConsumers(siteDn);
                if (optedIns.Items != null)
                {
                    foreach (imdataFvOptedPlanSrvc optedInSrvc in optedIns.Items as object[])
                    {
                        // Exclude consumers from same tenant
                        if(!optedInSrvc.dn.Contains("uni/tn-" + apicTenantName + "/"))
                        {
                            string planName = string.Empty;
                            string tenantName = string.Empty;
                            string epgName = string.Empty;

                            // The plan name parsed from the opt-in DN is the key used to look up
                            // the cached username and subscription id of the consuming tenant.
                            Utils.ParseTenantACIPlanSrvc(optedInSrvc.dn, out planName, out tenantName, out epgName);

                            string acctName = PoliciesController.GetUsernameForCachedTenant(planName);
                            string subscriptionsId = PoliciesController.GetSubscriptionIdForCachedTenant(planName);

                            TenantSharedService ss = new TenantSharedService(subscriptionsId, acctName);
                            ss.ContractDn = optedInSrvc.srvcDn;
                            ss.Name = optedInSrvc.name;
                            ss.EpgName = epgName;
                            ss.Description = optedInSrvc.name;
                            ss.Type = "Consumer";

                            consumers.Add(ss);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("GetConsumersForSharedServices threw an eception {0}", e);
                throw e;
            }

            return consumers;
        }

        /// <summary>
        /// Maps each filter entry returned for this tenant and service name to an ACIContractEntry
        /// holding the destination port range, protocol and name. SetDisplay is called only after
        /// those fields are set. Unlike the other read actions, this one has no exception handling,
        /// so APIC errors propagate unlogged.
        /// </summary>
        [HttpGet]
        public List<ACIContractEntry> GetAclsForSharedServices(string subscriptionId, string srvcName)
        {
            string apicTenantName = PoliciesController.GetApicTenantName(subscriptionId);

            List<ACIContractEntry> acls = new List<ACIContractEntry>();
           
            var aclInfos = ApicClient.GetApicEntriesFromFilter(apicTenantName, srvcName);
            if (aclInfos.Items != null)
            {
                foreach (imdataVzEntry filterEntry in aclInfos.Items as object[])
                {
                    ACIContractEntry inboundAcl = new ACIContractEntry();

                    inboundAcl.dFromPort = filterEntry.dFromPort;
                    inboundAcl.dToPort = filterEntry.dToPort;
                    inboundAcl.Protocol = filterEntry.prot;
                    inboundAcl.Name = filterEntry.name;
                    inboundAcl.SetDisplay();
                    acls.Add(inboundAcl);
                }
            }

            return acls;

        }
        #endregion

    }
}
