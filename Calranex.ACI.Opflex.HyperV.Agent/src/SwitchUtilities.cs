/*
 * Reads the host's Hyper-V networking state by running PowerShell script blocks through PSUtils
 * and turning the returned PSObjects into strings, lists and PortInfo records. Uplink descriptions
 * go into VleafClientManager's shared static list with its update flag raised, and UpdateAllOPnics
 * later clears that flag. The main path runs one script that picks the APIC switch and emits its
 * name, then one record per adapter, and rebuilds the SwitchInfo from them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.vLeaf.RestClient;

namespace NetworkingUtilities
{
    // Kinds of switch port and of virtual switch (Hyper-V networking).
    public enum PortConnectionType { Nothing, Internal, External, VirtualMachine }

    public enum SwitchConnectionType { Private, Internal, ExternalOnly, External }
}

namespace Calranex.ACI.Opflex.HyperV.Agent
{
    using global::NetworkingUtilities;
    using Utils.Logger;

    /// <summary>Host networking of the APIC switch, read through the Hyper-V module on the agent's runspace.</summary>
    public static class NetworkingUtilities
    {
        /// <summary>
        /// Of these values, only Profile and Vlan are put on ports below, in every VM port's
        /// FeatureList.
        /// </summary>
        public enum PortFeatureType { Unknown, Acl, Bandwidth, Offload, Profile, Security, Vlan }

        /// <summary>
        /// GetSwitchPortInfoFromExtension creates the switch feature list empty and adds no value
        /// of this enum to it.
        /// </summary>
        public enum SwitchFeatureType { Unknown, Bandwidth }

        // The IPv4 address of the host's virtual NIC with that MAC (the VTEP), its name; no mask is known to Hyper-V.
        public static string GetInterfaceIP(string macAddress, ref string vnetName, ref string subnetMask)
        {
            // PowerShell -eq ignores case but not format, so the MAC must be written like
            // Hyper-V's MacAddress (twelve hex digits) or nothing matches; @() keeps a single
            // address an array.
            Collection<PSObject> nics = Service.PsHelper.RunScriptBlock(ScriptBlock.Create(@"
                param($mac);
                Get-VMNetworkAdapter -ManagementOS | Where-Object { $_.MacAddress -eq $mac } |
                    ForEach-Object { [pscustomobject]@{ Name = $_.Name; IPAddresses = @($_.IPAddresses) } }"), new object[] { macAddress });
            // With several matching adapters, the first IPv4 address found wins, and vnetName is
            // rewritten for each adapter visited.
            foreach (PSObject nic in nics)
            {
                // Example: adapter name VTEP gives vnetName "vEthernet (VTEP)".
                vnetName = "vEthernet (" + nic.Properties["Name"].Value + ")";
                // A null value or any type other than object[] gives the adapter no addresses, so
                // the loop moves on.
                var addresses = nic.Properties["IPAddresses"].Value as object[] ?? new object[0];
                foreach (object address in addresses)
                {
                    // A dot marks dotted IPv4 text; an address such as fe80::1 has none and is
                    // passed over.
                    if (address != null && address.ToString().Contains("."))
                    {
                        return address.ToString();
                    }
                }
            }
            // Reached with no match or no IPv4 address; subnetMask is never written, and vnetName
            // keeps its input only if no adapter matched.
            return string.Empty;
        }

        // The physical NICs (uplinks) of the switch.
        internal static void RefreshAllOPnics(SwitchInfo info, HypervNvgreUtils psHelper)
        {
            // A switch with no physical adapter yields no usable descriptions, which leaves the
            // shared list empty.
            Collection<PSObject> nics = psHelper.RunScriptBlock(ScriptBlock.Create(@"
                param($switchName);
                (Get-VMSwitch -Name $switchName).NetAdapterInterfaceDescriptions"), new object[] { info.Name });
            // The static list is replaced, not merged, and null outputs are dropped first.
            VleafClientManager.allOPnics = nics.Where(n => n != null).Select(n => n.ToString()).ToList();
            // The flag stays set until UpdateAllOPnics runs, so the refresh must come before that
            // call.
            VleafClientManager.bCallUpdateAllOPnics = true;
            Logger.Writeline("OPnics of switch {0}: {1}", info.Name, String.Join(", ", VleafClientManager.allOPnics));
        }

        // The OPnics were sent with the inventory.
        public static void UpdateAllOPnics()
        {
            Logger.Writeline("OPnics updated on the leafs: {0}", String.Join(", ", VleafClientManager.allOPnics));
            // Clearing the flag marks the list as handled; the next RefreshAllOPnics sets it
            // again.
            VleafClientManager.bCallUpdateAllOPnics = false;
        }
    }

    /// <summary>The APIC switch of the host and its ports, read through the Hyper-V module on the agent's runspace.</summary>
    class SwitchUtilities
    {
        /// <summary>
        /// Output order is the contract with the parser below: one sentinel string, or the switch
        /// name followed by one record per adapter. -like '*prefix*' accepts any switch whose name
        /// contains the prefix; the one holding the single host adapter is chosen, else the first.
        /// Setting yields the named value of the first port feature with that ID, or nothing.
        /// </summary>
        const string Script = @"
            param($prefix);
            function Setting($adapter, $featureId, $name) {
                $feature = Get-VMSwitchExtensionPortFeature -FeatureId $featureId -VMNetworkAdapter $adapter | Select-Object -First 1;
                if ($feature -ne $null) { $feature.SettingData[$name] }
            }
            $switches = @(Get-VMSwitch);
            if ($switches.Count -eq 0) { return 'NoAPicSwitch' }
            $apicSwitches = @($switches | Where-Object { $_.Name -like ('*' + $prefix + '*') });
            if ($apicSwitches.Count -eq 0) { return 'NoSwitchWithPrefix' }
            $vteps = @(Get-VMNetworkAdapter -ManagementOS | Where-Object { $apicSwitches.Name -contains $_.SwitchName });
            if ($vteps.Count -gt 1) { return 'MultipleVTEPFound' }
            $switch = if ($vteps.Count -eq 1) { $apicSwitches | Where-Object { $_.Name -eq $vteps[0].SwitchName } } else { $apicSwitches[0] };
            $switch.Name;
            foreach ($adapter in @(Get-VMNetworkAdapter -All | Where-Object { $_.SwitchName -eq $switch.Name })) {
                [pscustomobject]@{
                    Id = $adapter.Id; Name = $adapter.Name; VMName = $adapter.VMName; IsManagementOs = $adapter.IsManagementOs;
                    MacAddress = $adapter.MacAddress;
                    VmNetworkName = Setting $adapter '9940cd46-8b06-43bb-b9d5-93d50381fd56' 'ProfileName';
                    VmNetworkId = Setting $adapter '9940cd46-8b06-43bb-b9d5-93d50381fd56' 'ProfileId';
                    OperationMode = Setting $adapter '952c5004-4465-451c-8cb8-fa9ab382b773' 'OperationMode';
                    AccessVlanId = Setting $adapter '952c5004-4465-451c-8cb8-fa9ab382b773' 'AccessVlanId';
                    PvlanMode = Setting $adapter '952c5004-4465-451c-8cb8-fa9ab382b773' 'PvlanMode';
                    PrimaryVlanId = Setting $adapter '952c5004-4465-451c-8cb8-fa9ab382b773' 'PrimaryVlanId';
                    SecondaryVlanId = Setting $adapter '952c5004-4465-451c-8cb8-fa9ab382b773' 'SecondaryVlanId';
                    ScopeId = Setting $adapter 'b21fc3b3-f6b1-4dba-be2b-a2df747a7293' 'scopeid'
                }
            }";

        /// <summary>
        /// A missing property or null value gives an empty string, so callers compare and parse ""
        /// rather than null.
        /// </summary>
        static string Text(PSObject o, string name)
        {
            object v = o.Properties[name] == null ? null : o.Properties[name].Value;
            return v == null ? string.Empty : v.ToString();
        }

        /// <summary>
        /// Anything that is not a plain unsigned number becomes 0: "" and "-1" both give 0, "100"
        /// gives 100.
        /// </summary>
        static ulong Number(PSObject o, string name)
        {
            ulong n;
            return ulong.TryParse(Text(o, name), out n) ? n : 0;
        }

        /// <summary>
        /// Finds the APIC switch (its name holds the logical switch prefix; with the host's VTEP NIC on it) and fills
        /// its name, the VTEP NIC (internal port) and the VM ports with their VM network, VLAN and opflex scope.
        /// </summary>
        public void GetSwitchPortInfoFromExtension(SwitchInfo info)
        {
            Collection<PSObject> found = Service.PsHelper.RunScriptBlock(ScriptBlock.Create(Script), new object[] { Abbreviation.PREFIX_LogicalSwitch });
            // A first item that is missing, null or not a string becomes null and is handled like
            // the no-switch sentinel.
            string first = found.Count > 0 && found[0] != null && found[0].BaseObject is string ? (string)found[0].BaseObject : null;
            // Each sentinel throws; any other string is taken as the switch name.
            switch (first)
            {
                case null:
                case "NoAPicSwitch":
                    throw new Exception(Abbreviation.HVAgent_Err_NoAPicSwitch);
                case "NoSwitchWithPrefix":
                    throw new Exception(Abbreviation.HVAgent_Err_NoSwitchWithPrefix + Abbreviation.PREFIX_LogicalSwitch);
                case "MultipleVTEPFound":
                    throw new Exception(Abbreviation.HVAgent_Err_MultipleVTEPFound + Abbreviation.PREFIX_LogicalSwitch);
            }
            // New empty collections replace the old ones, so ports gone from the switch drop out;
            // InternalPortMac and InternalPortVmNetwork change only if a host adapter follows.
            info.Name = first;
            info.PortList = new Dictionary<string, PortInfo>();
            info.SwitchFeatureList = new List<NetworkingUtilities.SwitchFeatureType>();
            // Skip(1) passes over the switch name the script emitted first.
            foreach (PSObject adapter in found.Skip(1).Where(a => a != null))
            {
                // The script's boolean arrives as the text "True"; the host adapter is recorded on
                // the switch, not added as a port.
                if (String.Equals(Text(adapter, "IsManagementOs"), "True", StringComparison.OrdinalIgnoreCase))
                {
                    info.InternalPortMac = Text(adapter, "MacAddress");
                    info.InternalPortVmNetwork = Text(adapter, "VmNetworkName");
                    continue;
                }
                // Example: mode "3" with PrimaryVlanId "100", PvlanMode "1", SecondaryVlanId "101"
                // gives 100, 1, 101; any other mode with AccessVlanId "20" gives Vlan 20 and
                // zeros.
                bool privateVlan = Text(adapter, "OperationMode") == "3";
                // The casts keep only the low bits unless the build checks overflow: a VLAN value
                // of 70000 becomes 4464.
                var port = new PortInfo
                {
                    Type = PortConnectionType.VirtualMachine,
                    ConnectedName = Text(adapter, "VMName"),
                    FeatureList = new List<NetworkingUtilities.PortFeatureType> { NetworkingUtilities.PortFeatureType.Profile, NetworkingUtilities.PortFeatureType.Vlan },
                    VmNetworkName = Text(adapter, "VmNetworkName"),
                    VMNetworkId = Text(adapter, "VmNetworkId"),
                    VmName = Text(adapter, "VMName"),
                    Id = Text(adapter, "Id"),
                    Name = Text(adapter, "Name"),
                    MacAddress = Text(adapter, "MacAddress"),
                    Vlan = (ushort)Number(adapter, privateVlan ? "PrimaryVlanId" : "AccessVlanId"),
                    PvlanMode = privateVlan ? (uint)Number(adapter, "PvlanMode") : 0,
                    SecondaryVlanId = privateVlan ? (ushort)Number(adapter, "SecondaryVlanId") : (ushort)0,
                    scopeContID = Number(adapter, "ScopeId"),
                };
                // Keyed by adapter Id; an adapter whose Id repeats replaces the earlier entry
                // instead of throwing.
                info.PortList[port.Id] = port;
            }
        }

        // Statistics of a VM port are not read through the Hyper-V module; the report interval restarts.
        public static void GetAndSendPortStatistics(PortInfo port)
        {
            // SinceLastStatsReport is the only field of the port written here.
            port.SinceLastStatsReport = 0;
            Logger.Writeline("No statistics read for port {0}", port.MacAddress);
        }
    }
}
