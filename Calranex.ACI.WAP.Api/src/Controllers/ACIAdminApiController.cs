/*
 * Exposes admin Web API actions that read and change fabric configuration on the APIC and on
 * Hyper-V hosts, mostly by querying through ApicClient and mapping the returned imdata items into
 * contract objects. Plan handling is the largest part: GetACIPlansInt builds ACIPlan objects from
 * vmmOrchsProvPlan objects and their children through PopulatePlanServices and GetVipUsage.
 * UpdateACIPlanEx and DeleteACIPlanInt first write or delete the plan's VIP address range under
 * the common tenant, then post a nested polUni tree for the plan itself. Opflex health is gathered
 * per host by checking the service status and, only when it is running, calling an HTTP endpoint
 * on port 17000 of that host. HA settings live in a registry value rather than on the APIC, and
 * PLAN_PROV_NAME is the one static value shared by the plan writers.
 */
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.IO;
using Calranex.ACI.vLeaf.Contracts;
using Calranex.ACI.SCVMM.Contracts;

namespace Calranex.ACI.WAP.Api.Controllers
{
    /// <summary>
    /// Holds no instance state, so each action reads fresh data from the APIC, the registry or the
    /// hosts on every request, and the static helpers can also be called from other controllers.
    /// </summary>
    public class ACIAdminApiController : ApiController
    {
        /// <summary>
        /// Provider name placed on the vmmOrchsProv node when a plan is created, updated or
        /// deleted; the plan is addressed under this provider, so both writers have to use the same
        /// value.
        /// </summary>
        public static string PLAN_PROV_NAME = "AzurePack";

        [HttpGet]
        public string GetApicversion()
        {
            Logger.Writeline("<====== GetApicversion ======>");
            // The firmware query is expected to return controller-running objects; only the first
            // one is read, because the loop returns on its first pass.
            imdata Moversion = ApicClient.GetApicFirmwareVersion();
            if (Moversion.Items != null)
            {
                foreach (var item in Moversion.Items)
                {
                    // The cast assumes the first item is an imdataFirmwareCtrlrRunning; an item of
                    // any other type throws InvalidCastException here instead of falling through
                    // to "Unknown".
                    imdataFirmwareCtrlrRunning ismDataCntrlRun = (imdataFirmwareCtrlrRunning)item;
                    return ismDataCntrlRun.version;
                }
            }
            // Reached when Items is null or empty, so callers get a readable placeholder rather
            // than null.
            return "Unknown";
        }

        [HttpGet]
        public List<EndPointGroup> GetTenantList()
        {
            Logger.Writeline("<====== GetTenantList ======>");
            // Passes an empty string to ListEndPointGroups and returns its list unchanged.
            return PoliciesController.ListEndPointGroups(string.Empty);
        }

        [HttpGet]
        public HAConfiguration GetHAConfiguration()
        {
            Logger.Writeline("<====== GetHAConfiguration ======>");
            HAConfiguration ipConfig = new HAConfiguration();
            // Registry.GetValue returns null when the key is missing and, because the default
            // passed is null, also when the value is missing, so a fresh install yields a
            // configuration whose ScvmmAddresses is null.
            ipConfig.ScvmmAddresses = (string)Registry.GetValue(ApicClient.ApicRegConnKey, ApicClient.SCVMMRegAddresses, null);
            return ipConfig;
        }

        [HttpPut, HttpPost]
        public void UpdateHAConfiguration(HAConfiguration HaConfiguration)
        {
            // Rejects null and empty lists; a string of only spaces passes this check and is
            // stored as an empty string once trimmed.
            if (string.IsNullOrEmpty(HaConfiguration.ScvmmAddresses))
            {
                string message = string.Format("Invalid HA configuration, scvmm list is empty");
                Logger.Writeline(message);
                PoliciesController.HandleWebException(message);
            }
            // The address list is stored as one trimmed REG_SZ string, the same value
            // GetHAConfiguration reads back.
            Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.SCVMMRegAddresses, HaConfiguration.ScvmmAddresses.Trim(), RegistryValueKind.String);
        }

        [HttpGet]
        public List<VlanNsUpdate> GetVlanNs()
        {
            Logger.Writeline("<====== GetVlanNs ======>");
            return PoliciesController.GetVlanNs();
        }

        [HttpPut]
        public void UpdateVlanNs(VlanNsUpdate VlanNs)
        {
            PoliciesController.UpdateVlanNs(VlanNs);
        }

        [HttpGet]
        public List<HostOpflexInfo> GetOpflexInfo()
        {
            // Calls the static helper with its default empty host name.
            return FindOpflexInfo();
        }

        /// <summary>
        /// Gets the host list from PoliciesController, then enriches each host in place with
        /// service status, VTEP address and leaf connection details. A failure on one host is
        /// logged and that host is still returned with whatever fields were set before the failure,
        /// so one unreachable host does not fail the whole request.
        /// </summary>
        public static List<HostOpflexInfo> FindOpflexInfo(string HostName = "")
        {
            List<HostOpflexInfo> hosts = PoliciesController.GetOpflexInfo(HostName);
            Logger.Writeline("FindOpflexInfo: Number Of Host Found: {0} ", hosts.Count.ToString());

            foreach (HostOpflexInfo host in hosts)
            {
                try
                {
                    // If this status check throws, the outer catch logs it and the host keeps its
                    // earlier values, skipping the health query.
                    host.Status = Utils.CheckOpflexStatus(host.HostName);
                    Logger.Writeline("FindOpflexInfo: HostName {0} status {1} ", host.HostName, host.Status);

                    if (host.Status == "Running")
                    {//If opflex service is not running we cant query the opflex health api
                        try
                        {
                            // Each host is expected to serve the health endpoint on port 17000;
                            // the host name is inserted as is, so it must be resolvable from this
                            // server.
                            string url = "http://" + host.HostName + ":17000/Vleaf/Health/GetStatus";
                            Logger.Writeline("FindOpflexInfo: HostName {0} status {1} Querying {2} ", host.HostName, host.Status, url);
                            // Returns null when the request fails with a WebException; a response
                            // that cannot be deserialized throws InvalidDataException, which the
                            // inner catch below logs.
                            VLeafAgentStatus opFlexInfo = GetInfoFromOpflex(url);


                            if (opFlexInfo != null)
                            {
                                host.VtepIpAddress = opFlexInfo.VtepAddress;
                                // Default shown when the agent reports no connections, or when the
                                // first connection's state is neither OPENED nor TERMINATED.
                                host.ConnectionStatus = "Not Connected";
                                Logger.Writeline("FindOpflexInfo: HostName {0} status {1} VtepIpAddress {2} ", host.HostName, host.Status, host.VtepIpAddress);

                                // Only the first connection is read because of the break at the
                                // end of the body. For example, connections [leafA OPENED, leafB
                                // TERMINATED] give ConnectedLeafs "leafA" and "Connected to Leaf".
                                foreach (ILeafConnectionState leafInfo in opFlexInfo.Connections)
                                {
                                    host.ConnectedLeafs = leafInfo.ILeafName;
                                    host.LastHB = leafInfo.LastSuccessfulHB;
                                    var state = leafInfo.State;
                                    // States other than OPENED and TERMINATED match no case,
                                    // leaving "Not Connected" in place.
                                    switch (state)
                                    {
                                        case ConnectionState.OPENED:
                                            {
                                                host.ConnectionStatus = "Connected to Leaf";
                                            }
                                            break;
                                        case ConnectionState.TERMINATED:
                                            {
                                                host.ConnectionStatus = "Disconnected";
                                            }
                                            break;
                                    }
                                    Logger.Writeline("FindOpflexInfo: HostName {0} ConnectedToLeaf {1} LastHB {2} ConnectionStatus {3}", host.HostName, host.ConnectedLeafs, host.LastHB, host.ConnectionStatus);

                                    break; //If you change this to support more than one leaf, Please place host specific variables before this loop
                                }
                            }
                        }
                        catch (Exception op)
                        {
                            Logger.Writeline("Failed to get Opflex health info {0}", op);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Failed to check opflex status {0}", ex);
                }
            }
            return hosts;
        }

        [HttpPost]
        public void OpflexUpdate(OpflexOperation opflexOperation)
        {
            Logger.Writeline("<====== Opflex Operation {0} on host {1}", opflexOperation.Operation, opflexOperation.HostName);
            try
            {
                // Only "Install" in any letter case installs; every other value, null included,
                // takes the uninstall path.
                if (string.Compare(opflexOperation.Operation, "Install", true) == 0)
                {
                    Utils.InstallOpflex(opflexOperation.HostName);
                }
                else
                {
                    // Uninstall is expressed as a request object that names the host and the
                    // opflex product.
                    InstallUninstallRequest request = new InstallUninstallRequest()
                    {
                        HostName_OR_Address = opflexOperation.HostName,
                        ProductName = Utils.OPFLEX_PRODUCT_NAME,
                        Operation = "Uninstall"
                    };
                    Utils.UninstallOpflex(request);
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("The exception was {0}", ex);
                // Any install or uninstall failure is logged in full and its message is handed to
                // HandleWebException.
                PoliciesController.HandleWebException(ex.Message);
            }
        }
        /// <summary>
        /// Performs a GET on the given URL and deserializes the body as a VLeafAgentStatus. Only
        /// WebException is caught: it is logged, including the error body when the server sent one,
        /// and null is returned. A body that deserializes to null raises InvalidDataException,
        /// which is not caught here and reaches the caller.
        /// </summary>
        public static VLeafAgentStatus GetInfoFromOpflex(string url)
        {
            VLeafAgentStatus OpflexMgmtIP = null;
            Logger.Writeline("Querying URL {0}", url);
            // A malformed URL throws UriFormatException here, before the try block, so it also
            // reaches the caller.
            Uri targetUri = new Uri(url);
            HttpWebRequest request = WebRequest.Create(targetUri) as HttpWebRequest;
            request.Method = "GET";
            try
            {
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Writes the HTTP status to the console as well as the log.
                    Console.WriteLine("IFC returned " + response.StatusCode + " to deployment query");
                    var pfinfo = ApicClient.DeserializeFromStream(response.GetResponseStream(), typeof(VLeafAgentStatus)) as VLeafAgentStatus;
                    // Assigned before the null check, so on the throw below the result variable
                    // also holds null.
                    OpflexMgmtIP = pfinfo;
                    if (pfinfo == null)
                    {
                        throw new InvalidDataException("Failed to deserialze apic response to query");
                    }
                    Logger.Writeline("Successfully deserialize deployment query response");
                }
            }
            catch (WebException ex)
            {
                // A WebException carries a Response only when the server replied, for example with
                // a 404 or 500; timeouts and refused connections have none, and only the exception
                // itself is logged.
                if (ex.Response != null)
                {
                    using (Stream stream = ex.Response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            Logger.Writeline("URL: {0} Error Response: {1}", url, reader.ReadToEnd());
                        }
                    }
                }
                Logger.Writeline(string.Format("Exception {0}", ex.ToString()));
            }
            return OpflexMgmtIP;
        }
        [HttpPost]
        public void UpdateTenantConsumedServices(ACITenantPlan tenantPlan)
        {
            // Delegates to the tenant controller, using the subscription id carried inside the
            // plan object itself.
            ACITenantApiController.UpdateConsumedSharedServicesInt(tenantPlan.SubscriptionId, tenantPlan);
        }

        [HttpPut]
        public List<TenantSharedService> FindSharedServiceConsumers(SharedService planService)
        {
           Logger.Writeline("FindSharedServiceConsumers srvc {0} Name {1}", planService.ContractDn, planService.Name);

            // Parse Contract Dn into Tenant Dn because Find SPs of a Tenant
            string tenantDn = Utils.GetTenantFromContractDn(planService.ContractDn);

            List<TenantSharedService> consumers = new List<TenantSharedService>();

            // Find all providers for a given Tenant Name
            List<TenantSharedService> availableSPs = ACITenantApiController.GetConsumersForSharedServicesInt(tenantDn, planService.Name);
            // Copied into a fresh list, so the caller does not receive the list object returned by
            // the tenant controller.
            consumers.AddRange(availableSPs);

            return consumers;
        }

        [HttpPost]
        public ACISharedServiceContractEntry PopulateFilterForContract(ACISharedServiceContractQuery contractQuery)
        {
            Logger.Writeline("Call to PopulateFilterForContract {0}", contractQuery.Contractdn);
            string contractDn = contractQuery.Contractdn;
            try
            {
                string tenantName = Utils.GetTenantFromContractDn(contractDn);
                string contractName = Utils.GetContractFromDn(contractDn);
                ACISharedServiceContractEntry entry = new ACISharedServiceContractEntry();

                // Entries are queried by tenant and contract name, both split out of the one
                // contract DN.
                imdata response = ApicClient.GetApicEntriesFromFilter(tenantName, contractName);

                if (response.Items != null)
                {
                    // Each item is cast to imdataVzEntry, and the method returns on the first
                    // pass, so only the first entry is ever used.
                    foreach (imdataVzEntry vzEntry in response.Items)
                    {
                        entry.dFromPort = vzEntry.dFromPort;
                        entry.dToPort = vzEntry.dToPort;
                        entry.Protocol = vzEntry.prot;
                        entry.Name = Utils.GetFilterNameFromEntry(vzEntry.dn);
                        // Called only after the port and protocol fields are filled, since it
                        // builds the display text from them.
                        entry.SetDisplay();
                        return entry;
                    }
                }
                return entry;
            }
            catch (Exception ex)
            {
                Logger.Writeline("GetFiltersForContract threw an exception {0} ", ex);
                // Logged here and rethrown, so the Web API layer still sees the failure.
                throw ex;
            }

        }

        [HttpGet]
        public List<ACIGenericObject> GetACIObjects()
        {
            Logger.Writeline("<====== GetACIObjects ======>");

            List<ACIGenericObject> mos = new List<ACIGenericObject>();

            GetProviderServices(mos);
            GetLDevs(mos);
            GetWAPManagedLBDevices(mos);
            return mos;
        }

        [HttpGet]
        public List<ACIGenericObject> GetACIObjectsByType(string objectType)
        {
            Logger.Writeline("<====== GetACIObjectsByType ======>");
            List<ACIGenericObject> mos = new List<ACIGenericObject>();
            GetProviderServices(mos);
            return mos;
        }

        /// <summary>
        /// Appends one TenantService object for each opted plan service whose service DN contains
        /// the tenant name parsed from the opted EPG's DN. Subscription id and user name come from
        /// the cached tenant; failures in those lookups are logged and leave the values empty, so
        /// the entry is still added.
        /// </summary>
        private static void GetProviderServices(List<ACIGenericObject> contracts)
        {
            imdata response = ApicClient.GetApicPlanProviderSrvcs();

            if (response.Items != null)
            {
                foreach (object item in response.Items)
                {
                    // Items of other types in the response are skipped by the as-cast.
                    imdataFvOptedPlanSrvc imPlanSvc = item as imdataFvOptedPlanSrvc;
                    if (imPlanSvc != null)
                    {
                        string tenantName = string.Empty;
                        string apName = string.Empty;
                        string epgName = string.Empty;
                        Logger.Writeline("imdataFvOptedPlanSrvc dn:{0}", imPlanSvc.dn);
                        // Splits the opted object's DN into tenant, application profile and EPG
                        // names; only the tenant and EPG names are used below.
                        Utils.ParseEpgDn(imPlanSvc.dn, out tenantName, out apName, out epgName);
                        //Only show the contracts for the particular tenant
                        Logger.Writeline("tenantName:{0}, apName:{1}, epgName:{2}", tenantName, apName, epgName);
                        // A plain substring test on the DN; an empty tenantName matches every
                        // srvcDn, because Contains with an empty string returns true.
                        if (imPlanSvc.srvcDn.Contains(tenantName))
                        {
                            string subId = string.Empty;
                            try
                            {
                                subId = PoliciesController.GetSubscriptionIdForCachedTenant(tenantName);
                            }
                            catch (Exception ex)
                            {
                                Logger.Writeline("Failed to find subscription ID, message:{0}", ex.Message);
                            }

                            string username = string.Empty;
                            try
                            {
                                username = PoliciesController.GetUsernameForCachedTenant(tenantName);
                            }
                            catch (Exception ex)
                            {
                                Logger.Writeline("Failed to find account, message:{0}", ex.Message);
                            }

                            ACIGenericObject cont = new ACIGenericObject();
                            cont.Dn = imPlanSvc.srvcDn;
                            cont.DisplayName = Utils.GetContractFromDn(imPlanSvc.srvcDn);
                            cont.ACIType = ACIGenericObjectType.TenantService;
                            // Nulls are turned into empty strings so the Settings pair always has
                            // two non-null entries.
                            if (username == null)
                            {
                                username = string.Empty;
                            }

                            if (subId == null)
                            {
                                subId = string.Empty;
                            }
                          // Settings order matters to readers: index 0 is the user name and index
                          // 1 is the subscription id.
                          List<string> settingsList = new List<String>()  { username, subId };

                            cont.Settings = settingsList.AsEnumerable();
                            cont.Description = imPlanSvc.descr;
                            string epgn = string.Empty;
                            string ctxName = string.Empty;
                            // The first out value is what becomes BdName; the context name and the
                            // return value are not used here.
                            PoliciesController.GetorUpdateBdInfoInCachedTenant(tenantName, epgName, out epgn, out ctxName).ToString();
                            cont.BdName = epgn;
                            contracts.Add(cont);
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Appends one logicalDevice object per logical device VIP returned by the APIC, using its
        /// DN and name.
        /// </summary>
        private void GetLDevs(List<ACIGenericObject> mos)
        {
            imdata response = ApicClient.GetLDevsFromApic();
            if (response.Items != null)
            {
                // Items are cast directly, so the query is expected to return only
                // imdataVnsLDevVip objects.
                foreach (imdataVnsLDevVip epg in response.Items)
                {
                    ACIGenericObject mo = new ACIGenericObject();
                    mo.ACIType = ACIGenericObjectType.logicalDevice;
                    mo.Dn = epg.dn;
                    mo.DisplayName = epg.name;
                    mos.Add(mo);
                }
            }
        }

        /// <summary>
        /// Appends load balancer devices defined under plan objects, but only those under the
        /// default plan.
        /// </summary>
        private void GetWAPManagedLBDevices(List<ACIGenericObject> mos)
        {
            imdata response = ApicClient.GetApicLBDevices();
            if (response.Items != null)
            {
                foreach (object item in response.Items)
                {
                    imdataVmmOrchsProvPlanLB imData = item as imdataVmmOrchsProvPlanLB;

                    // The DN test keeps only devices whose DN contains "/plan-default/"; devices
                    // attached to any other plan are skipped.
                    if (imData != null && imData.dn.Contains("/plan-default/"))
                    {
                        ACIGenericObject mo = new ACIGenericObject();
                        mo.ACIType = ACIGenericObjectType.logicalDevice;
                        mo.Dn = imData.dn;
                        mo.DisplayName = imData.name;
                        mos.Add(mo);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first non-empty management host found for the device cluster, or an empty
        /// string when there is none; UpdateOrchsPlanInApic treats the empty result as no
        /// management IP.
        /// </summary>
        private static string GetLDevMgmtIP(string LBDevClusterName)
        {
            imdata response = ApicClient.GetLDevCMgmtFromApic(LBDevClusterName);
            if (response.Items != null)
            {
                foreach (imdataVnsCMgmt imData in response.Items)
                {
                    if (!string.IsNullOrEmpty(imData.host))
                    {
                        return imData.host;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Appends one EPG object per EPG of the tenant, with the display name taken from the EPG
        /// DN.
        /// </summary>
        private void GetEpgs(string tenantName, List<ACIGenericObject> mos)
        {
            imdata response = ApicClient.GetTenantEpgsFromApic(tenantName);
            if (response.Items != null)
            {
                foreach (imdataFvAEPg epg in response.Items)
                {
                    ACIGenericObject mo = new ACIGenericObject();
                    mo.ACIType = ACIGenericObjectType.EPG;
                    mo.Dn = epg.dn;
                    mo.DisplayName = Utils.GetEpgFromDn(mo.Dn, string.Empty);
                    mos.Add(mo);
                }
            }
        }

        /// <summary>
        /// Appends one BridgeDomain object per bridge domain of the tenant; the full DN is also
        /// used as the display name.
        /// </summary>
        private void GetBDs(string tenantName, List<ACIGenericObject> mos)
        {
            imdata response = ApicClient.GetTenantBDsFromApic(tenantName);
            if (response.Items != null)
            {
                foreach (imdataFvBD bdField in response.Items)
                {
                    ACIGenericObject mo = new ACIGenericObject();
                    mo.ACIType = ACIGenericObjectType.BridgeDomain;
                    mo.Dn = bdField.dn;
                    mo.DisplayName = bdField.dn;
                    mos.Add(mo);
                }
            }
        }

        /// <summary>
        /// Appends one nodePEp object per switch node returned, named by its node id.
        /// </summary>
        private void GetLeafs(List<ACIGenericObject> mos)
        {
            imdata response = ApicClient.GetLeafsFromApic();
            if (response.Items != null)
            {
                foreach (imdataTopSystem epg in response.Items)
                {
                    ACIGenericObject mo = new ACIGenericObject();
                    mo.ACIType = ACIGenericObjectType.nodePEp;
                    mo.Dn = epg.dn;
                    mo.DisplayName = epg.id;
                    mos.Add(mo);
                }
            }
        }

        /// <summary>
        /// Appends one ServicePlan object per provisioning plan; a null Items list adds nothing.
        /// </summary>
        private void GetProvPlans(List<ACIGenericObject> mos)
        {
            imdata response = ApicClient.GetVmmProvPlans();
            if (response.Items == null)
            {
                return;
            }

            foreach (imdataVmmOrchsProvPlan plan in response.Items)
            {
                ACIGenericObject mo = new ACIGenericObject();
                mo.Dn = plan.dn;
                mo.DisplayName = plan.name;
                mo.ACIType = ACIGenericObjectType.ServicePlan;
                mos.Add(mo);
            }
        }

        /// <summary>
        /// Reloads every plan from the APIC on each call and returns the first whose ID equals
        /// planId exactly (case-sensitive), or null when none match.
        /// </summary>
        public static ACIPlan GetACIPlan(string planId)
        {
            Logger.Writeline("<====== GetACIPlan({0}) ======>", planId);

            List<ACIPlan> plans = ACIAdminApiController.GetACIPlansInt();
            foreach (ACIPlan plan in plans)
            {
                Logger.Writeline("PlanID={0}", plan.ID);
                if (plan.ID == planId)
                {
                    return plan;
                }
            }
            return null;
        }
        [HttpGet]
        public List<ACIPlan> GetACIPlans()
        {
            return ACIAdminApiController.GetACIPlansInt();
        }

        /// <summary>
        /// Builds an ACIPlan for each provisioning plan on the APIC. Per plan it also issues a
        /// child query, and one more query when the plan has a load balancer child, so the cost
        /// grows with the number of plans.
        /// </summary>
        internal static List<ACIPlan> GetACIPlansInt()
        {
            Logger.Writeline("<====== GetACIPlans ======>");

            List<ACIPlan> plans = new List<ACIPlan>();

            imdata response = ApicClient.GetVmmProvPlans();
            if (response.Items != null)
            {
                foreach (imdataVmmOrchsProvPlan plan in response.Items)
                {
                    ACIPlan aciPlan = new ACIPlan();
                    // The plan's APIC name serves as its ID, which is also how GetACIPlan and
                    // UpdateOrchsPlanInApic identify it.
                    aciPlan.ID = plan.name;
                    aciPlan.VmmDomain = Utils.GetVmmDomFromPlandn(plan.dn);
                    aciPlan.IsVpcEnabled = PoliciesController.IsVpcEnabled(plan);
                    aciPlan.L4L7ServicesPool = plan.svcRsrcPoolName;

                    // Limits arrive as strings; a value that does not parse as Int32 leaves the
                    // field unassigned. For example "25" sets 25, while "" or "unlimited" sets
                    // nothing.
                    int numConversion = 0;
                    if (Int32.TryParse(plan.maxEPGAllowed, out numConversion))
                        aciPlan.maxEPGAllowed = numConversion;

                    if (Int32.TryParse(plan.maxBDAllowed, out numConversion))
                        aciPlan.maxBDAllowed = numConversion;

                    if (Int32.TryParse(plan.maxCtxAllowed, out numConversion))
                        aciPlan.maxCtxAllowed = numConversion;

                    if (Int32.TryParse(plan.maxPublicIPAllowed, out numConversion))
                        aciPlan.maxPublicIPAllowed = numConversion;

                    // Only "no" in any letter case disables the option; "yes", null or any other
                    // value gives true.
                    if (string.Compare(plan.creShrdSvc, "no", true) == 0)
                    {
                        aciPlan.AllowSharedServiceCreation = false;
                    }
                    else
                    {
                        aciPlan.AllowSharedServiceCreation = true;
                    }

                    // Same rule as creShrdSvc: anything but a case-insensitive "no" maps to true.
                    if (string.Compare(plan.mapFvTenant, "no", true) == 0)
                    {
                        aciPlan.MapApicTenant = false;
                    }
                    else
                    {
                        aciPlan.MapApicTenant = true;
                    }

                    // Get the Services from APIC
                    PopulatePlanServices(plan.dn, aciPlan);

                    Logger.Writeline("plan.ID:{0}, plan.VmmDomain:{1}, plan.IsVpcEnabled:{2}, plan.AllowSharedServiceCreation:{3}, plan.MapApicTenant :{4}",
                                     aciPlan.ID, aciPlan.VmmDomain, aciPlan.IsVpcEnabled, aciPlan.AllowSharedServiceCreation, aciPlan.MapApicTenant);

                    Logger.Writeline("plan.ID:{0}, plan.maxEPGAllowed:{1}, plan.maxBDAllowed:{2}, plan.maxCTXAllowed:{3}, plan.maxPublicIPAllowed:{4}",
                                     aciPlan.ID,
                                     aciPlan.maxEPGAllowed, aciPlan.maxBDAllowed, aciPlan.maxCtxAllowed, aciPlan.maxPublicIPAllowed);


                    plans.Add(aciPlan);
                }
            }

            Logger.Writeline("finished getting all plans");

            return plans;
        }

        [HttpGet]
        public List<ACIPlan> GetACIPlanById(string planId)
        {
            Logger.Writeline("<====== GetACIPlanById {0} ======>", planId);
            // Returns a list that has zero or more plans with that exact ID, rather than null when
            // none match.
            return GetACIPlans().Where(p => p.ID == planId).ToList();
        }

        [HttpPut]
        public void UpdateACIPlan(ACIPlan plan)
        {
            ACIAdminApiController.UpdateACIPlanEx(plan);
        }

        /// <summary>
        /// Validates and writes a plan. The VMM domain must resolve to a DN, and an existing plan
        /// may not have its VPC setting changed; then the VIP range is written before the plan
        /// object itself. Any failure is logged and rethrown.
        /// </summary>
        public static void UpdateACIPlanEx(ACIPlan plan)
        {
            try
            {
                Logger.Writeline("<====== UpdateACIPlan ======> {0} in vmmDomain {1}, vpcEnabled {2}", plan.ID, plan.VmmDomain, plan.IsVpcEnabled);
                string vmmDomainDn = PoliciesController.GetVmmDomainDnByCloudId(plan.VmmDomain);
                if (string.IsNullOrEmpty(vmmDomainDn))
                {
                    string message = "The VmmDomain for the plan is invalid";
                    throw new InvalidOperationException(message);
                }

                // A null result means the plan is not on the APIC yet, which the VPC check treats
                // as a create.
                imdataVmmOrchsProvPlan imPlan = PoliciesController.GetPlanFromApic(plan.ID, vmmDomainDn);

                // If the update is trying to change the VpcEnabled property, then need to throw exception.
                if (imPlan != null && plan.IsVpcEnabled != PoliciesController.IsVpcEnabled(imPlan))
                {
                    // The VPC flag can only be chosen when the plan is created.
                    throw new InvalidOperationException("Plan VPCEnabled property cannot be changed");
                }

                // Runs before the plan post, so an invalid VIP range stops the update before the
                // plan is written.
                UpdateVipRange(plan.LbVipRange, plan.ID);
                UpdateOrchsPlanInApic(plan);
            }
            catch (Exception ex)
            {
                Logger.Writeline("Update ACI Plan failed {0}", ex);
                throw ex;
            }
        }

        [HttpPost]
        public void DeleteACIPlan(ACIPlan plan)
        {
            DeleteACIPlanInt(plan);
        }

        /// <summary>
        /// Refuses to delete a plan that a listed, still existing tenant uses or that any EPG
        /// references, then removes the plan's VIP range and finally posts the plan object with
        /// status "deleted".
        /// </summary>
        internal static void DeleteACIPlanInt(ACIPlan plan)
        {
            Logger.Writeline("Delete ACI PLAN {0}, {1}", plan.ID, plan.VmmDomain);
            // A HashSet of tenant names gives a fast membership test for each tenant ID listed on
            // the plan.
            HashSet<string> tenants = new HashSet<string>();
            imdata allTenants = ApicClient.GetApicTenants();
            if (allTenants.Items != null)
            {
                foreach (imdataFvTenant tenant in allTenants.Items)
                {
                    tenants.Add(tenant.name);
                }
            }

            if (plan.TenantIds != null)
            {
                foreach (string tenantId in plan.TenantIds)
                {
                    // A tenant ID blocks the delete only if a tenant with that name still exists
                    // on the APIC; IDs with no matching tenant are ignored.
                    if (tenants.Contains(tenantId))
                    {
                        string message = string.Format("Plan {0} is being used by Tenant ID {1}", plan.ID, tenantId);
                        Logger.Writeline(message);
                        PoliciesController.HandleWebException(message);
                    }
                }
            }

            imdata OrchsInfoQueryresponse = ApicClient.GetOrchsInfoByPlan(plan.ID);
            // Any orchestrator info object recorded for this plan counts as EPG usage and blocks
            // the delete.
            if (OrchsInfoQueryresponse.Items != null && OrchsInfoQueryresponse.Items.Any())
            {
                string message = string.Format("Cannot delete plan {0} because EPGs are using it", plan.ID);
                Logger.Writeline(message);
                PoliciesController.HandleWebException(message);
            }

            try
            {
                // The address instance named after the plan is deleted first, before the plan DN
                // is looked up.
                UpdateVipRange(plan.LbVipRange, plan.ID, true);
                string planDn = PoliciesController.GetPlanDnByIDFromApic(plan.ID);
                // The domain is taken from the plan DN on the APIC, not from plan.VmmDomain, so
                // the delete addresses the domain the plan really lives in.
                string vmmDomain = Utils.GetVmmDomFromPlandn(planDn);

                // VMMProvP
                polUniVmmProvP vmmProvP = new polUniVmmProvP();
                vmmProvP.vendor = "Microsoft";

                // VMMDmonP
                polUniVmmProvPVmmDomP vmmDomP = new polUniVmmProvPVmmDomP();
                vmmDomP.name = vmmDomain;

                // VmmOrchsProv
                polUniVmmProvPVmmDomPVmmOrchsProv orchsProv = new polUniVmmProvPVmmDomPVmmOrchsProv();
                orchsProv.name = ACIAdminApiController.PLAN_PROV_NAME;

                //Deleted vmmOrchsProvPlan
                polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan orchsProvPlan = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan();

                // The array holds the plan node before its name and status are set; the fields are
                // filled on the same object, so the posted tree still carries them.
                orchsProv.vmmOrchsProvPlan = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan[] { orchsProvPlan };
                orchsProvPlan.name = plan.ID;
                orchsProvPlan.status = "deleted";

                vmmDomP.vmmOrchsProv = new polUniVmmProvPVmmDomPVmmOrchsProv[] { orchsProv };
                vmmProvP.vmmDomP = new polUniVmmProvPVmmDomP[] { vmmDomP };

                // Posts the nested tree polUni, vmmProvP, vmmDomP, vmmOrchsProv, plan, in which
                // only the plan node carries the "deleted" status.
                ApicClient.PolUpdate<polUni>(new polUni() { vmmProvP = new polUniVmmProvP[] { vmmProvP } });
            }
            catch (Exception ex)
            {
                Logger.Writeline("Exception while trying to delete plan: {0}\n{1}", ex.Message, ex.StackTrace);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        [HttpGet]
        public List<ACIServicesResourcePool> GetACIServicesResourcePools()
        {
            Logger.Writeline("<====== GetACIServicesResourcePools ======>");

            List<ACIServicesResourcePool> pools = new List<ACIServicesResourcePool>();

            imdata resPoolPathQueryresponse = ApicClient.GetServicesResourcePools();
            if (resPoolPathQueryresponse.Items != null)
            {
                foreach (imdataOrchsSvcRsrcPool resPool in resPoolPathQueryresponse.Items)
                {
                    ACIServicesResourcePool pool = new ACIServicesResourcePool();
                    pool.Name = resPool.name;
                    pool.DN = resPool.dn;
                    pools.Add(pool);
                }
            }

            Logger.Writeline("finished getting all resource pls");

            return pools;
        }

        /// <summary>
        /// Writes the plan's VIP address instance, named after the plan ID, under the common
        /// tenant. With deletePlan set, it marks that instance deleted. Otherwise an empty range
        /// makes it do nothing, and a range is split into from and to addresses and posted as one
        /// unicast block.
        /// </summary>
        private static void UpdateVipRange(string range, string ID, bool deletePlan = false)
        {
            // polUni
            string tenantName = "common";
            // An empty range is only a no-op on update; on delete the instance is still marked
            // deleted.
            if (!deletePlan && string.IsNullOrEmpty(range))
            {
                Logger.Writeline("UpdateVipRange doing nothing");
                return;
            }
            fvTenant polUni = new fvTenant();
            polUni.name = tenantName;

            // fvTenant
            fvTenantFvnsAddrInst fvnsAddrInst = new fvTenantFvnsAddrInst();
            fvnsAddrInst.name = ID;

            if (deletePlan)
            {
                fvnsAddrInst.status = "deleted";
            }
            else
            {
                fvnsAddrInst.skipGwVal = "true";
                fvnsAddrInst.addrType = "vip_range";

                string fromRange = string.Empty;
                string toRange = string.Empty;

                // On the update path the early return above means range is non-empty here, so this
                // block always runs there.
                if (!string.IsNullOrEmpty(range))
                {
                    string msg = string.Format("Invalid Vip Range {0}", range);
                    // The range is split by Utils.ParseVipRange; a failed parse is passed to
                    // HandleWebException with the offending range in the message.
                    if (!Utils.ParseVipRange(range, out fromRange, out toRange))
                        PoliciesController.HandleWebException(msg);
                }

                fvTenantFvnsAddrInstFvnsUcastAddrBlk ucastBlk = new fvTenantFvnsAddrInstFvnsUcastAddrBlk();
                ucastBlk.from = fromRange;
                ucastBlk.to = toRange;
                fvnsAddrInst.fvnsUcastAddrBlk = new fvTenantFvnsAddrInstFvnsUcastAddrBlk[] { ucastBlk };
            }
            polUni.fvnsAddrInst = new fvTenantFvnsAddrInst[] { fvnsAddrInst };
            ApicClient.PolUpdate<fvTenant>(polUni);
        }

        /// <summary>
        /// Builds an EPG object, turning a bare name into a full DN under the common tenant's
        /// default application profile. For example "web" becomes
        /// "uni/tn-common/ap-default/epg-web", while a value already containing "uni/tn-" (any
        /// case) is kept as is.
        /// </summary>
        private fvTenantFvApFvAEPg LoadEpgConfig(string epgName, string domDn)
        {
            string epgDnPrefix = "uni/tn-common/ap-default/epg-";
            fvTenantFvApFvAEPg epg = new fvTenantFvApFvAEPg();
            if (epgName.IndexOf("uni/tn-", StringComparison.OrdinalIgnoreCase) < 0)
                epg.dn = epgDnPrefix + epgName;
            else
                epg.dn = epgName;

            // A domain attachment is added only when a domain DN is given; otherwise the EPG
            // carries no fvRsDomAtt children.
            if (!string.IsNullOrEmpty(domDn))
            {
                List<fvTenantFvApFvAEPgFvRsDomAtt> domAttList = new List<fvTenantFvApFvAEPgFvRsDomAtt>();
                fvTenantFvApFvAEPgFvRsDomAtt domAtt = new fvTenantFvApFvAEPgFvRsDomAtt();
                domAtt.tDn = domDn;

                domAttList.Add(domAtt);

                epg.fvRsDomAtt = domAttList.ToArray();
            }

            return epg;
        }

        /// <summary>
        /// Builds and posts the full plan tree for create or update. It resolves the VMM domain DN
        /// and maps plan flags and limits to APIC strings. It also attaches firewall and load
        /// balancer children when their inputs are present and lists every shared service.
        /// </summary>
        private static void UpdateOrchsPlanInApic(ACIPlan plan)
        {
            // Ready to POST to APIC
            // VMMProvP
            polUniVmmProvP vmmProvP = new polUniVmmProvP();
            vmmProvP.vendor = "Microsoft";

            // VMMDmonP
            polUniVmmProvPVmmDomP vmmDomP = new polUniVmmProvPVmmDomP();
            // The domain is addressed by DN here, whereas DeleteACIPlanInt addresses it by name.
            vmmDomP.dn = PoliciesController.GetVmmDomainDnByCloudId(plan.VmmDomain);
            if (string.IsNullOrEmpty(vmmDomP.dn))
            {
                string message = string.Format("Cannot update plan with invali dom name {0}", plan.VmmDomain);
                PoliciesController.HandleWebException(message);
            }

            // VmmOrchsProv
            polUniVmmProvPVmmDomPVmmOrchsProv orchsProv = new polUniVmmProvPVmmDomPVmmOrchsProv();
            orchsProv.name = ACIAdminApiController.PLAN_PROV_NAME;

            // VmmOrchsProvPlan
            polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan orchsProvPlan = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan();
            orchsProvPlan.name = plan.ID;
            // bool.ToString gives "True" or "False", so lowering yields the "true" or "false" the
            // APIC attribute uses.
            orchsProvPlan.vpcEnabled = plan.IsVpcEnabled.ToString().ToLower();
            orchsProvPlan.svcRsrcPoolName = plan.L4L7ServicesPool;
            if (plan.AllowSharedServiceCreation)
            {
                orchsProvPlan.creShrdSvc = "yes";
            }
            else
            {
                orchsProvPlan.creShrdSvc = "no";
            }

            Logger.Writeline("Resource Pool : %s\n", orchsProvPlan.svcRsrcPoolName);
            if (plan.MapApicTenant)
            {
                orchsProvPlan.mapFvTenant = "yes";
            }
            else
            {
                orchsProvPlan.mapFvTenant = "no";
            }

            
            // Limits of zero or less are not sent, so the attributes are left out of the post.
            if (plan.maxEPGAllowed > 0)
                orchsProvPlan.maxEPGAllowed = plan.maxEPGAllowed.ToString();
            if (plan.maxBDAllowed > 0)
                orchsProvPlan.maxBDAllowed = plan.maxBDAllowed.ToString();
            if (plan.maxCtxAllowed > 0)
                orchsProvPlan.maxCtxAllowed = plan.maxCtxAllowed.ToString();
            if (plan.maxPublicIPAllowed > 0)
                orchsProvPlan.maxPublicIPAllowed = plan.maxPublicIPAllowed.ToString();

            // A firewall child is added only when both device ID and management IP are given; the
            // management IP also serves as its name.
            if (!string.IsNullOrEmpty(plan.FwDeviceID) && !string.IsNullOrEmpty(plan.FwMgmtIp))
            {
                polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanFW fw = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanFW();
                fw.devCluster = plan.FwDeviceID;
                fw.name = plan.FwMgmtIp;
                fw.devMgmtIp = plan.FwMgmtIp;
                orchsProvPlan.vmmOrchsProvPlanFW = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanFW[] { fw };
            }

            if (!string.IsNullOrEmpty(plan.LbDeviceID))
            {
                // Devices managed by the APIC get their management IP from the device cluster; the
                // others are looked up as plan LB objects by DN.
                if (PoliciesController.IsLBManagedByApic(plan.LbDeviceID))
                {
                    if (!string.IsNullOrEmpty(plan.LbDeviceID))
                    {
                        // Replaces any LbMgmtIp sent by the client with the one found on the APIC,
                        // which may be empty.
                        plan.LbMgmtIp = ACIAdminApiController.GetLDevMgmtIP(plan.LbDeviceID);
                        Logger.Writeline("LB Device Mgmt IP: {0}", plan.LbMgmtIp);
                    }

                    // Without a VIP range or a management IP, no LB child is added, and no error
                    // is raised.
                    if (!string.IsNullOrEmpty(plan.LbVipRange) && !string.IsNullOrEmpty(plan.LbMgmtIp))
                    {
                        polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB lb = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB();
                        lb.devMgmtIp = plan.LbMgmtIp;
                        lb.vipRange = plan.LbVipRange;
                        lb.dipEpg = plan.LbDipEpg;
                        lb.name = plan.LbMgmtIp;
                        lb.devCluster = plan.LbDeviceID;
                        orchsProvPlan.vmmOrchsProvPlanLB = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB[] { lb };
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(plan.LbVipRange))
                    {
                        // For a device that is not APIC-managed, LbDeviceID is used as the DN of a
                        // plan LB object, and its devMgmtIp is taken from the first result.
                        imdata apicQueryResult = ApicClient.GetApicMoByDn(plan.LbDeviceID);
                        if (apicQueryResult.Items != null)
                        {
                            foreach (imdataVmmOrchsProvPlanLB imData in apicQueryResult.Items)
                            {
                                plan.LbMgmtIp = imData.devMgmtIp;
                                break;
                            }
                        }

                        // Unlike the APIC-managed path, a missing management IP here is an error.
                        if (string.IsNullOrEmpty(plan.LbMgmtIp))
                        {
                            string message = string.Format("Management IP for the Device {0} is Empty", plan.LbDeviceID);
                            Logger.Writeline(message);
                            throw new InvalidOperationException(message);
                        }

                        polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB lb = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB();
                        lb.devMgmtIp = plan.LbMgmtIp;
                        lb.vipRange = plan.LbVipRange;
                        lb.dipEpg = plan.LbDipEpg;
                        lb.name = plan.LbMgmtIp;
                        lb.devCluster = plan.LbDeviceID;
                        orchsProvPlan.vmmOrchsProvPlanLB = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanLB[] { lb };
                    }
                }
            }

            // The service array is always set, and is empty when plan.SharedServices is null.
            var srvcList = new List<polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanSrvc>();
            if (plan.SharedServices != null)
            {
                foreach (SharedService service in plan.SharedServices)
                {
                    polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanSrvc svc = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlanVmmOrchsProvPlanSrvc();
                    svc.ctrctDn = service.ContractDn;
                    svc.name = Utils.GetContractFromDn(service.ContractDn);
                    // Each service's own status is sent per entry.
                    svc.status = service.Status;
                    svc.descr = service.Description;
                    srvcList.Add(svc);
                }
            }

            orchsProvPlan.vmmOrchsProvPlanSrvc = srvcList.ToArray();

            orchsProv.vmmOrchsProvPlan = new polUniVmmProvPVmmDomPVmmOrchsProvVmmOrchsProvPlan[] { orchsProvPlan };
            vmmDomP.vmmOrchsProv = new polUniVmmProvPVmmDomPVmmOrchsProv[] { orchsProv };
            vmmProvP.vmmDomP = new polUniVmmProvPVmmDomP[] { vmmDomP };

            // The posted tree is polUni, vmmProvP (vendor Microsoft), vmmDomP (by DN),
            // vmmOrchsProv (PLAN_PROV_NAME), then the single plan node.
            ApicClient.PolUpdate<polUni>(new polUni() { vmmProvP = new polUniVmmProvP[] { vmmProvP } });
        }

        internal static void GetVipUsage(ACIPlan plan)
        {
            // Reset first so the count reflects only this query, even if the plan object was
            // filled before.
            plan.UsedVips = 0;
            imdata response = ApicClient.GetOrchsInfoByPlan(plan.ID);
            if (response.Items != null && response.Items.Any())
            {
                foreach (imdataFvOrchsInfo item in response.Items)
                {
                    if (!string.IsNullOrEmpty(item.vip) && 0 != string.Compare(item.vip, "0.0.0.0", true))
                    {
                        IPAddress address = null;
                        // IPAddress.TryParse also accepts IPv6 text, so such values are counted
                        // too.
                        if (IPAddress.TryParse(item.vip, out address))
                        {
                            ++plan.UsedVips;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the plan's child objects by type: an LB child fills the load balancer fields and
        /// triggers the VIP usage count, service children become SharedService entries, and an FW
        /// child fills the firewall fields. Other child types are ignored.
        /// </summary>
        internal static void PopulatePlanServices(string planDn, ACIPlan plan)
        {
            List<SharedService> services = new List<SharedService>();
            imdata response = ApicClient.GetChildren(planDn);
            if (response.Items != null)
            {
                foreach (object item in response.Items)
                {
                    imdataVmmOrchsProvPlanLB imLB = item as imdataVmmOrchsProvPlanLB;
                    if (imLB != null)
                    {
                        // If there is more than one LB child, the last one read sets these fields
                        // and the VIP count is recomputed for it.
                        plan.LbVipRange = imLB.vipRange;
                        plan.LbMgmtIp = imLB.devMgmtIp;
                        plan.LbDipEpg = imLB.dipEpg;
                        plan.LbDeviceID = imLB.devCluster;
                        // Get Vip Usage query to APIC
                        GetVipUsage(plan);
                        // Each child matches at most one type, so continue moves on once a match
                        // is handled.
                        continue;
                    }

                    imdataVmmOrchsProvPlanSrvc imSrvc = item as imdataVmmOrchsProvPlanSrvc;
                    if (imSrvc != null)
                    {
                        SharedService srvc = new SharedService();
                        srvc.ContractDn = imSrvc.ctrctDn;
                        srvc.Name = imSrvc.name;
                        services.Add(srvc);
                        continue;
                    }

                    imdataVmmOrchsProvPlanFW imFW = item as imdataVmmOrchsProvPlanFW;
                    if (imFW != null)
                    {
                        plan.FwDeviceID = imFW.devCluster;
                        plan.FwMgmtIp = imFW.devMgmtIp;
                        continue;
                    }
                }
            }
            // Always replaces SharedServices, with an empty list when the plan has no service
            // children.
            plan.SharedServices = services;
        }


        [HttpPost, HttpPut]
        public void UpdateLBDevice(LBDevice Device)
        {
        }
    }
}
