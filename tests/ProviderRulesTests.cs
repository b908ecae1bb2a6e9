/*
 * Checks provider rules that run in-process with no live fabric. It covers building a VM network
 * name from its parts and parsing it back to an EPG DN, and moving VM networks out of the pending
 * states. It also covers subnet arithmetic, reached by reflection on private static methods of
 * PoliciesController, and reading tenant, contract, domain and controller names out of DNs.
 */
using System.Collections.Generic;
using ApiUtils = Calranex.ACI.WAP.Api.Utils;
using System.Net;
using System.Reflection;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.Api;
using Calranex.ACI.WAP.Api.Controllers;
using Xunit;

namespace Calranex.ACI.Tests
{
    // Rules of the resource provider (002) that need no APIC or SCVMM.
    public class ProviderRulesTests
    {
        [Fact]
        public void VmNetworkNameLeadsBackToItsEpg()
        {
            // The parts are joined in the order given, with the delimiter between them, so tenant,
            // application, EPG and domain become "Acme|Web|Front|Dom1".
            string name = ApicTenant.GetVmNetworkName("Acme", "Web", "Front", "|", "Dom1");
            Assert.Equal("Acme|Web|Front|Dom1", name);
            // Parsing keeps the first three parts as the tn-, ap- and epg- segments of the DN and
            // leaves the domain out.
            Assert.Equal("uni/tn-Acme/ap-Web/epg-Front", ApicTenant.GetEpgDnFromVmNetwork(name));
        }

        [Fact]
        public void VmNetworkOfCustomDelimiterOrServiceNameParses()
        {
            // The round trip also holds with "~" as the delimiter, so the parser does not depend
            // on "|".
            Assert.Equal("uni/tn-Acme/ap-Web/epg-Front", ApicTenant.GetEpgDnFromVmNetwork(ApicTenant.GetVmNetworkName("Acme", "Web", "Front", "~", "Dom1")));
            // A name that starts with the service prefix yields an empty string instead of a DN.
            Assert.Equal(string.Empty, ApicTenant.GetEpgDnFromVmNetwork(Abbreviation.PREFIX_VMNetwork_Service + "svc1"));
        }

        [Fact]
        public void AppliedAndDeletedNetworksLeaveThePendingState()
        {
            var tenant = new ApicTenant { Name = "Acme" };
            var created = ApicTenant.GetVmNetworkFromEpPD("Acme|Web|Front|Dom1", "100", "", "Cloud1", "Dom1", "10.0.1.0/24", "unenforced", "access", "unknown");
            // The second network is marked PendingDelete before it is added. The first keeps the
            // status it was built with.
            var gone = ApicTenant.GetVmNetworkFromEpPD("Acme|Web|Old|Dom1", "101", "", "Cloud1", "Dom1", "10.0.2.0/24", "unenforced", "access", "unknown");
            gone.Status = SCVMMConfigState.PendingDelete;
            tenant.AddVmNetwork(created);
            tenant.AddVmNetwork(gone);

            var pending = new List<SCVMMVmNetworkConfig>();
            // With empty exclusion collections, both networks count as pending: one awaiting
            // creation and one awaiting deletion.
            tenant.PopulatePendingVmNetworks(pending, new HashSet<string>(), new List<SCVMMVmNetworkConfig>());
            Assert.Equal(2, pending.Count);

            // The first set names the networks that were applied and the second the ones that were
            // deleted. Applied ones become SUCCEEDED, and deleted ones are removed from the
            // VmNetworks dictionary, which is keyed by name.
            tenant.UpdatePendingVmNetworks(new HashSet<string> { created.Name }, new HashSet<string> { gone.Name }, new HashSet<string>());
            Assert.Equal(SCVMMConfigState.SUCCEEDED, created.Status);
            Assert.False(tenant.VmNetworks.ContainsKey(gone.Name));
        }

        /// <summary>
        /// Looks up the named non-public static method on PoliciesController and invokes it with
        /// the parsed address and mask. A misspelled name leaves m null, so Invoke throws.
        /// </summary>
        static IPAddress SubnetMath(string method, string address, string mask)
        {
            MethodInfo m = typeof(PoliciesController).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static);
            return (IPAddress)m.Invoke(null, new object[] { IPAddress.Parse(address), IPAddress.Parse(mask) });
        }

        [Fact]
        public void SubnetOfAGatewayGivesNetworkAndHostRange()
        {
            Assert.Equal("192.168.10.0", SubnetMath("GetNetworkAddress", "192.168.10.1", "255.255.255.0").ToString());
            Assert.Equal("192.168.10.1", SubnetMath("GetHostStartAddress", "192.168.10.1", "255.255.255.0").ToString());
            Assert.Equal("192.168.10.254", SubnetMath("GetHostEndAddress", "192.168.10.1", "255.255.255.0").ToString());
        }

        [Fact]
        public void HostRangeOfASingleAddressIsTheAddress()
        {
            Assert.Equal("10.2.3.4", SubnetMath("GetHostStartAddress", "10.2.3.4", "255.255.255.255").ToString());
            Assert.Equal("10.2.3.4", SubnetMath("GetHostEndAddress", "10.2.3.4", "255.255.255.255").ToString());
        }

        [Fact]
        public void DnsGiveTheirTenantContractAndDomain()
        {
            // The tenant comes from the tn- segment and the contract from the brc- segment. The
            // dom- and ctrlr- segments are returned through the out parameters.
            Assert.Equal("Acme", ApiUtils.GetTenantFromContractDn("uni/tn-Acme/brc-WebToDb"));
            Assert.Equal("WebToDb", ApiUtils.GetContractFromDn("uni/tn-Acme/brc-WebToDb"));
            string dom, ctrlr;
            ApiUtils.GetDomNameFromVmmCtrlrP("uni/vmmp-Microsoft/dom-Dom1/ctrlr-Scvmm1", out dom, out ctrlr);
            Assert.Equal("Dom1", dom);
            Assert.Equal("Scvmm1", ctrlr);
        }
    }
}
