/*
 * Reconciles the per-tenant cache of VM networks with what SCVMM currently reports, using the
 * shared CurrentTenants map, the VMNetworksByGuid map and Proxy. ProcessPendingVmNetworksforWAP
 * collects networks pending create or delete from every tenant through GetPendingVmNetworks. It
 * compares them against SCVMM's fabric VM network names, building that name map from inventory
 * when the caller passes none. It then hands the completed and deleted sets to
 * UpdatePendingVmnetworks, which updates each tenant and drops any tenant left with no networks.
 * MarkPendingVmnetworks runs the reverse check, flagging cached networks that SCVMM lacks for
 * re-creation. ProcessServiceVmNetworkAttachDetach attaches or detaches service EPG vnics through
 * Proxy and prunes detached vnics and empty VMs from the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Calranex.ACI.APIC.RestClient;
using Calranex.ACI.WAP.Contracts;
using Calranex.ACI.APIC.RestClient.RestResources;
using Calranex.ACI.SCVMM.Contracts;
using System.Collections.Concurrent;
using Calranex.ACI.Utils.Logger;
using Microsoft.Win32;


namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// //Service Endpoint Connectivity management
        /// Process Service EPG provider policy (SCVMM TEMPLATE VM Attach) This policy is slightly different
        /// as the EPG will always be in the Tenant of the Operator. But plumb the SCVMM side service provider VMNetwork for the correct consumer fabric.s
        /// </summary>
        private void ProcessServiceVmNetworkAttachDetach(SCVMMVmNetworkConfig net, bool bForcedAllDetach = false)
        {
            // A network flagged as a service EPG with a ServiceEpg present is processed normally.
            // One not flagged but still holding a ServiceEpg with VMs is processed in
            // forced-detach mode. Every other combination, including a flagged network with a null
            // ServiceEpg, returns without changes.
            if (net.IsServiceEpg == false || net.ServiceEpg == null) //Deal with inconsistency
            {
                if (net.IsServiceEpg == false && net.ServiceEpg != null && net.ServiceEpg.VMList !=null && net.ServiceEpg.VMList.Count >0)
                {
                    Logger.Writeline("non-service EPG requires Forced vm Detach cleanup. VM Network {0}, epgpKey {1}, VMlistCount {2}", net.Name, net.ServiceEpg.vmmEpPD_epgPKey, net.ServiceEpg.VMList.Count);
                    // Forcing detach turns every cached vnic of this stale service EPG into a
                    // detach request below, whatever its current status.
                    bForcedAllDetach = true;
                }
                else
                {
                    return; //Nothing Much to do here
                }
            }

            Logger.Writeline("Service : VM Network {0}, epgpKey {1}, VMlistCount {2} epgDn {3}", net.Name, net.ServiceEpg.vmmEpPD_epgPKey, net.ServiceEpg.VMList.Count, net.ServiceEpg.vmmEpPD_dn);

            // Only the first exception is kept so that one failing vnic does not stop the
            // remaining vnics and VMs from being attempted; later failures are only logged.
            Exception ApplicationException = null; //For Logging purposes assign the first Exception only.

            bool bDetach;
            // ToList iterates over a copy, so removing vnics from VMVnicList and VMs from VMList
            // inside these loops does not break the enumeration.
            foreach (var vm in net.ServiceEpg.VMList.ToList())
            {
                Logger.Writeline("Service : VM Network {0}, epgpKey {1}, vmName {2} CtrlrName {3} vmDn {4}", net.Name, net.ServiceEpg.vmmEpPD_epgPKey, vm.VMName, vm.CtrlrName, vm.Dn);

                foreach (var vnic in vm.VMVnicList.ToList())
                {
                    // Outside forced mode, only vnics pending attach (STATUS_PENDING) or pending
                    // detach are sent to Proxy; vnics in any other status are skipped.
                    if (bForcedAllDetach == true || vnic.Status == ServiceEPGStatus.STATUS_PENDING_SCVMM_VM_DETACH || vnic.Status == ServiceEPGStatus.STATUS_PENDING)
                    {
                        if (bForcedAllDetach == true)
                            vnic.Status = ServiceEPGStatus.STATUS_PENDING_SCVMM_VM_DETACH; // Mark it for detach

                        // bDetach is declared outside the try so the catch can log which operation
                        // failed. Example: in forced mode a vnic with status STATUS_PENDING is
                        // first relabelled as pending detach, so bDetach becomes true and a detach
                        // is issued.
                        bDetach = false;
                        if (vnic.Status == ServiceEPGStatus.STATUS_PENDING_SCVMM_VM_DETACH)
                            bDetach = true;

                        try
                        {
                            // VM and vnic names are trimmed before the call. If the call throws,
                            // the vnic keeps its pending status and stays cached, so a later pass
                            // treats it as pending again.
                            Proxy.VmAttachOrDetach(vm.VMName.Trim(), vnic.VMNicName.Trim(), net.Name, bDetach);
                            if (bDetach)
                            {
                                Logger.Writeline("Detach Done, Deleting cached vnic for Service EPG: VMNetwork {0} epgpkey {1} vm {2} vnic {3} vm.Dn {4}",net.Name,net.ServiceEpg.vmmEpPD_epgPKey,vm.VMName, vnic.VMNicName, vm.Dn);
                                // A detached vnic is removed from the cache, so the status set
                                // here only matters to code still holding a reference to the vnic
                                // object.
                                vnic.Status = ServiceEPGStatus.STATUS_DETACHED_SCVMM_VM;
                                vm.VMVnicList.Remove(vnic);
                            }
                            else
                            {
                                Logger.Writeline("Attach Done, Marking Complete. Service VMNetwork {0} epgpkey {1} vm {2} vnic {3}", net.Name, net.ServiceEpg.vmmEpPD_epgPKey, vm.VMName, vnic.VMNicName);
                                // Attached vnics stay cached with STATUS_COMPLETED, which keeps
                                // them out of later non-forced passes.
                                vnic.Status = ServiceEPGStatus.STATUS_COMPLETED;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ApplicationException == null)
                            {
                                ApplicationException = ex;
                            }
                            Logger.Writeline("Failed : VM {0}, for Service EPG: VMNetwork {1} epgpkey {2} vm {3} vnic {4} vm.Dn {5}\n Exception Message: {6} \n Details {7}",
                                          bDetach ? "Detach" : "Attach", net.Name, net.ServiceEpg.vmmEpPD_epgPKey, vm.VMName, vnic.VMNicName, vm.Dn, ex.Message, ex.ToString());
                        }
                    }
                }
                // Remove the VM if all its vnics are gone
                if (vm.VMVnicList.Count == 0)
                {
                    // This also removes a VM whose vnic list was already empty before this pass.
                    Logger.Writeline("Deleting cached vm for Service EPG: VMNetwork {0} epgpkey {1} vm {2} vnicCount {3} vm.Dn {4}", net.Name, net.ServiceEpg.vmmEpPD_epgPKey, vm.VMName, vm.VMVnicList.Count, vm.Dn);
                    net.ServiceEpg.VMList.Remove(vm);
                }

            } /*for each VM */

            //Throw the first occuring exception.
            if (ApplicationException != null)
            {
                // The caller sees only the first failure. Cache changes made for vnics that
                // succeeded are kept, not rolled back.
                throw ApplicationException;
            }
        }

        /// <summary>
        /// One result list, one case-insensitive key set and the caller's duplicate list are passed
        /// to every tenant in turn, so whatever each tenant adds accumulates across all tenants.
        /// Only ApplicationException is logged here before being rethrown; other exceptions
        /// propagate unlogged.
        /// </summary>
        private List<SCVMMVmNetworkConfig> GetPendingVmNetworks(List<SCVMMVmNetworkConfig> duplicateNetworks)
        {
            try
            {
                List<SCVMMVmNetworkConfig> pendingVmNetworksCollected = new List<SCVMMVmNetworkConfig>();
                HashSet<string> EpgPkeys = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                foreach (ApicTenant tenant in CurrentTenants.Values)
                {                    
                    tenant.PopulatePendingVmNetworks(pendingVmNetworksCollected, EpgPkeys, duplicateNetworks);                     
                }
                return pendingVmNetworksCollected;
            }
            catch (ApplicationException ae)
            {
                Logger.Writeline("Failed to acquire lock in GetPendingVmNetworks {0}", ae);
                throw ae;
            }
        }

        /// <summary>
        /// Cache keys are matched with the set's own comparer. Networks already pending create or
        /// delete are left untouched. Example: a cached network "web" in any other status, absent
        /// from the set, is switched to STATUS_PENDING_SCVMM_CREATE.
        /// </summary>
        private void MarkPendingVmnetworks(HashSet<string> CurrentVMnetsInSCVMM)
        {
            try
            {
                // Find all networks that seem to have created on APIC but not yet on SCVMM, i.e. in pending state and then mark them as pending SCVMM create
                foreach (ApicTenant tenant in CurrentTenants.Values)
                {
                    if (DEBUG_TENANT_MAPPING)
                        Logger.Writeline("Searching for Tenant:{0}", tenant.Name);

                    foreach (var c in tenant.VmNetworks)
                    {
                        if (c.Value.Status != SCVMMConfigState.STATUS_PENDING_SCVMM_CREATE && c.Value.Status != SCVMMConfigState.STATUS_PENDING_SCVMM_DELETE)
                        {
                            if (DEBUG_TENANT_MAPPING)
                              Logger.Writeline("Searching for network:{0}", c.Key);

                            if (!CurrentVMnetsInSCVMM.Contains(c.Key)) {                                                                
                                Logger.Writeline("Marking vmnet {0} for Pending Add, Found in cache But not in SCVMM.", c.Key);
                                c.Value.Status = SCVMMConfigState.STATUS_PENDING_SCVMM_CREATE;

                                //Clear the GUIDs corresponds to vmnetworks being added
                                SCVMMVmNetworkConfig vmnetGUID;
                                // A GUID is cleared only when it is non-empty and not found in
                                // VMNetworksByGuid; a GUID still present there is kept.
                                if (string.IsNullOrEmpty(c.Value.GUID) == false && !(VMNetworksByGuid.TryGetValue(c.Value.GUID, out vmnetGUID)))
                                {
                                    Logger.Writeline("Clearing GUID as vmnetwork is unknown to cache");
                                    c.Value.GUID = string.Empty;
                                }                                
                            }
                        }
                    }
                   
                }
            }
            catch (ApplicationException ae)
            {
                Logger.Writeline("Failed to acquire lock in MarkPendingVmnetworks {0}", ae);
                throw ae;
            }
        }

        /// <summary>
        /// Iterating a ToArray copy lets tenants be removed from the CurrentTenants concurrent map
        /// inside the loop.
        /// </summary>
        private void UpdatePendingVmnetworks(HashSet<string> completedNets, HashSet<string> deletedNets, HashSet<string> failedNets)
        {
            try
            {
                //Now pop through the tenants to see which ones have successfully updated to SCVMM
                foreach (ApicTenant tenant in CurrentTenants.Values.ToArray())
                {
                    tenant.UpdatePendingVmNetworks(completedNets, deletedNets, failedNets);

                    // All EPGs have been deleted from APIC, time tenant be deleted
                    if (!tenant.VmNetworks.Any())
                    {
                        Logger.Writeline( String.Format("All EPGs have been deleted, delete the tenant") );
                        ApicTenant aTenant = new ApicTenant();
                        CurrentTenants.TryRemove(tenant.Name, out aTenant);
                        try
                        {
                            removeTenantInRegistry(tenant);
                        }
                        catch (Exception e)
                        {
                            Logger.Writeline("Unable to remove Tenant: {0} from the registry with message: {1}", tenant.Name, e.Message);
                        }
                    }
                }          
             }
            catch (ApplicationException ae)
            {
                Logger.Writeline("Failed to acquire lock in UpdatePendingVmNetworks {0}", ae);
                throw ae;
            }
        }
        /// <summary>
        /// Process incomplete vmnetworks only if transition is noticed.
        /// </summary>
        /// <param name="currentVmNetworks"></param>
        public void ProcessPendingVmNetworksforWAP(Dictionary<string, SCVMMConfigStatus> currentVmNetworks = null)
        {       
            // Pending networks are gathered first; when there are none, the method returns before
            // making any SCVMM inventory call.
            List<SCVMMVmNetworkConfig> dupnets = new List<SCVMMVmNetworkConfig>();
            List<SCVMMVmNetworkConfig> pendingVmNetworks = GetPendingVmNetworks(dupnets);
           
            HashSet<string> completedNets = new HashSet<string>();
            HashSet<string> deletedNets = new HashSet<string>();
            HashSet<string> failedNets = new HashSet<string>();

            if (!pendingVmNetworks.Any())
            {
                Logger.Writeline("No pending networks!!!");
                return;
            }

            // Without a caller-supplied map, one is built from SCVMM inventory, keeping only
            // fabric VM network items keyed by lowercased name. The inventory item's Name is
            // overwritten with that lowercase form. Two items whose names differ only in case
            // would make Add throw. Because the lookups below use lowercased names, a
            // caller-supplied map matches only lowercase keys unless its comparer ignores case.
            if (currentVmNetworks == null)
            {
                currentVmNetworks = new Dictionary<string, SCVMMConfigStatus>();

                SCVMMNetworkInventory currentInventory = Proxy.GetCurrentInventory(this, true);

                foreach (SCVMMConfigStatus item in currentInventory.CurrentConfigItems)
                {
                    Logger.Writeline("SCVMM Net List: {0}", item.Name); 
                    if (item.Type == SCVMMConfigType.TYPE_FABRIC_VMNETWORK)
                    {
                        item.Name = item.Name.ToLower();
                        Logger.Writeline("Added SCVMM Net to cache: {0}", item.Name); 
                        currentVmNetworks.Add(item.Name, item);
                    }

                }

            }

            string epgPkey = string.Empty;

            // Example: a pending-create network "Web" is looked up as "web". If it is present,
            // "Web" goes into completedNets under its original casing. A pending-delete network
            // absent from the map goes into deletedNets. Networks whose SCVMM state has not yet
            // changed, and any other status, are left out of both sets.
            foreach (SCVMMVmNetworkConfig pendingNet in pendingVmNetworks)
            {
                epgPkey = string.Empty;
                switch (pendingNet.Status)
                {
                    case SCVMMConfigState.STATUS_PENDING_SCVMM_CREATE:
                        epgPkey = pendingNet.Name.ToLower();
                        Logger.Writeline("Pending net: {0},{1} : STATUS_PENDING", pendingNet.Name, epgPkey);
                        if (currentVmNetworks.ContainsKey(epgPkey.ToLower()))
                        {
                            Logger.Writeline("Pending net: {0} added to completed list", epgPkey);
                            completedNets.Add(pendingNet.Name);
                        }
                        break;
                    case SCVMMConfigState.STATUS_PENDING_SCVMM_DELETE:
                        epgPkey = pendingNet.Name.ToLower();
                        Logger.Writeline("Pending net: {0},{1} : STATUS_PENDING_DELETE", pendingNet.Name, epgPkey);
                        if (!currentVmNetworks.ContainsKey(epgPkey.ToLower()))
                        {
                            Logger.Writeline("Pending net: {0} added to deleted list", epgPkey);
                            deletedNets.Add(pendingNet.Name);
                        }
                        break;
                    default:
                        break;
                }
            }

            // This runs even when both sets are empty, so tenants that already have no VM networks
            // are still removed.
            UpdatePendingVmnetworks(completedNets, deletedNets, failedNets); 
        }

    }
}
