/*
 * Keeps a cache of VmmDomain objects keyed by name, plus one IfcProxyCore connection to a single
 * SCVMM stamp, and keeps that cache in step with both SCVMM and APIC. Init or StandaloneInit must
 * run first, because almost every other method calls Proxy. The cache is filled from SCVMM by
 * Init, UpdateClouds and RefreshVmmdomainFromSCVMM, or from APIC controller policies by
 * UpdateVmmDomains and AddVmmDomain. Entries are removed through CleanupVmmDomain.
 * ProcessPendingState drives the periodic work for each domain, and
 * PoliciesController.StandaloneVMMOnly chooses between compute inventory sync and WAP
 * reconciliation. The lookup methods scan the cache or the proxy and return the first non-empty
 * match.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Web.Http;

using Microsoft.VirtualManager.Remoting;
using Microsoft.VirtualManager.Utils;
using Microsoft.SystemCenter.VirtualMachineManager;

using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.Utils.Logger;
using Microsoft.CSharp;

namespace Calranex.ACI.WAP.Api
{
    //---------------------------------------------------------------------------------------------------------
    // ApicController has 
    //  a dictionary of cloudid->VmmDomain objects
    //  a SCVMM Proxy for interacting with VMM host & fabric RP objects
    //---------------------------------------------------------------------------------------------------------
    public class ApicController
    {
        /// <summary>
        /// Time of the last compute inventory sync. Starting at MinValue makes the first standalone
        /// pass of ProcessPendingState see a huge interval, so a sync always runs on that first
        /// pass.
        /// </summary>
        private System.DateTime CompInventoryLastSyncTime = DateTime.MinValue;
        /// <summary>
        /// Lower bound of the job window passed to Proxy.GetRecentJobs. IsSCVMMResyncNeeded
        /// advances it after each successful query.
        /// </summary>
        private System.DateTime CompInventoryLastCheckTime = DateTime.MinValue;
        /// <summary>
        /// Compared against TimeSpan.TotalMinutes, so this means 60 minutes between forced compute
        /// inventory syncs.
        /// </summary>
        private double Comp_Inventory_Sync_Interval_Time = 60;

        /// <summary>
        /// Time of the last WAP reconcile pass. MinValue makes the first non-standalone pass
        /// reconcile immediately.
        /// </summary>
        private System.DateTime WapLastReconciletime = DateTime.MinValue;
        /// <summary>
        /// Compared against TimeSpan.TotalSeconds, so this means 90 seconds between WAP
        /// reconciliations.
        /// </summary>
        private double WapReconcileIntervalTime = 90;

        /// <summary>
        /// Set by Init or StandaloneInit. It is copied into new VmmDomain objects and into the
        /// VlanNsUpdate and HostOpflexInfo results.
        /// </summary>
        private string VmmStampId;
        /// <summary>
        /// Null until Init or StandaloneInit runs. Any method that dereferences it before then
        /// throws NullReferenceException.
        /// </summary>
        private IfcProxyCore Proxy;

        /// <summary>
        /// Uses the default case-sensitive string comparer. Keys are SCVMM domain keys when filled
        /// from SCVMM, and APIC domain names when filled by UpdateVmmDomains. Dictionary.Add throws
        /// on a duplicate key.
        /// </summary>
        protected Dictionary<string, VmmDomain> VmmDomains; //cloudname->cloud object

        public ApicController()
        {
            Logger.Writeline("# ApicController()");
            VmmDomains = new Dictionary<string, VmmDomain>();
        }

        /// <summary>
        /// Initialize and connect to SCVMM
        /// </summary>
        public void Init(string vmmStamp)
        {
            // Connects the proxy, then loads every SCVMM domain into the cache. Calling this twice
            // on the same instance makes VmmDomains.Add throw ArgumentException for keys already
            // cached.
            Logger.Writeline("# Init({0})", vmmStamp);
            // save stamp
            VmmStampId = vmmStamp;
            
            // The proxy must be created and initialized with VLAN encapsulation before
            // GetVmmDomains can be queried.
            Proxy = new IfcProxyCore();
            Proxy.Init(vmmStamp, Calranex.ACI.SCVMM.Contracts.SCVMMEncapType.VLAN);

            // get all clouds
            Dictionary<string, VMMDomainData> vmmList = Proxy.GetVmmDomains();
            foreach (KeyValuePair<string, VMMDomainData> kvp in vmmList)
            {
                Logger.Writeline("Adding VMM Cloud {0} in VMM Stamp {1}", kvp.Key, vmmStamp);
                VmmDomain vmmDom;
                // In standalone mode each domain is built with a null proxy; otherwise it shares
                // this controller's Proxy.
                if (PoliciesController.StandaloneVMMOnly)
                {
                    // In Standalone mode, dont pass Proxy to VmmdomainP. 
                    vmmDom = new VmmDomain(kvp.Key, vmmStamp, vmmStamp, kvp.Value.VMMDomainName, null, kvp.Value.LeagacyWAPMode, kvp.Value.LegacyWAPSwitchSuffix);
                }
                else
                {
                    vmmDom = new VmmDomain(kvp.Key, vmmStamp, vmmStamp, kvp.Value.VMMDomainName, Proxy, kvp.Value.LeagacyWAPMode, kvp.Value.LegacyWAPSwitchSuffix);
                }
                VmmDomains.Add(kvp.Key, vmmDom);
            }
        }

        //---------------------------
        // Update vmm clouds 
        //---------------------------
        public void UpdateClouds()
        {
            // Works in two passes. The first adds SCVMM domains missing from the cache. The second
            // removes cached domains that SCVMM no longer reports. Existing entries are only
            // logged and are not refreshed.
            Dictionary<string, VMMDomainData> vmmList = Proxy.GetVmmDomains();
            VmmDomain newVmmDom;
            foreach (KeyValuePair<string, VMMDomainData> kvp in vmmList)
            {
                string vmmDomName;
                
                vmmDomName = kvp.Key;
                // A domain already cached keeps its original VmmDomain object, even if SCVMM now
                // reports different data for it.
                if (VmmDomains.ContainsKey(vmmDomName))
                {
                    Logger.Writeline("Cloud {0} already exists", vmmDomName);
                }
                else
                {
                    Logger.Writeline("Adding VMM Cloud {0} in VMM Stamp {1}", vmmDomName, VmmStampId);
                    if (PoliciesController.StandaloneVMMOnly)
                    {
                        // In Standalone mode, dont pass Proxy to VmmdomainP. Proxy set later GetScvmmEpgPolicyNode 
                        newVmmDom = new VmmDomain(vmmDomName, VmmStampId, VmmStampId, kvp.Value.VMMDomainName, null,  kvp.Value.LeagacyWAPMode, kvp.Value.LegacyWAPSwitchSuffix);
                    }
                    else
                    {
                        newVmmDom = new VmmDomain(vmmDomName, VmmStampId, VmmStampId, kvp.Value.VMMDomainName, Proxy, kvp.Value.LeagacyWAPMode, kvp.Value.LegacyWAPSwitchSuffix);
                    }
                    VmmDomains.Add(vmmDomName, newVmmDom);
                }
            }
                        
            bool bDelete;
            // Iterates a snapshot, because removing from the dictionary while enumerating it
            // directly would throw InvalidOperationException.
            foreach (KeyValuePair<string, VmmDomain> kvp in VmmDomains.ToArray())
            {
                if (vmmList.ContainsKey(kvp.Key) == false)
                {
                    Logger.Writeline("Cloud {0} is present in cache but not in SCVMM", kvp.Key);

                    // Outside standalone mode the SCVMM-side cleanup is skipped and treated as
                    // done. In standalone mode VmmDomain.Cleanup must report success before the
                    // APIC cleanup is attempted.
                    bDelete = true;
                    if (!PoliciesController.StandaloneVMMOnly) 
                    {
                        Logger.Writeline("WAP Controller - no SCVMM Cleanup required");
                    }
                    else
                    {
                        bDelete = kvp.Value.Cleanup();
                    }
                    if (bDelete == true)
                    {
                        Logger.Writeline("Cloud has been cleaned ip", kvp.Key);
                        // The entry is dropped only if the APIC cleanup also succeeds. Otherwise
                        // it stays cached, and the next UpdateClouds call tries again.
                        if (kvp.Value.CleanupFromApic())
                        {
                            Logger.Writeline("Removing cloud {0} from cache", kvp.Key);
                            VmmDomains.Remove(kvp.Key);
                        }
                    }
                }
            }
        }

        //------------------------------------------------------------------------------------
        // Find cached Subscription Id and Tenant
        //------------------------------------------------------------------------------------
        public string GetSubscriptionIdForCachedTenant(string tenantName)
        {
            // Asks each cached domain in dictionary enumeration order and returns the first
            // non-empty subscription id. It returns an empty string when there are no domains or
            // none matches.
            string subscriptionId = string.Empty;
            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                subscriptionId = vmmDom.GetSubscriptionIdForCachedTenant(tenantName);
                if (string.IsNullOrEmpty(subscriptionId) == false)
                    return subscriptionId;
            }

            return string.Empty;
        }
        //------------------------------------------------------------------------------------
        // Find cached Subscription's associated tenant name
        //------------------------------------------------------------------------------------
        public string GetUsernameForCachedTenant(string subscriptionId)
        {
            // Same first-match scan as the subscription lookup, but keyed by subscription id; an
            // empty string means no domain knew it.
            string adminUsername = string.Empty;
            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                adminUsername = vmmDom.GetUsernameForCachedTenant(subscriptionId);
                if (string.IsNullOrEmpty(adminUsername) == false)
                    return adminUsername;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true at the first domain whose GetAndUpdateEndpointGroupType succeeds, with the
        /// out values from that call. With no domains the outs keep UNDEFINED and empty strings.
        /// When every domain returns false, bdName and bdTenant hold whatever the last domain
        /// assigned.
        /// </summary>
        public bool GetOrUpdateEpgTypeForCachedTenant(string apicTenantName, string epgName, string apName, out WAPACIEPGType epgType, out string bdName, out string bdTenant)
        {
            epgType = WAPACIEPGType.UNDEFINED;
            bdName = string.Empty;
            bdTenant = string.Empty;

            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                epgType = WAPACIEPGType.UNDEFINED;
                if (vmmDom.GetAndUpdateEndpointGroupType(apicTenantName, apName, epgName, out epgType, out bdName, out bdTenant) == true)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Appends to the caller's list without clearing it first, so repeated calls accumulate
        /// duplicates.
        /// </summary>
        public void GetAllVmmDomains(List<string> domains)
        {
            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                domains.Add(vmmDom.GetVmmDomName());
            }
        }

        //---------------------------
        // Get Cloud by Id
        //---------------------------
        public VmmDomain GetCloudById(string id)
        {
            // The Guid constructor throws FormatException for a malformed id and
            // ArgumentNullException for null, before SCVMM is queried.
            Guid cloudId = new Guid(id);
            // Builds a fresh VmmDomain for the cloud and does not add it to the cache. The id
            // string is passed as the second constructor argument, and the legacy flag is false.
            Microsoft.SystemCenter.VirtualMachineManager.Cloud cloud = Proxy.GetCloud(cloudId);
            if (cloud != null)
            {
                string vmmDomName = Proxy.GetVmmDomName(cloud).VMMDomainName;
                VmmDomain vmmDom;
                if (PoliciesController.StandaloneVMMOnly)
                {
                    // In Standalone mode, dont pass Proxy to VmmdomainP. Proxy set later.
                    vmmDom = new VmmDomain(vmmDomName, id, VmmStampId, string.Empty, null, false, string.Empty);
                }
                else
                {
                    vmmDom = new VmmDomain(vmmDomName, id, VmmStampId, string.Empty, Proxy, false, string.Empty);
                }
                return vmmDom;
            }
            else
                return null;
        }

        //---------------------------
        // Find cloud by subscription
        //---------------------------
        public VmmDomain FindCloudForSubscription(string subscription)
        {
            // FindVmmDomForSubscription returns string.Empty rather than null when nothing
            // matches. That case passes the null check and then fails ContainsKey, so the result
            // is still null.
            string vmmDomName = FindVmmDomForSubscription(subscription);
            if (vmmDomName != null)
            {
               if (VmmDomains.ContainsKey(vmmDomName))
                   return VmmDomains[vmmDomName];
            }

            return null;
        }

        //-------------------------------
        // Find vmmdom by subscription
        //-------------------------------
        public string FindVmmDomForSubscription(string subscription)
        {
            // Guid.Empty from the proxy means no cloud holds the subscription, which gives an
            // empty name. A known id whose cloud object cannot be loaded throws
            // InvalidOperationException instead.
            Guid cloudId = Proxy.FindCloudIdForSubscription(subscription);
            if (cloudId == Guid.Empty)
                return string.Empty;
            Microsoft.SystemCenter.VirtualMachineManager.Cloud cloud = Proxy.FindCloudById(cloudId);
            if (cloud != null)
                return Proxy.GetVmmDomName(cloud).VMMDomainName;
            else
                throw new InvalidOperationException(string.Format(PsHelper.cloudNotFound + " object for Id {0}", cloudId));
        }

        //------------------------------------
        // Find vmmdom by cloud name EXACT
        //------------------------------------
        public string GetVmmDomNameForCloud(string cloudName)
        {
            // Exact, case-sensitive key match against the cache. A missing cloud gives an empty
            // string.
            VmmDomain cloudVmmDom = null;
            if (VmmDomains.TryGetValue(cloudName, out cloudVmmDom))
                return cloudVmmDom.GetVmmDomName();
            return string.Empty;
        }

        //------------------------------------------------------------------------------------
        // Find cached Subscription Id and Tenant
        //------------------------------------------------------------------------------------
        public string GetVmmCtrlrNameForCachedTenant(string subscriptionId)
        {
            // Resolves the domain through SCVMM rather than the cache and then asks the proxy for
            // the controller name. InvalidOperationException from FindVmmDomForSubscription
            // propagates to the caller.
            string vmmCtrlrName = string.Empty;

            string vmmDom = FindVmmDomForSubscription(subscriptionId);
            if (!string.IsNullOrEmpty(vmmDom))
            {
                vmmCtrlrName = Proxy.GetVmmCtrlrNameViaNetworkService(vmmDom);
                if (!string.IsNullOrEmpty(vmmCtrlrName))
                    return vmmCtrlrName;
            }

            return string.Empty;
        }

        /// <summary>
        /// Produces one VlanNsUpdate per encapsulation block that APIC returns for each domain's
        /// VLAN namespace. For example, a namespace with two blocks yields two entries with Start
        /// and End set. A namespace with no blocks yields one entry carrying only Name, SCVMMCloud
        /// and SCVMMStamp.
        /// </summary>
        public void GetAllVlanNs(List<VlanNsUpdate> vlans)
        {
            bool added;
            string name;
            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                added = false;
                name = vmmDom.GetVlanNsName();
                // The block ranges come from APIC over REST, not from SCVMM, with one request per
                // cached domain.
                imdata vlanns = Calranex.ACI.Apic.RestClient.ApicClient.GetEncapBlksFromApic(name);
                if (vlanns.Items != null)
                {
                    foreach (imdataFvnsEncapBlk b in vlanns.Items)
                    {
                        VlanNsUpdate vn = new VlanNsUpdate();
                        vn.Name = vmmDom.GetVlanNsName();
                        vn.SCVMMCloud = vmmDom.GetName();
                        vn.SCVMMStamp = VmmStampId;
                        vn.Start = b.from;
                        vn.End = b.to;
                        vlans.Add(vn);
                        added = true;
                    }
                }
                // Guarantees that every cached domain appears at least once in the output, even
                // when APIC returned no Items.
                if (!added)
                {
                    VlanNsUpdate vn = new VlanNsUpdate();
                    vn.Name = vmmDom.GetVlanNsName();
                    vn.SCVMMCloud = vmmDom.GetName();
                    vn.SCVMMStamp = VmmStampId;
                    vlans.Add(vn);
                }
            }
        }
        //------------------------------------
        // list endpoints
        //------------------------------------
        public void ListEndPointGroups(string subscriptionId, List<Calranex.ACI.WAP.ApiClient.DataContracts.EndPointGroup> eps)
        {
            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                vmmDom.ListEndPointGroups(subscriptionId, eps);
            }
        }

        //---------------------------------------------
        // loops through cloud, scales well so far ...
        //---------------------------------------------
        public bool IsSCVMMResyncNeeded()
        {
            // Reports whether any SCVMM job since the previous check touched an object type that
            // needs a compute inventory resync. Any error while querying is logged and reported as
            // false.
            bool bResync = false;
            try
            {
                // The current time is captured before the query. Storing it as the next lower
                // bound means the next window starts no later than this query did.
                System.DateTime LastSynctime = DateTime.Now;
                System.Collections.ObjectModel.Collection<Microsoft.SystemCenter.VirtualMachineManager.Task> recentjobs = Proxy.GetRecentJobs(CompInventoryLastCheckTime);
                
                //Store System time for Future Job Checks.
                CompInventoryLastCheckTime = LastSynctime;
                // Every job is logged. A single matching job is enough to set the result, but the
                // loop still runs to the end.
                foreach (Microsoft.SystemCenter.VirtualMachineManager.Task job in recentjobs)
                {
                    Logger.Writeline("# Job Status : {0}, {1}, {2}", job.Name, job.ResultObjectType, job.IsCompleted);

                    // The listed cases all fall through to the same assignment. Any other object
                    // type leaves the result unchanged.
                    switch (job.ResultObjectType)
                    {
                        //Triggers SCVMM Comp Inventory syn
                        //
                        // Cloud 1
                        // LogicalSwitch 8
                        //LifeCycleDeployJob;
                        //VMMServer;
                        case CarmineObjectType.Cloud:
                        case CarmineObjectType.LogicalSwitch:
                        case CarmineObjectType.VMMServer:
                        case CarmineObjectType.LifeCycleDeployJob:
                        //Failover CLuster
                        case CarmineObjectType.Cluster:
                        case CarmineObjectType.ClusterService:
                        //MACPOOLS
                        case CarmineObjectType.GidMACPool:
                        case CarmineObjectType.UplinkPortProfileSet:
                        case CarmineObjectType.FetchConfigJobSet:
                        case CarmineObjectType.NetworkManagerSettingsExtension:
                        case CarmineObjectType.HostOpFlexSettings:
                        case CarmineObjectType.VMNetworkPortGroup:
                        case CarmineObjectType.VirtualNetworkPortConfiguration:
                            bResync = true;
                            break;

                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // If GetRecentJobs itself throws, the check time has not yet been advanced, so the
                // same window is queried again next time.
                Logger.Writeline("Failed to retrieve recents SCVMM tasks!!");
                Logger.Writeline("{0}", e.ToString());
            }
            return bResync;
        }

        //---------------------------
        // Process state
        //---------------------------
        public void ProcessPendingState()
        {
            // Decides once, up front, whether this pass needs a compute inventory sync
            // (standalone) or a WAP reconcile (otherwise). It then processes every non-excluded
            // domain that is not pending cleanup, in parallel.
            HashSet<string> excludedClouds = new HashSet<string>();

            System.DateTime LastSynctime = DateTime.Now;
            System.TimeSpan interval;
            System.TimeSpan WapInterval;
            bool compInventoryNeeded = false;

            // Both intervals are measured from the same instant, and every parallel iteration
            // reuses them, so all domains in one pass see the same timing decision.
            interval = LastSynctime - CompInventoryLastSyncTime; 
            WapInterval = LastSynctime - WapLastReconciletime;

            if (PoliciesController.StandaloneVMMOnly)
            {
                //Skip excluded clouds for handling pending changes
                AdminSettingsController.GetExcludedClouds(excludedClouds);
                //Check for compute inventory job if sync timeout is reached
                if (interval.TotalMinutes >= Comp_Inventory_Sync_Interval_Time || IsSCVMMResyncNeeded())
                { 
                    compInventoryNeeded = true;    
                }
                   
            }

            // loop thru clouds and handle outside callback state
            // last job check or sync, outside loop
            Parallel.ForEach(VmmDomains.Values, cloud =>
            {
                if (excludedClouds.Contains(cloud.GetName()))
                {
                    Logger.Writeline("Skipping cloud {0}", cloud.GetName());
                    return;
                }

                // Domains marked PendingCleanup are left alone here; UpdateVmmDomains is where
                // they are cleaned up or revived.
                if (cloud.PendingCleanup == false)
                {
                    if (PoliciesController.StandaloneVMMOnly)
                    {
                        cloud.ProcessPendingState();
                        // A domain syncs if this pass needs inventory overall, or if that domain
                        // itself requests a resync through ReconcileResyncNeeded.
                        if (compInventoryNeeded || cloud.ReconcileResyncNeeded)
                        {
                            Logger.Writeline("Comp Inventory Sync needed", interval.TotalMinutes);
                            cloud.SyncComputeInventoryTask();
                            // The timestamp is written from inside the parallel loop, so the last
                            // iteration to sync sets the value that the next pass measures
                            // against.
                            CompInventoryLastSyncTime = DateTime.Now;
                        }
                    }
                    else
                    {
                        // For example, 95 seconds since the last reconcile is at least 90, so
                        // every eligible domain reconciles on this pass. At 60 seconds none does.
                        if (WapInterval.TotalSeconds >= WapReconcileIntervalTime)
                        {
                            Dictionary<string, SCVMMConfigStatus> resultDict = null; 
                            try
                            {
                                // If reconciliation throws, resultDict stays null and that null is
                                // still handed to ProcessPendingVmNetworksforWAP.
                                resultDict = cloud.ReconcileWithApic();
                            }
                            catch (Exception e)
                            {
                                Logger.Writeline(" VmmDomP {0} ReconcileWithAPIc Failed. Exception: Msg: {1} \n Details {2}", cloud.Name, e.Message, e.ToString());
                            }

                            try
                            {
                                cloud.ProcessPendingVmNetworksforWAP(resultDict);
                            }
                            catch (Exception e)
                            {
                                Logger.Writeline(" VmmDomP {0} ProcessPendingVmNetworksforWAP Failed. Exception: Msg: {1} \n Details {2}", cloud.Name, e.Message, e.ToString());
                            }
                            
                            // Set after each domain's reconcile, not once per pass. The next pass
                            // then measures from whichever domain finished last.
                            WapLastReconciletime = System.DateTime.Now;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Sends a heartbeat for each cached domain. One domain failing is logged, and the loop
        /// moves on to the next.
        /// </summary>
        public void ProcessVmmDomHBSend()
        {
            if (VmmDomains == null || !VmmDomains.Any())
            {
                return;
            }


            // loop thru Vmmdom and handle outside callback state
            //Sending VmmDOm to Admin controller.
            foreach (VmmDomain vmmDom in VmmDomains.Values)
            {
                try
                {
                    vmmDom.CheckAndSendHBToAPic("ProcessVmmDomHBSend");
                }
                catch (Exception e)
                {
                    Logger.Writeline(" VmmDomP {0} CheckAndSendHBToAPic Failed. Exception: Msg: {1} \n Details {2}", vmmDom.Name, e.Message, e.ToString());
                }
            }
        }

        //------------------------------------
        // get Opflex info
        //------------------------------------
        public void GetOpflexInfo(List<HostOpflexInfo> opflexes, string HostName="")
        {
            // HostName defaults to an empty string and is passed to GetHostsOnSwitch unchanged.
            // Each returned virtual network adds one HostOpflexInfo, tagged with this stamp.
            try
            {
                Dictionary<Guid, VirtualNetwork> hostsWithswitch = new Dictionary<Guid, VirtualNetwork>();
                Proxy.GetHostsOnSwitch(hostsWithswitch, HostName);

                foreach (VirtualNetwork vn in hostsWithswitch.Values)
                {
                    HostOpflexInfo opflex = new HostOpflexInfo();
                    opflex.HostName = vn.VMHost.Name;
                    opflex.SCVMM = VmmStampId;

                    // acquire 1st Opflex IPv4 IpAddress
                    foreach (var nic in vn.VMHostNetworkAdapters)
                    {
                        // The test is on the logical switch name, not on the adapter. If the name
                        // is set, only the first adapter is used. If it is empty, the entry is
                        // still added without VTEP values.
                        if (string.IsNullOrEmpty(vn.LogicalSwitch.Name) == false)
                        {
                            // set PhyAddress
                            if (nic.IPAddresses != null && nic.IPAddresses.Any())
                            {
                                // Takes the first IP address of that adapter, whatever its address
                                // family, and stores its string form.
                                opflex.VtepIpAddress = nic.IPAddresses.FirstOrDefault().ToString();
                            }

                            // set MacAddress
                            opflex.VtepMacAddress = nic.PhysicalAddress;
                            break;
                        }
                    }

                    opflexes.Add(opflex);
                }
            }
            catch (Exception e)
            {
                // An exception stops the enumeration; entries already added to the caller's list
                // stay there.
                Logger.Writeline("Failed to enumerate Hosts with switches with exception {0}", e);
            }
        }

        //
        // Porting Wap Agent Functions to this class
        //
        public void StandaloneInit(string vmmStamp)
        {
            // save stamp
            VmmStampId = vmmStamp;

            // initialize SCVMM proxy
            Proxy = new IfcProxyCore();
            // Only sets the stamp and connects the proxy. Unlike Init, it leaves the domain cache
            // untouched.
            Proxy.Init(VmmStampId, Calranex.ACI.SCVMM.Contracts.SCVMMEncapType.VLAN);
        }
        /// <summary>
        /// Cleans up every cached domain without clearing duplicate-root-container faults on other
        /// domains. Only domains whose cleanup succeeds are removed, and it iterates a snapshot so
        /// removal is allowed.
        /// </summary>
        public void Cleanup()
        {
            foreach (KeyValuePair<string, VmmDomain> kvp in VmmDomains.ToArray())
            {
                try
                {
                    if (CleanupVmmDomain(kvp.Key, false))
                    {
                        Logger.Writeline(EventLogEntryType.Information, "Successfully removed Logical Switch, Logical Networks and VM Networks for vmmDomain {0}.", kvp.Key);
                        VmmDomains.Remove(kvp.Key);
                    }
                    else
                    {
                        Logger.Writeline("Failed: Cleanup vmmDomain {0}.", kvp.Key);
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged at Warning level only when the count is a multiple of
                    // 10000: 0 (the first failure), 10000, 20000 and so on. Counts 1 to 9999 use
                    // the plain log.
                    if ((kvp.Value.Count_FailedDeletion) % (10000) == 0)
                    {
                        Logger.Writeline(EventLogEntryType.Warning, "Failed: Deletion of vmmDomain {0}. Exception {1}. FailedCount: {2}", kvp.Key, e.ToString(), kvp.Value.Count_FailedDeletion);
                    }
                    else
                    {
                        Logger.Writeline("Failed: Deletion of vmmDomain {0}. Exception {1}. FailedCount: {2}.", kvp.Key, e.ToString(), kvp.Value.Count_FailedDeletion);
                    }
                    //try keep track of fail cout before we alarmmuch.
                    (kvp.Value).Count_FailedDeletion++;
                }
            }
        }


        /// <summary>
        /// Returns the live cache rather than a copy, so callers that change it change this
        /// controller's state.
        /// </summary>
        public Dictionary<string, VmmDomain> GetAllVmmDomainAndClouds()
        {
            return VmmDomains;
        }
        /// <summary>
        /// Brings the cache in line with APIC controller policies, keyed by domain name, in three
        /// phases. First it adds new domains and rebuilds changed ones. Then it drops keys skipped
        /// for a non-FQDN host from the caller's dictionary. Finally it cleans up cached domains
        /// that APIC no longer lists or that are pending cleanup.
        /// </summary>
        public void UpdateVmmDomains(Dictionary<string, imdataVmmCtrlrP> apicVmmDomCloudList)
        {
            List<string> domainsToSkip = new List<string>();

            VmmDomain cloudVmmDom = null;
            imdataVmmCtrlrP vmmCtrlrP = null;
            foreach (KeyValuePair<string, imdataVmmCtrlrP> kvp in apicVmmDomCloudList)
            {
                cloudVmmDom = null;
                vmmCtrlrP = kvp.Value;

                //If Given Vmm Domain is present or not.

                if (VmmDomains.TryGetValue(kvp.Key, out cloudVmmDom) == false)
                {
                    //not present case
                    string[] hostNames = vmmCtrlrP.hostOrIp.Split('.');
                    // A host with no dot is skipped. For example, "vmm01" splits into 1 part and
                    // is skipped, while "vmm01.corp.local" splits into 3 parts and is added. A
                    // dotted IPv4 address also passes this test.
                    if (hostNames.Length == 1)
                    {
                        Logger.Writeline("Skipping Add vmmCtrlrP - HostOrIp is not an FQDN: {0}", vmmCtrlrP.hostOrIp);
                        domainsToSkip.Add(kvp.Key);
                        continue;
                    }
                    Logger.Writeline(EventLogEntryType.Information, "Adding New vmmDomain: {0} Ctrlr: {1} HostOrIP: {2} cloud: {3}.", kvp.Key, vmmCtrlrP.name, vmmCtrlrP.hostOrIp, vmmCtrlrP.rootContName);
                    // AddVmmDomain builds the domain with a null proxy and uses the policy host as
                    // its stamp.
                    AddVmmDomain(kvp.Key, vmmCtrlrP.hostOrIp, vmmCtrlrP);
                }
                else
                {
                    //Present Case
                    if((VmmDomains[kvp.Key].LegacyWAPDomain == false && !string.IsNullOrEmpty(VmmDomains[kvp.Key].ScvmmCloud) && 
                       string.Compare(VmmDomains[kvp.Key].ScvmmCloud, vmmCtrlrP.rootContName, true) != 0)
                    || (VmmDomains[kvp.Key].LegacyWAPDomain == true && !string.IsNullOrEmpty(VmmDomains[kvp.Key].Name) && 
                       string.Compare(VmmDomains[kvp.Key].Name, vmmCtrlrP.rootContName, true) != 0)
                    || (!string.IsNullOrEmpty(VmmDomains[kvp.Key].VmmStampId) && 
                       string.Compare(VmmDomains[kvp.Key].VmmStampId, vmmCtrlrP.hostOrIp, true) != 0)
                    || (!string.IsNullOrEmpty(VmmDomains[kvp.Key].VmmCtrlrName) && 
                       string.Compare(VmmDomains[kvp.Key].VmmCtrlrName, vmmCtrlrP.name, true) != 0))
                    {
                        //Clear and add VmmDomain
                        Logger.Writeline(EventLogEntryType.Information, "Deleting/Adding : Existing vmmDomain: {0} Ctrlr: {1} HostOrIP: {2} cloud: {3}. New ctrlr: {4} HostOrIP: {5} cloud: {6} ",
                           kvp.Key, VmmDomains[kvp.Key].VmmCtrlrName, VmmDomains[kvp.Key].VmmStampId, VmmDomains[kvp.Key].ScvmmCloud,
                           vmmCtrlrP.name, vmmCtrlrP.hostOrIp, vmmCtrlrP.rootContName);
                        // Reached when the cached cloud, stamp or controller name differs
                        // case-insensitively from the APIC policy; the cloud is ScvmmCloud for
                        // non-legacy domains and Name for legacy ones. An empty cached value never
                        // counts as a change.
                        try
                        {
                            // Cleanup runs without clearing duplicate faults. Only a successful
                            // cleanup lets the old entry be removed and rebuilt from the new
                            // policy.
                            if (CleanupVmmDomain(kvp.Key, false))
                            {
                                Logger.Writeline("Success: Cleanup vmmDomain {0}, removing it.", kvp.Key);

                                VmmDomains.Remove(kvp.Key);

                                //Re add vmmDom.
                                string[] hostNames = vmmCtrlrP.hostOrIp.Split('.');
                                // The old entry is already removed at this point. A non-FQDN host
                                // therefore leaves the domain absent from the cache, and it is
                                // also dropped from the caller's dictionary.
                                if (hostNames.Length == 1)
                                {
                                    Logger.Writeline("Skipping Cleanup-Add vmmCtrlrP - HostOrIp is not an FQDN: {0}", vmmCtrlrP.hostOrIp);
                                    domainsToSkip.Add(kvp.Key);
                                    continue;
                                }
                                Logger.Writeline("Adding new vmmDomain {0} with cloud {1}.", kvp.Key, kvp.Value);
                                AddVmmDomain(kvp.Key, vmmCtrlrP.hostOrIp, vmmCtrlrP);
                                Logger.Writeline(EventLogEntryType.Information, "Successfully updated vmmDomain {0} with New hostOrIp {1} and cloud {2} ",
                                            kvp.Key, vmmCtrlrP.hostOrIp, vmmCtrlrP.rootContName);
                            }
                            else
                            {
                                // Failed cleanup keeps the old entry and settings. The same
                                // mismatch is detected, and cleanup retried, on the next call,
                                // with Warning logs at failure counts 0, 10000 and so on.
                                if ((VmmDomains[kvp.Key].Count_FailedCleanup) % (10000) == 0)
                                {
                                    Logger.Writeline(EventLogEntryType.Warning, "Failed: Cleanup vmmDomain {0} failed to update new cloud {1} from old cloud {2}. FailedCount {3}",
                                           kvp.Key, kvp.Value, VmmDomains[kvp.Key].ScvmmCloud, VmmDomains[kvp.Key].Count_FailedCleanup);
                                }
                                else
                                {
                                    Logger.Writeline("Failed: Cleanup vmmDomain {0} failed to update new cloud {1} from old cloud {2}. FailedCount {3}",
                                                         kvp.Key, kvp.Value, VmmDomains[kvp.Key].ScvmmCloud, VmmDomains[kvp.Key].Count_FailedCleanup);
                                }
                                //try keep track of fail cout before we alarmmuch.
                                VmmDomains[kvp.Key].Count_FailedCleanup++;
                            }
                        }
                        catch (Exception e)
                        {
                            if ((VmmDomains[kvp.Key].Count_FailedCleanup) % (10000) == 0)
                            {
                                Logger.Writeline(EventLogEntryType.Warning, "Failed: Cleanup vmmDomain {0} failed to update new cloud {1} from old cloud {2}. Exception: {3}. Failedcount {4}",
                                    kvp.Key, kvp.Value, VmmDomains[kvp.Key].ScvmmCloud, e.ToString(), VmmDomains[kvp.Key].Count_FailedCleanup);
                            }
                            else
                            {
                                Logger.Writeline("Failed: Cleanup vmmDomain {0} failed to update new cloud {1} from old cloud {2}. Exception: {3}. FailedCount {4}",
                                     kvp.Key, kvp.Value, VmmDomains[kvp.Key].ScvmmCloud, e.ToString(), VmmDomains[kvp.Key].Count_FailedCleanup);
                            }
                            //try keep track of fail cout before we alarmmuch.
                            VmmDomains[kvp.Key].Count_FailedCleanup++;
                            // Skips the rest of this domain's handling; the loop moves on to the
                            // next policy entry.
                            continue;
                        }
                    }
                    else
                    {
                        //Nothing has changed.  update vmmCtrlrB.
                        //note: apic policy had OLDcloud information. in such cases the cloud will be empty during cleanup.
                        VmmDomains[kvp.Key].UpdateCtrlrPInfo(vmmCtrlrP);
                        // CleanupTenantsCache runs only for domains pending cleanup, because of
                        // short-circuit evaluation. If it succeeds, the domain is revived instead
                        // of being deleted in the final phase.
                        if (VmmDomains[kvp.Key].PendingCleanup == true && VmmDomains[kvp.Key].CleanupTenantsCache() == true)
                        {
                            //We are recreating vmmdomains that was deleted due to newwap changes.  recreate scvmm apic vmmdomains.
                            Logger.Writeline(EventLogEntryType.Information, "APIC Deleted vmmDomain {0} got re-added, so clearing cleanup and infraDone flag.", kvp.Key);
                            VmmDomains[kvp.Key].PendingCleanup = false;
                            // Clearing this flag lets the domain's SCVMM infrastructure
                            // configuration be applied again.
                            VmmDomains[kvp.Key].IsVMMInfraConfigApplied = false;
                        }
                    }
                }
            }


            // This changes the caller's dictionary: skipped keys count as absent from APIC in the
            // next phase, so any cached entry under that key is cleaned up.
            foreach (string vmmDom in domainsToSkip)
            {
                apicVmmDomCloudList.Remove(vmmDom);
            }
            // in cache but not in APIC, need to cleanup
            foreach (String vmmDomName in VmmDomains.Keys.ToArray())
            {
                // Domains still pending cleanup are removed even when APIC lists them; domains
                // revived above no longer carry the flag.
                if ((apicVmmDomCloudList.ContainsKey(vmmDomName) == false) || (VmmDomains[vmmDomName].PendingCleanup == true))
                {
                    Logger.Writeline("Deleting VmmDomain {0}", vmmDomName);
                    try
                    {
                        // Passing true also clears a matching duplicate-root-container fault on
                        // another domain once this one is cleaned up.
                        if (CleanupVmmDomain(vmmDomName, true))
                        {
                            Logger.Writeline(EventLogEntryType.Information, "Successfully removed Logical Switch, Logical Networks and VM Networks for vmmDomain {0}.", vmmDomName);
                            VmmDomains.Remove(vmmDomName);
                        }
                        else
                        {
                            Logger.Writeline("Failed: Cleanup vmmDomain {0}.", vmmDomName);
                        }
                    }
                    catch (Exception e)
                    {
                        //try keep track of fail cout before we alarmmuch.

                        if ((VmmDomains[vmmDomName].Count_FailedDeletion) % (10000) == 0)
                        {
                            Logger.Writeline(EventLogEntryType.Warning, "Failed: Deletion of vmmDomain {0}. Exception {1}. FailedCount {2}", vmmDomName, e.ToString(), VmmDomains[vmmDomName].Count_FailedDeletion);
                        }
                        else
                        {
                            Logger.Writeline("Failed: Deletion of vmmDomain {0}. Exception {1} FailedCount {2}", vmmDomName, e.ToString(), VmmDomains[vmmDomName].Count_FailedDeletion);
                        }
                        // The counter only throttles log severity; the domain stays cached and is
                        // retried on the next call.
                        VmmDomains[vmmDomName].Count_FailedDeletion++;
                    }
                }
            }
        }

        //------------
        // vmmDomain
        //--------------
        public void AddVmmDomain(string vmmDomainName, string ctrlrHostOrIP, imdataVmmCtrlrP vmmCtrlrP=null)
        {
            // The domain name is used for the first two constructor arguments and the controller
            // host as the stamp, with a null proxy whatever the mode. Dictionary.Add throws if the
            // name is already cached.
            Logger.Writeline("Adding VMM Domain {0}", vmmDomainName);
            VmmDomain newVmmDom = new VmmDomain(vmmDomainName, vmmDomainName, ctrlrHostOrIP, string.Empty, null, false, string.Empty);
            VmmDomains.Add(vmmDomainName, newVmmDom);
            if (vmmCtrlrP != null)
            {
                // ScvmmCloud is read only after UpdateCtrlrPInfo has run. When it is still empty,
                // the duplicate check below is skipped.
                VmmDomains[vmmDomainName].UpdateCtrlrPInfo(vmmCtrlrP);
                //check for duplictate rootctrl names
                if (string.IsNullOrEmpty(VmmDomains[vmmDomainName].ScvmmCloud))
                    return;

                if (!PoliciesController.StandaloneVMMOnly)
                {
                    // Outside standalone mode, the first other domain whose ScvmmCloud equals this
                    // policy's root container name, ignoring case, causes bit 2 to be set on the
                    // new domain. That is logged as a duplicate-rootContName fault.
                    foreach (VmmDomain kvp in VmmDomains.Values)
                    {
                        if ((string.Compare(kvp.Name, vmmDomainName, true) != 0)
                            && (string.Compare(kvp.ScvmmCloud, vmmCtrlrP.rootContName, true) == 0))
                        {
                            Logger.Writeline(EventLogEntryType.Information, "Raising FAULT duplicate-rootContName on VmmDom {0} vmmCtrlrP {1}.  Found Matching CloudName {2} deployed in existing vmmDomP {3} vmmCtrlrP {4}", vmmDomainName, vmmCtrlrP.name, kvp.ScvmmCloud, kvp.Name, kvp.CtlrlrName);
                            VmmDomains[vmmDomainName].vmmCtrlr_msftConfigIssues |= 2;
                            break;
                        }
                    }
                }
            }
        }

        //----------------------------
        //  Cleanup Vmmdomain state in SCVMM Proxy
        //----------------------------
        public bool CleanupVmmDomain(string vmmDomaName, bool bCleafFault = true)
        {
            // Outside standalone mode no SCVMM cleanup runs and the result is true. An unknown
            // domain name makes the dictionary indexer throw KeyNotFoundException.
            bool bReturn = true;

            if (PoliciesController.StandaloneVMMOnly)
            {
                bReturn = VmmDomains[vmmDomaName].Cleanup();
            }
            if (bReturn == true)
            {
                //clear fault
                if (bCleafFault && !string.IsNullOrEmpty(VmmDomains[vmmDomaName].ScvmmCloud)
                    && ((VmmDomains[vmmDomaName].vmmCtrlr_msftConfigIssues & 2) == 0))
                {
                    // Runs only when this domain does not carry bit 2 itself. For example, with A
                    // deployed on cloud C and B added later on C with bit 2 set, deleting A clears
                    // B's bit, while deleting B clears nothing.
                    foreach (VmmDomain kvp in VmmDomains.Values)
                    {
                        if ((string.Compare(kvp.Name, VmmDomains[vmmDomaName].Name, true) != 0) 
                            && (kvp.vmmCtrlr_msftConfigIssues & 2)!=0
                            && (string.Compare(kvp.ScvmmCloud, VmmDomains[vmmDomaName].ScvmmCloud, true)==0))
                        {
                            Logger.Writeline("Removing FAULT duplicate-rootContName on VmmDom {0} vmmCtrlrP {1}.  Found Matching CloudName {2} deployed in getting deleted vmmDomP {3} vmmCtrlrP {4} Current vmmCtrlr_msftConfigIssues {5}", 
                                kvp.Name, kvp.VmmCtrlrName, kvp.ScvmmCloud, VmmDomains[vmmDomaName].Name, VmmDomains[vmmDomaName].VmmCtrlrName, kvp.vmmCtrlr_msftConfigIssues.ToString());
                            // Clears only bit 2 and leaves any other issue bits intact. It stops
                            // after the first matching domain.
                            kvp.vmmCtrlr_msftConfigIssues &= (~2);
                            break;
                        }
                    }
                }
            }

            return bReturn;
        }
        public void RefreshVmmdomainFromSCVMM()
        {
            // Rebuilds cache entries from SCVMM domains using the logical switch prefix. When the
            // prefix is empty, the first LogicalSwsToAdd name from the XML infrastructure config
            // is used. When a prefix already exists, vmmInfraConfig is passed on as null.
            string scvmmLogicalSwitchPrefix = Abbreviation.PREFIX_LogicalSwitch;
            string scvmmLogicalNetworkPrefix = Abbreviation.PREFIX_LogicalNetwork;
            SCVMMConfigUpdate vmmInfraConfig = null;
            //If LS Prefix is missing from cache, Read from XML.Most likely during RSync
            if (string.IsNullOrEmpty(scvmmLogicalSwitchPrefix))
            {
                Logger.Writeline("RefreshVmmdomainFromSCVMM:  Reading Directly from XML File for Prefix LS.");
                vmmInfraConfig = Utils.LoadApicVMMInfraConfig(string.Empty, string.Empty, string.Empty);
                foreach (var item in vmmInfraConfig.LogicalSwsToAdd)
                {
                    scvmmLogicalSwitchPrefix = item.Name;
                    //copied the first one and get out of the loop
                    break;
                }
                // Without any logical switch prefix the method returns before touching the cache.
                if (string.IsNullOrEmpty(scvmmLogicalSwitchPrefix))
                {
                    Logger.Writeline("RefreshVmmdomainFromSCVMM:  Could Not found LogicalSwitchPrefix from LoadApicVMMInfraConfig(). Doing nothing.");
                    return;
                }
            }
            Logger.Writeline("RefreshVmmdomainFromSCVMM:  LogicalSwitchPrefix= {0}", scvmmLogicalSwitchPrefix);

            VmmDomain vmmdom = null;
            // Each SCVMM domain is added, and Dictionary.Add throws if a key is already cached.
            Dictionary<string, VMMDomainData> vmmList = Proxy.GetVmmDomains();
            foreach (KeyValuePair<string, VMMDomainData> kvp in vmmList)
            {
                Logger.Writeline("RefreshVmmdomainFromSCVMM:  Adding New Vmmdomain Name= {0}", kvp.Key);
                // create logical network object
                vmmdom = new VmmDomain(kvp.Key, kvp.Key, string.Empty, string.Empty, null, kvp.Value.LeagacyWAPMode, kvp.Value.LegacyWAPSwitchSuffix);
                // Legacy WAP domains take a separate logical-network naming path, chosen by the
                // flag SCVMM reported for that domain.
                if (vmmdom.LegacyWAPDomain == false)
                    vmmdom.UpdateLogicalNetworkName(vmmInfraConfig);
                else
                    vmmdom.UpdateLegacyWAPLogicalNetworkName(vmmInfraConfig);
                vmmdom.UpdateScvmmCloudName();
                vmmdom.UpdateVmmStampId();
                VmmDomains.Add(kvp.Key, vmmdom);
                Logger.Writeline("SCVMM Info VMMDomain: {0} Ctrlr: {1} HostOrIP: {2} cloud: {3} Legacy WAP {4}.", vmmdom.Name, vmmdom.CtlrlrName, vmmdom.VmmStampId, vmmdom.ScvmmCloud, vmmdom.LegacyWAPDomain);
            }
        }
    } //Class ApicController
} //namespace Calranex.ACI.WAP.Api
