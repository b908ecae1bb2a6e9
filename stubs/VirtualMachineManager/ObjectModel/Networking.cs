// Stand-in for the SCVMM SDK networking objects that 002 reads and passes back to the VirtualMachineManager cmdlets:
// logical networks and their definitions (sites), VM networks and subnets, static IP pools, logical switches, uplink
// port profiles, network services (with their switch extension managers), Run As accounts and configuration providers.
// Properties named <Link>ID / <Link>IDs hold the relations the stand-in store keeps; the object-valued properties
// are filled from them whenever the store is read.
using System;
using System.Collections.Generic;
using Microsoft.VirtualManager.Remoting;

namespace Microsoft.SystemCenter.VirtualMachineManager
{
    public class LogicalNetwork : ClientObject
    {
        public string Description { get; set; }
        public bool AllowDynamicVlanOnVnic { get; set; }
        public bool LogicalNetworkDefinitionIsolation { get; set; }
        public bool NetworkVirtualizationEnabled { get; set; }
        public bool UseGRE { get; set; }
        public bool IsPVLAN { get; set; }
    }

    public class SubnetVLan
    {
        public string Subnet { get; set; }
        public int VLanID { get; set; }

        public override string ToString()
        {
            return Subnet + "-" + VLanID;
        }
    }

    public class LogicalNetworkDefinition : ClientObject
    {
        public Guid LogicalNetworkID { get; set; }
        public LogicalNetwork LogicalNetwork { get; set; }
        public List<SubnetVLan> SubnetVLans { get; set; } = new List<SubnetVLan>();
        public List<Guid> HostGroupIDs { get; set; } = new List<Guid>();
        public List<HostGroup> HostGroups { get; set; } = new List<HostGroup>();
    }

    public class VMNetwork : ClientObject
    {
        public string Description { get; set; }
        public VMNetworkType IsolationType { get; set; }
        public string CAIPAddressPoolType { get; set; }
        public string PAIPAddressPoolType { get; set; }
        public Guid LogicalNetworkID { get; set; }
        public LogicalNetwork LogicalNetwork { get; set; }
        public Guid UserRoleID { get; set; }
        public UserRole UserRole { get; set; }
        public List<VMSubnet> VMSubnet { get; set; } = new List<VMSubnet>();
    }

    public class VMSubnet : ClientObject
    {
        public Guid VMNetworkID { get; set; }
        public Guid LogicalNetworkDefinitionID { get; set; }
        public List<SubnetVLan> SubnetVLans { get; set; } = new List<SubnetVLan>();
    }

    public class DefaultGateway
    {
        public string IPAddress { get; set; }
        public bool Automatic { get; set; }
        public int Metric { get; set; }

        public override string ToString()
        {
            return IPAddress;
        }
    }

    public class StaticIPAddressPool : ClientObject
    {
        public Guid LogicalNetworkDefinitionID { get; set; }
        public VMSubnet VMSubnet { get; set; }
        public string Subnet { get; set; }
        public string IPAddressRangeStart { get; set; }
        public string IPAddressRangeEnd { get; set; }
        public string DNSSuffix { get; set; }
        public List<string> DNSServers { get; set; } = new List<string>();
        public List<string> WINSServers { get; set; } = new List<string>();
        public List<string> DNSSearchSuffixes { get; set; } = new List<string>();
        public List<DefaultGateway> DefaultGateways { get; set; } = new List<DefaultGateway>();
    }

    public class AllocatedIPAddress : ClientObject
    {
        public Guid StaticIPAddressPoolID { get; set; }
        public string Address { get; set; }
    }

    public class LogicalSwitch : ClientObject
    {
        public string Description { get; set; }
        public bool EnableSriov { get; set; }
        public string SwitchUplinkMode { get; set; }
        public List<Guid> VirtualSwitchExtensionIDs { get; set; } = new List<Guid>();
        public List<VirtualSwitchExtension> VirtualSwitchExtensions { get; set; } = new List<VirtualSwitchExtension>();
    }

    public class VirtualSwitchExtension : ClientObject
    {
        public Guid DriverNetCfgInstanceId { get; set; }
        public Guid VirtualSwitchExtensionManagerID { get; set; }
        public List<SwitchFeatureProperty> FeatureProperties { get; set; } = new List<SwitchFeatureProperty>();
    }

    // A property of the opaque data (switch feature configuration) that the network service reports for its extension and
    // SCVMM hands to the hosts' switches.
    public class SwitchFeatureProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class VirtualSwitchExtensionManager : ClientObject
    {
        public Guid NetworkServiceID { get; set; }
    }

    public class NativeUplinkPortProfile : ClientObject
    {
        public string Description { get; set; }
        public bool EnableNetworkVirtualization { get; set; }
        public NetworkAdapterLBFOLoadBalancingAlgorithm LBFOLoadBalancingAlgorithm { get; set; }
        public NetworkAdapterLBFOTeamMode LBFOTeamMode { get; set; }
        public List<Guid> LogicalNetworkDefinitionIDs { get; set; } = new List<Guid>();
        public List<LogicalNetworkDefinition> LogicalNetworkDefinitions { get; set; } = new List<LogicalNetworkDefinition>();
    }

    public class UplinkPortProfileSet : ClientObject
    {
        public Guid LogicalSwitchID { get; set; }
        public Guid NativeUplinkPortProfileID { get; set; }
    }

    public class NetworkService : ClientObject
    {
        public string ConnectionString { get; set; }
        public Guid ConfigurationProviderID { get; set; }
        public Guid RunAsAccountID { get; set; }
        public Guid VMHostGroupID { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
    }

    public class RunAsAccount : ClientObject
    {
        public string UserName { get; set; }
        public string Description { get; set; }
    }

    // A configuration provider is the network-service provider module installed on the VMM server: ModuleName names the
    // PowerShell module (a name found on the module path, or a path) that SCVMM imports to talk to the network service.
    public class ConfigurationProvider : ClientObject
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string ModuleName { get; set; }
    }
}
