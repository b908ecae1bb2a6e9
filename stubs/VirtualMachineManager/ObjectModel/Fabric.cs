// Stand-in for the SCVMM SDK fabric objects that 002 reads: the VMM server connection, clouds, host groups, Hyper-V hosts,
// their VMs and network adapters, user roles and quotas, custom property values and jobs; plus the SPF stamp.
// Properties named <Link>ID / <Link>IDs hold the relations the stand-in store keeps; the object-valued properties
// are filled from them whenever the store is read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Microsoft.VirtualManager.Utils;
using Microsoft.VirtualManager.Remoting;

namespace Microsoft.SystemCenter.VirtualMachineManager.Remoting
{
    public class ServerConnection
    {
        public string Name { get; set; }
        public string FQDN { get; set; }
        public string ProductVersion { get; set; }
        public Guid ProductID { get; set; }
        public bool IsConnected { get; set; }

        /// <summary>
        /// Connect only sets IsConnected to true in this stub and contacts no server, unlike the
        /// SCVMM SDK's ServerConnection, which connects to the VMM service on the named server.
        /// </summary>
        public void Connect()
        {
            IsConnected = true;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}

namespace Microsoft.SystemCenter.Foundation.SPFData
{
    public class Stamp
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
    }
}

namespace Microsoft.SystemCenter.VirtualMachineManager
{
    public class Cloud : ClientObject
    {
        public string Description { get; set; }
        public List<Guid> HostGroupIDs { get; set; } = new List<Guid>();
        public List<HostGroup> HostGroup { get; set; } = new List<HostGroup>();
        public List<Guid> LogicalNetworkIDs { get; set; } = new List<Guid>();
        public List<LogicalNetwork> LogicalNetworks { get; set; } = new List<LogicalNetwork>();
    }

    public class HostGroup : ClientObject
    {
        public Guid ParentHostGroupID { get; set; }
        public HostGroup ParentHostGroup { get; set; }
        public List<HostGroup> ChildGroups { get; set; } = new List<HostGroup>();
    }

    public class OperatingSystem
    {
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Host : ClientObject
    {
        public OperatingSystem OperatingSystem { get; set; }
        public OverallState OverallState { get; set; }
        public Guid VMHostGroupID { get; set; }
        public List<VM> VMs { get; set; } = new List<VM>();
    }

    public class VM : ClientObject
    {
        public string VMId { get; set; }
        public Guid HostId { get; set; }
        public string HostGroupPath { get; set; }
        public string SelfServiceUserRole { get; set; }
        public OperatingSystem OperatingSystem { get; set; }
        public bool HasVMAdditions { get; set; }
        public VMComputerSystemState Status { get; set; }
        public List<VirtualNetworkAdapter> VirtualNetworkAdapters { get; set; } = new List<VirtualNetworkAdapter>();
    }

    public class VirtualNetworkAdapter : ClientObject
    {
        public Guid VMID { get; set; }
        public Guid VMHostID { get; set; }
        public int SlotId { get; set; }
        public string MACAddress { get; set; }
        public bool Enabled { get; set; }
        public string VirtualNetwork { get; set; }
        public Guid VMNetworkID { get; set; }
        public VMNetwork VMNetwork { get; set; }
        public List<string> IPv4Addresses { get; set; } = new List<string>();
        public List<string> IPv6Addresses { get; set; } = new List<string>();
    }

    public class HostNetworkAdapter : ClientObject
    {
        public string ConnectionName { get; set; }
        public Guid VMHostID { get; set; }
        public Host VMHost { get; set; }
        public long MaxBandwidth { get; set; }
        public string PhysicalAddress { get; set; }
        public string MacAddress { get; set; }
        public HostNetworkAdapterState ConnectionState { get; set; }
        public Guid UplinkPortProfileSetID { get; set; }
        public UplinkPortProfileSet UplinkPortProfileSet { get; set; }
        public List<string> IPAddressValues { get; set; } = new List<string>();

        [XmlIgnore, IgnoreDataMember]
        public IPAddress[] IPAddresses
        {
            get { return IPAddressValues.Select(IPAddress.Parse).ToArray(); }
        }
    }

    public class VirtualNetwork : ClientObject
    {
        public Guid LogicalSwitchID { get; set; }
        public LogicalSwitch LogicalSwitch { get; set; }
        public Guid VMHostID { get; set; }
        public Host VMHost { get; set; }
        public List<Guid> VMHostNetworkAdapterIDs { get; set; } = new List<Guid>();
        public List<HostNetworkAdapter> VMHostNetworkAdapters { get; set; } = new List<HostNetworkAdapter>();
    }

    public class UserRole : ClientObject
    {
        public string Profile { get; set; }
        public List<string> Members { get; set; } = new List<string>();
    }

    public class UserRoleQuota : ClientObject
    {
        public Guid RoleID { get; set; }
        public Guid CloudID { get; set; }
    }

    public class CustomPropertyValue : ClientObject
    {
        public Guid CustomPropertyID { get; set; }
        public Guid ObjectID { get; set; }
        public string Value { get; set; }
    }

    public class Task : ClientObject
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsCompleted { get; set; }
        public CarmineObjectType ResultObjectType { get; set; }
        public string ResultName { get; set; }
    }
}
