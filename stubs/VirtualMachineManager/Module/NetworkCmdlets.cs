// Stand-in for the SCVMM logical-network cmdlets of the VirtualMachineManager module that 002 runs: logical networks,
// logical network definitions (network sites) with their subnet-VLANs, VM networks and VM subnets, static IP address
// pools with their gateways and allocated addresses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.VirtualManager.Remoting;
using Microsoft.VirtualManager.Utils;

namespace VirtualMachineManagerStandIn
{
    [Cmdlet(VerbsCommon.Get, "SCLogicalNetwork")]
    public class GetSCLogicalNetwork : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().LogicalNetworks.Where(n => Match(n, ID, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.New, "SCLogicalNetwork")]
    public class NewSCLogicalNetwork : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public bool AllowDynamicVlanOnVnic { get; set; }

        [Parameter]
        public bool LogicalNetworkDefinitionIsolation { get; set; }

        [Parameter]
        public bool EnableNetworkVirtualization { get; set; }

        [Parameter]
        public bool UseGRE { get; set; }

        [Parameter]
        public bool IsPVLAN { get; set; }

        protected override void Run()
        {
            Change("Create new logical network", CarmineObjectType.LogicalNetwork, store =>
            {
                VmmStore.CheckUnique(store.LogicalNetworks, Name);
                var network = new LogicalNetwork
                {
                    ID = Guid.NewGuid(), Name = Name, Description = Description, AllowDynamicVlanOnVnic = AllowDynamicVlanOnVnic,
                    LogicalNetworkDefinitionIsolation = LogicalNetworkDefinitionIsolation, NetworkVirtualizationEnabled = EnableNetworkVirtualization,
                    UseGRE = UseGRE, IsPVLAN = IsPVLAN
                };
                store.LogicalNetworks.Add(network);
                return network;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCLogicalNetwork")]
    public class SetSCLogicalNetwork : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalNetwork LogicalNetwork { get; set; }

        [Parameter]
        public bool AllowDynamicVlanOnVnic { get; set; }

        protected override void Run()
        {
            Change("Change properties of logical network", CarmineObjectType.LogicalNetwork, store =>
            {
                LogicalNetwork network = VmmStore.Resolve(store.LogicalNetworks, LogicalNetwork);
                if (Given("AllowDynamicVlanOnVnic"))
                {
                    network.AllowDynamicVlanOnVnic = AllowDynamicVlanOnVnic;
                }
                return network;
            });
        }
    }

    [Cmdlet(VerbsCommon.Remove, "SCLogicalNetwork")]
    public class RemoveSCLogicalNetwork : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public LogicalNetwork LogicalNetwork { get; set; }

        protected override void Run()
        {
            Change("Remove logical network", CarmineObjectType.LogicalNetwork, store =>
            {
                LogicalNetwork network = VmmStore.Resolve(store.LogicalNetworks, LogicalNetwork);
                VmmStore.CheckUnused(network, store.LogicalNetworkDefinitions.Where(d => d.LogicalNetworkID == network.ID)
                    .Concat<ClientObject>(store.VMNetworks.Where(n => n.LogicalNetworkID == network.ID)));
                store.LogicalNetworks.Remove(network);
                store.Clouds.ForEach(c => c.LogicalNetworkIDs.Remove(network.ID));
                return network;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCLogicalNetworkDefinition")]
    public class GetSCLogicalNetworkDefinition : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull, ByName(typeof(LogicalNetwork))]
        public LogicalNetwork LogicalNetwork { get; set; }

        [Parameter]
        public string Subnet { get; set; }

        [Parameter]
        public int VLanID { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            LogicalNetwork network = VmmStore.Resolve(store.LogicalNetworks, LogicalNetwork);
            WriteObject(store.LogicalNetworkDefinitions.Where(d => Match(d, Guid.Empty, Name) && (network == null || d.LogicalNetworkID == network.ID)
                && (Subnet == null || d.SubnetVLans.Any(v => VmmStore.Same(v.Subnet, Subnet) && (!Given("VLanID") || v.VLanID == VLanID)))), true);
        }
    }

    [Cmdlet(VerbsCommon.New, "SCLogicalNetworkDefinition")]
    public class NewSCLogicalNetworkDefinition : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalNetwork LogicalNetwork { get; set; }

        [Parameter]
        public HostGroup[] VMHostGroup { get; set; }

        [Parameter]
        public SubnetVLan[] SubnetVLan { get; set; }

        /// <summary>
        /// -RunAsynchronously is never read in this stub, while VMM's cmdlet returns control as
        /// soon as the job has started.
        /// </summary>
        [Parameter]
        public SwitchParameter RunAsynchronously { get; set; }

        protected override void Run()
        {
            Change("Create new logical network definition", CarmineObjectType.LogicalNetworkDefinition, store =>
            {
                LogicalNetwork network = VmmStore.Resolve(store.LogicalNetworks, LogicalNetwork);
                VmmStore.CheckUnique(store.LogicalNetworkDefinitions.Where(d => d.LogicalNetworkID == network.ID), Name);
                var definition = new LogicalNetworkDefinition
                {
                    ID = Guid.NewGuid(), Name = Name, LogicalNetworkID = network.ID,
                    HostGroupIDs = VmmStore.Resolve(store.HostGroups, VMHostGroup).Select(g => g.ID).Distinct().ToList(),
                    SubnetVLans = (SubnetVLan ?? new SubnetVLan[0]).ToList()
                };
                store.LogicalNetworkDefinitions.Add(definition);
                return definition;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCLogicalNetworkDefinition")]
    public class SetSCLogicalNetworkDefinition : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalNetworkDefinition LogicalNetworkDefinition { get; set; }

        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public SubnetVLan[] SubnetVLan { get; set; }

        [Parameter]
        public HostGroup[] AddVMHostGroup { get; set; }

        [Parameter]
        public HostGroup[] RemoveVMHostGroup { get; set; }

        protected override void Run()
        {
            Change("Change properties of logical network definition", CarmineObjectType.LogicalNetworkDefinition, store =>
            {
                LogicalNetworkDefinition definition = VmmStore.Resolve(store.LogicalNetworkDefinitions, LogicalNetworkDefinition);
                definition.Name = Name ?? definition.Name;
                if (SubnetVLan != null)
                {
                    definition.SubnetVLans = SubnetVLan.ToList();
                }
                definition.HostGroupIDs.AddRange(VmmStore.Resolve(store.HostGroups, AddVMHostGroup).Select(g => g.ID));
                definition.HostGroupIDs = definition.HostGroupIDs.Distinct()
                    .Except(VmmStore.Resolve(store.HostGroups, RemoveVMHostGroup).Select(g => g.ID)).ToList();
                return definition;
            });
        }
    }

    [Cmdlet(VerbsCommon.Remove, "SCLogicalNetworkDefinition")]
    public class RemoveSCLogicalNetworkDefinition : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public LogicalNetworkDefinition LogicalNetworkDefinition { get; set; }

        protected override void Run()
        {
            Change("Remove logical network definition", CarmineObjectType.LogicalNetworkDefinition, store =>
            {
                LogicalNetworkDefinition definition = VmmStore.Resolve(store.LogicalNetworkDefinitions, LogicalNetworkDefinition);
                VmmStore.CheckUnused(definition, store.VMSubnets.Where(s => s.LogicalNetworkDefinitionID == definition.ID)
                    .Concat<ClientObject>(store.StaticIPAddressPools.Where(p => p.LogicalNetworkDefinitionID == definition.ID))
                    .Concat(store.NativeUplinkPortProfiles.Where(p => p.LogicalNetworkDefinitionIDs.Contains(definition.ID))));
                store.LogicalNetworkDefinitions.Remove(definition);
                return definition;
            });
        }
    }

    [Cmdlet(VerbsCommon.New, "SCSubnetVLan")]
    public class NewSCSubnetVLan : VmmCmdlet
    {
        [Parameter]
        public string Subnet { get; set; }

        [Parameter]
        public int VLanID { get; set; }

        protected override void Run()
        {
            WriteObject(new SubnetVLan { Subnet = Subnet, VLanID = VLanID });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVMNetwork")]
    public class GetSCVMNetwork : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull]
        public LogicalNetwork LogicalNetwork { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            LogicalNetwork network = VmmStore.Resolve(store.LogicalNetworks, LogicalNetwork);
            WriteObject(store.VMNetworks.Where(n => Match(n, ID, Name) && (network == null || n.LogicalNetworkID == network.ID)), true);
        }
    }

    [Cmdlet(VerbsCommon.New, "SCVMNetwork")]
    public class NewSCVMNetwork : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalNetwork LogicalNetwork { get; set; }

        [Parameter]
        public VMNetworkType IsolationType { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public string CAIPAddressPoolType { get; set; }

        [Parameter]
        public string PAIPAddressPoolType { get; set; }

        protected override void Run()
        {
            Change("Create new VM network", CarmineObjectType.VMNetwork, store =>
            {
                LogicalNetwork network = VmmStore.Resolve(store.LogicalNetworks, LogicalNetwork);
                VmmStore.CheckUnique(store.VMNetworks.Where(n => n.LogicalNetworkID == network.ID), Name);
                if ((IsolationType == VMNetworkType.VLANNetwork && !network.LogicalNetworkDefinitionIsolation)
                    || (IsolationType == VMNetworkType.WindowsNetworkVirtualization && !network.NetworkVirtualizationEnabled))
                {
                    throw new VmmException(string.Format("The logical network {0} does not support the isolation type {1}.", network.Name, IsolationType));
                }
                var vmNetwork = new VMNetwork
                {
                    ID = Guid.NewGuid(), Name = Name, LogicalNetworkID = network.ID, IsolationType = IsolationType, Description = Description,
                    CAIPAddressPoolType = CAIPAddressPoolType, PAIPAddressPoolType = PAIPAddressPoolType,
                    // SCVMM makes the creator's user role the owner; with no sign-in here, every caller is the administrator.
                    UserRoleID = store.UserRoles.Where(r => r.Profile == "Administrator").Select(r => r.ID).FirstOrDefault()
                };
                store.VMNetworks.Add(vmNetwork);
                return vmNetwork;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCVMNetwork")]
    public class SetSCVMNetwork : VmmCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true), ValidateNotNull]
        public VMNetwork VMNetwork { get; set; }

        [Parameter]
        public string Name { get; set; }

        [Parameter, ValidateNotNull]
        public UserRole UserRole { get; set; }

        protected override void Run()
        {
            Change("Change properties of VM network", CarmineObjectType.VMNetwork, store =>
            {
                VMNetwork network = VmmStore.Resolve(store.VMNetworks, VMNetwork);
                network.Name = Name ?? network.Name;
                if (UserRole != null)
                {
                    network.UserRoleID = VmmStore.Resolve(store.UserRoles, UserRole).ID;
                }
                return network;
            });
        }
    }

    [Cmdlet(VerbsCommon.Remove, "SCVMNetwork")]
    public class RemoveSCVMNetwork : VmmCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true), ValidateNotNull]
        public VMNetwork VMNetwork { get; set; }

        protected override void Run()
        {
            Change("Remove VM network", CarmineObjectType.VMNetwork, store =>
            {
                VMNetwork network = VmmStore.Resolve(store.VMNetworks, VMNetwork);
                store.VMSubnets.RemoveAll(s => s.VMNetworkID == network.ID);
                store.VMNetworks.Remove(network);
                return network;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVMSubnet")]
    public class GetSCVMSubnet : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull]
        public VMNetwork VMNetwork { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            VMNetwork network = VmmStore.Resolve(store.VMNetworks, VMNetwork);
            WriteObject(store.VMSubnets.Where(s => Match(s, ID, Name) && (network == null || s.VMNetworkID == network.ID)), true);
        }
    }

    // A VM subnet on a network site takes subnet-VLANs of that site.
    [Cmdlet(VerbsCommon.New, "SCVMSubnet")]
    public class NewSCVMSubnet : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public VMNetwork VMNetwork { get; set; }

        [Parameter, ValidateNotNull]
        public LogicalNetworkDefinition LogicalNetworkDefinition { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public SubnetVLan[] SubnetVLan { get; set; }

        protected override void Run()
        {
            Change("Create new VM subnet", CarmineObjectType.VMSubnet, store =>
            {
                VMNetwork network = VmmStore.Resolve(store.VMNetworks, VMNetwork);
                LogicalNetworkDefinition definition = VmmStore.Resolve(store.LogicalNetworkDefinitions, LogicalNetworkDefinition);
                if (definition != null)
                {
                    SubnetVLan missing = SubnetVLan.FirstOrDefault(v => !definition.SubnetVLans.Any(d => VmmStore.Same(d.Subnet, v.Subnet) && d.VLanID == v.VLanID));
                    if (definition.LogicalNetworkID != network.LogicalNetworkID || missing != null)
                    {
                        throw new VmmException(string.Format("The subnet VLAN {0} is not defined in the logical network definition {1} of the VM network's logical network.", missing, definition.Name));
                    }
                }
                var subnet = new VMSubnet
                {
                    ID = Guid.NewGuid(), Name = Name, VMNetworkID = network.ID, SubnetVLans = SubnetVLan.ToList(),
                    LogicalNetworkDefinitionID = definition == null ? Guid.Empty : definition.ID
                };
                store.VMSubnets.Add(subnet);
                return subnet;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCVMSubnet")]
    public class SetSCVMSubnet : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public VMSubnet VMSubnet { get; set; }

        [Parameter]
        public string Name { get; set; }

        protected override void Run()
        {
            Change("Change properties of VM subnet", CarmineObjectType.VMSubnet, store =>
            {
                VMSubnet subnet = VmmStore.Resolve(store.VMSubnets, VMSubnet);
                subnet.Name = Name ?? subnet.Name;
                return subnet;
            });
        }
    }

    [Cmdlet(VerbsCommon.Remove, "SCVMSubnet")]
    public class RemoveSCVMSubnet : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public VMSubnet VMSubnet { get; set; }

        protected override void Run()
        {
            Change("Remove VM subnet", CarmineObjectType.VMSubnet, store =>
            {
                VMSubnet subnet = VmmStore.Resolve(store.VMSubnets, VMSubnet);
                store.VMSubnets.Remove(subnet);
                return subnet;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCStaticIPAddressPool")]
    public class GetSCStaticIPAddressPool : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull]
        public LogicalNetworkDefinition LogicalNetworkDefinition { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            LogicalNetworkDefinition definition = VmmStore.Resolve(store.LogicalNetworkDefinitions, LogicalNetworkDefinition);
            WriteObject(store.StaticIPAddressPools.Where(p => Match(p, ID, Name) && (definition == null || p.LogicalNetworkDefinitionID == definition.ID)), true);
        }
    }

    // New-SCStaticIPAddressPool and Set-SCStaticIPAddressPool take the same pool settings.
    public abstract class StaticIPAddressPoolCmdlet : VmmCmdlet
    {
        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string IPAddressRangeStart { get; set; }

        [Parameter]
        public string IPAddressRangeEnd { get; set; }

        [Parameter]
        public DefaultGateway[] DefaultGateway { get; set; }

        [Parameter]
        public string[] DNSServer { get; set; }

        [Parameter]
        public string[] WINSServer { get; set; }

        [Parameter]
        public string[] DNSSearchSuffix { get; set; }

        [Parameter]
        public string DNSSuffix { get; set; }

        protected void Apply(StaticIPAddressPool pool)
        {
            pool.Name = Name ?? pool.Name;
            pool.IPAddressRangeStart = Given("IPAddressRangeStart") ? IPAddressRangeStart : pool.IPAddressRangeStart;
            pool.IPAddressRangeEnd = Given("IPAddressRangeEnd") ? IPAddressRangeEnd : pool.IPAddressRangeEnd;
            pool.DefaultGateways = DefaultGateway != null ? DefaultGateway.ToList() : pool.DefaultGateways;
            pool.DNSServers = DNSServer != null ? DNSServer.ToList() : pool.DNSServers;
            pool.WINSServers = WINSServer != null ? WINSServer.ToList() : pool.WINSServers;
            pool.DNSSearchSuffixes = DNSSearchSuffix != null ? DNSSearchSuffix.ToList() : pool.DNSSearchSuffixes;
            pool.DNSSuffix = Given("DNSSuffix") ? DNSSuffix : pool.DNSSuffix;
        }
    }

    [Cmdlet(VerbsCommon.New, "SCStaticIPAddressPool")]
    public class NewSCStaticIPAddressPool : StaticIPAddressPoolCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalNetworkDefinition LogicalNetworkDefinition { get; set; }

        [Parameter(Mandatory = true)]
        public string Subnet { get; set; }

        protected override void Run()
        {
            Change("Create new static IP address pool", CarmineObjectType.StaticIPAddressPool, store =>
            {
                // -Name is checked only here, inside the change, and its absence fails with a
                // VmmException; in VMM, -Name is a mandatory parameter of
                // New-SCStaticIPAddressPool, so PowerShell's parameter binding rejects a call
                // without it.
                if (Name == null)
                {
                    throw new VmmException("New-SCStaticIPAddressPool needs a -Name.");
                }
                var pool = new StaticIPAddressPool
                {
                    ID = Guid.NewGuid(), Subnet = Subnet, LogicalNetworkDefinitionID = VmmStore.Resolve(store.LogicalNetworkDefinitions, LogicalNetworkDefinition).ID
                };
                Apply(pool);
                store.StaticIPAddressPools.Add(pool);
                return pool;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCStaticIPAddressPool")]
    public class SetSCStaticIPAddressPool : StaticIPAddressPoolCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public StaticIPAddressPool StaticIPAddressPool { get; set; }

        protected override void Run()
        {
            Change("Change properties of static IP address pool", CarmineObjectType.StaticIPAddressPool, store =>
            {
                StaticIPAddressPool pool = VmmStore.Resolve(store.StaticIPAddressPools, StaticIPAddressPool);
                Apply(pool);
                return pool;
            });
        }
    }

    [Cmdlet(VerbsCommon.Remove, "SCStaticIPAddressPool")]
    public class RemoveSCStaticIPAddressPool : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public StaticIPAddressPool StaticIPAddressPool { get; set; }

        protected override void Run()
        {
            Change("Remove static IP address pool", CarmineObjectType.StaticIPAddressPool, store =>
            {
                StaticIPAddressPool pool = VmmStore.Resolve(store.StaticIPAddressPools, StaticIPAddressPool);
                VmmStore.CheckUnused(pool, store.AllocatedIPAddresses.Where(a => a.StaticIPAddressPoolID == pool.ID));
                store.StaticIPAddressPools.Remove(pool);
                return pool;
            });
        }
    }

    [Cmdlet(VerbsCommon.New, "SCDefaultGateway")]
    public class NewSCDefaultGateway : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string IPAddress { get; set; }

        [Parameter]
        public SwitchParameter Automatic { get; set; }

        [Parameter]
        public int Metric { get; set; }

        protected override void Run()
        {
            WriteObject(new DefaultGateway { IPAddress = IPAddress, Automatic = Automatic, Metric = Metric });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCIPAddress")]
    public class GetSCIPAddress : VmmCmdlet
    {
        [Parameter, ValidateNotNull]
        public StaticIPAddressPool StaticIPAddressPool { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            StaticIPAddressPool pool = VmmStore.Resolve(store.StaticIPAddressPools, StaticIPAddressPool);
            WriteObject(store.AllocatedIPAddresses.Where(a => pool == null || a.StaticIPAddressPoolID == pool.ID), true);
        }
    }

    [Cmdlet(VerbsSecurity.Revoke, "SCIPAddress")]
    public class RevokeSCIPAddress : VmmCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true), ValidateNotNull]
        public AllocatedIPAddress AllocatedIPAddress { get; set; }

        protected override void Run()
        {
            Change("Revoke IP address", CarmineObjectType.AllocatedIPAddress, store =>
            {
                AllocatedIPAddress address = VmmStore.Resolve(store.AllocatedIPAddresses, AllocatedIPAddress);
                store.AllocatedIPAddresses.Remove(address);
                return address;
            });
        }
    }
}
