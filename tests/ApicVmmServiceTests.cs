/*
 * Runs ApicVMMService end to end for xUnit: a seeded APIC server process, a private copy of the
 * SCVMM store XML, and a private HOME and registry in a temp folder. Setup logs in to the APIC,
 * registers this machine as the domain's controller, and makes the HTTPS certificate the service's
 * listener loads. It then starts the service and sets its APIC credentials with the PowerShell
 * cmdlet. The tests share one fixture, so what one test changes is seen by the next. They observe
 * the service by polling the store XML and the APIC request log with Until.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>`mono ApicVMMService.exe run` (005) against the seeded APIC stand-in and an SCVMM stand-in store of its own,
    /// with a registry of its own; its APIC credentials set through the 013 cmdlet Set-ApicCredentials.</summary>
    public class ApicVmmServiceRun : IDisposable
    {
        /// <summary>
        /// Three folders above the test assembly's folder; every stub, tool and build path below is
        /// resolved from here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
        public const string User = "admin", Password = "apic-pass", Web = "Tenant1|App1|Web|scvmmDom1", Ctrlr = "mo/comp/prov-Microsoft/ctrlr-[scvmmDom1]-scvmm01";
        /// <summary>
        /// A fresh folder for each fixture; it serves as HOME, so the certificate folder, registry
        /// and store all live inside it and Dispose removes them together.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "apicvmm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the APIC login session that Setup's aaaLogin POST creates; every later instance
        /// Apic call reuses it, so the login must come first.
        /// </summary>
        readonly CookieContainer cookies = new CookieContainer();
        readonly List<string> apicLog = new List<string>();
        readonly List<Process> apic = new List<Process>();
        Process service;
        public string ApicAddress, Store;

        /// <summary>
        /// If Setup throws, no instance is returned and nothing else could dispose it, so started
        /// processes are killed and the folder is removed before rethrowing.
        /// </summary>
        public ApicVmmServiceRun()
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
            Directory.CreateDirectory(dir);
            // The SCVMM server is this machine, named as the service names it (GetLocalHostnameOrIps).
            var ip = IPGlobalProperties.GetIPGlobalProperties();
            // Lower-cased host and domain names joined with a dot; this becomes the controller's
            // hostOrIp posted below.
            string fqdn = (ip.HostName + "." + ip.DomainName).ToLower();
            Store = Path.Combine(dir, "store.xml");
            File.Copy(Path.Combine(Root, "stubs/VirtualMachineManager/seed.xml"), Store);

            // The APIC address is read from the process's "listening on" line rather than fixed,
            // waiting up to 30 seconds.
            ApicAddress = StartStandIn(new ProcessStartInfo("mono", Path.Combine(Root, "stubs/Apic/bin/Debug/Apic.exe") + " 0 " + User + " " + Password + " " + Path.Combine(Root, "stubs/Apic/seed.xml")), apic, apicLog, 30);
            Apic("POST", "aaaLogin.xml", "<aaaUser name='" + User + "' pwd='" + Password + "'/>");
            // This SCVMM as the domain's controller.
            Apic("POST", "mo/uni/vmmp-Microsoft/dom-scvmmDom1/ctrlr-scvmm01.xml", "<vmmCtrlrP name='scvmm01' hostOrIp='" + fqdn + "'/>");

            // The service's HTTPS certificate (Mono's HttpListener takes it from ~/.config/.mono/httplistener/8730.cer|pvk); pwsh trusts it.
            string certs = Path.Combine(dir, ".config/.mono/httplistener"), pvk = Path.Combine(certs, "8730.pvk"), cer = Path.Combine(certs, "8730.cer");
            Directory.CreateDirectory(certs);
            PortalRun.MakeCertificate(pvk, cer, new Dictionary<string, string> { { "HOME", dir } });
            // Wraps the DER certificate as PEM (base64 split into lines); Ps points SSL_CERT_FILE
            // at this file so pwsh accepts the service's certificate.
            File.WriteAllText(Path.Combine(dir, "service.pem"), "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(File.ReadAllBytes(cer), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");

            // HOME set to dir makes the service load the 8730 certificate created above;
            // MONO_REGISTRY_PATH keeps registry writes inside the temp folder.
            service = Start("mono", Path.Combine(Root, "ApicVMMService/bin/Debug/ApicVMMService.exe") + " run", new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Path.Combine(dir, "registry") }, { "HOME", dir }, { "CALRANEX_SCVMM_STORE", Store },
                { "CALRANEX_PWSH", Pwsh }, { "CALRANEX_PSMODULEPATH", Path.Combine(Root, "stubs/VirtualMachineManager/bin") }
            });
            // Starting the asynchronous reads with no handler keeps draining the redirected pipes,
            // so the service never blocks on full output buffers.
            service.BeginOutputReadLine();
            service.BeginErrorReadLine();
            // Polls for up to 60 seconds; any HTTP response, even an error status, counts as the
            // service being up.
            Assert.True(Until(() => Answers("https://127.0.0.1:8730/ApicVMMService/GetApicCredentials"), 60), "Apic VMM Service did not answer");
            Assert.Contains("successfully set", Ps("$p = ConvertTo-SecureString '" + Password + "' -AsPlainText -Force; Set-ApicCredentials 127.0.0.1 " + ApicAddress + " -UserName " + User + " -Password $p"));
        }

        public static string Pwsh
        {
            // An environment override wins, otherwise the pwsh under the repository's .tools
            // folder is used.
            get { return Environment.GetEnvironmentVariable("CALRANEX_PWSH") ?? Path.Combine(Root, ".tools/pwsh/pwsh"); }
        }

        static Process Start(string file, string args, Dictionary<string, string> env)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // A null env means no extra variables.
            foreach (var kv in env ?? new Dictionary<string, string>())
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        /// <summary>A script run in pwsh with the 013 module (and the SCVMM stand-in's module) imported; its output and errors.</summary>
        public string Ps(string script)
        {
            var env = new Dictionary<string, string> { { "CALRANEX_SCVMM_STORE", Store }, { "PSModulePath", Path.Combine(Root, "stubs/VirtualMachineManager/bin") }, { "SSL_CERT_FILE", Path.Combine(dir, "service.pem") } };
            string module = Path.Combine(Root, "Calranex.ACI.SCVMM.PowerShell/bin/Debug/Calranex.ACI.SCVMM.PowerShell.psd1");
            // Plain-text rendering keeps ANSI colour codes out of the output that tests compare,
            // and hiding progress keeps progress records out of it; the module is imported before
            // the caller's script.
            script = "$PSStyle.OutputRendering = 'PlainText'; $ProgressPreference = 'SilentlyContinue'; Import-Module '" + module + "'; " + script;
            return RunPwsh(script, env);
        }

        /// <summary>A script run in a new pwsh with these environment variables (and working folder); its output and errors.</summary>
        public static string RunPwsh(string script, Dictionary<string, string> env, string workingDirectory = "")
        {
            // -EncodedCommand takes base64 of UTF-16LE text (Encoding.Unicode), so the script
            // needs no shell quoting.
            var psi = new ProcessStartInfo(Pwsh, "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workingDirectory
            };
            foreach (var kv in env)
                psi.EnvironmentVariables[kv.Key] = kv.Value;
            using (Process p = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and stall the child; the result is all stdout followed by all stderr,
                // not interleaved.
                Task<string> err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return output.Trim();
            }
        }

        internal static bool Answers(string url)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // Any certificate is accepted, because only reachability is being checked.
                request.ServerCertificateValidationCallback = (s, c, ch, e) => true;
                request.GetResponse().Close();
                return true;
            }
            catch (WebException e)
            {
                // A WebException that carries a response means the server answered with an error
                // status; no response (refused, TLS or protocol failure) means false, which the
                // plain-HTTP check in the tests relies on.
                return e.Response != null;
            }
        }

        public string Apic(string method, string path, string body = null)
        {
            return Apic(ApicAddress, cookies, method, path, body);
        }

        /// <summary>A request to the APIC stand-in at address with the login's cookies.</summary>
        public static string Apic(string apicAddress, CookieContainer cookies, string method, string path, string body = null)
        {
            // The URL is address + "/api/" + path, e.g. "aaaLogin.xml" becomes
            // "<address>/api/aaaLogin.xml"; StartStandIn trims the trailing slash so no double
            // slash appears.
            var request = (HttpWebRequest)WebRequest.Create(apicAddress + "/api/" + path);
            request.Method = method;
            request.CookieContainer = cookies;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            // A non-success status throws WebException, which fails the calling test.
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        /// <summary>Lines of the APIC stand-in's request log holding text (a sync cycle GETs vmmCtrlrP once).</summary>
        public int ApicLog(string text)
        {
            // Uses the same lock as the output handler in StartStandIn, which appends lines from
            // event threads.
            lock (apicLog) return apicLog.Count(l => l.Contains(text));
        }

        public HashSet<string> ScvmmNames()
        {
            try
            {
                // Collects the text of every Name element anywhere in the store; any load or parse
                // exception yields an empty set, so Until simply retries.
                return new HashSet<string>(XDocument.Load(Store).Descendants("Name").Select(n => n.Value));
            }
            catch (Exception)
            {
                return new HashSet<string>();
            }
        }

        /// <summary>The SCVMM ID of the VM network named name, null when there is none.</summary>
        public string VmNetworkId(string name)
        {
            // Takes the ID of the first VMNetwork whose Name matches; unlike ScvmmNames, load
            // errors propagate.
            return XDocument.Load(Store).Descendants("VMNetwork").Where(n => (string)n.Element("Name") == name).Select(n => (string)n.Element("ID")).FirstOrDefault();
        }

        /// <summary>Starts a stand-in that prints "listening on &lt;url&gt;" when ready, its output lines kept in log; its url.</summary>
        public static string StartStandIn(ProcessStartInfo psi, List<Process> started, List<string> log, int seconds = 60)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            Process p = Process.Start(psi);
            started.Add(p);
            // A null Data marks the end of a stream and is skipped; other lines are appended under
            // the log's lock.
            DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (log) log.Add(e.Data); };
            p.OutputDataReceived += keep;
            p.ErrorDataReceived += keep;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            Func<string> listening = () => { lock (log) return log.FirstOrDefault(l => l.StartsWith("listening on ")); };
            Assert.True(Until(() => listening() != null, seconds), psi.FileName + " " + psi.Arguments + " did not start");
            return listening().Substring(13).TrimEnd('/');
        }

        public static bool Until(Func<bool> done, int seconds = 180)
        {
            // Checks once per second until done returns true or the deadline passes; with seconds
            // at 0 done is never called and the result is false.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(1000))
                if (done())
                    return true;
            return false;
        }

        public void Dispose()
        {
            // service is null when Setup failed before starting it, hence the null filter;
            // processes that have already exited are skipped.
            foreach (Process p in apic.Concat(new[] { service }).Where(p => p != null && !p.HasExited))
                p.Kill();
            // Errors while deleting are ignored so Dispose still completes.
            try { Directory.Delete(dir, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// One ApicVmmServiceRun is created for all tests in this class, so they share the service,
    /// store and APIC state.
    /// </summary>
    public class ApicVmmServiceTests : IClassFixture<ApicVmmServiceRun>
    {
        readonly ApicVmmServiceRun run;

        public ApicVmmServiceTests(ApicVmmServiceRun run)
        {
            this.run = run;
        }

        [Fact]
        public void SyncCreatesSwitchNetworksAndInventoryAndDropsTheNetworkOfADeletedEpg()
        {
            // Waits for the switch, the logical network and the EPG's VM network to appear in the
            // store.
            Assert.True(ApicVmmServiceRun.Until(() => run.ScvmmNames().IsSupersetOf(new[] { "apicVswitch_scvmmDom1", "apicLogicalNetwork_scvmmDom1", ApicVmmServiceRun.Web })));
            Assert.True(ApicVmmServiceRun.Until(() => run.Apic("GET", ApicVmmServiceRun.Ctrlr + ".xml?query-target=subtree").Contains("name=\"hv01.calranex.local\"")));
            Assert.Contains("operSt=\"online\"", run.Apic("GET", ApicVmmServiceRun.Ctrlr + ".xml"));
            Assert.Contains("state=\"applied\"", run.Apic("GET", "mo/uni/vmmp-Microsoft/dom-scvmmDom1/ctrlr-scvmm01/plInf-[uni/tn-Tenant1/ap-App1/epg-Web].xml"));

            // Later cycles keep the EPG's VM network as it is.
            string id = run.VmNetworkId(ApicVmmServiceRun.Web);
            // Each sync cycle GETs vmmCtrlrP once, so waiting for two more GETs makes sure at
            // least one full cycle has run after the ID was read; an unchanged ID shows the
            // network was not recreated.
            int cycles = run.ApicLog("vmmCtrlrP.xml");
            Assert.True(ApicVmmServiceRun.Until(() => run.ApicLog("vmmCtrlrP.xml") >= cycles + 2));
            Assert.Equal(id, run.VmNetworkId(ApicVmmServiceRun.Web));

            // Deleting the EPG on the APIC should make a later cycle remove its VM network from
            // the store.
            run.Apic("DELETE", "mo/uni/tn-Tenant1/ap-App1/epg-Web.xml");
            Assert.True(ApicVmmServiceRun.Until(() => !run.ScvmmNames().Contains(ApicVmmServiceRun.Web)));
        }

        [Fact]
        public void HeartbeatPostsTheControllerHealth()
        {
            // The regex needs a first digit of 1–9, so hbCount must be nonzero, meaning at least
            // one heartbeat was posted.
            Assert.True(ApicVmmServiceRun.Until(() => Regex.IsMatch(run.Apic("GET", ApicVmmServiceRun.Ctrlr + "/vmmAgtStatus.xml"), "hbCount=\"[1-9]")));
        }

        [Fact]
        public void CmdletsReadTheSettingsAndOpflexInfoAndAnExcludedCloudIsLeftAlone()
        {
            string settings = "% { $_.Username + '|' + $_.ApicAddresses + '|' + $_.ConnectionStatus }";
            Assert.Equal(ApicVmmServiceRun.User + "|" + run.ApicAddress + "|Connected", run.Ps("Get-ApicCredentials 127.0.0.1 | " + settings));
            Assert.Equal(ApicVmmServiceRun.User + "|" + run.ApicAddress + "|Connected", run.Ps("Get-ApicConnInfo | " + settings));
            // The settings, with the APIC password, go over TLS only.
            Assert.False(ApicVmmServiceRun.Answers("http://127.0.0.1:8730/ApicVMMService/GetApicCredentials"));

            // hv01 gets a virtual switch from the APIC logical switch, as when the switch is deployed to the host.
            Assert.True(ApicVmmServiceRun.Until(() => run.ScvmmNames().Contains("apicVswitch_scvmmDom1")));
            // Adds a virtual network for the APIC logical switch on the first host, bound to the
            // first host adapter, directly into the store, and then asks for opflex info of hv01
            // and of an unknown host.
            string opflex = run.Ps("Import-Module virtualmachinemanager; $null = [VirtualMachineManagerStandIn.VmmStore]::Update[object]([Func[VirtualMachineManagerStandIn.VmmStore,object]]{ param($s) "
                + "$n = [Microsoft.SystemCenter.VirtualMachineManager.VirtualNetwork]::new(); $n.ID = [guid]::NewGuid(); $n.Name = 'apicVswitch_scvmmDom1'; "
                + "$n.LogicalSwitchID = ($s.LogicalSwitches | ? Name -eq 'apicVswitch_scvmmDom1').ID; $n.VMHostID = $s.Hosts[0].ID; "
                + "$n.VMHostNetworkAdapterIDs.Add($s.HostNetworkAdapters[0].ID); $s.VirtualNetworks.Add($n) }); "
                + "Get-ACIScvmmOpflexInfo 127.0.0.1 hv01, nosuchhost | % { $_.HostName + '|' + $_.VtepIpAddress + '|' + $_.VtepMacAddress }");
            Assert.Contains("hv01.calranex.local|127.0.0.11|00:15:5D:0A:01:01", opflex);
            Assert.Contains("No OpflexInfo found on HostName nosuchhost", opflex);

            // {0} is replaced by the endpoint name; the output is just the status code.
            string post = "Invoke-WebRequest -Method Post https://127.0.0.1:8730/ApicVMMService/{0}/scvmmDom1 | % StatusCode";
            Assert.Equal("200", run.Ps(string.Format(post, "AddToExcludedClouds")));
            // The new EPG Db is created after scvmmDom1 is excluded, so two cycles must pass
            // without its VM network appearing.
            run.Apic("POST", "mo/uni.xml", "<fvAEPg dn='uni/tn-Tenant1/ap-App1/epg-Db'><fvRsBd tnFvBDName='BD1'/><fvRsDomAtt tDn='uni/vmmp-Microsoft/dom-scvmmDom1'/></fvAEPg>");
            int cycles = run.ApicLog("vmmCtrlrP.xml");
            Assert.True(ApicVmmServiceRun.Until(() => run.ApicLog("vmmCtrlrP.xml") >= cycles + 2));
            Assert.DoesNotContain("Tenant1|App1|Db|scvmmDom1", run.ScvmmNames());

            // Once the exclusion is removed, a later cycle creates the Db network.
            Assert.Equal("200", run.Ps(string.Format(post, "RemoveFromExcludedClouds")));
            Assert.True(ApicVmmServiceRun.Until(() => run.ScvmmNames().Contains("Tenant1|App1|Db|scvmmDom1")));
        }

        [Fact]
        public void WrongApicPasswordIsRefusedAndChangesNothing()
        {
            string get = "Get-ApicCredentials 127.0.0.1 | % { $_.Username + '|' + $_.ApicAddresses + '|' + $_.ConnectionStatus }";
            string before = run.Ps(get);

            // Uses both a wrong password and a different user name; the settings read before and
            // after must be identical.
            string set = run.Ps("$p = ConvertTo-SecureString 'wrong' -AsPlainText -Force; Set-ApicCredentials 127.0.0.1 " + run.ApicAddress + " -UserName other -Password $p");
            Assert.StartsWith("Failed cmdlet with Error: Invalid APIC credential.", set);
            Assert.Equal(before, run.Ps(get));

            // Certificate login with a certificate this machine does not hold is refused the same way.
            Assert.StartsWith("Failed cmdlet with Error: Invalid APIC Connection Settings.", run.Ps("Set-ApicConnInfo 127.0.0.1 " + run.ApicAddress + " CN=nosuchcert"));
            Assert.Equal(before, run.Ps(get));
        }
    }
}
