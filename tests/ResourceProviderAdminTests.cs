using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Xunit;
using Subscription = Calranex.ACI.WAP.ApiClient.DataContracts.Subscription;

namespace Calranex.ACI.Tests
{
    /// <summary>The resource provider's admin API (WAP's services/ACI/...) and WAP's notifications, against the running site.</summary>
    [Collection("ResourceProviderSite")]
    public class ResourceProviderAdminTests
    {
        readonly ResourceProviderSite site;

        public ResourceProviderAdminTests(ResourceProviderSite site)
        {
            this.site = site;
        }

        [Fact]
        public async Task AdminSettingsAreCheckedAgainstApicAndAWrongPasswordChangesNothing()
        {
            Assert.Equal(site.ApicAddress, (await site.Client.GetAdminSettingsAsync()).ApicAddresses);

            var wrong = new AdminSettings { EndpointAddress = site.SiteAddress, Username = "admin", Password = "wrong", ApicAddresses = site.ApicAddress + ";" + site.ApicAddress };
            await Assert.ThrowsAsync<HttpRequestException>(() => site.Client.UpdateAdminSettingsAsync(wrong));
            Assert.Equal(site.ApicAddress, (await site.Client.GetAdminSettingsAsync()).ApicAddresses);
            Assert.Contains("Username or password is incorrect", site.Log());
        }

        [Fact]
        public async Task WapNotificationsAddUpdateAndDeleteTheSubscriptionsTenantAndAnswerQuotaAndUsage()
        {
            HttpClient wap = site.Client.httpClient;
            string sub = Guid.NewGuid().ToString(), rp = site.SiteAddress + "/";
            var quota = new ServiceQuotaSettingList { new ServiceQuotaSetting { Key = "aciPlanData", Value = "{\"ID\":\"Bronze\",\"VmmDomain\":\"" + ResourceProviderSite.Cloud + "\",\"MapApicTenant\":false}" } };
            var subscription = new Subscription { SubscriptionId = sub, SubscriptionName = "first", AdminId = "tenant@calranex.local", QuotaSettings = quota.ToList() };
            (await wap.PostAsJsonAsync(rp + "admin/subscriptions", subscription)).EnsureSuccessStatusCode();
            Assert.Contains("descr=\"tenant@calranex.local\"", site.Apic("GET", "mo/uni/tn-" + sub + ".xml"));

            subscription.SubscriptionName = "renamed";
            (await wap.PutAsJsonAsync(rp + "admin/subscriptions/" + sub, subscription)).EnsureSuccessStatusCode();

            var batch = new QuotaUpdateBatch { BaseQuota = quota, SubscriptionIdsToUpdate = new List<string> { sub } };
            var updated = await (await wap.PutAsJsonAsync(rp + "admin/quota", batch)).Content.ReadAsAsync<QuotaUpdateResultBatch>();
            Assert.Equal(new[] { sub }, updated.UpdatedSubscriptionIds);
            (await wap.PutAsJsonAsync(rp + "admin/quota?validateOnly=true", batch)).EnsureSuccessStatusCode();
            Assert.Contains("name=\"Bronze\"", site.Apic("GET", "class/vmmOrchsProvPlan.xml"));

            var summary = await (await wap.GetAsync(rp + "admin/subscriptions/" + sub + "/usagesummary")).Content.ReadAsAsync<ServiceUsageSummary>();
            Assert.True(summary.RetrievedSuccessfully);
            Assert.Equal(new long[] { 0, 0, 0, 0 }, summary.Usages.Select(u => u.CurrentValue));
            var records = await (await wap.GetAsync(rp + "usage?lastId=0&batchSize=20")).Content.ReadAsAsync<List<UsageRecord>>();
            Assert.All(records, r => Assert.Contains(r.SubscriptionId, new[] { ResourceProviderSite.Subscription, sub }));

            (await wap.DeleteAsync(rp + "admin/subscriptions/" + sub)).EnsureSuccessStatusCode();
            Assert.DoesNotContain(sub, site.Apic("GET", "class/fvTenant.xml"));
        }

        [Fact]
        public async Task PlansAreWrittenReadAndDeletedInApic()
        {
            var plan = new ACIPlan
            {
                ID = "Silver", VmmDomain = ResourceProviderSite.Cloud, maxEPGAllowed = 5, L4L7ServicesPool = "Pool1",
                SharedServices = new List<SharedService> { new SharedService { ContractDn = "uni/tn-common/brc-WebSvc", Description = "web" } }
            };
            await site.Client.UpdateACIPlan(plan);
            ACIPlan read = (await site.Client.GetACIPlans()).Single(p => p.ID == "Silver");
            Assert.Equal(new object[] { 5, "Pool1", "uni/tn-common/brc-WebSvc" }, new object[] { read.maxEPGAllowed, read.L4L7ServicesPool, read.SharedServices.Single().ContractDn });

            await site.Client.DeleteACIPlan(new ACIPlan { ID = "Silver", TenantIds = new string[0] });
            Assert.DoesNotContain((await site.Client.GetACIPlans()), p => p.ID == "Silver");
        }

        [Fact]
        public async Task FabricObjectsAreReadFromApicAndScvmm()
        {
            var client = site.Client;
            Assert.Equal("2.2(1n)", await client.GetApicVersionAsync());
            Assert.Equal("uni/tn-common/svcs-Pool1", (await client.GetACIServicesResourcePools()).Single().DN);
            Assert.Contains(await client.GetACIObjects(), o => o.Dn == "uni/tn-common/lDevVip-F5-LB1" && o.ACIType == ACIGenericObjectType.logicalDevice);
            Assert.Empty(await client.GetACIObjectsByType("6"));
            Assert.Contains(await client.GetEPgsBasedOnTyperAsync(), e => e.Name == "Web" && e.TenantName == "Tenant1");
            Assert.Contains(await client.GetVlanNsAsync(), v => v.Name == "VL_scvmmDom1" && v.Start == "vlan-100" && v.End == "vlan-199");
            HostOpflexInfo host = (await client.GetOpflexInfo()).Single();
            Assert.Equal("hv01.calranex.local|127.0.0.11", host.HostName + "|" + host.VtepIpAddress);
            ACISharedServiceContractEntry entry = await client.PopulateFilterForContract(new ACISharedServiceContractQuery { Contractdn = "uni/tn-common/brc-WebSvc" });
            Assert.Equal("WebSvc tcp 80-80", entry.Name + " " + entry.Protocol + " " + entry.dFromPort + "-" + entry.dToPort);
            Assert.Empty(await client.FindSharedServiceConsumers(new SharedService { ContractDn = "uni/tn-common/brc-WebSvc", Name = "WebSvc" }));
        }

        [Fact]
        public async Task AdminChangesGoToApicScvmmSettingsAndTheHost()
        {
            var client = site.Client;
            await client.UpdateVlanNsAsync(new VlanNsUpdate { SCVMMStamp = ResourceProviderSite.Stamp, SCVMMCloud = "scvmmDom1", Start = "vlan-300", End = "vlan-310" });
            Assert.Contains("from=\"vlan-300\"", site.Apic("GET", "mo/uni/infra/vlanns-[VL_scvmmDom1]-dynamic.xml?query-target=children"));

            // The SCVMM servers, found as SPF stamps until they are set here
            await client.UpdateHAConfiguration(new HAConfiguration { ScvmmAddresses = ResourceProviderSite.Stamp });
            await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateHAConfiguration(new HAConfiguration { ScvmmAddresses = "" }));
            Assert.Equal(ResourceProviderSite.Stamp, (await client.GetHAConfigurationAsync()).ScvmmAddresses);

            await client.UpdateTenantConsumedServices(new ACITenantPlan { SubscriptionId = "Tenant1" });
            await client.UpdateLBDevice(new LBDevice());
            // The agent is installed on the host through WMI, which this machine lacks: the provider answers with the failure.
            await Assert.ThrowsAnyAsync<Exception>(() => client.OpflexUpdate(new OpflexOperation { HostName = "hv01.calranex.local", Operation = "Uninstall" }));
        }

        [Fact]
        public async Task RequestsWithoutOrWithWrongBasicCredentialsAreNotServed()
        {
            foreach (var client in new[] { site.NewClient(null, null), site.NewClient("aciAdmin", "wrong") })
            {
                await Assert.ThrowsAnyAsync<Exception>(() => client.GetApicVersionAsync());
                await Assert.ThrowsAnyAsync<Exception>(() => client.UpdateHAConfiguration(new HAConfiguration { ScvmmAddresses = "10.0.0.1" }));
            }
            Assert.NotEqual("10.0.0.1", (await site.Client.GetHAConfigurationAsync()).ScvmmAddresses);
        }
    }
}
