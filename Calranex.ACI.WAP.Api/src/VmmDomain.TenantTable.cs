using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.WAP.ApiClient;
using System.Collections.Concurrent;
using Calranex.ACI.SCVMM.Contracts;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// Processes the information received by Reconcilation thread
        /// Following tasks are handled in this:
        /// 1) Create ApicTenants in memory and popultate VM networks in them
        /// 2) Create VM networks which exist in APIC but not in Network controller
        /// 3) Delete VM networks which exist in Network controller but not APIC
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, SCVMMConfigStatus> ReconcileTenantTable(
            imdata dataVmmEpPD, Dictionary<string, imdataFvSubnet> allSubnets, Dictionary<string, imdataFvCepNetCfgPol> allcepNetCfg, Dictionary<string, imdataFvTenant> apicTenants)
        {

            // Keys compare case-insensitively, so the lowercasing at 166 does not change which
            // names collide. Add throws if the inventory holds two VM networks whose names differ
            // only by case.
            Dictionary<string, SCVMMConfigStatus> fabricVMNetInEpg =
                new Dictionary<string, SCVMMConfigStatus>(StringComparer.InvariantCultureIgnoreCase);
            //add only the VMNetwork that are in our cache
            ConcurrentDictionary<string, ACI.SCVMM.Contracts.SCVMMVmNetworkConfig> vmNetsInCache = new ConcurrentDictionary<string, ACI.SCVMM.Contracts.SCVMMVmNetworkConfig>();

            HashSet<string> vmNetsInFabric = new HashSet<string>();

            try
            {
                    // Filled by ReconcileTenantTablePerEpg with the EPG dns that APIC currently
                    // has. It is compared against ApicTenant.GetEpgDnFromVmNetwork below.
                    HashSet<string> currentNetsInApic = new HashSet<string>();

                    if (dataVmmEpPD.Items != null)
                    {
                        // Each EPG has its own try, so one failing EPG is logged and the rest are
                        // still processed.
                        foreach (imdataVmmEpPD epg in dataVmmEpPD.Items)   // from the in-memory list stored
                        {
                            try
                            {
                                //Update tenants and vmnetworks
                                //search by clients own subnets
                                if (string.Equals(epg.crtrnEnabled, "no", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Stays null when the EPG has no subnet, or its subnet dn has
                                    // no entry in allcepNetCfg.
                                    imdataFvCepNetCfgPol cepNetCfgPol = null;

                                    // These defaults apply only when allSubnets has no entry for
                                    // this EPG.
                                    string apicSubnet = "10.0.1.0/24"; //dummy
                                    string apicNextHop = "10.0.1.1"; //dummy
                                    // allSubnets is keyed by epgPKey; allcepNetCfg is keyed by the
                                    // subnet's dn.
                                    if (allSubnets.ContainsKey(epg.epgPKey))
                                    {
                                        string gatewayAttr = allSubnets[epg.epgPKey].ip;
                                        apicSubnet = GetSubnetIpFromGatewayIp(gatewayAttr, out apicNextHop);
                                        if (allcepNetCfg.ContainsKey(allSubnets[epg.epgPKey].dn))
                                        {
                                            cepNetCfgPol = allcepNetCfg[allSubnets[epg.epgPKey].dn];
                                            if (DEBUG_TENANT_MAPPING)
                                            {
                                                Logger.Writeline("Using Subnet {0} For APIC GatewaySubnet {1} cepNetCfg: {2}, Range: {3}-{4}", gatewayAttr, apicSubnet, cepNetCfgPol.name, cepNetCfgPol.startIp, cepNetCfgPol.endIp);
                                            }
                                        }
                                        else
                                        {
                                            if (DEBUG_TENANT_MAPPING)
                                            {
                                                Logger.Writeline("Using converted Subnet {0} For APIC GatewaySubnet {1} without cepNetCfg", gatewayAttr, apicSubnet);
                                            }
                                        }
                                    }

                                    //Fills the tenants and their VmNetworks
                                    ReconcileTenantTablePerEpg(epg, currentNetsInApic,
                                        apicSubnet, apicNextHop, cepNetCfgPol, apicTenants, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Writeline("Failed to update vmmEpPD {0} with exception {1}", epg.epgPKey, ex);
                            }
                        }// for each VMM Domain in APIC
                    }
                    else
                    {
                        // With no vmmEpPD items, currentNetsInApic stays empty, and the loop below
                        // would mark every cached network PendingDelete. Throwing here stops
                        // before that. It is a plain Exception, not an ApplicationException, so it
                        // skips the catch at 137 and goes to the caller.
                        if (PoliciesController.IsClusterDegraded())
                        {
                            var msg = "Cluster is in a degraded state - Skipping vmmEpPD Processing";
                            Logger.Writeline(msg);
                            // This is to simulate API timeout/exception on degraded cluster
                            throw new Exception(msg);
                        }
                    }

                    // Tenants run in parallel, which is why vmNetsInCache is a
                    // ConcurrentDictionary. currentNetsInApic is only read here, after the EPG
                    // loop has finished filling it.
                    Parallel.ForEach(CurrentTenants.Values, (t) =>
                    {
                        if (DEBUG_TENANT_MAPPING)
                        {
                            Logger.Writeline("Tenant:{0}, VMNetworkCount:{1}", t.Name, t.VmNetworks.Count);
                        }

                        foreach (KeyValuePair<String, ACI.SCVMM.Contracts.SCVMMVmNetworkConfig> p in t.VmNetworks)
                        {
                            var net = p.Value;
                            string dn = ApicTenant.GetEpgDnFromVmNetwork(net);
                            if (DEBUG_TENANT_MAPPING)
                            {
                                Logger.Writeline("Searching for epgPKey:{0}", dn);

                            }
                            // The EPG of this network was not seen in APIC in this pass. The entry
                            // stays in the cache with an empty GUID so the SCVMM pass below still
                            // finds it by name.
                            if (!currentNetsInApic.Contains(dn))
                            {
                                Logger.Writeline(string.Format("Marking vmnet for deletion: {0}", p.Key));
                                p.Value.Status = SCVMMConfigState.PendingDelete;
                                //invalidate the GUID, but leave in cache for reconcile delete process
                                p.Value.GUID = string.Empty;
                            }

                            {
                                if (DEBUG_TENANT_MAPPING)
                                {
                                    Logger.Writeline(string.Format("Caching vmnet {0}", p.Key));
                                }

                                // Networks marked PendingDelete are cached too. TryAdd keeps the
                                // first entry when two tenants hold the same key.
                                vmNetsInCache.TryAdd(p.Key, p.Value);
                            }
                        }
                    });
            }
            catch (ApplicationException e)
            {
                // Only ApplicationException is logged here before being rethrown. Other exceptions
                // propagate unlogged.
                Logger.Writeline("Failed to acquire Lock in ReconciletenantTable API {0}", e);
                throw e;
            }

            // Query current SCVMM inventory, and push down any configuration changes currently pending.
            bool logicalSwitchFound = false;
            bool logicalNetworkFound = false;
            bool bInfraVmNetworkFound = false;

            IfcProxyCore proxy = Proxy;

            // Caps SCVMM deletions per pass at 15.
            uint removeCount = 0;
            Dictionary<String, polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf> currentFailedVmmPlInfoList
                = new Dictionary<String, polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf>();

            // Check from the SCVMM which are all the VMNetworks are existing
            SCVMMNetworkInventory inventory = proxy.GetCurrentInventory(this, true);

            SCVMMVmNetworkConfig cachedNetwork = null;
            foreach (SCVMMConfigStatus config in inventory.CurrentConfigItems)
            {
                if (config.Type == SCVMMConfigType.VmNetwork)
                {
                    // Standalone mode keys by the name as given; otherwise by the lowercased name.
                    if (PoliciesController.StandaloneVMMOnly)
                    {
                        fabricVMNetInEpg.Add(config.Name, config);
                    }
                    else
                    {
                        fabricVMNetInEpg.Add(config.Name.ToLower(), config);
                    }

                }

                // Outside standalone mode nothing is deleted and the infra checks are skipped.
                // Only cached networks seen in SCVMM are recorded for MarkPendingVmnetworks.
                if (!PoliciesController.StandaloneVMMOnly)
                {
                    if (config.Type == SCVMMConfigType.VmNetwork)
                    {
                        if (vmNetsInCache.TryGetValue(config.Name, out cachedNetwork))
                        {
                            vmNetsInFabric.Add(config.Name);
                        }
                    }
                }
                else
                {
                    // The below for loop will process all the networks that are present in the SCVMM 
                    // but not in the CachedApic tenants
                    // For VMM Controller integration mode, this kind of failure in deleting a vmnetwork (which is not found in cache)
                    // will be ignored (treated as benign exception), since the operation is based on npernetwork state in the cache and not
                    // on a per tenant/epg context
                    if (currentFailedVmmPlInfoList.Count >= 15)
                    {
                        // call update to post remote errors into APIC
                        UpdateStatusInApic(currentFailedVmmPlInfoList.Values);
                        // clear the failed list and start over
                        currentFailedVmmPlInfoList.Clear();
                    }


                    // string.Compare with true ignores case.
                    if (config.Type == SCVMMConfigType.LogicalSwitch && string.Compare(config.Name, LogicalSwitchName, true) == 0)
                    {
                        logicalSwitchFound = true;
                    }
                    if (config.Type == SCVMMConfigType.LogicalNetwork && string.Compare(config.Name, LogicalNetworkName, true) == 0)
                    {
                        logicalNetworkFound = true;
                    }
                    // only delete networks that belong to this domain, else we will accidentally cross delete when returning more than one domain
                    if (config.Type == SCVMMConfigType.VmNetwork && config.ParentLogicalNetworkname == LogicalNetworkName)
                    {
                        // 1. The tenant network for the infra VM must also be excluded (this enables the infra VM to reach the agents)
                        //    The GUID only exists when found to exist during Reconcile before it performs a full PowerShell command to update the pending state to applied.
                        //    The GetVMNetworkOfSpecifiedNameFromSCVMM should only be returning excluded networks, hence they would have been given a valid GUID
                        //    If the infra vm entry is found, we can skip it during reconcile
                        if (string.Compare(config.Name, InfraVmNetworkName, true) == 0)
                        {
                            InfraVmOid = config.guid;
                            bInfraVmNetworkFound = true;
                        }

                        // 2. the uplinks used to escape the fabric must be excluded (these will become used by external connections such as storage and value added rendering networks
                        if (!config.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_1) && !config.Name.Contains(Abbreviation.PREFIX_InfraVMNetwork_2))
                        {
                            // The cached network is looked up by name first, then by GUID when
                            // SCVMM reported one.
                            var nameMatch = false;

                            if (DEBUG_TENANT_MAPPING)
                            {
                                Logger.Writeline("Looking for Network in Cache:{0}", config.Name);
                            }

                            if (vmNetsInCache.TryGetValue(config.Name, out cachedNetwork))
                            {
                                nameMatch = true;
                                if (DEBUG_TENANT_MAPPING)
                                {
                                    Logger.Writeline("Found in Cache by Name:{0}", config.Name);
                                }
                            }
                            else if (!string.IsNullOrEmpty(config.guid) && VMNetworksByGuid.TryGetValue(config.guid, out cachedNetwork))
                            {
                                nameMatch = true;
                                if (DEBUG_TENANT_MAPPING)
                                {
                                    Logger.Writeline("Found in Cache by GUID:{0}", config.guid);
                                }
                            }
                            else
                            {
                                if (DEBUG_TENANT_MAPPING)
                                {
                                    Logger.Writeline("NOT Found in Cache:{0}", config.Name);
                                }
                            }

                            // Found neither by name nor by GUID, so the network exists in SCVMM
                            // but not in APIC.
                            if (!nameMatch)
                            {
                                //3. Network must be deleted on SCVMM - they weren't found in APIC, but exist on SCVMM
                                if (removeCount >= 15)
                                {
                                    // Skipped networks are still absent from the cache, so the
                                    // next pass finds them again.
                                    Logger.Writeline("Max Remove count {0} reached.  Will proccess remaining Remove Operation on the next ReconcileTenantTable loop", removeCount.ToString());
                                }
                                else
                                {
                                    removeCount++;
                                    // Only the name comes from the inventory entry. The remaining
                                    // arguments are fixed values used to build a network object
                                    // for removal.
                                    var tmpNet =
                                        ApicTenant.GetVmNetworkFromEpPD(config.Name, "0", string.Empty,
                                            CloudName,
                                            LegacyWAPDomain
                                                ? LegacyWAPSwitchSuffix
                                                : Name,
                                            Abbreviation.ipPool_IpSubnetAddr, "unenforced", "access", "unknown");

                                    string desciption = string.Format("Delete extraneous VMNetwork {0}", config.Name);

                                    Logger.Writeline(desciption);

                                    var dn = ApicTenant.GetEpgDnFromVmNetwork(tmpNet.Name);
                                    polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf failedInfo = null;
                                    // failedInfo is created only when a dn resolves, and every
                                    // later use is behind the same check, so a null failedInfo is
                                    // never dereferenced.
                                    if (!string.IsNullOrEmpty(dn))
                                    {
                                        failedInfo = new polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf();
                                        failedInfo.name = tmpNet.Name;
                                        failedInfo.epgPKey = dn;
                                        failedInfo.remoteOperIssues = "";
                                        failedInfo.remoteErrMsg = "";
                                    }

                                    try
                                    {
                                        removeCount++;
                                        // The registry entry is removed only after RemoveVmNetwork
                                        // returns. If it throws, the registry keeps the entry and
                                        // the network is found again next pass.
                                        proxy.RemoveVmNetwork(tmpNet, false);
                                        // remove from registry
                                        removeEpgInRegistry(tmpNet);

                                        if (!string.IsNullOrEmpty(dn))
                                        {
                                            // A "deleted" status with empty issue fields is posted
                                            // to APIC for this EPG.
                                            failedInfo.status = "deleted";
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // This is a benign exception, because also happens when we can't find the the
                                        // vmnetwork in cache FOR VMM Controller mode, which indeed is already removed from SCVMM so goes again in the reconcile process on SCVMM
                                        // We also still need to remove the extra VM Network have removed them
                                        Logger.Writeline("Vmmdomain {0} Failed to Delete extraneous VMNetwork {1} {2} due to exception Message: {3} \n Exception Details {4} will try again. FailedCount {5}", Name, tmpNet.Name, desciption, e.Message, e.ToString(), Count_FailedVMNetwork);

                                        if (!string.IsNullOrEmpty(dn))
                                        {
                                            failedInfo.remoteOperIssues = "ps-error";
                                            // Double quotes become single quotes before the
                                            // message goes into the APIC status.
                                            var errMsg = e.Message.Replace('"', '\'');
                                            var reErrMsg = "Powershell call failed. Error Message: " +
                                                           Logger.GetEnglishString(errMsg, false, "");
                                            // A message longer than Remote_ErrMsg_MaxSize is cut
                                            // to that length. With a limit of 100, a 140-character
                                            // message keeps its first 100 characters.
                                            if (reErrMsg.Length > Remote_ErrMsg_MaxSize)
                                            {
                                                failedInfo.remoteErrMsg = reErrMsg.Substring(0, Remote_ErrMsg_MaxSize);
                                            }
                                            else
                                            {
                                                failedInfo.remoteErrMsg = reErrMsg;
                                            }

                                        }
                                    }

                                    if (!string.IsNullOrEmpty(dn))
                                    {
                                        // Keyed by epgPKey, so a later result for the same EPG
                                        // replaces the earlier one. The list is flushed to APIC
                                        // once it reaches 15 entries and again after the loop.
                                        currentFailedVmmPlInfoList[failedInfo.epgPKey] = failedInfo;
                                    }
                                }
                            }
                            else
                            {
                                vmNetsInFabric.Add(config.Name);


                                // Updates vmnetworkguid to both dictionaries, vmnetworksbyguid and vmnetworksbyname
                                //   CachedApicTenant.VMNetwork.GUID will be used during an PowerShell operation
                                //   VMNetworksByGUID will then be used to get the CachedApicTenant.VMNetwork
                                if (string.IsNullOrEmpty(cachedNetwork.GUID))
                                {
                                    try
                                    {
                                        // The GUID is filled only when empty: for a new network,
                                        // or one whose GUID was cleared at 121 but which SCVMM
                                        // still has. ReconcileResyncNeeded asks for another
                                        // reconcile with the updated GUID.
                                        cachedNetwork.GUID = config.guid;
                                        Logger.Writeline("VM Network {0} Added GUID: {1}", cachedNetwork.Name, cachedNetwork.GUID);

                                        ReconcileResyncNeeded = true;
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Writeline("Failed to get the GUID, network {0} does not exist : {1}", cachedNetwork.Name, e);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //add to fabricVMNetInEpg, the VMNetwork that are in our cache
            MarkPendingVmnetworks(vmNetsInFabric);//was previousl VMNetsInInventory

            // one last update to flush out any remaining failed entries
            if (currentFailedVmmPlInfoList.Count > 0)
            {
                UpdateStatusInApic(currentFailedVmmPlInfoList.Values);
            }
            else
            {
                // if last iteration had errors and this one does not, then there is still need to
                // update the vmmplinf in APIC else the APIC will think it is stuck witht the error
                if (LastFailedvmmPlInfo_List.Count > 0)
                {
                    UpdateStatusInApic(null);
                }
            }

            // The three flags are only set in the standalone branch, so these checks share that
            // gate. Without it they would always be false in the other mode and reset
            // IsVMMInfraConfigApplied.
            if (!logicalSwitchFound && PoliciesController.StandaloneVMMOnly)
            {
                Logger.Writeline("For VmmDomain {0}, Logical Switch Name {1} Not found, Marking infraConfigApplied {2} flag to false.", Name, LogicalSwitchName, IsVMMInfraConfigApplied);
                IsVMMInfraConfigApplied = false;
            }
            if (!logicalNetworkFound && PoliciesController.StandaloneVMMOnly)
            {
                Logger.Writeline("For VmmDomain {0}, Logical Network Name {1} Not found, Marking infraConfigApplied {2} flag to false.", Name, LogicalNetworkName, IsVMMInfraConfigApplied);
                IsVMMInfraConfigApplied = false;
            }
            if (!bInfraVmNetworkFound && PoliciesController.StandaloneVMMOnly)
            {
                Logger.Writeline("For VmmDomain {0}, infra VM Network Name {1} Not found, Marking infraConfigApplied {2} flag to false.", Name, InfraVmNetworkName, IsVMMInfraConfigApplied);
                IsVMMInfraConfigApplied = false;
            }

            // Holds every VM network in the SCVMM inventory, not only those under this domain's
            // logical network.
            return fabricVMNetInEpg;
        }

        /// <summary>
        /// Updates a SCVMMIPPool from changes to an APIC CepNetCfgPol, marking as pending the network when differences are detected 
        /// </summary>
        /// <param name="scvmmIpPool">SCVMM IPPool to update</param>
        /// <param name="cepNetCfgPol">APIC CepNetCfgPol changes</param>
        /// <param name="net">Optional: SCVMM VmNetwork to flag as pending when changes are detected</param>
        public void updateScvmmIPPoolFromCepNetCfgPol(SCVMMIPPool scvmmIpPool, imdataFvCepNetCfgPol cepNetCfgPol, SCVMMVmNetworkConfig net = null)
        {
            // A null policy clears all pool fields to empty strings and leaves the network's
            // status alone.
            if (cepNetCfgPol == null)
            {
                scvmmIpPool.StartIp = scvmmIpPool.EndIp
                    = scvmmIpPool.ACIPoolName = String.Empty;
                scvmmIpPool.DnsServers = scvmmIpPool.WinsServers
                    = scvmmIpPool.DnsSuffix = scvmmIpPool.dnsSearchSuffix = string.Empty;
                return;
            }

            // Differences are detected only when a network is passed. Without one, the pool is
            // overwritten with no status change.
            if (net != null)
            {
                StringBuilder updatedDetails = new StringBuilder();
                // ACIPoolName is still the old pool name here; it is overwritten at 460.
                updatedDetails.Append(string.Format("APIC change on cepNetCfgPol {0} for VMNetwork {1} detected, marking pending.",
                    scvmmIpPool.ACIPoolName, net.Name));

                // Each case-insensitive difference marks the network PendingModify and adds a note
                // to the log line.
                if (String.Compare(cepNetCfgPol.startIp, scvmmIpPool.StartIp, true) != 0)
                {
                    updatedDetails.Append(string.Format(" StartIp: {0} to {1}", scvmmIpPool.StartIp, cepNetCfgPol.startIp));
                    net.ModifiedIpPool = true;
                    net.Status = SCVMMConfigState.PendingModify;
                }
                if (String.Compare(cepNetCfgPol.endIp, scvmmIpPool.EndIp, true) != 0)
                {
                    updatedDetails.Append(string.Format(" EndIp: {0} to {1}", scvmmIpPool.EndIp, cepNetCfgPol.endIp));
                    net.ModifiedIpPool = true;
                    net.Status = SCVMMConfigState.PendingModify;
                }
                if (String.Compare(cepNetCfgPol.dnsServers.Replace(";", ","), scvmmIpPool.DnsServers, true) != 0)
                {
                    updatedDetails.Append(string.Format(" dnsServers: {0} to {1}", scvmmIpPool.DnsServers, cepNetCfgPol.dnsServers));
                    net.ModifiedIpPool = true;
                    net.Status = SCVMMConfigState.PendingModify;
                }
                if (String.Compare(cepNetCfgPol.winsServers.Replace(";", ","), scvmmIpPool.WinsServers, true) != 0)
                {
                    updatedDetails.Append(string.Format(" winsServers: {0} to {1}", scvmmIpPool.WinsServers, cepNetCfgPol.winsServers));
                    net.ModifiedIpPool = true;
                    net.Status = SCVMMConfigState.PendingModify;
                }
                if (String.Compare(cepNetCfgPol.dnsSearchSuffix.Replace(";", ","), scvmmIpPool.dnsSearchSuffix, true) != 0)
                {
                    updatedDetails.Append(string.Format(" dnsSearchSuffix: {0} to {1}", scvmmIpPool.dnsSearchSuffix, cepNetCfgPol.dnsSearchSuffix));
                    net.ModifiedIpPool = true;
                    net.Status = SCVMMConfigState.PendingModify;
                }
                if (String.Compare(cepNetCfgPol.dnsSuffix.Replace(";", ","), scvmmIpPool.DnsSuffix, true) != 0)
                {
                    updatedDetails.Append(string.Format(" dnsSuffix: {0} to {1}", scvmmIpPool.DnsSuffix, cepNetCfgPol.dnsSuffix));
                    net.ModifiedIpPool = true;
                    net.Status = SCVMMConfigState.PendingModify;
                }

                // One log line lists every difference found above.
                if (net.Status == SCVMMConfigState.PendingModify)
                {
                    Logger.Writeline("{0}", updatedDetails.ToString());
                }
            }


            // The pool is always overwritten with the APIC values, stored with ',' separators so
            // the next comparison matches.
            scvmmIpPool.ACIPoolName = cepNetCfgPol.name;
            scvmmIpPool.StartIp = cepNetCfgPol.startIp;
            scvmmIpPool.EndIp = cepNetCfgPol.endIp;
            scvmmIpPool.DnsServers = cepNetCfgPol.dnsServers.Replace(";", ",");
            scvmmIpPool.WinsServers = cepNetCfgPol.winsServers.Replace(";", ",");
            scvmmIpPool.dnsSearchSuffix = cepNetCfgPol.dnsSearchSuffix.Replace(";", ",");
            scvmmIpPool.DnsSuffix = cepNetCfgPol.dnsSuffix.Replace(";", ",");

        }


    }
}
