/*
 * Runs the Hyper-V agent's poll step and poll loop in this process against a scripted Hyper-V host
 * and a leaf process, then checks what the agent wrote to the leaf and to the switch.
 * HyperVAgentRun is the class fixture: its constructor starts the leaf, hands the agent its host
 * store, leaf port and health URL through environment variables, and builds the agent's static
 * helpers by reflection. Each test calls NewHost first to reset the host and discovery. It then
 * drives the agent through Poll or LoopUntilHealth and reads results back with IDEp, Leaf and
 * Feature. The poll state lives in fixture fields, so consecutive Poll calls see one another's
 * results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Calranex.ACI.Opflex.HyperV.Agent;
using Calranex.ACI.vLeaf.Contracts;
using Calranex.ACI.vLeaf.RestClient;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>
    /// The Hyper-V agent (001) in this process, set up as Service.Start sets it up, on a Hyper-V stand-in host of its own
    /// (stubs/HyperV/seed.xml: the APIC switch with its opaque data and VTEP) and a leaf stand-in process (stubs/VLeaf).
    /// </summary>
    public class HyperVAgentRun : IDisposable
    {
        /// <summary>
        /// The EPG key a VM's port profile carries: tenant, application, EPG and VMM domain joined
        /// by bars; the leaf reports it back as the endpoint's epgPKey.
        /// </summary>
        public const string Web = "Tenant1|App1|Web|scvmmDom1";
        /// <summary>
        /// Service is looked up by name in the agent's assembly because the tests reach it only
        /// through reflection.
        /// </summary>
        static readonly Type ServiceType = typeof(PortInfo).Assembly.GetType("Calranex.ACI.Opflex.HyperV.Agent.Service");
        /// <summary>
        /// A fresh temporary directory per fixture, deleted in Dispose, so fixtures never share a
        /// host store.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "hvagent-" + Guid.NewGuid().ToString("N"));
        readonly object service;
        readonly List<Process> leaf = new List<Process>();
        /// <summary>
        /// Fqdn is the name the leaf's odev and IDEp DNs are built from in the tests below.
        /// </summary>
        public readonly string Store, LeafAddress, HealthUrl, Fqdn = VleafClientManager.GetFQDN();

        // The poll loop's state (StartWMIPolling's locals).
        Dictionary<string, PortInfo> lastKnownPorts = new Dictionary<string, PortInfo>();
        /// <summary>
        /// The same instances go into every ProcessVmEvents call, so whatever it records in them
        /// carries over to the next Poll, as the real loop's locals would.
        /// </summary>
        HashSet<string> lastKnownVms = new HashSet<string>(), dpAttrPortList = new HashSet<string>();
        Dictionary<string, string> opflexScopes = new Dictionary<string, string>();

        public HyperVAgentRun()
        {
            Directory.CreateDirectory(dir);
            Store = Path.Combine(dir, "hyperv.xml");
            // The trailing 0 lets the leaf choose its own port; StartStandIn returns the address
            // the process reports, and its port is passed on to the agent below.
            LeafAddress = ApicVmmServiceRun.StartStandIn(new ProcessStartInfo("mono", Path.Combine(ApicVmmServiceRun.Root, "stubs/VLeaf/bin/Debug/VLeaf.exe") + " 0"), leaf, new List<string>(), 30);
            // The health endpoint gets a port that is free at this moment; the agent only serves
            // it once its loop runs in LoopUntilHealth.
            HealthUrl = "http://127.0.0.1:" + FreePort() + "/Vleaf/Health";

            // The agent is given its host store, leaf port and health URL through the environment;
            // Store is the file NewHost rewrites for each test.
            Environment.SetEnvironmentVariable("CALRANEX_HYPERV_STORE", Store);
            Environment.SetEnvironmentVariable("CALRANEX_LEAF_PORT", new Uri(LeafAddress).Port.ToString());
            Environment.SetEnvironmentVariable("CALRANEX_AGENT_HEALTH_URL", HealthUrl);
            // The Hyper-V module for the agent's runspace (other tests set CALRANEX_PSMODULEPATH to their own modules).
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(ApicVmmServiceRun.Root, "stubs/HyperV/bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath"));
            // A pwsh chosen from outside is kept; otherwise the one the APIC VMM tests use.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CALRANEX_PWSH")))
                Environment.SetEnvironmentVariable("CALRANEX_PWSH", ApicVmmServiceRun.Pwsh);
            // Seeds the store and clears discovery before the agent's helpers are created below.
            NewHost(true);

            // Service.Start, without its log and its poll thread.
            service = ServiceType.GetMethod("GetInstance").Invoke(null, null);
            // The address given here becomes Abbreviation's infra anycast IP, as ContractsTests
            // checks.
            Calranex.ACI.SCVMM.Contracts.Abbreviation.InitApicVMMAbbreviation("10.0.0.30");
            RestClient.SetleafTargetPort(80);
            // The PowerShell helper's runspace is opened before the helper is stored. Each field
            // set here is one Service.Start would fill, switchUilities being the field's name as
            // it stands.
            object psHelper = Make("HypervNvgreUtils");
            psHelper.GetType().GetMethod("InitRunspace").Invoke(psHelper, null);
            Set("PsHelper", psHelper);
            Set("broker", Make("SwitchFilterBroker"));
            Set("switchUilities", Make("SwitchUtilities"));
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port; it is read and released at once, so
        /// the number is only known free at that moment.
        /// </summary>
        static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// The true argument lets Activator use non-public constructors of the agent's classes.
        /// </summary>
        static object Make(string agentClass)
        {
            return Activator.CreateInstance(ServiceType.Assembly.GetType("Calranex.ACI.Opflex.HyperV.Agent." + agentClass), true);
        }

        /// <summary>
        /// Writes a static field of Service whatever its visibility; a wrong name makes GetField
        /// return null and the SetValue call throw.
        /// </summary>
        static void Set(string field, object value)
        {
            ServiceType.GetField(field, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).SetValue(null, value);
        }

        /// <summary>A fresh host (the seed, or one with no switch) and a fresh agent: not discovered, nothing known.</summary>
        public void NewHost(bool seeded)
        {
            // Copy overwrites the host an earlier test left; the unseeded host is an empty
            // HyperVHost element with no switch at all.
            if (seeded)
                File.Copy(Path.Combine(ApicVmmServiceRun.Root, "stubs/HyperV/seed.xml"), Store, true);
            else
                File.WriteAllText(Store, "<HyperVHost/>");
            // Discovery state is process-wide, so it is cleared here; otherwise a previous test's
            // connected leaf would carry over into this one.
            VleafClientManager.ResetDiscovery("test");
            lastKnownPorts = new Dictionary<string, PortInfo>();
            opflexScopes = new Dictionary<string, string>();
            dpAttrPortList = new HashSet<string>();
        }

        /// <summary>One step of the poll loop (ProcessVmEvents), as StartWMIPolling runs it.</summary>
        public bool Poll(VLeafAgentStatus status = null)
        {
            // ProcessVmEvents is private, so it is invoked by reflection with the fixture's state.
            // A new VLeafAgentStatus is used when none is given, and the bool it returns is what
            // the tests assert.
            return (bool)ServiceType.GetMethod("ProcessVmEvents", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(service, new object[] { lastKnownPorts, status ?? new VLeafAgentStatus(), lastKnownVms, opflexScopes, dpAttrPortList });
        }

        /// <summary>Makes the next poll reconcile IDEps and opflex scopes with the leaf (their sync intervals over).</summary>
        public void SyncDue()
        {
            // MinValue puts the last sync as far back as a DateTime can go, so any interval check
            // sees both syncs as overdue.
            Set("Last_IDEP_Sync", DateTime.MinValue);
            Set("Last_Scope_Sync", DateTime.MinValue);
        }

        /// <summary>The poll loop itself (StartWMIPolling) on its own thread until the health endpoint shows the text.</summary>
        public string LoopUntilHealth(string text)
        {
            // A new unset event per run, because the previous run left its event set to stop its
            // loop.
            Set("ShutdownEvent", new ManualResetEvent(false));
            var loop = new Thread(() => ServiceType.GetMethod("StartWMIPolling", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, null));
            loop.Start();
            string health = null;
            try
            {
                // Reads the status until it contains the text or the 60 given to Until pass;
                // health keeps the last answer read, which is what the caller gets.
                ApicVmmServiceRun.Until(() => (health = Get(HealthUrl + "/GetStatus")).Contains(text), 60);
            }
            finally
            {
                ((ManualResetEvent)ServiceType.GetField("ShutdownEvent").GetValue(null)).Set();
                loop.Join(30000);
            }
            return health;
        }

        /// <summary>
        /// The exception message is returned instead of thrown, so a health endpoint not yet
        /// listening just fails the Contains check and Until tries again.
        /// </summary>
        public static string Get(string url)
        {
            try
            {
                using (var client = new WebClient())
                    return client.DownloadString(url);
            }
            catch (WebException e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// GET downloads; any other method uploads the body, an empty one when none is given, as
        /// the DELETE in the scope test does.
        /// </summary>
        public string Leaf(string method, string path, string body = null)
        {
            using (var client = new WebClient())
                return method == "GET" ? client.DownloadString(LeafAddress + path) : client.UploadString(LeafAddress + path, method, body ?? "");
        }

        public XElement IDEp(string mac)
        {
            // Lists every IDEp of the leaf with its full subtree and picks the one whose name is
            // the MAC; null when there is none, which the tests use to check removal.
            return XElement.Parse(Leaf("GET", "/api/class/opflexIDEp.xml?rsp-subtree=full")).Elements().FirstOrDefault(e => (string)e.Attribute("name") == mac);
        }

        /// <summary>A script run in pwsh with the Hyper-V stand-in module, on this host.</summary>
        public string HyperV(string script)
        {
            // PSModulePath is given as the Hyper-V stub module folder alone, and the store is this
            // host's, so scripts see the same host the agent polls.
            return ApicVmmServiceRun.RunPwsh(script, new Dictionary<string, string>
            {
                { "PSModulePath", Path.Combine(ApicVmmServiceRun.Root, "stubs/HyperV/bin") }, { "CALRANEX_HYPERV_STORE", Store }
            });
        }

        /// <summary>A VM on the APIC switch in a VM network (the port profile SCVMM sets); its MAC.</summary>
        public string NewVm(string name, string vmNetwork)
        {
            // Creates the VM on the APIC switch, writes the VM network into the port feature's
            // ProfileName and adds that feature to the VM's port; the script's last output, the
            // adapter's MAC, is the return value.
            return HyperV("New-VM " + name + " -SwitchName apicVswitch_scvmmDom1 | Out-Null; " +
                "$p = Get-VMSystemSwitchExtensionPortFeature -FeatureId 9940cd46-8b06-43bb-b9d5-93d50381fd56; $p.SettingData.ProfileName = '" + vmNetwork + "'; " +
                "Add-VMSwitchExtensionPortFeature -VMName " + name + " -VMSwitchExtensionFeature $p; (Get-VMNetworkAdapter " + name + ").MacAddress");
        }

        /// <summary>A setting of a feature on the host: of the switch, or of the VM's port.</summary>
        public string Feature(string featureId, string setting, string vm = null)
        {
            // The setting is printed only when the feature exists, so a missing feature or setting
            // comes back as empty output.
            return HyperV("$f = " + (vm == null ? "Get-VMSwitchExtensionSwitchFeature -SwitchName apicVswitch_scvmmDom1" : "Get-VMSwitchExtensionPortFeature -VMName " + vm)
                + " -FeatureId " + featureId + "; if ($f) { $f.SettingData['" + setting + "'] }");
        }

        public void Dispose()
        {
            // Kills the leaf if it is still running, then removes the temporary host directory.
            foreach (Process p in leaf.Where(p => !p.HasExited))
                p.Kill();
            Directory.Delete(dir, true);
        }
    }

    public class HyperVAgentTests : IClassFixture<HyperVAgentRun>
    {
        /// <summary>
        /// Feature IDs read back through Feature: the VM port's VLAN, the switch's opflex scopes
        /// and a port's scope, as the constant names say.
        /// </summary>
        const string VlanFeature = "952c5004-4465-451c-8cb8-fa9ab382b773", ScopeFeature = "cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50", PortScopeFeature = "b21fc3b3-f6b1-4dba-be2b-a2df747a7293";
        readonly HyperVAgentRun agent;

        public HyperVAgentTests(HyperVAgentRun agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void StartFindsTheSwitchAndVtepDiscoversTheLeafAndServesHealth()
        {
            agent.NewHost(true);
            // Runs the real loop until the health status reports CONNECTED, then checks that the
            // leaf holds this host's odev with the seed's VTEP address, the domain and a
            // heartbeat.
            string health = agent.LoopUntilHealth("<State>CONNECTED</State>");
            Assert.Contains("<VtepAddress>127.0.0.1</VtepAddress>", health);
            Assert.Contains("<ILeafAddress>127.0.0.1</ILeafAddress>", health);
            XElement odev = XElement.Parse(agent.Leaf("GET", "/api/mo/opflexp/odev-[" + agent.Fqdn + "].xml")).Elements().Single();
            Assert.Equal("127.0.0.1", (string)odev.Attribute("ip"));
            Assert.Equal("scvmmDom1", (string)odev.Attribute("domName"));
            Assert.NotNull(odev.Attribute("lastHb"));
        }

        [Fact]
        public void NoApicSwitchIsReportedInTheHealthStatus()
        {
            agent.NewHost(false);
            // With an empty host the loop records the missing switch as its last error, and
            // discovery never completes.
            string health = agent.LoopUntilHealth("There is no APIC switch");
            Assert.Contains("<LastRecordedError><ErrorMsg>System.Exception: There is no APIC switch", health);
            Assert.False(VleafClientManager.IsDiscoveryDone());
        }

        [Fact]
        public void VmPortIsAttachedWithTheCompEpPDVlanAndDetachedWhenTheVmGoes()
        {
            agent.NewHost(true);
            string mac = agent.NewVm("web01", HyperVAgentRun.Web);
            // The first poll programs the compEpPD VLAN on the port and attaches; the next ones attach it with that VLAN.
            Assert.True(ApicVmmServiceRun.Until(() => agent.Poll() && (string)agent.IDEp(mac)?.Attribute("encap") == "vlan-101", 60));
            // The VLAN is read back from the VM's port feature on the host, where the agent
            // programmed it.
            Assert.Equal("101", agent.Feature(VlanFeature, "AccessVlanId", "web01"));
            XElement idep = agent.IDEp(mac);
            Assert.Equal(HyperVAgentRun.Web, (string)idep.Attribute("epgPKey"));
            Assert.Equal("web01", (string)idep.Attribute("vmName"));

            // Removing the VM is enough: one poll notices it is gone, and the leaf's IDEp
            // disappears.
            agent.HyperV("Remove-VM web01 -Force");
            Assert.True(agent.Poll());
            Assert.Null(agent.IDEp(mac));
        }

        [Fact]
        public void ReconcileRemovesIDEpsTheHostLacksAndSyncsOpflexScopesToTheSwitch()
        {
            agent.NewHost(true);
            string mac = agent.NewVm("app01", HyperVAgentRun.Web);
            Assert.True(ApicVmmServiceRun.Until(() => agent.Poll() && (string)agent.IDEp(mac)?.Attribute("encap") == "vlan-101", 60));
            // An IDEp the leaf holds for a MAC that no VM on this host has.
            string stray = "opflexp/hv-[" + agent.Fqdn + "]/idep-[00155DFFFF01]";
            agent.Leaf("POST", "/api/mo/" + stray + ".xml", "<opflexIDEp dn='" + stray + "' name='00155DFFFF01' containerName='" + agent.Fqdn + "' encap='vlan-101' encapMode='regular'/>");
            // The leaf puts the VM's endpoint in opflex scope 7.
            string scope = "comp/prov-Microsoft/ctrlr-[scvmmDom1]-scvmm01/scopecont-7";
            agent.Leaf("POST", "/api/mo/" + scope + ".xml", "<opflexScopeCont dn='" + scope + "' lastUpdateTs='1'/>");
            string idep = "opflexp/hv-[" + agent.Fqdn + "]/idep-[" + mac + "]";
            // Ties the VM's own IDEp to scope container 7 on the leaf; the reconcile below copies
            // that scope to the switch and to the VM's port.
            agent.Leaf("POST", "/api/mo/" + idep + ".xml", "<opflexIDEp dn='" + idep + "'><opflexIDEpScopeCont><opflexIDEpScope scopeContDn='" + scope + "'/></opflexIDEpScopeCont></opflexIDEp>");

            // Without SyncDue the poll would skip both reconciliations until their intervals pass.
            agent.SyncDue();
            Assert.True(agent.Poll());
            Assert.Null(agent.IDEp("00155DFFFF01"));
            Assert.NotNull(agent.IDEp(mac));
            Assert.Equal("7", agent.Feature(ScopeFeature, "scopeid"));
            // ScopeValArray holds bytes, so pwsh hands them back as base64 and the test decodes
            // them to find the container's lastUpdateTs.
            Assert.Contains("lastUpdateTs=\"1\"", Encoding.UTF8.GetString(Convert.FromBase64String(agent.HyperV(
                "[Convert]::ToBase64String((Get-VMSwitchExtensionSwitchFeature -SwitchName apicVswitch_scvmmDom1 -FeatureId " + ScopeFeature + ").SettingData['ScopeValArray'])"))));
            Assert.Equal("7", agent.Feature(PortScopeFeature, "scopeid", "app01"));

            // The leaf drops the scope container: the switch drops it too.
            agent.Leaf("DELETE", "/api/mo/" + scope + ".xml");
            agent.SyncDue();
            Assert.True(agent.Poll());
            // Once the container is gone, the switch's scopeid comes back empty, which is
            // Feature's answer for a missing setting.
            Assert.Equal("", agent.Feature(ScopeFeature, "scopeid"));
        }
    }
}
