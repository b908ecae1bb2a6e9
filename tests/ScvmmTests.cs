using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.Api;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.Win32;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>
    /// SCVMM as 002 reaches it: the replacement System.Management.Automation runs each runspace in pwsh, which imports the
    /// SCVMM stand-in module working on a store seeded here (stubs/VirtualMachineManager/seed.xml plus the logical network
    /// of domain Dom1 and the uplink port profiles of domains Dom1 and Dom2). The stamp comes from the provider's registry value.
    /// </summary>
    public class ScvmmStandIn : IDisposable
    {
        public const string Cloud = "Calranex Cloud";
        public readonly IfcProxyCore Proxy;
        /// <summary>
        /// stamps keeps the registry value as it was before the constructor, possibly null, so that
        /// Dispose can restore it.
        /// </summary>
        readonly string dir, stamps;

        public ScvmmStandIn()
        {
            // The root is three levels above the test binary's folder, and the stub paths below
            // are relative to it.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
            dir = Path.Combine(Path.GetTempPath(), "calranex-scvmm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            XDocument seed = XDocument.Load(Path.Combine(root, "stubs/VirtualMachineManager/seed.xml"));
            // Only Dom1 gets a logical network, while both domains get an uplink port profile.
            // Dom2's logical network is created by the tests when they need it.
            seed.Root.Add(new XElement("LogicalNetworks", new XElement("LogicalNetwork", new XElement("ID", Guid.NewGuid()), new XElement("Name", "apicLogicalNetwork_Dom1"),
                    new XElement("LogicalNetworkDefinitionIsolation", true))),
                new XElement("NativeUplinkPortProfiles", new[] { "Dom1", "Dom2" }.Select(d => new XElement("NativeUplinkPortProfile",
                    new XElement("ID", Guid.NewGuid()), new XElement("Name", IfcProxyCore.GetUplinkPortProfileName(d))))));
            seed.Save(Path.Combine(dir, "scvmm.xml"));

            Environment.SetEnvironmentVariable("CALRANEX_SCVMM_STORE", Path.Combine(dir, "scvmm.xml"));
            Environment.SetEnvironmentVariable("CALRANEX_PSMODULEPATH", Path.Combine(root, "stubs/VirtualMachineManager/bin"));
            // An existing CALRANEX_PWSH is kept; only when it is missing does the default under
            // .tools apply.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALRANEX_PWSH")))
                Environment.SetEnvironmentVariable("CALRANEX_PWSH", Path.Combine(root, ".tools/pwsh/pwsh"));
            stamps = (string)Registry.GetValue(ApicClient.ApicRegConnKey, ApicClient.SCVMMRegAddresses, null);
            Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.SCVMMRegAddresses, "127.0.0.1");
            Proxy = NewProxy();
        }

        // A proxy on its own runspace, on the stamp the provider finds (ACIApi.Application_Start, ApicController.Init).
        public IfcProxyCore NewProxy()
        {
            var proxy = new IfcProxyCore();
            // Single() requires exactly one VMM stamp ID, which is the one the registry value
            // gives.
            proxy.Init(PsHelper.GetVmmStampIds().Single(), SCVMMEncapType.VLAN);
            return proxy;
        }

        public void Dispose()
        {
            // When no value existed before, it is deleted rather than left in place; false means a
            // missing value is not an error.
            if (stamps == null)
                Registry.LocalMachine.OpenSubKey(ApicClient.ApicRegConnKey.Replace(@"HKEY_LOCAL_MACHINE\", ""), true).DeleteValue(ApicClient.SCVMMRegAddresses, false);
            else
                Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.SCVMMRegAddresses, stamps);
            // Removing the folder removes the store, so the next fixture seeds a fresh one.
            Directory.Delete(dir, true);
        }
    }

    public class ScvmmTests : IClassFixture<ScvmmStandIn>
    {
        readonly ScvmmStandIn scvmm;

        public ScvmmTests(ScvmmStandIn scvmm)
        {
            this.scvmm = scvmm;
        }

        /// <summary>
        /// The VM network is named from the fixed names "Acme" and "Web", the given EPG and domain,
        /// joined with "|". Its remaining fields are fixed test values.
        /// </summary>
        static SCVMMVmNetworkConfig VmNetwork(string epg, string vlan, string cloud, string domain, string subnet)
        {
            return ApicTenant.GetVmNetworkFromEpPD(ApicTenant.GetVmNetworkName("Acme", "Web", epg, "|", domain), vlan, "", cloud, domain, subnet, "unenforced", "access", "unknown");
        }

        [Fact]
        public void SeededCloudHostGroupAndLogicalNetworkComeBackTyped()
        {
            Assert.Equal("vmm01.calranex.local", scvmm.Proxy.GetVMMServerInfo().Name);
            Assert.Equal("66f70819-2a3b-44c5-d6e7-f8091a2b3c58", scvmm.Proxy.GetClouds()[ScvmmStandIn.Cloud]);
            Cloud cloud = scvmm.Proxy.GetCloud(ScvmmStandIn.Cloud);
            Assert.Equal("Calranex", cloud.HostGroup.Single().Name);
            Assert.Equal("All Hosts", scvmm.Proxy.GetHostGroups(cloud.ID.ToString()).Single().ParentHostGroup.Name);
            Assert.Contains(scvmm.Proxy.GetCurrentInventory(null, true).CurrentConfigItems, i => i.Type == SCVMMConfigType.LOGICAL_NETWORK && i.Name == "apicLogicalNetwork_Dom1");
        }

        [Fact]
        public void VmNetworkMadeInOneRunspaceIsSeenAndRemovedInAnother()
        {
            SCVMMVmNetworkConfig net = VmNetwork("Front", "101", ScvmmStandIn.Cloud, "Dom2", "10.0.1.0/24");
            // UpdateParentLogicalNetwork runs first because the seed has no logical network for
            // Dom2; seen.ParentLogicalNetworkname then expects "apicLogicalNetwork_Dom2".
            scvmm.Proxy.UpdateParentLogicalNetwork(net);
            scvmm.Proxy.AddVmNetworkEx(net);

            // A separate runspace, so the network can only be seen here through the shared store.
            IfcProxyCore other = scvmm.NewProxy();
            SCVMMConfigStatus seen = other.GetCurrentInventory(null, true).CurrentConfigItems.Single(i => i.Name == net.Name);
            Assert.Equal("101", seen.CurrentVersion);
            Assert.Equal("10.0.1.0/24", seen.IpSubnet);
            Assert.Equal("apicLogicalNetwork_Dom2", seen.ParentLogicalNetworkname);
            Assert.NotNull(seen.vmSubnetId);

            scvmm.Proxy.RemoveVmNetwork(net);
            // Removing the VM network also removes its parent logical network, so the check rules
            // out both names.
            Assert.DoesNotContain(other.GetCurrentInventory(null, true).CurrentConfigItems, i => i.Name == net.Name || i.Name == net.ParentLogicalNetwork);
        }

        [Fact]
        public void UnknownCloudReachesTheCallerAsCloudNotFound()
        {
            var update = new SCVMMConfigUpdate();
            update.VmNetworksToAdd.Add(VmNetwork("Db", "102", "No Such Cloud", "Dom1", "10.0.2.0/24"));
            string message;
            // UpdateConfig reports the missing cloud through the out message rather than by
            // throwing.
            scvmm.Proxy.UpdateConfig(update, null, out message);
            Assert.Contains(PsHelper.cloudNotFound, message);
        }

        [Fact]
        public void VmNetworkWithAnAttachedVmIsNotRemoved()
        {
            SCVMMVmNetworkConfig net = VmNetwork("App", "104", ScvmmStandIn.Cloud, "Dom1", "10.0.4.0/24");
            // Here AddVmNetwork is used without UpdateParentLogicalNetwork, because Dom1's logical
            // network is already seeded.
            scvmm.Proxy.AddVmNetwork(net);
            scvmm.Proxy.VmAttachOrDetach("vm01", "Network Adapter 1", net.Name);
            // Removing the network is refused with InvalidProgramException, and its message names
            // the VM and its adapter.
            Assert.Contains("vm01 Network Adapter 1", Assert.Throws<InvalidProgramException>(() => scvmm.Proxy.RemoveVmNetwork(net)).Message);
            // The network is still there after the refused removal, with the same GUID.
            Assert.Contains(scvmm.Proxy.GetCurrentInventory(null, true).CurrentConfigItems, i => i.Name == net.Name && i.guid == net.GUID);
        }
    }
}
