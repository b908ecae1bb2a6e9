using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.ApiClient.DataContracts.Subscription;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>
    /// The resource provider (002) as a site in the IIS stand-in (stubs/AspNetHost), with the APIC stand-in (seed.xml) and an SCVMM
    /// store of its own: the seed plus what the Apic VMM Service has set up for domain scvmmDom1 (its logical network, the infra
    /// logical network definition and VM network, the APIC logical switch on hv01, the cloud on that logical network). The site has a registry of its
    /// own, at first empty: it finds SCVMM as the SPF stamp, and WAP's admin registration of the provider gives it the APIC
    /// credentials (UpdateAdminSettingsAsync).
    /// </summary>
    public class ResourceProviderSite : IDisposable
    {
        public const string User = "admin", Password = "apic-pass", Cloud = "66f70819-2a3b-44c5-d6e7-f8091a2b3c58", Stamp = "vmm01.calranex.local",
            Subscription = "5e0b7c1d-2f3a-4b5c-8d6e-7f8091a2b3c4", Account = "tenant@calranex.local", Plan = "Gold";
        /// <summary>
        /// Each fixture instance gets its own directory, named with 32 hex digits ("N" format), for
        /// the store, the site copy, its registry and HOME.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "aci-rp-" + Guid.NewGuid().ToString("N"));
        readonly CookieContainer cookies = new CookieContainer();
        readonly List<Process> processes = new List<Process>();
        public string ApicAddress, SiteAddress, Store;
        public ACIClient Client;

        public ResourceProviderSite()
        {
            try
            {
                Setup();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        void Setup()
        {
            string root = ApicVmmServiceRun.Root;
            Directory.CreateDirectory(dir);
            XDocument store = XDocument.Load(Path.Combine(root, "stubs/VirtualMachineManager/seed.xml"));
            // ln ties the definition, the VM network and the cloud to the new logical network. ls
            // ties the host's virtual network to the logical switch. The IDs are new on each run,
            // so anything that needs these objects finds them by name.
            Guid ln = Guid.NewGuid(), ls = Guid.NewGuid();
            store.Root.Add(new XElement("LogicalNetworks", new XElement("LogicalNetwork", new XElement("ID", ln),
                    new XElement("Name", "apicLogicalNetwork_scvmmDom1"), new XElement("LogicalNetworkDefinitionIsolation", true))),
                new XElement("LogicalNetworkDefinitions", new XElement("LogicalNetworkDefinition", new XElement("ID", Guid.NewGuid()),
                    new XElement("Name", "apicInfra|127.0.0.30|127.0.0.1|scvmmDom1_NS"), new XElement("LogicalNetworkID", ln),
                    new XElement("HostGroupIDs", new XElement("guid", "11a2b3c4-d5e6-4f70-8192-a3b4c5d6e7f2")))),
                new XElement("VMNetworks", new XElement("VMNetwork", new XElement("ID", Guid.NewGuid()), new XElement("Name", "apicInfra|127.0.0.30|" + Stamp + "|scvmmDom1"),
                    new XElement("LogicalNetworkID", ln), new XElement("UserRoleID", "7708192a-3b4c-45d6-e7f8-091a2b3c4d69"))),
                new XElement("LogicalSwitches", new XElement("LogicalSwitch", new XElement("ID", ls), new XElement("Name", "apicVswitch_scvmmDom1"),
                    new XElement("Description", "APIC Logical switch for vmmDomainName scvmmDom1 vmmCtrlrName scvmm01 having CloudName Calranex Cloud"))),
                new XElement("VirtualNetworks", new XElement("VirtualNetwork", new XElement("ID", Guid.NewGuid()), new XElement("Name", "apicVswitch_scvmmDom1"),
                    new XElement("LogicalSwitchID", ls), new XElement("VMHostID", "22b3c4d5-e6f7-4081-92a3-b4c5d6e7f803"),
                    new XElement("VMHostNetworkAdapterIDs", new XElement("guid", "33c4d5e6-f708-4192-a3b4-c5d6e7f80914")))));
            // Only the first Cloud of the seed gets the logical network. If the seed has no Clouds
            // or Cloud element, Element returns null and this throws.
            store.Root.Element("Clouds").Element("Cloud").Add(new XElement("LogicalNetworkIDs", new XElement("guid", ln)));
            // The tenant's user role with its quota on the cloud, as WAP (through SPF) makes it for a subscription: its ID is the subscription's.
            store.Root.Element("UserRoles").Add(new XElement("UserRole", new XElement("ID", Subscription), new XElement("Name", Account + "_" + Subscription),
                new XElement("Profile", "TenantAdmin")));
            // RoleID points at the user role added just above, so this quota on Cloud belongs to
            // the subscription's role.
            store.Root.Element("UserRoleQuotas").Add(new XElement("UserRoleQuota", new XElement("ID", Guid.NewGuid()), new XElement("Name", Account + "_" + Subscription),
                new XElement("RoleID", Subscription), new XElement("CloudID", Cloud)));
            Store = Path.Combine(dir, "scvmm.xml");
            // The store is written before the site starts. The site and the pwsh runs of Scvmm
            // both read and change this file through CALRANEX_SCVMM_STORE.
            store.Save(Store);

            ApicAddress = Start(null, Path.Combine(root, "stubs/Apic/bin/Debug/Apic.exe"), "0", User, Password, Path.Combine(root, "stubs/Apic/seed.xml"));
            // The login must come first: it leaves the session cookie in cookies, and every later
            // Apic call sends it.
            Apic("POST", "aaaLogin.xml", "<aaaUser name='" + User + "' pwd='" + Password + "'/>");

            // The site runs from a copy: the provider writes its logs beside Global.asax.
            string site = Path.Combine(dir, "site");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string f in new[] { "Global.asax", "Web.config" })
                File.Copy(Path.Combine(root, "Calranex.ACI.WAP.Api", f), Path.Combine(site, f));
            // GetFiles without a search option returns only the top level of bin, so the copy is
            // flat.
            foreach (string f in Directory.GetFiles(Path.Combine(root, "Calranex.ACI.WAP.Api/bin")))
                File.Copy(f, Path.Combine(site, "bin", Path.GetFileName(f)));
            // MONO_REGISTRY_PATH under dir gives the site its own registry, empty at first. HOME
            // also points inside the directory that Dispose deletes.
            SiteAddress = Start(new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Path.Combine(dir, "registry") }, { "HOME", dir }, { "CALRANEX_SCVMM_STORE", Store },
                { "CALRANEX_PWSH", ApicVmmServiceRun.Pwsh }, { "CALRANEX_PSMODULEPATH", Path.Combine(root, "stubs/VirtualMachineManager/bin") }
            }, Path.Combine(root, "stubs/AspNetHost/bin/Debug/AspNetHost.exe"), "0", site);

            Client = NewClient("aciAdmin", "aciAdmin");
            // This must follow the site's start, because EndpointAddress is the site's own
            // address. Until this call the provider has no APIC credentials.
            Client.UpdateAdminSettingsAsync(new AdminSettings { EndpointAddress = SiteAddress, Username = User, Password = Password, ApicAddresses = ApicAddress }).Wait();

            // The WAP admin's VPC plan, and the tenant's subscription to it (WAP's notification: the provider adds the APIC tenant).
            Client.UpdateACIPlan(new ACIPlan { ID = Plan, VmmDomain = Cloud, IsVpcEnabled = true, maxEPGAllowed = 10, maxBDAllowed = 10, maxCtxAllowed = 10, maxPublicIPAllowed = 1, L4L7ServicesPool = "uni/tn-common/svcs-Pool1",
                LbDeviceID = "uni/tn-common/lDevVip-F5-LB1", LbVipRange = "10.50.0.10-10.50.0.20",
                SharedServices = new List<SharedService> { new SharedService { ContractDn = "uni/tn-common/brc-WebSvc", Description = "web" } } }).Wait();
            // Plan and Cloud hold no quotes or backslashes, so plain concatenation gives valid
            // JSON.
            var quota = new ServiceQuotaSetting { Key = "aciPlanData", Value = "{\"ID\":\"" + Plan + "\",\"VmmDomain\":\"" + Cloud + "\",\"MapApicTenant\":false}" };
            // EnsureSuccessStatusCode makes a refused subscription fail the setup here rather than
            // in a later test. The path holds no "services/ACI/", so it reaches
            // admin/subscriptions as written.
            Client.httpClient.PostAsJsonAsync(SiteAddress + "/admin/subscriptions", new Subscription { SubscriptionId = Subscription, SubscriptionName = "tenant",
                AdminId = Account, QuotaSettings = new List<ServiceQuotaSetting> { quota } }).Result.EnsureSuccessStatusCode();
            // The tenant's network "Front", which the contract and external network tests use once the policy worker has it.
            Client.AddEndPointGroup(Subscription, new EndPointGroup { Name = "Front", SubscriptionId = Subscription, AccountName = Account, PlanId = Plan }).Wait();
        }

        /// <summary>A stand-in program started with mono; its address from the "listening on" line it prints.</summary>
        string Start(Dictionary<string, string> env, string exe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")));
            foreach (var kv in env ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            // Once the process is in processes, Dispose kills it, even when Setup fails later.
            return ApicVmmServiceRun.StartStandIn(psi, processes, new List<string>());
        }

        /// <summary>An ACIClient whose requests go as WAP forwards them: services/ACI/x to the provider's admin/x,
        /// {sub}/services/ACI/x to subscriptions/{sub}/x, with the Basic credentials WAP registered for the provider.</summary>
        public ACIClient NewClient(string user, string password)
        {
            return new ACIClient(new Uri(SiteAddress + "/"), new WapForwarding(user, password)) { };
        }

        class WapForwarding : MessageProcessingHandler
        {
            readonly AuthenticationHeaderValue auth;

            public WapForwarding(string user, string password)
                : base(new HttpClientHandler())
            {
                // A null user leaves auth null, and ProcessRequest then clears any Authorization
                // header.
                if (user != null)
                    auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":" + password)));
            }

            protected override HttpRequestMessage ProcessRequest(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var uri = new UriBuilder(request.RequestUri);
                string path = uri.Path.TrimStart('/');
                // This is an ordinal search, and 13 is the length of "services/ACI/".
                // "services/ACI/plans" becomes "admin/plans". "abc/services/ACI/ctx" (at = 4)
                // becomes "subscriptions/abc/ctx", because the slash before "services" stays with
                // the prefix. Other paths pass unchanged, and UriBuilder keeps the query string.
                int at = path.IndexOf("services/ACI/", StringComparison.Ordinal);
                if (at == 0)
                    uri.Path = "admin/" + path.Substring(13);
                else if (at > 0)
                    uri.Path = "subscriptions/" + path.Substring(0, at) + path.Substring(at + 13);
                request.RequestUri = uri.Uri;
                request.Headers.Authorization = auth;
                return request;
            }

            /// <summary>
            /// MessageProcessingHandler requires this override; responses pass through untouched.
            /// </summary>
            protected override HttpResponseMessage ProcessResponse(HttpResponseMessage response, CancellationToken cancellationToken)
            {
                return response;
            }
        }

        /// <summary>A request straight to the APIC stand-in (logged in as the admin).</summary>
        public string Apic(string method, string path, string body = null)
        {
            return ApicVmmServiceRun.Apic(ApicAddress, cookies, method, path, body);
        }

        /// <summary>Waits until the provider's tenant cache (filled by the policy worker every 90 s) holds the subscription's EPG.</summary>
        public void WaitForEpg(string name)
        {
            Assert.True(ApicVmmServiceRun.Until(() => Client.GetEndpointGroupsInfo(Subscription).Result.Any(e => e.Name == name), 240), name + " not listed");
        }

        /// <summary>A script in pwsh with the SCVMM stand-in's module, on this site's SCVMM (as the Apic VMM Service changes it).</summary>
        public string Scvmm(string script)
        {
            return ApicVmmServiceRun.RunPwsh("Import-Module virtualmachinemanager; " + script, new Dictionary<string, string>
            {
                { "CALRANEX_SCVMM_STORE", Store }, { "PSModulePath", Path.Combine(ApicVmmServiceRun.Root, "stubs/VirtualMachineManager/bin") }
            });
        }

        /// <summary>The provider's log so far.</summary>
        public string Log()
        {
            // FileShare.ReadWrite lets the log be read while the site still holds it open for
            // writing; without it the open would fail. Matching files are joined in GetFiles
            // order. Before the site has made Logs, this throws DirectoryNotFoundException.
            return string.Concat(Directory.GetFiles(Path.Combine(dir, "site/Logs"), "Calranex_APIC_SCVMM_Service*").Select(f =>
            {
                using (var s = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(s))
                    return r.ReadToEnd();
            }));
        }

        public void Dispose()
        {
            foreach (Process p in processes.Where(p => !p.HasExited))
                p.Kill();
            // Delete errors are swallowed so that Dispose, which the constructor's catch also
            // calls, cannot replace the original exception.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// xUnit makes one ResourceProviderSite for every class in this collection and runs those
    /// classes one after another. Whatever one test leaves in the tenant, the store or APIC, the
    /// next test sees.
    /// </summary>
    [CollectionDefinition("ResourceProviderSite")]
    public class ResourceProviderSiteCollection : ICollectionFixture<ResourceProviderSite>
    {
    }
}
