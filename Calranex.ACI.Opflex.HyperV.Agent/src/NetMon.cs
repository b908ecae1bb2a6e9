/*
 * Plain data holders describe virtual switches and their ports: VM MAC records, port allocation
 * settings, per-port details and per-switch details. SwitchInfo keeps its ports in PortList, keyed
 * by string, and Print walks those entries, writing one log line per port through
 * PortInfo.ToString. The classes hold no logic beyond default initialization and formatting, so
 * callers fill the fields directly.
 */
using System;
using System.Collections.Generic;
using Calranex.ACI.Utils.Logger;
using System.Management;
using NetworkingUtilities;
using System.Net.NetworkInformation;
using Calranex.ACI.vLeaf.RestClient;
using Calranex.ACI.vLeaf.Contracts;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Calranex.ACI.SCVMM.Contracts;

namespace Calranex.ACI.Opflex.HyperV.Agent
{
    public class VmMacInfo
    {
        public string Mac { get; set; }
        public string VmName { get; set; }
        public bool isVtep { get; set; }
    }

    public class PortAllocationSettingsData
    {
        public string MacAddress { get; set; }
        public string ElementName { get; set; }
        public string InstanceID { get; set; }
        public string VMNetworkName { get; set; }
        public string VMName { get; set; }

        public ushort VLAN { get; set; }
        public PortConnectionType PortType { get; set; }
        public ulong ScopeContId { get; set; }
    }

    public class PortInfo
    {
        public PortConnectionType Type;
        public string ConnectedName;
        public List<NetworkingUtilities.PortFeatureType> FeatureList;
        public string VmNetworkName;
        public string VMNetworkId;
        public string VmName;
        public string Id;
        public string EpPDn;
        public string MacAddress;
        public ushort Vlan;
        public uint PvlanMode;
        public ushort SecondaryVlanId;
        public string Name;
        public int SinceLastStatsReport;
        public ulong scopeContID;
        public int dpAttr;

        /// <summary>
        /// VmNetworkName starts as an empty string rather than null, while reference fields such as
        /// Name, MacAddress and FeatureList stay null until a caller assigns them.
        /// </summary>
        public PortInfo()
        {
            this.VmNetworkName = string.Empty;
            this.Vlan = 0;
        }

        /// <summary>
        /// A port named A with Vlan 10 and no MacAddress formats as "VM port A MacAddress  Vlan 10
        /// ...", because String.Format renders null arguments as empty text.
        /// </summary>
        public override string ToString()
        {
            return String.Format("VM port {0} MacAddress {1} Vlan {2} VmNetworkName {3} Type {4}",
                this.Name, this.MacAddress, this.Vlan, this.VmNetworkName, this.Type);
        }
    }

    public class SwitchInfo
    {
        // User friendly name for the switch  
        public string Name;

        // External or Private or Internal
        public SwitchConnectionType Type;

        // The physical and virtual ports that compose
        // this vswitch
        public Dictionary<string, PortInfo> PortList;

        // List of virtual-switch features
        public List<NetworkingUtilities.SwitchFeatureType> SwitchFeatureList;

        // Mac of the internal port (if there is one)
        public string InternalPortMac;

        // Vm-network of the internal port (if there is one)
        public string InternalPortVmNetwork;

        /// <summary>
        /// PortList must be assigned before calling, since nothing in the class creates it. Ports
        /// are logged in the dictionary's enumeration order.
        /// </summary>
        public void Print()
        {
            foreach (var p in this.PortList.Values)
            {
                Logger.Writeline("Port --- {0}", p.ToString());
            }
        }
    }
}
