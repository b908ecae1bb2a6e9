// Stand-in for the Hyper-V module's cmdlets that the agent runs (and New-VM/Remove-VM to make and drop VMs), working on
// the host kept in the file named by CALRANEX_HYPERV_STORE (HyperVHost.cs). Host errors are terminating errors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace Microsoft.HyperV.PowerShell
{
    public abstract class HyperVCmdlet : PSCmdlet
    {
        protected abstract void Run();

        protected override void ProcessRecord()
        {
            try
            {
                Run();
            }
            catch (HostException e)
            {
                ThrowTerminatingError(new ErrorRecord(e, "HyperVError", ErrorCategory.InvalidOperation, null));
            }
        }

        protected static bool Like(string value, string[] patterns)
        {
            return patterns == null || patterns.Any(p => new WildcardPattern(p, WildcardOptions.IgnoreCase).IsMatch(value ?? ""));
        }

        protected static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }

    [Cmdlet(VerbsCommon.Get, "VMSwitch")]
    public class GetVMSwitch : HyperVCmdlet
    {
        [Parameter(Position = 0)]
        public string[] Name { get; set; }

        /// <summary>
        /// A name that matches no switch gives an empty result here, while Get-VMSwitch on Hyper-V
        /// writes an error when a name without wildcards finds no switch.
        /// </summary>
        protected override void Run()
        {
            WriteObject(HyperVHost.Read().Switches.Where(s => Like(s.Name, Name)), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "VMNetworkAdapter")]
    public class GetVMNetworkAdapter : HyperVCmdlet
    {
        [Parameter(Position = 0)]
        public string[] VMName { get; set; }

        [Parameter]
        public SwitchParameter All { get; set; }

        [Parameter]
        public SwitchParameter ManagementOS { get; set; }

        [Parameter]
        public string Name { get; set; }

        protected override void Run()
        {
            IEnumerable<VMNetworkAdapter> adapters = HyperVHost.Read().Adapters;
            if (ManagementOS)
                adapters = adapters.Where(a => a.IsManagementOs);
            else if (!All)
                adapters = adapters.Where(a => !a.IsManagementOs && Like(a.VMName, VMName));
            WriteObject(adapters.Where(a => Name == null || Same(a.Name, Name)), true);
        }
    }

    // A VM with one network adapter (connected to the switch given), its MAC from the Hyper-V range 00155D.
    [Cmdlet(VerbsCommon.New, "VM")]
    public class NewVM : HyperVCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string Name { get; set; }

        [Parameter]
        public string SwitchName { get; set; }

        protected override void Run()
        {
            VirtualMachine vm = null;
            HyperVHost.Update(host =>
            {
                if (SwitchName != null)
                    host.Switch(SwitchName);
                vm = new VirtualMachine { Id = Guid.NewGuid(), Name = Name, State = "Off" };
                host.VMs.Add(vm);
                string mac;
                do
                    mac = "00155D" + new Random().Next(0x1000000).ToString("X6");
                while (host.Adapters.Any(a => a.MacAddress == mac));
                host.Adapters.Add(new VMNetworkAdapter
                {
                    Id = "Microsoft:" + vm.Id.ToString().ToUpperInvariant() + "\\" + Guid.NewGuid().ToString().ToUpperInvariant(),
                    Name = "Network Adapter", VMName = Name, SwitchName = SwitchName, MacAddress = mac, IPAddresses = new string[0],
                });
            });
            WriteObject(vm);
        }
    }

    [Cmdlet(VerbsCommon.Remove, "VM")]
    public class RemoveVM : HyperVCmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string[] Name { get; set; }

        [Parameter]
        public SwitchParameter Force { get; set; }

        /// <summary>
        /// -Force is ignored and nothing ever prompts, and a name that matches no VM removes
        /// nothing without error; Hyper-V's Remove-VM asks for confirmation unless -Force is given
        /// and reports a VM it cannot find.
        /// </summary>
        protected override void Run()
        {
            HyperVHost.Update(host =>
            {
                var gone = new HashSet<string>(host.Adapters.Where(a => !a.IsManagementOs && Like(a.VMName, Name)).Select(a => a.Id));
                host.PortFeatures.RemoveAll(f => gone.Contains(f.VMNetworkAdapterId));
                host.Adapters.RemoveAll(a => gone.Contains(a.Id));
                host.VMs.RemoveAll(vm => Like(vm.Name, Name));
            });
        }
    }

    [Cmdlet(VerbsCommon.Get, "VMSystemSwitchExtensionSwitchFeature")]
    public class GetVMSystemSwitchExtensionSwitchFeature : HyperVCmdlet
    {
        [Parameter]
        public Guid[] FeatureId { get; set; }

        protected override void Run()
        {
            WriteObject(HyperVHost.SystemFeatures.OfType<VMSwitchExtensionSwitchFeature>().Where(f => FeatureId == null || FeatureId.Contains(f.Id)).Select(f => f.Copy()), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "VMSystemSwitchExtensionPortFeature")]
    public class GetVMSystemSwitchExtensionPortFeature : HyperVCmdlet
    {
        [Parameter]
        public Guid[] FeatureId { get; set; }

        protected override void Run()
        {
            WriteObject(HyperVHost.SystemFeatures.OfType<VMSwitchExtensionPortFeature>().Where(f => FeatureId == null || FeatureId.Contains(f.Id)).Select(f => f.Copy()), true);
        }
    }

    [Cmdlet(VerbsCommon.Get, "VMSwitchExtensionSwitchFeature")]
    public class GetVMSwitchExtensionSwitchFeature : HyperVCmdlet
    {
        [Parameter]
        public Guid[] FeatureId { get; set; }

        [Parameter(Position = 0)]
        public string[] SwitchName { get; set; }

        protected override void Run()
        {
            HyperVHost host = HyperVHost.Read();
            foreach (string name in SwitchName ?? new string[0])
                host.Switch(name);
            WriteObject(host.SwitchFeatures.Where(f => Like(f.SwitchName, SwitchName) && (FeatureId == null || FeatureId.Contains(f.Id))), true);
        }
    }

    // Add-, Set- and Remove-VMSwitchExtensionSwitchFeature: a feature instance of the switch, known by its InstanceId.
    public abstract class ChangeSwitchFeature : HyperVCmdlet
    {
        [Parameter(Position = 0)]
        public string[] SwitchName { get; set; }

        [Parameter(Mandatory = true)]
        public VMSwitchExtensionSwitchFeature[] VMSwitchExtensionFeature { get; set; }

        protected abstract void Change(List<VMSwitchExtensionSwitchFeature> features, VMSwitchExtensionSwitchFeature feature);

        protected override void Run()
        {
            HyperVHost.Update(host =>
            {
                foreach (string name in SwitchName ?? new[] { VMSwitchExtensionFeature[0].SwitchName })
                {
                    string switchName = host.Switch(name).Name;
                    foreach (VMSwitchExtensionSwitchFeature feature in VMSwitchExtensionFeature)
                    {
                        feature.SwitchName = switchName;
                        Change(host.SwitchFeatures, feature);
                    }
                }
            });
        }
    }

    [Cmdlet(VerbsCommon.Add, "VMSwitchExtensionSwitchFeature")]
    public class AddVMSwitchExtensionSwitchFeature : ChangeSwitchFeature
    {
        protected override void Change(List<VMSwitchExtensionSwitchFeature> features, VMSwitchExtensionSwitchFeature feature)
        {
            feature.InstanceId = Guid.NewGuid();
            features.Add(feature);
        }
    }

    [Cmdlet(VerbsCommon.Set, "VMSwitchExtensionSwitchFeature")]
    public class SetVMSwitchExtensionSwitchFeature : ChangeSwitchFeature
    {
        protected override void Change(List<VMSwitchExtensionSwitchFeature> features, VMSwitchExtensionSwitchFeature feature)
        {
            int i = features.FindIndex(f => f.InstanceId == feature.InstanceId && Same(f.SwitchName, feature.SwitchName));
            if (i < 0)
                throw new HostException("The feature " + feature.Name + " is not set on switch " + feature.SwitchName + ".");
            features[i] = feature;
        }
    }

    [Cmdlet(VerbsCommon.Remove, "VMSwitchExtensionSwitchFeature")]
    public class RemoveVMSwitchExtensionSwitchFeature : ChangeSwitchFeature
    {
        protected override void Change(List<VMSwitchExtensionSwitchFeature> features, VMSwitchExtensionSwitchFeature feature)
        {
            features.RemoveAll(f => f.InstanceId == feature.InstanceId && Same(f.SwitchName, feature.SwitchName));
        }
    }

    // The port features' cmdlets take the adapters (-VMNetworkAdapter) or the VMs' adapters (-VMName).
    public abstract class PortFeatureCmdlet : HyperVCmdlet
    {
        [Parameter]
        public VMNetworkAdapter[] VMNetworkAdapter { get; set; }

        [Parameter]
        public string[] VMName { get; set; }

        protected List<VMNetworkAdapter> Adapters(HyperVHost host)
        {
            if (VMNetworkAdapter != null)
                return VMNetworkAdapter.Select(given => host.Adapters.FirstOrDefault(a => a.Id == given.Id)
                    ?? throw new HostException("Hyper-V was unable to find the network adapter " + given.Name + ".")).ToList();
            return host.Adapters.Where(a => !a.IsManagementOs && VMName != null && Like(a.VMName, VMName)).ToList();
        }
    }

    [Cmdlet(VerbsCommon.Get, "VMSwitchExtensionPortFeature")]
    public class GetVMSwitchExtensionPortFeature : PortFeatureCmdlet
    {
        [Parameter]
        public Guid[] FeatureId { get; set; }

        protected override void Run()
        {
            HyperVHost host = HyperVHost.Read();
            var ids = new HashSet<string>(Adapters(host).Select(a => a.Id));
            WriteObject(host.PortFeatures.Where(f => ids.Contains(f.VMNetworkAdapterId) && (FeatureId == null || FeatureId.Contains(f.Id))), true);
        }
    }

    public abstract class ChangePortFeature : PortFeatureCmdlet
    {
        [Parameter(Mandatory = true)]
        public VMSwitchExtensionPortFeature[] VMSwitchExtensionFeature { get; set; }

        protected abstract void Change(List<VMSwitchExtensionPortFeature> features, VMSwitchExtensionPortFeature feature);

        protected override void Run()
        {
            HyperVHost.Update(host =>
            {
                foreach (VMNetworkAdapter adapter in Adapters(host))
                {
                    foreach (VMSwitchExtensionPortFeature feature in VMSwitchExtensionFeature)
                    {
                        feature.VMNetworkAdapterId = adapter.Id;
                        Change(host.PortFeatures, feature);
                    }
                }
            });
        }
    }

    [Cmdlet(VerbsCommon.Add, "VMSwitchExtensionPortFeature")]
    public class AddVMSwitchExtensionPortFeature : ChangePortFeature
    {
        protected override void Change(List<VMSwitchExtensionPortFeature> features, VMSwitchExtensionPortFeature feature)
        {
            feature.InstanceId = Guid.NewGuid();
            features.Add(feature);
        }
    }

    [Cmdlet(VerbsCommon.Set, "VMSwitchExtensionPortFeature")]
    public class SetVMSwitchExtensionPortFeature : ChangePortFeature
    {
        protected override void Change(List<VMSwitchExtensionPortFeature> features, VMSwitchExtensionPortFeature feature)
        {
            int i = features.FindIndex(f => f.InstanceId == feature.InstanceId && f.VMNetworkAdapterId == feature.VMNetworkAdapterId);
            if (i < 0)
                throw new HostException("The feature " + feature.Name + " is not set on the network adapter.");
            features[i] = feature;
        }
    }

    [Cmdlet(VerbsCommon.Remove, "VMSwitchExtensionPortFeature")]
    public class RemoveVMSwitchExtensionPortFeature : ChangePortFeature
    {
        protected override void Change(List<VMSwitchExtensionPortFeature> features, VMSwitchExtensionPortFeature feature)
        {
            features.RemoveAll(f => f.InstanceId == feature.InstanceId && f.VMNetworkAdapterId == feature.VMNetworkAdapterId);
        }
    }
}
