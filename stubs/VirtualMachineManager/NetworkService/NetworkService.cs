// Stand-in for the SCVMM network-service SDK (Microsoft.SystemCenter.NetworkService, .VSEM): the connection contract,
// parameter and result types of the cmdlets a network-service provider module implements for SCVMM.
using System;

namespace Microsoft.SystemCenter.NetworkService
{
    /// <summary>
    /// Most types here are bare shapes with no behaviour, and several classes have no members at
    /// all.
    /// </summary>
    public interface IConnection : IDisposable
    {
        event EventHandler<ConnectionRetryInfo> ConnectionLost;
    }

    public class ConnectionRetryInfo : EventArgs
    {
    }

    public class ConnectionParams
    {
        public string ConnectionString { get; set; }
    }

    public class NetworkServiceSystemInformation
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Version { get; set; }
        public string Model { get; set; }
        public string Description { get; set; }
        public VSEM.VSEMCapabilities SwitchExtensionManagementInformation { get; set; }
    }

    /// <summary>
    /// These network classes are empty in this stub, unlike the SDK classes of the same names,
    /// which carry IDs, names and network settings.
    /// </summary>
    public class LogicalNetwork
    {
    }

    public class VMNetwork
    {
    }

    public class VMSubnet
    {
    }

    public class IPSubnet
    {
    }

    public class IPAddressPool
    {
    }

    public class NetworkGatewayInfo
    {
    }

    public enum NetworkEntityPublishType
    {
        Create,
        Update,
        Delete
    }
}

namespace Microsoft.SystemCenter.NetworkService.VSEM
{
    public class VSEMCapabilities
    {
        public Guid[] SwitchExtensionInfoIds { get; set; }
        public bool SupportsVMNetworkOperations { get; set; }
        public string VendorId { get; set; }
    }

    public enum VSEMExtensionType
    {
        Capture,
        Filter,
        Forwarding
    }

    public enum PropertyType
    {
        String,
        Integer,
        Boolean
    }

    public class PropertyNameValuePair
    {
        public bool IsArray { get; set; }
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
        public PropertyType PropertyType { get; set; }
    }

    public class VSEMSwitchExtSwitchFeatureConfig
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string WmiClassName { get; set; }
        public DateTime LastModifiedTimeStamp { get; set; }
        public PropertyNameValuePair[] Properties { get; set; }
    }

    public class VSEMSwitchExtensionInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public VSEMExtensionType ExtensionType { get; set; }
        public Version MinVersion { get; set; }
        public Version MaxVersion { get; set; }
        public Guid DriverNetCfgInstanceId { get; set; }
        public bool IsSwitchTeamSupported { get; set; }
        public VSEMSwitchExtSwitchFeatureConfig[] SwitchExtSwitchFeatureConfigs { get; set; }
    }

    public class VSEMUplinkPortProfile
    {
    }

    public class VSEMVirtualPortProfile
    {
    }
}
