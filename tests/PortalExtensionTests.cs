/*
 * Starts a local provider site, a WAP process under dotnet and the portal site hosted by
 * AspNetHost under mono over HTTPS, then drives the portal's admin and tenant JSON actions against
 * them with xUnit. PortalRun is the shared class fixture: its constructor runs Setup, which starts
 * WAP before cert-sync trusts its certificate, points the copied portal's Web.config at WAP, gets
 * bearer tokens, and only then registers the provider and a plan through admin actions. Each test
 * posts through Admin or Tenant, which share Post, and checks either the JSON answer or the APIC
 * objects read back through Provider.Apic. Objects made by one test stay in place for the tests
 * that run after it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>The WAP portal site (stubs/Wap/Portal/Site with the 006 and 014 extensions) over HTTPS in AspNetHost, the WAP
    /// stand-in, and the resource provider site with its APIC and SCVMM (ResourceProviderSite). The resource provider is
    /// registered and given its APIC as the admin portal does it.</summary>
    public class PortalRun : IDisposable
    {
        /// <summary>
        /// Shared with ApicVmmServiceRun, so every built host, stub and seed file resolves under
        /// the same folder.
        /// </summary>
        static readonly string Root = ApicVmmServiceRun.Root;
        public const string ApicUser = "admin", ApicPassword = "apic-pass", RpUser = "aciAdmin", RpPassword = "aciAdmin";
        public const string Sub1 = "88192a3b-4c5d-46e7-f809-1a2b3c4d5e7a", Plan = "ACIPlan1";
        /// <summary>
        /// A fresh folder for each fixture. It holds the child processes' home, the certificates,
        /// the pem file and the portal copy, and Dispose deletes it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// StartStandIn adds each long-running process it starts, so Dispose can kill the ones
        /// still running.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        public ResourceProviderSite Provider;
        /// <summary>
        /// Setup fills these in order. Post sends AdminToken or TenantToken as the Bearer token,
        /// and Home is both the HOME of every child process and the folder PortalLog reads.
        /// </summary>
        public string ApicAddress, RpAddress, WapAddress, PortalAddress, AdminToken, TenantToken, Home;

        public PortalRun()
        {
            // An object whose constructor throws is never disposed by its caller. The catch below
            // therefore cleans up any processes already started before the exception propagates.
            try
            {
                Setup();
            }
            catch (Exception)
            {
                Dispose();
                // A bare throw keeps the original exception and stack trace for the test failure.
                throw;
            }
        }

        void Setup()
        {
            Provider = new ResourceProviderSite();
            ApicAddress = Provider.ApicAddress;
            RpAddress = Provider.SiteAddress;
            Home = Path.Combine(dir, "home");
            // The extensions' log files land under this folder, which PortalLog scans for *.log.
            Directory.CreateDirectory(Path.Combine(Home, ".local/share"));
            // Every child process gets this HOME. The cert-sync user store, Mono's httplistener
            // certificate folder and the logs then all resolve inside the temporary folder rather
            // than the real home.
            var env = new Dictionary<string, string> { { "HOME", Home } };
            string host = Path.Combine(Root, "stubs/AspNetHost/bin/Debug/AspNetHost.exe");
            string pem = Path.Combine(dir, "wap.pem");
            // Start returns the address announced by the process. WAP is given port 0, its seed
            // file and the pem path, which cert-sync reads next.
            WapAddress = Start("dotnet", Path.Combine(Root, "stubs/Wap/bin/Debug/Wap.dll") + " 0 " + Path.Combine(Root, "stubs/Wap/seed.xml") + " " + pem, env);
            // The portal's Mono trusts the WAP stand-in's certificate; Mono's TLS matches a certificate's DNS name, not its IP address.
            Run("cert-sync", "--user " + pem, env);
            string wapForPortal = WapAddress.Replace("127.0.0.1", "localhost") + "/";

            // The portal site: a copy of the site folder with its settings pointing at the WAP stand-in, served over HTTPS
            // with a certificate of its own (Mono's HttpListener takes it from ~/.config/.mono/httplistener/<port>.cer|pvk).
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string certs = Path.Combine(Home, ".config/.mono/httplistener");
            Directory.CreateDirectory(certs);
            // This must happen before the portal starts, because the listener looks up <port>.cer
            // and <port>.pvk when it binds.
            MakeCertificate(Path.Combine(certs, port + ".pvk"), Path.Combine(certs, port + ".cer"), env);
            string site = Path.Combine(dir, "portal");
            // The portal runs from a copy so its Web.config can be rewritten without touching the
            // source tree.
            Copy(Path.Combine(Root, "stubs/Wap/Portal/Site"), site);
            string config = File.ReadAllText(Path.Combine(site, "Web.config"));
            // The two addresses in the site's settings are both redirected to this run's WAP
            // address.
            File.WriteAllText(Path.Combine(site, "Web.config"), config.Replace("http://127.0.0.1:30004/", wapForPortal).Replace("http://127.0.0.1:30005/", wapForPortal));
            // The host takes the port, the site folder and the scheme, and answers with the
            // portal's address once it listens.
            PortalAddress = Start("mono", host + " " + port + " " + site + " https", env);

            // This delegate is process-wide: every HttpWebRequest and WebClient call in the tests
            // accepts any server certificate, which the self-signed portal certificate needs.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // TrimEnd drops a trailing slash before the token issuer builds its URLs.
            AdminToken = TokenIssuer.GetWindowsAuthToken(WapAddress.TrimEnd('/'), "CALRANEX", "wapadmin", "wap-admin-pass");
            TenantToken = TokenIssuer.GetMembershipAuthToken(WapAddress.TrimEnd('/'), "tenant1@calranex.local", "tenant1-pass", CertificateValidation.Disabled);

            // The admin's settings page: first where the resource provider is (registers it in WAP), then its APIC.
            Admin("UpdateAdminSettings", new { EndpointAddress = RpAddress, Username = RpUser, Password = RpPassword, adminSettingsFlags = 1 });
            // Sends the APIC credentials and address with flag 2.
            Admin("UpdateAdminSettings", new { EndpointAddress = RpAddress, Username = ApicUser, Password = ApicPassword, ApicAddresses = ApicAddress, adminSettingsFlags = 2 });
            // The plan of tenant1's subscription, made a VPC plan (WAP notified the provider of the subscription when it was registered),
            // with the services pool and the load balancer (and its management address) the admin page offers.
            Admin("ACIPlanUpdate", new ACIPlan { ID = Plan, VmmDomain = ResourceProviderSite.Cloud, IsVpcEnabled = true, maxEPGAllowed = 5, maxBDAllowed = 5, maxCtxAllowed = 5, maxPublicIPAllowed = 1,
                L4L7ServicesPool = "uni/tn-common/svcs-Pool1", LbDeviceID = "uni/tn-common/lDevVip-F5-LB1", LbMgmtIp = "127.0.0.41", LbVipRange = "10.50.0.10-10.50.0.20" });
        }

        /// <summary>A self-signed certificate for 127.0.0.1 (makecert), made again until Mono's TLS can use its key.</summary>
        internal static void MakeCertificate(string pvk, string cer, Dictionary<string, string> env)
        {
            // The loop body always runs at least once. Deleting the old key first means each pass
            // checks a key makecert has just written, and File.Delete does nothing when the file
            // is absent.
            do
            {
                File.Delete(pvk);
                Run("makecert", "-r -n CN=127.0.0.1 -sv " + pvk + " " + cer, env);
            }
            while (HasShortKeyPart(File.ReadAllBytes(pvk)));
        }

        /// <summary>Mono's TLS fails with a key one of whose numbers is a byte shorter than its size (its top byte zero in the
        /// PVK's private key blob: modulus, primes, exponents, coefficient, private exponent, little-endian).</summary>
        static bool HasShortKeyPart(byte[] pvk)
        {
            // The key's bit length is read at offset 36, and the numbers start at offset 44. For a
            // 2048-bit key, n = 256 and h = 128, so the loop walks parts of 256, 128, 128, 128,
            // 128, 128 and 256 bytes: 1152 bytes in total.
            int bits = BitConverter.ToInt32(pvk, 24 + 8 + 4), n = bits / 8, h = n / 2, at = 24 + 8 + 12;
            foreach (int size in new[] { n, h, h, h, h, h, n })
            {
                // Because the numbers are little-endian, the last byte of each part is its most
                // significant byte. A zero there makes the number a byte shorter than its size.
                if (pvk[at + size - 1] == 0)
                    return true;
                at += size;
            }
            return false;
        }

        /// <summary>Starts a stand-in and waits for its "listening on <address>" line.</summary>
        string Start(string file, string args, Dictionary<string, string> env)
        {
            // The started process is added to the fixture's list, so Dispose can kill it.
            return ApicVmmServiceRun.StartStandIn(Info(file, args, env), processes, new List<string>());
        }

        /// <summary>
        /// Runs a one-shot tool to completion. A non-zero exit fails the assertion, and during
        /// Setup the constructor's catch then cleans up.
        /// </summary>
        static void Run(string file, string args, Dictionary<string, string> env)
        {
            using (Process p = Process.Start(Info(file, args, env)))
            {
                // Reading standard output to the end before WaitForExit keeps the child from
                // blocking on a full redirected pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        static ProcessStartInfo Info(string file, string args, Dictionary<string, string> env)
        {
            // UseShellExecute must be false for output redirection and for EnvironmentVariables to
            // take effect.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Each entry overrides the inherited variable of the same name; all other variables
            // are inherited unchanged.
            foreach (var kv in env)
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            return psi;
        }

        static void Copy(string from, string to)
        {
            // Directories are made first so File.Copy has its targets. Replace maps each source
            // path onto the target by swapping the leading folder.
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories).Where(d => !d.Contains("/obj")))
                Directory.CreateDirectory(d.Replace(from, to));
            // Creates the root too, in case the source has no subdirectories.
            Directory.CreateDirectory(to);
            // File.Copy without overwrite throws if the target exists, so this relies on the
            // target folder being new.
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/")))
                File.Copy(f, f.Replace(from, to));
        }

        /// <summary>The JSON the admin portal's scripts POST to /ACIAdmin/<action>; the status and the JSON answer.</summary>
        public JToken Admin(string action, object body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // Admin actions are sent with the Windows-auth token that Setup got for wapadmin.
            return Post("ACIAdmin/" + action, body, AdminToken, expected);
        }

        /// <summary>The JSON the tenant portal's scripts POST to /ACITenant/<action>.</summary>
        public JToken Tenant(string action, object body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            // Tenant actions are sent with tenant1's membership token, so they act as that
            // subscription's owner.
            return Post("ACITenant/" + action, body, TenantToken, expected);
        }

        /// <summary>
        /// Serializes the body with Json.NET, POSTs it with the bearer token, asserts the status
        /// code and parses the answer.
        /// </summary>
        JToken Post(string path, object body, string token, HttpStatusCode expected)
        {
            var request = (HttpWebRequest)WebRequest.Create(PortalAddress + "/" + path);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers["Authorization"] = "Bearer " + token;
            // Timeout is in milliseconds, so the limit is two minutes.
            request.Timeout = 120000;
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            using (Stream s = request.GetRequestStream())
                s.Write(data, 0, data.Length);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string text = reader.ReadToEnd();
                // On a mismatch, the message shows the path, the numeric status and the raw body.
                Assert.True(expected == response.StatusCode, path + ": " + (int)response.StatusCode + " " + text);
                // An empty body returns null rather than throwing in JToken.Parse.
                return text.Length == 0 ? null : JToken.Parse(text);
            }
        }

        /// <summary>What the extensions logged (Logger writes under the portal's home).</summary>
        public string PortalLog()
        {
            // Opening with FileShare.ReadWrite lets the files be read while the portal still holds
            // them open for writing. Their contents are joined with newlines in the order GetFiles
            // returns them.
            return string.Join("\n", Directory.GetFiles(Path.Combine(Home, ".local/share"), "*.log").Select(f =>
            {
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(s))
                    return r.ReadToEnd();
            }));
        }

        public void Dispose()
        {
            // HasExited filters out processes that already stopped before Kill is called.
            foreach (Process p in processes.Where(p => !p.HasExited))
                p.Kill();
            if (Provider != null)
                Provider.Dispose();
            // Errors in deleting the folder are swallowed, so cleanup never fails a run.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same PortalRun, so processes, tokens and
    /// anything one test creates are shared. Tests use their own object names, such as Vrf1 or
    /// Vrf2, to avoid clashing.
    /// </summary>
    public class PortalExtensionTests : IClassFixture<PortalRun>
    {
        readonly PortalRun run;

        public PortalExtensionTests(PortalRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// List answers carry their rows in a "data" property. The cast throws if it is missing or
        /// not an array.
        /// </summary>
        static JArray Data(JToken dataSet)
        {
            return (JArray)dataSet["data"];
        }

        [Fact]
        public void AdminRegistersTheProviderInWapAndGivesItsSettingsToTheProvider()
        {
            // Registered by the fixture through UpdateAdminSettings: WAP's registration answers the provider's address,
            // the provider answers the APIC it was given (and logged in to).
            JToken settings = run.Admin("AdminSettings", new { })["data"];
            Assert.Equal(run.RpAddress, (string)settings["EndpointAddress"]);
            Assert.Equal(run.ApicAddress, (string)settings["ApicAddresses"]);
            // The provider answers the version reported by the APIC it logged in to.
            Assert.Equal("2.2(1n)", (string)run.Admin("GetApicVersion", new { }));

            // Saving the provider's part of the page again changes its registration in WAP.
            run.Admin("UpdateAdminSettings", new { EndpointAddress = run.RpAddress, Username = "aciOperator", Password = PortalRun.RpPassword, adminSettingsFlags = 1 });
            using (var wap = new WebClient())
            {
                wap.Headers["Authorization"] = "Bearer " + run.AdminToken;
                // The registration is read while the operator user is in place, under the empty
                // GUID as its instance id.
                string registration = wap.DownloadString(run.WapAddress + "/resourceproviders/ACI/" + Guid.Empty);
                // The original user is restored before the assertion, so a failure still leaves
                // the registration the other tests expect.
                run.Admin("UpdateAdminSettings", new { EndpointAddress = run.RpAddress, Username = PortalRun.RpUser, Password = PortalRun.RpPassword, adminSettingsFlags = 1 });
                Assert.Contains(">aciOperator<", registration);
            }
        }

        [Fact]
        public void AdminPlansAreWrittenListedAndDeleted()
        {
            run.Admin("ACIPlanUpdate", new ACIPlan { ID = "Bronze", VmmDomain = ResourceProviderSite.Cloud, maxEPGAllowed = 3 });
            // Single also fails the test if Bronze is listed twice.
            Assert.Equal(3, (int)Data(run.Admin("ACIPlans", new { })).Single(p => (string)p["ID"] == "Bronze")["maxEPGAllowed"]);
            run.Admin("ACIPlanDelete", new ACIPlan { ID = "Bronze" });
            Assert.DoesNotContain(Data(run.Admin("ACIPlans", new { })), p => (string)p["ID"] == "Bronze");
        }

        [Fact]
        public void AdminVlanNamespaceRangeIsAddedToTheDomainsPool()
        {
            run.Admin("VlanNsUpdate", new VlanNsUpdate { SCVMMStamp = ResourceProviderSite.Stamp, SCVMMCloud = "scvmmDom1", Start = "300", End = "310" });
            // The range goes in as bare numbers and is listed back with a "vlan-" prefix.
            Assert.Contains(Data(run.Admin("VlanNs", new { scvmm = ResourceProviderSite.Stamp })), v => (string)v["Start"] == "vlan-300" && (string)v["End"] == "vlan-310");
        }

        [Fact]
        public void AdminOpflexHostsAreListed()
        {
            // Single asserts that exactly one opflex host is reported.
            JToken host = Data(run.Admin("Products", new { })).Single();
            Assert.Equal("hv01.calranex.local 127.0.0.11", (string)host["HostName"] + " " + (string)host["VtepIpAddress"]);
        }

        [Fact]
        public void AdminLBDeviceUpdateAndServicePoolsAndObjects()
        {
            // This only checks that the action answers 200 with a non-empty body.
            Assert.NotNull(run.Admin("UpdateLBDevice", new { }));
            Assert.Equal("uni/tn-common/svcs-Pool1", (string)Data(run.Admin("ACIServicesResourcePools", new { })).Single()["DN"]);
            Assert.Contains(Data(run.Admin("GetACIObjects", new { objectType = "8" })), o => (string)o["Dn"] == "uni/tn-common/lDevVip-F5-LB1");
        }

        [Fact]
        public void AdminSharedServicesAreReadAndTenantsConsumedServicesUpdated()
        {
            JToken filters = run.Admin("GetContractFilters", new { Contractdn = "uni/tn-common/brc-WebSvc" })["data"];
            Assert.Equal("WebSvc tcp 80-80", (string)filters["Name"] + " " + (string)filters["Protocol"] + " " + (string)filters["dFromPort"] + "-" + (string)filters["dToPort"]);
            Assert.Empty(Data(run.Admin("ACIGetConsumersForSharedService", new { subscriptionId = PortalRun.Sub1, srvcName = "WebSvc" })));
            // No assertion beyond the 200 status that Post checks.
            run.Admin("ACIUpdateTenantSharedServices", new[] { new ACITenantPlan { SubscriptionId = PortalRun.Sub1, PlanId = PortalRun.Plan } });
        }

        /// <summary>
        /// The tenant's DN is the subscription id under uni/tn-.
        /// </summary>
        const string Sub = PortalRun.Sub1, Tn = "uni/tn-" + PortalRun.Sub1;

        [Fact]
        public void TenantVrfsAreAddedAndDeleted()
        {
            run.Tenant("AddTenantCtx", new { subscriptionId = Sub, vrf = new Ctx { Name = "Vrf1", SubscriptionId = Sub } });
            Assert.Contains("fvCtx", run.Provider.Apic("GET", "mo/" + Tn + "/ctx-Vrf1.xml"));
            // The new VRF must be listed with a health of 100.
            Assert.Contains(Data(run.Tenant("ListTenantCtxes", new { subscriptionIds = new[] { Sub } })), c => (string)c["Name"] == "Vrf1" && (string)c["Health"] == "100");
            // __PATH carries the DN of the object to delete.
            run.Tenant("DeleteTenantCtx", new { subscriptionId = Sub, ctx = new Ctx { Name = "Vrf1", SubscriptionId = Sub, __PATH = Tn + "/ctx-Vrf1" } });
            Assert.DoesNotContain("ctx-Vrf1", run.Provider.Apic("GET", "mo/" + Tn + ".xml?query-target=children"));
        }

        [Fact]
        public void TenantBridgeDomainsAndSubnetsAreAddedListedAndRemoved()
        {
            run.Tenant("AddTenantCtx", new { subscriptionId = Sub, vrf = new Ctx { Name = "Vrf2", SubscriptionId = Sub } });
            run.Tenant("AddBD", new { subscriptionId = Sub, bd = new BD { Name = "Bd1", SubscriptionId = Sub, Ctx = "Vrf2", __PATH = Tn + "/ctx-Vrf2",
                SubnetGatewayList = new List<BDSubnet> { new BDSubnet { BDName = "Bd1", Subnet = "10.20.1.1/24", SubscriptionId = Sub } } } });
            // rsp-subtree=children includes the BD's relation child, which names its VRF in
            // tnFvCtxName.
            Assert.Contains("tnFvCtxName=\"Vrf2\"", run.Provider.Apic("GET", "mo/" + Tn + "/BD-Bd1.xml?rsp-subtree=children"));
            run.Tenant("UpdateBDSubnet", new { subscriptionId = Sub, subnet = new BDSubnet { BDName = "Bd1", Subnet = "10.20.3.1/24", SubscriptionId = Sub, BdDn = Tn + "/BD-Bd1", Ctx = "Vrf2" } });
            // An empty BDDN lists subnets across all of the subscription's BDs.
            Assert.Contains(Data(run.Tenant("ListBDSubnets", new { subscriptionIds = new[] { Sub }, BDDN = "", target = "" })),
                s => (string)s["BDName"] == "Bd1" && (string)s["Subnet"] == "10.20.3.1/24");
            Assert.Equal(2, Data(run.Tenant("ListBDSubnets", new { subscriptionIds = new[] { Sub }, BDDN = Tn + "/BD-Bd1", target = "" })).Count);
            Assert.Contains(Data(run.Tenant("ListBDs", new { subscriptionIds = new[] { Sub }, VRFDN = Tn + "/ctx-Vrf2" })), b => (string)b["Name"] == "Bd1" && ((JArray)b["SubnetGatewayList"]).Count == 2);
            Assert.Contains(Data(run.Tenant("ListAllBDs", new { subscriptionIds = new[] { Sub } })), b => (string)b["Name"] == "Bd1");
            // The BD is removed before its VRF.
            run.Tenant("RemoveBD", new { subscriptionId = Sub, BD = new BD { Name = "Bd1", SubscriptionId = Sub, __PATH = Tn + "/BD-Bd1" } });
            run.Tenant("DeleteTenantCtx", new { subscriptionId = Sub, ctx = new Ctx { Name = "Vrf2", SubscriptionId = Sub, __PATH = Tn + "/ctx-Vrf2" } });
            Assert.DoesNotContain("BD-Bd1", run.Provider.Apic("GET", "mo/" + Tn + ".xml?query-target=children"));
        }

        [Fact]
        public void TenantEpgsAreCreatedListedAndDeleted()
        {
            run.Tenant("CreateEndPointGroup", new { subscriptionId = Sub, endPointGroupToCreate = new { SubscriptionId = Sub, Name = "Web" } });
            // The new EPG is checked for its relation to the SCVMM domain.
            Assert.Contains("tDn=\"uni/vmmp-Microsoft/dom-[scvmmDom1]\"", run.Provider.Apic("GET", "mo/" + Tn + "/ap-default/epg-Web.xml?rsp-subtree=full"));
            // The provider lists a subscription's EPGs from its tenant cache, which its policy worker fills from APIC.
            Assert.True(ApicVmmServiceRun.Until(() => Data(run.Tenant("ListEndPointGroups", new { subscriptionIds = new[] { Sub } })).Any(e => (string)e["Name"] == "Web"), 150));
            run.Tenant("DeleteEndPointGroup", new { subscriptionId = Sub, endPointGroupToDelete = new { SubscriptionId = Sub, Name = "Web" } });
            // A subtree query filtered to the fvAEPg class finds the EPG in any application.
            Assert.DoesNotContain("epg-Web", run.Provider.Apic("GET", "mo/" + Tn + ".xml?query-target=subtree&target-subtree-class=fvAEPg"));

            // The tenant's configuration of applications and their EPGs, as APIC's fvTenant
            run.Tenant("UpdateTenant", new { subscriptionId = Sub, tenant = "<fvTenant name=\"t\"><fvAp name=\"Shop\"><fvAEPg name=\"Front\"/></fvAp></fvTenant>" });
            Assert.Contains("tDn=\"uni/vmmp-Microsoft/dom-[scvmmDom1]\"", run.Provider.Apic("GET", "mo/" + Tn + "/ap-Shop/epg-Front.xml?rsp-subtree=full"));
        }

        [Fact]
        public void TenantContractsBetweenEpgsAndSharedServices()
        {
            foreach (string name in new[] { "Shop", "Db" })
                run.Tenant("CreateEndPointGroup", new { subscriptionId = Sub, endPointGroupToCreate = new { SubscriptionId = Sub, Name = name } });
            // Both EPGs must be listed before the contract between them can be made.
            Assert.True(ApicVmmServiceRun.Until(() => Data(run.Tenant("ListEndPointGroups", new { subscriptionIds = new[] { Sub } })).Count(e => (string)e["Name"] == "Shop" || (string)e["Name"] == "Db") == 2, 150));
            run.Tenant("CreateEpgAcls", new { subscriptionId = Sub, filter = new ACIContractEntry { FromEpgName = "Shop", ToEpgName = "Db", ToTenant = Sub, Protocol = "6", dFromPort = "1433", dToPort = "1433", EntryStatus = "created" } });
            Assert.Contains(Data(run.Tenant("ListContract", new { subscriptionIds = new[] { Sub } })), c => (string)c["FromEpgName"] == "Shop" && (string)c["ToEpgName"] == "Db");
            // The mapping reports that contracts exist once Shop consumes from Db.
            Assert.True((bool)run.Tenant("EpgContractMapping", new { subscriptionIds = new[] { Sub } })["data"]["ContractsPresent"]);

            // A shared service of the common tenant, consumed by Shop
            var consumed = new TenantSharedService { Name = "WebSvc", ContractDn = "uni/tn-common/brc-WebSvc", EpgName = "Shop" };
            run.Tenant("UpdateTenantPlan", new { subscriptionId = Sub, plan = new ACITenantPlan { SubscriptionId = Sub, ConsumedServices = new List<TenantSharedService> { consumed } } });
            Assert.Contains(Data(run.Tenant("FindTenantSharedServices", new { subscriptionIds = new[] { Sub } })),
                s => (string)s["Type"] == "Consumer" && (string)s["Name"] == "WebSvc" && (string)s["EpgName"] == "Shop");
            // Each action only has to answer a "data" array; Data throws if it does not.
            foreach (string action in new[] { "UpdateConsumersForSharedServices", "GetAcisByCotractList", "FindACLsForSharedServices" })
                Assert.NotNull(Data(run.Tenant(action, new { subscriptionId = Sub, svcDn = "uni/tn-common/brc-WebSvc" })));

            // Db offers the tenant's own shared service Api on tcp/443, and its rules add tcp/8443.
            run.Tenant("ACISharedServiceContractEntry", new { subscriptionId = Sub, filter = new ACISharedServiceContractEntry { ContractName = "Api", ToEpgName = "Db", Protocol = "tcp", dFromPort = "443", dToPort = "443" } });
            Assert.Contains("brc-Api", run.Provider.Apic("GET", "mo/" + Tn + ".xml?query-target=children"));
            JArray providers = Data(run.Admin("GetSharedServiceProviders", new { }));
            // The admin's provider list must hold the tenant's Api contract and nothing for the
            // common WebSvc. On failure, the message prints the list.
            Assert.True(providers.Any(o => (string)o["Dn"] == Tn + "/brc-Api") && !providers.Any(o => ((string)o["Dn"]).Contains("WebSvc")), providers.ToString(Formatting.None));
            run.Tenant("UpdateSharedServiceRules", new { subscriptionId = Sub, service = new SharedService { Name = "Api", Rules = new List<ACIContractEntry> { new ACIContractEntry { Protocol = "tcp", dFromPort = "8443", dToPort = "8443" } } } });
            // The ports are sorted as strings: "443" comes before "8443", so the first port from
            // the contract entry and the port from the rule update both appear.
            Assert.Equal(new[] { "443", "8443" }, Data(run.Tenant("FindACLsForSharedServices", new { subscriptionId = Sub, svcDn = Tn + "/brc-Api" })).Select(a => (string)a["dFromPort"]).OrderBy(p => p));

            // An EPG named Shop in another application of the tenant: the mapping still has Shop's contract.
            run.Tenant("UpdateTenant", new { subscriptionId = Sub, tenant = "<fvTenant name=\"t\"><fvAp name=\"Store\"><fvAEPg name=\"Shop\"/></fvAp></fvTenant>" });
            // Two EPGs named Shop now exist in different applications, and the contract mapping
            // must still find Shop's contract.
            Assert.True(ApicVmmServiceRun.Until(() => Data(run.Tenant("ListEndPointGroups", new { subscriptionIds = new[] { Sub } })).Count(e => (string)e["Name"] == "Shop") == 2, 150));
            Assert.True((bool)run.Tenant("EpgContractMapping", new { subscriptionIds = new[] { Sub } })["data"]["ContractsPresent"]);
        }

        [Fact]
        public void TenantNatRulesLoadBalancersAndPublicAddresses()
        {
            run.Tenant("CreateEndPointGroup", new { subscriptionId = Sub, endPointGroupToCreate = new { SubscriptionId = Sub, Name = "Api" } });
            Assert.True(ApicVmmServiceRun.Until(() => Data(run.Tenant("ListEndPointGroups", new { subscriptionIds = new[] { Sub } })).Any(e => (string)e["Name"] == "Api"), 150));
            var epg = new EPGExtInfo { Tenant = Sub, App = "default", Epg = "Api", ServicesMode = "nat_lb" };
            run.Tenant("ConnectEPGToExtNet", new { subscriptionId = Sub, epgExtInfo = epg });
            Assert.Contains("nodeType=\"NAT\"", run.Provider.Apic("GET", "mo/" + Tn + "/ap-default/epg-Api.xml?query-target=children"));
            // Connecting sent nat_lb and the provider reads the mode back as lb_nat.
            Assert.Equal("lb_nat", (string)run.Tenant("GetEPGExtNetInfo", new { subscriptionId = Sub, epgExtInfo = epg })["ServicesMode"]);
            Assert.Equal("LEAST_CONNECTIONS", (string)Data(run.Tenant("ListLBMethods", new { subscriptionId = Sub, tenant = Sub, app = "default", epg = "Api", epgExtInfo = new EPGExtInfo { ServicesMode = "lb" } })).Single());
            var rule = new EPG_NAT_Rule { Tenant = Sub, App = "default", Epg = "Api", RuleName = "ssh", Protocol = "tcp", SourcePort = "2222", DestPort = "22" };
            run.Tenant("AddEPGNATRule", new { subscriptionId = Sub, natRule = rule });
            Assert.Contains(Data(run.Tenant("ListEPGNATRules", new { subscriptionId = Sub, natRule = new EPG_NAT_Rule { Tenant = Sub, App = "default", Epg = "Api" } })), r => (string)r["Epg"] == "Api");
            run.Tenant("RemoveEPGNATRule", new { subscriptionId = Sub, natRule = rule });
            // After removal, the same filter must list no rules.
            Assert.Empty(Data(run.Tenant("ListEPGNATRules", new { subscriptionId = Sub, natRule = new EPG_NAT_Rule { Tenant = Sub, App = "default", Epg = "Api" } })));

            var server = new LBConfiguration { subscriptionId = Sub, TenantName = Sub, ApName = "default", EpgName = "Api", Name = "web", Port = "80", SvrPort = "8080", Protocol = "tcp", Method = "LEAST_CONNECTIONS" };
            // Adding the virtual server answers the subscription's plan, the plan made in Setup.
            Assert.Equal(PortalRun.Plan, (string)run.Tenant("AddEPGLBVirtualServer", new { subscriptionId = Sub, LBVirtSvr = server })["PlanId"]);
            foreach (string action in new[] { "ListLBVirtualServer", "ListEPGLBVirtualServers" })
                Assert.Equal("web:80", string.Join(",", Data(run.Tenant(action, new { subscriptionId = Sub, LBVirtSvr = server })).Select(v => (string)v["Name"] + ":" + (string)v["Port"])));
            run.Tenant("RemoveEPGLBVirtualServer", new { subscriptionId = Sub, LBVirtSvr = server });
            Assert.Empty(Data(run.Tenant("ListLBVirtualServer", new { subscriptionId = Sub, LBVirtSvr = server })));

            // The plan's load balancer (F5-LB1, managed by APIC) serves Api on port 80; the provider lists only those it manages itself.
            run.Tenant("UpdateLBConfig", new { subscriptionId = Sub, lbConfig = server });
            // The virtual server is written to the device as a folder instance named from port and
            // protocol, 80 and TCP giving 80_TCP.
            Assert.Contains("name=\"80_TCP\"", run.Provider.Apic("GET", "class/vnsFolderInst.xml?query-target-filter=eq(vnsFolderInst.key,\"VirtualServer\")"));
            // The plan's device is managed by APIC, so the provider's own list stays empty.
            Assert.Empty(Data(run.Tenant("ListLBConfiguration", new { subscriptionIds = new[] { Sub } })));
            run.Tenant("DisconnectEPGFromExtNet", new { subscriptionId = Sub, epgExtInfo = epg });
            // After disconnecting, the mode reads back as an empty string.
            Assert.Equal("", (string)run.Tenant("GetEPGExtNetInfo", new { subscriptionId = Sub, epgExtInfo = epg })["ServicesMode"]);

            // A public IP of the services pool for an EPG of the tenant's own VRF
            string vrfDn = Tn + "/ctx-PubVrf";
            run.Tenant("AddTenantCtx", new { subscriptionId = Sub, vrf = new Ctx { Name = "PubVrf", SubscriptionId = Sub } });
            run.Tenant("AddBD", new { subscriptionId = Sub, bd = new BD { Name = "PubBd", SubscriptionId = Sub, Ctx = "PubVrf", __PATH = vrfDn,
                SubnetGatewayList = new List<BDSubnet> { new BDSubnet { BDName = "PubBd", Subnet = "10.40.1.1/24", SubscriptionId = Sub } } } });
            // The EPG is put in PubBd with the BD's subnet, so it belongs to PubVrf.
            run.Tenant("CreateEndPointGroup", new { subscriptionId = Sub, endPointGroupToCreate = new { SubscriptionId = Sub, Name = "Pub", Subnet = "PubBd", EpgSubnet = "10.40.1.1/24" } });
            var pub = new EPGExtInfo { Tenant = Sub, App = "default", Epg = "Pub" };
            // The anonymous type takes its vrfDn member name from the local variable.
            run.Tenant("GrantPublicIPAddress", new { subscriptionId = Sub, vrfDn, epgExtInfo = pub });
            JToken ip = Data(run.Tenant("ListPublicIPAddresses", new { subscriptionId = Sub, vrfDn })).Single();
            Assert.Equal("203.0.113.10 PubVrf", (string)ip["IPAddress"] + " " + (string)ip["VRF"]);
            // The listed address token is sent back as it is to revoke that grant.
            run.Tenant("RevokePublicIPAddress", new { subscriptionId = Sub, vrfDn, epgExtInfo = pub, ipAddress = ip });
            Assert.Empty(Data(run.Tenant("ListPublicIPAddresses", new { subscriptionId = Sub, vrfDn })));
        }

        [Fact]
        public void TenantPlanIsTheSubscriptionsVpcPlan()
        {
            JToken plan = Data(run.Tenant("FindTenantPlan", new { subscriptionIds = new[] { Sub } })).Single();
            // The bool converts to "True" in the joined string, so one comparison checks four plan
            // values.
            Assert.Equal(PortalRun.Plan + " True 5 uni/tn-common/svcs-Pool1", (string)plan["PlanId"] + " " + (bool)plan["IsVpcEnabled"] + " " + (int)plan["maxEPGAllowed"] + " " + (string)plan["L4L7ServicesPool"]);
        }

        [Fact]
        public void RefusedEpgAnswersThePortalError()
        {
            // No Name is given, so the portal must answer 500 with its JSON error body.
            JToken error = run.Tenant("CreateEndPointGroup", new { subscriptionId = PortalRun.Sub1, endPointGroupToCreate = new { SubscriptionId = PortalRun.Sub1, Subnet = "BD1" } }, HttpStatusCode.InternalServerError);
            // The error body carries the status name as a string.
            Assert.Equal("InternalServerError", (string)error["httpStatusCode"]);
            Assert.False(string.IsNullOrEmpty((string)error["message"]));
        }
    }
}
