using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Formatting;
using System.Collections.Generic;
using Calranex.ACI.WAP.ApiClient.Utils;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.ApiClient
{
    public class ACIClient
    {
        public Uri BaseEndpoint { get; set; }

        public  HttpClient httpClient;

        public ACIClient(Uri baseEndpoint, MessageProcessingHandler handler)
        {
            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            BaseEndpoint = baseEndpoint;
            httpClient = new HttpClient(handler);
        }

        public ACIClient(Uri baseEndpoint, String bearerToken, TimeSpan? timeout = null)
        {
            if (baseEndpoint == null)
            {
                throw new ArgumentNullException("baseEndpoint");
            }

            BaseEndpoint = baseEndpoint;            
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            if (timeout != null)
                httpClient.Timeout = (TimeSpan)timeout;
        }

        public const string RegisteredServiceName = "ACI";

        public const string RegisteredPath = "services/ACI";

        public const string AdminSettings = "services/ACI/settings";

        public string GetPSCmdLetErrorId(Exception ex)
        {
                String ret = string.Empty;

                if (ex.InnerException != null && ex.InnerException.Message != string.Empty)
                {
                    ret = ex.InnerException.Message;
                }
                else
                {
                    ret = ex.Message;
                }

                return ret;
        }


        public async Task<AdminSettings> GetAdminSettingsAsync()
        {
            Uri endpoint = new Uri(BaseEndpoint, AdminSettings);

            HttpResponseMessage response =
                await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<AdminSettings>();
        }

        public async Task UpdateAdminSettingsAsync(AdminSettings newSettings)
        {
            Uri endpoint = new Uri(BaseEndpoint, AdminSettings);

            HttpResponseMessage response =
                await this.httpClient.PostAsync(endpoint, new ObjectContent<AdminSettings>(newSettings, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }


        public async Task<List<EndPointGroup>> GetTenantList()
        {

            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/tenants");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        public async Task<string> GetApicVersion()
        {

            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/apicVersion");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            var result = await response.Content.ReadAsAsync<ACIObjectAttributes>();

            if (result.attributes.Count > 0)
            {
                return result.attributes[0].code;
            }
            else
            {
                return "Not Available";
            }
         }

        #region VLAN Namespace Operations

        public async Task<List<VlanNsUpdate>> GetVlanNs( string scvmm)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/vlanNs");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<VlanNsUpdate>>();
        }

        public async Task UpdateVlanNs(VlanNsUpdate VlanNs)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/vlanNs");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<VlanNsUpdate>(VlanNs, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }
        #endregion

        #region HA Operations

        public async Task<HAConfiguration> GetHAConfiguration()
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/haPairing");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<HAConfiguration>();
        }

        public async Task UpdateHAConfiguration(HAConfiguration HaConfig)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/haPairing");
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<HAConfiguration>(HaConfig, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        #region Device Operations

        public async Task UpdateLBDevice(LBDevice device)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/devices");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<LBDevice>(device, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        public async Task<List<HostOpflexInfo>> GetOpflexInfo()
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/opflex");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<HostOpflexInfo>>();
        }

        public async Task OpflexUpdate(OpflexOperation opflexOperation)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/opflex");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<OpflexOperation>(opflexOperation, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }


        #region Plan Operations

        public async Task<List<ACIPlan>> GetACIPlans()
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/plans");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIPlan>>();
        }

        public async Task UpdateACIPlan(ACIPlan sub)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/plans");
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<ACIPlan>(sub, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        public async Task DeleteACIPlan(ACIPlan sub)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/plans");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<ACIPlan>(sub, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        #region Service Pool Operations

        public async Task<List<ACIServicesResourcePool>> GetACIServicesResourcePools()
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/servicesResourcePools");

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIServicesResourcePool>>();
        }

        #endregion

        #region Service Operations

        public async Task<ACISharedServiceContractEntry> PopulateFilterForContract(ACISharedServiceContractQuery query)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/plans/sharedServices/populateFilter");

            HttpResponseMessage response = null;
            response = await this.httpClient.PutAsync(endpoint, new ObjectContent<ACISharedServiceContractQuery>(query, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<ACISharedServiceContractEntry>();
        }

        #endregion

        #region Shared Service Operations

        public async Task UpdateTenantConsumedServices(ACITenantPlan tenantPlan)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/tenantPlans/consumedSharedService");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<ACITenantPlan>(tenantPlan, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }



        public async Task<List<TenantSharedService>> FindSharedServiceConsumers(SharedService planSrvc)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/plans/sharedServices/consumers");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<SharedService>(planSrvc, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<TenantSharedService>>();
        }

        #endregion

        #region ACIObject operations

        public async Task<List<ACIGenericObject>> GetACIObjects(String objectType)
        {
            String uriString =  RegisteredServiceName + "/objects";
            Uri endpoint = new Uri(BaseEndpoint, uriString);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIGenericObject>>();
        }

        public async Task<List<ACIGenericObject>> GetACIObjectsByType(String objectType)
        {
            String uriString = RegisteredServiceName + "/objectsByType?objectType=" + objectType;
            Uri endpoint = new Uri(BaseEndpoint, uriString);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIGenericObject>>();
        }

        #endregion

        #region Tenant Operations

        public async Task<ACITenantPlan> FindTenantPlan(String subscriptionId, ACITenantPlan plan)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/tenantPlans/" + subscriptionId + "/find");

            HttpResponseMessage response = null;
            response = await this.httpClient.PutAsync(endpoint, new ObjectContent<ACITenantPlan>(plan, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<ACITenantPlan>();
        }

        public async Task<ACITenantPlan> UpdateConsumedSharedServices(String subscriptionId, ACITenantPlan plan)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/tenantPlans/" + subscriptionId + "/update");

            HttpResponseMessage response = null;
            response = await this.httpClient.PutAsync(endpoint, new ObjectContent<ACITenantPlan>(plan, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<ACITenantPlan>();

        }

        #endregion

        #region Contract Operation

        public async Task<List<ACIContractEntry>> GetContracts(String subscriptionId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/contracts/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIContractEntry>>();
        }

        public async Task<List<ACIL3ExtOut>> GetL3ExtOuts(String subscriptionId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/l3extouts/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<ACIL3ExtOut>>();
        }

        public async Task UpdateSharedService(String subscriptionId, ACISharedServiceContractEntry entry)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/contracts/" + subscriptionId);
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<ACISharedServiceContractEntry>(entry, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        public async Task UpdateSharedServiceRules(String subscriptionId, SharedService service)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/sharedServices/" + subscriptionId + "/rules");
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<SharedService>(service, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }


        public async Task UpdateContractEntry(String subscriptionId, ACIContractEntry entry)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/connectivityContracts/" + subscriptionId);
            HttpResponseMessage response = await this.httpClient.PostAsync(endpoint, new ObjectContent<ACIContractEntry>(entry, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        #region EPG Operations

        public async Task<List<EndPointGroup>> ListEndPointGroups(String subscriptionId=null)
        {
            Uri endpoint = null;

            if(subscriptionId==null)
                endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups");
            else
                endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        public async Task<List<EndPointGroup>> ListEndPointGroups(String subscriptionId, BD TenantBD)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.PostAsync(endpoint, new ObjectContent<BD>(TenantBD, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<EndPointGroup>>();
        }

        public async Task CreateEndPointGroup(String subscriptionId, EndPointGroup epgConfig)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId + "/create");
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<EndPointGroup>(epgConfig, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        public async Task DeleteEndpointGroup(String subscriptionId, EndPointGroup epgConfig)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpointgroups/" + subscriptionId + "/delete");
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<EndPointGroup>(epgConfig, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        #region Endpoint Operations

        public async Task<List<Endpoint>> ListEndpoints(String subscriptionId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/endpoints/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<Endpoint>>();
        }

        #endregion


        #region LBConfiguration Operations

        public async Task<List<LBConfiguration>> GetLBConfigurations(String subscriptionId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/lbConfigs/" + subscriptionId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<LBConfiguration>>();
        }

        public async Task UpdateLBConfiguration(String subscriptionId, LBConfiguration lbConfig)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/lbConfigs/" + subscriptionId);
            HttpResponseMessage response = await this.httpClient.PutAsync(endpoint, new ObjectContent<LBConfiguration>(lbConfig, new JsonMediaTypeFormatter()));

            await CheckErrors.CheckForResponseErrorsAsync(response);
        }

        #endregion

        #region Subnet Operations

        public async Task<List<BDSubnet>> ListAllBDSubnets(String subscriptionId, String planId)
        {
            Uri endpoint = new Uri(BaseEndpoint, RegisteredServiceName + "/subnets/" + subscriptionId + "/" + planId);

            HttpResponseMessage response = null;
            response = await this.httpClient.GetAsync(endpoint);

            await CheckErrors.CheckForResponseErrorsAsync(response);

            return await response.Content.ReadAsAsync<List<BDSubnet>>();
        }

        #endregion
    }
}
