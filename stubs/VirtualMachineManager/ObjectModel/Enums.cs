// Stand-in for the SCVMM SDK enumerations that 002 reads (Utils.dll: Microsoft.VirtualManager.Utils, Remoting.dll: Microsoft.VirtualManager.Remoting).
namespace Microsoft.VirtualManager.Utils
{
    public enum CarmineObjectType
    {
        Unknown = 0,
        Cloud = 1,
        VMMServer = 2,
        VM = 3,
        VMHost = 4,
        VMHostGroup = 5,
        LogicalNetwork = 6,
        LogicalNetworkDefinition = 7,
        LogicalSwitch = 8,
        VMNetwork = 9,
        VMSubnet = 10,
        StaticIPAddressPool = 11,
        NativeUplinkPortProfile = 12,
        UplinkPortProfileSet = 13,
        NetworkManager = 14,
        RunAsAccount = 15,
        UserRole = 16,
        VirtualNetworkAdapter = 17,
        AllocatedIPAddress = 18,
        LifeCycleDeployJob = 19,
        Cluster = 20,
        ClusterService = 21,
        GidMACPool = 22,
        FetchConfigJobSet = 23,
        NetworkManagerSettingsExtension = 24,
        HostOpFlexSettings = 25,
        VMNetworkPortGroup = 26,
        VirtualNetworkPortConfiguration = 27
    }

    public enum VMComputerSystemState
    {
        Running = 0,
        PowerOff = 1,
        Saved = 6,
        Paused = 3
    }

    public enum OverallState
    {
        Responding = 0,
        NotResponding = 1,
        InMaintenance = 2,
        MaintenanceRequired = 3
    }
}

namespace Microsoft.VirtualManager.Remoting
{
    public enum HostNetworkAdapterState
    {
        Connected = 0,
        Disconnected = 1
    }

    public enum NetworkAdapterLBFOTeamMode
    {
        Static = 0,
        SwitchIndependent = 1,
        Lacp = 2
    }

    public enum NetworkAdapterLBFOLoadBalancingAlgorithm
    {
        TransportPorts = 0,
        IPAddresses = 2,
        MacAddresses = 3,
        HyperVPort = 4,
        Dynamic = 5,
        HostDefault = 6
    }

    public enum VMNetworkType
    {
        NoIsolation = 0,
        VLANNetwork = 1,
        WindowsNetworkVirtualization = 2
    }
}
