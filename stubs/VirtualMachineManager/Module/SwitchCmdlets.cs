// Stand-in for the SCVMM switch and network-service cmdlets of the VirtualMachineManager module that 002 runs: logical
// switches, native uplink port profiles and uplink port profile sets, network services with the switch extension manager
// and extension their configuration provider brings, Run As accounts and configuration providers.
using System;
using System.Linq;
using System.Management.Automation;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.VirtualManager.Remoting;
using Microsoft.VirtualManager.Utils;

namespace VirtualMachineManagerStandIn
{
    [Cmdlet(VerbsCommon.Get, "SCLogicalSwitch")]
    public class GetSCLogicalSwitch : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().LogicalSwitches.Where(s => Match(s, ID, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.New, "SCLogicalSwitch")]
    public class NewSCLogicalSwitch : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public bool EnableSriov { get; set; }

        [Parameter]
        public string SwitchUplinkMode { get; set; }

        protected override void Run()
        {
            Change("Create new logical switch", CarmineObjectType.LogicalSwitch, store =>
            {
                VmmStore.CheckUnique(store.LogicalSwitches, Name);
                var logicalSwitch = new LogicalSwitch { ID = Guid.NewGuid(), Name = Name, Description = Description, EnableSriov = EnableSriov, SwitchUplinkMode = SwitchUplinkMode };
                store.LogicalSwitches.Add(logicalSwitch);
                return logicalSwitch;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCLogicalSwitch")]
    public class SetSCLogicalSwitch : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalSwitch LogicalSwitch { get; set; }

        [Parameter]
        public VirtualSwitchExtension[] VirtualSwitchExtensions { get; set; }

        protected override void Run()
        {
            Change("Change properties of logical switch", CarmineObjectType.LogicalSwitch, store =>
            {
                LogicalSwitch logicalSwitch = VmmStore.Resolve(store.LogicalSwitches, LogicalSwitch);
                if (VirtualSwitchExtensions != null)
                {
                    logicalSwitch.VirtualSwitchExtensionIDs = VmmStore.Resolve(store.VirtualSwitchExtensions, VirtualSwitchExtensions).Select(e => e.ID).Distinct().ToList();
                }
                return logicalSwitch;
            });
        }
    }

    // A logical switch deployed to a host cannot be removed; its uplink port profile sets go with it.
    [Cmdlet(VerbsCommon.Remove, "SCLogicalSwitch")]
    public class RemoveSCLogicalSwitch : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public LogicalSwitch LogicalSwitch { get; set; }

        protected override void Run()
        {
            Change("Remove logical switch", CarmineObjectType.LogicalSwitch, store =>
            {
                LogicalSwitch logicalSwitch = VmmStore.Resolve(store.LogicalSwitches, LogicalSwitch);
                VmmStore.CheckUnused(logicalSwitch, store.VirtualNetworks.Where(n => n.LogicalSwitchID == logicalSwitch.ID));
                store.UplinkPortProfileSets.RemoveAll(s => s.LogicalSwitchID == logicalSwitch.ID);
                store.LogicalSwitches.Remove(logicalSwitch);
                return logicalSwitch;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCNativeUplinkPortProfile")]
    public class GetSCNativeUplinkPortProfile : VmmCmdlet
    {
        [Parameter]
        public Guid ID { get; set; }

        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().NativeUplinkPortProfiles.Where(p => Match(p, ID, Name)), true);
        }
    }

    // New-SCNativeUplinkPortProfile and Set-SCNativeUplinkPortProfile take the same profile settings.
    public abstract class NativeUplinkPortProfileCmdlet : VmmCmdlet
    {
        [Parameter]
        public string Name { get; set; }

        [Parameter]
        public string Description { get; set; }

        [Parameter]
        public bool EnableNetworkVirtualization { get; set; }

        [Parameter]
        public NetworkAdapterLBFOLoadBalancingAlgorithm LBFOLoadBalancingAlgorithm { get; set; }

        [Parameter]
        public NetworkAdapterLBFOTeamMode LBFOTeamMode { get; set; }

        [Parameter]
        public SwitchParameter RunAsynchronously { get; set; }

        protected void RequireName()
        {
            if (Name == null)
            {
                throw new VmmException("New-SCNativeUplinkPortProfile needs a -Name.");
            }
        }

        protected void Apply(NativeUplinkPortProfile profile)
        {
            profile.Name = Name ?? profile.Name;
            profile.Description = Given("Description") ? Description : profile.Description;
            profile.EnableNetworkVirtualization = Given("EnableNetworkVirtualization") ? EnableNetworkVirtualization : profile.EnableNetworkVirtualization;
            profile.LBFOLoadBalancingAlgorithm = Given("LBFOLoadBalancingAlgorithm") ? LBFOLoadBalancingAlgorithm : profile.LBFOLoadBalancingAlgorithm;
            profile.LBFOTeamMode = Given("LBFOTeamMode") ? LBFOTeamMode : profile.LBFOTeamMode;
        }
    }

    [Cmdlet(VerbsCommon.New, "SCNativeUplinkPortProfile")]
    public class NewSCNativeUplinkPortProfile : NativeUplinkPortProfileCmdlet
    {
        [Parameter]
        public LogicalNetworkDefinition[] LogicalNetworkDefinition { get; set; }

        protected override void Run()
        {
            Change("Create new native uplink port profile", CarmineObjectType.NativeUplinkPortProfile, store =>
            {
                RequireName();
                VmmStore.CheckUnique(store.NativeUplinkPortProfiles, Name);
                var profile = new NativeUplinkPortProfile
                {
                    ID = Guid.NewGuid(), LBFOTeamMode = NetworkAdapterLBFOTeamMode.SwitchIndependent, LBFOLoadBalancingAlgorithm = NetworkAdapterLBFOLoadBalancingAlgorithm.HostDefault,
                    LogicalNetworkDefinitionIDs = VmmStore.Resolve(store.LogicalNetworkDefinitions, LogicalNetworkDefinition).Select(d => d.ID).Distinct().ToList()
                };
                Apply(profile);
                store.NativeUplinkPortProfiles.Add(profile);
                return profile;
            });
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCNativeUplinkPortProfile")]
    public class SetSCNativeUplinkPortProfile : NativeUplinkPortProfileCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public NativeUplinkPortProfile NativeUplinkPortProfile { get; set; }

        [Parameter]
        public LogicalNetworkDefinition[] AddLogicalNetworkDefinition { get; set; }

        [Parameter]
        public LogicalNetworkDefinition[] RemoveLogicalNetworkDefinition { get; set; }

        protected override void Run()
        {
            Change("Change properties of native uplink port profile", CarmineObjectType.NativeUplinkPortProfile, store =>
            {
                NativeUplinkPortProfile profile = VmmStore.Resolve(store.NativeUplinkPortProfiles, NativeUplinkPortProfile);
                Apply(profile);
                profile.LogicalNetworkDefinitionIDs.AddRange(VmmStore.Resolve(store.LogicalNetworkDefinitions, AddLogicalNetworkDefinition).Select(d => d.ID));
                profile.LogicalNetworkDefinitionIDs = profile.LogicalNetworkDefinitionIDs.Distinct()
                    .Except(VmmStore.Resolve(store.LogicalNetworkDefinitions, RemoveLogicalNetworkDefinition).Select(d => d.ID)).ToList();
                return profile;
            });
        }
    }

    [Cmdlet(VerbsCommon.Remove, "SCNativeUplinkPortProfile")]
    public class RemoveSCNativeUplinkPortProfile : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public NativeUplinkPortProfile NativeUplinkPortProfile { get; set; }

        protected override void Run()
        {
            Change("Remove native uplink port profile", CarmineObjectType.NativeUplinkPortProfile, store =>
            {
                NativeUplinkPortProfile profile = VmmStore.Resolve(store.NativeUplinkPortProfiles, NativeUplinkPortProfile);
                VmmStore.CheckUnused(profile, store.UplinkPortProfileSets.Where(s => s.NativeUplinkPortProfileID == profile.ID));
                store.NativeUplinkPortProfiles.Remove(profile);
                return profile;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCUplinkPortProfileSet")]
    public class GetSCUplinkPortProfileSet : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().UplinkPortProfileSets.Where(s => Match(s, Guid.Empty, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.New, "SCUplinkPortProfileSet")]
    public class NewSCUplinkPortProfileSet : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public LogicalSwitch LogicalSwitch { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public NativeUplinkPortProfile NativeUplinkPortProfile { get; set; }

        protected override void Run()
        {
            Change("Create new uplink port profile set", CarmineObjectType.UplinkPortProfileSet, store =>
            {
                VmmStore.CheckUnique(store.UplinkPortProfileSets, Name);
                var set = new UplinkPortProfileSet
                {
                    ID = Guid.NewGuid(), Name = Name, LogicalSwitchID = VmmStore.Resolve(store.LogicalSwitches, LogicalSwitch).ID,
                    NativeUplinkPortProfileID = VmmStore.Resolve(store.NativeUplinkPortProfiles, NativeUplinkPortProfile).ID
                };
                store.UplinkPortProfileSets.Add(set);
                return set;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCRunAsAccount")]
    public class GetSCRunAsAccount : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().RunAsAccounts.Where(a => Match(a, Guid.Empty, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.New, "SCRunAsAccount")]
    public class NewSCRunAsAccount : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public PSCredential Credential { get; set; }

        [Parameter]
        public string Description { get; set; }

        protected override void Run()
        {
            Change("Create new Run As account", CarmineObjectType.RunAsAccount, store =>
            {
                VmmStore.CheckUnique(store.RunAsAccounts, Name);
                // Only the credential's user name is taken, so the stub drops the password,
                // whereas SCVMM stores the whole credential in the Run As account.
                var account = new RunAsAccount { ID = Guid.NewGuid(), Name = Name, UserName = Credential.UserName, Description = Description };
                store.RunAsAccounts.Add(account);
                return account;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCConfigurationProvider")]
    public class GetSCConfigurationProvider : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().ConfigurationProviders.Where(p => Match(p, Guid.Empty, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCNetworkService")]
    public class GetSCNetworkService : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().NetworkServices.Where(s => Match(s, Guid.Empty, Name)), true);
        }
    }

    // Adding a network service loads its configuration provider's module, opens the connection string with it and keeps
    // what it reads (system information, a switch extension manager of its name with the switch extensions it reports).
    // A connection string the provider refuses adds nothing.
    [Cmdlet(VerbsCommon.Add, "SCNetworkService")]
    public class AddSCNetworkService : VmmCmdlet
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public HostGroup VMHostGroup { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public ConfigurationProvider ConfigurationProvider { get; set; }

        [Parameter(Mandatory = true), ValidateNotNull]
        public RunAsAccount RunAsAccount { get; set; }

        [Parameter(Mandatory = true)]
        public string ConnectionString { get; set; }

        protected override void Run()
        {
            ConfigurationProvider provider = VmmStore.Resolve(Read().ConfigurationProviders, ConfigurationProvider);
            // The provider is read with the connection string alone; the Run As account is not
            // passed to it and is only recorded by ID below, unlike SCVMM, which uses the Run As
            // account's credentials to connect to the network service.
            NetworkServiceProvider.Reading reading = ReadProvider(this, provider, ConnectionString);
            Change("Add network service", CarmineObjectType.NetworkManager, store =>
            {
                VmmStore.CheckUnique(store.NetworkServices, Name);
                var service = new NetworkService
                {
                    ID = Guid.NewGuid(), Name = Name, ConnectionString = ConnectionString, ConfigurationProviderID = provider.ID,
                    RunAsAccountID = VmmStore.Resolve(store.RunAsAccounts, RunAsAccount).ID, VMHostGroupID = VmmStore.Resolve(store.HostGroups, VMHostGroup).ID
                };
                store.NetworkServices.Add(service);
                NetworkServiceProvider.Keep(store, service, reading);
                return service;
            });
        }

        internal static NetworkServiceProvider.Reading ReadProvider(VmmCmdlet cmdlet, ConfigurationProvider provider, string connectionString)
        {
            NetworkServiceProvider.Reading reading = new NetworkServiceProvider(provider).Read(connectionString);
            cmdlet.WriteVerbose(string.Format("Network service read: {0} switch extension(s), {1} logical network(s), {2} VM network(s), {3} uplink and {4} virtual port profile(s).",
                reading.SwitchExtensions.Count, reading.LogicalNetworks, reading.VMNetworks, reading.UplinkPortProfiles, reading.VirtualPortProfiles));
            return reading;
        }
    }

    [Cmdlet(VerbsCommon.Set, "SCNetworkService")]
    public class SetSCNetworkService : VmmCmdlet
    {
        [Parameter(Mandatory = true), ValidateNotNull]
        public NetworkService NetworkService { get; set; }

        [Parameter, ValidateNotNull]
        public RunAsAccount RunAsAccount { get; set; }

        [Parameter]
        public string ConnectionString { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        protected override void Run()
        {
            VmmStore current = Read();
            NetworkService found = VmmStore.Resolve(current.NetworkServices, NetworkService);
            NetworkServiceProvider.Reading reading = ConnectionString == null ? null
                : AddSCNetworkService.ReadProvider(this, VmmStore.Find(current.ConfigurationProviders, found.ConfigurationProviderID), ConnectionString);
            Change("Change properties of network service", CarmineObjectType.NetworkManager, store =>
            {
                NetworkService service = VmmStore.Resolve(store.NetworkServices, NetworkService);
                if (reading != null)
                {
                    NetworkServiceProvider.Keep(store, service, reading);
                }
                service.ConnectionString = ConnectionString ?? service.ConnectionString;
                service.RunAsAccountID = RunAsAccount != null ? VmmStore.Resolve(store.RunAsAccounts, RunAsAccount).ID : service.RunAsAccountID;
                return service;
            });
        }
    }

    // Refreshing a network service reads it again through its provider.
    [Cmdlet(VerbsCommunications.Read, "SCNetworkService")]
    public class ReadSCNetworkService : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public NetworkService NetworkService { get; set; }

        protected override void Run()
        {
            VmmStore current = Read();
            NetworkService found = VmmStore.Resolve(current.NetworkServices, NetworkService);
            NetworkServiceProvider.Reading reading = AddSCNetworkService.ReadProvider(this, VmmStore.Find(current.ConfigurationProviders, found.ConfigurationProviderID), found.ConnectionString);
            Change("Refresh network service", CarmineObjectType.NetworkManager, store =>
            {
                NetworkService service = VmmStore.Resolve(store.NetworkServices, NetworkService);
                NetworkServiceProvider.Keep(store, service, reading);
                return service;
            });
        }
    }

    // Removing a network service removes its switch extension manager and takes its extensions off the logical switches.
    [Cmdlet(VerbsCommon.Remove, "SCNetworkService")]
    public class RemoveSCNetworkService : VmmCmdlet
    {
        [Parameter(Mandatory = true, ValueFromPipeline = true), ValidateNotNull]
        public NetworkService NetworkService { get; set; }

        protected override void Run()
        {
            Change("Remove network service", CarmineObjectType.NetworkManager, store =>
            {
                NetworkService service = VmmStore.Resolve(store.NetworkServices, NetworkService);
                var managers = store.VirtualSwitchExtensionManagers.Where(m => m.NetworkServiceID == service.ID).Select(m => m.ID).ToList();
                var extensions = store.VirtualSwitchExtensions.Where(e => managers.Contains(e.VirtualSwitchExtensionManagerID)).Select(e => e.ID).ToList();
                store.LogicalSwitches.ForEach(s => s.VirtualSwitchExtensionIDs.RemoveAll(extensions.Contains));
                store.VirtualSwitchExtensions.RemoveAll(e => extensions.Contains(e.ID));
                store.VirtualSwitchExtensionManagers.RemoveAll(m => managers.Contains(m.ID));
                store.NetworkServices.Remove(service);
                return service;
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVirtualSwitchExtensionManager")]
    public class GetSCVirtualSwitchExtensionManager : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(Read().VirtualSwitchExtensionManagers.Where(m => Match(m, Guid.Empty, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "SCVirtualSwitchExtension")]
    public class GetSCVirtualSwitchExtension : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        [Parameter, ValidateNotNull]
        public VirtualSwitchExtensionManager VirtualSwitchExtensionManager { get; set; }

        protected override void Run()
        {
            VmmStore store = Read();
            VirtualSwitchExtensionManager manager = VmmStore.Resolve(store.VirtualSwitchExtensionManagers, VirtualSwitchExtensionManager);
            WriteObject(store.VirtualSwitchExtensions.Where(e => Match(e, Guid.Empty, Name) && (manager == null || e.VirtualSwitchExtensionManagerID == manager.ID)), true);
        }
    }

    // The Service Provider Foundation (spfadmin module) knows the VMM servers as stamps.
    [Cmdlet(VerbsCommon.Get, "SCSPFStamp")]
    public class GetSCSPFStamp : VmmCmdlet
    {
        [Parameter(Position = 0)]
        public string Name { get; set; }

        protected override void Run()
        {
            WriteObject(VmmStore.Read().SpfStamps.Where(s => Name == null || VmmStore.Same(s.Name, Name)), true);
        }
    }
}
