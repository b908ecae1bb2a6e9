// Stand-in for the SCVMM fabric cmdlets of the VirtualMachineManager module that 002 runs: the VMM server connection,
// clouds, host groups, hosts, VMs and their network adapters, user roles and quotas, custom properties and jobs.
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.SystemCenter.VirtualMachineManager.Remoting;
using Microsoft.VirtualManager.Utils;

namespace VirtualMachineManagerStandIn
{
    [Cmdlet(VerbsCommon.Get, "SCVMMServer")]
    public class GetSCVMMServer : VmmCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string ComputerName { get; set; }

        protected override void Run()
        {
            ServerConnection server = VmmStore.Read().Server(ComputerName);
            // The stub takes the server from its stored state and only flags it connected, whereas
            // VMM's Get-SCVMMServer opens a real connection to the management server and fails
            // when that server cannot be reached.
            server.IsConnected = true;
            WriteObject(server);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCCloud")]
    public class GetSCCloud : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().Clouds.Where(c => Match(c, ID, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCCloud")]
    public class SetSCCloud : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public Cloud Cloud { get; set; }

        [Parameter]
        public ClientObject[] AddCloudResource { get; set; }

        protected override void Run()
        {
            Change("Change properties of cloud", CarmineObjectType.Cloud, store =>
            {
                Cloud cloud = VmmStore.Resolve(store.Clouds, Cloud);
                foreach (ClientObject resource in AddCloudResource ?? new ClientObject[0])
                {
                    if (resource is LogicalNetwork)
                    {
                        cloud.LogicalNetworkIDs.Add(VmmStore.Resolve(store.LogicalNetworks, (LogicalNetwork)resource).ID);
                    }
                    else if (resource is HostGroup)
                    {
                        cloud.HostGroupIDs.Add(VmmStore.Resolve(store.HostGroups, (HostGroup)resource).ID);
                    }
                    else
                    {
                        // Only logical networks and host groups are accepted here and any other
                        // resource throws, whereas VMM's -AddCloudResource also takes other cloud
                        // resources such as load balancers.
                        throw new VmmException(string.Format("{0} {1} is not a resource a cloud can hold.", resource.GetType().Name, resource.Name));
                    }
                }
                cloud.LogicalNetworkIDs = cloud.LogicalNetworkIDs.Distinct().ToList();
                cloud.HostGroupIDs = cloud.HostGroupIDs.Distinct().ToList();
                return cloud;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVMHostGroup")]
    public class GetSCVMHostGroup : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().HostGroups.Where(g => Match(g, Guid.Empty, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVMHost")]
    public class GetSCVMHost : VmmCmdlet
    {
        [Parameter, ValidateNotNull]
        public HostGroup VMHostGroup { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            HostGroup group = VmmStore.Resolve(store.HostGroups, VMHostGroup);
            WriteObject(store.Hosts.Where(h => group == null || h.VMHostGroupID == group.ID), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVirtualMachine")]
    [Alias("Get-VM")]
    public class GetSCVirtualMachine : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull, ByName(typeof(Host))]
        public Host VMHost { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            Host host = VmmStore.Resolve(store.Hosts, VMHost);
            WriteObject(store.VMs.Where(vm => Match(vm, Guid.Empty, Name) && (host == null || vm.HostId == host.ID)), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVMHostNetworkAdapter")]
    public class GetSCVMHostNetworkAdapter : VmmCmdlet
    {
        [Parameter, ValidateNotNull, ByName(typeof(Host))]
        public Host VMHost { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            Host host = VmmStore.Resolve(store.Hosts, VMHost);
            WriteObject(store.HostNetworkAdapters.Where(a => host == null || a.VMHostID == host.ID), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVirtualNetwork")]
    public class GetSCVirtualNetwork : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull, ByName(typeof(Host))]
        public Host VMHost { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            Host host = VmmStore.Resolve(store.Hosts, VMHost);
            WriteObject(store.VirtualNetworks.Where(n => Match(n, Guid.Empty, Name) && (host == null || n.VMHostID == host.ID)), true);
        }
    }

    // -VMHost gives the host's own (management) adapters, -All or no filter every adapter.
    [Cmdlet(VerbsCommon.Get, "SCVirtualNetworkAdapter")]
    public class GetSCVirtualNetworkAdapter : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter, ValidateNotNull, ByName(typeof(Host))]
        public Host VMHost { get; set; }

        [Parameter]
        public SwitchParameter All { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            Host host = VmmStore.Resolve(store.Hosts, VMHost);
            WriteObject(store.VirtualNetworkAdapters.Where(a => Match(a, ID, null) && (host == null || (a.VMHostID == host.ID && a.VMID == Guid.Empty))), true);
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCVirtualNetworkAdapter")]
    public class SetSCVirtualNetworkAdapter : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public VirtualNetworkAdapter VirtualNetworkAdapter { get; set; }

        [Parameter, ValidateNotNull]
        public VMNetwork VMNetwork { get; set; }

        [Parameter]
        public SwitchParameter NoLogicalNetwork { get; set; }

        [Parameter]
        public SwitchParameter NoConnection { get; set; }

        protected override void Run()
        {
            Change("Change properties of virtual network adapter", CarmineObjectType.VirtualNetworkAdapter, store =>
            {
                VirtualNetworkAdapter adapter = VmmStore.Resolve(store.VirtualNetworkAdapters, VirtualNetworkAdapter);
                if (NoLogicalNetwork || NoConnection)
                {
                    adapter.VMNetworkID = Guid.Empty;
                }
                if (NoConnection)
                {
                    adapter.VirtualNetwork = null;
                }
                if (VMNetwork != null)
                {
                    adapter.VMNetworkID = VmmStore.Resolve(store.VMNetworks, VMNetwork).ID;
                }
                return adapter;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCUserRole")]
    public class GetSCUserRole : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().UserRoles.Where(r => Match(r, ID, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCUserRole")]
    public class SetSCUserRole : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public UserRole UserRole { get; set; }

        [Parameter]
        public string[] AddMember { get; set; }

        protected override void Run()
        {
            Change("Change properties of user role", CarmineObjectType.UserRole, store =>
            {
                UserRole role = VmmStore.Resolve(store.UserRoles, UserRole);
                role.Members.AddRange((AddMember ?? new string[0]).Where(m => !role.Members.Any(r => VmmStore.Same(r, m))));
                return role;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCUserRoleQuota")]
    public class GetSCUserRoleQuota : VmmCmdlet
    {
        protected override void Run()
        {
            WriteObject(Read().UserRoleQuotas, true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCCustomPropertyValue")]
    public class GetSCCustomPropertyValue : VmmCmdlet
    {
        [Parameter]
        public SwitchParameter All { get; set; }

        protected override void Run()
        {
            // -All is never read, so every stored value comes back whether or not it is given; in
            // VMM, -All is what asks for all values, and without it the cmdlet works from the
            // object or property it is given.
            WriteObject(Read().CustomPropertyValues, true);
        }
    }

    // -Newest: the jobs started in the last so many hours (24 by default).
    [Cmdlet(VerbsCommon.Get, "SCJob")]
    public class GetSCJob : VmmCmdlet
    {
        [Parameter]
        public int Newest { get; set; } = 24;

        protected override void Run()
        {
            DateTime since = DateTime.Now.AddHours(-Newest);
            WriteObject(Read().Jobs.Where(j => j.StartTime >= since).OrderByDescending(j => j.StartTime), true);
        }
    }
}
