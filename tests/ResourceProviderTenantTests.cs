using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Xunit;

namespace Calranex.ACI.Tests
{
    /// <summary>The resource provider's tenant API (WAP's {subscription}/services/ACI/...) for the fixture's subscription to the VPC plan,
    /// against the running site, the APIC stand-in and SCVMM.</summary>
    [Collection("ResourceProviderSite")]
    public class ResourceProviderTenantTests
    {
        const string Sub = ResourceProviderSite.Subscription, Tn = "uni/tn-" + Sub;
        readonly ResourceProviderSite site;
        readonly ACIClient client;

        public ResourceProviderTenantTests(ResourceProviderSite site)
        {
            this.site = site;
            client = site.Client;
        }

        EndPointGroup Epg(string name, string bd = null, string subnet = null)
        {
            return new EndPointGroup { Name = name, SubscriptionId = Sub, AccountName = ResourceProviderSite.Account, PlanId = ResourceProviderSite.Plan, BDName = bd, Subnet = subnet };
        }

        [Fact]
        public async Task EndpointGroupsAreCreatedListedAndDeletedInTheSubscriptionsTenant()
        {
            await client.AddEndPointGroup(Sub, Epg("Web"));
            string epg = site.Apic("GET", "mo/" + Tn + "/ap-default/epg-Web.xml?rsp-subtree=full");
            Assert.Contains("tnFvBDName=\"vpcDefault\"", epg);
            Assert.Contains("tDn=\"uni/vmmp-Microsoft/dom-[scvmmDom1]\"", epg);

            // The provider lists the subscription's EPGs from its tenant cache, which the policy worker fills from APIC.
            Assert.True(ApicVmmServiceRun.Until(() => client.GetEndpointGroupsInfo(Sub).Result.Any(e => e.Name == "Web"), 150));
            Assert.Empty(await client.GetEndPointsInfo(Sub));

            await client.DeleteEndPointGroup(Sub, new EndPointGroup { Name = "Web", SubscriptionId = Sub, Action = "delete" });
            Assert.DoesNotContain("epg-Web", site.Apic("GET", "mo/" + Tn + ".xml?query-target=subtree&target-subtree-class=fvAEPg"));

            // EPG names of the external network are reserved.
            await Assert.ThrowsAnyAsync<Exception>(() => client.AddEndPointGroup(Sub, Epg("external")));
        }

        [Fact]
        public async Task VrfsBridgeDomainsAndSubnetsAreAddedListedAndRemoved()
        {
            string plan = ResourceProviderSite.Plan;
            await client.AddTenantCtx(Sub, new Ctx { Name = "Vrf1", PlanId = plan, SubscriptionId = Sub });
            var vrf = new Ctx { Name = "Vrf1", PlanId = plan, SubscriptionId = Sub, __PATH = Tn + "/ctx-Vrf1" };
            Assert.Contains("fvCtx", site.Apic("GET", "mo/" + vrf.__PATH + ".xml"));

            await client.AddBD(Sub, new BD { Name = "Bd1", PlanId = plan, SubscriptionId = Sub, Ctx = "Vrf1", __PATH = vrf.__PATH });
            Assert.Contains("tnFvCtxName=\"Vrf1\"", site.Apic("GET", "mo/" + Tn + "/BD-Bd1.xml?rsp-subtree=children"));

            await client.UpdateBDSubnet(Sub, new BDSubnet { PlanId = plan, BDName = "Bd1", Subnet = "10.20.1.1/24", SubscriptionId = Sub, BdDn = Tn + "/BD-Bd1" });
            Assert.Contains(await client.ListAllBDSubnets(Sub, plan), s => s.BDName == "Bd1" && s.Subnet == "10.20.1.1/24");

            // A subnet overlapping the VPC plan's BD is refused, and so is a change of that BD.
            await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateBDSubnet(Sub, new BDSubnet { PlanId = plan, BDName = "Bd1", Subnet = "192.168.100.129/25", SubscriptionId = Sub }));
            await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateBDSubnet(Sub, new BDSubnet { PlanId = plan, BDName = "vpcDefault", Subnet = "10.30.1.1/24", SubscriptionId = Sub }));
            Assert.DoesNotContain("192.168.100.129", site.Apic("GET", "mo/" + Tn + ".xml?query-target=subtree&target-subtree-class=fvSubnet"));

            // The plan's default objects are not the tenant's to change.
            await Assert.ThrowsAnyAsync<Exception>(() => client.AddTenantCtx(Sub, new Ctx { Name = "vpcDefault", PlanId = plan, SubscriptionId = Sub }));

            await client.RemoveBD(Sub, new BD { Name = "Bd1", PlanId = plan, SubscriptionId = Sub, __PATH = Tn + "/BD-Bd1" });
            await client.DeleteTenantCtx(Sub, vrf);
            Assert.DoesNotContain("Vrf1", site.Apic("GET", "mo/" + Tn + ".xml?query-target=children"));
        }
    

        [Fact]
        public async Task ThePolicyWorkerTakesANewEpgFromPendingToDoneOnceScvmmHasItsNetwork()
        {
            await client.AddEndPointGroup(Sub, Epg("App"));
            // SCVMM gets the VM network of the tenant EPG (subscription|AP|EPG).
            string net = Sub + "|default|App";
            site.Scvmm("$null = New-SCVMNetwork -Name '" + net + "' -LogicalNetwork (Get-SCLogicalNetwork -Name apicLogicalNetwork_scvmmDom1)");

            Func<EndPointGroup> app = () => client.GetEndpointGroupsInfo(Sub).Result.FirstOrDefault(e => e.Name == "App");
            Assert.True(ApicVmmServiceRun.Until(() => app() != null && app().OperState == SCVMMConfigState.STATUS_COMPLETE.ToString(), 150), "state: " + app()?.OperState);
            Assert.Contains("Pending net: " + net.ToLower() + " added to completed list", site.Log());
        }
    }
}
