/*
 * Serves the admin portal's ACI pages as HTTP POST actions that return JSON, each delegating to
 * one of two clients from ClientFactory: AdminManagementClient for the resource provider
 * registration, plans and subscriptions, and ACIClient for the ACI backend's settings, plans, VLAN
 * namespaces and objects. Reading and saving admin settings use both clients: the registered "ACI"
 * resource provider supplies the endpoint, and the ACI backend supplies the APIC addresses and
 * certificate subject. Most actions turn an HttpRequestException from the backend into a
 * BadRequest PortalException through GetExceptionForPortal. Input checks throw their own
 * exceptions directly, without that conversion.
 */
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.AdminExtension.Models;
using Calranex.ACI.WAP.Common;
using Calranex.ACI.WAP.Contracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Microsoft.Azure.Portal.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;

namespace Calranex.ACI.WAP.AdminExtension.Controllers
{
    /// <summary>
    /// Admin controller for the ACI extension; every public action is POST-only, responses are not
    /// output-cached, and HTTPS is required by the attributes.
    /// </summary>
    [PortalExceptionHandler]
    [OutputCache(Location = OutputCacheLocation.None)]
    [RequireHttps]
    public sealed class ACIAdminController : ExtensionController
    {
        /// <summary>
        /// Set by GetAdminSettings from the registered resource provider's admin endpoint, then
        /// filled in with the ACI backend's APIC addresses and certificate subject before it is
        /// serialized back.
        /// </summary>
        public EndpointModel ACIServiceEndPoint { get; set; }

        /// <summary>
        /// Read once when the type is initialized, from the portal configuration; the verification
        /// test in UpdateAdminSettings appends "services/ACI/settings" with no separator, so the
        /// configured value must end in '/' to give a well-formed path.
        /// </summary>
        private static readonly string adminAPIUri = ConfigurationBase<OnPremPortalConfiguration>.Instance.RdfeAdminUri;
        /// <summary>
        /// Static, so it lives for the AppDomain rather than per request; once set, later
        /// controller instances skip logger initialization.
        /// </summary>
        private static bool bLogInitialized = false;

        /// <summary>
        /// The first controller instance created initializes the logger for the ACIAdmin source
        /// with this assembly; every later instance sees the flag set and does nothing.
        /// </summary>
        public ACIAdminController()
        {
            if (ACIAdminController.bLogInitialized == false)
            {
                Logger.Init(Logger.eLogSource.ACIAdmin, Assembly.GetExecutingAssembly());
                ACIAdminController.bLogInitialized = true;
            }
        }

        /// <summary>
        /// Looks up the "ACI" resource provider, converts its admin endpoint to an EndpointModel,
        /// and overlays APIC addresses and certificate subject fetched from the ACI backend. If the
        /// provider is not registered yet, it returns an empty EndpointModel instead of failing.
        /// </summary>
        [ActionName("AdminSettings")]
        [HttpPost]
        public async Task<JsonResult> GetAdminSettings()
        {
            Console.WriteLine("<============= ACIAdminController: GetAdminSettings ==============>");
            try
            {
                // The provider is looked up by name "ACI" with the empty GUID string as instance
                // ID; UpdateAdminSettings uses the same pair, so the two actions read and write
                // the same registration.
                ResourceProvider rp = await ClientFactory.AdminManagementClient.GetResourceProviderAsync("ACI", Guid.Empty.ToString());

                // Convert established ResourceProvider type to an endpoint
                this.ACIServiceEndPoint = EndpointModel.FromResourceProviderEndpoint(rp.AdminEndpoint);

                // Second call goes to the ACI backend itself, which is the source of the APIC
                // addresses and certificate subject; the resource provider endpoint does not
                // supply those.
                AdminSettings adminSettings = await ClientFactory.ACIClient.GetAdminSettingsAsync();
                Console.WriteLine("The IP address is {0} : Cert: {1}", adminSettings.ApicAddresses, adminSettings.certificateSubjectName);
                // Backend values overwrite whatever FromResourceProviderEndpoint produced for
                // these two fields.
                ACIServiceEndPoint.ApicAddresses = adminSettings.ApicAddresses;
                ACIServiceEndPoint.CertificateSubjectName = adminSettings.certificateSubjectName;
                return this.JsonDataSet(this.ACIServiceEndPoint);
            }
            catch (Calranex.ACI.WAP.Contracts.ManagementClientException ex)
            {
                Logger.Writeline("ACIAdminController: GeteAdminSettings: ex : {0} " + ex.ToString());

                // NotFound means no provider is registered yet; an empty model lets the portal
                // show a blank settings form for first-time setup.
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    return this.JsonDataSet(new EndpointModel());
                }

                // Any other management-client status is rethrown unchanged to the portal.
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unhandled exception in getAdmin settings {0}", ex);
                throw ex;
            }
        }

        private static string GetEndpointUrl(string ipPort)
        {
            // Last Parameter is the port number
            if (String.IsNullOrEmpty(ipPort))
            {
                var msg = String.Format("Endpoint address is empty");
                Console.WriteLine(msg);
                throw new PortalException(msg, HttpStatusCode.BadRequest);
            }

            var ipPortValues = ipPort.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (ipPortValues.Length != 2)
            {
                var msg = String.Format("Endpoint address should be in the format <SPFIP>:<Port>");
                Console.WriteLine(msg);
                throw new PortalException(msg, HttpStatusCode.BadRequest);
            }

            System.Net.IPAddress ipAddress = null;
            if (!System.Net.IPAddress.TryParse(ipPortValues[0], out ipAddress))
            {
                var msg = String.Format("Invalid Address {0}", ipPortValues[0]);
                Console.WriteLine(msg);
                throw new PortalException(msg, HttpStatusCode.BadRequest);
            }

            ushort port = 0;
            // ushort bounds the port to 0 through 65535; anything larger or non-numeric fails
            // TryParse.
            if (!ushort.TryParse(ipPortValues[1], out port))
            {
                var msg = String.Format("Invalid Port {0}", ipPortValues[1]);
                Console.WriteLine(msg);
                throw new PortalException(msg, HttpStatusCode.BadRequest);
            }

            // The original text pieces are returned, not the parsed values, so the URL keeps the
            // caller's exact spelling.
            return ("http://" + ipPortValues[0] + ":" + ipPortValues[1]);
        }

        /// <summary>
        /// Registers the "ACI" resource provider on first use, or updates its endpoints when it
        /// exists, then may push credentials and APIC settings to the ACI backend.
        /// adminSettingsFlags decides what gets saved: 0x01 persists updated endpoints of an
        /// existing provider, 0x02 sends the admin settings to the backend, and any other value
        /// does neither. Registration of a new provider happens whatever the flag holds. The
        /// incoming model is echoed back as JSON.
        /// </summary>
        [ActionName("UpdateAdminSettings")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdminSettings(EndpointModel newSettings)
        {
            Console.WriteLine("<============= ACIAdminController: UpdateAdminSettings ==============>");
            try
            {
                // The same provider string and plan ID are passed to all four endpoint builders so
                // that the admin, tenant, notification and usage endpoints stay consistent.
                string resourceProvider = "admin";
                string resourcePlanID = "{DE342516-34E8-4FFE-B0A9-51E28772054A}";

                System.Console.WriteLine("Update admin Settings called");
                System.Console.WriteLine("Settings validated");

                {
                    // Stays null when the lookup reports NotFound, which selects the create path
                    // below; any other lookup failure aborts the whole update.
                    ResourceProvider oldRp = null;
                    try
                    {
                        // lookup the old endpoint settings. We will need this if we just change the
                        // SPFAPIC ip address or password. We don't want to reattach all the tenants
                        // in this scenario.
                        oldRp = await ClientFactory.AdminManagementClient.GetResourceProviderAsync("ACI", Guid.Empty.ToString());
                    }
                    catch (ManagementClientException ex)
                    {
                        System.Console.WriteLine("ACIAdminController: UpdateAdminSettings : ex: {0}", ex.ToString());

                        // Only NotFound counts as "not registered"; other status codes are
                        // rethrown to the outer catch.
                        if (ex.StatusCode == HttpStatusCode.NotFound)
                        {
                            oldRp = null;
                        }
                        else
                        {
                            throw;
                        }
                    }

                    // if this is the first time the graph is created. That is we don't have a resource Provider.
                    if (null == oldRp)
                    {
                        // New registration: the provider is built from the submitted settings and
                        // must pass verification before it is created.
                        System.Console.WriteLine("ACIAdminController: UpdateAdminSettings : New RP: ", "ACI");
                        // Pass-through is enabled and anonymous access is disabled; the four
                        // endpoints all come from newSettings.
                        ResourceProvider rp = new ResourceProvider
                        {
                            Name = "ACI",
                            DisplayName = "Networking (ACI)",
                            InstanceDisplayName = "ACI Instance",
                            MaxQuotaUpdateBatchSize = 5,
                            Enabled = true,
                            PassThroughEnabled = true,
                            AllowAnonymousAccess = false,
                            AdminEndpoint = newSettings.ToAdminEndpoint(resourceProvider, resourcePlanID),
                            TenantEndpoint = newSettings.ToTenantEndpoint(resourceProvider, resourcePlanID),
                            NotificationEndpoint = newSettings.ToNotificationEndpoint(resourceProvider, resourcePlanID),
                            UsageEndpoint = newSettings.ToUsageEndpoint(resourceProvider, resourcePlanID)
                        };

                        oldRp = rp;

                        // VERIFY THE RP

                        ResourceProviderVerificationTestList testList = new ResourceProviderVerificationTestList();
                        // A single admin test that calls the ACI settings route under the
                        // configured admin API URI, checking that the new endpoint and credentials
                        // respond.
                        testList.Add(new ResourceProviderVerificationTest
                        {
                            TestUri = new Uri(ACIAdminController.adminAPIUri + "services/ACI/settings"),
                            IsAdmin = true
                        });

                        // We have to throw an error if the verification failes
                        // The error message is gleaned from the HttpException. Make sure the
                        // error message is user friendly
                        try
                        {
                            // Verification runs before creation, so a failing endpoint never gets
                            // registered.
                            ResourceProviderVerificationResult svr = await ClientFactory.AdminManagementClient.VerifyResourceProviderAsync(rp, testList);

                            // Any failed test turns into an HttpException whose message is shown
                            // to the user, so the text is kept user-friendly.
                            if (svr.HasFailures)
                            {
                                throw new HttpException("Invalid endpoint or bad username/password");
                            }
                        }
                        catch (ManagementClientException ex)
                        {
                            // Client errors during verification are reported with the same message
                            // plus the client's detail.
                            throw new HttpException("Invalid endpoint or bad username/password " + ex.Message.ToString());
                        }

                        System.Console.WriteLine("Create resource provider");
                        // Creation is awaited in its own try so that a failure is logged with its
                        // details before it propagates.
                        Task createRPAsync = ClientFactory.AdminManagementClient.CreateResourceProviderAsync(rp);

                        try
                        {
                            await createRPAsync;
                        }
                        catch (ManagementClientException ex)
                        {
                            System.Console.WriteLine("Create-RP failed {0}", ex.ToString());
                            throw ex;
                        }
                    }
                    else
                    {
                        // update current endpoint
                        System.Console.WriteLine("RP is already registered");
                        // Existing registration: endpoints are rebuilt from the submitted settings
                        // on the fetched object, but they are only sent to the management service
                        // when the flag below equals 0x01.
                        oldRp.AdminEndpoint = newSettings.ToAdminEndpoint(
                            resourceProvider,
                            resourcePlanID);
                        oldRp.TenantEndpoint = newSettings.ToTenantEndpoint(resourceProvider, resourcePlanID);
                        oldRp.NotificationEndpoint = newSettings.ToNotificationEndpoint(resourceProvider, resourcePlanID);
                        oldRp.UsageEndpoint = newSettings.ToUsageEndpoint(resourceProvider, resourcePlanID);
                        // Exact comparison, so a value with both bits set (0x03) matches neither
                        // this check nor the 0x02 check.
                        if (newSettings.adminSettingsFlags == 0x01)
                        {
                            await ClientFactory.AdminManagementClient.UpdateResourceProviderAsync(oldRp.Name, oldRp.InstanceId, oldRp);
                        }
                    }
                }

                // Runs after either provider path; copies endpoint, credentials, APIC addresses
                // and certificate subject into a fresh AdminSettings for the backend.
                if (newSettings.adminSettingsFlags == 0x02)
                {
                    System.Console.WriteLine("ACI client call");
                    AdminSettings adminSettings = new AdminSettings();
                    adminSettings.EndpointAddress = newSettings.EndpointAddress;
                    adminSettings.Username = newSettings.Username;
                    adminSettings.Password = newSettings.Password;
                    adminSettings.ApicAddresses = newSettings.ApicAddresses;
                    adminSettings.certificateSubjectName = newSettings.CertificateSubjectName;
                    await ClientFactory.ACIClient.UpdateAdminSettingsAsync(adminSettings);
                }

                // Returns the submitted model, including the password field, as received.
                return this.Json(newSettings);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("ACIAdminController: UpdateAdminSettings : ex {0}", ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Returns the APIC version reported by the ACI backend.
        /// </summary>
        [ActionName("GetApicVersion")]
        [HttpPost]
        public async Task<JsonResult> GetApicVersion()
        {
            Console.WriteLine("<============== GetApicVersion ==============>");
            try
            {
                var vers = await ClientFactory.ACIClient.GetApicVersionAsync();
                return this.Json(vers);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Lists endpoint groups from the ACI backend and fills blank subscription or account names
        /// with "ACI Admin" before returning them.
        /// </summary>
        [ActionName("Tenants")]
        [HttpPost]
        public async Task<JsonResult> GetAllTenants()
        {
            Console.WriteLine("<============== GetAllEPGs ==============>");
            try
            {
                List<EndPointGroup> epgs = await ClientFactory.ACIClient.GetEPgsBasedOnTyperAsync();
                // Assign "ACI Admin" as subscription and account name where they are missing
                foreach (EndPointGroup epg in epgs)
                {
                    // Groups without an owning subscription are labelled "ACI Admin" for display;
                    // an existing value is left as is.
                    if (string.IsNullOrEmpty(epg.SubscriptionId))
                    {
                        epg.SubscriptionId = "ACI Admin";
                    }
                    if (string.IsNullOrEmpty(epg.AccountName))
                    {
                        epg.AccountName = "ACI Admin";
                    }
                }

                Console.WriteLine("Number of EPgs returned is {0}", epgs.Count);
                return this.JsonDataSet(epgs);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Returns host Opflex information from the ACI backend.
        /// </summary>
        [ActionName("Products")]
        [HttpPost]
        public async Task<JsonResult> GetAllProducts()
        {
            try
            {
                List<HostOpflexInfo> opflexes = await ClientFactory.ACIClient.GetOpflexInfo();

                Console.WriteLine("Number of Opflexes returned is {0}", opflexes.Count);
                return this.JsonDataSet(opflexes);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Forwards an Opflex operation to the backend and echoes it back.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> OpflexUpdate(Calranex.ACI.WAP.ApiClient.DataContracts.OpflexOperation opflexOperation)
        {
            try
            {
                await ClientFactory.ACIClient.OpflexUpdate(opflexOperation);

                return this.Json(opflexOperation);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Forwards a load balancer device update to the backend and echoes the device.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> UpdateLBDevice(LBDevice device)
        {
            Console.WriteLine("<======  Update LBDevice ======>");
            try
            {
                await ClientFactory.ACIClient.UpdateLBDevice(device);
                return this.Json(device);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Validates the VLAN namespace request, then forwards it to the backend. The SCVMM checks
        /// and range check run outside the try, so their exceptions reach the portal as thrown
        /// rather than as a BadRequest PortalException.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> VlanNsUpdate(Calranex.ACI.WAP.ApiClient.DataContracts.VlanNsUpdate VlanNs)
        {
            Console.WriteLine("<======  VlanNs Update ======>");

            // Both SCVMM cloud and stamp are required even for a delete; only the range check is
            // skipped for deletes.
            if (String.IsNullOrEmpty(VlanNs.SCVMMCloud))
            {
                throw new ArgumentNullException("SCVMMCloud");
            }

            if (String.IsNullOrEmpty(VlanNs.SCVMMStamp))
            {
                throw new ArgumentNullException("SCVMMStamp");
            }

            //check the vlan range
            ValidateVlanRange(VlanNs);
            // Only HttpRequestException from the backend call is converted here.
            try
            {
                await ClientFactory.ACIClient.UpdateVlanNsAsync(VlanNs);
                return this.Json(VlanNs);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }
        
        /// <summary>
        /// Returns every VLAN namespace the backend reports.
        /// </summary>
        [ActionName("VlanNs")]
        [HttpPost]
        public async Task<JsonResult> GetAllVlanNs(string scvmm)
        {
            try
            {
                List<VlanNsUpdate> VlanNs = await ClientFactory.ACIClient.GetVlanNsAsync();

                Console.WriteLine("Number of VlanNs returned is {0}", VlanNs.Count);
                return this.JsonDataSet(VlanNs);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Returns all ACI plans from the backend.
        /// </summary>
        [ActionName("ACIPlans")]
        [HttpPost]
        public async Task<JsonResult> GetAllACIPlans()
        {
            try
            {
                List<ACIPlan> ACIPlans = await ClientFactory.ACIClient.GetACIPlans();

                Console.WriteLine("Number of ACIPlans returned is {0}", ACIPlans.Count);
                return this.JsonDataSet(ACIPlans);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Checks the plan ID and load balancer fields, then sends the plan to the backend and
        /// echoes it.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> ACIPlanUpdate(ACIPlan plan)
        {
            try
            {
                // This check is inside the try, but ArgumentNullException is not an
                // HttpRequestException, so it still propagates unchanged.
                if (String.IsNullOrEmpty(plan.ID))
                {
                    throw new ArgumentNullException("Plan ID");
                }

                // Rejects a plan with only one of the two load balancer fields set.
                ValidateLBSettings(plan);

                Console.WriteLine("<======  ACIPlanUpdate {0} ======> {1} ", plan.ID, plan.IsVpcEnabled);

                await ClientFactory.ACIClient.UpdateACIPlan(plan);

                return this.Json(plan);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Collects the IDs of the subscriptions on the plan and sends them with the plan to the
        /// backend delete, so the backend receives the affected tenants in the same request.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> ACIPlanDelete(ACIPlan plan)
        {
            if (String.IsNullOrEmpty(plan.ID))
            {
                throw new ArgumentNullException("Plan ID");
            }

            try
            {
                Console.WriteLine("<======  ACIPlanDelete {0} ======>", plan.ID);
                List<string> tenantIdList = new List<string>();
                // Uses a default Query; the IDs collected are those in the returned items.
                var subscriptionsInPlan = await ClientFactory.AdminManagementClient.ListPlanSubscriptionsAsync(plan.ID, new Contracts.DataContracts.Query());
                foreach (Contracts.DataContracts.Subscription sub in subscriptionsInPlan.items)
                {
                    tenantIdList.Add(sub.SubscriptionID);
                }
                // Replaces any TenantIds the caller sent with the list read from the management
                // service.
                plan.TenantIds = tenantIdList;
                await ClientFactory.ACIClient.DeleteACIPlan(plan);
                return this.Json(plan);
            }
            catch (HttpRequestException reqe)
            {
                Console.WriteLine("<======  ACIPlanDelete Exception {0} ======>", reqe);
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Returns the ACI services resource pools from the backend.
        /// </summary>
        [ActionName("ACIServicesResourcePools")]
        [HttpPost]
        public async Task<JsonResult> GetACIServicesResourcePools()
        {
            try
            {
                List<ACIServicesResourcePool> ACIServicesResourcePools = await ClientFactory.ACIClient.GetACIServicesResourcePools();

                Console.WriteLine("Number of ACIServicesResourcePools returned is {0}", ACIServicesResourcePools.Count);
                return this.JsonDataSet(ACIServicesResourcePools);
            }
            catch (HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Builds a shared-service contract DN from subscription and service name and asks the
        /// backend for the tenants consuming it.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> ACIGetConsumersForSharedService(string subscriptionId, string srvcName)
        {
            if (String.IsNullOrEmpty(subscriptionId))
            {
                throw new ArgumentNullException("subscription ID");
            }

            var sharedService = new SharedService();
            // Example: subscription "abc" and service "web" give "uni/tn-abc/brc-web"; srvcName is
            // not checked, so a missing name leaves the DN ending in "brc-".
            sharedService.ContractDn = "uni/tn-" + subscriptionId + "/brc-" + srvcName;
            sharedService.Name = srvcName;

            try
            {
                Console.WriteLine("<======  ACIGetConsumersForSharedService {0} ======>", subscriptionId);
                List<TenantSharedService> tenantes = await ClientFactory.ACIClient.FindSharedServiceConsumers(sharedService);

                return this.JsonDataSet(tenantes);
            }
            catch (System.Net.Http.HttpRequestException reqe)
            {
                // Get the exception that the portal/fx layer is expecting
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Updates each tenant's shared services one at a time; a failure for one tenant is logged
        /// and the loop goes on with the next, so the caller receives no error for individual
        /// tenants.
        /// </summary>
        [HttpPost]
        public async Task ACIUpdateTenantSharedServices(List<ACITenantPlan> tenantPlans)
        {
            foreach (ACITenantPlan tenantPlan in tenantPlans)
            {
                try
                {
                    await ACIUpdateTenantSharedService(tenantPlan);
                }
                catch (Exception ex)
                {
                    // Every exception is caught here, including the ArgumentNullException for a
                    // missing subscription ID and the converted PortalException.
                    Console.WriteLine("Failed to update tenant plan {0} with exception {1}",tenantPlan.SubscriptionId, ex);
                }
            }
        }

        /// <summary>
        /// Requires a subscription ID, then forwards the tenant plan to the backend; errors are
        /// rethrown to the loop in ACIUpdateTenantSharedServices, which logs them.
        /// </summary>
        private async Task ACIUpdateTenantSharedService(ACITenantPlan tenantPlan)
        {
            if (String.IsNullOrEmpty(tenantPlan.SubscriptionId))
            {
                throw new ArgumentNullException("Subscription ID");
            }

            try
            {
                Console.WriteLine("<======  ACIUpdateTenantSharedService {0} ======>", tenantPlan.SubscriptionId);

                await ClientFactory.ACIClient.UpdateTenantConsumedServices(tenantPlan);
            }
            catch (HttpRequestException reqe)
            {
                // Get the exception that the portal/fx layer is expecting
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }
        
        /// <summary>
        /// Returns ACI objects of type "6" whose tenant, taken from the second Settings entry,
        /// matches a subscription known to the management service.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> GetSharedServiceProviders()
        {
            try
            {
                // Backend objects and the subscription list are fetched one after the other; both
                // must succeed before filtering.
                var subs = await ClientFactory.ACIClient.GetACIObjectsByType("6");
                var tenants = await ClientFactory.AdminManagementClient.ListSubscriptionsAsync(new Contracts.DataContracts.Query());
                // A set gives constant-time lookups for each object; string comparison is the
                // default ordinal, case-sensitive one.
                HashSet<String> setTenants = new HashSet<string>();
                foreach (Contracts.DataContracts.Subscription sub in tenants.items)
                {
                    setTenants.Add(sub.SubscriptionID);
                }
                var providerList = new List<ACIGenericObject>();
                foreach(ACIGenericObject obj in subs)
                {
                    // Keep only objects whose tenant is a known subscription
                    if (obj.Settings != null && obj.Settings.ToList().Count > 1)
                    {
                        // Objects with null Settings or fewer than two entries are skipped.
                        // Example: Settings ["x", "sub1"] is kept only if "sub1" is a listed
                        // subscription ID.
                        string tenant = obj.Settings.ToList()[1];
                        if (setTenants.Contains(tenant))
                        {
                            providerList.Add(obj);
                        }
                    }
                }

                Console.WriteLine("Number of Providers returned is {0}", providerList.Count);
                return this.JsonDataSet(providerList);
            }
            catch (System.Net.Http.HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Returns all ACI objects from the backend.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> GetACIObjects(string objectType)
        {
            try
            {
                var aciObjects = await ClientFactory.ACIClient.GetACIObjects();
                Console.WriteLine("Number of ACISubscriptions returned is {0}", aciObjects.Count);
                return this.JsonDataSet(aciObjects);
            }
            catch (System.Net.Http.HttpRequestException reqe)
            {
                throw ACIAdminController.GetExceptionForPortal(reqe);
            }
        }

        /// <summary>
        /// Wraps the contract DN in a query and returns the filters the backend finds for that
        /// contract.
        /// </summary>
        [HttpPost]
        public async Task<JsonResult> GetContractFilters(string Contractdn)
        {
            var sharedContractQuery = new ACISharedServiceContractQuery();
            sharedContractQuery.Contractdn = Contractdn;
            Console.WriteLine("<======  GetContractFilters {0} ======>", Contractdn);
            try
            {
                var filters = await ClientFactory.ACIClient.PopulateFilterForContract(sharedContractQuery);

                return this.JsonDataSet(filters);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Get the exception that the portal/fx layer is expecting
                throw ACIAdminController.GetExceptionForPortal(ex);
            }
        }

        /// <summary>
        /// Requires a settings model with non-empty endpoint address, username, password and APIC
        /// addresses, throwing ArgumentNullException named after the first missing field.
        /// </summary>
        private void ValidateInput(EndpointModel newSettings)
        {
            // Check if we have valid input
            if (newSettings == null)
            {
                throw new ArgumentNullException("newSettings");
            }
            if (string.IsNullOrEmpty(newSettings.EndpointAddress))
            {
                throw new ArgumentNullException("EndpointAddress");
            }
            if (string.IsNullOrEmpty(newSettings.Username))
            {
                throw new ArgumentNullException("Username");
            }
            if (string.IsNullOrEmpty(newSettings.Password))
            {
                throw new ArgumentNullException("Password");
            }
            if (string.IsNullOrEmpty(newSettings.ApicAddresses))
            {
                throw new ArgumentNullException("ApicAddresses");
            }

        }

        /// <summary>
        /// For a non-delete request, both bounds must parse into 1..4096 and start must be strictly
        /// below end. Status "deleted" in any letter case skips every range check.
        /// </summary>
        private static void ValidateVlanRange(VlanNsUpdate vlanNs)
        {
            //skip if it is a just delete. we don't need to check the vlan range here.
            if (!String.IsNullOrEmpty(vlanNs.Status) && vlanNs.Status.ToLower() == "deleted")
                return;

            // Start is checked before End, so when both are bad the error reports Start's problem.
            uint start = ValidateVlan(vlanNs.Start);
            uint end = ValidateVlan(vlanNs.End);

            // Equal bounds are rejected: Start "100" with End "100" throws
            // InvalidOperationException.
            if (start >= end)
            {
                throw new System.InvalidOperationException("Start VLAN cannot be >= end vlan");
            }
        }

        /// <summary>
        /// Parses one VLAN bound and requires it to lie in 1 through 4096 inclusive.
        /// </summary>
        private static uint ValidateVlan(string vlan)
        {
            if (String.IsNullOrEmpty(vlan))
            {
                throw new ArgumentNullException("VLAN");
            }

            // uint.Parse throws FormatException for non-numeric text and OverflowException for
            // negative or too-large values, before the range check is reached.
            uint value = uint.Parse(vlan);
            // Zero is rejected explicitly; "4096" passes and "4097" throws InvalidDataException.
            if (value == 0 || value > 4096)
            {
                throw new System.IO.InvalidDataException("Invalid VLAN range");
            }
            return value;
        }

        /// <summary>
        /// Management IP and VIP range must both be set or both be empty; returns on either of
        /// those and throws InvalidOperationException when only one is present.
        /// </summary>
        private static void ValidateLBSettings(ACIPlan plan)
        {
            // Either both should be empty or filled in
            if (( !String.IsNullOrEmpty(plan.LbMgmtIp) && !String.IsNullOrEmpty(plan.LbVipRange)) ||
                  (String.IsNullOrEmpty(plan.LbMgmtIp) && String.IsNullOrEmpty(plan.LbVipRange)))
            {
                return;
            }

            throw new System.InvalidOperationException("Ether all LB settings should be provided or none");
        }

        /// <summary>
        /// Keeps only the message of the HTTP request failure and reports it to the portal as
        /// BadRequest, whatever the backend's actual status was.
        /// </summary>
        private static PortalException GetExceptionForPortal(System.Net.Http.HttpRequestException ex)
        {
            return new PortalException(ex.Message, HttpStatusCode.BadRequest);
        }

    }
}
