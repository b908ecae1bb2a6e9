/*
 * Runs the WAP PowerShell module end to end. WapRun writes a seed XML with WAP's admin, the tenant
 * user, its plan and two subscriptions, starts the WAP process over HTTPS from that seed and the
 * site address, and adds two EPGs through the provider's client. Each test builds a pwsh script,
 * runs it through Ps in a new pwsh process, and checks the printed lines, the WAP request log and
 * what APIC returns through Site.Apic. The fixture is shared by the whole class, so objects and
 * plan changes made by one test remain visible to the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>The WAP stand-in over HTTPS on a free port, its certificate trusted by pwsh through SSL_CERT_FILE, with the
    /// resource provider site (and its APIC and SCVMM stand-ins) registered as ACI; the 003 module imported into pwsh 7.6.10.</summary>
    public class WapRun : IDisposable
    {
        /// <summary>
        /// Owned by another user in the seed; the tenant's subscription listing must not include
        /// it.
        /// </summary>
        public const string OtherSubscription = "0e9f8a7b-6c5d-4e3f-a2b1-c0d9e8f7a6b5";
        /// <summary>
        /// Logs in with the admin credentials written to the seed; each Ps call starts a new pwsh,
        /// so every admin script has to begin with this prefix.
        /// </summary>
        public const string AdminLogin = "$p = ConvertTo-SecureString 'wap-admin-pass' -AsPlainText -Force; Set-ACIWAPAdminLogin -WapServer $wap -Domain CALRANEX -Username wapadmin -Password $p; ";
        /// <summary>
        /// Logs in as the site's tenant account with the seed's password and sets $sub, which later
        /// scripts pass as the subscription id.
        /// </summary>
        public const string TenantLogin = "$p = ConvertTo-SecureString 'tenant-pass' -AsPlainText -Force; Set-ACIWAPLogin -WapServer $wap -Username " + ResourceProviderSite.Account + " -Password $p; "
            + "$sub = '" + ResourceProviderSite.Subscription + "'; ";
        /// <summary>
        /// Holds the seed, the WAP certificate and pwsh's cache; the GUID keeps directories of
        /// separate runs apart, and Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "wap-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Output lines of the WAP process, handed to StartStandIn; tests search them for "METHOD
        /// path -&gt; status" entries.
        /// </summary>
        readonly List<string> wapLog = new List<string>();
        /// <summary>
        /// Processes started for this run; Dispose kills any that are still running.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Wap is the address StartStandIn returns, set as $wap in every script; Certificate is the
        /// PEM path Ps passes as SSL_CERT_FILE.
        /// </summary>
        public string Wap, Certificate;
        public ResourceProviderSite Site;

        public WapRun()
        {
            // On any failure Dispose cleans up what was already started before rethrowing, since a
            // constructor that throws leaves no instance for anyone to dispose.
            try
            {
                Directory.CreateDirectory(dir);
                Certificate = Path.Combine(dir, "wap.pem");
                // Created before WAP starts, because the WAP arguments need Site.SiteAddress.
                Site = new ResourceProviderSite();
                // WAP's side of the site's tenant: the user, the subscription and its plan; and another tenant's subscription.
                string seed = Path.Combine(dir, "seed.xml");
                // The plan's ACI quota carries the plan itself as JSON under the aciPlanData key,
                // naming the site's cloud as its VmmDomain.
                new XElement("wap", new XElement("admin", new XAttribute("domain", "CALRANEX"), new XAttribute("user", "wapadmin"), new XAttribute("password", "wap-admin-pass")),
                    new XElement("tenant", new XAttribute("user", ResourceProviderSite.Account), new XAttribute("password", "tenant-pass")),
                    new XElement("plan", new XAttribute("id", ResourceProviderSite.Plan), new XElement("service", new XAttribute("name", "ACI"), new XElement("quota", new XAttribute("key", "aciPlanData"),
                        new XAttribute("value", "{\"ID\":\"" + ResourceProviderSite.Plan + "\",\"VmmDomain\":\"" + ResourceProviderSite.Cloud + "\",\"MapApicTenant\":false}")))),
                    new XElement("subscription", new XAttribute("id", ResourceProviderSite.Subscription), new XAttribute("name", "tenant"), new XAttribute("plan", ResourceProviderSite.Plan), new XAttribute("owner", ResourceProviderSite.Account)),
                    new XElement("subscription", new XAttribute("id", OtherSubscription), new XAttribute("name", "other"), new XAttribute("plan", "Bronze"), new XAttribute("owner", "other@calranex.local"))).Save(seed);
                // Port argument 0 lets the WAP process take a free port; it also receives the
                // seed, the path where it writes its certificate, and the site to register under
                // the name ACI with the given credentials.
                Wap = ApicVmmServiceRun.StartStandIn(new ProcessStartInfo("dotnet", Path.Combine(ApicVmmServiceRun.Root, "stubs/Wap/bin/Debug/Wap.dll") + " 0 " + seed + " " + Certificate + " ACI " + Site.SiteAddress + " aciAdmin aciAdmin"), processes, wapLog);
                // Two networks of the tenant for the contract and services jobs (the provider lists them once its policy worker has run).
                foreach (string name in new[] { "Web", "Db" })
                    Site.Client.AddEndPointGroup(ResourceProviderSite.Subscription, new EndPointGroup { Name = name, SubscriptionId = ResourceProviderSite.Subscription,
                        AccountName = ResourceProviderSite.Account, PlanId = ResourceProviderSite.Plan }).Wait();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>A script run in a new pwsh with the 003 module imported and $wap set; its output and errors.</summary>
        public string Ps(string script)
        {
            // The module is loaded from the Debug build output under Root, so that project must be
            // built before these tests run.
            string module = Path.Combine(ApicVmmServiceRun.Root, "Calranex.ACI.WAP.Powershell/bin/Debug/Calranex.ACI.WAP.Powershell.psd1");
            // Plain-text rendering keeps ANSI colour codes out of the compared output and the
            // progress setting keeps progress records out; $wap is defined ahead of the script so
            // every cmdlet can use -WapServer $wap.
            script = "$PSStyle.OutputRendering = 'PlainText'; $ProgressPreference = 'SilentlyContinue'; Import-Module '" + module + "'; $wap = '" + Wap + "'; " + script;
            // pwsh's startup cache of its own (XDG_CACHE_HOME): pwsh processes of other runs writing the shared one at once can leave it unreadable.
            return ApicVmmServiceRun.RunPwsh(script, new Dictionary<string, string> { { "SSL_CERT_FILE", Certificate }, { "XDG_CACHE_HOME", dir } }, dir);
        }

        public string WapLog()
        {
            // Locks the list itself before joining, so a snapshot is taken while no other holder
            // of the lock changes it.
            lock (wapLog) return string.Join("\n", wapLog);
        }

        public void Dispose()
        {
            // Also handles a partly built run: exited processes are skipped, Site may still be
            // null and a failed directory delete is ignored, so the constructor's catch can call
            // it.
            foreach (Process p in processes.Where(p => !p.HasExited))
                p.Kill();
            if (Site != null)
                Site.Dispose();
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same WapRun, created before the first test
    /// and disposed after the last.
    /// </summary>
    public class WapPowerShellTests : IClassFixture<WapRun>
    {
        readonly WapRun run;

        public WapPowerShellTests(WapRun run)
        {
            this.run = run;
        }

        [Fact]
        public void TenantLoginListsOnlyTheSubscriptionsOfTheUser()
        {
            // Assert.Equal on the whole output means the user's single subscription is the only
            // line, so OtherSubscription must be absent.
            string output = run.Ps(WapRun.TenantLogin + "Get-ACIWAPSubscriptions | % { 'sub ' + $_.SubscriptionID + '|' + $_.PlanId }");
            Assert.Equal("sub " + ResourceProviderSite.Subscription + "|" + ResourceProviderSite.Plan, output);
            // Shows the login went through WAP's WS-Trust username endpoint and got a 200.
            Assert.Contains("POST /wstrust/issue/usernamemixed -> 200", run.WapLog());

            // With a wrong password Set-ACIWAPLogin reports an error and the following cmdlet
            // fails with the module's no-connection message.
            output = run.Ps("$p = ConvertTo-SecureString 'wrong' -AsPlainText -Force; Set-ACIWAPLogin -WapServer $wap -Username " + ResourceProviderSite.Account + " -Password $p; Get-ACIWAPSubscriptions");
            Assert.Contains("Set-ACIWAPLogin:", output);
            Assert.Contains("Failed to find a connection to WAP Tenant API", output);
        }

        /// <summary>Waits (in pwsh) until the provider lists the EPG, which it does once its policy worker has read APIC.</summary>
        public const string UntilListed = "for ($i = 0; $i -lt 90 -and -not (Get-ACIWAPEndpointGroups -SubscriptionId $sub | ? Name -eq '{0}'); $i++) {{ Start-Sleep 2 }}; ";

        [Fact]
        public void EndpointGroupsAreAddedListedAndRemovedThroughWap()
        {
            // APIC path of the EPG the script creates, under the subscription's tenant and the
            // default application profile.
            string epg = "mo/uni/tn-" + ResourceProviderSite.Subscription + "/ap-default/epg-App.xml";
            // Only SubscriptionId and Name are given; the listing must show the provider filled
            // BDName as vpcDefault.
            string output = run.Ps(WapRun.TenantLogin + "Add-ACIWAPEndpointGroup -Epg ([Calranex.ACI.WAP.ApiClient.DataContracts.EndPointGroup]@{ SubscriptionId = $sub; Name = 'App' }); "
                + string.Format(UntilListed, "App") + "Get-ACIWAPEndpointGroups | % { 'epg ' + $_.Name + ' ' + $_.BDName }; Get-ACIWAPEndpoints -SubscriptionId $sub | % { 'endpoint ' + $_.Name }");
            Assert.Contains("epg App vpcDefault", output);
            // The new EPG has no endpoints, so no "endpoint" line may be printed.
            Assert.DoesNotContain("endpoint", output);
            // fvAEPg in APIC's reply shows the EPG object exists there.
            Assert.Contains("fvAEPg", run.Site.Apic("GET", epg));

            // The object passed to Remove is read back from the listing, so it carries the fields
            // the provider reports.
            output = run.Ps(WapRun.TenantLogin + "Remove-ACIWAPEndpointGroup -Epg (Get-ACIWAPEndpointGroups -SubscriptionId $sub | ? Name -eq App)");
            // A successful removal prints nothing.
            Assert.Equal("", output);
            Assert.DoesNotContain("fvAEPg", run.Site.Apic("GET", epg));
        }

        [Fact]
        public void VrfsBridgeDomainsAndSubnetsThroughWap()
        {
            // Namespace prefix used to cast pwsh hashtables to the data contracts.
            const string Dc = "Calranex.ACI.WAP.ApiClient.DataContracts.";
            // $ctx and $bd are built by hand with their APIC DNs in __PATH; the prefix is repeated
            // in the removal script because each Ps runs in a new pwsh.
            string tn = "uni/tn-" + ResourceProviderSite.Subscription, objects = "$tn = 'uni/tn-' + $sub; "
                + "$ctx = [" + Dc + "Ctx]@{ Name = 'Vrf2'; SubscriptionId = $sub; PlanId = '" + ResourceProviderSite.Plan + "'; __PATH = \"$tn/ctx-Vrf2\" }; "
                + "$bd = [" + Dc + "BD]@{ Name = 'Bd2'; SubscriptionId = $sub; PlanId = '" + ResourceProviderSite.Plan + "'; __PATH = \"$tn/BD-Bd2\" }; ";
            // Add-ACIWAPBD gives Bd2 its first subnet and Set-ACIWAPBDSubnets adds a second, so
            // both must show up for the BD and for the whole tenant.
            string output = run.Ps(WapRun.TenantLogin + objects + "Add-ACIWAPTenantCtx -SubscriptionId $sub -ContextName Vrf2; "
                + "Add-ACIWAPBD -SubscriptionId $sub -TenantCtx $ctx -BDName Bd2 -BDSubnet 10.40.1.1/24; "
                + "Set-ACIWAPBDSubnets -SubscriptionId $sub -Subnet ([" + Dc + "BDSubnet]@{ BDName = 'Bd2'; Ctx = 'Vrf2'; Subnet = '10.41.1.1/24'; BdDn = $bd.__PATH }); "
                + "Get-ACIWAPBDSubnets -SubscriptionId $sub | % { 'subnet ' + $_.BDName + ' ' + $_.Subnet }; "
                + "Get-ACIWAPBDSubnets -SubscriptionId $sub -TenantBd $bd | % { 'bd subnet ' + $_.Subnet }; Get-ACIWAPTenantCtx -SubscriptionId $sub | % { 'vrf ' + $_.Name }; "
                + "Get-ACIWAPBDs -SubscriptionId $sub | % { 'bd ' + $_.Name }; Get-ACIWAPBDs -SubscriptionId $sub -TenantCtx $ctx | % { 'vrf bd ' + $_.Name + ' ' + $_.SubnetGatewayList.Count }");
            // Trimming lets whole lines be compared whatever whitespace surrounds them.
            var lines = output.Split('\n').Select(l => l.Trim()).ToList();
            // The output is the failure message, so a missing line shows everything the script
            // printed.
            Assert.True(new[] { "Tenant context 'Vrf2' added successfully.", "subnet Bd2 10.40.1.1/24", "subnet Bd2 10.41.1.1/24", "bd subnet 10.40.1.1/24", "bd subnet 10.41.1.1/24",
                "vrf Vrf2", "bd Bd2", "vrf bd Bd2 2" }.All(lines.Contains), output);
            // Exactly two lines for the BD: a repeated subnet would pass the Contains check above
            // but fail here.
            Assert.Equal(2, lines.Count(l => l.StartsWith("bd subnet ")));
            // tnFvCtxName among Bd2's children shows the BD is tied to Vrf2 on APIC.
            Assert.Contains("tnFvCtxName=\"Vrf2\"", run.Site.Apic("GET", "mo/" + tn + "/BD-Bd2.xml?rsp-subtree=children"));

            // The BD is removed before its VRF.
            output = run.Ps(WapRun.TenantLogin + objects + "Remove-ACIWAPBD -SubscriptionId $sub -TenantBD $bd; Remove-ACIWAPTenantCtx -SubscriptionId $sub -TenantContext $ctx");
            // Only the context removal prints a message; Remove-ACIWAPBD prints nothing.
            Assert.Equal("Tenant context 'Vrf2' removed successfully.", output);
            // Neither the VRF nor the BD may remain among the tenant's children.
            string children = run.Site.Apic("GET", "mo/" + tn + ".xml?query-target=children");
            Assert.DoesNotContain("Vrf2", children);
            Assert.DoesNotContain("Bd2", children);
        }

        [Fact]
        public void ContractsSharedServicesAndTheTenantPlanThroughWap()
        {
            const string Dc = "Calranex.ACI.WAP.ApiClient.DataContracts.";
            // Waits for both fixture EPGs first, since the contract and shared service refer to
            // them by name.
            string output = run.Ps(WapRun.TenantLogin + string.Format(UntilListed, "Web") + string.Format(UntilListed, "Db")
                + "Set-ACIWAPStatelessFirewall -SubscriptionId $sub -Contract ([" + Dc + "ACIContractEntry]@{ FromEpgName = 'Web'; ToEpgName = 'Db'; Protocol = '6'; dFromPort = '80'; dToPort = '80' }); "
                + "Get-ACIWAPStatelessFirewall -SubscriptionId $sub | % { 'contract ' + $_.Name + ' ' + $_.Protocol }; "
                + "Set-ACIWAPTenantSharedService -SubscriptionId $sub -SharedSvc ([" + Dc + "ACISharedServiceContractEntry]@{ ContractName = 'Svc1'; Description = 'web'; ToEpgName = 'Web'; Protocol = '6'; dFromPort = '443'; dToPort = '443' }); "
                + "Get-ACIWAPTenantSharedService -SubscriptionId $sub | % { 'shared ' + $_.Name + ' ' + $_.Type }; "
                + "Set-ACIWAPAclForSharedService -SubscriptionId $sub -ServiceName Svc1 -AciContract ([" + Dc + "ACIContractEntry]@{ FromEpgName = 'external'; ToEpgName = 'Web'; Protocol = 'tcp'; dFromPort = '8443'; dToPort = '8443' }); "
                + "Get-ACIWAPAclForSharedService -SubscriptionId $sub -Service Svc1 | % { 'acl ' + $_.Protocol + ' ' + $_.dFromPort }; "
                + "Get-ACIWAPConsumersForSharedService -SubscriptionId $sub -ServiceName Svc1 | % { 'consumer ' + $_.Name }; "
                + "$plan = Get-ACIWAPTenantPlan -SubscriptionId $sub; 'tenant plan ' + $plan.PlanId + ' ' + $plan.IsVpcEnabled; Set-ACIWAPUpdateShareServiceConsumption -SubscriptionId $sub -Plan $plan");
            var lines = output.Split('\n').Select(l => l.Trim()).ToList();
            // The contract was sent with protocol '6' and ports 80 to 80 and must come back named
            // Web_Db_tcp_80_80 with protocol tcp.
            Assert.True(new[] { "contract Web_Db_tcp_80_80 tcp", "shared Svc1 Provider", "acl tcp 8443", "tenant plan " + ResourceProviderSite.Plan + " True" }.All(lines.Contains), output);
            // Svc1 has no consumers yet, so no consumer line is printed.
            Assert.DoesNotContain("consumer", output);
            // "rror" matches both "Error" and "error".
            Assert.DoesNotContain("rror", output);
            // vzBrCP at brc-Svc1 shows the shared service exists as a contract in the tenant on
            // APIC.
            Assert.Contains("vzBrCP", run.Site.Apic("GET", "mo/uni/tn-" + ResourceProviderSite.Subscription + "/brc-Svc1.xml"));
        }

        [Fact]
        public void EpgServicesNatRulesVirtualServersAndLBConfigurationThroughWap()
        {
            const string Dc = "Calranex.ACI.WAP.ApiClient.DataContracts.";
            // The plan gets the services resource pool (as the WAP admin gives it), keeping its shared service.
            string output = run.Ps(WapRun.AdminLogin + "Set-ACIWAPPlan -Plan ([" + Dc + "ACIPlan]@{ ID = '" + ResourceProviderSite.Plan + "'; VmmDomain = '" + ResourceProviderSite.Cloud
                + "'; IsVpcEnabled = $true; maxEPGAllowed = 10; maxBDAllowed = 10; maxCtxAllowed = 10; maxPublicIPAllowed = 4; L4L7ServicesPool = 'uni/tn-common/svcs-Pool1'; "
                + "LbDeviceID = 'uni/tn-common/lDevVip-F5-LB1'; LbVipRange = '10.1.1.10-10.1.1.50'; "
                + "SharedServices = [System.Collections.Generic.List[" + Dc + "SharedService]]@([" + Dc + "SharedService]@{ ContractDn = 'uni/tn-common/brc-WebSvc'; Description = 'web' }) }); "
                + WapRun.TenantLogin + string.Format(UntilListed, "Web") + "$web = Get-ACIWAPEndpointGroups -SubscriptionId $sub | ? Name -eq Web; "
                + "Set-ACIWAPEPGServices -EndpointGroup $web -EPGExtInfo ([" + Dc + "EPGExtInfo]@{ Tenant = $sub; App = 'default'; Epg = 'Web'; ServicesMode = 'LB' }); "
                + "Get-ACIWAPEPGServices -EndpointGroup $web | % { 'services ' + $_.ServicesMode }; "
                + "Add-ACIWAPSvcNATRule -EndpointGroup $web -NATRule ([" + Dc + "EPG_NAT_Rule]@{ RuleName = 'ssh'; Protocol = 'tcp'; SourcePort = '2222'; DestIP = '10.0.0.5'; DestPort = '22' }); "
                + "@(Get-ACIWAPSvcNATRule -EndpointGroup $web).Count | % { 'nat rules ' + $_ }; "
                + "Remove-ACIWAPSvcNATRule -EndpointGroup $web -NATRule ([" + Dc + "EPG_NAT_Rule]@{ RuleName = 'ssh'; Protocol = 'tcp'; SourcePort = '2222'; DestIP = '10.0.0.5'; DestPort = '22' }); "
                + "@(Get-ACIWAPSvcNATRule -EndpointGroup $web).Count | % { 'nat rules after ' + $_ }; "
                + "Set-ACIWAPLBConfiguration -SubscriptionId $sub -Config ([" + Dc + "LBConfiguration]@{ Name = 'cfg1'; TenantName = $sub; ApName = 'default'; EpgName = 'Web'; Vip = '10.1.1.20'; Port = '80'; Protocol = 'tcp'; Act = 'add' }); "
                + "Add-ACIWAPSvcLBVirtualServer -EndpointGroup $web -VirtualServer ([" + Dc + "LBConfiguration]@{ Name = 'vs1'; Vip = '10.1.1.10'; Port = '80'; SvrPort = '8080'; Protocol = 'tcp'; Method = 'RoundRobin'; "
                + "Dips = [System.Collections.Generic.List[string]]@('10.0.0.5') }); Get-ACIWAPSvcLBVirtualServer -EndpointGroup $web | % { 'vs ' + $_.Name + ' ' + $_.Port }; "
                + "'lb configurations ' + @(Get-ACIWAPLBConfiguration -SubscriptionId $sub).Count");
            // Trimmed so lines compare regardless of surrounding whitespace.
            var lines = output.Split('\n').Select(l => l.Trim()).ToList();
            // The plan's load balancer is managed by APIC: the provider lists only the configurations it manages itself.
            Assert.True(new[] { "services lb", "nat rules 1", "nat rules after 0", "vs vs1 80", "lb configurations 0" }.All(lines.Contains), output);
            Assert.DoesNotContain("rror", output);
            string web = run.Site.Apic("GET", "mo/uni/tn-" + ResourceProviderSite.Subscription + "/ap-default/epg-Web.xml?rsp-subtree=full");
            // nodeType LB and the VIP value in Web's subtree show the LB service and virtual
            // server were applied on APIC.
            Assert.Contains("nodeType=\"LB\"", web);
            Assert.Contains("value=\"10.1.1.10\"", web);
            // F5-LB1 is the last part of the plan's LbDeviceID, so the tenant's children must
            // reference that device.
            Assert.Contains("graphNameOrLbl=\"F5-LB1\"", run.Site.Apic("GET", "mo/uni/tn-" + ResourceProviderSite.Subscription + ".xml?query-target=children"));

            // A new pwsh, so $web has to be looked up again before removing the virtual server.
            output = run.Ps(WapRun.TenantLogin + "$web = Get-ACIWAPEndpointGroups -SubscriptionId $sub | ? Name -eq Web; "
                + "Remove-ACIWAPSvcLBVirtualServer -EndpointGroup $web -VirtualServer ([" + Dc + "LBConfiguration]@{ Name = 'vs1'; Vip = '10.1.1.10'; Port = '80'; Protocol = 'tcp' }); "
                + "'vs after ' + @(Get-ACIWAPSvcLBVirtualServer -EndpointGroup $web).Count");
            Assert.Equal("vs after 0", output);
            // The VIP must be gone from Web's subtree once the virtual server is removed.
            Assert.DoesNotContain("value=\"10.1.1.10\"", run.Site.Apic("GET", "mo/uni/tn-" + ResourceProviderSite.Subscription + "/ap-default/epg-Web.xml?rsp-subtree=full"));

            // A public IP of the services pool for an EPG in a VRF of the tenant's own
            string pub = "$pub = [" + Dc + "EndPointGroup]@{ SubscriptionId = $sub; TenantName = $sub; ApName = 'default'; Name = 'Pub' }; ";
            // VRF, BD and EPG are created first so Pub sits in PubVrf, which the listing must
            // report with the granted address.
            output = run.Ps(WapRun.TenantLogin + pub + "Add-ACIWAPTenantCtx -SubscriptionId $sub -ContextName PubVrf; "
                + "Add-ACIWAPBD -SubscriptionId $sub -TenantCtx ([" + Dc + "Ctx]@{ Name = 'PubVrf'; __PATH = \"uni/tn-$sub/ctx-PubVrf\" }) -BDName PubBd -BDSubnet 10.42.1.1/24; "
                + "Add-ACIWAPEndpointGroup -Epg ([" + Dc + "EndPointGroup]@{ SubscriptionId = $sub; Name = 'Pub'; BDName = 'PubBd'; Subnet = '10.42.1.1/24' }); "
                + "Grant-ACIWAPSvcPublicIPAddress -EndpointGroup $pub; Get-ACIWAPSvcPublicIPAddress -EndpointGroup $pub | % { 'public ip ' + $_.IPAddress + ' ' + $_.VRF }");
            // EndsWith, because the cmdlets before it print lines such as the context message, so
            // only the last line is checked.
            Assert.EndsWith("\npublic ip 203.0.113.10 PubVrf", output);
            // The granted address must appear among APIC's orchsSvcsIp objects, and must be gone
            // after the revoke below.
            Assert.Contains("203.0.113.10", run.Site.Apic("GET", "class/orchsSvcsIp.xml"));
            // Each listed address is revoked inside the same pipeline, then the count must be
            // zero.
            output = run.Ps(WapRun.TenantLogin + pub + "Get-ACIWAPSvcPublicIPAddress -EndpointGroup $pub | % { Revoke-ACIWAPSvcPublicIPAddress -EndpointGroup $pub -PublicIP $_ }; "
                + "'public ips after ' + @(Get-ACIWAPSvcPublicIPAddress -EndpointGroup $pub).Count");
            Assert.Equal("public ips after 0", output);
            Assert.DoesNotContain("203.0.113.10", run.Site.Apic("GET", "class/orchsSvcsIp.xml"));
        }

        [Fact]
        public void CmdletsRunBeforeLoginFailWithTheModulesMessage()
        {
            // No login in this script, so each of the four cmdlets must fail with the plugin
            // message.
            string output = run.Ps("Get-ACIWAPEndpointGroups -SubscriptionId " + ResourceProviderSite.Subscription + "; Get-ACIWAPTenantCtx; Get-ACIWAPPlans; Get-ACIWAPVlanNamespace");
            // Splitting on the message gives one more piece than it has occurrences, so Length - 1
            // counts them; 4 means each cmdlet reported it once.
            Assert.True(4 == output.Split(new[] { "Failed to find a connection to WAP ACI Plugin" }, StringSplitOptions.None).Length - 1, output);
            // The failures must not come from a null reference.
            Assert.DoesNotContain("Object reference", output);
        }

        [Fact]
        public void AdminCmdletsManagePlansAndFabricSettingsThroughWap()
        {
            // Silver is created and removed inside the script, so no plan is left behind; the
            // final opflex call merges its error stream with 2>&1 so the error becomes an "opflex
            // " line.
            string output = run.Ps(WapRun.AdminLogin
                + "$plan = [Calranex.ACI.WAP.ApiClient.DataContracts.ACIPlan]@{ ID = 'Silver'; VmmDomain = '" + ResourceProviderSite.Cloud + "'; maxEPGAllowed = 3; TenantIds = [string[]]@() }; "
                + "Set-ACIWAPPlan -Plan $plan; Get-ACIWAPPlans | % { 'plan ' + $_.ID + ' ' + $_.maxEPGAllowed }; "
                + "Remove-ACIWAPPlan -Plan $plan; 'plans ' + @(Get-ACIWAPPlans | ? ID -eq Silver).Count; "
                + "Get-ACIWAPServicesResourcePools | % { 'pool ' + $_.DN }; Get-ACIWAPAdminObjects | % { 'object ' + $_.Dn }; "
                + "Set-ACIWAPVlanNamespace -VlanNamespace ([Calranex.ACI.WAP.ApiClient.DataContracts.VlanNsUpdate]@{ SCVMMStamp = '" + ResourceProviderSite.Stamp + "'; SCVMMCloud = 'scvmmDom1'; Start = 'vlan-300'; End = 'vlan-310' }); "
                + "Get-ACIWAPVlanNamespace | % { 'vlan ' + $_.Name + ' ' + $_.Start + ' ' + $_.End }; "
                + "Set-ACIWAPHAConfiguration -HAConfig ([Calranex.ACI.WAP.ApiClient.DataContracts.HAConfiguration]@{ ScvmmAddresses = '" + ResourceProviderSite.Stamp + "' }); "
                + "'ha ' + (Get-ACIWAPHAConfiguration).ScvmmAddresses; Get-ACIWAPOpflexInfo | % { 'host ' + $_.HostName + ' ' + $_.VtepIpAddress }; "
                + "Get-ACIWAPAllEndpointGroups | % { 'epg ' + $_.TenantName + '/' + $_.Name }; "
                + "Set-ACIWAPOpflexOperation -Operation ([Calranex.ACI.WAP.ApiClient.DataContracts.OpflexOperation]@{ HostName = 'hv01.calranex.local'; Operation = 'Uninstall' }) 2>&1 | % { 'opflex ' + $_ }");
            var lines = output.Split('\n').Select(l => l.Trim()).ToList();
            // The VLAN namespace is listed as VL_ plus the SCVMMCloud value that was set.
            Assert.True(new[] { "plan Silver 3", "plans 0", "pool uni/tn-common/svcs-Pool1", "object uni/tn-common/lDevVip-F5-LB1", "vlan VL_scvmmDom1 vlan-300 vlan-310",
                "ha " + ResourceProviderSite.Stamp, "host hv01.calranex.local 127.0.0.11", "epg Tenant1/Web" }.All(lines.Contains), output);
            // The provider uninstalls the host's opflex agent through WMI, which Mono lacks: its own error comes back through WAP.
            Assert.Contains("opflex One or more errors occurred. (The method or operation is not implemented.)", lines);
            // The VLAN range reaches APIC: the namespace's children hold from="vlan-300".
            Assert.Contains("from=\"vlan-300\"", run.Site.Apic("GET", "mo/uni/infra/vlanns-[VL_scvmmDom1]-dynamic.xml?query-target=children"));
            // Shows Set-ACIWAPPlan went through WAP's UpdateACIPlan endpoint and got a 204.
            Assert.Contains("PUT /services/ACI/UpdateACIPlan -> 204", run.WapLog());
        }

        [Fact]
        public void NewOpflexCertMakesACertificateThatReadOpflexCertReads()
        {
            // Needs no login: the certificate cmdlets run without a WAP connection.
            string output = run.Ps("$p = ConvertTo-SecureString 'pfx-pass' -AsPlainText -Force; "
                + "$f = New-ApicOpflexCert -ValidNotBefore ([datetime]'2026-01-01') -ValidNotAfter ([datetime]'2028-01-01') -PfxPassword $p -Email ops@calranex.local -Country US -State CA -Locality 'San Jose' -Organization Calranex; "
                + "Read-ApicOpflexCert -PfxFile $f -PfxPassword $p");
            // Read-ApicOpflexCert prints the certificate as PEM; the markers are removed and the
            // base64 between them decoded, and FromBase64String ignores line breaks.
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", output);
            string base64 = output.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            var certificate = new X509Certificate2(Convert.FromBase64String(base64));
            Assert.Contains("CN=OpflexAgent", certificate.Subject);
            Assert.Contains("L=San Jose", certificate.Subject);
            Assert.Contains("O=Calranex", certificate.Subject);
            // Subject equal to issuer means the certificate is self-signed.
            Assert.Equal(certificate.Subject, certificate.Issuer);
            // NotAfter must follow the -ValidNotAfter argument.
            Assert.Equal(2028, certificate.NotAfter.Year);
            Assert.Equal("sha512RSA", certificate.SignatureAlgorithm.FriendlyName);
            var usage = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single();
            Assert.Equal("1.3.6.1.5.5.7.3.1", usage.EnhancedKeyUsages[0].Value);
            // The basic constraints extension must mark the certificate as a CA.
            Assert.True(certificate.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        }
    }
}
