/*
 * Runs the periodic reconciliation for one VMM domain against APIC and SCVMM. ProcessPendingState
 * is the per-cycle entry point. It calls ProcessPendingStateUnsafe, which in standalone mode first
 * pushes the infrastructure config through UpdateInfraConfig and only then reconciles tenants, VM
 * networks and, every MAX_RESCAN_COUNT cycles, the vmmPlInf objects in APIC. Faults are kept as
 * bits in vmmCtrlr_msftConfigIssues, set from matching exception texts and set or cleared by a
 * periodic cloud-existence check. Counters throttle the periodic work and the warning logs, and
 * the heartbeat goes out at the end of every cycle whatever happened.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.WAP.Api.Controllers;
using Microsoft.Win32;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// Walks the InnerException chain down to the deepest exception and returns its message,
        /// while innerExceptionString receives that same exception's ToString(). For example, an
        /// outer error wrapping a PowerShell error that wraps a "cloud not found" error returns the
        /// "cloud not found" text. Callers can then match PsHelper texts against the root cause
        /// rather than the wrapper.
        /// </summary>
        public static string GetInnerExceptionMsg(Exception ex, ref string innerExceptionString)
        {
            try
            {
                string excepMsg = ex.Message;
                Exception tmpException = ex;
                // Seeded with the outer exception so the ref value is set even before the loop
                // runs.
                innerExceptionString = ex.ToString();

                while (tmpException != null)
                {
                   excepMsg = tmpException.Message;
                   innerExceptionString = tmpException.ToString();
                   tmpException = tmpException.InnerException;
                }

                return excepMsg;
            }
            catch(Exception ex2)
            {
                Logger.Writeline("Exception {0}\n Details: {1}", ex2.Message, ex2.ToString());
                return ex2.Message;
            }
        }

        public void ProcessPendingState()
        {
            try
            {
                // When the invalid-object fault bit is set, the whole reconcile is skipped for
                // this cycle, but the heartbeat below is still sent so APIC keeps seeing the
                // fault.
                if ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.InvalidObjectInRootContainer) == 0)
                {
                    ProcessPendingStateUnsafe();
                    // Periodic check that runs only when the counter is a multiple of
                    // MAX_RESCAN_COUNT. With a value of 10 it runs on counts 0, 10, 20 and so on.
                    // The counter is only advanced when ProcessPendingStateUnsafe returns without
                    // throwing, so failing cycles do not move it.
                    if (RescanIsCloudExist % MAX_RESCAN_COUNT == 0)
                    {
                        if (PoliciesController.StandaloneVMMOnly)  // Skip for Azure Pack..
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(CloudName))
                                {
                                    // Failures here are caught locally so that the cloud-existence
                                    // check below still runs in the same cycle.
                                    Proxy.UpdateHostGroupInAllLND(this.CloudName, this.LogicalNetworkName, this.HostGroupList, this);
                                }
                            }
                            catch(Exception e)
                            {
                                Logger.Writeline("UpdateHostGroupInAllLND() failed for VmmDomain {0} CloudName {1}, LN {2} with exception {3}. \n Exception Message: {4}", Name, this.CloudName, this.LogicalNetworkName, e.ToString(), e.Message);
                            }
                        }
                        // Runs in both standalone and Azure Pack modes, because only the host
                        // group update above is limited to standalone.
                        if(!Proxy.IsCloudExists(CloudName))
                        {
                            Logger.Writeline("VmmDomain {0}, cloudName {1} does not exist. Raising Fault missing-rootContName " +
                                "vmmCtrlr_msftConfigIssues {2}", Name, CloudName, vmmCtrlr_msftConfigIssues.ToString());
                            // Missing-root-container is raised only when neither
                            // invalid-root-container nor missing-host-group is already set, so a
                            // single root cause does not show up as several faults at once.
                            if ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.InvalidRootContainerDN) == 0 &&
                                ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.MissIngHostGroupInCloud) == 0))
                            {
                                vmmCtrlr_msftConfigIssues |= ((int)SCVMMConfigErrors.MissingRootContainerDN);
                            }
                        }
                        else if((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.MissingRootContainerDN) != 0)
                        {
                            // Clear Fault..
                            Logger.Writeline("VmmDomain {0}, cloudName {1} Found back. Clearing Fault missing-rootContName " +
                                "vmmCtrlr_msftConfigIssues {2}", Name, CloudName, vmmCtrlr_msftConfigIssues.ToString());
                            // Clears only the missing-root-container bit; any other fault bits
                            // stay as they are.
                            vmmCtrlr_msftConfigIssues &= ~((int)SCVMMConfigErrors.MissingRootContainerDN);
                        }
                    }
                    RescanIsCloudExist ++;
                }
            }
            catch (Exception e)
            {
                // Logs at Warning level on the first failure and on every 10000th failure after
                // it, for example at counts 0, 10000 and 20000. The failures in between go out as
                // plain log lines, which keeps a failure that repeats every cycle from flooding
                // the event log.
                if (Count_FailedProcessing % 10000 == 0)
                {
                    Logger.Writeline(EventLogEntryType.Warning, "For VmmDomain {0} Processing pending state failed with exception {1}. FailedCount {2}\n Exception Message: {3}", Name, e.ToString(), Count_FailedProcessing, e.Message);
                }
                else
                {
                    Logger.Writeline("For VmmDomain {0} Processing pending state failed with exception {1} FailedCount: {2}\n Exception Message: {3}", Name, e.ToString(), Count_FailedProcessing, e.Message);
                }
                // Only the top-level message is inspected here, so a matching text that appears
                // only in an inner exception does not raise a fault.
                string excepMsg = e.Message;
                // Handle Cloud not found Faults while calling GetCurrentInventory()
                if (excepMsg.IndexOf(PsHelper.cloudNotFound, StringComparison.OrdinalIgnoreCase) >= 0 || excepMsg.IndexOf(PsHelper.cloudNotFound2, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The cloud-not-found check is tested first. A message that matches both it
                    // and the host-group text raises only invalid-root-container.
                    if ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.InvalidRootContainerDN) == 0)
                    {
                        Logger.Writeline("Raising Fault invalid-rootContName for vmmDomain Name {0} due " +
                                         "to exception message: {1} ", Name, excepMsg);
                        vmmCtrlr_msftConfigIssues |= ((int)SCVMMConfigErrors.InvalidRootContainerDN);
                    }
                }
                // Handle hostGroup Not Found Fault that could be raised while Processing creation of VMNetworks
                else if (excepMsg.IndexOf(PsHelper.hostGroupNoFound, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.MissIngHostGroupInCloud) == 0)
                    {
                        Logger.Writeline("Raising Fault missing-hostGroup-in-cloud for vmmDomain Name {0} due " +
                                         "to exception message: {1} ", Name, excepMsg);
                        vmmCtrlr_msftConfigIssues |= ((int)SCVMMConfigErrors.MissIngHostGroupInCloud);
                    }
                }
                // Counts only failing cycles; a successful cycle does not reset it.
                Count_FailedProcessing ++;
            }
            // Outside both try blocks, so the heartbeat goes out after successful, skipped and
            // failed cycles alike.
            CheckAndSendHBToAPic("ProcessPendingState");
        }

        void updateAgentHealth()
        {
            try
            {
                Logger.Writeline("Updating Agent health for vmmDom {0} with HBCount {1} and msftConfigIssues {2} ", GetVmmDomName(), HBCount.ToString(), vmmCtrlr_msftConfigIssues.ToString());
                // Only a standalone, non-legacy domain reports itself as an SCVMM controller with
                // its own cloud and controller names. Every other domain reports in the Azure Pack
                // form, with the domain name and stamp id repeated in place of the cloud and
                // controller.
                if (PoliciesController.StandaloneVMMOnly && !LegacyWAPDomain)
                {
                    ApicClient.UpdateCtrlrHealth(GetVmmDomName(), CloudName, VmmStampId, VmmCtrlrName, "Scvmm", HBCount, vmmCtrlr_msftConfigIssues, vmmCtrlr_msftConfigErrMsg);
                }
                else // Simple or WAP case 
                {
                    // WAP Compatible way of reporting Health of the Pack..
                    ApicClient.UpdateCtrlrHealth(GetVmmDomName(), GetVmmDomName(), VmmStampId, VmmStampId, "AzurePack", HBCount, vmmCtrlr_msftConfigIssues, vmmCtrlr_msftConfigErrMsg);
                }
                // Advanced only after the APIC call returns, so a failed update resends the same
                // heartbeat count next time.
                HBCount++;
            }
            catch (Exception e)
            {
                Logger.Writeline("Failed to update agent health in Apic {0}", e);
            }
        }

        void ProcessPendingStateUnsafe()
        {
            // In standalone mode nothing else is reconciled until UpdateInfraConfig reports that
            // the infrastructure config is in place, because tenant VM networks depend on the
            // logical network and switch it creates.
            if (PoliciesController.StandaloneVMMOnly && !UpdateInfraConfig ())
            {
                return;
            }
            // Keeps only bits 4 through 8 of the issue mask, so the other fault bits are cleared
            // at the start of each cycle that gets this far and must be raised again by this
            // cycle's work.
            this.vmmCtrlr_msftConfigIssues &= 0x1F0;


            Dictionary<string, SCVMMConfigStatus> failedVms = null;
            try
            {
                // A failed tenant reconcile is logged and leaves failedVms null, and the VM
                // network processing below still runs with that null.
                failedVms = ReconcileWithApic();
            }
            catch(Exception e)
            {
                Logger.Writeline(string.Format("vmmDomP {0} Reconcile with Apic failed with error Message: {1} \n Details {2}", Name, e.Message, e.ToString()));
            }

            if (PoliciesController.StandaloneVMMOnly)
            {
                ProcessPendingVmNetworks(failedVms);
                // The vmmPlInf reconcile uses the same every-MAX_RESCAN_COUNT throttle, on its own
                // counter, which is advanced whether or not the reconcile succeeds.
                if (RescanVmmPlInfCount % MAX_RESCAN_COUNT == 0)
                {
                    try
                    {
                        ReconcilevmmPlInfWithApic();
                    }catch(Exception e)
                    {
                        Logger.Writeline(string.Format("Reconcile with Apic failed with error Message: {0} \n Details {1}", e.Message, e.ToString()));
                    }
                }
                RescanVmmPlInfCount ++;
            }
            else
                ProcessPendingVmNetworksforWAP(null);
        }

        /// <summary>
        /// Cleanup any complicated Apic objects here.
        /// </summary>
        public bool CleanupFromApic()
        {
           
            return true;
        }
        /// <summary>
        /// Returns true once the APIC-defined infrastructure (logical switch, switch extension and
        /// infra VM network) exists in SCVMM. When any of it is missing, this method asks the proxy
        /// to create it and returns false, and the next cycle compares again. After success, each
        /// later call only rechecks the LACP mode and the dynamic VLAN setting.
        /// </summary>
        bool UpdateInfraConfig()
        {
            if (IsVMMInfraConfigApplied)
            {
                CheckAndReconcileLacpMode();
                SetLogicalNetworkDyanimicVlanOnVnic(LogicalNetworkName);

                // Returned again rather than a literal true, in case the calls above change the
                // flag.
                return IsVMMInfraConfigApplied;
            }
            // Skip Infra Config untill CloudName and CtrlrName has been set in APIC..
            if (PoliciesController.StandaloneVMMOnly)
            {
                // The standalone names below are built from CloudName and CtlrlrName, so the
                // method waits until APIC has provided both.
                if(string.IsNullOrEmpty(CloudName) || string.IsNullOrEmpty(CtlrlrName))
                {
                    Logger.Writeline("Skipping vmmDomain {0} for infraConfig() to process until coudName and CtrlrName Gets updated from APIC.", Name);
                    return false;
                }
            }
            // Allow Dynamic VLANs on VNIC of VMs connected to infraVM networks
            Proxy.CheckAllowDynamicVlanOnVnic();

            // Get the InfraVlan on which Infra VTEP EP are located. 
            uint apicInfraVlan = ApicClient.GetApicInfraVlan();
            // A zero infra VLAN is taken as not yet set, and returning false makes the caller
            // retry on its next cycle.
            if (apicInfraVlan == 0)
            {
                // Continue to return & retry to process pending stet in Apic, till we get a valid APIC infra Vlan..
                Logger.Writeline("Infra Vlan is not yet set");
                return false;
            }
            SCVMMNetworkInventory currentInventory = null;
            // Loads the template config from APIC, and the loops below rewrite its object names to
            // this domain's naming scheme before it is compared or applied.
            SCVMMConfigUpdate configUpdate = Utils.LoadApicVMMInfraConfig(Name, CtlrlrName, CloudName);

            HashSet<string> logicalSwitchesAdded = new HashSet<string>();

            LacpModeEnabled = ApicClient.GetLACPMode(this.Name, this.CtlrlrName);
            Logger.Writeline("vmmDomain {0} : APIC LACPMode is {1}", Name, LacpModeEnabled);

            foreach (SCVMMLogicalSwitchConfig sw in configUpdate.LogicalSwsToAdd)
            {
                if (!LegacyWAPDomain)
                {
                    // Non-legacy domains name the switch after the domain, while legacy Azure Pack
                    // domains use the shared LegacyWAPSwitchSuffix, so several legacy domains map
                    // to the same switch name.
                    sw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch_Separator + Name;
                }
                else
                {
                    sw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch_Separator + LegacyWAPSwitchSuffix;
                }
                sw.vmmDomName = LegacyWAPDomain ? LegacyWAPSwitchSuffix : Name; // names the uplink port profile
                sw.LacpModeEnable = LacpModeEnabled;
                // With several switches in the template, the last one's name wins.
                LogicalSwitchName = sw.Name; // Update logical Switch hence the same is used for LNet config
                logicalSwitchesAdded.Add(sw.Name);
            }
            HashSet<string> logicalSwitchesExtAdded = new HashSet<string>();
            foreach (SCVMMLogicalSwitchConfig sw in configUpdate.LogicalSwExtsToAdd)
            {
                if (!LegacyWAPDomain)
                {
                    sw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch_Separator + Name;
                }
                else
                {
                    sw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalSwitch_Separator + LegacyWAPSwitchSuffix;
                }
                sw.vmmDomName = LegacyWAPDomain ? LegacyWAPSwitchSuffix : Name;
                sw.LacpModeEnable = LacpModeEnabled;
                // Uses the same name as the logical switch, so the extension and the switch can
                // overwrite LogicalSwitchName with identical values.
                LogicalSwitchName = sw.Name;
                logicalSwitchesExtAdded.Add(sw.Name);
            }

            HashSet<string> vmNetworks = new HashSet<string>();

            foreach (SCVMMVmNetworkConfig vmNw in configUpdate.VmNetworksToAdd)
            {
                // Three naming schemes: the v2 form is the prefix, the v2 separator and the domain
                // name. The v1 forms add the anycast-IP marker and the stamp id, and end with
                // either the domain name or the legacy suffix.
                if (bApicInfraVMNW_noDelim)
                {
                    vmNw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v2 +
                                                              Name;
                }
                else if (!LegacyWAPDomain)
                {
                    vmNw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 +
                                                              Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 +
                                                              VmmStampId + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 + Name;
                }
                else
                {
                    vmNw.Name = Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 +
                                                              Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 +
                                                              VmmStampId + Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 + LegacyWAPSwitchSuffix;
                }
                vmNw.Cloud = CloudName;
                vmNw.vmmDomName = LegacyWAPDomain ? LegacyWAPSwitchSuffix : Name;
                if (!LegacyWAPDomain)
                {
                    vmNw.ParentLogicalNetwork = (Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalNetwork + 
                                                 Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalNetwork_Separator + Name);
                }
                else
                {
                    vmNw.ParentLogicalNetwork = (Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalNetwork +
                                                 Calranex.ACI.SCVMM.Contracts.Abbreviation.PREFIX_LogicalNetwork_Separator + LegacyWAPSwitchSuffix);
                }
                // Later read by AddLogicalNetworkToCloud below and by the periodic host group
                // update in ProcessPendingState.
                LogicalNetworkName = vmNw.ParentLogicalNetwork; // Update it so that the same value is used for cloud config
                string nwName = vmNw.Name;
                InfraVmNetworkName = nwName;
                vmNetworks.Add(nwName);
                // The infra VM network is tagged with the APIC infra VLAN, and that value is kept
                // in InfraVmNetworkVlanId for use elsewhere in the class.
                uint infraVlan = apicInfraVlan;
                InfraVmNetworkVlanId = infraVlan;
                vmNw.EncapId = infraVlan.ToString();
                Logger.Writeline("Using infra vlan {0}", vmNw.EncapId);
            }
            // Each object that already exists in SCVMM is removed from the pending sets below, so
            // whatever is left in them is missing and needs UpdateConfig.
            currentInventory = Proxy.GetCurrentInventory(this, false);
            foreach (SCVMMConfigStatus existing in currentInventory.CurrentConfigItems)
            {
                Logger.Writeline(string.Format("{0} : {1}", existing.Type, existing.Name));

                if (((SCVMMConfigType)existing.Type) == SCVMMConfigType.LOGICAL_SWITCH)
                {
                    if (logicalSwitchesAdded.Contains(existing.Name))
                        logicalSwitchesAdded.Remove(existing.Name);
                }
                if (((SCVMMConfigType)existing.Type) == SCVMMConfigType.LOGICAL_SWITCH_EXTENSION)
                {
                    if (logicalSwitchesExtAdded.Contains(existing.Name))
                    {
                        // On the first extension match after start-up the name is left in the set
                        // and only the flag is set, so this cycle pushes the config once. From
                        // then on, any existing extension is removed from the set like the other
                        // object types.
                        if (!bServiceStartUpdate)
                        {
                            // This is to cause the call to Proxy.UpdateConfig() to force reconciliation of the extension in the first cycle after service start.
                            bServiceStartUpdate = true;
                        }
                        else
                        {
                            logicalSwitchesExtAdded.Remove(existing.Name);
                        }
                    }
                }
                if (((SCVMMConfigType)existing.Type) == SCVMMConfigType.VM_NETWORK)
                {
                    if (vmNetworks.Contains(existing.Name))
                        vmNetworks.Remove(existing.Name);
                }
            }

            // Any item still left in a pending set means SCVMM differs from APIC, and the whole
            // template is pushed.
            if (logicalSwitchesAdded.Any() ||
                logicalSwitchesExtAdded.Any() ||
                vmNetworks.Any())
            {
                Logger.Writeline("VMM Infrastructure needs update in vmm {0} and domain {1}", VmmStampId, Name);
                string exceptionMsg = string.Empty;
                // Errors come back through exceptionMsg rather than as an exception, so they are
                // matched against the PsHelper texts here to raise the same fault bits
                // ProcessPendingState raises.
                Proxy.UpdateConfig(configUpdate, this, out exceptionMsg, false);
                if (!string.IsNullOrEmpty(exceptionMsg))
                {
                    Logger.Writeline("UpdateConfig for vmmDomain {0} failed with ExceptionMsg {1} Previous configIssue: {2} ", Name, exceptionMsg, vmmCtrlr_msftConfigIssues.ToString());
                    if (exceptionMsg.IndexOf(PsHelper.cloudNotFound, StringComparison.OrdinalIgnoreCase) >= 0 || exceptionMsg.IndexOf(PsHelper.cloudNotFound2, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.InvalidRootContainerDN) == 0)
                        {
                            Logger.Writeline("Raising Fault invalid-rootContName for vmmDomain Name {0} due " +
                                             "to exception message: {1} ", Name, exceptionMsg);
                            vmmCtrlr_msftConfigIssues |= ((int)SCVMMConfigErrors.InvalidRootContainerDN);
                        }
                    } else if (exceptionMsg.IndexOf(PsHelper.hostGroupNoFound, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if ((vmmCtrlr_msftConfigIssues & (int)SCVMMConfigErrors.MissIngHostGroupInCloud) == 0)
                        {
                            Logger.Writeline("Raising Fault missing-hostGroup-in-cloud for vmmDomain Name {0} due " +
                                             "to exception message: {1} ", Name, exceptionMsg);
                            vmmCtrlr_msftConfigIssues |= ((int)SCVMMConfigErrors.MissIngHostGroupInCloud);
                        }
                    }
                }
            }
            else
            {
                // All the infra config from the APIC is already there
                Proxy.AddLogicalNetworkToCloud(LogicalNetworkName, CloudName);
                Logger.Writeline("VMM Infrastructure has been updated in vmmdomainName {0} ID {1} " +
                                 ":LogicalNetworkName {2} and cloud {3}",
                                 Name, VmmStampId, LogicalNetworkName, CloudName);
                IsVMMInfraConfigApplied = true;
                // Marks when LACP reconciliation may start. ApicVmmInfraConfig keeps the template
                // that was found to be fully applied.
                ReconcileLacpModeStartTime = DateTime.Now;
                ApicVmmInfraConfig = configUpdate;
            }
            if (!PoliciesController.StandaloneVMMOnly)
            {
                // The tenant service configs are loaded only in Azure Pack mode, and on every call
                // that reaches this point, whether or not the infra was just applied.
                Utils.LoadCitrixTenantConfig();
                Utils.LoadCitrixAsaTenantConfig();
                Utils.LoadF5TenantConfig();
            }
            return IsVMMInfraConfigApplied;
        }

   
        /// <summary>
        /// Builds a map from subnet DN to its IP pool policy, ignoring policies under bridge
        /// domains. If several policies resolve to the same subnet DN, only the first one seen is
        /// kept.
        /// </summary>
        public Dictionary<string, imdataFvCepNetCfgPol> GetApicSubnetIpPool()
        {
            imdata ipPool = ApicClient.GetApicSubnetsfvCepNetCfgPol();
            Dictionary<string, imdataFvCepNetCfgPol> currentSubnets_cepNetPol = new Dictionary<string, imdataFvCepNetCfgPol>();
            // A null Items means APIC returned no policies, and the result is then an empty map.
            if (ipPool.Items != null)
            {
                foreach (imdataFvCepNetCfgPol item in ipPool.Items)
                {
                    // Filter only cepNetcfg under Bridge Domains as we need only subnet level ippool for display for now
                    if (item.dn.Contains("/BD-"))
                        continue;

                    string subnetDn = Utils.GetSubnetDnFromCepNetCfgPol(item.dn);
                    if (string.IsNullOrEmpty(subnetDn) == false)
                    {
                        if (!currentSubnets_cepNetPol.ContainsKey(subnetDn))
                        {
                            currentSubnets_cepNetPol.Add(subnetDn, item);
                        }
                    }
                }
            }
            return currentSubnets_cepNetPol;
        }

        /// <summary>
        /// Gathers APIC's EPG-level subnets, this domain's EPGs, all tenants and the subnet IP
        /// pools, then hands them to ReconcileTenantTable. That method's result, keyed by name,
        /// carries the failed items that ProcessPendingStateUnsafe passes on to VM network
        /// processing.
        /// </summary>
        public Dictionary<string, SCVMMConfigStatus> ReconcileWithApic()
        {
            imdata subnets = Calranex.ACI.Apic.RestClient.ApicClient.GetApicSubnets();
            Dictionary<string, imdataFvSubnet> currentSubnets = new Dictionary<string, imdataFvSubnet>();
            if (subnets.Items != null)
            {
                foreach (imdataFvSubnet subnet in subnets.Items)
                {
                    // Filter only subnets under BEPGs as we need only EPG facing IP Addresses for now.
                    if (subnet.dn.Contains("/BD-"))
                    {
                        continue;
                    }
                    string epgDn = Utils.GetEpgDnFromSubnet(subnet.dn);
                    if (!string.IsNullOrEmpty(epgDn))
                    {
                        // Ignore subnets with unusable masks
                        if (!usableSubnetMask (subnet.ip))
                        {
                            continue;
                        }
                        // The first usable subnet seen per EPG wins, so the map's value depends on
                        // the order APIC returns them in.
                        if (!currentSubnets.ContainsKey(epgDn))
                        {
                            currentSubnets.Add(epgDn, subnet);
                        }
                    }
                }
            }
            imdata currentEpgs = Calranex.ACI.Apic.RestClient.ApicClient.GetApicEpgs(GetVmmDomName());

            Dictionary<string, imdataFvTenant> tenantList = new Dictionary<string, imdataFvTenant>();
            {
                bool bVmmOrchs;
                imdata tenants = Calranex.ACI.Apic.RestClient.ApicClient.GetApicTenants();
                if (tenants.Items != null)
                {
                    foreach (imdataFvTenant tenant in tenants.Items)
                    {
                        // Used only to shape the debug log lines; the tenant is added to the list
                        // either way.
                        bVmmOrchs = ((tenant.vmmOrchsExtTenant != null) && (tenant.vmmOrchsExtTenant.Length >0)?true:false);
                        if (DEBUG_TENANT_MAPPING)
                        {
                            Logger.Writeline(String.Format("Adding Tenant {0} to the list of Tenants. Has vmmOrchsExtTenant: {1}", 
                                                            tenant.name, (bVmmOrchs?"yes":"no")));
                        }
                        if (bVmmOrchs && DEBUG_TENANT_MAPPING)
                        {
                                Logger.Writeline(String.Format("Tenant {0} linked to account {1}, subId {2}",
                                                               tenant.name, tenant.vmmOrchsExtTenant[0].accountName, tenant.vmmOrchsExtTenant[0].guid));
                        }
                        // Dictionary.Add throws on a repeated tenant name, which ends the
                        // reconcile, and ProcessPendingStateUnsafe catches and logs the exception.
                        tenantList.Add(tenant.name, tenant);
                    }
                }
                Dictionary<string, imdataFvCepNetCfgPol> currentEpgsCepNetCfgPol = GetApicSubnetIpPool();
                return ReconcileTenantTable(currentEpgs, currentSubnets, currentEpgsCepNetCfgPol, tenantList);
            }
        }
        /// <summary>
        /// Makes APIC's vmmPlInf objects for this controller match the VM networks this domain
        /// tracks, in two passes. The first pass checks each vmmPlInf in APIC and marks it deleted,
        /// or corrects its encap. The second pass adds entries for succeeded VM networks that have
        /// none and renames entries whose names differ. All changes are keyed by EPG DN and sent in
        /// one UpdateStatusInApic call.
        /// </summary>
        void ReconcilevmmPlInfWithApic()
        {
            imdata vmmPlInfs = ApicClient.GetVmmPlInfForvmmdom(GetVmmDomName(), this.CtlrlrName);
            // A failed or empty query skips this cycle; the caller runs this again after
            // MAX_RESCAN_COUNT more cycles.
            if (vmmPlInfs == null || vmmPlInfs.Items == null)
            {
                // Do nothing.. best effort..
                return;
            }
            Dictionary<string, polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf> updateList = new Dictionary<string, polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf>();
            try
            {
                Dictionary<string, imdataVmmPlInf> epgDnInApic = new Dictionary<string, imdataVmmPlInf>();
                foreach (imdataVmmPlInf plInf in vmmPlInfs.Items)
                {
                    // Per-item try, so one bad vmmPlInf is logged and skipped without stopping the
                    // others.
                    try
                    {
                        // 1. Check for Extra vmmPlinf that needs to be deleted.
                        string tnName = string.Empty;
                        string apName = string.Empty;
                        string epgName = string.Empty;
                        // An unparseable EPG key is skipped rather than deleted, and it is also
                        // left out of epgDnInApic.
                        if (!Utils.ParseEpgDn(plInf.epgPKey, out tnName, out apName, out epgName))
                        {
                            Logger.Writeline(string.Format("Failed to parse vmmPlInf epgPkey {0}", plInf.epgPKey));
                            continue;
                        }
                        ApicTenant tenant = null;
                        polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf entry = new polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf();
                        entry.name = plInf.name;
                        entry.epgPKey = plInf.epgPKey;
                        entry.remoteOperIssues = "";
                        entry.remoteErrMsg = "";
                        entry.status = "";
                        if (CurrentTenants.TryGetValue(tnName, out tenant))
                        {
                            SCVMMVmNetworkConfig vmNetwork = null;
                            // The GUID written when the VM network was created is the preferred
                            // link, so a network found that way still matches if its name has
                            // changed. Registry.GetValue yields null when the key or value is
                            // absent, and the lookup then falls back to the vmmPlInf name.
                            string registrySubKey = getEpgRegistryFullPath(GetVmmDomName(), tnName, apName, epgName);
                            // Check if GUID exists for Tenant' EPG. This should be set when VM Network is created for it.
                            string guidValue = (string)
                              Microsoft.Win32.Registry.GetValue(registrySubKey, VMNetworkRegistryKeyName, null);
                            if (!string.IsNullOrEmpty(guidValue))
                            {
                                VMNetworksByGuid.TryGetValue(guidValue, out vmNetwork);
                            }
                            else
                            {
                                tenant.VmNetworks.TryGetValue(plInf.name, out vmNetwork); // Search with name
                            }

                            if (vmNetwork == null)
                            {
                                Logger.Writeline(string.Format("Extra vmmPLInf {0} found Adding it in deleteList.", plInf.name));
                                // This means No VmNetwork with this name exist..
                                // This is extra vmmPlInf. Add to the list of entries to be cleared.
                                entry.status = "deleted";
                                // Writes into updateList are keyed by EPG key, so a later write
                                // for the same key replaces an earlier one.
                                updateList[entry.epgPKey] = entry;
                            }
                            else // Check the names and encaps are correct..
                            {
                                string expectedEpgKey = Utils.GetEpgDn(vmNetwork.Tenant, vmNetwork.ApName, vmNetwork.EpgName);
                                // Case-sensitive comparison of DNs, so keys that differ only in
                                // case count as a mismatch.
                                if (string.Compare(expectedEpgKey, entry.epgPKey) != 0)
                                {
                                    Logger.Writeline(string.Format("Mismatch in vmmPlInf EPG Keys. Extra vmmPLInf {0} found Adding it in deleteList.", plInf.name));
                                    // This is extra vmmPlInf. Add to the list of entries to be cleared.
                                    entry.status = "deleted";
                                    updateList[entry.epgPKey] = entry;
                                }
                                // This check is fine as long as vmPlInf dn is == expectedEpgKey.
                                string expectedEncap = "vlan-" + vmNetwork.EncapId;
                                if (string.Compare(expectedEncap, plInf.encap, true) != 0)
                                {
                                    // If the key also mismatched above, this same entry already
                                    // has status "deleted" and now also carries the corrected
                                    // encap.
                                    entry.encap = expectedEncap;
                                    Logger.Writeline(string.Format("Mismatch APIC vmmPLInf encap {0} expected {1}. Adding to APIC update list. vmmPlinf Name {2}", plInf.encap, expectedEncap, plInf.name));
                                    updateList[entry.epgPKey] = entry;
                                }
                            }
                        }
                        else
                        {
                            Logger.Writeline(string.Format("Extra vmmPLIntf {0} No tenant exist, Adding it in deleteList.", plInf.name));
                            entry.status = "deleted";
                            updateList[entry.epgPKey] = entry;
                        }
                        // Entries that were kept, including those only needing an encap fix, are
                        // recorded so the second pass does not add them again.
                        if (entry.status != "deleted")
                        {
                            epgDnInApic[plInf.epgPKey] = plInf; // This will be used to find extra vmmPlInfs in APIC
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline(string.Format("Failed to Check APICs vmmPlInf {0} with exception Message {1}\n Details: {2}", plInf.epgPKey, e.Message, e.ToString()));
                    }
                }
                {
                    // 2. Find Missing vmmPlinfs..
                    foreach (ApicTenant tenant in CurrentTenants.Values)
                    {
                        // Second pass, from the domain's side: compares every tenant VM network
                        // with the vmmPlInfs kept in the first pass.
                        foreach (KeyValuePair<string, SCVMMVmNetworkConfig> networkPair in tenant.VmNetworks)
                        {
                            imdataVmmPlInf plInfInApic = null;
                            SCVMMVmNetworkConfig vmNetwork = networkPair.Value;
                            polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf entry = null;
                            string epgDn = ApicTenant.GetEpgDnFromVmNetwork(vmNetwork);

                            if (!epgDnInApic.TryGetValue(epgDn, out plInfInApic))
                            {
                                // Only succeeded VM networks get a vmmPlInf. Pending or failed
                                // ones are left for a later cycle.
                                if (vmNetwork.Status == SCVMMConfigState.SUCCEEDED)
                                {
                                    Logger.Writeline(string.Format("Existing VM Network {0} not found for vmmPlInf name: {1}, Adding it.", networkPair.Key, epgDn));
                                    // Without an EPG DN there is no key to post under, so the
                                    // network is only logged.
                                    if (!string.IsNullOrEmpty(epgDn))
                                    {
                                        entry = new polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf();
                                        entry.name = vmNetwork.Name;
                                        entry.epgPKey = epgDn;
                                        entry.encap = "vlan-" + networkPair.Value.EncapId;
                                        entry.remoteOperIssues = "";
                                        entry.remoteErrMsg = "";
                                        updateList[entry.epgPKey] = entry;
                                    }
                                    else
                                    {
                                        Logger.Writeline(string.Format("No dn retrieved from VM Network {0} for non-existing vmmPlInf, can not Add it.", networkPair.Key));
                                    }
                                }
                            }
                            // Check if NO name mismatch to be handled
                            else if (vmNetwork.Status == SCVMMConfigState.SUCCEEDED &&
                                     !String.Equals(plInfInApic.name, vmNetwork.Name))
                            {
                                entry = new polUniVmmProvPVmmDomPVmmCtrlrPVmmPlInf();
                                entry.name = vmNetwork.Name;
                                entry.epgPKey = epgDn;
                                updateList[entry.epgPKey] = entry;
                            }
                        }
                    }
                }
            }
            catch (System.ApplicationException e)
            {
                Logger.Writeline(string.Format("Failed to Reconcile vmmPlInf with Message: {0}", e));
            }
            // APIC is called only when at least one create, delete, encap or rename change was
            // found.
            if (updateList.Count > 0)
            {
                UpdateStatusInApic(updateList.Values);
            }
        }
    }
}
