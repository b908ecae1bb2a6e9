/*
 * Brings SCVMM VM networks in line with the pending network configuration for one VMM domain,
 * records each created network's GUID in the Windows registry, and reports per-network results to
 * the APIC. ProcessPendingVmNetworks drives the work: it compares each pending create or delete
 * against the current SCVMM inventory, calls Proxy to change SCVMM, then calls saveEpgInRegistry
 * or removeEpgInRegistry. It gathers one status record per EPG key and sends them in batches
 * through UpdateStatusInApic. UpdateStatusInApic first resends any batches still held in
 * LastFailedvmmPlInfo_List, then posts the new batch through PostUpdatedStatusInApic. The registry
 * helpers build key paths from root fields plus domain, tenant, app and EPG names, and the removal
 * helpers delete whole subtrees.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Management.Automation.Runspaces;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;



namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// Handles one pass over the pending VM networks, with each change category capped at 15
        /// per pass, and ends by passing the applied, removed and failed name sets to
        /// UpdatePendingVmnetworks. currentVmNetworks maps SCVMM network names to their inventory
        /// records; when it is null, the inventory is fetched here.
        /// </summary>
        void ProcessPendingVmNetworks(Dictionary<string, SCVMMConfigStatus> currentVmNetworks = null)
        {
            // Starts empty and is handed to GetPendingVmNetworks. Whatever it holds afterwards
            // counts as a name clash: the create branch rejects those entries, and the loop after
            // the main pass reports each one as failed.
            var allVmNetworks = new List<SCVMMVmNetworkConfig>();
            var pendingVmNetworks = GetPendingVmNetworks(allVmNetworks);
            // With nothing pending, the method returns before any APIC post, so batches left in
            // LastFailedvmmPlInfo_List are not resent on this pass.
            if (!pendingVmNetworks.Any()) return;
            if (currentVmNetworks == null)
            {
                // Only VirtualNetwork items are kept, keyed by name. Dictionary.Add throws on a
                // repeated key, so two inventory items with the same name make the method fail
                // before any network is processed.
                currentVmNetworks = new Dictionary<string, SCVMMConfigStatus>();
                var currentInventory = Proxy.GetCurrentInventory(this, true);
                foreach (var configItem in currentInventory.CurrentConfigItems)
                {
                    if (configItem.Type == SCVMMConfigType.VirtualNetwork)
                    {
                        currentVmNetworks.Add(configItem.Name, configItem);
                    }
                }
            }
            HashSet<string> appliedVmNetworks = new HashSet<string>();
            HashSet<string> removedVmNetworks = new HashSet<string>();
            var unappliedVmNetworks = new HashSet<string>();
            // Holds status records keyed by EPG key, so a later record for the same EPG replaces
            // an earlier one within a batch.
            var vmmPlInfo = new Dictionary<string, polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf>();
            // Each counter limits one kind of change to 15 per pass. Reaching a limit breaks out
            // of the loop, and every later network in the sorted order waits for the next pass.
            uint newlyAddedVmNetworkCount = 0;
            uint removedVmNetworkCount = 0;
            uint newlyAddedVlanCount = 0;
            uint changedSubnetCount = 0;
            uint changedUserRoleCount = 0;

            // Networks that have failed fewer times come first. OrderBy is stable, so networks
            // with equal failure counts keep the order returned by GetPendingVmNetworks.
            var sortedPendingVmNetworks = pendingVmNetworks.OrderBy(vmNetworkConfig => vmNetworkConfig.failedProcessingCount);
            foreach (var vmNetworkConfig in sortedPendingVmNetworks)
            {
                // Send Heart Beat
                CheckAndSendHBToAPic("ProcessPendingVMNetworks");
                // Bulk Post the Process status to APIC.
                if (vmmPlInfo.Count >= 15)
                {
                    // The live Values view is handed over. PostUpdatedStatusInApic copies it to an
                    // array before the Clear on the next line empties the dictionary.
                    UpdateStatusInApic(vmmPlInfo.Values);
                    vmmPlInfo.Clear();
                }
                polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf status = new polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf();
                // A status that reaches the APIC without error carries empty issue and error
                // strings rather than nulls.
                status.remoteOperIssues = "";
                status.remoteErrMsg = "";
                string fullVmNetworkName = string.Empty;
                string epgPKey = string.Empty;
                try
                {
                    fullVmNetworkName = string.Format("Pending VMNetwork {0} Status {1} VLan Id {2} newly: vlanChanged {3} Added {4} Remove {5} SubnetChanged {6} GUID {7}",
                                                        vmNetworkConfig.Name, vmNetworkConfig.Status, vmNetworkConfig.EncapId,
                                                        newlyAddedVlanCount, newlyAddedVmNetworkCount, removedVmNetworkCount,
                                                        changedSubnetCount, vmNetworkConfig.GUID);
                    Logger.Writeline("{0}", fullVmNetworkName);
                    string customVmNetworkName = string.Empty;
                    epgPKey = string.Empty;
                    // Service EPGs carry their own EPG key. Other networks get one derived from
                    // the network's tenant, app and EPG data by ApicTenant.GetEpgDnFromVmNetwork.
                    if(vmNetworkConfig.IsServiceEpg)
                    {
                        epgPKey = vmNetworkConfig.ServiceEpg.vmmEpPD_epgPKey;
                    }
                    else
                    {
                        epgPKey = ApicTenant.GetEpgDnFromVmNetwork(vmNetworkConfig);
                    }

                    // The custom EPG name, when set, is the name the network has in SCVMM. It is
                    // used for inventory lookups and for the status name.
                    if (!string.IsNullOrEmpty(vmNetworkConfig.customEpgName))
                    {
                        customVmNetworkName = vmNetworkConfig.customEpgName;
                    }
                    else
                    {
                        customVmNetworkName = vmNetworkConfig.Name;
                    }
                    status.name = customVmNetworkName;
                    status.epgPKey = epgPKey;
                    // The encap string is "vlan-" followed by the encap id, for example EncapId
                    // 120 gives "vlan-120".
                    status.encap = "vlan-" + vmNetworkConfig.EncapId;

                    // PendingCreate covers both new networks and updates to networks already in
                    // the inventory under the same name and GUID.
                    if (vmNetworkConfig.Status == SCVMMConfigState.PendingCreate)
                    {

                        String NSModifiedName = customVmNetworkName + "_NS";
                        // The suffixed name must fit within
                        // msftConfigIssue_invalid_object_in_inventory characters. If it does not,
                        // the config is marked BadConfiguration and the throw sends it to the
                        // catch below as a failure.
                        if (NSModifiedName.Length > msftConfigIssue_invalid_object_in_inventory)
                        {
                            vmNetworkConfig.Status = SCVMMConfigState.BadConfiguration;
                            string csErrMsg = "Unable to Create/Update LogicalNetworkDefintion as the resulting name:[" + NSModifiedName + "] exceeds 64 characters";
                            throw new Exception(csErrMsg);
                        }
                        
                        // Set when the subnet-change path has already detached a service EPG, so
                        // the attach step after the branch is skipped for that network.
                        bool isRemovedIpPool = false;
                        //if a VMNetwork with the custom EPG name exists with another GUID, wait for the name to become available
                        if (currentVmNetworks.ContainsKey(customVmNetworkName) &&
                            !string.IsNullOrEmpty(vmNetworkConfig.GUID) &&
                            (string.Compare(vmNetworkConfig.GUID, currentVmNetworks[customVmNetworkName].guid, true) != 0) || vmNetworkConfig.isDuplicateName || allVmNetworks.Contains(vmNetworkConfig))
                        {
                            string errorMsg = "Custom EPG name already in use - waiting for name to become available on SCVMM";
                            throw new Exception(errorMsg);
                        }

                        // The same name with a matching GUID (case-insensitive) means this network
                        // already exists in SCVMM. Only role, VLAN, subnet and IP pool differences
                        // are applied here.
                        if (currentVmNetworks.ContainsKey(customVmNetworkName) && !string.IsNullOrEmpty(vmNetworkConfig.GUID) && string.Compare(vmNetworkConfig.GUID, currentVmNetworks[customVmNetworkName].guid, true) == 0)
                        {
                            // The role is compared case-sensitively, and only when the config
                            // names a role.
                            if (!string.IsNullOrEmpty(vmNetworkConfig.UserRole) && string.Compare(currentVmNetworks[customVmNetworkName].userRole, vmNetworkConfig.UserRole) != 0)
                            {
                                if (changedUserRoleCount >= 15)
                                {
                                    Logger.Writeline("Will Process remaining UserRole update next time, total count reached {0}", changedUserRoleCount.ToString());
                                    break;
                                }
                                Logger.Writeline("UserRole mis-match, VMNetwork has {0} while expected is {1} Updating VMNetwork",
                                                 currentVmNetworks[customVmNetworkName].userRole, vmNetworkConfig.UserRole);
                                changedUserRoleCount++;
                                Proxy.UpdateUserRoleOnVmNetwork(vmNetworkConfig);
                            }

                            // The inventory CurrentVersion is compared against EncapId as the
                            // VLAN. ModifiedVlan forces an update even when the two match.
                            if (currentVmNetworks[customVmNetworkName].CurrentVersion != vmNetworkConfig.EncapId || vmNetworkConfig.ModifiedVlan)
                            {
                                if (newlyAddedVlanCount >= 15)
                                {
                                    Logger.Writeline("Will Process adding rest of the vlan change vmnetworks next time, total count reached {0}", newlyAddedVlanCount.ToString());
                                    break;
                                }
                                Logger.Writeline("VMNetwork {0} exists but with vlan {1} while we need vlan {2} newlyAddedVlanCount {3} modifiedVlan {4}",
                                                vmNetworkConfig.Name, currentVmNetworks[customVmNetworkName].CurrentVersion,
                                                vmNetworkConfig.EncapId, newlyAddedVlanCount, vmNetworkConfig.ModifiedVlan);
                                newlyAddedVlanCount++;
                                Proxy.UpdateLogicalNetworkDefinitionVlan(vmNetworkConfig);
                                // An inventory VLAN of "0" means the network definition was
                                // updated only now, so the VM network is also added. If Proxy
                                // reports it incomplete, the GUID is cleared and the status stays
                                // pending below.
                                if (string.Equals("0", currentVmNetworks[customVmNetworkName].CurrentVersion))
                                {
                                    //Only Update LND and Add VC when vlan it 0
                                    Proxy.AddVmNetwork(vmNetworkConfig);
                                    if (!Proxy.IsCompleteVmNetwork(vmNetworkConfig))
                                    {
                                        //Clear the Guid so that it can go to Add state and EPG gets configured.
                                        vmNetworkConfig.GUID = "";
                                    }
                                }
                                // Clearing ModifiedVlan keeps the next pass from redoing this
                                // update when the VLANs already match.
                                vmNetworkConfig.ModifiedVlan = false;
                            }
                            else if (String.Compare(currentVmNetworks[customVmNetworkName].IpSubnet, vmNetworkConfig.IpPools.FirstOrDefault().IpSubnetAddr, true) != 0)
                            {
                                if (changedSubnetCount >= 15)
                                {
                                    Logger.Writeline("Will Process remaining subnet update next time, total count reached {0}", changedSubnetCount.ToString());
                                    break;
                                }
                                Logger.Writeline("VMSubnet mis-match, LND has {0} while expected is {1} Deleting VMNetwork",
                                                 currentVmNetworks[customVmNetworkName].IpSubnet,
                                                 vmNetworkConfig.IpPools.FirstOrDefault().IpSubnetAddr);
                                changedSubnetCount++;
                                if (vmNetworkConfig.IsServiceEpg)
                                {
                                    // remove service EPG from delay flag
                                    isRemovedIpPool = true;
                                    // A service EPG is detached before its network is removed, and
                                    // isRemovedIpPool stops it from being reattached after this
                                    // branch.
                                    ProcessServiceVmNetworkAttachDetach(vmNetworkConfig, true);
                                }
                                Proxy.RemoveVmNetwork(vmNetworkConfig, false);
                                // The network is removed from SCVMM and its registry entry is
                                // deleted. The GUID is then cleared so the check below leaves the
                                // status pending.
                                removeEpgInRegistry(vmNetworkConfig);
                                // mark that the network was removed, to post a pending in the next run.
                                vmNetworkConfig.GUID = string.Empty;
                            }
                            else if (vmNetworkConfig.ModifiedIpPool || Proxy.IpPoolChangeDetected(vmNetworkConfig.IpPools.FirstOrDefault(), currentVmNetworks[customVmNetworkName].ipPool) )
                            {
                                if (changedSubnetCount >= 15)
                                {
                                    Logger.Writeline("Will Process remaining subnet update next time, total count reached {0}, Skipping AddStaticPool call.", changedSubnetCount.ToString());
                                    break;
                                }
                                changedSubnetCount++;
                                
                                // Valid static pool parameters add or update the pool. Otherwise
                                // the existing static pool is removed.
                                if (Proxy.IsStaticIPPoolParamsValid(vmNetworkConfig.IpPools.FirstOrDefault()))
                                {
                                    Logger.Writeline("calling AddStaticIpPool for VMNETWORK {0}.", customVmNetworkName);
                                    Proxy.AddStaticIpPool(vmNetworkConfig, string.Empty);
                                } else
                                {
                                    Logger.Writeline("calling RemoveStaticIPPool for VMNETWORK {0}.", vmNetworkConfig.Name);
                                    Proxy.RemoveStaticIPPool(vmNetworkConfig, true);
                                }

                            }
                        }
                        else
                        {
                            // This branch handles networks with no inventory match by name,
                            // including renames of known GUIDs, and counts them toward the
                            // new-network cap.
                            if (newlyAddedVmNetworkCount >= 15)
                            {
                                Logger.Writeline("Will Process adding rest of the vmnetworks next time, total count reached {0}", newlyAddedVmNetworkCount.ToString());
                                break;
                            }
                            fullVmNetworkName = string.Format("Processing VMNetwork {0} Status {1} VLan Id {2} newlyAdded {3} GUID {4}",
                                                                vmNetworkConfig.Name, vmNetworkConfig.Status, vmNetworkConfig.EncapId, newlyAddedVmNetworkCount, vmNetworkConfig.GUID);
                            Logger.Writeline("{0}", fullVmNetworkName);
                            newlyAddedVmNetworkCount++;
                            var storedNetwork = new SCVMMVmNetworkConfig();
                            // A GUID already in VMNetworksByGuid means SCVMM holds this network
                            // under another name, so a rename is tried before any add.
                            if (!string.IsNullOrEmpty(vmNetworkConfig.GUID) && VMNetworksByGuid.TryGetValue(vmNetworkConfig.GUID, out storedNetwork))
                            {
                                //Update VMNetwork Name.
                                Logger.Writeline("Updating exising VMNetwork Name: {0}, customName: {1}", vmNetworkConfig.Name, vmNetworkConfig.customEpgName);
                                if (!Proxy.UpdateSCVMMNetworkName(vmNetworkConfig))
                                {
                                    //Failed Network rename, converting the update to an Add
                                    if (VMNetworksByGuid.TryRemove(vmNetworkConfig.GUID, out storedNetwork)) {
                                        removeEpgInRegistry(storedNetwork);
                                        vmNetworkConfig.GUID = "";
                                        Logger.Writeline("Convert Update to Add Operation");
                                        Proxy.AddVmNetwork(vmNetworkConfig);
                                    }
                                }
                            }
                            else
                            {
                                Logger.Writeline("Adding VMNetwork as New");
                                Proxy.AddVmNetwork(vmNetworkConfig);
                                
                            }
                        }
                        // Runs for service EPGs on every create path except the subnet change,
                        // which already detached the EPG.
                        if (vmNetworkConfig.IsServiceEpg && !isRemovedIpPool)
                        {
                            ProcessServiceVmNetworkAttachDetach(vmNetworkConfig,false);
                        }

                        // Skip posting the pending status to APIC if Network GUID is empty.
                        if (string.IsNullOrEmpty(vmNetworkConfig.GUID))
                        {
                            Logger.Writeline("VmNet {0} has empty Guid..so maintain status pending.", customVmNetworkName);
                        }
                        else
                        {
                            //Store the EPG Details and VM Network Name in Registry.
                            saveEpgInRegistry(vmNetworkConfig);
                            try
                            {
                                // TryAdd leaves any existing entry for this GUID in place and does
                                // not replace it.
                                VMNetworksByGuid.TryAdd(vmNetworkConfig.GUID, vmNetworkConfig);
                            }
                            catch (Exception e1)
                            {
                                Logger.Writeline("Unable to add VMNetwork:{0} to VMNetworksByGuid Table with error message:{1}", customVmNetworkName, e1.Message);
                            }
                            appliedVmNetworks.Add(vmNetworkConfig.Name);
                            status.state = "applied";
                            // Only applied networks are added to the batch on success. Networks
                            // whose GUID is empty send nothing on this pass.
                            vmmPlInfo[status.epgPKey] = status;
                        }
                    }
                    else if (vmNetworkConfig.Status == SCVMMConfigState.PendingDelete)
                    {
                        var storedNetwork = new SCVMMVmNetworkConfig();
                        bool networkFound = false;
                        // networkFound ends true only when the GUID is not in VMNetworksByGuid and
                        // the name is absent from the inventory. In that case the network is only
                        // logged as cleaned up, and no SCVMM call is made.
                        if (!string.IsNullOrEmpty(vmNetworkConfig.GUID) && VMNetworksByGuid.TryGetValue(vmNetworkConfig.GUID, out storedNetwork))
                        {
                            networkFound = false;
                        }
                        else if (!currentVmNetworks.ContainsKey(customVmNetworkName))
                        {
                            networkFound = true;
                        } else
                        {
                            networkFound = false;
                        }
                        if (networkFound)
                        {
                            fullVmNetworkName = string.Format("Pending Delete VMNetwork {0} not found, cleanup", customVmNetworkName);
                            Logger.Writeline("{0}", fullVmNetworkName);
                        }
                        else
                        {
                            // A delete needing an SCVMM call counts toward its own cap of 15. The
                            // cleanup-only case above never hits the cap.
                            if (removedVmNetworkCount >= 15)
                            {
                                Logger.Writeline("Will Process removing rest of the vmnetworks next time, total count reached {0}", removedVmNetworkCount.ToString());
                                break;
                            }
                            fullVmNetworkName = string.Format("Delete VMNetwork {0}", customVmNetworkName);
                            Logger.Writeline("{0}", fullVmNetworkName);
                            removedVmNetworkCount++;
                            if ( vmNetworkConfig.IsServiceEpg ) {
                                // A service EPG is detached before its network is removed, as in
                                // the subnet-change path.
                                ProcessServiceVmNetworkAttachDetach(vmNetworkConfig, true);
                            }
                            Proxy.RemoveVmNetwork(vmNetworkConfig, false);
                            removeEpgInRegistry(vmNetworkConfig);
                            vmNetworkConfig.GUID = string.Empty;
                        }
                        // Both the cleanup-only and the removal paths report the network as
                        // deleted and list it in removedVmNetworks.
                        removedVmNetworks.Add(vmNetworkConfig.Name);
                        status.status = "deleted";
                        vmmPlInfo[status.epgPKey] = status;

                    }
                }
                catch (Exception e)
                {
                    // The counter is incremented after logging, so failures number 0, 10000, 20000
                    // and so on go to the log as warnings and all others as plain lines.
                    if (Count_FailedVMNetwork % 10000 == 0)
                    {
                        // log as warning every 10000 failures.
                        Logger.Writeline(EventLogEntryType.Warning, "Vmmdomain {0} Failed to apply VMNetwork {1} {2} due to exception Message: {3} \n Exception Details {4} will try again. FailedCount {5}",
                            Name, vmNetworkConfig.Name, fullVmNetworkName, e.Message, e.ToString(), Count_FailedVMNetwork);
                    }
                    else
                    {
                        Logger.Writeline("Vmmdomain {0} Failed to apply VMNetwork {1} {2} due to exception Message: {3} \n Exception Details {4} will try again. FailedCount {5}",
                                    Name, vmNetworkConfig.Name, fullVmNetworkName, e.Message, e.ToString(), Count_FailedVMNetwork);
                    }
                    Count_FailedVMNetwork++;
                    status.remoteOperIssues = "ps-error";
                    // This check uses the config Name, not the custom name. A name longer than the
                    // limit replaces the generic ps-error issue with invalid-portgroup-name.
                    if (vmNetworkConfig.Name.Length > msftConfigIssue_invalid_object_in_inventory)
                    {
                        Logger.Writeline("Vmmdomain {0} Failed to apply VMNetwork {1} {2} due to VM Network Name Size {3} is bigger than 64 . FailedCount {4}",
                        Name, vmNetworkConfig.Name, fullVmNetworkName, vmNetworkConfig.Name.Length.ToString(), Count_FailedVMNetwork);
                        status.remoteOperIssues = "invalid-portgroup-name";
                    }


                    // Double quotes in the message become single quotes before the text is placed
                    // in the status error field.
                    var escapedRemoteErrMsg = e.Message.Replace('\"', '\'');
                    var remoteErrMsg = "Powershell call failed. Error Message: " + Logger.GetEnglishString(escapedRemoteErrMsg, false, "");
                    // Messages longer than Remote_ErrMsg_MaxSize are cut to exactly that many
                    // characters.
                    if (remoteErrMsg.Length > Remote_ErrMsg_MaxSize)
                    {
                        status.remoteErrMsg = remoteErrMsg.Substring(0, Remote_ErrMsg_MaxSize);

                    }
                    else
                    {
                        status.remoteErrMsg = remoteErrMsg;
                    }
                    // A failed network replaces any earlier record for the same EPG key and is
                    // listed as unapplied.
                    vmmPlInfo[status.epgPKey] = status;
                    unappliedVmNetworks.Add(vmNetworkConfig.Name);
                }
            }

            // report duplicate VMNetworks pending in queue as failed
            foreach (var vmNetworkConfig in allVmNetworks)
            {
                // Send Heart Beat
                CheckAndSendHBToAPic("ProcessPendingDuplicateVMNetworks");
                // Each network flagged as a duplicate is reported as failed with the same fixed
                // message the create branch throws. It is not added to any of the three name sets
                // passed on at the end.
                Logger.Writeline("Vmmdomain {0} Failed to apply Dup VMNetwork {1}", Name, vmNetworkConfig.Name);
                polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf status = new polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf();
                string customVmNetworkName = string.Empty;
                // This always uses ApicTenant.GetEpgDnFromVmNetwork, even for service EPGs, which
                // may give a different key from the one the main loop used.
                string epgPKey = ApicTenant.GetEpgDnFromVmNetwork(vmNetworkConfig);
                if (!string.IsNullOrEmpty(vmNetworkConfig.customEpgName))
                {
                    customVmNetworkName = vmNetworkConfig.customEpgName;
                }
                else
                {
                    customVmNetworkName = vmNetworkConfig.Name;
                }
                status.name = customVmNetworkName;
                status.epgPKey = epgPKey;
                status.encap = "vlan-" + vmNetworkConfig.EncapId;
                status.remoteOperIssues = "ps-error";
                status.remoteErrMsg = "Custom EPG name already in use - waiting for name to become available on SCVMM";
                vmmPlInfo[status.epgPKey] = status;


            }

            // New records are posted together with any saved failed batches. If there are no new
            // records, UpdateStatusInApic is called with no argument, which only resends the saved
            // batches.
            if (vmmPlInfo.Count > 0)
            {
                UpdateStatusInApic(vmmPlInfo.Values);
            }
            else if(LastFailedvmmPlInfo_List.Count > 0)
            {
                UpdateStatusInApic();
            }
            UpdatePendingVmnetworks(appliedVmNetworks, removedVmNetworks, unappliedVmNetworks);
        }

        /// <summary>
        /// Joins the parts under ApicDomainsRegistryRoot. For example domain D, tenant T, app A and
        /// EPG E give root\D\Tenants\T\Apps\A\EPGs\E.
        /// </summary>
        public string getEpgRegistryFullPath(string VmmDomainName,string TenantName, string ApName, string EPGName)
        {
            string DomEpgRegistrPath = ApicDomainsRegistryRoot + "\\" + VmmDomainName + "\\Tenants\\" + TenantName + "\\Apps\\" + ApName + "\\EPGs\\" + EPGName;
            return DomEpgRegistrPath;
        }

        // Get Full Path as String
        public string getEpgRegistryFullPath(SCVMMVmNetworkConfig net)
        {
            // Builds the same layout as the overload above from the network's tenant, app and EPG
            // names, using GetVmmDomName() as the domain. saveEpgInRegistry passes this path to
            // Registry.SetValue, which expects a full key name that begins with a hive.
            string DomEpgRegistrPath = ApicDomainsRegistryRoot + "\\" + GetVmmDomName() + "\\Tenants\\" + net.Tenant + "\\Apps\\" + net.ApName + "\\EPGs\\" + net.EpgName;
            return DomEpgRegistrPath;
        }

        // Get App Container Path String
        public string getAppsContainerRegistryKeyPath(SCVMMVmNetworkConfig net)
        {
            // Uses ApicServiceDomainsRegistryRoot, and the result ends in a backslash. The removal
            // methods open it relative to Registry.LocalMachine.
            string domRegistryPath = ApicServiceDomainsRegistryRoot + "\\" + GetVmmDomName() + "\\Tenants\\" + net.Tenant + "\\Apps\\";
            return domRegistryPath;
        }

        // Get EPG Container Path String
        public string getEpgContainerRegistryKeyPath(SCVMMVmNetworkConfig net)
        {
            // This is the parent key of each EPG key. removeEpgInRegistry deletes EPG subkeys from
            // it, then checks whether it is empty.
            string domRegistryPath = ApicServiceDomainsRegistryRoot + "\\" + GetVmmDomName() + "\\Tenants\\" + net.Tenant + "\\Apps\\"  + net.ApName + "\\EPGs\\" ;
            return domRegistryPath;
        }

        // Get Tenant Container Path String
        public string getTenantContainerRegistryKeyPath()
        {
            // Tenant subkeys sit under this key, and removeTenantInRegistry deletes them from it
            // by tenant name.
            string domRegistryPath = ApicServiceDomainsRegistryRoot + "\\" + GetVmmDomName() + "\\Tenants\\" ;
            return domRegistryPath;
        }

        // Get VmmDomains Container Path String
        public string getDomainsContainerRegistryKeyPath()
        {
            string domRegistryPath = ApicServiceDomainsRegistryRoot;
            return domRegistryPath;
        }

        // Store This in Registry
        public void saveEpgInRegistry (SCVMMVmNetworkConfig net )
        {
            // Only non-service EPGs are stored. The network GUID is written as the
            // VMNetworkRegistryKeyName value, and Registry.SetValue creates the key path when it
            // does not exist.
            if (!net.IsServiceEpg)
            {
                string DomEpgRegistrPath = getEpgRegistryFullPath(net);
                try
                {
                    Registry.SetValue(DomEpgRegistrPath,VMNetworkRegistryKeyName, net.GUID);
                    Logger.Writeline("Tenant EPG Stored at Registry Storage Path: {0}", DomEpgRegistrPath);
                } catch(Exception e)
                {
                    // A registry failure is logged and not passed on, so the network is still
                    // reported as applied.
                    Logger.Writeline("Unable to set registry at: {0}, with exception: {1}", DomEpgRegistrPath, e.Message);
                }
            }

        }


        //Remove This in Registry
        public void removeEpgInRegistry(SCVMMVmNetworkConfig net)
        {
            // Service EPGs are skipped, matching saveEpgInRegistry.
            if (!net.IsServiceEpg)
            {
                string domRegistryPath = getEpgContainerRegistryKeyPath(net);
                // Opened for writing. A null result means the EPGs container is missing, which
                // counts as already deleted.
                RegistryKey removerRegistryKey = Registry.LocalMachine.OpenSubKey(domRegistryPath,true);
                try
                {
                    if (removerRegistryKey == null)
                    {
                        Logger.Writeline("Tenant EPG container Already Deleted at Registry Path: {0}, Key:{1}", domRegistryPath, net.EpgName);
                    } else
                    {
                        // With false as the second argument, DeleteSubKeyTree does not throw when
                        // the EPG key is already gone.
                        removerRegistryKey.DeleteSubKeyTree(net.EpgName, false);
                        Logger.Writeline("Tenant EPG Deleted at Registry Path: {0}, Key:{1}", domRegistryPath, net.EpgName);
                    }
                }
                catch (Exception e)
                {
                    Logger.Writeline("Unable to Delete Registry Path:{0} at Key: {1}, with exception: {2}", domRegistryPath, net.EpgName, e.Message);
                }

                try
                {
                    if (removerRegistryKey != null)
                    {
                        // Once the EPG deleted above was the last one, the whole app key is
                        // deleted from the Apps container, taking its empty EPGs container with
                        // it.
                        if (removerRegistryKey.SubKeyCount == 0)
                        {
                            string appsdomRegistryPath = getAppsContainerRegistryKeyPath(net);
                            RegistryKey appsremoverRegistryKey = Registry.LocalMachine.OpenSubKey(appsdomRegistryPath, true);
                            if (appsremoverRegistryKey == null)
                            {
                                Logger.Writeline("Tenant Apps container Already Deleted at Registry Path: {0}, Key:{1}", appsdomRegistryPath, net.ApName);
                            } else
                            {
                                // Like the EPG delete, a missing app key raises no error. Errors
                                // from this step are logged with the EPG path and name.
                                appsremoverRegistryKey.DeleteSubKeyTree(net.ApName, false);
                                Logger.Writeline("Tenant App Deleted at Registry Path: {0}, Key:{1}", appsdomRegistryPath, net.ApName);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Writeline("Unable to Delete Registry Path:{0} at Key: {1}, with exception: {2}", domRegistryPath, net.EpgName, e.Message);
                }
            }
        }

        public void removeTenantInRegistry( ApicTenant tenant )
        {
            string domRegistryPath = getTenantContainerRegistryKeyPath();
            
            // Deletes the named tenant's whole subtree, including all its apps and EPG keys, under
            // this domain's Tenants container. A missing container or tenant key is logged or
            // ignored and does not throw.
            RegistryKey removerRegistryKey = Registry.LocalMachine.OpenSubKey(domRegistryPath, true);
            try
            {
                if (removerRegistryKey == null)
                {
                    Logger.Writeline("Tenant EPG Already Deleted at Registry Path: {0}, Key:{1}", domRegistryPath, tenant.Name);
                }
                else
                {
                    removerRegistryKey.DeleteSubKeyTree(tenant.Name, false);
                    Logger.Writeline("Tenant EPG Deleted at Registry Path: {0}, Key:{1}", domRegistryPath, tenant.Name);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Unable to Delete Registry Path:{0} at Key: {1}, with exception: {2}", domRegistryPath, tenant.Name, e.Message);
            }
        }

        public void removeDomainInRegistry()
        {
            string domRegistryPath = getDomainsContainerRegistryKeyPath();

            // Deletes this domain's whole subtree under the service root. Exceptions are logged
            // and not passed on.
            RegistryKey removerRegistryKey = Registry.LocalMachine.OpenSubKey(domRegistryPath, true);
            try
            {
                if (removerRegistryKey == null)
                {
                    Logger.Writeline("VMM Domain Already Deleted at Registry Path: {0}, Key:{1}", domRegistryPath, GetVmmDomName());
                }
                else
                {
                    removerRegistryKey.DeleteSubKeyTree(GetVmmDomName(), false);
                    Logger.Writeline("VMM Domain Deleted at Registry Path: {0}, Key:{1}", domRegistryPath, GetVmmDomName());
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Unable to Delete Registry Path:{0} at Key: {1}, with exception: {2}", domRegistryPath, GetVmmDomName(), e.Message);
            }
        }


        /// <summary>
        /// Wraps the status records in one update tree: polUni, then a Microsoft vmmProvP, then
        /// this domain marked modified, then one MicrosoftSCVMM controller addressed by VmmStampId.
        /// The records are sent in a single PolUpdate call, and any exception propagates to the
        /// caller.
        /// </summary>
        void PostUpdatedStatusInApic(IEnumerable<polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf> plInfos)
        {
           
            polUniVmmProvPVmmDomP vmm = new polUniVmmProvPVmmDomP();
           
            vmm.name = GetVmmDomName();
            vmm.status = "modified";
            polUniVmmProvPVmmDomPVmmCtrlrP ctrlr = new polUniVmmProvPVmmDomPVmmCtrlrP();
            ctrlr.hostOrIp = VmmStampId;
            ctrlr.name = CtlrlrName;
            ctrlr.scope = "MicrosoftSCVMM";
            ctrlr.status = "modified";
            // ToArray copies the records at this point, so the caller may clear its source
            // collection after this method returns.
            ctrlr.vmmPlInf = plInfos.ToArray();
            vmm.vmmCtrlrP = new[] { ctrlr };
            
            var vmmList = new List<polUniVmmProvPVmmDomP>();
            vmmList.Add(vmm);
            var vmmProvPstatus = new polUniVmmProvP();
            vmmProvPstatus.vendor = "Microsoft";
            vmmProvPstatus.vmmDomP = vmmList.ToArray();
            
            var vmmProvList = new List<polUniVmmProvP>();
            vmmProvList.Add(vmmProvPstatus);
            var messageStatus = new polUni();
            messageStatus.vmmProvP = vmmProvList.ToArray();
           
            ApicClient.PolUpdate(messageStatus);
        }

        /// <summary>
        /// Saved failed batches are resent oldest first, and each is removed from
        /// LastFailedvmmPlInfo_List only after its post returns. If a post throws, later saved
        /// batches and plInfos are not posted in this call, and the error is only logged.
        /// </summary>
        private void UpdateStatusInApic(IEnumerable<polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf> plInfos = null)
        {
            try
            {
                if (LastFailedvmmPlInfo_List.Count > 0)
                {
                    // Iterating over a copy lets entries be removed from LastFailedvmmPlInfo_List
                    // inside the loop.
                    foreach (IEnumerable<polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf> tmpvmmPlInfo in LastFailedvmmPlInfo_List.ToList())
                    {
                        Logger.Writeline("Re-Posting to IFC vmmPlInfo count : {0}. totalListCount {1} ", tmpvmmPlInfo.Count().ToString(), LastFailedvmmPlInfo_List.Count.ToString());
                        PostUpdatedStatusInApic(tmpvmmPlInfo);
                        LastFailedvmmPlInfo_List.Remove(tmpvmmPlInfo);
                    }
                }

                if (plInfos != null)
                {
                    Logger.Writeline("Posting to IFC, vmmPlInfo count : {0} ", plInfos.Count().ToString());
                    PostUpdatedStatusInApic(plInfos);
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Failed to update status in APIC {0}", e);
            }
        }

        #region Utility

        /// <summary>
        /// Returns epgName as it is, and apName plays no part in the result.
        /// </summary>
        private static string GetDisplayName(string epgName, string apName)
        {
            return epgName;
        }

        #endregion
    }
}
