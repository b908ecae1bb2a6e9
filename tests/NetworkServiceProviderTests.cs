/*
 * Drives the network-service provider through the SCVMM stub's cmdlets in pwsh and checks the text
 * they print. Every script starts with Setup, which imports the module, finds the configuration
 * provider and a host group, creates the APICUser run-as account when absent and wraps the
 * provider in $p. Add builds an Add-SCNetworkService call whose verbose stream is turned into
 * output, so each assertion searches one string. The last test adds the service through
 * IfcProxyCore instead and then uses pwsh to read and alter what it left in the fixture's store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.Api;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>
    /// The network-service provider (007) as SCVMM loads it: Add/Set/Read-SCNetworkService of the SCVMM stand-in import the
    /// provider module its configuration provider names and call the provider's cmdlets, in pwsh and through 002's
    /// IfcProxyCore.EnableACISwitchExtension.
    /// </summary>
    public class NetworkServiceProviderTests : IClassFixture<ScvmmStandIn>
    {
        const string Guid1 = "9c4e2b17-5d3a-4f86-a1e0-6b8d7c2f5a34";
        /// <summary>
        /// Bar-separated KEY=VALUE pairs; the first test checks that each one comes back as a
        /// switch extension feature property, and GUID and TIMESTAMP as the opened connection's
        /// fields.
        /// </summary>
        const string Connection = "GUID=" + Guid1 + "|VMMDOMAIN=Dom9|VMMCTRLR=ctrl9|HOSTORIP=vmm9|ROOTCONT=Cloud9|ANYCASTIP=10.0.0.32|NONENGLISH=0|TIMESTAMP=133000000000000000";
        /// <summary>
        /// Looking the account up first lets a later script on the same store reuse it instead of
        /// adding another.
        /// </summary>
        const string Setup = "Import-Module virtualmachinemanager; $cp = Get-SCConfigurationProvider -Name 'Calranex ACI Network Manager provider'; "
            + "$ra = Get-SCRunAsAccount APICUser; if (!$ra) { $ra = New-SCRunAsAccount -Name APICUser -Credential ([pscredential]::new('APICUser', (ConvertTo-SecureString x -AsPlainText -Force))) }; "
            + "$hg = Get-SCVMHostGroup | select -First 1; $p = [VirtualMachineManagerStandIn.NetworkServiceProvider]::new($cp); ";
        readonly ScvmmStandIn scvmm;

        public NetworkServiceProviderTests(ScvmmStandIn scvmm)
        {
            this.scvmm = scvmm;
        }

        static string Root
        {
            // Three levels above the test binaries' directory is the root where the stubs folder
            // is found.
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../..")); }
        }

        // A script run in pwsh with the SCVMM stand-in's modules on the module path, on the fixture's store; output and errors.
        static string Ps(string script)
        {
            // Plain-text rendering keeps ANSI colour codes out of the output the tests search.
            return ApicVmmServiceRun.RunPwsh("$PSStyle.OutputRendering = 'PlainText'; " + Setup + script,
                new Dictionary<string, string> { { "PSModulePath", Path.Combine(Root, "stubs/VirtualMachineManager/bin") } });
        }

        static string Add(string name, string connection)
        {
            // 4>&1 merges the verbose stream into output and each record is turned into a string;
            // the trailing semicolon lets callers append more statements.
            return "Add-SCNetworkService -Name " + name + " -VMHostGroup $hg -ConfigurationProvider $cp -RunAsAccount $ra -ConnectionString '" + connection + "' -Verbose 4>&1 | % { \"$_\" }; ";
        }

        [Fact]
        public void AddingTheServiceOpensTheConnectionStringAndClosesIt()
        {
            // Open is called with the same string the service was added with, and Close must
            // return the very connection object it was given.
            string output = Ps(Add("APIC_Open", Connection)
                + "$m = Get-SCVirtualSwitchExtensionManager APIC_Open; (Get-SCVirtualSwitchExtension -VirtualSwitchExtensionManager $m).FeatureProperties | % { $_.Name + '=' + $_.Value }; "
                + "$c = $p.Open('" + Connection + "'); 'open ' + $c.GetType().Name + ' ' + $c.SwitchExtensionID + ' ' + $c.TimeStamp; 'closed ' + [object]::ReferenceEquals($c, $p.Close($c))");
            foreach (string property in new[] { "VMMDomain=Dom9", "VMMCtrlr=ctrl9", "VMMCtrlrHostOrIP=vmm9", "VmmRootContrainer=Cloud9", "AnyCastIP=10.0.0.32", "NonEnglish=0" })
                Assert.Contains(property, output);
            Assert.Contains("open APICConnection " + Guid1 + " 133000000000000000", output);
            Assert.Contains("closed True", output);
        }

        [Fact]
        public void ServiceKeepsWhatTheGetCmdletsAnswer()
        {
            string output = Ps(Add("APIC_Get", Connection)
                + "Get-SCNetworkService APIC_Get | % { 'service ' + $_.Manufacturer + '|' + $_.Model + '|' + $_.Version }; "
                + "Get-SCVirtualSwitchExtension -VirtualSwitchExtensionManager (Get-SCVirtualSwitchExtensionManager APIC_Get) | % { 'extension ' + $_.Name + '|' + $_.DriverNetCfgInstanceId }; "
                + "$s = Get-SCNetworkService APIC_Get; Set-SCNetworkService -NetworkService $s -ConnectionString 'VMMDOMAIN=Dom9' | % { 'without guid ' + $_.Manufacturer + '|' }");
            // This summary line comes from the verbose output of adding the service.
            Assert.Contains("1 switch extension(s), 0 logical network(s), 0 VM network(s), 0 uplink and 0 virtual port profile(s)", output);
            Assert.Contains("service Calranex Systems, Inc.|APIC|1.0", output);
            Assert.Contains("extension Calranex ACI Virtual Switch Filter|5bf5f809-67e3-403d-9a90-d924e1927213", output);
            // Without a switch extension GUID the provider reports no system information.
            Assert.Contains("without guid |", output);
        }

        [Fact]
        public void MutatingOperationsCanBeCalledAndAnswerNothing()
        {
            // Each operation is called through $p.Call with its parameter table, and the Count of
            // its result is printed as Name=Count for the asserts below.
            string output = Ps("$c = $p.Open('" + Connection + "'); $g = [guid]::NewGuid(); $n = [Microsoft.SystemCenter.NetworkService.VMNetwork]::new(); "
                + "$calls = [ordered]@{ NewVMNetwork = @{ VMSubnetName = 's'; VMNetworkName = 'n'; LogicalNetworkDefinitionId = $g }; UpdateVMNetwork = @{ VMNetworks = @($n) }; "
                + "PublishVMNetwork = @{ OperationType = 'Create'; VMNetwork = $n }; UpdateLogicalNetwork = @{}; AddVMSubnet = @{ Name = 's'; VMNetworkId = $g; LogicalNetworkDefinitionId = $g }; "
                + "RemoveVMSubnet = @{ VMSubnetId = $g }; AddIPAddressPool = @{ VMSubnetId = $g; Name = 'p'; IPAddressSubnet = '10.0.0.0/24'; AddressRangeStart = '10.0.0.10'; AddressRangeEnd = '10.0.0.20' }; "
                + "SetIPAddressPool = @{ IPAddressPoolId = $g }; RemoveIPAddressPool = @{ IPAddressPoolId = $g } }; "
                + "foreach ($op in $calls.Keys) { $op + '=' + $p.Call($op, $c, $calls[$op]).Count }; $null = $p.Close($c)");
            foreach (string op in new[] { "NewVMNetwork", "UpdateVMNetwork", "PublishVMNetwork", "UpdateLogicalNetwork", "AddVMSubnet", "RemoveVMSubnet", "AddIPAddressPool", "SetIPAddressPool", "RemoveIPAddressPool" })
                Assert.Contains(op + "=0", output);
            // Exception text in the output would show that a call failed even though its count was
            // printed.
            Assert.DoesNotContain("Exception", output);
        }

        [Fact]
        public void MalformedConnectionStringIsRefusedAndAddsNothing()
        {
            // The catch turns the refusal into output, and counting the services by name
            // afterwards shows that nothing was left behind.
            string output = Ps("try { " + Add("APIC_Bad", Connection.Replace(Guid1, "not-a-guid")) + " } catch { 'refused: ' + $_ }; 'services ' + @(Get-SCNetworkService APIC_Bad).Count");
            Assert.Contains("refused: The network service provider failed in OpenDeviceConnection: Unrecognized Guid format", output);
            Assert.Contains("services 0", output);
        }

        [Fact]
        public void EnablingTheSwitchExtensionAddsTheServiceThroughTheProvider()
        {
            // The domain points at the fixture's SCVMM server and cloud; adding the logical switch
            // through UpdateConfig is what leaves the APIC_Dom1 service that the script below
            // reads.
            var domain = new VmmDomain("Dom1", "1", scvmm.Proxy.GetVMMServerInfo().Name, "u1", scvmm.Proxy, false, "") { ScvmmCloud = ScvmmStandIn.Cloud };
            var update = new SCVMMConfigUpdate();
            update.LogicalSwsToAdd.Add(new SCVMMLogicalSwitchConfig { Name = "apicVswitch_Dom1", vmmDomName = "Dom1", Description = "ACI", LacpModeEnable = SCVMMLacpMode.Active });
            string message;
            scvmm.Proxy.UpdateConfig(update, domain, out message);
            // An empty message is how UpdateConfig reports that nothing went wrong.
            Assert.Equal("", message);

            string output = Ps("Get-SCNetworkService APIC_Dom1 | % { 'service ' + $_.Manufacturer + ' ' + $_.ConnectionString }; "
                + "(Get-SCLogicalSwitch apicVswitch_Dom1).VirtualSwitchExtensions | % { 'extension ' + $_.Name + ' ' + (($_.FeatureProperties | % { $_.Name + '=' + $_.Value }) -join ',') }");
            Assert.Contains("service Calranex Systems, Inc. GUID=", output);
            Assert.Contains("extension Calranex ACI Virtual Switch Filter VMMDomain=Dom1,VMMCtrlr=", output);

            // A service whose NONENGLISH no longer matches is changed and read again through the provider.
            string nonEnglish = Calranex.ACI.Utils.Logger.Logger.GetApicNonEnglishSupport(), other = nonEnglish == "1" ? "0" : "1";
            Ps("$s = Get-SCNetworkService APIC_Dom1; $null = Set-SCNetworkService -NetworkService $s -ConnectionString ($s.ConnectionString -replace 'NONENGLISH=.', 'NONENGLISH=" + other + "')");
            update = new SCVMMConfigUpdate();
            // This second update only asks for the switch extension; afterwards both the
            // connection string and the extension's NonEnglish property are back at the logger's
            // value.
            update.LogicalSwExtsToAdd.Add(new SCVMMLogicalSwitchConfig { Name = "apicVswitch_Dom1", vmmDomName = "Dom1" });
            scvmm.Proxy.UpdateConfig(update, domain, out message);
            output = Ps("(Get-SCNetworkService APIC_Dom1).ConnectionString; (Get-SCLogicalSwitch apicVswitch_Dom1).VirtualSwitchExtensions.FeatureProperties | ? Name -eq NonEnglish | % { 'extension ' + $_.Value }");
            Assert.Contains("NONENGLISH=" + nonEnglish, output);
            Assert.Contains("extension " + nonEnglish, output);
        }
    }
}
