/*
 * Keeps one ApicController per VMM stamp in the static apicVmmControllers dictionary and turns
 * requests into fvTenant object trees that it posts through ApicClient.PolUpdate. Start-up builds
 * the dictionary through InitControllers or StandaloneInitControllers. The background worker then
 * runs ProcessPendingState(sender, e), which fills AnycastAddress once, adds new stamps through
 * UpdateControllers and hands each controller its pending work. Most lookups by subscription,
 * tenant or cloud walk the dictionary and take the first controller that answers. Write paths for
 * EPGs, contracts, L3 outs, load balancers, BD subnets and contexts read the subscription's plan
 * from the APIC and reject bad input through HandleWebException, which throws a 400 response.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Management;
using System.Management.Automation;
using System.Net.Http.Headers;
using System.Configuration;
using Calranex.ACI.WAP.Api;
using Logger = Calranex.ACI.Utils.Logger;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.Utils;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.ComponentModel;
using System.Threading;
using Calranex.ACI.SCVMM.Contracts;
using System.Runtime.Remoting;
using System.Security;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using System.Text;
using System.Net.NetworkInformation;

namespace Calranex.ACI.WAP.Api.Controllers
{
    /// <summary>
    /// All state is static, so every controller instance Web API creates for a request shares the
    /// same dictionary, host names and addresses. An instance adds nothing except the constructor's
    /// reset of StandaloneVMMOnly.
    /// </summary>
    public class PoliciesController : ApiController
    {
        /// <summary>
        /// Set to the cluster FQDN by GetClusterHostnameOrIps or to the local FQDN by
        /// GetLocalHostnameOrIps. The local path compares against it only to decide whether to log
        /// name and address details.
        /// </summary>
        private static String HostFqDnName;
        /// <summary>
        /// Throttles the cluster-failure log. A failure is logged only when the count is a multiple
        /// of 20, and the count wraps back to 1 after passing 1000. Example: the 1st, 21st and 41st
        /// failures are logged (count 0, 20 and 40 at the time), and the failures in between are
        /// not.
        /// </summary>
        public static int ClusterExceptionPrintCount = 0;
        /// <summary>
        /// Empty until the first background ProcessPendingState run fills it from
        /// GetAnycastAddress. Once it is non-empty it is never recomputed, so a later change to the
        /// infra node addresses is not picked up here.
        /// </summary>
        public static String AnycastAddress = String.Empty;
        /// <summary>
        /// Every EPG that CreateEndPointGroup builds goes under this AP, whatever ApName the
        /// request carried. UpdateLBConfigDepricated falls back to it when the LB config has no AP.
        /// </summary>
        public static String DEFAULT_AP_NAME = "default";
        /// <summary>
        /// Used by CreateEndPointGroup for VPC-plan EPGs whose BD is empty or "default", and by
        /// ApicUpdateLBConfig as the consumer BD for VPCInfraBD EPGs.
        /// </summary>
        public static String DEFAULT_VPC_BD_NAME = "vpcDefault";
        /// <summary>
        /// One ApicController per VMM stamp, keyed by stamp name. Both init methods replace the
        /// whole dictionary, and Add throws ArgumentException on a repeated stamp name. Because it
        /// is static, requests and the background worker share it.
        /// </summary>
        public static Dictionary<string, ApicController> apicVmmControllers = new Dictionary<string, ApicController>();
        public static System.ComponentModel.BackgroundWorker worker = null;
        /// <summary>
        /// Returns the first controller in the dictionary, or null when none is registered.
        /// Standalone paths dereference it directly, so they need at least one stamp loaded. With
        /// several stamps, Dictionary enumeration order decides which one is used.
        /// </summary>
        private static ApicController StandaloneApicCtrlr
        {
            get
            {
                return apicVmmControllers.Values.FirstOrDefault();
            }
        }

        /// <summary>
        /// Standalone start-up. Creates a controller per stamp with StandaloneInit, registers it,
        /// then asks the first registered controller to refresh its domains from VMM. A repeated
        /// stamp throws at Add after its StandaloneInit has already run. An empty list leaves
        /// StandaloneApicCtrlr null when the refresh call is made.
        /// </summary>
        public static void StandaloneInitControllers(List<string> vmmStamps)
        {
            // A new dictionary is assigned rather than the old one cleared, so anything still
            // holding the old instance keeps its old controllers.
            apicVmmControllers = new Dictionary<String, ApicController>();
            foreach (string stamp in vmmStamps)
            {
                ApicController ctrlr = new ApicController();
                ctrlr.StandaloneInit(stamp);
                apicVmmControllers.Add(stamp, ctrlr);
            }

            Logger.Logger.Writeline("Calling RefreshVmmdomainFromSCVMM()");
            StandaloneApicCtrlr.RefreshVmmdomainFromSCVMM();
        }

        /// <summary>
        /// Re-syncs the standalone controller's VMM domains with the vmmCtrlrP objects the APIC
        /// holds for this host. The host is identified by a set of lowercase names and IPv4
        /// addresses. The cluster ones are used when this node owns a clustered VMM service, and
        /// the local ones otherwise.
        /// </summary>
        public static void RefreshStatus()
        {
            // A degraded or empty cluster aborts with an exception instead of returning. This
            // keeps Cleanup and UpdateVmmDomains from running while any in-service node is not
            // fully-fit.
            if (IsClusterDegraded())
            {
                String errStr = "Cluster is in a degraded state - Skipping RefreshStatus Processing";
                Logger.Logger.Writeline(errStr);
                throw new Exception(errStr);
            }
            HashSet<String> localUniqueHostNamesOrIPs = new HashSet<string>();
            // Can throw InvalidOperationException when this node is not the owner of the VMM
            // service resource or when its cluster FQDN does not resolve. That exception ends
            // RefreshStatus.
            GetClusterHostnameOrIps(localUniqueHostNamesOrIPs);

            // The set stays empty when WMI finds no cluster or no "VMM Service" resource, and only
            // then are the local host names and addresses used.
            if (localUniqueHostNamesOrIPs.Count <= 0)
            {
                GetLocalHostnameOrIps(localUniqueHostNamesOrIPs);
            }

            // A null result ends the refresh with no change. A result whose Items is null means
            // the APIC returned no vmmCtrlrP at all, and that triggers Cleanup on the standalone
            // controller.
            imdata vmmCtrlrdata = ApicClient.GetApicvmmCtrlrP();
            if (vmmCtrlrdata == null)
            {
                return;
            }
            if (vmmCtrlrdata.Items == null)
            {
                Logger.Logger.Writeline("APIC Query returned EMPTY, doing cleanup.");
                StandaloneApicCtrlr.Cleanup();
                return;
            }
            // Keyed by the domain name parsed from each matching vmmCtrlrP dn, so UpdateVmmDomains
            // receives only the domains that point at this host.
            Dictionary<string, imdataVmmCtrlrP> apicVmmDomCloudList = new Dictionary<string, imdataVmmCtrlrP>();
            GetVmmDomAndCloudsFromAPIC(localUniqueHostNamesOrIPs, apicVmmDomCloudList, vmmCtrlrdata);
            StandaloneApicCtrlr.UpdateVmmDomains(apicVmmDomCloudList);
        }

        /// <summary>
        /// Keeps the vmmCtrlrP entries whose hostOrIp is one of this host's names or addresses and
        /// groups them by VMM domain. hostOrIp is lowercased because the caller's set holds
        /// lowercase names; IP strings are unaffected. An entry whose dn does not parse is logged
        /// and skipped. A later entry for the same domain replaces the stored one when hostOrIp,
        /// name or rootContName differ, so among differing entries the last one seen wins. An
        /// identical entry leaves the stored object in place.
        /// </summary>
        public static void GetVmmDomAndCloudsFromAPIC(HashSet<String> localHostNameList, Dictionary<string, imdataVmmCtrlrP> apicVmmDomCloudList, imdata data)
        {
            foreach (imdataVmmCtrlrP p in data.Items)
            {
                if (!localHostNameList.Contains(p.hostOrIp.ToLower()))
                {
                    continue;
                }

                string domName = String.Empty;
                string ctrlrName = String.Empty;
                string rootCont = p.rootContName;
                string hostOrIp = p.hostOrIp;

                try
                {
                    Utils.GetDomNameFromVmmCtrlrP(p.dn, out domName, out ctrlrName);
                }
                catch (Exception e)
                {
                    Logger.Logger.Writeline(String.Format("Failed to parse vmmCtrlrDn {0} ex {1}", p.dn, e));
                    continue;
                }

                if (!apicVmmDomCloudList.ContainsKey(domName))
                {
                    apicVmmDomCloudList.Add(domName, p);
                }
                else if (apicVmmDomCloudList[domName].hostOrIp != p.hostOrIp ||
                    apicVmmDomCloudList[domName].name != p.name ||
                    apicVmmDomCloudList[domName].rootContName != p.rootContName)
                {
                    apicVmmDomCloudList[domName] = p;
                }
            }
        }

        /// <summary>
        /// Fills the set from the Windows failover cluster through WMI on this host. For each
        /// resource whose name contains "VMM Service", it requires this node to be the owner. It
        /// then adds the owner group as an FQDN and as a bare name, both lowercase, plus every IPv4
        /// address the FQDN resolves to. The FQDN is also stored in HostFqDnName.
        /// </summary>
        private static void GetClusterHostnameOrIps(HashSet<string> hostNameOrIPs)
        {
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties(); ;
            String dnsHostName = ipProperties.HostName;

            // The WMI path names this machine by its own host name, so the cluster namespace
            // queried is always the local node's.
            String path = @"\\" + dnsHostName + @"\root\mscluster";

            // make the wmi connection
            try
            {
            ConnectionOptions options = new ConnectionOptions();

            // Impersonation runs the query as the calling identity, and PacketPrivacy
            // authentication encrypts the WMI traffic.
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.PacketPrivacy;

            ManagementScope scope = new ManagementScope(path, options);

                scope.Connect();
                // A scope that reports not connected ends the lookup with the set unchanged, which
                // sends RefreshStatus to the local-name fallback.
                if (!scope.IsConnected)
                {
                    Logger.Logger.Writeline("Unable to connect to WMI Path: {0}", path);
                    return;
                }

                String query = @"MSCluster_Resource";
                ManagementClass clusterRoles = new ManagementClass(scope, new ManagementPath(query), null);
                ManagementObjectCollection instCollection = null;

                // Get loads the MSCluster_Resource class before GetInstances enumerates its
                // instances. A failure in Connect, Get or GetInstances is handled by the catch
                // below.
                clusterRoles.Get();
                instCollection = clusterRoles.GetInstances();

                if (instCollection.Count > 0)
                {
                    foreach (ManagementObject resource in instCollection)
                    {
                        string resourceName = resource["Name"].ToString();
                        // Substring match, so any resource whose name contains the phrase counts.
                        // With several such resources, each one is checked and adds its own names.
                        if (resourceName.Contains("VMM Service"))
                        {
                            string ownerGroup = resource["OwnerGroup"].ToString();
                            string ownerNode = resource["OwnerNode"].ToString();

                            // Ordinal, case-sensitive comparison of OwnerNode with the local host
                            // name. On a non-owner node this throws, and the catch below rethrows
                            // it, so RefreshStatus stops instead of falling back to local names.
                            if (ownerNode != dnsHostName)
                            {
                                string error = "Node " + dnsHostName + " is not Active SCVMM Node " + ownerNode + " in Cluster " + ownerGroup;
                                Logger.Logger.Writeline("Node {0} is not Active SCVMM Node {1} in Cluster {2} throw error", dnsHostName, ownerNode, ownerGroup);
                                throw new System.InvalidOperationException(error);
                            }

                            // Example: owner group vmmclus and domain corp.example give
                            // vmmclus.corp.example, which also becomes HostFqDnName.
                            String dnsHostNameClustPlusDns = String.Format("{0}.{1}", ownerGroup, Logger.Logger.GetEnglishString(ipProperties.DomainName, false, ""));
                            HostFqDnName = dnsHostNameClustPlusDns;
                            Logger.Logger.Writeline("Cluster DNS Name {0} ", HostFqDnName);
                            hostNameOrIPs.Add(HostFqDnName.ToLower());
                            Logger.Logger.Writeline("Cluster Host Name {0} for v1.1 backward compatibility", ownerGroup);
                            // The bare group name is added as well, so vmmCtrlrP entries that name
                            // the cluster without its domain still match.
                            hostNameOrIPs.Add(ownerGroup.ToLower());

                            // Get all assigned IP addresses.
                            IPAddress[] adrList;
                            // A DNS failure is rewrapped as InvalidOperationException so that the
                            // outer catch rethrows it instead of treating it as a missing cluster.
                            try
                            {
                                adrList = Dns.GetHostAddresses(HostFqDnName);
                            }
                            catch (Exception e)
                            {
                                throw new System.InvalidOperationException(e.Message, e);
                            }

                            foreach (IPAddress address in adrList)
                            {
                                // Only IPv4 addresses are added and IPv6 ones are skipped, so a
                                // vmmCtrlrP whose hostOrIp is an IPv6 address never matches.
                                if (address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    // IPv4
                                    Logger.Logger.Writeline("Cluster IPv4 Address {0} ", address.ToString());
                                    hostNameOrIPs.Add(address.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure advances the counter. Exceptions other than
                // InvalidOperationException are swallowed, and the set keeps whatever was added
                // before the failure, which can be nothing.
                if ((ClusterExceptionPrintCount % 20) == 0)
                {
                    Logger.Logger.Writeline("No Cluster Instances Found. Message: {0}", e.Message);
                }
                ClusterExceptionPrintCount++;
                if (ClusterExceptionPrintCount > 1000)
                {
                    ClusterExceptionPrintCount = 1;
                }
                // Do not continue if remote cluster not found, or it was not active node
                if (e is System.InvalidOperationException)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Adds the local FQDN, the bare host name and the IPv4 addresses of Dns.GetHostName, all
        /// for matching in GetVmmDomAndCloudsFromAPIC. Example: host web01 in domain corp.example
        /// adds web01.corp.example, web01 and each IPv4 address. With no domain, the FQDN ends in a
        /// dot, as in web01.
        /// </summary>
        private static void GetLocalHostnameOrIps(HashSet<String> hostNameOrIPsList)
        {
            bool logDetail = false;
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            String dnsHostNameDnsPlustDns = String.Format("{0}.{1}",
                Logger.Logger.GetEnglishString(ipProperties.HostName, false, ""),
                Logger.Logger.GetEnglishString(ipProperties.DomainName, false, ""));
            // Case-insensitive compare. On the first call HostFqDnName can be null, which compares
            // unequal, so details are logged once and afterwards only when the name changes. A
            // differing value overwrites the field, replacing any cluster FQDN stored earlier.
            if (String.Compare(HostFqDnName, dnsHostNameDnsPlustDns, true) != 0)
            {
                Logger.Logger.Writeline("New Hostname {0} Before {1}", HostFqDnName, dnsHostNameDnsPlustDns);
                logDetail = true;
                HostFqDnName = dnsHostNameDnsPlustDns;
            }

            string dnsHostName = Dns.GetHostName();
            // Resolved from the plain host name outside any try, so a DNS failure here propagates
            // out of RefreshStatus.
            IPAddress[] adrList = Dns.GetHostAddresses(dnsHostName);
            if (logDetail)
            {
                Logger.Logger.Writeline("Standalone dnsHostName {0}", dnsHostName);
            }
            if (!String.IsNullOrEmpty(HostFqDnName))
            {
                hostNameOrIPsList.Add(HostFqDnName.ToLower());
            }
            if (!string.IsNullOrEmpty(ipProperties.HostName))
            {
                if (logDetail)
                {
                    Logger.Logger.Writeline("Standalone Host Name {0} for v1.1 backward compatibility",
                        Logger.Logger.GetEnglishString(ipProperties.HostName, false, ""));
                }
                // Passed through Logger.Logger.GetEnglishString before lowercasing, the same way
                // the FQDN was built above.
                hostNameOrIPsList.Add(Logger.Logger.GetEnglishString(ipProperties.HostName, false, "").ToLower());
            }
            foreach (IPAddress address in adrList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    // IPv4
                    if (logDetail)
                    {
                        Logger.Logger.Writeline("IPv4 address {0} ", address.ToString());
                    }
                    hostNameOrIPsList.Add(address.ToString());
                }
            }
        }


        /// <summary>
        /// Static flag that the constructor resets to false. Web API creates a controller instance
        /// per request, so a true value set elsewhere lasts only until the next instance is
        /// created.
        /// </summary>
        public static bool StandaloneVMMOnly { get; set; }

        public PoliciesController()
        {
            PoliciesController.StandaloneVMMOnly = false;
        }

        /// <summary>
        /// Replaces the dictionary and registers each stamp through AddVmmController. The first
        /// failure is logged and rethrown, so the stamps added before it stay registered and the
        /// rest are not added.
        /// </summary>
        public static void InitControllers(List<string> vmmStamps)
        {
            Logger.Logger.Writeline("InitControllers({0})", vmmStamps.ToString());
            apicVmmControllers = new Dictionary<String,ApicController>();

            foreach (string vmm in vmmStamps)
            {
                try
                {
                    AddVmmController(vmm);
                }
                catch (Exception exc)
                {
                    Logger.Logger.Writeline("Add vmm controller failed with exception {0}", exc);
                    throw exc;
                }
            }
        }

        /// <summary>
        /// Reconciles the dictionary with the stamps PsHelper reports: known stamps refresh their
        /// clouds, and new ones are created and initialized. Stamps no longer reported stay
        /// registered. An exception from either branch ends the loop, and
        /// ProcessPendingState(sender, e) catches it and skips that cycle.
        /// </summary>
        public static void UpdateControllers()
        {
            Logger.Logger.Writeline("UpdateControllers()");
            foreach (string stampName in PsHelper.GetVmmStampIds())
            {
                ApicController ctrlr = null;
                if (apicVmmControllers.TryGetValue(stampName, out ctrlr))
                {
                    Logger.Logger.Writeline("VMM Stamp {0} already exists", stampName);
                    ctrlr.UpdateClouds();
                }
                else
                {
                    AddVmmController(stampName);
                }
            }
        }

        /// <summary>
        /// Init runs before the dictionary Add, so a stamp whose Init throws is not registered. A
        /// stamp that is already present throws ArgumentException from Add after its Init has run.
        /// </summary>
        public static void AddVmmController(string vmm)
        {
            Logger.Logger.Writeline("Adding Vmm Controller {0}", vmm);
            ApicController apicCtrlr = new ApicController();
            apicCtrlr.Init(vmm);

            apicVmmControllers.Add(vmm, apicCtrlr);
        }

        public static int GetSCVMMCount()
        {
            return apicVmmControllers.Count;
        }

        /// <summary>
        /// Each controller appends to the caller's list, and nothing removes duplicates across
        /// stamps.
        /// </summary>
        public static void GetAllVmmDomains( List<string> domains)
        {
            foreach (ApicController c in apicVmmControllers.Values)
            {
                c.GetAllVmmDomains(domains);
            }
        }

        /// <summary>
        /// Returns the first non-null match in dictionary order, or null when no controller has a
        /// cloud for the subscription.
        /// </summary>
        public static VmmDomain GetVmmDomainForSubscription(string subscription)
        {
            VmmDomain vmmDom = null;
            foreach (ApicController ctrlr in apicVmmControllers.Values)
            {
                vmmDom = ctrlr.FindCloudForSubscription(subscription);
                if (vmmDom != null)
                    return vmmDom;
            }
            return vmmDom;
        }

        /// <summary>
        /// Searches the controllers by cloud id and converts the domain name of the first hit into
        /// its dn. Returns an empty string when no controller knows the id.
        /// </summary>
        public static string GetVmmDomainDnByCloudId(string id)
        {
            foreach (ApicController ctrlr in apicVmmControllers.Values)
            {
                VmmDomain vmm = ctrlr.GetCloudById(id);
                if (vmm != null)
                {
                    return GetVmmDomDn(vmm.GetVmmDomName());
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Example: domain dom1 gives uni/vmmp-Microsoft/dom-[dom1]. The name is inserted as given,
        /// without escaping.
        /// </summary>
        public static string GetVmmDomDn(string domain)
        {
            return "uni/vmmp-Microsoft/dom-[" + domain +"]";
        }

        /// <summary>
        /// The string FindVmmDomForSubscription returns is a domain name, and it is turned into a
        /// dn here. An empty result means no controller maps the subscription.
        /// </summary>
        public static string GetVmmDomDnForSubscription(string subscriptionId)
        {
            string vmmDom = string.Empty;

            // find the VMMstamp and cloud that has this subscription
            foreach( KeyValuePair<string, ApicController> p in apicVmmControllers)
            {
                string retVmmDomName = p.Value.FindVmmDomForSubscription(subscriptionId);
                if (String.IsNullOrEmpty(retVmmDomName) == false)
                {
                    vmmDom = GetVmmDomDn(retVmmDomName);
                    break;
                }
            }
            return vmmDom;
        }

        /// <summary>
        /// Returns the first non-empty subscription id that any controller has cached for the
        /// tenant name, otherwise an empty string.
        /// </summary>
        public static string GetSubscriptionIdForCachedTenant(string tenantName)
        {
            string subscriptionId = String.Empty;
            foreach (KeyValuePair<string, ApicController> p in apicVmmControllers)
            {
                subscriptionId = p.Value.GetSubscriptionIdForCachedTenant(tenantName);
                if (String.IsNullOrEmpty(subscriptionId) == false)
                {
                    return subscriptionId;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-empty user name that any controller has cached for the tenant
        /// name, otherwise an empty string.
        /// </summary>
        public static string GetUsernameForCachedTenant(string tenantName)
        {
            string userName = String.Empty;
            foreach (KeyValuePair<string, ApicController> p in apicVmmControllers)
            {
                userName = p.Value.GetUsernameForCachedTenant(tenantName);
                if (String.IsNullOrEmpty(userName) == false)
                {
                    return userName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Asks each controller in turn, passing the literal "default" as the third argument, and
        /// stops at the first that returns true. The out value is written on every call, so when
        /// none returns true the result is whatever the last controller wrote. With no controllers
        /// it stays Invalid. The BD name and tenant outputs are discarded.
        /// </summary>
        public static Calranex.ACI.SCVMM.Contracts.WAPACIEPGType
            GetorUpdateEpgTypeCachedTenant(string apicTenantName, string epgName)
        {
            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType epgType = Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.Invalid;
            string bdName = string.Empty;
            string bdTenant = string.Empty;
            // find the VMMstamp and cloud that has this tenant
            foreach (KeyValuePair<string, ApicController> p in apicVmmControllers)
            {
                if (p.Value.GetOrUpdateEpgTypeForCachedTenant(apicTenantName, epgName, "default",
                    out epgType, out bdName, out bdTenant) == true)
                {
                    break;
                }
            }
            return epgType;
        }

        /// <summary>
        /// Same search as GetorUpdateEpgTypeCachedTenant, but it also hands back the BD name and
        /// tenant. Both come from the controller that answered, or from the last one tried when
        /// none did, and they stay empty when no controllers exist.
        /// </summary>
        public static Calranex.ACI.SCVMM.Contracts.WAPACIEPGType
            GetorUpdateBdInfoInCachedTenant(string apicTenantName, string epgName,
            out string bdName, out string bdTenant)
        {
            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType epgType = Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.Invalid;
            bdName = string.Empty;
            bdTenant = string.Empty;
            // find the VMMstamp and cloud that has this tenant
            foreach (KeyValuePair<string, ApicController> p in apicVmmControllers)
            {
                if (p.Value.GetOrUpdateEpgTypeForCachedTenant(apicTenantName, epgName, "default",
                    out epgType, out bdName, out bdTenant) ==true)
                {
                    break;
                }
            }

            Logger.Logger.Writeline("GetorUpdateBdInfoInCachedTenant - APIC Tenant {0} network {1}, epgType {2}",
                    apicTenantName, epgName, epgType);
            return epgType; 
        }

        /// <summary>
        /// The subscription id is passed where the callee expects a tenant name. An Invalid type
        /// throws a 400 through HandleWebException, so a caller only ever receives a known type.
        /// </summary>
        public static Calranex.ACI.SCVMM.Contracts.WAPACIEPGType ValidateEpgType(string subscriptionId, string epgName)
        {
            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType epgType = GetorUpdateEpgTypeCachedTenant(subscriptionId, epgName);
            if(epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.Invalid)
            {
                string error = String.Format("EPG {0} Type is unknown", epgType);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }

            return epgType;
        }

        /// <summary>
        /// BackgroundWorker DoWork handler. The anycast address, and the abbreviations built from
        /// it, are set up once before the controllers are refreshed. A failing UpdateControllers
        /// skips pending-state processing for this run only. Exceptions from GetAnycastAddress or
        /// from ProcessPendingState() are not caught here.
        /// </summary>
        public static void ProcessPendingState(Object sender, DoWorkEventArgs e)
        {
            if (String.IsNullOrEmpty(AnycastAddress))
            {
                Logger.Logger.Writeline("Trying to find the anycast ip");
                AnycastAddress = PoliciesController.GetAnycastAddress();
                Abbreviation.InitApicVMMAbbreviation(AnycastAddress);
            }

            try
            {
                PoliciesController.UpdateControllers();
            }
            catch (Exception exp)
            {
                Logger.Logger.Writeline("Failed to update controllers with exception {0}\n {1}", exp.Message, exp.ToString());
                return;
            }

            PoliciesController.ProcessPendingState();
        }

        public static String GetAnycastAddress()
        {
            String anycastAddress = "10.0.0.30";
            // Items null keeps the default, and nodes with an empty addr are skipped.
            imdata infraWiNodeAddrs = ApicClient.GetInfraSubnetMo();
            if (infraWiNodeAddrs.Items != null)
            {
                foreach (imdataInfraWiNode node in infraWiNodeAddrs.Items)
                {
                    string nodeIp = node.addr;
                    if (String.IsNullOrEmpty(nodeIp))
                    {
                        Logger.Logger.Writeline("Ignoring empty infra node ip with dn {0}", node.dn);
                        continue;
                    }
                    else
                    {
                        Logger.Logger.Writeline("Found a infra node with IP {0}", nodeIp);
                    }
                    string[] delimiters = { "." };
                    string[] ipAddressParts = nodeIp.Split(delimiters,
                        StringSplitOptions.RemoveEmptyEntries);
                    anycastAddress =
                        ipAddressParts[0] + "." +
                        ipAddressParts[1] + "." +
                        ipAddressParts[2] + "." +
                        "30";
                    Logger.Logger.Writeline("New Updated anycast IP {0}", anycastAddress );
                    break; // NOTE we assume all nodes on the same subnet
                }
            }

            Logger.Logger.Writeline("Using anycast IP {0}", anycastAddress);
            return anycastAddress;
        }
        /// <summary>
        /// Reports degraded when there are no in-service nodes at all, or when at least one
        /// in-service node's health is not fully-fit. Nodes in any other admin state are ignored.
        /// Example: three in-service nodes with two fully-fit gives 3 != 2, so the result is true.
        /// An empty query result gives 0 active nodes, which is also true.
        /// </summary>
        public static Boolean IsClusterDegraded()
        {
            Boolean retVal = false;
            int TotalActiveNodes = 0;
            int TotalActiveFullyFit = 0;

            imdata imdatainfraWiNodeAddrs = ApicClient.GetInfraSubnetMo();
            if (imdatainfraWiNodeAddrs.Items != null)
            {
                foreach (imdataInfraWiNode node in imdatainfraWiNodeAddrs.Items)
                {
                    if (node.adminSt == "in-service")
                    {
                        TotalActiveNodes++;
                        if (node.health == "fully-fit")
                        {
                            TotalActiveFullyFit++;
                        }
                        else
                        {
                            Logger.Logger.Writeline("Cluster is not fully-fit, Node: {0} health: {1}", node.addr, node.health);
                        }
                    }
                }
            }

            if (((TotalActiveNodes == 0) || (TotalActiveNodes != TotalActiveFullyFit)))
            {
                retVal = true;
            }
            else
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Installs the AAA VMM certificate rule on the APIC when it is missing, then runs each
        /// controller's pending work in turn. There is no per-controller catch, so one failing
        /// controller stops the ones after it and the exception reaches the worker.
        /// </summary>
        public static void ProcessPendingState()
        {
            if (!ApicClient.IsAAAVMMCertificateRulePresent())
            {
                ApicClient.AddAAAVMMCertificateRule();
            }

            foreach (ApicController ctrlr in apicVmmControllers.Values)
            {
                ctrlr.ProcessPendingState();
            }
        }

        /// <summary>
        /// Returns early when no controller is registered. Otherwise each controller sends on its
        /// own, and a failure is only logged so that the remaining controllers still run.
        /// </summary>
        public static void ProcessVmmDomHBSend()
        {
            if (apicVmmControllers == null || !apicVmmControllers.Any())
            {
                return;
            }

            foreach (ApicController controller in apicVmmControllers.Values)
            {
                try
                {
                    controller.ProcessVmmDomHBSend();
                }
                catch (Exception e)
                {
                    Logger.Logger.Writeline(" Failed: Exception ex {0}\n{1} ", e.Message, e.ToString());
                }
            }
        }

        /// <summary>
        /// Applies a VLAN range change to the namespace behind a stamp's cloud. The stamp and cloud
        /// give the VMM domain, the domain name gives the namespace, and Start, End and Status go
        /// to ApicClient unchanged. An unknown stamp or cloud throws a 400. Because that happens
        /// inside the try, the catch logs the HttpResponseException and rethrows it.
        /// </summary>
        public static void UpdateVlanNs(VlanNsUpdate VlanNs)
        {
            Logger.Logger.Writeline("<======== UpdateVlanns =========> {0} - {1}", VlanNs.SCVMMCloud, VlanNs.SCVMMStamp);
            try
            {
                ApicController controller = null;
                string vmmDom = string.Empty;
                string vlanNs = string.Empty;

                if(apicVmmControllers.TryGetValue(VlanNs.SCVMMStamp, out controller) == true)
                {
                    vmmDom = controller.GetVmmDomNameForCloud(VlanNs.SCVMMCloud);
                }
                if(string.IsNullOrEmpty(vmmDom) == true)
                {
                    string error = String.Format("Failed to find the vmm dom for SCVMM {0} cloud {1}", VlanNs.SCVMMStamp, VlanNs.SCVMMCloud);
                    Logger.Logger.Writeline(error);
                    HandleWebException(error);
                }
                else
                {
                    vlanNs = VmmDomain.GetVlanNsFromVmmDom(vmmDom);
                    Logger.Logger.Writeline("Found the vmm dom {0} for SCVMM {1} cloud {2}",vmmDom, VlanNs.SCVMMStamp, VlanNs.SCVMMCloud);
                }

                Logger.Logger.Writeline("Vlan Ns name {0} Status {1}", vlanNs, VlanNs.Status);
                Logger.Logger.Writeline("Start VLAN Range is {0}", VlanNs.Start);
                Logger.Logger.Writeline("End VLAN Range is {0}", VlanNs.End);
                Logger.Logger.Writeline("Updating Vlan NS with encap blk");
                ApicClient.UpdateVlanNs(vlanNs, VlanNs.Start, VlanNs.End, VlanNs.Status);
            }
            catch (Exception e)
            {
                Logger.Logger.Writeline("Exception {0}", e);
                throw e;
            }
        }

        /// <summary>
        /// Collects the VLAN namespaces from every controller into one list, which is empty when no
        /// controllers exist.
        /// </summary>
        public static List<VlanNsUpdate> GetVlanNs()
        {
            List<VlanNsUpdate> vlanNsList = new List<VlanNsUpdate>();

            foreach (ApicController controller in apicVmmControllers.Values)
            {
                controller.GetAllVlanNs(vlanNsList);
            }

            return vlanNsList;
        }

        /// <summary>
        /// HostName defaults to an empty string and is passed unchanged to each controller. The
        /// results from all controllers are concatenated.
        /// </summary>
        public static List<HostOpflexInfo> GetOpflexInfo(string HostName = "")
        {
            Logger.Logger.Writeline("<============= Get Opflex Info - optional input HostName {0}=============>", HostName);
            List<HostOpflexInfo> OpflexInfoList = new List<HostOpflexInfo>();
            foreach (ApicController controller in apicVmmControllers.Values)
            {
                controller.GetOpflexInfo(OpflexInfoList, HostName);
            }
            Logger.Logger.Writeline("Number of Opflexes retrieved {0} for optional input HostName {1} ", OpflexInfoList.Count, HostName);
            return OpflexInfoList;
        }

        /// <summary>
        /// Each controller appends the subscription's EPGs to the shared list, so the count logged
        /// below covers every stamp.
        /// </summary>
        public static List<EndPointGroup> ListEndPointGroups(string subscriptionId)
        {
            Logger.Logger.Writeline("<=== ListEndPointGroups ===>");
            List<EndPointGroup> epgs = new List<EndPointGroup>();
            foreach (ApicController controller in apicVmmControllers.Values)
            {
                controller.ListEndPointGroups(subscriptionId, epgs);
            }
            Logger.Logger.Writeline("Number of epgs is {0}", epgs.Count);
            return epgs;
        }

        /// <summary>
        /// Builds EndPointGroup entries directly from the APIC vmmEpPD objects for one tenant and
        /// domain, keyed by epgPKey. Items null yields an empty dictionary. A repeated epgPKey
        /// throws ArgumentException from Add. The VLAN comes from the encap through
        /// ApicClient.GetVlanFromEncap and Convert.ToInt32.
        /// </summary>
        public static Dictionary<string, EndPointGroup> ListEndPointGroupsByVmmEpPD(string vmmDomainName, String apicTenantName)
        {
            Logger.Logger.Writeline("<=== ListEndPointGroups for APIC Tenant:{0}, VMM Domain:{1}===>", apicTenantName, vmmDomainName);
            Dictionary<string, EndPointGroup> epgDict = new Dictionary<string, EndPointGroup>();

            imdata epgsFromApic = ApicClient.GetApicVmmEpPDByTenant(vmmDomainName, apicTenantName);
            if(epgsFromApic.Items == null)
            {
                Logger.Logger.Writeline("Number of EndPoint Groups is:{0}", 0);
                return epgDict;
            }

            foreach (imdataVmmEpPD mo in epgsFromApic.Items )
            {
                EndPointGroup epg = new EndPointGroup();
                epg.Vlan = Convert.ToInt32(ApicClient.GetVlanFromEncap(mo.encap));
                epg.IsolationEnforced = mo.pcEnfPref;
                epg.__PATH = mo.epgPKey;

                epgDict.Add(epg.__PATH, epg);
            }
            Logger.Logger.Writeline("Number of EndPoint Groups is:{0}", epgDict.Count);
            return epgDict;
        }

        /// <summary>
        /// Pushes a tenant definition supplied as serialized configuration. The tenant is renamed
        /// to the subscription id, and every EPG in it is attached only to the subscription's VMM
        /// domain, replacing any domain attachments the configuration carried. A subscription that
        /// no controller maps, or an APIC failure, ends in a 400; for an APIC failure, the text
        /// includes the exception.
        /// </summary>
        public static void UpdateTenant(Tenant tenant)
        {
            Logger.Logger.Writeline("Update Tenant call from {0}", tenant.SubscriptionId, tenant.Configuration);

            // The configuration must contain fvAp entries, each with an fvAEPg array, because the
            // loops below dereference both without checks.
            fvTenant f = Utils.DeserializeConfig(tenant.Configuration);

            HttpResponseMessage httpMessage = new HttpResponseMessage();

            // get the vmm domain/cloud to which this tenant is mapped
            string vmmDom = string.Empty;
            string subscriptionId = string.Empty;
            string userRole = tenant.AccountName + "_" + tenant.SubscriptionId;

            foreach (KeyValuePair<string, ApicController> kvp in apicVmmControllers)
            {
                // Despite its name, this variable receives the VMM domain name, which feeds
                // GetVmmDomDn below. vmmDom takes the stamp key only to record that a match was
                // found.
                subscriptionId = kvp.Value.FindVmmDomForSubscription(tenant.SubscriptionId);
                if (!String.IsNullOrEmpty(subscriptionId))
                {
                    Logger.Logger.Writeline("Found User role {0} in vmm {1} cloud {2}", userRole,
                        kvp.Key, subscriptionId);
                    vmmDom = kvp.Key;
                    break;
                }
            }

            if (String.IsNullOrEmpty(vmmDom))
            {
                string mapErr = String.Format("Tenant {0} is not associated with any vmm stamp or cloud", tenant.SubscriptionId);
                Logger.Logger.Writeline(mapErr);
                httpMessage.StatusCode = HttpStatusCode.BadRequest;
                HandleWebException(mapErr);
            }

            // override the tenant name with GUID given by Azure Pack
            f.name = tenant.SubscriptionId;

            foreach (fvTenantFvAp Apitem in f.fvAp)
            {
                foreach (fvTenantFvApFvAEPg Epgitem in Apitem.fvAEPg)
                {
                    List<fvTenantFvApFvAEPgFvRsDomAtt> RsDomAttList = new List<fvTenantFvApFvAEPgFvRsDomAtt>();
                    fvTenantFvApFvAEPgFvRsDomAtt RsDomAtt = new fvTenantFvApFvAEPgFvRsDomAtt();
                    // Every EPG gets the same single attachment, built from the domain name found
                    // above.
                    RsDomAtt.tDn = GetVmmDomDn(subscriptionId);
                    RsDomAttList.Add(RsDomAtt);
                    Epgitem.fvRsDomAtt = RsDomAttList.ToArray();
                }
            }

            try
            {
                Logger.Logger.Writeline("Calling APIC to Update Tenant");
                ApicClient.PolUpdate<fvTenant>(f);
                Logger.Logger.Writeline("Update tenant from Config for subscription {0} done", tenant.SubscriptionId);
            }
            catch (Exception exc)
            {
                string error = String.Format("Tenant Update from config in APIC failed due to exception {0}", exc.ToString());
                httpMessage.StatusCode = HttpStatusCode.BadRequest;
                HandleWebException(error);
            }
        }

        /// <summary>
        /// Builds a one-EPG tenant tree and posts it. The steps run in order: the subscription's
        /// domain is found first because the plan lives under it. The plan then decides the tenant
        /// name, the EPG limit and whether BD and subnet choices are allowed, and only then is the
        /// tree posted. Validation failures throw a 400, except an unmapped subscription, which
        /// returns httpMessage with BadRequest set.
        /// </summary>
        public static HttpResponseMessage
            CreateEndPointGroup(EndPointGroup endpointGroup, HttpResponseMessage httpMessage)
        {
            if (endpointGroup == null)
            {
                HandleWebException("endpointgroup cannot be null");
            }

            Logger.Logger.Writeline("Creating EPG for tenant {0} EPG {0}", endpointGroup.Name, endpointGroup.SubscriptionId);

            // Rejects the exact name external and any name starting with l3ext, both ignoring
            // case. Example: L3extWeb is rejected, while externalWeb is allowed.
            if ((String.Compare(endpointGroup.Name, "external", true) == 0 ||
                (String.Compare(endpointGroup.Name, 0, "l3ext",
                0, "l3ext".Length, true) == 0)))
            {
                HandleWebException("endpointgroup names with external and l3ext prefix are reserved");
            }

            // Overwrites whatever AP name the request carried.
            endpointGroup.ApName = DEFAULT_AP_NAME;

            fvTenant f = new fvTenant();
            f.descr = endpointGroup.AccountName; // store the account name in descr to ease troubleshooting

            List<fvTenantFvAp> FvAps = new List<fvTenantFvAp>();
            fvTenantFvAp FvAp = new fvTenantFvAp();
            FvAp.name = endpointGroup.ApName;
            List<fvTenantFvApFvAEPg> FvAeps = new List<fvTenantFvApFvAEPg>();
            fvTenantFvApFvAEPg FvAep = new fvTenantFvApFvAEPg();
            FvAep.name = endpointGroup.Name;
            List<fvTenantFvApFvAEPgFvRsDomAtt> RsDomAttList;
            fvTenantFvApFvAEPgFvRsDomAtt RsDomAtt;
            RsDomAttList = new List<fvTenantFvApFvAEPgFvRsDomAtt>();
            RsDomAtt = new fvTenantFvApFvAEPgFvRsDomAtt();

            // New EPGs are always created with policy control unenforced.
            FvAep.pcEnfPref = "unenforced";

            // find the VMMstamp and cloud that has this subscription
            // that VMMstamp and cloud is where this tenant needs to go
            string vmmDom = string.Empty;
            string userRole = endpointGroup.AccountName + "_" + endpointGroup.SubscriptionId;
            string subscriptionId;

            foreach (KeyValuePair<string, ApicController> kvp in apicVmmControllers)
            {
                subscriptionId = string.Empty;
                try
                {
                    // An exception from the lookup becomes a 400, and a null or empty result moves
                    // on to the next controller.
                    subscriptionId = kvp.Value.FindVmmDomForSubscription(endpointGroup.SubscriptionId);
                }
                catch (Exception e)
                {
                    HandleWebException(e.Message);
                }

                if (!String.IsNullOrEmpty(subscriptionId))
                {
                    Logger.Logger.Writeline("Found User role {0} in vmm {1} cloud {2}", userRole,
                        kvp.Key, subscriptionId);
                    vmmDom = kvp.Key;
                    // subscriptionId here holds the domain name returned by the lookup, so tDn is
                    // that domain's dn, which GetPlanFromApic also uses below.
                    RsDomAtt.tDn = GetVmmDomDn(subscriptionId);
                    RsDomAttList.Add(RsDomAtt);
                    break;
                }
            }

            if (String.IsNullOrEmpty(vmmDom))
            {
                string mapErr = String.Format("Tenant {0} is not associated with any vmm stamp or cloud", endpointGroup.SubscriptionId);
                Logger.Logger.Writeline(mapErr);
                httpMessage.StatusCode = HttpStatusCode.BadRequest;
                return httpMessage;
            }

            // The plan is read under the domain dn, so a plan id that exists only under another
            // domain counts as not initialized.
            imdataVmmOrchsProvPlan mo = GetPlanFromApic(endpointGroup.PlanId, RsDomAtt.tDn);
            if (mo == null)
            {
                string err = string.Format("The plan {0} for this EPG has not been initialized in apic", endpointGroup.PlanId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            bool vpcEnabled = IsVpcEnabled(mo);
            bool autoCreateTenantEnabled = IsAutoCreateTenantEnabled(mo);

            // IsAutoCreateTenantEnabled is true unless the plan's mapFvTenant is yes or true. When
            // it is true, the subscription id itself is the tenant name; otherwise the name comes
            // from the APIC tenant mapped to the subscription.
            if (autoCreateTenantEnabled == true)
            {
                f.name = endpointGroup.SubscriptionId;
            }
            else
            {
                f.name = GetApicTenantName(endpointGroup.SubscriptionId);
            }

            if (String.IsNullOrEmpty(f.name))
            {
                string err = string.Format("The subscription ID {0} is not mapped on any Tenant on APIC, and the plan {1} requires manual mapping.", endpointGroup.SubscriptionId, mo.name);
                Logger.Logger.Writeline(err);
                HandleWebException(err);                    
            }

            // Counts the tenant's existing EPGs on the APIC before this one is added.
            int tenantEpgCount = GetTenantEpgCount(f.name);

            Logger.Logger.Writeline("Tenant {0}. Plan maxEpg {1} tenantEpgCount {2} ", f.name, mo.maxEPGAllowed, tenantEpgCount);

            // Check for EPG creation limits
            int maxEpgAllowed = 0;
            // A maxEPGAllowed that does not parse as an integer skips the check. Otherwise the
            // count must stay below the limit: with a limit of 5 and 5 EPGs present the request is
            // rejected, since this would be the sixth.
            if (int.TryParse(mo.maxEPGAllowed, out maxEpgAllowed) && tenantEpgCount >= maxEpgAllowed)
            {
                string err = string.Format(" Current tenant has reached 'maximum allowed EPG' plan limit. Tenant has created total {0} EPG Network. Admin plan 'maximum EPG allowed per tenant' is {1}.",
                    tenantEpgCount, mo.maxEPGAllowed);
                Logger.Logger.Writeline(err);
                HandleWebException(err);                    
            }

            if (vpcEnabled)
            {
                Logger.Logger.Writeline("The Plan is VPC enabled");

                // An empty BD, or "default" in any case, places the EPG in the shared VPC BD and
                // makes it consume the VpcDefaultOut contract. Any other BD name is used as given.
                if (String.IsNullOrEmpty(endpointGroup.BDName) || String.Compare(endpointGroup.BDName,"default", true) == 0)
                {
                    Logger.Logger.Writeline("VPC EPG {0} has empty or default BD, lets put him in VPC common BD");
                    fvTenantFvApFvAEPgFvRsBd bdObj = new fvTenantFvApFvAEPgFvRsBd();
                    // force the VPC EPGs to go into the common vpc BD set up in APIC Admin
                    bdObj.tnFvBDName = DEFAULT_VPC_BD_NAME;
                    FvAep.fvRsBd = new fvTenantFvApFvAEPgFvRsBd[] { bdObj };

                    // Add the vpcdefault consumer contract
                    fvTenantFvApFvAEPgFvRsCons downStreamDefProv = new fvTenantFvApFvAEPgFvRsCons();
                    downStreamDefProv.tnVzBrCPName = Abbreviation.L3ExtPrefix + "_VpcDefaultOut";
                    FvAep.fvRsCons = new fvTenantFvApFvAEPgFvRsCons[] { downStreamDefProv };
                }
                else
                {
                    fvTenantFvApFvAEPgFvRsBd bdObj = new fvTenantFvApFvAEPgFvRsBd();
                    bdObj.tnFvBDName = endpointGroup.BDName;
                    FvAep.fvRsBd = new fvTenantFvApFvAEPgFvRsBd[] { bdObj };

                    // A subnet is written only for a named BD. It is given in gateway/prefix form
                    // and always gets shared scope.
                    if (!String.IsNullOrEmpty(endpointGroup.Subnet))
                    {
                        Logger.Logger.Writeline("fvSubnet: {0}", endpointGroup.Subnet);
                        fvSubnet fvSubObj = new fvSubnet();
                        fvSubObj.ip = endpointGroup.Subnet;
                        fvSubObj.scope = "shared";

                        string gatewayIP = string.Empty;
                        int cidrMask = 0;
                        string[] delimiters = { "/" };
                        string[] parts = fvSubObj.ip.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                        if(parts.Count() == 2)
                        {
                            gatewayIP = parts[0];
                            // A prefix that does not parse leaves cidrMask at 0, which gives mask
                            // 0.0.0.0. A gateway that is not an IP address makes IPAddress.Parse
                            // throw outside the try below.
                            int.TryParse(parts[1], out cidrMask);

                            Logger.Logger.Writeline("GatewayIP: {0}, CIDR Mask: {1}", gatewayIP, cidrMask);
                            IPAddress address = IPAddress.Parse(gatewayIP);
                            IPAddress subnetMask = GetSubnetMask(cidrMask);
                            
                            fvSubnetFvCepNetCfgPol fvCepObj = new fvSubnetFvCepNetCfgPol();

                            // A failure here, such as a null mask from a prefix above 32, is only
                            // logged. The pool is still attached with whatever fields were set
                            // before the failure.
                            try
                            {
                                fvCepObj.dnsServers = endpointGroup.DnsServers;
                                fvCepObj.startIp = GetHostStartAddress(address, subnetMask).ToString();
                                fvCepObj.endIp = GetHostEndAddress(address, subnetMask).ToString();
                            }
                            catch(Exception e)
                            {
                                Logger.Logger.Writeline("exception message: {0}", e.Message);
                            }

                            fvCepObj.winsServers = endpointGroup.WinsServers;
                            fvCepObj.name = "IP";

                            fvSubObj.fvCepNetCfgPol = new fvSubnetFvCepNetCfgPol[1] { fvCepObj };

                        }
                        
                        FvAep.fvSubnet = new fvSubnet[] { fvSubObj };

                    }
                }
            }
            else
            {
                // Non-VPC plans accept no BD name at all. Instead, the EPG consumes the DefaultOut
                // contract prefixed by Abbreviation.L3ExtPrefix.
                if (!String.IsNullOrEmpty(endpointGroup.BDName))
                {
                    string err = "Shared Infrastructure plan tenant cannot choose a BD";
                    Logger.Logger.Writeline(err);
                    HandleWebException(err);
                }
                else
                {
                    // Add the consumer contract
                    fvTenantFvApFvAEPgFvRsCons downStreamDefProv = new fvTenantFvApFvAEPgFvRsCons();
                    downStreamDefProv.tnVzBrCPName = Abbreviation.L3ExtPrefix + "_DefaultOut";
                    FvAep.fvRsCons = new fvTenantFvApFvAEPgFvRsCons[] { downStreamDefProv };
                }
            }

            // Attaches the domain found earlier. The list holds exactly one entry, because the
            // search loop broke on its first hit.
            FvAep.fvRsDomAtt = RsDomAttList.ToArray();

            // Records the EPG name and the request's plan id as orchestration info on the EPG.
            fvTenantFvApFvAEPgFvOrchsInfo orchsInfo = new fvTenantFvApFvAEPgFvOrchsInfo();
            List<fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc> opts = new List<fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc>();
            orchsInfo.name = FvAep.name;
            orchsInfo.plan = endpointGroup.PlanId;
            FvAep.fvOrchsInfo = new fvTenantFvApFvAEPgFvOrchsInfo[] { orchsInfo };
            FvAeps.Add(FvAep);
            FvAp.fvAEPg = FvAeps.ToArray();
            FvAps.Add(FvAp);
            f.fvAp = FvAps.ToArray();

            // An APIC failure is rethrown as is rather than through HandleWebException, so the
            // caller sees the original exception instead of a 400 response.
            try
            {
                Logger.Logger.Writeline("Calling APIC to Update Tenant");
                ApicClient.PolUpdate<fvTenant>(f);
                Logger.Logger.Writeline("Update tenant {0} done", endpointGroup.SubscriptionId);
            }
            catch (Exception exc)
            {
                string error = String.Format("Tenant Update in APIC failed due to exception {0}", exc.ToString());
                httpMessage.StatusCode = HttpStatusCode.BadRequest;
                throw exc;
            }

            return httpMessage;
        }

        /// <summary>
        /// Marks one EPG deleted in the subscription's mapped tenant. Only the exact name external
        /// is rejected here, not the l3ext prefix, and the AP name comes from the request as given.
        /// An APIC failure is not thrown: httpMessage comes back with BadRequest set.
        /// </summary>
        public static HttpResponseMessage DeleteEndpointGroup(EndPointGroup endpointGroup, HttpResponseMessage httpMessage)
        {
            if (endpointGroup == null)
            {
                HandleWebException("endpointgroup cannot be null");
            }

            if (String.Compare(endpointGroup.Name, "external", true) == 0)
            {
                HandleWebException("endpointgroup name external is reserved");
            }

            fvTenant f = new fvTenant();
            // Always goes through GetApicTenantName, which searches by GUID and then by name. A
            // tenant created under the subscription id can therefore be found by the name lookup,
            // and an unmapped subscription yields an empty tenant name.
            f.name = GetApicTenantName(endpointGroup.SubscriptionId);

            List<fvTenantFvAp> FvAps = new List<fvTenantFvAp>();
            fvTenantFvAp FvAp = new fvTenantFvAp();
            FvAp.name = endpointGroup.ApName;
            List<fvTenantFvApFvAEPg> FvAeps = new List<fvTenantFvApFvAEPg>();
            fvTenantFvApFvAEPg FvAep = new fvTenantFvApFvAEPg();
            FvAep.name = endpointGroup.Name;
            FvAep.status = "deleted";
            FvAeps.Add(FvAep);
            FvAp.fvAEPg = FvAeps.ToArray();
            FvAps.Add(FvAp);
            f.fvAp = FvAps.ToArray();
            try
            {
                Logger.Logger.Writeline("Calling APIC to Delete EPG");
                ApicClient.PolUpdate<fvTenant>(f);
                Logger.Logger.Writeline("Delete tenant {0} done", endpointGroup.SubscriptionId);
            }
            catch (Exception exc)
            {
                string error = String.Format("Tenant delete in APIC failed due to exception {0}", exc.ToString());
                httpMessage.StatusCode = HttpStatusCode.BadRequest;
            }
            return httpMessage;
        }

        /// <summary>
        /// Exposes an EPG through an L3 out in two posts. The first goes to the EPG's tenant: it
        /// adds the contract with its filter, makes the EPG provide it and rewrites the scope of
        /// the EPG's own subnet. The second goes to common, or to the EPG's tenant for VPC: it adds
        /// an interface to the contract and makes the L3 out's InstP consume it. A failure in the
        /// first post prevents the second.
        /// </summary>
        public static void UpdateL3Ext(string ctrctName,
                            string destEpgName,
                            string destApName,
                            string destTenantName,
                            string fromPort,
                            string toPort,
                            string protocol,
                            string ExtOutName,
                            string status,
                            bool bLastL3Contract,
                            bool isVpc)
        {
            // The filter shares the contract's name, and status is used both for the contract and
            // for its filter entry.
            string filter = ctrctName;


            fvTenant dstTenant = new fvTenant();
            dstTenant.name = destTenantName;

            AddContractSubjAndFilter(dstTenant, ctrctName, filter, fromPort, toPort, protocol, status, status, string.Empty);

            // Setup EPG contract provider object
            fvTenantFvApFvAEPg dstFvAep = new fvTenantFvApFvAEPg();
            dstFvAep.name = destEpgName;
            fvRsProv providerObj = new fvRsProv();

            providerObj.tnVzBrCPName = ctrctName;
            providerObj.status = status;
            dstFvAep.fvRsProv = new fvRsProv[] { providerObj };

            // Sized for one AP, which is filled in after the subnet scan.
            dstTenant.fvAp = new fvTenantFvAp[1];

            // One subnet object is reused for every match, so when several EPG subnets match, only
            // the last one's address and scope are sent.
            fvSubnet toSubnet = new fvSubnet();

            imdata subnetData = ApicClient.GetApicTenantAllSubnets(dstTenant.name);
            if (subnetData.Items != null)
            {
                foreach (imdataFvSubnet mo in (subnetData.Items))
                {
                    // only add EPG subnets, not BD subnet
                    if (!mo.dn.Contains("/BD-"))
                    {
                        try
                        {
                            // The EPG rn must equal destEpgName exactly, case included. A dn that
                            // does not parse is logged and skipped.
                            string epgDn = Utils.GetEpgDnFromSubnet(mo.dn);
                            string epgRn = Utils.GetEpgRnFromDn(epgDn);

                            if (!String.IsNullOrEmpty(epgRn) && String.Equals(epgRn, destEpgName))
                            {
                                toSubnet.ip = mo.ip;
                                // On the last L3 contract the public flag is dropped: a shared
                                // scope stays shared and anything else becomes private. Otherwise
                                // public is added. Example: an existing scope of private,shared
                                // becomes public,shared while other contracts remain, and shared
                                // when this is the last one.
                                if (bLastL3Contract)
                                {
                                    if (mo.scope.Contains("shared"))
                                    {
                                        // AP was shared with peer, this is the last remaining L3ext contract
                                        toSubnet.scope = "shared";
                                    }
                                    else
                                    {
                                        toSubnet.scope = "private";
                                    }
                                }
                                else
                                {
                                    if (mo.scope.Contains("shared"))
                                    {
                                        // AP was shared with peer
                                        toSubnet.scope = "public" + ',' + "shared";
                                    }
                                    else
                                    {
                                        toSubnet.scope = "public";
                                    }
                                }
                                Logger.Logger.Writeline("Found fvSubnet:{0} for EPG:{1}, Marking Scope as '{2}' (previously '{3}')",
                                    mo.ip, epgRn, toSubnet.scope, mo.scope);
                                dstFvAep.fvSubnet = new fvSubnet[1] { toSubnet };
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Logger.Writeline("Exception hit when parsing fvSubnet, message:{0}", e.Message);
                        }
                    }
                }
            }
            // The AP holds the single provider EPG, with or without a rewritten subnet.
            dstTenant.fvAp[0] = new fvTenantFvAp();
            dstTenant.fvAp[0].name = destApName;
            dstTenant.fvAp[0].fvAEPg = new fvTenantFvApFvAEPg[1] { dstFvAep };
            try
            {
                Logger.Logger.Writeline("Calling APIC to Update provider Tenant for L3ExtOut");
                ApicClient.PolUpdate<fvTenant>(dstTenant);
            }
            catch (Exception exc)
            {
                String.Format("Tenant contracts Update in APIC failed due to exception {0}",
                    exc.ToString());
                throw exc;
            }

            // install correct contracts
            {
                fvTenant l3Tenant = new fvTenant();
                // Non-VPC L3 outs are written to tenant common; for VPC, the L3 out is written to
                // the EPG's own tenant.
                if (!isVpc)
                {
                    l3Tenant.name = "common";
                }
                else
                {
                    l3Tenant.name = destTenantName;
                }
                // Example: tenant t1 and contract web80 give interface t1_web80 pointing at
                // uni/tn-t1/brc-web80. With ExtOutName out1, the consuming InstP is out1InstP.
                string destSubName = destTenantName + "_" + ctrctName;

                fvTenantVzCPIfVzRsIf consCtrctRelation = new fvTenantVzCPIfVzRsIf();
                consCtrctRelation.tDn = "uni/tn-" + destTenantName + "/brc-" + ctrctName;

                fvTenantVzCPIf l3Contract = new fvTenantVzCPIf();
                l3Contract.name = destSubName;
                l3Contract.vzRsIf = new fvTenantVzCPIfVzRsIf[1] { consCtrctRelation };
                // The same status goes on the interface and on the consume relation, so a deleted
                // status is applied to both.
                l3Contract.status = status;

                //Setup l3ext epg
                fvTenantL3extOutL3extInstP dstFvAp = new fvTenantL3extOutL3extInstP();
                dstFvAp.name = ExtOutName + "InstP";

                fvRsConsIf consIf = new fvRsConsIf();
                consIf.tnVzCPIfName = l3Contract.name;
                consIf.status = status;

                dstFvAp.fvRsConsIf = new fvRsConsIf[1] { consIf };
                l3Tenant.vzCPIf = new fvTenantVzCPIf[1] { l3Contract };

                fvTenantL3extOut l3ext = new fvTenantL3extOut();
                l3ext.name = ExtOutName;
                l3ext.l3extInstP = new fvTenantL3extOutL3extInstP[1] { dstFvAp };
                l3Tenant.l3extOut = new fvTenantL3extOut[1] { l3ext };

                try
                {
                    Logger.Logger.Writeline("Calling tenant common update for L3ExtOut");
                    ApicClient.PolUpdate<fvTenant>(l3Tenant);
                }
                catch (Exception exc)
                {
                    String.Format("tenant common update for L3ExtOut in APIC failed due to exception {0}",
                        exc.ToString());
                    throw exc;
                }
            }
        }

        /// <summary>
        /// Creates or deletes a contract that the destination EPG provides and the source EPG
        /// consumes. The contract and filter always go into the destination tenant. For the same
        /// tenant, or an empty source tenant, one post carries both EPGs. Across tenants the
        /// consumer needs an interface: the source tenant gets Cs_ plus the filter name pointing at
        /// the destination contract, and the source EPG consumes it. The source tenant is posted
        /// before the destination tenant.
        /// </summary>
        public static void UpdateContractEntry(string ctrctName, 
                            string destEpgName, 
                            string destApName,  
                            string destTenantName, 
                            string srcEpgName,
                            string srcApName,
                            string srcTenantName,
                            string fromPort,
                            string toPort,
                            string protocol,
                            string status)
        {
            Logger.Logger.Writeline("<====== CreateContractEntry: subscription {0}, from tenant: {1} from EPG: {2}, toEpg {3} ======>  ",
                destTenantName, srcTenantName, srcEpgName, destEpgName);
            string filter = ctrctName;

            fvTenant dstObj = new fvTenant();
            dstObj.name = destTenantName;

            AddContractSubjAndFilter(dstObj, ctrctName, filter, fromPort, toPort, protocol, status, status, string.Empty);

            // Setup EPG contract provider object
            fvTenantFvApFvAEPg dstEpg = new fvTenantFvApFvAEPg();
            dstEpg.name = destEpgName;
            fvRsProv providerObj = new fvRsProv();

            providerObj.tnVzBrCPName = ctrctName;
            providerObj.status = status;
            dstEpg.fvRsProv = new fvRsProv[] { providerObj };

            // Same tenant? OK to use the default contracts for source
            if (string.IsNullOrEmpty(srcTenantName) || (srcTenantName == destTenantName))
            {
                // Setup EPG contract consumer object
                fvTenantFvApFvAEPgFvRsCons cons = new fvTenantFvApFvAEPgFvRsCons();
                cons.tnVzBrCPName = ctrctName;
                cons.status = status;

                fvTenantFvApFvAEPg fromEpg = new fvTenantFvApFvAEPg();
                fromEpg.name = srcEpgName;
                fromEpg.fvRsCons = new fvTenantFvApFvAEPgFvRsCons[1] { cons };

                // Update Provider/destination EPG's tenant
                if (destApName != srcApName)
                {
                    fvTenantFvAp dstAp = new fvTenantFvAp();
                    dstAp.name = destApName;
                    dstAp.fvAEPg = new fvTenantFvApFvAEPg[1] { dstEpg };

                    fvTenantFvAp srcAp = new fvTenantFvAp();
                    srcAp.name = srcApName;
                    srcAp.fvAEPg = new fvTenantFvApFvAEPg[1] { fromEpg };

                    dstObj.fvAp = new fvTenantFvAp[] { dstAp, srcAp };
                }
                else
                {
                    fvTenantFvAp ap = new fvTenantFvAp();
                    ap.name = destApName;
                    ap.fvAEPg = new fvTenantFvApFvAEPg[] { dstEpg, fromEpg };

                    dstObj.fvAp = new fvTenantFvAp[1] { ap };
                }

            }
            // Provider Tenant: our own tenant, we export our contract to our consumer
            // Consumer tenant: needs IF
            else
            {
                // Setup VzCPIf object to act as consumer
                fvTenantVzCPIfVzRsIf provSubLabel;
                fvTenantVzCPIf dstCons;

                // Example: contract web80 gives interface Cs_web80 in the source tenant. The name
                // carries no tenant, but each source tenant holds its own copy.
                string consIfName = "Cs_" + filter;
                provSubLabel = new fvTenantVzCPIfVzRsIf();
                provSubLabel.tDn = "uni/tn-" + destTenantName + "/brc-" + ctrctName;
                dstCons = new fvTenantVzCPIf();
                dstCons.name = consIfName;
                dstCons.vzRsIf = new fvTenantVzCPIfVzRsIf[1] { provSubLabel };
                dstCons.status = status;

                fvRsConsIf consIf = new fvRsConsIf();
                consIf.tnVzCPIfName = dstCons.name;
                consIf.status = status;

                fvTenantFvAp dstAp = new fvTenantFvAp();
                dstAp.name = destApName;
                dstAp.fvAEPg = new fvTenantFvApFvAEPg[1] { dstEpg };
                dstObj.fvAp = new fvTenantFvAp[1] { dstAp };

                fvTenant srcTenant = new fvTenant();
                srcTenant.name = srcTenantName;

                // Setup EPG consumer
                fvTenantFvApFvAEPg fromEpg = new fvTenantFvApFvAEPg();
                fromEpg.name = srcEpgName;
                srcTenant.vzCPIf = new fvTenantVzCPIf[1] { dstCons };
                fromEpg.fvRsConsIf = new fvRsConsIf[1] { consIf };

                fvTenantFvAp srcAp = new fvTenantFvAp();
                srcAp.name = srcApName;
                srcAp.fvAEPg = new fvTenantFvApFvAEPg[1] { fromEpg };

                srcTenant.fvAp = new fvTenantFvAp[1] { srcAp };
                try
                {
                    Logger.Logger.Writeline("Calling APIC to Update Consumer Tenant for contracts");
                    ApicClient.PolUpdate<fvTenant>(srcTenant);
                }
                catch (Exception exc)
                {
                    String.Format("Tenant contracts Update in APIC failed due to exception {0}",
                        exc.ToString());
                    throw exc;
                }
            }

            try
            {
                Logger.Logger.Writeline("Calling APIC to Update provider Tenant for contracts");
                ApicClient.PolUpdate<fvTenant>(dstObj);
            }
            catch (Exception exc)
            {
                String.Format("Tenant contracts Update in APIC failed due to exception {0}",
                    exc.ToString());
                throw exc;
            }
        }

        /// <summary>
        /// Writes a contract that the EPG provides and records it as an opted plan service on the
        /// EPG, all in one post to the EPG's tenant. entryStatus is separate from status, so a
        /// single filter entry can be deleted while the contract stays. Deleting an entry requires
        /// entryName, which AddContractSubjAndFilter enforces.
        /// </summary>
        public static void UpdateSharedServiceContract(string ctrctName, 
                            string destEpgName, 
                            string destApName,  
                            string destTenantName, 
                            string fromPort,
                            string toPort,
                            string protocol,
                            string entryStatus,
                            string status,
                            string description,
                            string entryName)
        {
            Logger.Logger.Writeline("<====== Create shared service contract: subscription {0}, toEpg {1} ======>  ",
                destTenantName,  destEpgName);

            fvTenant dstObj = new fvTenant();
            dstObj.name = destTenantName;

            string filter = ctrctName;
            AddContractSubjAndFilter(dstObj, ctrctName, filter, fromPort, toPort, protocol, status, entryStatus, entryName);

            // Setup EPG contract provider object
            fvTenantFvApFvAEPg dstEpg = new fvTenantFvApFvAEPg();
            dstEpg.name = destEpgName;
            fvRsProv providerObj = new fvRsProv();

            providerObj.tnVzBrCPName = ctrctName;
            providerObj.status = status;
            dstEpg.fvRsProv = new fvRsProv[] { providerObj };
            dstEpg.status = "modified";
            fvTenantFvApFvAEPgFvOrchsInfo epgInfo = new fvTenantFvApFvAEPgFvOrchsInfo();
            List<fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc> optList =
                new List<fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc>();
            epgInfo.name = destEpgName;

            fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc opt =
                new fvTenantFvApFvAEPgFvOrchsInfoFvOptedPlanSrvc();
            // The service dn points at the contract created above in the same tenant. The
            // description is stored on it, and its status follows the contract's.
            opt.srvcDn = "uni/tn-" + destTenantName + "/brc-" + ctrctName;
            opt.name = ctrctName;
            opt.status = status;
            opt.descr = description;
            optList.Add(opt);
            epgInfo.fvOptedPlanSrvc = optList.ToArray();
            dstEpg.fvOrchsInfo = new fvTenantFvApFvAEPgFvOrchsInfo[] { epgInfo };

            fvTenantFvAp dstAp = new fvTenantFvAp();
            dstAp.name = destApName;
            dstAp.fvAEPg = new fvTenantFvApFvAEPg[1] { dstEpg };

            dstObj.fvAp = new fvTenantFvAp[] { dstAp };

            try
            {
                Logger.Logger.Writeline("Calling APIC to Update Tenant for shared contracts");
                ApicClient.PolUpdate<fvTenant>(dstObj);
            }
            catch (Exception exc)
            {
                String.Format("Tenant shared contracts Update in APIC failed due to exception {0}",
                    exc.ToString());
                throw exc;
            }
        }
    
        /// <summary>
        /// LB path used when the plan's LB device is not in tenant common. It writes the LB
        /// settings as orchestration data on the EPG in the subscription-named tenant, then creates
        /// a contract from tenant common to that EPG through UpdateContractEntry. EPGs in private
        /// BDs, or whose type cannot be found, get a 400.
        /// </summary>
        public static void UpdateLBConfigDepricated(LBConfiguration lbConfig)
        {
            string consumerTenantName = "default";
            Logger.Logger.Writeline("Update WAP managed loadbalancer configuration {0}", lbConfig.ToString());

            // Get details about the EPG for which this config is being programmed
            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType epgType = 
                GetorUpdateEpgTypeCachedTenant(lbConfig.subscriptionId, lbConfig.EpgName);

            if (epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.PrivateBD)
            {
                string error = string.Format("LB configuration in {0} - {1} is not supported for EPGs in private BDS", lbConfig.subscriptionId, lbConfig.EpgName);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }
            else if (epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.Invalid)
            {
                string error = string.Format("LB configuration in {0} - {1} unable to find EPG BD", lbConfig.subscriptionId, lbConfig.EpgName);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }
            else if (epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.VPCInfraBD)
            {
                Logger.Logger.Writeline("LB configuration in {0} - {1} for VPC common infra EPG", lbConfig.subscriptionId, lbConfig.EpgName);
                // For VPCInfraBD EPGs, the consuming EPG in common is vpcDefault instead of
                // default.
                consumerTenantName = "vpcDefault";
            }

            if (String.IsNullOrEmpty(lbConfig.ApName))
            {
                lbConfig.ApName = DEFAULT_AP_NAME;
            }

            // Scenario 1 - provider and consumer same
            fvTenant providerTenant = new fvTenant();
            providerTenant.name = lbConfig.subscriptionId;
            fvTenantFvAp dstAp = new fvTenantFvAp();
            dstAp.name = lbConfig.ApName;
            fvTenantFvApFvAEPg dstEpg = new fvTenantFvApFvAEPg();
            dstEpg.name = lbConfig.EpgName;
            fvTenantFvApFvAEPgFvOrchsInfo dstEpgInfo = new fvTenantFvApFvAEPgFvOrchsInfo();
            dstEpgInfo.name = lbConfig.EpgName;
            dstEpgInfo.needVip = "true";
            dstEpgInfo.addrNsName = lbConfig.PlanId;
            fvTenantFvApFvAEPgFvOrchsInfoFvOrchsLBCfg dstEpgLzbCfg = new fvTenantFvApFvAEPgFvOrchsInfoFvOrchsLBCfg();
            // Example: port 80 with protocol tcp gives an LB config named 80_tcp. An Act of Delete
            // or Deleted, in any case, marks it deleted; otherwise its status stays unset.
            dstEpgLzbCfg.name = lbConfig.Port + "_" +  lbConfig.Protocol;
            dstEpgLzbCfg.prot = lbConfig.Protocol;
            dstEpgLzbCfg.port = lbConfig.Port;
            dstEpgLzbCfg.mntr = lbConfig.Monitor;
            if ((String.Compare(lbConfig.Act, "Delete", true) == 0) ||
                (String.Compare(lbConfig.Act, "Deleted", true) == 0))
            {
                dstEpgLzbCfg.status = "deleted";
            }
            dstEpgInfo.fvOrchsLBCfg = new fvTenantFvApFvAEPgFvOrchsInfoFvOrchsLBCfg[] { dstEpgLzbCfg };
            dstEpg.fvOrchsInfo = new fvTenantFvApFvAEPgFvOrchsInfo[] { dstEpgInfo };
            dstAp.fvAEPg = new fvTenantFvApFvAEPg[] { dstEpg };
            
            providerTenant.fvAp = new fvTenantFvAp[] { dstAp };
            
            try
            {
                Logger.Logger.Writeline("Calling APIC to Update Tenant for LB config");
                ApicClient.PolUpdate<fvTenant>(providerTenant);
                Logger.Logger.Writeline("Update tenant {0} for LB config done", lbConfig.subscriptionId);
            }
            catch (Exception exc)
            {
                String.Format("Tenant Update in APIC for LB config failed due to exception {0}",
                    exc.ToString());
                throw exc;
            }

            // Example: subscription s1, EPG web, port 80 and tcp give LB_s1_web_80_tcp.
            string ctrctName =  "LB_" + lbConfig.subscriptionId + "_" +
                                        lbConfig.EpgName + "_" +
                                        lbConfig.Port + "_" +
                                        lbConfig.Protocol;

            // consumerTenantName is passed in the source EPG position with AP default and tenant
            // common, so the consumer is EPG default or vpcDefault in common. Unless the
            // subscription id is itself common, UpdateContractEntry takes its cross-tenant path.
            // The unset status from a non-delete Act is passed through as the contract status.
            UpdateContractEntry(ctrctName, lbConfig.EpgName, lbConfig.ApName, lbConfig.subscriptionId,
                consumerTenantName, "default", "common",
                lbConfig.Port, lbConfig.Port, lbConfig.Protocol, dstEpgLzbCfg.status);
        }

        /// <summary>
        /// Chooses between the two LB paths by the plan's LB device. A device dn inside tenant
        /// common selects the template path with that plan's dn, and anything else selects the
        /// per-EPG path. A plan that is missing or has no LB throws InvalidDataException from
        /// IsPlanLBManagedByApic.
        /// </summary>
        public static void UpdateLBConfig(LBConfiguration lbConfig)
        {
            string planDn;
            if (IsPlanLBManagedByApic( lbConfig.PlanId, out planDn) == true)
            {
                Logger.Logger.Writeline("APIC Managed LB {0}", lbConfig.subscriptionId);
                ApicUpdateLBConfig(lbConfig, planDn);
            }
            else
            {                
                Logger.Logger.Writeline("WAP RP Managed LB {0}", lbConfig.subscriptionId);
                UpdateLBConfigDepricated(lbConfig);                
            }
        }

        /// <summary>
        /// Renders an LB template, with an optional firewall, for the subscription's tenant and
        /// posts it as a raw string. It then writes the consumer side in tenant common and, on the
        /// last delete, removes the imported device. The template is chosen from the first
        /// device-package relation of the LB device.
        /// </summary>
        public static void ApicUpdateLBConfig(LBConfiguration lbConfig, String planDn)
        {
            String sharedLBDn = GetLBDeviceFromPlan(planDn);
            // The graph name is the device name with its common-tenant dn prefix removed, with the
            // firewall's name appended when the plan has one. Example: LB lb1 and FW fw1 give
            // graph lb1fw1.
            String graphNameLB = sharedLBDn.Replace("uni/tn-common/lDevVip-", string.Empty);
            String graphName = graphNameLB;
            String sharedFWDn = GetFWDeviceFromPlan(planDn);
            String graphNameFW = string.Empty;

            if (!string.IsNullOrEmpty(sharedFWDn))
            {
                graphNameFW = sharedFWDn.Replace("uni/tn-common/lDevVip-", string.Empty);
                graphName += graphNameFW;
                Logger.Logger.Writeline("The Plan {0} has a FW in it {1} expected graph {2}", planDn, sharedFWDn, graphName);                
            }
            else
            {
                Logger.Logger.Writeline("The Plan {0} has no FW in it.", planDn);                
            }

            StringBuilder sb = null;
            ACISupportedLBMfctr lbMfctr = ACISupportedLBMfctr.Invalid;
            // Get the device type and build the template from it
            imdata data = ApicClient.GetApicDevicePackage(sharedLBDn);
            if (data.Items != null)
            {
                // Only the first relation is examined, because both branches break. A tDn
                // containing the tested vendor string in any case picks that manufacturer's
                // template, or its firewall variant when the plan has a firewall. Any other tDn
                // picks the other manufacturer's single template.
                for (int i = 0; i < data.Items.Length; i++)
                {
                    imdataVnsRsMDevAtt mo = (imdataVnsRsMDevAtt)data.Items[i];
                    
                    string str = mo.tDn.ToLower();
                    if (str.Contains("citrix"))
                    {
                        Logger.Logger.Writeline("Device Type for device {0} is CTRIX ", sharedLBDn);
                        lbMfctr = ACISupportedLBMfctr.Citrix;

                        if (!string.IsNullOrEmpty(sharedFWDn))
                        {
                            Logger.Logger.Writeline("Option to enable perimeter firewall with LB");
                            sb = new StringBuilder(Utils.GetCitrixAsaTenantConfig());
                        }
                        else
                        {                            
                            sb = new StringBuilder(Utils.GetCitrixTenantConfig());
                        }
                        break;
                    }
                    else
                    {
                        Logger.Logger.Writeline("Device Type for device {0} is F5 ", sharedLBDn);
                        lbMfctr = ACISupportedLBMfctr.F5;
                        sb = new StringBuilder(Utils.GetF5TenantConfig());
                        break;
                    }
                }
            }

            // No relations leaves the type Invalid and ends in a 400. HandleWebException always
            // throws, so sb is set past this point.
            if (lbMfctr == ACISupportedLBMfctr.Invalid)
            {
                string error = string.Format("Unable to determine device manufacturer for device{0}", sharedLBDn);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }

            string selfBdEpgName = "default";
            string consumerBdName = "default";
            // The tenant is the APIC tenant mapped to the subscription, not the subscription id,
            // and it is used both for the EPG type lookup and in the template.
            string consumerTenantName = GetApicTenantName(lbConfig.subscriptionId);
            // Get details about the EPG for which this config is being programmed
            Calranex.ACI.SCVMM.Contracts.WAPACIEPGType epgType =
                GetorUpdateEpgTypeCachedTenant(consumerTenantName, lbConfig.EpgName);

            if (epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.PrivateBD)
            {
                string error = string.Format("LB configuration in {0} - {1} is not supported for EPGs in private BDS", lbConfig.subscriptionId, lbConfig.EpgName);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }
            else if (epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.Invalid)
            {
                string error = string.Format("LB configuration in {0} - {1} unable to find EPG BD", lbConfig.subscriptionId, lbConfig.EpgName);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }
            else if (epgType == Calranex.ACI.SCVMM.Contracts.WAPACIEPGType.VPCInfraBD)
            {
                Logger.Logger.Writeline("LB configuration in {0} - {1} for VPC common infra EPG", lbConfig.subscriptionId, lbConfig.EpgName);
                consumerBdName = DEFAULT_VPC_BD_NAME;
                selfBdEpgName = "vpcDefault";
            }
            else
            {
                Logger.Logger.Writeline( "LB configuration in {0} - {1} for shared infrstructure EPG",
                    lbConfig.subscriptionId, lbConfig.EpgName);                
            }

            // Uppercased before the names are built, so tcp and TCP both give contract
            // LB_web_80_TCP and entry 80_TCP for EPG web and port 80.
            lbConfig.Protocol = lbConfig.Protocol.ToUpper();

            string ctrctName = "LB_" + lbConfig.EpgName + "_" + lbConfig.Port + "_" +  lbConfig.Protocol;
            string ctrctEntryName = lbConfig.Port + "_" + lbConfig.Protocol;

            sb.Replace("{{TenantName}}", consumerTenantName);
            sb.Replace("{{ContractName}}", ctrctName);
            sb.Replace("{{EndpointGroup}}", lbConfig.EpgName);
            sb.Replace("{{VirtualIP}}", "0.0.0.0");
            sb.Replace("{{BackeEndPort}}", lbConfig.Port);
            sb.Replace("{{Protocol}}", lbConfig.Protocol);
            sb.Replace("{{ProtocolLowerCase}}", lbConfig.Protocol.ToLower());
            sb.Replace("{{Port}}", lbConfig.Port);
            sb.Replace("{{LBDeviceId}}", sharedLBDn);
            sb.Replace("{{FWDeviceId}}", sharedFWDn);
            sb.Replace("{{PlanId}}", lbConfig.PlanId);
            sb.Replace("{{LBCfgName}}", ctrctEntryName);
            sb.Replace("{{GraphName}}", graphName);
            sb.Replace("{{BDName}}", consumerBdName);
            sb.Replace("{{VIPBDName}}", graphName);
            // Delete or Deleted, in any case, puts deleted into the status placeholder; any other
            // Act leaves it empty.
            if ((String.Compare(lbConfig.Act, "Delete", true) == 0) ||
                (String.Compare(lbConfig.Act, "Deleted", true) == 0))
            {
                sb.Replace("{{status}}", "deleted");
            }
            else
            {
                sb.Replace("{{status}}", "");
            }

            Logger.Logger.Writeline(sb.ToString());
            ApicClient.PolUpdateStr(sb.ToString().Trim());
            Logger.Logger.Writeline("Update Provider tenant {0} for APIC LB config done", consumerTenantName);

            // self tenant
            fvTenant selfTenant = new fvTenant();
            selfTenant.name = "common";
            fvTenantFvAp selfAp = new fvTenantFvAp();
            selfAp.name = "default";
            fvTenantFvApFvAEPg selfEPg = new fvTenantFvApFvAEPg();
            // The consuming EPG in common is default, or vpcDefault for VPCInfraBD EPGs.
            selfEPg.name = selfBdEpgName;

            // Two interfaces are consumed. Example: tenant t1 and contract LB_web_80_TCP give
            // Cs_t1_LB_web_80_TCP pointing at uni/tn-t1/brc-LB_web_80_TCP, and
            // Cs_t1_LB_web_80_TCPc pointing at uni/tn-t1/brc-LB_web_80_TCP_cp.
            fvRsConsIf consToSelf = new fvRsConsIf();
            consToSelf.tnVzCPIfName = "Cs_" + consumerTenantName + "_" + ctrctName;
            fvRsConsIf consToSelfClosure = new fvRsConsIf();
            consToSelfClosure.tnVzCPIfName = "Cs_" + consumerTenantName + "_" + ctrctName + 'c';

            if ((String.Compare(lbConfig.Act, "Delete", true) == 0) ||
                (String.Compare(lbConfig.Act, "Deleted", true) == 0))
            {
                consToSelf.status = "deleted";
                consToSelfClosure.status = "deleted";
            }

            selfEPg.fvRsConsIf = new fvRsConsIf[2] { consToSelf, consToSelfClosure };

            fvTenantVzCPIf consContract  = new fvTenantVzCPIf();
            consContract.name = consToSelf.tnVzCPIfName;
            fvTenantVzCPIfVzRsIf consRel = new fvTenantVzCPIfVzRsIf();
            consRel.tDn = "uni/tn-" + consumerTenantName + "/brc-" + ctrctName;
            consContract.vzRsIf = new fvTenantVzCPIfVzRsIf[1] { consRel };

            fvTenantVzCPIf consContractClosure = new fvTenantVzCPIf();
            consContractClosure.name = consToSelfClosure.tnVzCPIfName;
            fvTenantVzCPIfVzRsIf consRelClosure = new fvTenantVzCPIfVzRsIf();
            consRelClosure.tDn = "uni/tn-" + consumerTenantName + "/brc-" + ctrctName + "_cp";
            consContractClosure.vzRsIf = new fvTenantVzCPIfVzRsIf[1] { consRelClosure };

            if ((String.Compare(lbConfig.Act, "Delete", true) == 0) ||
                (String.Compare(lbConfig.Act, "Deleted", true) == 0))
            {
                consContract.status = "deleted";
                consContractClosure.status = "deleted";
            }

            selfTenant.vzCPIf = new fvTenantVzCPIf[2] { consContract, consContractClosure};

            selfAp.fvAEPg = new fvTenantFvApFvAEPg[1] { selfEPg};
            selfTenant.fvAp = new fvTenantFvAp[1] { selfAp };

            // Posted without a try, so an APIC failure here propagates after the template has
            // already been applied.
            ApicClient.PolUpdate<fvTenant>(selfTenant);
            Logger.Logger.Writeline("Update consumer tenant {0} for APIC LB config done", consumerTenantName);

            // Now check for last delete and remove imported devices
            if ((String.Compare(lbConfig.Act, "Delete", true) == 0) ||
                (String.Compare(lbConfig.Act, "Deleted", true) == 0))
            {
                // The remaining LB configurations are read after this delete. Only a non-null,
                // empty list counts as the last one, and only then is the LB device imported into
                // the consumer tenant removed.
                List<LBConfiguration> lbConfigList = ACITenantApiController.GetLBConfigurationsEx(lbConfig.subscriptionId);
                bool bLastLBConfig = (null != lbConfigList) && (lbConfigList.Count == 0);
                Logger.Logger.Writeline("IsLastSharedLB: {0}", bLastLBConfig);
                if (bLastLBConfig)
                {
                    // remove imported device from the consumer tenant
                    fvTenant importTenant = new fvTenant();
                    importTenant.name = consumerTenantName;
                    fvTenantVnsLDevIf lDevIf = new fvTenantVnsLDevIf();
                    lDevIf.ldev = sharedLBDn;
                    lDevIf.status = "deleted";
                    importTenant.vnsLDevIf = new fvTenantVnsLDevIf[1] { lDevIf };
                    Logger.Logger.Writeline("Removing imported device {0} from tenant {1}", sharedLBDn, consumerTenantName);
                    ApicClient.PolUpdate<fvTenant>(importTenant);
                }
            }
        }

        /// <summary>
        /// Finds the subscription's VMM domain through the first controller that maps it, then
        /// reads the plan under that domain. Either lookup failing throws a 400, so a returned plan
        /// is never null.
        /// </summary>
        public static imdataVmmOrchsProvPlan GetPlanFromApicForSubcription(string subscriptionId, string planId)
        {
            // get the VMMdom and pass it off to other calls
            string vmmDom = string.Empty;
            string retSubId = string.Empty;
            foreach (KeyValuePair<string, ApicController> kvp in apicVmmControllers)
            {
                retSubId = kvp.Value.FindVmmDomForSubscription(subscriptionId);
                if (!String.IsNullOrEmpty(retSubId))
                {
                    vmmDom = GetVmmDomDn(retSubId);
                    break;
                }
            }
            if (String.IsNullOrEmpty(vmmDom))
            {
                string mapErr = String.Format("The cloud for tenant {0} cannot be found", subscriptionId);
                Logger.Logger.Writeline(mapErr);
                HandleWebException(mapErr);
            }

            imdataVmmOrchsProvPlan mo = GetPlanFromApic(planId, vmmDom);
            if (mo == null)
            {
                string err = string.Format("The plan for tenant {0} cannot be found", subscriptionId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            return mo;
        }

        public static void UpdateBDSubnet(string subscriptionId, BDSubnet subnet)
        {
            Logger.Logger.Writeline("1. The value for subnet is {0}", subnet.Subnet);

            imdataVmmOrchsProvPlan mo = GetPlanFromApicForSubcription(subscriptionId, subnet.PlanId);

            bool vpcEnabled = IsVpcEnabled(mo);

            if (!vpcEnabled)
            {
                string err = string.Format("The tenant {0} is not in a VPC plan", subscriptionId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            string consumerTenantName = null;

            // Since the tenant exists when this object is created
            // we can fetch whether this tenant should be AutoCreated
            // based on the auto-creation setting in Plan
            bool autoCreateTenantEnabled = IsAutoCreateTenantEnabled(mo);
            // Same tenant-name rule as CreateEndPointGroup: the subscription id, unless the plan
            // sets mapFvTenant, in which case the mapped tenant is used.
            if (autoCreateTenantEnabled == true)
            {
                consumerTenantName = subscriptionId;
            }
            else
            {
                consumerTenantName = GetApicTenantName(subscriptionId);
            }

            if (String.IsNullOrEmpty(consumerTenantName))
            {
                string err = string.Format("The subscription ID {0} is not mapped on any Tenant on APIC, and the plan {1} requires manual mapping.", subscriptionId, mo.name);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            var tenant = new fvTenant();
            tenant.name = consumerTenantName;

            if (subnet.Status != "deleted")
            {
                // Check for BD creation limit
                int tenantBDCount = GetTenantBDCount(tenant.name);
                int maxBDAllowed = 0;

                // A limit that does not parse is skipped; otherwise the existing count must stay
                // below it.
                if (int.TryParse(mo.maxBDAllowed, out maxBDAllowed) && tenantBDCount >= maxBDAllowed)
                {
                    string bdErr = String.Format(" Current tenant has reached 'maximum allowed BD' plan limit. Tenant has created total {0} BD. Admin plan 'maximum BD allowed per tenant' is {1}.",
                         tenantBDCount, mo.maxBDAllowed);
                    Logger.Logger.Writeline(bdErr);
                    HandleWebException(bdErr);
                }

                // Reuses tenantBDCount and maxBDAllowed for the context count and limit. An
                // existing context needs no room under the limit.
                if (!ApicClient.CheckApicTenantContextExists(consumerTenantName, subnet.Ctx))
                {
                    string ctxErr;
                    // Check for CTX creation limit
                    tenantBDCount = GetTenantCTXCount(tenant.name);
                    maxBDAllowed = 0;

                    if (int.TryParse(mo.maxCtxAllowed, out maxBDAllowed) && tenantBDCount >= maxBDAllowed)
                    {
                        ctxErr = String.Format(" Current tenant has reached 'maximum allowed CTX (VRF)' plan limit. Tenant has created total {0} CTX. Admin plan 'maximum CTX allowed per tenant' is {1}.",
                            tenantBDCount, mo.maxCtxAllowed);
                        Logger.Logger.Writeline(ctxErr);
                        HandleWebException(ctxErr);
                    }
                }
            }

            var ctx = new fvTenantFvCtx();
            ctx.name = subnet.Ctx;

            var bd = new fvTenantFvBD();
            bd.name = subnet.BDName;
            // Comparisons are case-sensitive, so only the exact status deleted triggers the delete
            // paths.
            if (subnet.Status == "deleted" && subnet.Subnet == "0.0.0.0/0")
            {
                bd.status = subnet.Status;
            }
            else
            {
                // A null subnet sends the BD with no subnet child.
                if (subnet.Subnet != null)
                {
                    var s = new fvSubnet();
                    s.ip = subnet.Subnet;
                    s.scope = "shared";
                    s.status = subnet.Status;
                    bd.fvSubnet = new fvSubnet[1] { s };
                }

                // Only requests that are not deletes write the context and bind the BD to it. A
                // subnet delete sends the BD with just the deleted subnet.
                if (subnet.Status != "deleted")
                {
                    var rsBd = new fvTenantFvBDFvRsCtx();
                    rsBd.tnFvCtxName = subnet.Ctx;
                    bd.fvRsCtx = new fvTenantFvBDFvRsCtx[1] { rsBd };

                    tenant.fvCtx = new fvTenantFvCtx[1] { ctx };
                }
            }

            tenant.fvBD = new fvTenantFvBD[1] { bd };

            try
            {
                Logger.Logger.Writeline("Calling APIC to Update Tenant for BD Subnet");
                ApicClient.PolUpdate<fvTenant>(tenant);
                Logger.Logger.Writeline("Update tenant {0} for BD Subnet done", subscriptionId);
            }
            catch (Exception exc)
            {
                String.Format("Tenant Update in APIC for BD Subnet failed due to exception {0}",
                    exc.ToString());
                throw exc;
            }
        }

        /// <summary>
        /// Deletes a named context from the subscription's tenant. It first checks that the
        /// subscription, the context name, the VMM domain and the plan exist and that the plan is
        /// VPC; each failed check is a 400.
        /// </summary>
        public static void DeleteTenantCtx(string subscriptionId, Ctx ctxToDelete)
        {
            Logger.Logger.Writeline("1. The value for ctx is {0} for SubscriptionId {1}", ctxToDelete.Name, subscriptionId);

            if (string.IsNullOrEmpty(subscriptionId))
            {
                string err = string.Format("Provided tenant subscriptionId {0} is invalid.", subscriptionId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            if (string.IsNullOrEmpty(ctxToDelete.Name))
            {
                string err = string.Format("Provided context {0} for tenant subscriptionId {1} is invalid.", ctxToDelete.Name, subscriptionId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            // find the VMMstamp and cloud that has this subscription
            string vmmDom = string.Empty;
            string retSubId = string.Empty;
            foreach (KeyValuePair<string, ApicController> kvp in apicVmmControllers)
            {
                retSubId = kvp.Value.FindVmmDomForSubscription(subscriptionId);
                if (!String.IsNullOrEmpty(retSubId))
                {
                    vmmDom = GetVmmDomDn(retSubId);
                    break;
                }
            }
            if (String.IsNullOrEmpty(vmmDom))
            {
                string mapErr = String.Format("The cloud for tenant {0} cannot be found", subscriptionId);
                Logger.Logger.Writeline(mapErr);
                HandleWebException(mapErr);
            }

            imdataVmmOrchsProvPlan mo = GetPlanFromApic(ctxToDelete.PlanId, vmmDom);
            if (mo == null)
            {
                string err = String.Format("The plan for tenant {0} cannot be found", subscriptionId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            bool vpcEnabled = IsVpcEnabled(mo);
            if (!vpcEnabled)
            {
                string err = String.Format("The tenant {0} is not in a VPC plan, Deletion of tenant context is not permitted", subscriptionId);
                Logger.Logger.Writeline(err);
                HandleWebException(err);
            }

            var tenant = new fvTenant();
            // Unlike UpdateBDSubnet, this always uses GetApicTenantName and does not consult the
            // plan's mapFvTenant setting.
            tenant.name = GetApicTenantName(subscriptionId);

            var ctx = new fvTenantFvCtx();
            ctx.name = ctxToDelete.Name;
            ctx.status = "deleted";
            tenant.fvCtx = new fvTenantFvCtx[1] { ctx };

            try
            {
                Logger.Logger.Writeline("Calling APIC to delete Tenant {0} ctx {1}", tenant.name, ctxToDelete.Name);
                ApicClient.PolUpdate<fvTenant>(tenant);
            }
            catch (Exception exc)
            {
                String.Format("Tenant {0} ctx {1} deletion Subnet failed due to exception {2}", tenant.name, ctxToDelete.Name,
                    exc.ToString());
                throw exc;
            }
        }


        /// <summary>
        /// Returns the dn of the first controller's domain for the subscription, or an empty
        /// string.
        /// </summary>
        public static string GetVmmDomainForCachedTenant(string subscriptionId)
        {
            string subId;
            foreach (KeyValuePair<string, ApicController> kvp in apicVmmControllers)
            {
                subId = kvp.Value.FindVmmDomForSubscription(subscriptionId);
                if (String.IsNullOrEmpty(subId) == false)
                {
                    return GetVmmDomDn(subId);
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-empty VMM controller name that any stamp has cached for the
        /// subscription.
        /// </summary>
        public static string GetVmmCtrlrNameForCachedTenant(string subscriptionId)
        {
            foreach (ApicController ctrlr in apicVmmControllers.Values)
            {
                string vmmCtrlrName = ctrlr.GetVmmCtrlrNameForCachedTenant(subscriptionId);
                if (String.IsNullOrEmpty(vmmCtrlrName) == false)
                {
                    return vmmCtrlrName;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The plan dn is the domain dn plus the orchestrator and plan-&lt;id&gt; segments. Only
        /// the first returned object is used, and null means no plan. The foreach casts each item,
        /// so an item of another type throws InvalidCastException.
        /// </summary>
        public static imdataVmmOrchsProvPlan GetPlanFromApic(string planId, string vmmDomDn)
        {
            string planDn = vmmDomDn + "/orchs-AzurePack/plan-" + planId;
            imdata imdata = ApicClient.GetApicMoByDn(planDn);
            if (imdata.Items != null)
            {
                foreach (imdataVmmOrchsProvPlan p in imdata.Items)
                {
                   return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Searches plans by id across all domains and returns a dn only when exactly one plan
        /// matches. A plan id used under two domains therefore gives null.
        /// </summary>
        public static string GetPlanDnByIDFromApic(string planId)
        {
            imdata imdata = ApicClient.GetApicPlanByID(planId);
            
            if ((imdata.Items != null) && (imdata.Items.Count() == 1))
            {
                foreach (imdataVmmOrchsProvPlan p in imdata.Items)
                {
                    return p.dn;
                }
            }
            return null;
        }


        /// <summary>
        /// Yes or true, in any case, enable VPC; null or any other value does not.
        /// </summary>
        public static bool IsVpcEnabled(imdataVmmOrchsProvPlan plan)
        {
            if (String.Compare(plan.vpcEnabled, "yes", true) == 0 ||
                String.Compare(plan.vpcEnabled, "true",true) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false when mapFvTenant is yes or true in any case, so those plans use the mapped
        /// APIC tenant. Null or any other value returns true, and callers then use the subscription
        /// id as the tenant name.
        /// </summary>
        public static bool IsAutoCreateTenantEnabled(imdataVmmOrchsProvPlan plan)
        {
            if (String.Compare(plan.mapFvTenant, "yes", true) == 0 ||
                String.Compare(plan.mapFvTenant, "true", true) == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the APIC tenant for a subscription, first by GUID. If that query throws or
        /// returns null Items, it tries a tenant named after the subscription id. Several GUID
        /// matches throw a 400. No match, several name matches or a blank name give an empty
        /// string, and lookup exceptions are logged and treated as no data.
        /// </summary>
        public static string GetApicTenantName(string subscriptionId)
        {
            string apicTenantName = String.Empty;
            imdata data = null;

            try
            {
                data = ApicClient.GetApicTenantByGuid(subscriptionId);
            }
            catch (Exception ex)
            {
                Logger.Logger.Writeline("SubscriptionId:{0} Tenant name lookup by GUID returned null. {1}", subscriptionId, ex.Message.ToString());
            }

            if ((data != null) &&
                 (data.Items != null))
            {
                if (data.Items.Count() > 1)
                { 
                    string errMsg = "";
                    // Each name is prepended, so tenants a then b produce "b, a, " in the message.
                    foreach (imdataFvTenant mo in data.Items)
                    {
                        errMsg = mo.name + ", " + errMsg;
                    }
                    string error = String.Format("SubscriptionId can only be mapped to a single Calranex APIC Tenant, Current Mapping for SubscriptionId:{0}, Apic Tenants:{1}", subscriptionId, errMsg);
                    Logger.Logger.Writeline(error);
                    HandleWebException(error);
                }
                else if( data.Items.Count() == 1 )
                {
                    imdataFvTenant mo = data.Items[0] as imdataFvTenant;
                    apicTenantName = mo.name;
                }
                else
                {
                    string error = String.Format("SubscriptionId:{0} is currently not mapped to a Calranex APIC Tenant", subscriptionId);
                    Logger.Logger.Writeline(error);
                    return string.Empty;
                }
            }
            else
            {
                // Try to lookup with name, as azure pack 5.4 does not support ID based mapping
                try
                {
                    data = ApicClient.GetApicTenantByName(subscriptionId);
                }
                catch (Exception ex)
                {
                    Logger.Logger.Writeline("SubscriptionId:{0} Tenant name lookup by name returned null. {1}", subscriptionId, ex.Message.ToString());
                }

                if ((data != null) &&
                    (data.Items != null))
                {
                    if (data.Items.Count() != 1)
                    {
                        string error = String.Format("SubscriptionId:{0} is currently not mapped to a Calranex APIC Tenant", subscriptionId);
                        Logger.Logger.Writeline(error);
                        return string.Empty;
                    }
                    else
                    {
                        imdataFvTenant mo = data.Items[0] as imdataFvTenant;
                        apicTenantName = mo.name;
                    }
                }
            }
            // No relation exists error in this case
            if (string.IsNullOrWhiteSpace(apicTenantName))
            {
                string error = String.Format("SubscriptionId:{0} is currently not mapped to a Calranex APIC Tenant", subscriptionId);
                Logger.Logger.Writeline(error);
                return string.Empty;
            }

            return apicTenantName;
        }

        /// <summary>
        /// Always throws an HttpResponseException carrying a 400 status, with the message as both
        /// body and reason phrase. Callers rely on this to stop, and a surrounding catch
        /// (Exception) catches it like any other exception.
        /// </summary>
        public static void HandleWebException(string errMsg)
        {
            var resp = new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent(errMsg),
                ReasonPhrase = errMsg
            };

            throw new HttpResponseException(resp);
        }

        /// <summary>
        /// Reads the first LB child of the plan under the given domain and returns its dipEpg.
        /// Query exceptions are logged, and no LB or an empty dipEpg ends in a 400.
        /// </summary>
        private static string GetSharedLbDipEpgDn(string planId, string domDn)
        {

            string vnsLDevDn = String.Empty;
            try
            {
                string planDn = domDn + "/orchs-" + ACIAdminApiController.PLAN_PROV_NAME + "/plan-" + planId;

                imdata planlbDevInfo = ApicClient.GetPlanLBDeviceInfo(planDn);
                if (planlbDevInfo.Items != null)
                {
                    foreach (imdataVmmOrchsProvPlanLB mo in planlbDevInfo.Items)
                    {
                        Logger.Logger.Writeline("PlanId {0} shared Dip Epg Dn {1}",
                            planId, mo.dipEpg );
                        vnsLDevDn = mo.dipEpg;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Logger.Writeline(exc.ToString());
            }

            if (String.IsNullOrEmpty(vnsLDevDn))
            {
                string error = String.Format("Failed to get LBConfig for plan {0} Dom {1}",
                    planId, domDn);
                Logger.Logger.Writeline(error);
                HandleWebException(error);
            }

            return vnsLDevDn;
        }

        /// <summary>
        /// Substring test: uni/tn-common/lDevVip-lb1 matches, and so does any dn whose tenant name
        /// merely starts with common.
        /// </summary>
        public static bool IsLBManagedByApic(string deviceId)
        {
            // Devices that are under common tenant are per plan now
            if (deviceId.Contains("uni/tn-common"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A plan id can match plans in several domains. Each one is checked, and the first whose
        /// LB device is in common wins, returning that plan's dn. LBs found but none in common give
        /// false. Items null throws the plan-not-found error, and an empty list or plans without
        /// any LB throw the LB variant.
        /// </summary>
        public static bool IsPlanLBManagedByApic(string planId, out string planDn)
        {
            imdata plans = ApicClient.GetApicPlanByID(planId);

            if (plans.Items != null)
            {
                bool noLbFound = true;
                foreach (imdataVmmOrchsProvPlan plan in plans.Items)
                {
                    imdata data = ApicClient.GetPlanLBDeviceInfo(plan.dn);
                    if (data.Items != null)
                    {
                        foreach (imdataVmmOrchsProvPlanLB lb in data.Items)
                        {
                            noLbFound = false;
                            Logger.Logger.Writeline("Plan {0} has lb {1}", plan.dn, lb.devCluster);
                            if (IsLBManagedByApic(lb.devCluster))
                            {
                                planDn = plan.dn;
                                return true;
                            }
                        }
                    }
                }
                // Found the plan but no LB in it
                if (noLbFound)
                {
                    planDn = null;
                    string error = string.Format("Cannot find the plan LB {0}", planId);
                    throw new InvalidDataException(error);
                }
                planDn = null;
                return false;
            }
            else
            {
                string error = string.Format("Cannot find the plan {0}", planId);
                throw new InvalidDataException(error);
            }
        }

        /// <summary>
        /// Subject names derive from the filter name, so filter web80 gives vzSub_web80.
        /// </summary>
        public static string GetSubjectName(string filterName)
        {
            return "vzSub_" + filterName;
        }

        /// <summary>
        /// Replaces the tenant's vzFilter and vzBrCP arrays with one filter and one global-scope
        /// contract, whose single subject attaches that filter. A deleted status sends the filter
        /// without entries. Otherwise one IP entry is added. A non-deleted entry is named vzE_ plus
        /// from port, to port and protocol, so 80, 80 and tcp give vzE_8080tcp. A deleted entry
        /// must carry entryName, or a 400 is thrown.
        /// </summary>
        private static void AddContractSubjAndFilter(fvTenant tenant, string ctrctName, string filterName,
                            string fromPort, string toPort, string protocol,
                            string status, string entryStatus, string entryName)
        {
            fvTenantVzBrCP contract = new fvTenantVzBrCP();
            contract.name = ctrctName;
            contract.scope = "global";
            contract.status = status;
            string subjName = GetSubjectName(filterName);

            fvTenantVzFilter newFilter = new fvTenantVzFilter();
            newFilter.name = filterName;
            newFilter.status = status;

            if (status != "deleted")
            {
                fvTenantVzFilterVzEntry entry = new fvTenantVzFilterVzEntry();
                if (entryStatus != "deleted")
                {
                    entry.name = "vzE_" + fromPort + toPort + protocol;
                }
                else
                {
                    if (string.IsNullOrEmpty(entryName))
                    {
                        string error = "Cannot delete a filter without its name";
                        Logger.Logger.Writeline(error);
                        HandleWebException(error);
                    }
                    entry.name = entryName;
                }
                entry.dFromPort = fromPort;
                entry.dToPort = toPort;
                entry.prot = protocol;
                entry.etherT = "ip";
                entry.status = entryStatus;
                newFilter.vzEntry = new fvTenantVzFilterVzEntry[] { entry };
            }
            tenant.vzFilter = new fvTenantVzFilter[] { newFilter };

            fvTenantVzBrCPVzSubj subj = new fvTenantVzBrCPVzSubj();
            subj.name = subjName;
            fvTenantVzBrCPVzSubjVzRsSubjFiltAtt filtAtt = new fvTenantVzBrCPVzSubjVzRsSubjFiltAtt();
            filtAtt.tnVzFilterName = newFilter.name;
            subj.vzRsSubjFiltAtt = new fvTenantVzBrCPVzSubjVzRsSubjFiltAtt[] { filtAtt };
            contract.vzSubj = new fvTenantVzBrCPVzSubj[] { subj };
            tenant.vzBrCP = new fvTenantVzBrCP[] { contract };
        }

        /// <summary>
        /// For each EPG in the tenant, writes a contract named tenant plus EPG plus extIn. The EPG
        /// provides it, and EPG default under AP default in tenant common consumes it, with empty
        /// ports and protocol and the given status. tenant.fvAp and each fvAEPg must be non-null.
        /// </summary>
        private static void AddRemoveDefaultEpgContracts(fvTenant tenant, string status)
        {
            Logger.Logger.Writeline("Add\remove default contracts for tenant {0}", tenant.name);
            foreach (fvTenantFvAp ap in tenant.fvAp)
            {
                foreach (fvTenantFvApFvAEPg epg in ap.fvAEPg)
                {
                    string ctrctName = tenant.name + epg.name + "extIn";
                    UpdateContractEntry(ctrctName, epg.name, ap.name, tenant.name,
                        "default", "default", "common",
                        string.Empty, string.Empty, string.Empty, status);
                }
            }
            Logger.Logger.Writeline("Adding default contracts for tenant {0}", tenant.name);
        }

        /// <summary>
        /// Reads the plan's children and returns the device dn of the first LB child, or an empty
        /// string when there is none.
        /// </summary>
        private static string GetLBDeviceFromPlan(string planDn)
        {
            imdata children = ApicClient.GetChildren(planDn);
            if (children.Items != null)
            {
                foreach (object child in children.Items)
                {
                    imdataVmmOrchsProvPlanLB lb = child as imdataVmmOrchsProvPlanLB;
                    if (lb != null)
                    {
                        return lb.devCluster;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the plan's children again and returns the device dn of the first firewall child,
        /// or an empty string when the plan has none.
        /// </summary>
        private static string GetFWDeviceFromPlan(string planDn)
        {
            imdata children = ApicClient.GetChildren(planDn);
            if (children.Items != null)
            {
                foreach (object child in children.Items)
                {
                    imdataVmmOrchsProvPlanFW fw = child as imdataVmmOrchsProvPlanFW;
                    if (fw != null)
                    {
                        return fw.devCluster;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds a mask from a prefix length, or returns null outside 0..32. Example: 24 shifts
        /// all-ones left by 8 to 0xFFFFFF00, whose bytes are reversed on little-endian hosts to
        /// give 255.255.255.0.
        /// </summary>
        private static IPAddress GetSubnetMask(int cidr)
        {
            uint mask = 0;
            if (cidr < 0 || cidr > 32)
            {
                return null;
            }

            // A prefix of 0 is handled separately because a uint shift uses only the low five bits
            // of its count, so a shift by 32 would leave every bit set instead of clearing them.
            mask = cidr == 0 ? 0 : (uint.MaxValue << (32 - cidr));
            byte[] maskBytes = BitConverter.GetBytes(mask);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(maskBytes);
            }
            return new IPAddress(maskBytes);
        }

        private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        private static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] networkAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAdressBytes[i] & subnetMaskBytes[i]);
            }
            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// Returns the network address plus one, or the given address itself when that value falls
        /// outside its subnet.
        /// </summary>
        private static IPAddress GetHostStartAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] networkBytes = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkBytes.Length; i++)
            {
                networkBytes[i] = (byte)(ipAdressBytes[i] & subnetMaskBytes[i]);
            }
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(networkBytes);
            }

            IPAddress networkAddress = new IPAddress(networkBytes);
            long startValue = networkAddress.Address + 1L;
            IPAddress startAddress = new IPAddress(startValue);
            byte[] startBytes = startAddress.GetAddressBytes();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(startBytes);
            }
            startAddress = new IPAddress(startBytes);

            if (!IsInSameSubnet(startAddress, address, subnetMask))
            {
                startAddress = address;
            }
            return startAddress;
        }

        private static IPAddress GetHostEndAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
            {
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            }

            byte[] broadcastBytes = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastBytes.Length; i++)
            {
                broadcastBytes[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(broadcastBytes);
            }

            IPAddress broadcastAddress = new IPAddress(broadcastBytes);
            long endValue = broadcastAddress.Address - 1L;
            IPAddress endAddress = new IPAddress(endValue);
            byte[] endBytes = endAddress.GetAddressBytes();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(endBytes);
            }
            endAddress = new IPAddress(endBytes);

            if (!IsInSameSubnet(endAddress, address, subnetMask))
            {
                endAddress = address;
            }
            return endAddress;
        }

        /// <summary>
        /// Two addresses share a subnet when their network addresses under the same mask are equal.
        /// </summary>
        private static bool IsInSameSubnet(IPAddress address1, IPAddress address2, IPAddress subnetMask)
        {
            IPAddress network1 = GetNetworkAddress(address1, subnetMask);
            IPAddress network2 = GetNetworkAddress(address2, subnetMask);

            return network1.Equals(network2);
        }

        /// <summary>
        /// Counts the tenant's EPGs returned by the APIC, with a null Items result counted as zero;
        /// CreateEndPointGroup compares this against the plan limit.
        /// </summary>
        public static int GetTenantEpgCount(string tenantName)
        {
            imdata data = ApicClient.GetTenantEpgsFromApic(tenantName);
            if (data.Items != null)
            {
                return data.Items.Count();
            }
            return 0;
        }

        /// <summary>
        /// Counts the tenant's BDs returned by the APIC, with a null Items result counted as zero;
        /// UpdateBDSubnet compares this against the plan limit.
        /// </summary>
        public static int GetTenantBDCount(string tenantName)
        {
            imdata data = ApicClient.GetTenantBDsFromApic(tenantName);
            if (data.Items != null)
            {
                return data.Items.Count();
            }
            return 0;
        }

        /// <summary>
        /// Counts the tenant's contexts returned by the APIC, with a null Items result counted as
        /// zero; UpdateBDSubnet uses it only when a new context would be created.
        /// </summary>
        public static int GetTenantCTXCount(string tenantName)
        {
            imdata data = ApicClient.GetTenantCtxsFromApic(tenantName);
            if (data.Items != null)
            {
                return data.Items.Count();
            }
            return 0;
        }
    }
}
