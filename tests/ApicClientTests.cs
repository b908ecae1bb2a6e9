/*
 * Starts Apic.exe under mono, waits for its "listening on" line to learn its address, and then
 * writes to the registry values that ApicClient reads: the user name, the password protected with
 * DPAPI and random entropy, an empty certificate name and the address. ApicClientTests shares one
 * such process across all its tests as an xunit class fixture. Each test instance rewrites the
 * addresses before it runs, because one test changes them. The tests call ApicClient's static
 * methods to post a tenant and delete one of its children, to send a rejected post, to read seeded
 * objects back as typed items and to fall over to a second address.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Microsoft.Win32;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>The APIC stand-in (stubs/Apic) on a free port, its address and credentials set in ApicClient's registry values.</summary>
    public class ApicStandIn : IDisposable
    {
        /// <summary>
        /// The same pair goes to Apic.exe on its command line and into the registry, so the client
        /// logs in with exactly what the process accepts.
        /// </summary>
        public const string User = "admin", Password = "apic-pass";
        readonly Process apic;
        public readonly string Address;

        public ApicStandIn()
        {
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/Apic/bin/Debug/Apic.exe"));
            apic = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0 " + User + " " + Password)
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            var listening = new TaskCompletionSource<string>();
            // "listening on " is 13 characters, so Substring(13) leaves the URL. The trailing
            // slash is trimmed so paths can be appended, and TrySetResult lets later matching
            // lines pass without throwing.
            apic.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("listening on ")) listening.TrySetResult(e.Data.Substring(13).TrimEnd('/')); };
            apic.BeginOutputReadLine();
            // Waits at most 30 seconds; Address is read from the task only after this succeeds.
            Assert.True(listening.Task.Wait(30000), "APIC stand-in did not start");
            Address = listening.Task.Result;

            // The random entropy is stored next to the ciphertext because Unprotect needs both,
            // and CurrentUser scope lets only this user account decrypt the password.
            byte[] entropy = new byte[20];
            new Random().NextBytes(entropy);
            byte[] cryptPassword = ProtectedData.Protect(Encoding.UTF8.GetBytes(Password), entropy, DataProtectionScope.CurrentUser);
            Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegUsername, User);
            Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegPassword, cryptPassword, RegistryValueKind.Binary);
            Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegEntropy, entropy, RegistryValueKind.Binary);
            Registry.SetValue(ApicClient.ApicRegCredsKey, ApicClient.ApicRegCertname, "");
            SetAddresses(Address);
        }

        public void SetAddresses(string addresses)
        {
            Registry.SetValue(ApicClient.ApicRegConnKey, ApicClient.ApicRegAddresses, addresses);
            // Runs after every address change, including the one the constructor makes.
            ApicClient.ResetCookies(true);
        }

        public void Dispose()
        {
            // Only the process is ended; the registry values written above stay in place.
            apic.Kill();
            apic.Dispose();
        }
    }

    public class ApicClientTests : IClassFixture<ApicStandIn>
    {
        readonly ApicStandIn apic;

        public ApicClientTests(ApicStandIn apic)
        {
            this.apic = apic;
            // One test puts a dead address first, so every test instance restores the single
            // working address before it runs.
            apic.SetAddresses(apic.Address);
        }

        [Fact]
        public void TenantPostedIsReadBackAndDeletedChildIsGone()
        {
            var epg = new fvTenantFvApFvAEPg { name = "Db" };
            var tenant = new fvTenant
            {
                name = "Acme",
                fvAp = new[] { new fvTenantFvAp { name = "App", fvAEPg = new[] { epg } } },
                fvBD = new[] { new fvTenantFvBD { name = "BD1", fvRsCtx = new[] { new fvTenantFvBDFvRsCtx { tnFvCtxName = "Vrf" } } } }
            };
            ApicClient.PolUpdate<fvTenant>(tenant);

            Assert.Equal("Acme", ((imdataFvTenant)ApicClient.GetApicTenantByName("Acme").Items.Single()).name);
            // The nested ap and epg children of the posted tenant come back under the
            // distinguished name built from their names.
            Assert.Equal("uni/tn-Acme/ap-App/epg-Db", ((imdataFvAEPg)ApicClient.GetApicMoByDn("uni/tn-Acme/ap-App/epg-Db").Items.Single()).dn);

            // Reposting the whole tenant with only the EPG marked "deleted" removes just that
            // child; Items is null when the lookup finds nothing, while BD1 is kept.
            epg.status = "deleted";
            ApicClient.PolUpdate(tenant);
            Assert.Null(ApicClient.GetApicMoByDn("uni/tn-Acme/ap-App/epg-Db").Items);
            Assert.NotNull(ApicClient.GetApicMoByDn("uni/tn-Acme/BD-BD1").Items);
        }

        [Fact]
        public void RejectedPostRaisesHttpResponseExceptionWithApicError()
        {
            // The body is an unclosed XML tag, so the APIC answers 400 and its error text arrives
            // in ReasonPhrase.
            var ex = Assert.Throws<HttpResponseException>(() => ApicClient.PolUpdateStr("<fvTenant name=\"Bad\""));
            Assert.Equal(HttpStatusCode.BadRequest, ex.Response.StatusCode);
            Assert.Contains("Unable to parse", ex.Response.ReasonPhrase);
        }

        [Fact]
        public void SeededControllerEpgsAndSubnetsComeBackTyped()
        {
            imdataVmmCtrlrP ctrlr = ApicClient.GetApicvmmCtrlrP().Items.Cast<imdataVmmCtrlrP>().Single();
            Assert.Equal("scvmm01.calranex.lab", ctrlr.hostOrIp);
            Assert.Equal("Calranex Cloud", ctrlr.rootContName);

            imdataVmmEpPD epPD = ApicClient.GetApicEpgs("scvmmDom1").Items.Cast<imdataVmmEpPD>().Single();
            Assert.Equal("uni/tn-Tenant1/ap-App1/epg-Web", epPD.epgPKey);
            // A nonzero VLAN shows that the encap string of the seeded EPG was parsed.
            Assert.NotEqual(0u, ApicClient.GetVlanFromEncap(epPD.encap));

            Assert.Contains(ApicClient.GetApicSubnets().Items.Cast<imdataFvSubnet>(), s => s.ip == "10.10.2.1/24" && s.dn.Contains("/epg-Web/"));
        }

        [Fact]
        public void WrongPasswordFailsAndNextAddressIsUsedWhenFirstDoesNotAnswer()
        {
            // A wrong password surfaces as a WebException from Login.
            Assert.Throws<WebException>(() => ApicClient.Login(apic.Address, ApicStandIn.User, "wrong"));

            // Binding port 0 yields a free port; once the listener stops, nothing listens there,
            // so connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int deadPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The addresses are separated by ';' with the dead one first, so the read below
            // succeeds only if the client moves on to the second address.
            apic.SetAddresses("http://127.0.0.1:" + deadPort + ";" + apic.Address);
            Assert.Equal("Tenant1", ((imdataFvTenant)ApicClient.GetApicMoByDn("uni/tn-Tenant1").Items.Single()).name);
        }
    }
}
