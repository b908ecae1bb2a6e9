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
        /// <summary>
        /// The tenant is named by the subscription ID, so Tn is the DN "uni/tn-" followed by that
        /// GUID, and every APIC query below is built under it.
        /// </summary>
        const string Sub = ResourceProviderSite.Subscription, Tn = "uni/tn-" + Sub;
        /// <summary>
        /// The collection fixture, built once by xUnit and shared by every test class marked
        /// [Collection("ResourceProviderSite")].
        /// </summary>
        readonly ResourceProviderSite site;
        /// <summary>
        /// The fixture's client, which sends Basic aciAdmin credentials on each request, so a test
        /// that changes its settings changes them for every other test.
        /// </summary>
        readonly ACIClient client;

        /// <summary>
        /// xUnit injects the already set-up site: the admin settings, the plan, the subscription
        /// and Front exist before any test runs.
        /// </summary>
        public ResourceProviderTenantTests(ResourceProviderSite site)
        {
            this.site = site;
            client = site.Client;
        }

        /// <summary>
        /// Builds an EPG of the fixture's subscription, account and plan. When bd and subnet are
        /// left null, the provider chooses the BD itself; the first test shows that it picks
        /// vpcDefault.
        /// </summary>
        EndPointGroup Epg(string name, string bd = null, string subnet = null)
        {
            return new EndPointGroup { Name = name, SubscriptionId = Sub, AccountName = ResourceProviderSite.Account, PlanId = ResourceProviderSite.Plan, BDName = bd, Subnet = subnet };
        }

        [Fact]
        public async Task EndpointGroupsAreCreatedListedAndDeletedInTheSubscriptionsTenant()
        {
            // With no BD given, the EPG goes under ap-default; the two asserts check both its BD
            // relation and its relation to the scvmmDom1 VMM domain.
            await client.AddEndPointGroup(Sub, Epg("Web"));
            string epg = site.Apic("GET", "mo/" + Tn + "/ap-default/epg-Web.xml?rsp-subtree=full");
            Assert.Contains("tnFvBDName=\"vpcDefault\"", epg);
            Assert.Contains("tDn=\"uni/vmmp-Microsoft/dom-[scvmmDom1]\"", epg);

            // The provider lists the subscription's EPGs from its tenant cache, which the policy worker fills from APIC.
            Assert.True(ApicVmmServiceRun.Until(() => client.GetEndpointGroupsInfo(Sub).Result.Any(e => e.Name == "Web"), 240));
            // The endpoint list is read through the same subscription route, and the test expects
            // it to be empty here.
            Assert.Empty(await client.GetEndPointsInfo(Sub));
            // An EPG of the BD that is not in the VMM domain is listed with the others.
            site.Apic("POST", "mo/" + Tn + ".xml", "<fvAp name='default'><fvAEPg name='Solo'><fvRsBd tnFvBDName='vpcDefault'/></fvAEPg></fvAp>");
            // Listing by BD takes the DN of vpcDefault in tenant common. Solo was posted straight
            // to APIC with no domain relation, so it appearing shows that this list goes by BD
            // rather than by domain.
            var inBd = await client.GetEndpointGroupsInfo(Sub, new BD { Name = "vpcDefault", PlanId = ResourceProviderSite.Plan, __PATH = "uni/tn-common/BD-vpcDefault" });
            // Solo is deleted before the assert, so the tenant is cleaned up even when the assert
            // fails and throws.
            site.Apic("DELETE", "mo/" + Tn + "/ap-default/epg-Solo.xml");
            Assert.True(inBd.Any(e => e.Name == "Web") && inBd.Any(e => e.Name == "Solo"), string.Join(";", inBd.Select(e => e.Name)));

            // Deletion is requested by name together with Action "delete"; no plan or BD is
            // needed.
            await client.DeleteEndPointGroup(Sub, new EndPointGroup { Name = "Web", SubscriptionId = Sub, Action = "delete" });
            // A subtree query of class fvAEPg over the whole tenant, so the check would also find
            // the EPG if it sat under another AP.
            Assert.DoesNotContain("epg-Web", site.Apic("GET", "mo/" + Tn + ".xml?query-target=subtree&target-subtree-class=fvAEPg"));

            // EPG names of the external network are reserved.
            await Assert.ThrowsAnyAsync<Exception>(() => client.AddEndPointGroup(Sub, Epg("external")));
        }

        [Fact]
        public async Task VrfsBridgeDomainsAndSubnetsAreAddedListedAndRemoved()
        {
            // The VRF, BD and subnets made here are all removed at the end, in the order that the
            // VRF-in-use rule requires.
            string plan = ResourceProviderSite.Plan;
            await client.AddTenantCtx(Sub, new Ctx { Name = "Vrf1", PlanId = plan, SubscriptionId = Sub });
            // Only the client-side object carries __PATH, the VRF's DN. GET, AddBD, ListBDs and
            // DeleteTenantCtx all locate the VRF through it.
            var vrf = new Ctx { Name = "Vrf1", PlanId = plan, SubscriptionId = Sub, __PATH = Tn + "/ctx-Vrf1" };
            Assert.Contains("fvCtx", site.Apic("GET", "mo/" + vrf.__PATH + ".xml"));

            await client.AddBD(Sub, new BD { Name = "Bd1", PlanId = plan, SubscriptionId = Sub, Ctx = "Vrf1", __PATH = vrf.__PATH,
                SubnetGatewayList = new List<BDSubnet> { new BDSubnet { BDName = "Bd1", Subnet = "10.20.1.1/24", SubscriptionId = Sub } } });
            // rsp-subtree=children returns the BD's fvRsCtx child, whose tnFvCtxName shows that
            // the BD is bound to Vrf1.
            Assert.Contains("tnFvCtxName=\"Vrf1\"", site.Apic("GET", "mo/" + Tn + "/BD-Bd1.xml?rsp-subtree=children"));

            await client.UpdateBDSubnet(Sub, new BDSubnet { PlanId = plan, BDName = "Bd1", Subnet = "10.20.3.1/24", SubscriptionId = Sub, BdDn = Tn + "/BD-Bd1", Ctx = "Vrf1" });
            Assert.Contains(await client.ListAllBDSubnets(Sub, plan), s => s.BDName == "Bd1" && s.Subnet == "10.20.3.1/24");
            // A newly made VRF is expected to be reported with Health "100".
            Assert.Contains(await client.ListTenantCtxes(Sub, plan), c => c.Name == "Vrf1" && c.Health == "100");
            Assert.Contains(await client.ListAllBDsInPlan(Sub, plan), b => b.Name == "Bd1");
            Assert.Contains(await client.ListBDs(Sub, vrf), b => b.Name == "Bd1" && b.SubnetGatewayList.Count == 2);

            // The subnet goes on the fixture's EPG Front, inside Bd1. The same object is sent
            // again with Status "deleted" to remove it, so no separate delete call is needed.
            var epgSubnet = new EpgSubnet { EpgName = "Front", BDName = "Bd1", Subnet = "10.20.2.1/24", PlanId = plan, SubscriptionId = Sub };
            await client.UpdateEpgSubnet(Sub, epgSubnet);
            Assert.Contains(await client.ListEpgSubnets(Sub), s => s.EpgName == "Front" && s.Subnet == "10.20.2.1/24");
            epgSubnet.Status = "deleted";
            await client.UpdateEpgSubnet(Sub, epgSubnet);
            Assert.Empty(await client.ListEpgSubnets(Sub));

            // A subnet overlapping the VPC plan's BD is refused, and so is a change of that BD.
            await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateBDSubnet(Sub, new BDSubnet { PlanId = plan, BDName = "Bd1", Subnet = "192.168.100.129/25", SubscriptionId = Sub }));
            // vpcDefault is the plan's own BD, so any subnet on it is refused, even one that
            // overlaps nothing.
            await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateBDSubnet(Sub, new BDSubnet { PlanId = plan, BDName = "vpcDefault", Subnet = "10.30.1.1/24", SubscriptionId = Sub }));
            // This checks on APIC that the refused overlapping subnet was never written, not just
            // that the call threw.
            Assert.DoesNotContain("192.168.100.129", site.Apic("GET", "mo/" + Tn + ".xml?query-target=subtree&target-subtree-class=fvSubnet"));

            // The plan's default objects are not the tenant's to change.
            await Assert.ThrowsAnyAsync<Exception>(() => client.AddTenantCtx(Sub, new Ctx { Name = "vpcDefault", PlanId = plan, SubscriptionId = Sub }));

            // A VRF that a BD still uses is not deleted.
            var inUse = await Assert.ThrowsAnyAsync<Exception>(() => client.DeleteTenantCtx(Sub, vrf));
            // The refusal names the BD that still uses the VRF, and the following line checks that
            // the VRF is still there.
            Assert.Contains("Bd1", inUse.Message);
            Assert.Contains("fvCtx", site.Apic("GET", "mo/" + vrf.__PATH + ".xml"));

            // Bd1 has to go first; once it is gone, the same DeleteTenantCtx that failed above
            // succeeds.
            await client.RemoveBD(Sub, new BD { Name = "Bd1", PlanId = plan, SubscriptionId = Sub, __PATH = Tn + "/BD-Bd1" });
            await client.DeleteTenantCtx(Sub, vrf);
            // query-target=children lists only the tenant's direct children, which is where the
            // fvCtx lives.
            Assert.DoesNotContain("Vrf1", site.Apic("GET", "mo/" + Tn + ".xml?query-target=children"));
        }
    

        /// <summary>
        /// The provider lists App as pending until SCVMM has a VM network named after it; the
        /// policy worker then marks it done and logs the change.
        /// </summary>
        [Fact]
        public async Task ThePolicyWorkerTakesANewEpgFromPendingToDoneOnceScvmmHasItsNetwork()
        {
            await client.AddEndPointGroup(Sub, Epg("App"));
            // SCVMM gets the VM network of the tenant EPG (subscription|AP|EPG).
            string net = Sub + "|default|App";
            // Creates the VM network in the site's own SCVMM store under the domain's logical
            // network, the way the Apic VMM Service would. $null = discards the cmdlet's output.
            site.Scvmm("$null = New-SCVMNetwork -Name '" + net + "' -LogicalNetwork (Get-SCLogicalNetwork -Name apicLogicalNetwork_scvmmDom1)");

            // The lambda fetches the list again on every call, so each poll sees the worker's
            // latest pass.
            Func<EndPointGroup> app = () => client.GetEndpointGroupsInfo(Sub).Result.FirstOrDefault(e => e.Name == "App");
            // Polls with a limit of 240. The failure message shows the last OperState that was
            // seen.
            Assert.True(ApicVmmServiceRun.Until(() => app() != null && app().OperState == SCVMMConfigState.STATUS_COMPLETE.ToString(), 240), "state: " + app()?.OperState);
            // The worker logs the network name in lower case, so the expected line lowers net, for
            // example the "App" suffix becomes "app".
            Assert.Contains("Pending net: " + net.ToLower() + " added to completed list", site.Log());
        }
    

        /// <summary>
        /// Front must be in the tenant cache first, because the contract checks below name it as an
        /// EPG of the tenant.
        /// </summary>
        [Fact]
        public async Task ContractsL3OutsAndSharedServicesOfTheTenant()
        {
            // The cache is filled by the policy worker, so a test that starts soon after the
            // fixture has to wait for Front.
            site.WaitForEpg("Front");
            // The fabric admin's L3Out in the tenant
            site.Apic("POST", "mo/" + Tn + ".xml", "<l3extOut name='Internet'/>");
            // Single() also checks that the L3Out the fabric admin posted is the only one the
            // tenant has.
            Assert.Equal("Internet", (await client.GetL3ExtOutsList(Sub)).Single().Name);

            // Traffic from the external network to Front on tcp/80
            var entry = new ACIContractEntry { FromEpgName = "external", ToEpgName = "Front", Protocol = "tcp", dFromPort = "80", dToPort = "80" };
            // FromEpgName "external" is the reserved name for the external network. The entry's
            // own Name is left to the provider, so the check below goes by EPGs and port.
            await client.UpdateContractEntry(Sub, entry);
            var contracts = await client.GetContractsList(Sub);
            // On failure, the message lists every contract as name, from, to, protocol and port.
            Assert.True(contracts.Any(c => c.ToEpgName == "Front" && c.FromEpgName == "external" && c.dFromPort == "80"),
                string.Join(";", contracts.Select(c => c.Name + "," + c.FromEpgName + "," + c.ToEpgName + "," + c.Protocol + "," + c.dFromPort)));

            // The plan offers WebSvc; Front and Back consume it.
            site.Apic("POST", "mo/" + Tn + ".xml", "<fvAp name='default'><fvAEPg name='Back'><fvRsBd tnFvBDName='vpcDefault'/></fvAEPg></fvAp>");
            // AvailableServices comes from the plan's SharedServices, and Setup gave it only
            // WebSvc, so Single() holds.
            ACITenantPlan plan = await client.FindTenantPlan(Sub, new ACITenantPlan { PlanId = ResourceProviderSite.Plan });
            SharedService web = plan.AvailableServices.Single();
            Assert.Equal("uni/tn-common/brc-WebSvc", web.ContractDn);
            // Each consuming EPG is a separate TenantSharedService entry. Back was posted straight
            // to APIC, outside the provider.
            plan.ConsumedServices.Add(new TenantSharedService(Sub, ResourceProviderSite.Account) { ContractDn = web.ContractDn, Name = web.Name, EpgName = "Front" });
            plan.ConsumedServices.Add(new TenantSharedService(Sub, ResourceProviderSite.Account) { ContractDn = web.ContractDn, Name = web.Name, EpgName = "Back" });
            await client.UpdateConsumedSharedServices(Sub, plan);
            // Back is read before it is deleted, so it is removed from APIC even when the asserts
            // fail.
            string back = site.Apic("GET", "mo/" + Tn + "/ap-default/epg-Back.xml?query-target=subtree");
            site.Apic("DELETE", "mo/" + Tn + "/ap-default/epg-Back.xml");
            // The consumer relation is named after the contract and the EPG, here WebSvc plus
            // "_Back".
            Assert.Contains("WebSvc_Back", back);
            Assert.Contains("WebSvc_Front", site.Apic("GET", "mo/" + Tn + "/ap-default/epg-Front.xml?query-target=subtree"));
            // This query takes no subscription and returns consumers across subscriptions, so the
            // check filters for this one.
            var consumers = await client.FindSharedServiceConsumers(new SharedService { ContractDn = web.ContractDn, Name = web.Name });
            Assert.True(consumers.Any(c => c.SubscriptionId == Sub), string.Join(";", consumers.Select(c => c.SubscriptionId + "," + c.EpgName + "," + c.Name)));

            // Front offers the tenant's own shared service Api on tcp/443 and tcp/8443; its ACLs are the rules.
            await client.UpdateSharedServiceContracts(Sub, new ACISharedServiceContractEntry { ContractName = "Api", ToEpgName = "Front", Protocol = "tcp", dFromPort = "443", dToPort = "443" });
            // This adds a rule on 8443 to the contract Api that the previous call made with 443;
            // the ACLs are expected to hold both ports.
            await client.UpdateRulesSharedServiceContract(Sub, new SharedService { Name = "Api", Rules = new List<ACIContractEntry> { new ACIContractEntry { Protocol = "tcp", dFromPort = "8443", dToPort = "8443" } } });
            // Ports are compared as strings, and "443" sorts before "8443", so the expected order
            // is fixed.
            Assert.Equal(new[] { "443", "8443" }, (await client.GetAclsForSharedServices(Sub, "Api")).Select(a => a.dFromPort).OrderBy(p => p));
            // Deleting the contract's 443 entry is expected to empty the ACL list entirely, so the
            // 8443 rule goes with it.
            await client.UpdateSharedServiceContracts(Sub, new ACISharedServiceContractEntry { ContractName = "Api", ToEpgName = "Front", Protocol = "tcp", dFromPort = "443", dToPort = "443", Status = "deleted" });
            Assert.Empty(await client.GetAclsForSharedServices(Sub, "Api"));

            // An entry whose EPG the tenant does not have is refused.
            await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateContractEntry(Sub, new ACIContractEntry { Name = "X", FromEpgName = "Front", ToEpgName = "NoSuchEpg", Protocol = "tcp", dFromPort = "22", dToPort = "22" }));
        }
    

        /// <summary>
        /// This test builds its own VRF, BD and EPG, then tests the public IP, NAT rules and
        /// virtual servers on that EPG. The VRF, BD and EPG are left in place afterwards.
        /// </summary>
        [Fact]
        public async Task AnEpgInAVrfOfTheTenantsOwnHasNatRulesLbVirtualServersAndAPublicIp()
        {
            // urlVrf is the VRF DN with each '/' turned into a space, so the DN carries no slash
            // when it is put into a request path.
            string plan = ResourceProviderSite.Plan, vrfDn = Tn + "/ctx-PubVrf", urlVrf = vrfDn.Replace('/', ' ');
            await client.AddTenantCtx(Sub, new Ctx { Name = "PubVrf", PlanId = plan, SubscriptionId = Sub });
            await client.AddBD(Sub, new BD { Name = "PubBd", PlanId = plan, SubscriptionId = Sub, Ctx = "PubVrf", __PATH = vrfDn,
                SubnetGatewayList = new List<BDSubnet> { new BDSubnet { BDName = "PubBd", Subnet = "10.40.1.1/24", SubscriptionId = Sub } } });
            await client.AddEndPointGroup(Sub, Epg("Pub", "PubBd", "10.40.1.1/24"));
            // This one object identifies the EPG as tenant, AP and EPG, and it serves for the
            // grant and later for the revoke.
            var ext = new EPGExtInfo { Tenant = Sub, App = "default", Epg = "Pub", PlanId = plan };

            await client.GrantPublicIPAddressAsync(Sub, urlVrf, ext);
            PublicIPAddress ip = Assert.Single(await client.ListPublicIPAddressesAsync(Sub, urlVrf));
            Assert.Equal("203.0.113.10", ip.IPAddress);
            Assert.Equal("PubVrf", ip.VRF);

            // The plan allows one public IP per tenant.
            await Assert.ThrowsAnyAsync<Exception>(() => client.GrantPublicIPAddressAsync(Sub, urlVrf, ext));
            // The refused second grant leaves the count at one.
            Assert.Single(await client.ListPublicIPAddressesAsync(Sub, urlVrf));

            // The listed address does not come with its EPG; the revoke needs it set.
            ip.EpgInfo = ext;
            await client.RevokePublicIPAddressAsync(Sub, urlVrf, ip);
            Assert.Empty(await client.ListPublicIPAddressesAsync(Sub, urlVrf));
            // A class query over all orchsSvcsIp objects, so the address must be gone from APIC,
            // not only from the provider's list.
            Assert.DoesNotContain("203.0.113.10", site.Apic("GET", "class/orchsSvcsIp.xml"));

            // Its NAT rules and LB virtual servers are requests on the EPG, one each, removed by name.
            var ssh = new EPG_NAT_Rule { Tenant = Sub, App = "default", Epg = "Pub", PlanId = plan, RuleName = "ssh", Protocol = "tcp", SourcePort = "2222", DestIP = "10.40.1.10", DestPort = "22" };
            // rdp differs from ssh in name, port and DestIP, so each can be told apart in the
            // list.
            var rdp = new EPG_NAT_Rule { Tenant = Sub, App = "default", Epg = "Pub", PlanId = plan, RuleName = "rdp", Protocol = "tcp", SourcePort = "3390", DestIP = "10.40.1.11", DestPort = "3389" };
            await client.AddEPGNATRuleAsync(Sub, ssh);
            await client.AddEPGNATRuleAsync(Sub, rdp);
            // Listing by ssh returns every rule of the EPG. Sorting as strings puts "rdp
            // 3390>3389" before "ssh 2222>22".
            Assert.Equal("rdp 3390>3389,ssh 2222>22", string.Join(",", (await client.ListEPGNATRulesAsync(Sub, ssh)).Select(r => r.RuleName + " " + r.SourcePort + ">" + r.DestPort).OrderBy(r => r)));
            await client.RemoveEPGNATRuleAsync(Sub, ssh);
            // After ssh is removed, listing by rdp's EPG leaves exactly one rule.
            Assert.Equal("rdp", Assert.Single(await client.ListEPGNATRulesAsync(Sub, rdp)).RuleName);

            // http and https share the VIP and differ only in name and port, so removal must go by
            // name.
            var http = new LBConfiguration { subscriptionId = Sub, PlanId = plan, TenantName = Sub, ApName = "default", EpgName = "Pub", Name = "http", Vip = "203.0.113.11", Port = "80", Protocol = "tcp", Method = "LEAST_CONNECTIONS" };
            var https = new LBConfiguration { subscriptionId = Sub, PlanId = plan, TenantName = Sub, ApName = "default", EpgName = "Pub", Name = "https", Vip = "203.0.113.11", Port = "443", Protocol = "tcp", Method = "LEAST_CONNECTIONS" };
            await client.AddEPGLBVirtualServerAsync(Sub, http);
            await client.AddEPGLBVirtualServerAsync(Sub, https);
            // https is removed before listing, so only http:80 is expected to remain.
            await client.RemoveEPGLBVirtualServerAsync(Sub, https);
            Assert.Equal("http:80", string.Join(",", (await client.ListEPGLBVirtualServerAsync(Sub, http)).Select(v => v.Name + ":" + v.Port)));
            // The EPG child is named AP_EPG_name; for https that is "default_Pub_https", and it
            // must not be there.
            Assert.DoesNotContain("default_Pub_https", site.Apic("GET", "mo/" + Tn + "/ap-default/epg-Pub.xml?query-target=children"));
        }

        /// <summary>
        /// Connects Front in several service modes and checks each on APIC and through
        /// GetEpgExtInfo. It ends disconnected, with an empty mode.
        /// </summary>
        [Fact]
        public async Task AnEpgIsConnectedToAndDisconnectedFromTheExternalNetwork()
        {
            site.WaitForEpg("Front");
            // The mode is requested as "nat_lb", but it is read back as "lb_nat"; each later check
            // uses the form that is read back.
            var ext = new EPGExtInfo { Tenant = Sub, App = "default", Epg = "Front", PlanId = ResourceProviderSite.Plan, ServicesMode = "nat_lb" };
            await client.ConnectEpgToExtNet(Sub, ext);
            Assert.Contains("nodeType=\"NAT\"", site.Apic("GET", "mo/" + Tn + "/ap-default/epg-Front.xml?query-target=children"));
            Assert.Equal("lb_nat", (await client.GetEpgExtInfo(Sub, ext)).ServicesMode);
            // The test expects "no" shared-services support while Front is in this mode.
            Assert.Equal("no", await client.IsSharedServicesSupported(Sub, ext));
            Assert.Equal(new[] { "LEAST_CONNECTIONS" }, await client.ListLBMethodsAsync(Sub, Sub, "default", "Front", new EPGExtInfo { PlanId = ResourceProviderSite.Plan, ServicesMode = "lb" }));

            // Port 2222 of the NAT address to ssh, port 80 of the load balancer to 8080 of the EPG's VMs
            var nat = new EPG_NAT_Rule { Tenant = Sub, App = "default", Epg = "Front", PlanId = ResourceProviderSite.Plan, RuleName = "ssh", Protocol = "tcp", SourcePort = "2222", DestPort = "22" };
            // Unlike the Pub rule, this rule has no DestIP.
            await client.AddEPGNATRuleAsync(Sub, nat);
            Assert.Equal("2222>22", string.Join(",", (await client.ListEPGNATRulesAsync(Sub, nat)).Select(r => r.SourcePort + ">" + r.DestPort)));
            var lb = new LBConfiguration { subscriptionId = Sub, PlanId = ResourceProviderSite.Plan, TenantName = Sub, ApName = "default", EpgName = "Front", Name = "web", Port = "80", SvrPort = "8080", Protocol = "tcp", Method = "LEAST_CONNECTIONS" };
            await client.AddEPGLBVirtualServerAsync(Sub, lb);
            // http is listed by Front's identity, so only the "web" server is expected.
            Assert.Equal("web:80", string.Join(",", (await client.ListEPGLBVirtualServerAsync(Sub, lb)).Select(v => v.Name + ":" + v.Port)));
            await client.RemoveEPGLBVirtualServerAsync(Sub, lb);
            await client.RemoveEPGNATRuleAsync(Sub, nat);
            // Both lists must be empty before UpdateLBConfiguration, so the check that follows
            // shows only the APIC-managed virtual server.
            Assert.Empty(await client.ListEPGLBVirtualServerAsync(Sub, lb));
            Assert.Empty(await client.ListEPGNATRulesAsync(Sub, nat));

            // The plan's load balancer (F5-LB1, managed by APIC) serves Front on port 80: its virtual server goes to APIC; the
            // provider lists only the load-balancer configurations it manages itself.
            Assert.Empty(await client.GetLBConfigurations(Sub));
            // This reuses lb, so the APIC folder is named from its port and protocol: 80 and tcp
            // give "80_TCP".
            await client.UpdateLBConfiguration(Sub, lb);
            // The filter picks vnsFolderInst objects whose key is VirtualServer, that is, the
            // virtual servers on APIC's load balancer.
            Assert.Contains("name=\"80_TCP\"", site.Apic("GET", "class/vnsFolderInst.xml?query-target-filter=eq(vnsFolderInst.key,\"VirtualServer\")"));

            // The load balancer and the internal one exclude each other.
            await Assert.ThrowsAnyAsync<Exception>(() => client.ConnectEpgToExtNet(Sub, new EPGExtInfo { Tenant = Sub, App = "default", Epg = "Front", PlanId = ResourceProviderSite.Plan, ServicesMode = "lb_ilb" }));
            // The refused lb_ilb leaves the earlier mode unchanged.
            Assert.Equal("lb_nat", (await client.GetEpgExtInfo(Sub, ext)).ServicesMode);

            // NAT with the internal load balancer, then in their place the load balancer allowing outbound connections (RNAT)
            await client.DisconnectEpgFromExtNet(Sub, ext);
            // nat_ilb is connected after a disconnect and is read back as "ilb_nat".
            ext.ServicesMode = "nat_ilb";
            await client.ConnectEpgToExtNet(Sub, ext);
            Assert.Equal("ilb_nat", (await client.GetEpgExtInfo(Sub, ext)).ServicesMode);
            // lb_rnat is connected with no disconnect in between and replaces nat_ilb outright.
            ext.ServicesMode = "lb_rnat";
            await client.ConnectEpgToExtNet(Sub, ext);
            Assert.Equal("lb_rnat", (await client.GetEpgExtInfo(Sub, ext)).ServicesMode);

            // After the disconnect, the mode is read back as the empty string, not as null.
            await client.DisconnectEpgFromExtNet(Sub, ext);
            Assert.Equal("", (await client.GetEpgExtInfo(Sub, ext)).ServicesMode);
        }
    }
}
