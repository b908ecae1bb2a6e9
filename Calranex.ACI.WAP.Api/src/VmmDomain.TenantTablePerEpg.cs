/*
 * Reconciles one APIC EPG port descriptor (vmmEpPD) into this VMM domain's in-memory tenant table
 * (CurrentTenants) and the VM network configs it holds. It reads the tenant's account and
 * subscription from the APIC tenant data and derives the VM network name and VLAN. It then
 * creates, updates or marks pending the matching SCVMMVmNetworkConfig, moving any change into
 * Status, ModifiedVlan or ModifiedIpPool for later processing. For Services EPGs it can also query
 * APIC for the service VMs and their vNICs and merge them into the cached ServiceEpg list, marking
 * attach and detach work. The EPG key is recorded in currentNetsInApic at the end; the early
 * returns skip that.
 */
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Api.Controllers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.Win32;
using System.Collections.Concurrent;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// Called once per vmmEpPD. It works on shared state: CurrentTenants, VMNetworksByGuid, the
        /// per-tenant VmNetworks and DuplicateVmNetworks, and the caller's currentNetsInApic set.
        /// bServiceApicQuery only matters for Services EPGs. Inside the method it is forced to true
        /// when the VM network or tenant is newly created, or when a regular EPG turns into a
        /// Services EPG. Otherwise the caller's value decides whether APIC is queried for service
        /// VMs.
        /// </summary>
        private void ReconcileTenantTablePerEpg(imdataVmmEpPD vmmEpPD,
            HashSet<String> currentNetsInApic,
            String subnet,
            String gw,
            imdataFvCepNetCfgPol cepNetCfg,
            Dictionary<String, imdataFvTenant> apicTenants,
            bool bServiceApicQuery = false)
        {
            String TenantName = String.Empty, ApName = String.Empty, EpgName = String.Empty;
            String CustomEpgName = vmmEpPD.customEpgName;
            String epgDelimiter = vmmEpPD.operDelimiter;
            imdataFvTenant apicTenant = null;
            // All four start empty and stay empty unless the APIC tenant supplies data. The rest
            // of the method treats empty userRole and subscription as "no orchestrator mapping".
            String fetchedAccountName, fetchedSubscribtionId, userRole, VmNetworkName;

            if (DEBUG_TENANT_MAPPING)
                Logger.Writeline(String.Format("Processing Vmmdomain {0} epgPKEy {1} Encap {2} epgDelim {3} type {4}",
                    GetVmmDomName(), vmmEpPD.epgPKey, vmmEpPD.encap, epgDelimiter, vmmEpPD.type));

            // epgPKey is split into tenant, application profile and EPG names. On failure nothing
            // is cached and the key is not added to currentNetsInApic.
            if (!Utils.ParseEpgDn(vmmEpPD.epgPKey, out TenantName, out ApName, out EpgName))
            {
                Logger.Writeline(String.Format("Failed to parse epgPkey {0}", vmmEpPD.epgPKey));
                return;
            }

            fetchedAccountName = String.Empty;
            fetchedSubscribtionId = String.Empty;
            userRole = String.Empty;
            VmNetworkName = String.Empty;

            // A tenant missing from apicTenants leaves the account name and subscription empty.
            // The VM network is still built, just without a user role.
            if (apicTenants.TryGetValue(TenantName, out apicTenant))
            {
                // Account data comes from the vmmOrchsExtTenant child only when there is exactly
                // one such child. With zero or several children, the GUID fallback below is tried
                // instead.
                if (apicTenant.vmmOrchsExtTenant != null && apicTenant.vmmOrchsExtTenant.Length == 1)
                {
                    imdataFvTenantVmmOrchsExtTenant fvTenantVmmOrchsExtTenant = apicTenant.vmmOrchsExtTenant[0];
                    fetchedAccountName = fvTenantVmmOrchsExtTenant.accountName;
                    fetchedSubscribtionId = fvTenantVmmOrchsExtTenant.guid;

                    if (DEBUG_TENANT_MAPPING)
                    {
                        Logger.Writeline(String.Format("AccountName: {0}, Subscribtion id: {1} - Fetched from vmmOrchsExtTenant MO", fetchedAccountName, fetchedSubscribtionId));
                    }
                }
                else if (Guid.TryParse(apicTenant.name, out Guid guid))
                {
                    // Fallback for tenants named by a GUID. The description is taken as the
                    // account name and the tenant name itself as the subscription ID.
                    fetchedAccountName = apicTenant.descr;
                    fetchedSubscribtionId = apicTenant.name;

                    if (DEBUG_TENANT_MAPPING)
                    {
                        Logger.Writeline(String.Format("AccountName: {0}, Subscribtion id: {1} - Fetched from Tenant name / Description", fetchedAccountName, fetchedSubscribtionId));
                    }
                }
            }

            // A user role is built only when both parts are non-blank. For example, account
            // "acct1" and subscription "1b4e...": the role becomes "acct1_1b4e...".
            if (!string.IsNullOrWhiteSpace(fetchedAccountName) && !string.IsNullOrWhiteSpace(fetchedSubscribtionId))
            {
                userRole = fetchedAccountName + "_" + fetchedSubscribtionId;

                if (DEBUG_TENANT_MAPPING)
                {
                    Logger.Writeline(String.Format("Matched User role: {0}", userRole));
                }
            }

            String VmmDomainName = this.Name;

            // The naming scheme has three cases. A GUID-named tenant with a user role gets the
            // plain name. A legacy WAP domain appends LegacyWAPSwitchSuffix. Every other tenant
            // gets a name scoped by this domain's name and the custom EPG name.
            if (Guid.TryParse(TenantName, out Guid guid2) && !String.IsNullOrWhiteSpace(userRole))
                VmNetworkName = ApicTenant.GetVmNetworkName(TenantName, ApName, EpgName, epgDelimiter);
            else if (LegacyWAPDomain)
                VmNetworkName = ApicTenant.GetVmNetworkName(TenantName, ApName, EpgName, epgDelimiter, LegacyWAPSwitchSuffix);
            else
                VmNetworkName = ApicTenant.GetVmNetworkName(TenantName, ApName, EpgName, epgDelimiter, VmmDomainName, CustomEpgName);

            // For Services EPGs the table lookup and creation below use the service name.
            // origVmNetworkName is later copied into ServiceEpg.VMNetworkName.
            String origVmNetworkName = VmNetworkName; // service EPG override the VmNetworkName so save the derived name for later 
            bool bServiceEpg = false;
            // The type match is exact and case-sensitive, so only "Services" sets bServiceEpg.
            if (String.Compare(vmmEpPD.type, "Services") == 0)
            {
                bServiceEpg = true;
                if (String.IsNullOrEmpty(vmmEpPD.name))
                {
                    Logger.Writeline(String.Format("Failed to use Service vmmEpPD, since its Name is empty, skipping vmmEpPd dn {0} epgPkey {1}",
                        vmmEpPD.dn, vmmEpPD.epgPKey));
                    return;
                }

                // A Services EPG's VM network is keyed by the service prefix plus vmmEpPD.name,
                // not by the tenant/AP/EPG derived name.
                VmNetworkName = Abbreviation.PREFIX_VMNetwork_Service + vmmEpPD.name;
            }
            // convert encap to vlan
            uint iNewVlan = ApicClient.GetVlanFromEncap(vmmEpPD.encap);
            // A VLAN of 0 means the encap gave no usable VLAN. The EPG is skipped and not recorded
            // in currentNetsInApic.
            if (iNewVlan == 0)
            {
                Logger.Writeline("EPG vlan is 0 ");
                return;
            }

            ApicTenant ApicTenantFromAcitTable = null;
            SCVMMVmNetworkConfig vmNetworkConfig = null;

            // This branch handles a tenant already in the table. The else branch at the bottom
            // creates the tenant and its first VM network.
            if (CurrentTenants.TryGetValue(TenantName, out ApicTenantFromAcitTable))
            {
                // The cached subscription follows APIC. A new non-empty value replaces it, and an
                // empty fetched value clears it.
                if (!string.IsNullOrEmpty(fetchedSubscribtionId) && !fetchedSubscribtionId.Equals(ApicTenantFromAcitTable.SubscriptionId))
                {
                    Logger.Writeline(String.Format("Updating subscription ID for cached Tenant {0} from {1} to {2}",
                    ApicTenantFromAcitTable.Name, ApicTenantFromAcitTable.SubscriptionId, fetchedSubscribtionId));

                    ApicTenantFromAcitTable.SubscriptionId = fetchedSubscribtionId;
                }
                else if (string.IsNullOrEmpty(fetchedSubscribtionId) && !string.IsNullOrEmpty(ApicTenantFromAcitTable.SubscriptionId))
                {
                    Logger.Writeline(String.Format("Clearing Subscription ID of cached Tenant {0}",
                        ApicTenantFromAcitTable.Name));
                    ApicTenantFromAcitTable.SubscriptionId = "";
                }

                // Unlike the subscription ID, the cached account name is only ever overwritten
                // with a non-empty value. It is never cleared here.
                if (!string.IsNullOrEmpty(fetchedAccountName) && !fetchedAccountName.Equals(ApicTenantFromAcitTable.AccountName))
                {
                    Logger.Writeline(String.Format("Updating AccountName for cached Tenant {0} from {1} to {2}",
                    ApicTenantFromAcitTable.Name, ApicTenantFromAcitTable.AccountName, fetchedAccountName));

                    ApicTenantFromAcitTable.AccountName = fetchedAccountName;
                }

                // check registry first
                String epgRegistryFullPath = getEpgRegistryFullPath(VmmDomainName, TenantName, ApName, EpgName);
                // A VM network GUID stored in the registry for this domain/tenant/AP/EPG path
                // takes priority. It is resolved through VMNetworksByGuid before any lookup by
                // name.
                String vmnetworkGuid = (String)Registry.GetValue(epgRegistryFullPath, VMNetworkRegistryKeyName, null);
                if (!String.IsNullOrEmpty(vmnetworkGuid))
                {
                    VMNetworksByGuid.TryGetValue(vmnetworkGuid, out vmNetworkConfig);
                }
                // Outside standalone VMM mode a name match is accepted as is. In standalone mode a
                // name match counts only if the cached network maps back to the same EPG DN,
                // because another EPG can produce the same name. A GUID match found above is kept
                // in both modes.
                if (!PoliciesController.StandaloneVMMOnly)
                {
                    if (vmNetworkConfig == null)
                        ApicTenantFromAcitTable.VmNetworks.TryGetValue(VmNetworkName, out vmNetworkConfig);
                }
                else
                {
                    SCVMMVmNetworkConfig netMO = null;
                    if (ApicTenantFromAcitTable.VmNetworks.TryGetValue(VmNetworkName, out netMO))
                    {
                        String cachedEpgDn = ApicTenant.GetEpgDnFromVmNetwork(netMO);
                        if (String.Compare(vmmEpPD.epgPKey, cachedEpgDn) == 0)
                        {
                            vmNetworkConfig = netMO;
                        }
                    }
                }

                // No cached network matched, so a new config is built from the EPG data. Where it
                // gets stored depends on the mode and on whether the name already exists.
                if (vmNetworkConfig == null)
                {
                    #region vmNet not found in table
                    bServiceApicQuery = true; // when changes in vmm are seen, query to apic service epg

                    Logger.Writeline(String.Format("VMNetwork {0} dosen't exist, creating it", VmNetworkName));
                    String deviceName = String.Empty;
                    if (LegacyWAPDomain)
                    {
                        deviceName = LegacyWAPSwitchSuffix;
                    }
                    else
                    {
                        deviceName = VmmDomainName;
                    }
                    bool modifyVm = false;

                    // A name that exists but was not matched means a name collision. Outside
                    // standalone mode a name hit would already have been taken above, so this is
                    // reached in standalone mode when the cached entry belongs to a different EPG
                    // DN.
                    if (ApicTenantFromAcitTable.VmNetworks.ContainsKey(VmNetworkName))
                    {
                        modifyVm = true;
                        if (DEBUG_TENANT_MAPPING)
                            Logger.Writeline("Added tmp VmNetwork: {0} to currentNetsInApic epgPKey:{1}", VmNetworkName, vmmEpPD.epgPKey);
                        currentNetsInApic.Add(vmmEpPD.epgPKey);

                    }
                    // The new config gets the VLAN as a string, the user role, the cloud, the
                    // device (the legacy suffix or this domain's name) and the subnet, plus the
                    // EPG's enforcement and encap settings.
                    vmNetworkConfig = ApicTenant.GetVmNetworkFromEpPD(VmNetworkName, iNewVlan.ToString(), userRole, CloudName, deviceName,
                        subnet, vmmEpPD.pcEnfPref, vmmEpPD.encapMode, vmmEpPD.primaryEncap);

                    // The first IP pool is assumed to exist. It takes the APIC gateway, and the
                    // cepNetCfg policy, which may be null, is then applied to it.
                    SCVMMIPPool ippool = vmNetworkConfig.IpPools.FirstOrDefault();
                    ippool.DefaultGateway = gw;
                    // A newly built network starts with ModifiedIpPool false. The found-network
                    // branch sets it to true when the subnet or pool policy changes.
                    vmNetworkConfig.ModifiedIpPool = false;
                    updateScvmmIPPoolFromCepNetCfgPol(ippool, cepNetCfg);

                    vmNetworkConfig.DisplayName = GetDisplayName(EpgName, ApName);

                    vmNetworkConfig.vmmDomName = deviceName;
                    vmNetworkConfig.UserId = fetchedAccountName;
                    vmNetworkConfig.Tenant = ApicTenantFromAcitTable.Name;
                    vmNetworkConfig.ApName = ApName;
                    vmNetworkConfig.EpgName = EpgName;
                    vmNetworkConfig.customEpgName = CustomEpgName;
                    vmNetworkConfig.epgDelimiter = epgDelimiter;
                    // On a name collision the duplicate is renamed to the EPG DN derived from its
                    // own config and flagged isDuplicateName. That keeps it apart from the entry
                    // already stored under VmNetworkName.
                    if (modifyVm)
                    {
                        String new_vmNetworkName = ApicTenant.GetEpgDnFromVmNetwork(vmNetworkConfig);
                        if (DEBUG_TENANT_MAPPING)
                            Logger.Writeline("Updated keyedVmNetwork: {0} to currentNetsInApic epgPKey:{1}", new_vmNetworkName, vmmEpPD.epgPKey);
                        // keep old fvCepNetCfgPol MO
                        vmNetworkConfig.Name = new_vmNetworkName;
                        vmNetworkConfig.isDuplicateName = true;
                    }

                    // When the registry already knew a GUID for this EPG, the new config takes it.
                    // TryAdd then indexes it by GUID, leaving any entry already under that GUID in
                    // place.
                    if (!String.IsNullOrEmpty(vmnetworkGuid))
                    {
                        vmNetworkConfig.GUID = vmnetworkGuid;
                        VMNetworksByGuid.TryAdd(vmNetworkConfig.GUID, vmNetworkConfig);
                    }

                    if (PoliciesController.StandaloneVMMOnly) // In standalong vmm mode always add a duplicate entry so we can overwrite later when consumer tries to update
                    {
                        if (modifyVm)
                        {
                            // Duplicates go into DuplicateVmNetworks keyed by their renamed DN,
                            // not into VmNetworks. The existing VmNetworks entry under the same
                            // name stays untouched.
                            ApicTenantFromAcitTable.DuplicateVmNetworks.Add(vmNetworkConfig.Name, vmNetworkConfig);
                            Logger.Writeline("Added DuplicateVmNetwork from Apic for Tenant:{0}, App:{1}, EPG:{2}, CustomEpgName:{3}, vmNetName:{4}",
                            vmNetworkConfig.Tenant, vmNetworkConfig.ApName, vmNetworkConfig.EpgName, vmNetworkConfig.customEpgName, vmNetworkConfig.Name);
                        }
                        else
                        {
                            ApicTenantFromAcitTable.AddVmNetwork(vmNetworkConfig);
                            Logger.Writeline("Added VmNetwork from Apic for Tenant:{0}, App:{1}, EPG:{2}, CustomEpgName:{3}, vmNetName:{4}",
                            vmNetworkConfig.Tenant, vmNetworkConfig.ApName, vmNetworkConfig.EpgName, vmNetworkConfig.customEpgName, vmNetworkConfig.Name);
                        }
                    }
                    else if (!string.IsNullOrEmpty(vmNetworkConfig.customEpgName)) // HCIM only case // APIC is master, update the default one
                    {
                        // In this branch the new config itself is not added. Only an existing
                        // entry under the new config's name is marked DELETED.
                        SCVMMVmNetworkConfig cachedNetwork = null; // get default epg config
                        ApicTenantFromAcitTable.VmNetworks.TryGetValue(vmNetworkConfig.Name, out cachedNetwork);
                        if (cachedNetwork != null)
                        {
                            cachedNetwork.Status = SCVMMConfigState.DELETED; // let A2H code delete default instance and add back new custom behavior 
                        }
                    }
                    else // APIC is master, override whatever WAP has here.
                    {
                        // The default case outside standalone mode with no custom EPG name stores
                        // the new config through AddVmNetwork.
                        ApicTenantFromAcitTable.AddVmNetwork(vmNetworkConfig);
                        Logger.Writeline("Added VmNetwork from Apic for Tenant:{0}, App:{1}, EPG:{2}, CustomEpgName:{3}, vmNetName:{4}",
                        vmNetworkConfig.Tenant, vmNetworkConfig.ApName, vmNetworkConfig.EpgName, vmNetworkConfig.customEpgName, VmNetworkName);
                    }
                    #endregion
                }
                else
                {
                    #region vmNet found in table

                    // The cached encap ID is parsed back to a number to compare with the APIC
                    // VLAN. Example: cached "100" and a new VLAN of 200 mark the network PENDING
                    // with ModifiedVlan and store "200".
                    UInt32 iOldVlan = Convert.ToUInt32(vmNetworkConfig.EncapId);
                    if (iOldVlan != iNewVlan)
                    {
                        Logger.Writeline(String.Format("VmNetwork {0} Vlan changed from {1} to {2}, marking pending cached VmNetwork with modifiedVlan true.",
                            VmNetworkName, iOldVlan, iNewVlan));
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                        vmNetworkConfig.ModifiedVlan = true;
                        vmNetworkConfig.EncapId = iNewVlan.ToString();
                    }
                    else if (vmNetworkConfig.Status == SCVMMConfigState.PENDING_DELETE)
                    {
                        // A network that APIC still reports is pulled back from PENDING_DELETE to
                        // PENDING. This only happens when the VLAN is unchanged, since a VLAN
                        // change already set PENDING.
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                        Logger.Writeline("VmNetwork {0} had pending delete status but moving to pending", VmNetworkName);
                    }

                    // A change in custom EPG name, including to or from null, is copied into the
                    // cache and marks the network PENDING.
                    if (!string.Equals(vmNetworkConfig.customEpgName, CustomEpgName))
                    {
                        Logger.Writeline(String.Format("VmNetwork {0} custom EPG name changed from {1} to {2}, marking pending cached VmNetwork",
                            VmNetworkName, vmNetworkConfig.customEpgName, CustomEpgName));

                        vmNetworkConfig.customEpgName = CustomEpgName;
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                    }

                    // A regular EPG that became a Services EPG forces the APIC service VM query
                    // below. The IsServiceEpg flag itself is set there.
                    if (!vmNetworkConfig.IsServiceEpg && bServiceEpg)
                    {
                        Logger.Writeline("Ops Detected : Regular epg modified to service EPG on APIC, EPG " +
                            "Type {0} dn {1} epgPKey {2} eppDn {3} encap {4}",
                            vmmEpPD.type, vmmEpPD.dn, vmmEpPD.epgPKey, vmmEpPD.eppDn, vmmEpPD.encap);

                        bServiceApicQuery = true; // when changes in vmm are seen, query to apic service epg
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                    }
                    // The infra user role is the target when APIC gives no user role. The cached
                    // network then moves to it, compared case-insensitively.
                    String infra_userRole = GetApicInfraUserRole();
                    // A non-empty user role that differs from the cached one, by case-sensitive
                    // comparison, replaces it and marks the network PENDING.
                    if (!String.IsNullOrEmpty(userRole) && String.Compare(vmNetworkConfig.UserRole, userRole) != 0)
                    {
                        Logger.Writeline(String.Format("VmNetwork {0} UserRole changed from {1} to {2}, marking pending cached VmNetwork.",
                            VmNetworkName, vmNetworkConfig.UserRole, userRole));
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                        vmNetworkConfig.UserRole = userRole;
                    }
                    else if (String.IsNullOrEmpty(userRole) && !String.Equals(infra_userRole, vmNetworkConfig.UserRole, StringComparison.OrdinalIgnoreCase))
                    { 
                        Logger.Writeline(String.Format("VmNetwork {0} UserRole changed from {1} to Empty, marking pending cached VmNetwork to move to {2} UserRole",
                           VmNetworkName, vmNetworkConfig.UserRole, infra_userRole));
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                        vmNetworkConfig.UserRole = infra_userRole;
                    }
                    // The first IP pool is assumed to exist. The subnet comparison ignores case.
                    SCVMMIPPool ippool = vmNetworkConfig.IpPools.FirstOrDefault();
                    String oldSubnet = ippool.IpSubnetAddr;
                    // A subnet change updates the subnet and gateway, sets ModifiedIpPool and
                    // reapplies the pool policy. The gateway alone is not refreshed when the
                    // subnet is unchanged.
                    if (String.Compare(oldSubnet, subnet, ignoreCase: true) != 0)
                    {
                        Logger.Writeline(String.Format("VmNetwork {0} subnet changed from {1} to {2}, marking pending cached VmNetwork.",
                            VmNetworkName, oldSubnet, subnet));
                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                        ippool.IpSubnetAddr = subnet;
                        ippool.DefaultGateway = gw;
                        vmNetworkConfig.ModifiedIpPool = true;
                        updateScvmmIPPoolFromCepNetCfgPol(ippool, cepNetCfg);
                    }
                    else
                    {
                        // With the same subnet, the pool policy is checked on its own. A null
                        // cepNetCfg means the policy is gone, which matters only when the pool had
                        // an ACIPoolName.
                        if (cepNetCfg == null) //cepnetcfg pol deleted
                        {
                            if (!String.IsNullOrEmpty(ippool.ACIPoolName))
                            {
                                Logger.Writeline("cepNetCfgPol {0} is deleted on APIC, marking VmNetwork {1} pending to do delete IpPool.",
                                    ippool.ACIPoolName, VmNetworkName);

                                vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                                vmNetworkConfig.ModifiedIpPool = true;
                            }
                        }  //cepnetcfg pol added
                        else if (String.IsNullOrEmpty(ippool.ACIPoolName))
                        {
                            // The cached pool has no ACIPoolName but APIC now has a policy, so the
                            // network is marked PENDING with ModifiedIpPool to add the pool.
                            Logger.Writeline("cepNetCfgPol {0} is added on APIC, marking VmNetwork {1} pending to do add ippool.",
                                ippool.ACIPoolName, VmNetworkName);
                            vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                            vmNetworkConfig.ModifiedIpPool = true;
                        } //cepnetcfg pol renamed                       
                        else if (string.Compare(cepNetCfg.name, ippool.ACIPoolName, true) != 0)
                        {
                            // The policy name differs case-insensitively from the cached pool
                            // name. The pool must be removed first, so cepNetCfg is nulled and the
                            // call below skips the policy update this round.
                            Logger.Writeline("cepNetCfgPol Name change detected from {0} to {1}. marking VmNetwork {2} pending to do remove ippool first.",
                                ippool.ACIPoolName, cepNetCfg.name, VmNetworkName);

                            vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                            vmNetworkConfig.ModifiedIpPool = true;
                            cepNetCfg = null; // do not go to the code that updates changed network policies
                        }
                        // This runs in all three unchanged-subnet cases and in the no-change case.
                        // It passes the owning config as well, with cepNetCfg possibly nulled just
                        // above.
                        updateScvmmIPPoolFromCepNetCfgPol(ippool, cepNetCfg, vmNetworkConfig);
                    }
                    #endregion
                }
            }
            else
            {
                // A new tenant always forces the service VM query, so a Services EPG seen for the
                // first time gets its VM list from APIC.
                bServiceApicQuery = true; // when changes in vmm are seen, query to apic service epg

                #region Add New tenant
                if (DEBUG_TENANT_MAPPING)
                    Logger.Writeline(String.Format("Adding cached Tenant for Apic Tenant {0}", TenantName));

                // add new tenant to WAP table
                ApicTenantFromAcitTable = new ApicTenant();
                // The new tenant takes the subscription and account exactly as fetched, including
                // empty values.
                ApicTenantFromAcitTable.Name = TenantName;
                ApicTenantFromAcitTable.SubscriptionId = fetchedSubscribtionId;
                ApicTenantFromAcitTable.AccountName = fetchedAccountName;

                String deviceName = String.Empty;
                if (LegacyWAPDomain)
                {
                    deviceName = LegacyWAPSwitchSuffix;
                }
                else
                {
                    deviceName = VmmDomainName;
                }
                vmNetworkConfig = ApicTenant.GetVmNetworkFromEpPD(VmNetworkName, iNewVlan.ToString(), userRole, CloudName, deviceName,
                         subnet, vmmEpPD.pcEnfPref, vmmEpPD.encapMode, vmmEpPD.primaryEncap);

                // Same build as the collision-free path above, except that ModifiedIpPool is not
                // set explicitly here.
                SCVMMIPPool ippool = vmNetworkConfig.IpPools.FirstOrDefault();
                ippool.DefaultGateway = gw;
                updateScvmmIPPoolFromCepNetCfgPol(ippool, cepNetCfg);

                vmNetworkConfig.UserId = fetchedAccountName;
                vmNetworkConfig.DisplayName = GetDisplayName(EpgName, ApName);

                vmNetworkConfig.Tenant = TenantName;
                vmNetworkConfig.ApName = ApName;
                vmNetworkConfig.EpgName = EpgName;
                vmNetworkConfig.customEpgName = CustomEpgName;
                vmNetworkConfig.epgDelimiter = epgDelimiter;

                // The registry path here uses GetVmmDomName(), while the existing-tenant branch
                // uses this.Name. A stored GUID is attached and indexed the same way as above.
                String epgRegistryFullPath = getEpgRegistryFullPath(GetVmmDomName(), TenantName, ApName, EpgName);
                String vmnetworkGuid = (String)Registry.GetValue(epgRegistryFullPath, VMNetworkRegistryKeyName, null);
                if (!String.IsNullOrEmpty(vmnetworkGuid))
                {
                    vmNetworkConfig.GUID = vmnetworkGuid;
                    VMNetworksByGuid.TryAdd(vmNetworkConfig.GUID, vmNetworkConfig);
                }

                // The VM network is added to the new tenant before the tenant is published. TryAdd
                // leaves the table unchanged if another entry for TenantName is already present.
                ApicTenantFromAcitTable.AddVmNetwork(vmNetworkConfig);
                Logger.Writeline("Added VmNetwork from Apic for Tenant:{0}, App:{1}, EPG:{2}, CustomEpgName:{3}, vmNetName:{4}",
                    vmNetworkConfig.Tenant, vmNetworkConfig.ApName, vmNetworkConfig.EpgName, vmNetworkConfig.customEpgName, VmNetworkName);

                CurrentTenants.TryAdd(TenantName, ApicTenantFromAcitTable);
                #endregion
            }

            // A cached Services network whose EPG is no longer of type Services is turned back
            // into a regular network and marked PENDING.
            if ((vmNetworkConfig != null) && !bServiceEpg && vmNetworkConfig.IsServiceEpg) // service epg turndown
            {
                vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                vmNetworkConfig.IsServiceEpg = false;
            }
            else if (vmNetworkConfig != null)
            {
                // The service VM merge runs only for Services EPGs and only when bServiceApicQuery
                // is true. Otherwise the cached VM list is left as it was.
                if (bServiceEpg)
                {
                    if (bServiceApicQuery)
                    {
                        #region service epg query APIC
                        bool fVerboseLog = false;
                        // On the first pass as a service network, the config records where the
                        // service EPG came from. It also gets a fresh, empty VM list, so every
                        // APIC vNIC below is treated as new.
                        if (!vmNetworkConfig.IsServiceEpg)
                        {
                            // create wrapper
                            vmNetworkConfig.IsServiceEpg = true;
                            vmNetworkConfig.Status = SCVMMConfigState.PENDING;

                            fVerboseLog = true;
                            Logger.Writeline("Marking Pending, Services EPG : name {0} encap {1} originalVmNetName {2} " +
                            "dn {3} epgPKey {4} eppDn {5} ",
                            vmmEpPD.name, vmmEpPD.encap, origVmNetworkName,
                            vmmEpPD.dn, vmmEpPD.epgPKey, vmmEpPD.eppDn);

                            // The derived tenant/AP/EPG name is kept here, while the config itself
                            // is keyed by the service name.
                            vmNetworkConfig.ServiceEpg.VMNetworkName = origVmNetworkName;

                            vmNetworkConfig.ServiceEpg.vmmEpPD_dn = vmmEpPD.dn;
                            vmNetworkConfig.ServiceEpg.vmmEpPD_epgPKey = vmmEpPD.epgPKey;
                            vmNetworkConfig.ServiceEpg.vmmEpPD_eppDn = vmmEpPD.eppDn;

                            vmNetworkConfig.ServiceEpg.VMList = new List<SCVMM_SERVICE_VM>();
                        }

                        // query apic for the latest list of svc vm
                        imdata vmmSvcVMImdata = ApicClient.GetApicServiceEpgChildren(vmmEpPD.dn);
                        // The map goes from each service VM DN reported by APIC for this
                        // controller to the set of its vNIC names. The cleanup pass below uses it
                        // to find VMs and vNICs that disappeared.
                        Dictionary<String, HashSet<String>> svcEpgSet = new Dictionary<string, HashSet<string>>();
                        if (vmmSvcVMImdata.Items != null)
                        {
                            foreach (imdataVmmSvcVM vmmSvcVM in vmmSvcVMImdata.Items)
                            {
                                try
                                {
                                    HashSet<String> currentVNicSet = new HashSet<string>();
                                    // VMs from another controller are skipped before being added
                                    // to svcEpgSet. In the cleanup pass they count as absent.
                                    if (String.Compare(vmmSvcVM.ctrlrName, CtlrlrName, ignoreCase: true) != 0)
                                    {
                                        if (fVerboseLog)
                                            Logger.Writeline("Ignoring vmmSvcVM due to mismatch ctrlrName {0} against expected {1} for Services EPG : name {2} encap {3} epgPKey {4} ",
                                vmmSvcVM.ctrlrName, CtlrlrName,
                                vmmEpPD.name, vmmEpPD.encap,  // its important to find epg mapping
                                origVmNetworkName, // its important to query card pools
                                vmmEpPD.dn, vmmEpPD.epgPKey, vmmEpPD.eppDn // just for logging
                                );
                                        continue;
                                    }

                                    // Dictionary.Add throws on a repeated DN. The catch below logs
                                    // it and skips that entry.
                                    svcEpgSet.Add(vmmSvcVM.dn, currentVNicSet);

                                    SCVMM_SERVICE_VM internalVm = null;
                                    // The cached VM is matched by DN with a case-sensitive
                                    // comparison. A VM not found is created with an empty vNIC
                                    // list and appended.
                                    foreach (SCVMM_SERVICE_VM vmTmp in vmNetworkConfig.ServiceEpg.VMList)
                                    {
                                        if (String.Compare(vmTmp.Dn, vmmSvcVM.dn) == 0)
                                        {
                                            internalVm = vmTmp;
                                            break;
                                        }
                                    }

                                    if (internalVm == null)
                                    {
                                        // not found
                                        internalVm = new SCVMM_SERVICE_VM();
                                        internalVm.VMName = vmmSvcVM.vmName;
                                        internalVm.Dn = vmmSvcVM.dn;
                                        internalVm.CtrlrName = vmmSvcVM.ctrlrName;
                                        internalVm.VMVnicList = new List<SCVMM_SERVICE_VM_VNIC_PD>();
                                        vmNetworkConfig.ServiceEpg.VMList.Add(internalVm);
                                    }

                                    // iterate vnics
                                    foreach (imdataVmmSvcVMVmmVNicPD vmVnic in vmmSvcVM.vmmVNicPD)
                                    {
                                        if (fVerboseLog)
                                            Logger.Writeline("APIC Side Service vnic {0} vm {1} vmnetwork {2}",
                                                vmVnic.vnicName, vmmSvcVM.vmName, vmNetworkConfig.Name);

                                        // Each APIC vNIC name is recorded for this VM, so the
                                        // cleanup pass can tell which cached vNICs are still
                                        // attached.
                                        currentVNicSet.Add(vmVnic.vnicName);

                                        SCVMM_SERVICE_VM_VNIC_PD internalVnic = null;
                                        foreach (SCVMM_SERVICE_VM_VNIC_PD vnicTmp in internalVm.VMVnicList)
                                        {
                                            if (String.Compare(vnicTmp.VMNicName, vmVnic.vnicName) == 0)
                                            {
                                                internalVnic = vnicTmp;
                                                break;
                                            }
                                        }

                                        // A vNIC not yet cached becomes ATTACH_PENDING and marks
                                        // the network PENDING, so the attach gets carried out.
                                        if (internalVnic == null)
                                        {
                                            // new vnic attach
                                            internalVnic = new SCVMM_SERVICE_VM_VNIC_PD();
                                            internalVnic.Rn = vmVnic.rn;
                                            internalVnic.VMNicName = vmVnic.vnicName;
                                            internalVnic.Status = ServiceEPGStatus.ATTACH_PENDING;
                                            internalVm.VMVnicList.Add(internalVnic);

                                            vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                                            Logger.Writeline("Adding new vnic. Marking VM Attach Pending, Services EPG : name {0} encap {1} " +
                                            "vmName {2} VnicName {3}",
                                            vmmEpPD.name, vmmEpPD.encap,
                                            internalVm.VMName, internalVnic.VMNicName);
                                        }
                                        else
                                        {
                                            // A known vNIC still stuck in attach or detach pending
                                            // puts a DELETED or UNCHANGED network back to PENDING.
                                            // That retries the unfinished vNIC operation.
                                            if ((vmNetworkConfig.Status == SCVMMConfigState.DELETED) || (vmNetworkConfig.Status == SCVMMConfigState.UNCHANGED))
                                            {
                                                if ((internalVnic.Status == ServiceEPGStatus.ATTACH_PENDING) || (internalVnic.Status == ServiceEPGStatus.DETACH_PENDING))
                                                {
                                                    vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                                                    Logger.Writeline("Existing vnic Ops, Marking proper VM {0} Pending, Services EPG : name {1} encap {2} " +
                                                    "vmName {3} VnicName {4}", (internalVnic.Status == ServiceEPGStatus.ATTACH_PENDING) ? "Attach" : "Detach",
                                                    vmmEpPD.name, vmmEpPD.encap,
                                                    internalVm.VMName, internalVnic.VMNicName);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure while processing one service VM is logged. The
                                    // loop then goes on with the next VM.
                                    Logger.Writeline(String.Format("Failed to process vmmSvcVM Mo for vmmEpPD dn {0} with exception {1}",
                                        vmmEpPD.dn, e));
                                }
                            }
                        }

                        // examine existing set and remove/attach vnics
                        foreach (SCVMM_SERVICE_VM vmTmp in vmNetworkConfig.ServiceEpg.VMList.ToList())
                        {
                            // Both loops iterate over ToList() snapshots because they remove VMs
                            // and vNICs from the lists they walk. A VM missing from svcEpgSet
                            // leaves vNicSet null, so every vNIC of that VM is treated as gone.
                            HashSet<String> vNicSet = null;
                            bool bVmFound = svcEpgSet.TryGetValue(vmTmp.Dn, out vNicSet);
                            if (!bVmFound)
                            {
                                // implicit - VM was deleted from service epg on apic 
                                Logger.Writeline("Service EPG not found in apic, Marking all VM detach for Services EPG : name {0} encap {1} " +
                                "vmName {2} vm.dn {3}",
                                vmmEpPD.name, vmmEpPD.encap,
                                vmTmp.VMName, vmTmp.Dn);
                            }
                            foreach (SCVMM_SERVICE_VM_VNIC_PD vnicTmp in vmTmp.VMVnicList.ToList())
                            {
                                if (fVerboseLog)
                                    Logger.Writeline("Cached Service vnic {0} vm {1} vmnetwork {2} STATUS {3}",
                                        vnicTmp.VMNicName, vmTmp.VMName, vmNetworkConfig.Name, vnicTmp.Status.ToString());

                                // A cached vNIC that APIC no longer reports goes through two
                                // steps. First it is marked DETACH_PENDING. Once it reaches
                                // DELETE_PENDING it is dropped from the cache.
                                if ((vNicSet == null) || (vNicSet.Contains(vnicTmp.VMNicName) == false))
                                {
                                    if (vnicTmp.Status == ServiceEPGStatus.DELETE_PENDING)
                                    {
                                        Logger.Writeline("Deleting cached vnic for Services EPG : name {0} encap {1} " +
                                        "vmName {2} VnicName {3} vm.dn {4}",
                                        vmmEpPD.name, vmmEpPD.encap,
                                        vmTmp.VMName, vnicTmp.VMNicName, vmTmp.Dn);
                                        vmTmp.VMVnicList.Remove(vnicTmp);
                                    }
                                    else
                                    {
                                        // This also applies to a vNIC already in DETACH_PENDING,
                                        // so each pass re-marks the network PENDING until the
                                        // status moves on.
                                        vnicTmp.Status = ServiceEPGStatus.DETACH_PENDING;
                                        vmNetworkConfig.Status = SCVMMConfigState.PENDING;
                                        Logger.Writeline("Marking VM Detach Pending, Services EPG : name {0} encap {1} " +
                                        "vmName {2} VnicName {3} vm.Dn {4}",
                                        vmmEpPD.name, vmmEpPD.encap,
                                        vmTmp.VMName, vnicTmp.VMNicName, vmTmp.Dn);
                                    }
                                }
                            }
                            // A VM left with no vNICs is removed from the cached list. That
                            // includes a VM created above that had no vNICs reported.
                            if (vmTmp.VMVnicList.Count == 0)
                            {
                                Logger.Writeline("Deleting cached vm for Service EPG: VMNetwork {0} epgpkey {1} vm {2} " +
                                    "vnicCount {3} vm.Dn {4}",
                                    vmNetworkConfig.Name,
                                    vmNetworkConfig.ServiceEpg.vmmEpPD_epgPKey,
                                    vmTmp.VMName, vmTmp.VMVnicList.Count,
                                    vmTmp.Dn);
                                vmNetworkConfig.ServiceEpg.VMList.Remove(vmTmp);
                            }
                        }
                        #endregion  service epg query APIC
                    }

                }
            }

            if (DEBUG_TENANT_MAPPING)
                Logger.Writeline("Added to currentNetsInApic epgPKey:{0}", vmmEpPD.epgPKey);
            // Marks this EPG key as present in APIC for the caller. The HashSet ignores the repeat
            // when the collision path already added it.
            currentNetsInApic.Add(vmmEpPD.epgPKey);
        }
    }
}
