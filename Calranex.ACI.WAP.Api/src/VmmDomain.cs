/*
 * Holds the per-domain state that links an APIC VMM domain to one SCVMM controller, and uses it
 * through the IfcProxyCore proxy to name, tear down and query that domain's SCVMM objects. The
 * tenant cache (CurrentTenants, with networks also indexed by GUID in VMNetworksByGuid) is shared
 * with ReconcileTenantTable, which marks and caches its networks, and with the EPG listing and
 * lookup methods here. LogicalSwitchName and LogicalNetworkName stay unset until
 * UpdateLogicalNetworkName or UpdateLegacyWAPLogicalNetworkName runs, so one of those calls must
 * come before Cleanup, UpdateScvmmCloudName and UpdateVmmStampId, which filter inventory by these
 * names. Cleanup removes objects in stages and returns false until every stage is confirmed
 * against a fresh inventory, so a caller has to repeat it until it returns true.
 */
using Calranex.ACI.APIC.RestClient;
using Calranex.ACI.APIC.RestClient.Args.ConnectionArgs;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.vLeaf.Contracts;
using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// Starts true. UpdateVmmStampId sets it to false when the stamp ID came from a four-part
        /// '|'-delimited infra network name, and back to true when it came from the switch's
        /// HOSTORIP data.
        /// </summary>
        public bool bApicInfraVMNW_noDelim = true;
        /// <summary>
        /// Each nonzero value is a distinct single bit (1, 2, 4 up to 0x100), so several issues can
        /// be combined in one integer with bitwise OR and tested separately; 0 means no issue.
        /// </summary>
        public const int msftConfigIssue_not_applicable = 0x0;
        public const int msftConfigIssue_invalid_rootContName = 0x1;
        public const int msftConfigIssue_duplicate_rootContName = 0x2;
        public const int msftConfigIssue_missing_hostGroup_in_cloud = 0x4;
        public const int msftConfigIssue_missing_rootContName = 0x8;
        public const int msftConfigIssue_aaacert_invalid = 0x10;
        public const int msftConfigIssue_inventory_failed = 0x20;
        public const int msftConfigIssue_invalid_object_in_inventory = 0x40;
        public const int msftConfigIssue_duplicate_mac_in_inventory = 0x80;
        public const int msftConfigIssue_zero_mac_in_inventory = 0x100;

        /// <summary>
        /// Serves as CloudName only in standalone mode. UpdateCtrlrPInfo updates it from
        /// rootContName for non-legacy domains, and UpdateScvmmCloudName updates it from the
        /// logical network.
        /// </summary>
        public string ScvmmCloud;

        public string VmmCtrlrName;

        public int Count_FailedDeletion = 0;
        public int Count_FailedCleanup = 0;
        public int Count_FailedProcessing = 0;
        public int Count_FailedVMNetwork = 0;
        /// <summary>
        /// In standalone mode, ReconcileTenantTable sets this to false whenever the logical switch,
        /// logical network or infra VM network of this domain is missing from the SCVMM inventory.
        /// </summary>
        public bool IsVMMInfraConfigApplied = false;

        private SCVMMConfigUpdate ApicVmmInfraConfig;
        public string VmmStampId;

        /// <summary>
        /// Never null after construction, because the constructor creates and initialises its own
        /// proxy when none is passed in.
        /// </summary>
        private IfcProxyCore Proxy;

        public bool bServiceStartUpdate = false; //one time Update all leaf node info with missing scvmm nodes

        public string Name;
        private string ID;
        private string VlanNsName;

        /// <summary>
        /// Cleanup sets this on its first call and nothing here clears it, so it stays true across
        /// repeated Cleanup passes.
        /// </summary>
        public bool PendingCleanup ;

        /// <summary>
        /// When true, SCVMM object names are built from LegacyWAPSwitchSuffix instead of Name:
        /// logical switch and network names, the uplink port profile and VM network names.
        /// </summary>
        public bool LegacyWAPDomain;
        public string LegacyWAPSwitchSuffix;

        private string UniqueID;

        /// <summary>
        /// ReconcileTenantTable sets this when it copies an SCVMM GUID into a cached VM network
        /// that had none.
        /// </summary>
        public bool ReconcileResyncNeeded;

        public int vmmCtrlr_msftConfigIssues = 0;
        public string vmmCtrlr_msftConfigErrMsg = string.Empty;
        public List<string> HostGroupList;

        /// <summary>
        /// Keyed by tenant name with the default case-sensitive string comparer, since no comparer
        /// is supplied. GetSubscriptionIdForCachedTenant and GetUsernameForCachedTenant look
        /// tenants up by this key.
        /// </summary>
        public ConcurrentDictionary<String, Calranex.ACI.WAP.Api.ApicTenant> CurrentTenants = new ConcurrentDictionary<string, Calranex.ACI.WAP.Api.ApicTenant>();
        /// <summary>
        /// Keyed by SCVMM VM network GUID. Cleanup and ReconcileTenantTable use it to find a cached
        /// network when the inventory name alone does not match.
        /// </summary>
        public ConcurrentDictionary<String, SCVMMVmNetworkConfig> VMNetworksByGuid = new ConcurrentDictionary<string, SCVMMVmNetworkConfig>();

        public SCVMMLacpMode LacpModeEnabled = SCVMMLacpMode.Off; //for LACP - enable 
        private DateTime CtrlrHBStartTime = DateTime.MinValue;
        private DateTime ReconcileLacpModeStartTime = DateTime.Now;
        private DateTime SetAllowDynamicVlanOnVnicModeStartTime = DateTime.Now;

        private string uplinkPortProfileName;
        /// <summary>
        /// These names are null until one of the Update...LogicalNetworkName methods runs.
        /// Inventory filtering in Cleanup, UpdateVmmStampId and ReconcileTenantTable compares
        /// against them.
        /// </summary>
        private string LogicalNetworkName;
        private string InfraVmNetworkName;
        private string InfraVmOid;
        private uint InfraVmNetworkVlanId;
        private string LogicalSwitchName;

        private uint HBCount = 1;
        /// <summary>
        /// ReconcileTenantTable checks whether this holds entries to decide if APIC still has to be
        /// told that earlier failures are gone.
        /// </summary>
        private List<IEnumerable<polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf>> LastFailedvmmPlInfo_List = new List<IEnumerable<polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf>>();

        private string ApicInfraUserRole;

        /// <summary>
        /// Name is assigned first because GetVmmDomName, which derives VlanNsName, returns Name.
        /// VmmStampId is assigned before the fallback proxy is initialised with it.
        /// </summary>
        public VmmDomain(string name, string id, string stampId, string uniqueId, IfcProxyCore proxy, bool LegacyWAPOnlyDomain, string LegacyWAPOnlySwitchSuffix)
        {
            this.Name = name;
            this.ID = id;
            this.UniqueID = uniqueId;
            this.VmmStampId = stampId;
            this.VlanNsName = GetVlanNsFromVmmDom(GetVmmDomName());
            Proxy = proxy;
            if (Proxy == null)
            {
                // With no proxy supplied, a new one is bound to this domain's stamp ID with VLAN
                // encapsulation.
                Proxy = new IfcProxyCore();
                Proxy.Init(VmmStampId, SCVMMEncapType.VLAN);
            }
            this.uplinkPortProfileName = IfcProxyCore.GetUplinkPortProfileName(Name);
            this.ScvmmCloud = string.Empty;
            this.VmmCtrlrName = string.Empty;
            this.HBCount = 1;
            this.LastFailedvmmPlInfo_List = new List<IEnumerable<polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf>>();
            this.HostGroupList = new List<string>();
            this.CtrlrHBStartTime = DateTime.MinValue;
            this.ReconcileLacpModeStartTime = DateTime.Now;

            LegacyWAPDomain = LegacyWAPOnlyDomain;
            LegacyWAPSwitchSuffix = LegacyWAPOnlySwitchSuffix;

            // This runs after LegacyWAPDomain and LegacyWAPSwitchSuffix are set, so legacy domains
            // take the uplink port profile name from the suffix and others from Name. This is the
            // value the field keeps.
            this.uplinkPortProfileName = IfcProxyCore.GetUplinkPortProfileName((LegacyWAPDomain ? LegacyWAPSwitchSuffix : Name));
        }

        public string GetApicInfraUserRole()
        {
            // The role is fetched on the first call and cached. A null result from the proxy is
            // not cached, so the next call queries again.
            if (this.ApicInfraUserRole == null)
            {
                this.ApicInfraUserRole = this.Proxy.GetInfraUserRoleByInfraNetworkName();
                Logger.Writeline(string.Format("UserRole of VMM Domain {0} apicInfra: {1}", Name, this.ApicInfraUserRole));
            }

            return this.ApicInfraUserRole;
        }

        /// <summary>
        /// Tears the domain down in this order: non-infra VM networks, the infra VM network, the
        /// logical switch, the uplink port profile, the logical network, then the registry entry.
        /// Each stage rechecks a fresh inventory and returns false if anything under this domain's
        /// logical network survives.
        /// </summary>
        public bool Cleanup()
        {
            if (!PendingCleanup)
            {
                PendingCleanup = true;
            }

            // This first inventory read drives the removal pass. Every later stage reads the
            // inventory again, so removals done earlier in the same call are reflected.
            SCVMMNetworkInventory Vmmcurrent_inventory = Proxy.GetCurrentInventory(this);
            SCVMMConfigStatus InfraNw = null;

            uint removeCount = 0;

            // Only VM networks under this domain's logical network are touched. Infra networks
            // (either prefix) are set aside in InfraNw for removal after all others are gone; if
            // several match, the last one seen is kept.
            foreach (var item in Vmmcurrent_inventory.CurrentConfigItems)
            {
                if (item.Type != SCVMMConfigType.VMNetwork) continue;
                if (item.ParentLogicalNetworkname != LogicalNetworkName) continue;
                if (item.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_1) || item.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_2))
                {
                    Logger.Writeline("Found Infra Network {0} for vmmdomain : {1}", item.Name, Name);
                    InfraNw = item;
                    continue;
                }
                if (DEBUG_TENANT_MAPPING)
                    Logger.Writeline("Looking for Network in Cache:{0}", item.Name);
                SCVMMVmNetworkConfig vmNw;
                // A GUID hit reuses the cached network config. Otherwise a config is built from
                // the inventory name with placeholder VLAN "0", no subscription and an unknown
                // subnet, named under LegacyWAPSwitchSuffix or Name.
                if (item.guid != null && item.guid != string.Empty && VMNetworksByGuid.TryGetValue(item.guid, out vmNw))
                {

                    if (DEBUG_TENANT_MAPPING)
                        Logger.Writeline("Found in Cache by GUID:{0}", item.guid);
                }
                else
                {
                    if (LegacyWAPDomain)
                        vmNw = ApicTenant.GetVmNetworkFromEpPD(
                                                item.Name,
                                                "0",
                                                String.Empty,
                                                this.CloudName,
                                                LegacyWAPSwitchSuffix,
                                                Abbreviation.ipPool_IpSubnetAddr,
                                                "unenforced", "access", "unknown");
                    else
                        vmNw = ApicTenant.GetVmNetworkFromEpPD(item.Name,
                                                "0",//Vlan is not relevant,
                                                String.Empty,//SubscriptionID not known
                                                CloudName, Name,//vmmCtrlr Name not known
                                                Abbreviation.ipPool_IpSubnetAddr,//unknown IP Subent seen in inventory
                                                "unenforced", "access", "unknown");//Don't know actuals

                }
                Logger.Writeline("in cleanup, Deleting existing vmnet {0} for FOR vmmdomain : {1}, removeCount {2} out of total {3}",
                                          item.Name, Name, removeCount, Vmmcurrent_inventory.CurrentConfigItems.Count);
                try
                {
                    // Service EPG networks go through ProcessServiceVmNetworkAttachDetach before
                    // they are removed.
                    if (vmNw.IsServiceEpg)
                    {
                        ProcessServiceVmNetworkAttachDetach(vmNw, true);
                    }

                    Proxy.RemoveVmNetwork(vmNw);
                    removeEpgInRegistry(vmNw);
                }
                catch (Exception e)
                {
                    // A failed removal is only logged and still counts toward removeCount. The
                    // loop moves on, and the inventory recheck below returns false if the network
                    // survived.
                    Logger.Writeline("During cleanup remove vmnetwork threw an exception {0}", e);
                }

                // At most 10 removals run per call. After the tenth, removeCount becomes 10, the
                // message logs once and the method returns false, resuming on the next call with a
                // fresh inventory. The log line above prints the count before this increment, so
                // the tenth removal shows as 9.
                removeCount++;
                if (removeCount >= 10)
                {
                    if (removeCount == 10)
                    {
                        Logger.Writeline("vmmDomP {0} Will Process removing rest VMNEt next time, total count reached {1} out of {2}", this.Name, removeCount, Vmmcurrent_inventory.CurrentConfigItems.Count);
                        removeCount++;
                    }
                    return false;
                }
            }

            Vmmcurrent_inventory = Proxy.GetCurrentInventory(this); // Retrieve again to ensure that all the VM Network was properly removed FROM the vMMcontroller BEFORE removing VM Network from Logical Network
            foreach (var item in Vmmcurrent_inventory.CurrentConfigItems)
            {
                if (item.Type != SCVMMConfigType.VMNetwork) continue;
                // Infra networks are skipped here because they are removed in the next stage.
                if ((item.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_1) == false) && (item.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_2) == false))
                {
                    // The braces after continue form an ordinary block. Reaching it means a
                    // non-infra network still sits under this logical network, so the call stops
                    // with false.
                    if (item.ParentLogicalNetworkname != LogicalNetworkName) continue;
                    {
                        Logger.Writeline("Failed: Found VM Network {0} currentLN {1} FOR vmmdomain : {2}", item.Name, item.ParentLogicalNetworkname, Name);
                        return false;
                    }
                }
            }

            //Check if Logical Switch has hosts attached in it. If yes, do not clean anything.
            if (Proxy.LogicalSwitchHasHostsAttached(LogicalSwitchName))
            {
                Logger.Writeline("Unable to clean up LogicalSwitch, Logical Switch has Hosts Attached");
                return false;
            }

            // InfraNw is set only when the first pass found it. The removal config is built from
            // its name plus a fixed pool description, the cloud, the domain name (the suffix for
            // legacy domains) and this logical network.
            if (InfraNw != null)
            {
                SCVMMVmNetworkConfig nwInfo = new SCVMMVmNetworkConfig();
                nwInfo.Name = InfraNw.Name;
                nwInfo.IpPools = new List<SCVMMIPPool>();
                SCVMMIPPool ip = new SCVMMIPPool();
                ip.Name = "InfraIpPool";
                ip.IpSubnetAddr = "10.1.1.0/24";
                ip.IpSubnetMask = "255.255.255.0";
                ip.DefaultGateway = "10.1.1.1";
                ip.StartIp = ip.EndIp = ip.ACIPoolName = String.Empty;
                ip.DnsServers = ip.WinsServers = ip.DnsSuffix = ip.dnsSearchSuffix = String.Empty;
                nwInfo.IpPools.Add(ip);

                nwInfo.Cloud = CloudName;

                if (LegacyWAPDomain == true)
                    nwInfo.vmmDomName = LegacyWAPSwitchSuffix;
                else
                    nwInfo.vmmDomName = Name;
                nwInfo.ParentLogicalNetwork = LogicalNetworkName;
                try
                {
                    Proxy.RemoveVmNetwork(nwInfo);
                }
                catch (Exception e)
                {
                    // A failed infra removal is only logged; the inventory check right after
                    // returns false if the network survived.
                    Logger.Writeline("During cleanup remove infra vmnetwork threw an exception {0}", e);
                }

                // After the infra removal, no VM network of any kind, infra included, may remain
                // under the logical network.
                Vmmcurrent_inventory = Proxy.GetCurrentInventory(this);
                foreach (var item in Vmmcurrent_inventory.CurrentConfigItems)
                {
                    if (item.Type != SCVMMConfigType.VMNetwork) continue;
                    if (item.ParentLogicalNetworkname != LogicalNetworkName) continue;
                    {
                        Logger.Writeline("Failed: Found VM Network {0} currentLN {1} FOR vmmdomain : {2}", item.Name, item.ParentLogicalNetworkname, Name);
                        return false;
                    }
                }
            }

            //Following is where it cleans up infraVmNW and logicalSwitch as well
            SCVMMConfigUpdate config = new SCVMMConfigUpdate();
            // The logical switch is removed by a config update that lists it in
            // LogicalSwsToRemove.
            SCVMMLogicalSwitchConfig logicalSwitch = new SCVMMLogicalSwitchConfig();
            logicalSwitch.Name = LogicalSwitchName;
            config.LogicalSwsToRemove.Add(logicalSwitch);

            Logger.Writeline("VMMdomainName {0} cloud {1}: Deleting LogicalSwitch {2}", Name, CloudName, LogicalSwitchName);
            string errCode = string.Empty;
            Proxy.UpdateConfig(config, this, out errCode);

            Logger.Writeline("VMMdomainName {0} cloud {1}: Deleting Uplink port profile", Name, CloudName);
            //WA legacy domains used Cloudname instead of vmmDomain Name
            Proxy.RemoveUplinkPortProfile((LegacyWAPDomain ? CloudName : Name));

            Logger.Writeline("VMMdomainName {0} cloud {1}: Deleting Logical Network {2}", Name, CloudName, LogicalNetworkName);
            Proxy.RemoveLogicalNetwork(LogicalNetworkName);

            // Final check that the VM networks, the logical switch and the logical network are
            // gone. Switch and network names are compared case-sensitively here.
            Vmmcurrent_inventory = Proxy.GetCurrentInventory(this);

            foreach (var item in Vmmcurrent_inventory.CurrentConfigItems)
            {
                if (item.Type == SCVMMConfigType.VMNetwork)
                {
                    if (item.ParentLogicalNetworkname != LogicalNetworkName) continue;
                    {
                        Logger.Writeline("Failed: Found VM Network {0} currentLN {1} for VMMdomainName {2}", item.Name, item.ParentLogicalNetworkname, Name);
                        return false;
                    }
                }

                if (item.Type == SCVMMConfigType.LogicalSwitch)
                {
                    if (item.Name == LogicalSwitchName)
                    {
                        Logger.Writeline("Failed: Found Logical Switch {0} for vmmDomainName {1}", item.Name, Name);
                        return false;
                    }
                }

                if (item.Type == SCVMMConfigType.LogicalNetwork)
                {
                    if (item.Name == LogicalNetworkName)
                    {
                        Logger.Writeline("Failed: Found Logical Network {0} for vmmdomainName {1}", item.Name, Name);
                        return false;
                    }
                }
            }

            //Remove Port Profile in the last step once everything else is cleaned up successfully
            bool bStatus = Proxy.RemoveUplinkPortProfile(LegacyWAPDomain ? LegacyWAPSwitchSuffix : Name);

            // Only a successful final uplink port profile removal clears the domain from the
            // registry and lets Cleanup report true.
            if (bStatus == true)
            {
                removeDomainInRegistry();
            }
            return bStatus;
        }

        /// <summary>
        /// Copies the controller profile's hostOrIp and name, and for non-legacy domains its
        /// rootContName as the cloud. Old and new values are logged only when one changes; legacy
        /// domains keep their cloud.
        /// </summary>
        public void UpdateCtrlrPInfo(imdataVmmCtrlrP vmmCtrlrP)
        {
            if (LegacyWAPDomain == false)
            {
                if (this.ScvmmCloud != vmmCtrlrP.rootContName)
                {
                    {
                        Logger.Writeline(" Updating vmmDomain {0} : old cloud: {1} with new cloud {2}, ", this.Name, this.ScvmmCloud,
                            vmmCtrlrP.rootContName);
                        this.ScvmmCloud = vmmCtrlrP.rootContName;
                    }
                }
            }
            if (this.VmmStampId != vmmCtrlrP.hostOrIp)
            {
                Logger.Writeline(" Updating vmmDomain {0} : old vmmStampId: {1} with new hostOrIp {2}, ", this.Name, this.VmmStampId,
                    vmmCtrlrP.hostOrIp);
                this.VmmStampId = vmmCtrlrP.hostOrIp;

            }
            if (this.VmmCtrlrName != vmmCtrlrP.name)
            {
                Logger.Writeline(" Updating vmmDomain {0} : old ctrlrName: {1} with new ctrlrName {2}, ", this.Name, this.VmmCtrlrName,
                    vmmCtrlrP.name);
                this.VmmCtrlrName = vmmCtrlrP.name;

            }

        }


        //We don't want to cleanup LogicalSwitch and logicalNetwork if its Hardware or WebScaleSvcNode domain
        //hence we need to update it here from the XML file
        public void UpdateLogicalNetworkName(SCVMMConfigUpdate config)
        {
            // With a config, each name is the config entry's name plus "_" plus Name, for example
            // switch entry "LS" in domain "D" gives "LS_D". If a list holds several entries the
            // last one wins, and an empty list leaves the name unchanged.
            if (config != null)
            {
                foreach (SCVMMLogicalSwitchConfig ls in config.LogicalSwsToAdd)
                {
                    LogicalSwitchName = ls.Name + "_" + Name;
                    Logger.Writeline("Updating: XML based vmmDomain Name= {0}, LogicalSwitchName= {1}", Name, LogicalSwitchName);
                }

                foreach (SCVMMVmNetworkConfig vmNetwork in config.VmNetworksToAdd)
                {
                    LogicalNetworkName = vmNetwork.ParentLogicalNetwork + "_" + Name;
                    Logger.Writeline("Updating: XML based vmmDomain Name= {0}, LogicalNetworkName= {1}", Name, LogicalNetworkName);
                }
            }
            else
            {
                // Without a config, each name is the fixed prefix plus separator plus Name.
                this.LogicalSwitchName = Abbreviation.PREFIX_LogicalSwitch + Abbreviation.PREFIX_LogicalSwitch_Separator + Name;
                Logger.Writeline("Updating: vmmDomain Name= {0}, LogicalSwitchName= {1}", Name, LogicalSwitchName);
                this.LogicalNetworkName = Abbreviation.PREFIX_LogicalNetwork + Abbreviation.PREFIX_LogicalNetwork_Separator + Name;
                Logger.Writeline("Updating: vmmDomain Name= {0}, LogicalNetworkName= {1}", Name, LogicalNetworkName);

            }
        }
        /// <summary>
        /// Applies the same naming rules as UpdateLogicalNetworkName, with LegacyWAPSwitchSuffix in
        /// place of Name.
        /// </summary>
        public void UpdateLegacyWAPLogicalNetworkName(SCVMMConfigUpdate config)
        {
            if (config != null)
            {
                foreach (SCVMMLogicalSwitchConfig ls in config.LogicalSwsToAdd)
                {
                    LogicalSwitchName = ls.Name + "_" + LegacyWAPSwitchSuffix;
                    Logger.Writeline("Updating: XML based vmmDomain Name= {0}, LogicalSwitchName= {1}", this.Name, LogicalSwitchName);
                }

                foreach (SCVMMVmNetworkConfig vmNetwork in config.VmNetworksToAdd)
                {
                    LogicalNetworkName = vmNetwork.ParentLogicalNetwork + "_" + LegacyWAPSwitchSuffix;
                    Logger.Writeline("Updating: XML based vmmDomain Name= {0}, LogicalNetworkName= {1}", this.Name, LogicalNetworkName);
                }
            }
            else
            {
                this.LogicalSwitchName = Abbreviation.PREFIX_LogicalSwitch + Abbreviation.PREFIX_LogicalSwitch_Separator + LegacyWAPSwitchSuffix;
                Logger.Writeline("Updating: vmmDomain Name= {0}, LogicalSwitchName= {1}", this.Name, LogicalSwitchName);
                this.LogicalNetworkName = Abbreviation.PREFIX_LogicalNetwork + Abbreviation.PREFIX_LogicalNetwork_Separator + LegacyWAPSwitchSuffix;
                Logger.Writeline("Updating: vmmDomain Name= {0}, LogicalNetworkName= {1}", this.Name, LogicalNetworkName);

            }
        }

        /// <summary>
        /// Needs LogicalNetworkName to be set. ScvmmCloud is overwritten only when the proxy
        /// returns a non-empty cloud for that logical network.
        /// </summary>
        public void UpdateScvmmCloudName()
        {
            if (!string.IsNullOrEmpty(LogicalNetworkName))
            {
                string ScvmmCloudName = Proxy.GetCloudbyLogicalNetworkName(LogicalNetworkName);
                if (!string.IsNullOrEmpty(ScvmmCloudName))
                {
                    ScvmmCloud = ScvmmCloudName;
                    Logger.Writeline("Updating: vmmDomain Name= {0}, LogicalNetworkName= {1} ScvmmCloudName= {2}", this.Name, LogicalNetworkName, ScvmmCloud);
                }
                else
                {
                    Logger.Writeline("No Cloud Found for: vmmDomain Name= {0}, LogicalNetworkName= {1}", this.Name, LogicalNetworkName);

                }
            }
            else
                Logger.Writeline("No LogicalNetwork Found: vmmDomain Name= {0}", this.Name);
        }

        /// <summary>
        /// Derives the stamp ID from the infra VM networks under this domain's logical network,
        /// falling back to the logical switch's HOSTORIP data.
        /// </summary>
        public void UpdateVmmStampId()
        {
            SCVMMNetworkInventory Vmmcurrent_inventory = Proxy.GetCurrentInventory(this);

            foreach (var item in Vmmcurrent_inventory.CurrentConfigItems)
            {
                if (item.Type != SCVMMConfigType.VMNetwork) continue;
                if (item.ParentLogicalNetworkname != LogicalNetworkName) continue;

                if (item.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_1) || item.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_2))
                {
                    Logger.Writeline("Found Infra Network {0} for vmmdomain : {1}", item.Name, Name);
                    string[] vmNwNames = item.Name.Split(new char[] { '|' });

                    // A name with exactly four '|'-separated parts uses its third part, so
                    // "a|b|host1|d" gives VmmStampId "host1". An empty third part changes nothing
                    // and the scan continues.
                    if (vmNwNames.Count() == 4)
                    {
                        if (!string.IsNullOrEmpty(vmNwNames[2]))
                        {
                            VmmStampId = vmNwNames[2];
                            bApicInfraVMNW_noDelim = false;

                            Logger.Writeline("Updating: vmmdomain: {0}, VmmStampId: {1}, bApicInfraVMNW_noDelim:{2}", Name, VmmStampId, bApicInfraVMNW_noDelim);
                        }
                    }
                    else
                    {
                        // The infra VM network name carries no delimited host, so the VmmStampID
                        // is taken from the hostOrIp stored in the switch's opaque data
                        Dictionary<string, string> switchData = Proxy.GetSwitchOpaqueData(this, LogicalSwitchName);

                        // Missing switch data, or a missing HOSTORIP entry, ends the whole method,
                        // so later inventory items are not examined.
                        if (switchData == null)
                        {
                            Logger.Writeline("UpdateVmmStampId: Network service not found, skip vmmStampID retrieval");
                            return;
                        }

                        string hostOrIp = string.Empty;
                        // TryGetValue leaves hostOrIp null when the key is absent, and the
                        // IsNullOrEmpty check covers that case.
                        switchData.TryGetValue("HOSTORIP", out hostOrIp);

                        if (string.IsNullOrEmpty(hostOrIp))
                        {
                            Logger.Writeline("UpdateVmmStampId: HOSTORIP not found, skip vmmStampID retrieval");
                            return;
                        }

                        VmmStampId = hostOrIp;
                        bApicInfraVMNW_noDelim = true;

                        Logger.Writeline("Updating: vmmdomain: {0}, VmmStampId: {1}, bApicInfraVMNW_noDelim:{2}", Name, VmmStampId, bApicInfraVMNW_noDelim);

                    }
                }
            }
        }

        /// <summary>
        /// Standalone mode uses the SCVMM cloud. Otherwise the domain name serves as the cloud
        /// name, which Cleanup and ReconcileTenantTable pass to GetVmNetworkFromEpPD.
        /// </summary>
        public string CloudName
        {
            get
            {
                if (PoliciesController.StandaloneVMMOnly)
                {
                    return ScvmmCloud;
                }
                else
                {
                    return Name;
                }
            }
        }
        //
        // Summary:
        //     Gets or sets the vMMController attribute
        //
        // Remarks:
        //     Refers the Address, or hostname, and port of the VM Manager server
        public string CtlrlrName
        {
            // Standalone mode reports the controller name; otherwise it reports the stamp ID,
            // which UpdateCtrlrPInfo keeps equal to hostOrIp.
            get
            {
                if (PoliciesController.StandaloneVMMOnly == true)
                    return VmmCtrlrName;
                else
                    return VmmStampId;
            }
        }

        public string GetName()
        {
            return Name;
        }
        public string GetLogicalSwitchName()
        {
            return LogicalSwitchName;
        }

        public string GetLogicalNetworkName()
        {
            return LogicalNetworkName;
        }

        public string GetUniqueId()
        {
            return UniqueID;
        }
        /// <summary>
        /// Static, so a namespace name can be derived without an instance by prepending
        /// VLAN_NS_PREFIX to the domain name.
        /// </summary>
        public static string GetVlanNsFromVmmDom(string vmmDom)
        {
            return VLAN_NS_PREFIX + vmmDom;
        }
        public string GetVmmDomName()
        {
            return Name;
        }
        public string GetVlanNsName()
        {
            return VlanNsName;
        }

        public Guid FindCloudIdForSubscription(string subscription)
        {
            return Proxy.FindCloudIdForSubscription(subscription);
        }

        /// <summary>
        /// A tenant name that parses as a GUID yields a network name with an empty domain part.
        /// Otherwise the domain part is LegacyWAPSwitchSuffix for legacy domains and Name for the
        /// rest.
        /// </summary>
        public string getVmNetworkNameFromEpg(string subscritionId, string tenantName, EndPointGroup epg, String epgDelim)
        {
            String vmmName = String.Empty;
            Guid testGuid;

            //Actual Virtual TenantId will be passed by calling code
            if (Guid.TryParse(tenantName, out testGuid))
            {
                return ApicTenant.GetVmNetworkName(tenantName, epg.ApName, epg.Name, epgDelim, "", "");
            }

            if (LegacyWAPDomain)
                vmmName = LegacyWAPSwitchSuffix;
            else
                vmmName = Name;

            return ApicTenant.GetVmNetworkName(tenantName, epg.ApName, epg.Name, epgDelim, vmmName, "");
        }

        /// <summary>
        /// Scans cached tenants of the subscription, or all tenants when subscriptionId is empty.
        /// Each network's expected name is built with that network's own delimiter, and the first
        /// exact match decides through the proxy; if nothing matches, the method returns true.
        /// </summary>
        public bool EndPointGroupHasVmAttached(String subscriptionId, string tenantName, EndPointGroup epg)
        {
            foreach (ApicTenant ten in CurrentTenants.Values)
            {
                if ((ten.SubscriptionId == subscriptionId) || String.IsNullOrEmpty(subscriptionId))
                {
                    foreach (SCVMMVmNetworkConfig vmNwForEpg in ten.VmNetworks.Values)
                    {
                        String scvmmVmNetworkName = this.getVmNetworkNameFromEpg(subscriptionId, tenantName, epg, vmNwForEpg.epgDelimiter);
                        if (vmNwForEpg.Name == scvmmVmNetworkName)
                            return Proxy.VmNetworkHasVmAttached(vmNwForEpg);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds one EndPointGroup per cached VM network visible to the subscription, or for every
        /// tenant when subscriptionId is empty.
        /// </summary>
        public void ListEndPointGroups(String subscriptionId, List<Calranex.ACI.WAP.ApiClient.DataContracts.EndPointGroup> eps)
        {
            string subscriptionName = string.Empty;
            if (!string.IsNullOrEmpty(subscriptionId))
            {
                // The APIC tenant name is resolved only when a subscription is given; with none,
                // GetBDName receives an empty name.
                subscriptionName = PoliciesController.GetApicTenantName(subscriptionId);
            }

            try
            {
                foreach (var ten in CurrentTenants)
                {
                    if (DEBUG_TENANT_MAPPING)
                        Logger.Writeline(String.Format("Looking at cached Tenant {0} with sub ID {1} (required Sub id is {2})",
                            ten.Value.Name, ten.Value.SubscriptionId, subscriptionId));
                    if ((ten.Value.SubscriptionId == subscriptionId) || String.IsNullOrEmpty(subscriptionId))
                    {
                        foreach (var vmmNw in ten.Value.VmNetworks.Values)
                        {
                            //Resource is returned to contractor, if this VM is from different SubscriptionID, skip it
                            if (!String.IsNullOrEmpty(subscriptionId) && !String.IsNullOrEmpty(vmmNw.UserRole) &&
                                !vmmNw.UserRole.EndsWith(subscriptionId))
                            {
                                if (DEBUG_TENANT_MAPPING)
                                    Logger.Writeline(String.Format("Skipping EPG {0} from Tenant {1} because VMNetwork userRole is {2} while Subscription ID is {3}",
                                    vmmNw.DisplayName, (ten.Value).Name, vmmNw.UserRole, subscriptionId));
                                continue;
                            }

                            // Vlan uses int.Parse on EncapId, which throws FormatException for
                            // non-numeric text, and only ApplicationException is caught here.
                            // Subnet is "default" for a vpcDefault, default or empty bridge
                            // domain, otherwise the first IP pool's subnet.
                            EndPointGroup epg = new EndPointGroup
                            {
                                Name = vmmNw.DisplayName,
                                ApName = vmmNw.ApName,
                                SubscriptionId = (ten.Value).SubscriptionId,
                                TenantName = (ten.Value).Name,
                                AccountName = vmmNw.UserId,
                                Vlan = int.Parse(vmmNw.EncapId),
                                BDName = vmmNw.BridgeDomain,
                                OperState = vmmNw.Status.ToString(),
                                IsolationEnforced = vmmNw.pcEnfPref,
                                FeaturesSupported = (uint)(String.Compare(vmmNw.BridgeDomain, "vpcDefault", StringComparison.CurrentCulture) == 0 || String.Compare(vmmNw.BridgeDomain, "default", StringComparison.CurrentCulture) == 0 ? 1 : 1),
                                Subnet = (String.Compare(vmmNw.BridgeDomain, "vpcDefault", StringComparison.CurrentCulture) == 0 || String.Compare(vmmNw.BridgeDomain, "default", StringComparison.CurrentCulture) == 0 || (String.IsNullOrEmpty(vmmNw.BridgeDomain) == true) ? "default" : vmmNw.IpPools.FirstOrDefault().IpSubnetAddr)
                            };

                            // Retrieve info from faulty epgs::
                            string fltBDName = string.Empty;
                            string fltApicEpgname = string.Empty;
                            WAPACIEPGType fltEpType = WAPACIEPGType.CrudServiceDomain0;
                            GetBDName(subscriptionName, vmmNw.ApName, vmmNw.DisplayName, out fltBDName, out fltApicEpgname, out fltEpType);

                            // When the lookup reports a different non-empty bridge domain, it
                            // replaces the EPG's value and is also written back into the cached
                            // network, so later listings see it. The subnet is then recomputed
                            // from that bridge domain.
                            if (!string.IsNullOrEmpty(fltBDName) && !fltBDName.Equals(epg.BDName))
                            {
                                Logger.Writeline("Updating BD for EPG {0} from {1} to {2}", epg.Name, epg.BDName, fltBDName);
                                epg.BDName = fltBDName;
                                epg.FeaturesSupported = (uint)(String.Compare(epg.BDName, "vpcDefault", StringComparison.CurrentCulture) == 0 || String.Compare(epg.BDName, "default", StringComparison.CurrentCulture) == 0 ? 1 : 1);
                                vmmNw.BridgeDomain = fltBDName;
                                epg.Subnet = String.Compare(vmmNw.BridgeDomain, "vpcDefault", StringComparison.CurrentCulture) == 0 || String.Compare(vmmNw.BridgeDomain, "default", StringComparison.CurrentCulture) == 0 || (String.IsNullOrEmpty(vmmNw.BridgeDomain) == true) ? "default" : vmmNw.IpPools.FirstOrDefault().IpSubnetAddr;
                            }

                            eps.Add(epg);
                        }
                    }
                }
            }
            catch (ApplicationException e)
            {
                Logger.Writeline("Failed in List EPGs while trying to acquiring lock {0}", e);
                throw e;
            }
        }

        /// <summary>
        /// Returns the cached tenant's subscription ID. An unknown tenant name yields an empty
        /// string and a log line; the lookup is case-sensitive.
        /// </summary>
        public string GetSubscriptionIdForCachedTenant(string tenantName)
        {
            try
            {
                if (CurrentTenants.ContainsKey(tenantName))
                {
                    return CurrentTenants[tenantName].SubscriptionId;
                }
            }
            catch (ApplicationException e)
            {
                Logger.Writeline("Failed to acquire GetUsernameForCachedTenant {0}", e);
                throw e;
            }
            Logger.Writeline(string.Format("Failed to find a subscription ID for cached Tenant {0}", tenantName));
            return string.Empty;

        }

        /// <summary>
        /// Looks up the account name the same way; an unknown tenant yields an empty string without
        /// logging.
        /// </summary>
        public string GetUsernameForCachedTenant(string tenantName)
        {
            string userName = string.Empty;
            try
            {
                if (CurrentTenants.ContainsKey(tenantName))
                {
                    userName = CurrentTenants[tenantName].AccountName;
                }
            }
            catch (ApplicationException e)
            {
                Logger.Writeline("Failed to acquire lock in GetUsernameForCachedTenant {0}", e);
                throw e;
            }

            return userName;
        }
    }
}
