using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;

namespace Calranex.ACI.WAP.Api
{
    /// <summary>
    /// An APIC tenant cached by a VmmDomain, with the SCVMM VM networks of its EPGs keyed by VM network name.
    /// </summary>
    public class ApicTenant
    {
        public string Name { get; set; }
        public string SubscriptionId { get; set; }
        public string AccountName { get; set; }

        // SCVMM VM network names are not case sensitive
        public ConcurrentDictionary<string, SCVMMVmNetworkConfig> VmNetworks { get; private set; }

        // EPGs whose VM network name is already taken by another EPG of this tenant, found in one reconcile pass
        public Dictionary<string, SCVMMVmNetworkConfig> DuplicateVmNetworks { get; private set; }

        public ApicTenant()
        {
            Name = string.Empty;
            SubscriptionId = string.Empty;
            AccountName = string.Empty;
            VmNetworks = new ConcurrentDictionary<string, SCVMMVmNetworkConfig>(StringComparer.OrdinalIgnoreCase);
            DuplicateVmNetworks = new Dictionary<string, SCVMMVmNetworkConfig>(StringComparer.OrdinalIgnoreCase);
        }

        // APIC is master: a network of the same name is replaced
        public void AddVmNetwork(SCVMMVmNetworkConfig vmNetwork)
        {
            // Keys compare ignoring case, so a network named "Tn|Ap|Web" replaces an entry stored
            // as "tn|ap|web".
            VmNetworks[vmNetwork.Name] = vmNetwork;
        }

        /// <summary>
        /// Collects the VM networks waiting to be created, changed or deleted in SCVMM. A network to create for an EPG
        /// that is already queued, and the duplicates found by the last reconcile, are also listed in duplicates.
        /// </summary>
        public void PopulatePendingVmNetworks(List<SCVMMVmNetworkConfig> pendingVmNetworks, HashSet<string> epgPKeys, List<SCVMMVmNetworkConfig> duplicateVmNetworks)
        {
            // Only PENDING and PENDING_DELETE networks are collected; networks in any other state
            // are skipped.
            foreach (SCVMMVmNetworkConfig net in VmNetworks.Values)
            {
                if (net.Status == SCVMMConfigState.STATUS_PENDING_DELETE)
                {
                    pendingVmNetworks.Add(net);
                }
                else if (net.Status == SCVMMConfigState.STATUS_PENDING)
                {
                    string epgPKey = GetEpgDnFromVmNetwork(net);
                    // The caller owns epgPKeys. If the caller reuses the set across calls, a
                    // second pending network for the same EPG is taken as a duplicate. An empty
                    // EPG key is never counted.
                    if (!string.IsNullOrEmpty(epgPKey) && !epgPKeys.Add(epgPKey))
                    {
                        Logger.Writeline("Tenant {0}: VmNetwork {1} of epg {2} already pending, treated as duplicate", Name, net.Name, epgPKey);
                        duplicateVmNetworks.Add(net);
                    }
                    // A duplicate is still queued, so it appears in both lists.
                    pendingVmNetworks.Add(net);
                }
            }

            // Duplicates from the last reconcile go into both lists whatever their status.
            foreach (SCVMMVmNetworkConfig net in DuplicateVmNetworks.Values)
            {
                Logger.Writeline("Tenant {0}: duplicate VmNetwork {1} for epg {2}", Name, net.Name, GetEpgDnFromVmNetwork(net));
                duplicateVmNetworks.Add(net);
                pendingVmNetworks.Add(net);
            }
            // the next reconcile finds the duplicates again while their names are still taken
            DuplicateVmNetworks.Clear();
        }

        /// <summary>
        /// Records the outcome of applying the pending VM networks (sets of VM network names).
        /// </summary>
        public void UpdatePendingVmNetworks(HashSet<string> completedNets, HashSet<string> deletedNets, HashSet<string> failedNets)
        {
            // Iterates a copy so entries can be removed inside the loop.
            foreach (KeyValuePair<string, SCVMMVmNetworkConfig> pair in VmNetworks.ToArray())
            {
                SCVMMVmNetworkConfig net = pair.Value;
                // Lookups in the three sets use whatever comparer the caller built them with, not
                // the dictionary's case-insensitive one.
                if (net.Status == SCVMMConfigState.STATUS_PENDING_DELETE && deletedNets.Contains(net.Name))
                {
                    SCVMMVmNetworkConfig removed;
                    VmNetworks.TryRemove(pair.Key, out removed);
                    Logger.Writeline("Tenant {0}: VmNetwork {1} deleted", Name, net.Name);
                }
                else if (net.Status == SCVMMConfigState.STATUS_PENDING && completedNets.Contains(net.Name))
                {
                    // This branch is checked before failedNets. A pending network named in both
                    // completedNets and failedNets ends complete, with its failure count reset.
                    net.Status = SCVMMConfigState.STATUS_COMPLETE;
                    net.ModifiedIpPool = false;
                    net.failedProcessingCount = 0;
                }
                else if (failedNets.Contains(net.Name))
                {
                    // Failures are counted for any status, including complete networks and pending
                    // deletes missing from deletedNets.
                    net.failedProcessingCount++;
                }
            }
        }

        /// <summary>
        /// Sources are tried in order: the service EPG key (only when IsServiceEpg), then the
        /// tenant, AP and EPG fields when all three are set, then the network name. A null network
        /// gives an empty string.
        /// </summary>
        public static string GetEpgDnFromVmNetwork(SCVMMVmNetworkConfig vmNetwork)
        {
            if (vmNetwork == null)
            {
                return string.Empty;
            }
            if (vmNetwork.IsServiceEpg && vmNetwork.ServiceEpg != null && !string.IsNullOrEmpty(vmNetwork.ServiceEpg.vmmEpPD_epgPKey))
            {
                return vmNetwork.ServiceEpg.vmmEpPD_epgPKey;
            }
            if (!string.IsNullOrEmpty(vmNetwork.Tenant) && !string.IsNullOrEmpty(vmNetwork.ApName) && !string.IsNullOrEmpty(vmNetwork.EpgName))
            {
                return Utils.GetEpgDn(vmNetwork.Tenant, vmNetwork.ApName, vmNetwork.EpgName);
            }
            return GetEpgDnFromVmNetwork(vmNetwork.Name);
        }

        /// <summary>
        /// EPG DN of a VM network named tenant|ap|epg[|vmmDomain] (any of the EPG delimiters), empty for other names.
        /// </summary>
        public static string GetEpgDnFromVmNetwork(string vmNetworkName)
        {
            if (string.IsNullOrEmpty(vmNetworkName))
            {
                return string.Empty;
            }
            // The first delimiter in the list that yields an acceptable split wins, so list order
            // matters when a name contains more than one delimiter.
            foreach (string delim in Abbreviation.CUSTOM_EPG_DELIM_LIST)
            {
                string[] tokens = vmNetworkName.Split(new string[] { delim }, StringSplitOptions.None);
                // With delimiter D, "t D a D e" and "t D a D e D dom" qualify. Two or five parts
                // do not, nor does an empty part such as "t D D e".
                if ((tokens.Length == 3 || tokens.Length == 4) && tokens.All(t => !string.IsNullOrEmpty(t)))
                {
                    // A fourth part is dropped from the DN.
                    return Utils.GetEpgDn(tokens[0], tokens[1], tokens[2]);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// SCVMM VM network name of an EPG: the custom EPG name when set, else tenant|ap|epg followed by |vmmDomain when given.
        /// </summary>
        public static string GetVmNetworkName(string tenantName, string apName, string epgName, string delimiter, string vmmDomOrSuffix = "", string customEpgName = "")
        {
            // A custom name skips the tenant, AP and EPG checks below.
            if (!string.IsNullOrEmpty(customEpgName))
            {
                return customEpgName;
            }
            // Any missing part gives an empty name rather than a partial one.
            if (string.IsNullOrEmpty(tenantName) || string.IsNullOrEmpty(apName) || string.IsNullOrEmpty(epgName))
            {
                return string.Empty;
            }
            // A null or empty delimiter falls back to the v1 separator.
            if (string.IsNullOrEmpty(delimiter))
            {
                delimiter = Abbreviation.PREFIX_InfraVMNetwork_Separator_v1;
            }
            // ("t", "a", "e", "|", "dom") gives "t|a|e|dom"; without a suffix it gives "t|a|e".
            // GetEpgDnFromVmNetwork(string) reads this back only if the delimiter is in
            // CUSTOM_EPG_DELIM_LIST and no part contains it.
            string name = tenantName + delimiter + apName + delimiter + epgName;
            if (!string.IsNullOrEmpty(vmmDomOrSuffix))
            {
                name = name + delimiter + vmmDomOrSuffix;
            }
            return name;
        }

        /// <summary>
        /// A VM network to create in SCVMM for an APIC vmmEpPD (vmmDomName is the domain's device name: the switch suffix of a legacy WAP domain).
        /// </summary>
        public static SCVMMVmNetworkConfig GetVmNetworkFromEpPD(string name, string vlan, string userRole, string cloud, string vmmDomName,
            string subnet, string pcEnfPref, string encapMode, string primaryEncap)
        {
            SCVMMVmNetworkConfig vmNetwork = new SCVMMVmNetworkConfig();
            vmNetwork.Name = name;
            vmNetwork.DisplayName = name;
            vmNetwork.EncapId = vlan;
            vmNetwork.EncapType = SCVMMEncapType.ENCAPT_VLAN;
            // The parent logical network name is PREFIX_LogicalNetwork, its separator, then the
            // domain name.
            vmNetwork.ParentLogicalNetwork = Abbreviation.PREFIX_LogicalNetwork + Abbreviation.PREFIX_LogicalNetwork_Separator + vmmDomName;
            // Pending, so the next PopulatePendingVmNetworks queues it.
            vmNetwork.Status = SCVMMConfigState.STATUS_PENDING;
            vmNetwork.UserRole = userRole;
            vmNetwork.Cloud = cloud;
            vmNetwork.vmmDomName = vmmDomName;
            vmNetwork.GUID = string.Empty;
            vmNetwork.pcEnfPref = pcEnfPref;
            vmNetwork.encapMode = encapMode;
            vmNetwork.primaryEncap = primaryEncap;
            // ServiceEpg and its VM list are never null on a network built here; IsServiceEpg is
            // not set.
            vmNetwork.ServiceEpg = new SCVMM_SERVICE_EPG();
            vmNetwork.ServiceEpg.VMList = new List<SCVMM_SERVICE_VM>();

            // A single pool that carries only the subnet; every other field is an empty string,
            // not null.
            SCVMMIPPool ipPool = new SCVMMIPPool();
            ipPool.Name = string.Empty;
            ipPool.IpSubnetAddr = subnet;
            ipPool.IpSubnetMask = string.Empty;
            ipPool.DefaultGateway = string.Empty;
            ipPool.StartIp = ipPool.EndIp = ipPool.ACIPoolName = string.Empty;
            ipPool.DnsServers = ipPool.WinsServers = ipPool.DnsSuffix = ipPool.dnsSearchSuffix = string.Empty;
            vmNetwork.IpPools = new List<SCVMMIPPool>();
            vmNetwork.IpPools.Add(ipPool);
            return vmNetwork;
        }
    }
}
