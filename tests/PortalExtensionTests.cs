using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>The WAP portal site (stubs/Wap/Portal/Site with the 006 and 014 extensions) over HTTPS in AspNetHost, the WAP
    /// stand-in, the resource provider (002) in AspNetHost and the seeded APIC stand-in, each process with its own home,
    /// registry and SCVMM store. The resource provider is registered and given its APIC as the admin portal does it.</summary>
    public class PortalRun : IDisposable
    {
        static readonly string Root = ApicVmmServiceRun.Root;
        public const string ApicUser = "admin", ApicPassword = "apic-pass", RpUser = "aciAdmin", RpPassword = "aciAdmin";
        public const string Sub1 = "6d3c5b1e-8a2f-4c47-9e0d-1f2a3b4c5d6e";
        readonly string dir = Path.Combine(Path.GetTempPath(), "portal-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> processes = new List<Process>();
        public string ApicAddress, RpAddress, WapAddress, PortalAddress, AdminToken, TenantToken, Home;

        public PortalRun()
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
            Home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(Home, ".local/share"));
            string store = Path.Combine(dir, "store.xml");
            File.Copy(Path.Combine(Root, "stubs/VirtualMachineManager/seed.xml"), store);
            var env = new Dictionary<string, string>
            {
                { "HOME", Home }, { "MONO_REGISTRY_PATH", Path.Combine(dir, "registry") }, { "CALRANEX_SCVMM_STORE", store },
                { "CALRANEX_PWSH", ApicVmmServiceRun.Pwsh }, { "CALRANEX_PSMODULEPATH", Path.Combine(Root, "stubs/VirtualMachineManager/bin") }
            };
            string host = Path.Combine(Root, "stubs/AspNetHost/bin/Debug/AspNetHost.exe");

            ApicAddress = Start("mono", Path.Combine(Root, "stubs/Apic/bin/Debug/Apic.exe") + " 0 " + ApicUser + " " + ApicPassword + " " + Path.Combine(Root, "stubs/Apic/seed.xml"), env);
            RpAddress = Start("mono", host + " 0 " + Path.Combine(Root, "002_Api"), env);
            string pem = Path.Combine(dir, "wap.pem");
            WapAddress = Start("dotnet", Path.Combine(Root, "stubs/Wap/bin/Debug/Wap.dll") + " 0 " + Path.Combine(Root, "stubs/Wap/seed.xml") + " " + pem, env);
            // The portal's Mono trusts the WAP stand-in's certificate; Mono's TLS matches a certificate's DNS name, not its IP address.
            Run("cert-sync", "--user " + pem, env);
            string wapForPortal = WapAddress.Replace("127.0.0.1", "localhost");

            // The portal site: a copy of the site folder with its settings pointing at the WAP stand-in, served over HTTPS
            // with a certificate of its own (Mono's HttpListener takes it from ~/.config/.mono/httplistener/<port>.cer|pvk).
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string certs = Path.Combine(Home, ".config/.mono/httplistener");
            Directory.CreateDirectory(certs);
            Run("makecert", "-r -n CN=127.0.0.1 -sv " + Path.Combine(certs, port + ".pvk") + " " + Path.Combine(certs, port + ".cer"), env);
            string site = Path.Combine(dir, "portal");
            Copy(Path.Combine(Root, "stubs/Wap/Portal/Site"), site);
            string config = File.ReadAllText(Path.Combine(site, "Web.config"));
            File.WriteAllText(Path.Combine(site, "Web.config"), config.Replace("http://127.0.0.1:30004/", wapForPortal).Replace("http://127.0.0.1:30005/", wapForPortal));
            PortalAddress = Start("mono", host + " " + port + " " + site + " https", env);

            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            AdminToken = TokenIssuer.GetWindowsAuthToken(WapAddress.TrimEnd('/'), "CALRANEX", "wapadmin", "wap-admin-pass");
            TenantToken = TokenIssuer.GetMembershipAuthToken(WapAddress.TrimEnd('/'), "tenant1@calranex.local", "tenant1-pass", CertificateValidation.Disabled);

            // The admin's settings page: first where the resource provider is (registers it in WAP), then its APIC.
            Admin("UpdateAdminSettings", new { EndpointAddress = RpAddress, Username = RpUser, Password = RpPassword, adminSettingsFlags = 1 });
            Admin("UpdateAdminSettings", new { EndpointAddress = RpAddress, Username = ApicUser, Password = ApicPassword, ApicAddresses = ApicAddress, adminSettingsFlags = 2 });
        }

        /// <summary>Starts a stand-in and waits for its "listening on <address>" line.</summary>
        string Start(string file, string args, Dictionary<string, string> env)
        {
            Process p = Process.Start(Info(file, args, env));
            processes.Add(p);
            string address = null;
            var ready = new System.Threading.ManualResetEventSlim();
            p.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && e.Data.StartsWith("listening on ") && address == null)
                {
                    address = e.Data.Substring(13).TrimEnd('/');
                    ready.Set();
                }
            };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            Assert.True(ready.Wait(TimeSpan.FromSeconds(60)), file + " " + args + " did not start");
            return address;
        }

        static void Run(string file, string args, Dictionary<string, string> env)
        {
            using (Process p = Process.Start(Info(file, args, env)))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        static ProcessStartInfo Info(string file, string args, Dictionary<string, string> env)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var kv in env)
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            return psi;
        }

        static void Copy(string from, string to)
        {
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories).Where(d => !d.Contains("/obj")))
                Directory.CreateDirectory(d.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains("/obj/")))
                File.Copy(f, f.Replace(from, to));
        }

        /// <summary>The JSON the admin portal's scripts POST to /ACIAdmin/<action>; the status and the JSON answer.</summary>
        public JToken Admin(string action, object body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            return Post("ACIAdmin/" + action, body, AdminToken, expected);
        }

        /// <summary>The JSON the tenant portal's scripts POST to /ACITenant/<action>.</summary>
        public JToken Tenant(string action, object body, HttpStatusCode expected = HttpStatusCode.OK)
        {
            return Post("ACITenant/" + action, body, TenantToken, expected);
        }

        JToken Post(string path, object body, string token, HttpStatusCode expected)
        {
            var request = (HttpWebRequest)WebRequest.Create(PortalAddress + "/" + path);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers["Authorization"] = "Bearer " + token;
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
                Assert.True(expected == response.StatusCode, path + ": " + (int)response.StatusCode + " " + text);
                return text.Length == 0 ? null : JToken.Parse(text);
            }
        }

        /// <summary>What the extensions logged (Logger writes under the portal's home).</summary>
        public string PortalLog()
        {
            return string.Join("\n", Directory.GetFiles(Path.Combine(Home, ".local/share"), "*.log").Select(f =>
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
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    public class PortalExtensionTests : IClassFixture<PortalRun>
    {
        readonly PortalRun run;

        public PortalExtensionTests(PortalRun run)
        {
            this.run = run;
        }

        [Fact]
        public void RefusedEpgAnswersThePortalError()
        {
            JToken error = run.Tenant("CreateEndPointGroup", new { subscriptionId = PortalRun.Sub1, endPointGroupToCreate = new { SubscriptionId = PortalRun.Sub1, Subnet = "BD1" } }, HttpStatusCode.InternalServerError);
            Assert.Equal("InternalServerError", (string)error["httpStatusCode"]);
            Assert.False(string.IsNullOrEmpty((string)error["message"]));
        }
    }
}
