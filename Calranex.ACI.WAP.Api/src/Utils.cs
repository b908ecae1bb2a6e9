/*
 * Helpers for two jobs: managing an agent Windows service on remote hosts over WMI, and building
 * or taking apart APIC distinguished-name strings. The WMI methods each open their own scope on
 * \\host\root\CIMV2 with impersonation and packet privacy. InstallOpflex must copy the MSI to the
 * host's c$ share before it calls Win32_Product.Install, because the package path it passes is
 * local to that host. Three Load methods read XML files beside the assembly into static strings,
 * which the matching Get methods return; these stay empty until loaded. The DN parsers split on
 * fixed markers, drop empty entries and pick tokens by position: some check the token count and
 * fall back to empty strings, while others index directly and throw IndexOutOfRangeException when
 * a marker is missing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Calranex.ACI.APIC.RestClient;
using System.IO;
using System.Security;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Calranex.ACI.WAP.Contracts;
using Calranex.ACI.Utils.Logger;
using System.Management;
using Calranex.ACI.SCVMM.Contracts;

namespace Calranex.ACI.WAP.Api
{
    /// <summary>
    /// Every member except GetIdentity is static, so the OpFlex name fields and the three tenant
    /// config strings are shared by the whole process.
    /// </summary>
    public class Utils 
    {
        /// <summary>
        /// OpFlex Agent properties
        /// </summary>
        public static string OPFLEX_PRODUCT_NAME = "Calranex APIC Hyper-V Agent";
        /// <summary>
        /// The same file name is used twice: as the source file in the assembly directory and as
        /// the file name under OPFLEX_MSI_TARGET_DIR on the target.
        /// </summary>
        public static string OPFLEX_MSI_NAME = "APIC Hyper-V Agent.msi";
        /// <summary>
        /// This is a path on the target host's own disk. It must name the same folder that CopyFile
        /// writes to through the c$ share, because the remote installer opens PackageLocation
        /// locally.
        /// </summary>
        static string OPFLEX_MSI_TARGET_DIR = "C:\\";

        /// <summary>
        /// Works from CodeBase, which is a file URI, so the path is unescaped before the file part
        /// is cut off. A folder name with a space that the URI holds as %20 gets its space back.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Lists every Win32_Service on the remote host and matches the service name
        /// "ApicHypervAgent" without regard to case. It returns that service's State (for example
        /// "Running" or "Stopped"), or "Not Installed" if no service matches. Connection failures
        /// from scope.Connect are not caught here and reach the caller unchanged.
        /// </summary>
        public static string CheckOpflexStatus(string targetIpAddress)
        {
            string opflexState = "Not Installed";

            ConnectionOptions connectionOptions = new System.Management.ConnectionOptions();
            // Impersonate runs the remote calls under the caller's Windows identity, and
            // PacketPrivacy encrypts the WMI traffic. InstallOpflex and UninstallOpflex use the
            // same pair of settings.
            connectionOptions.Impersonation = System.Management.ImpersonationLevel.Impersonate;
            connectionOptions.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
            ManagementScope scope = new System.Management.ManagementScope("\\\\" + targetIpAddress + "\\root\\CIMV2",
                                                                          connectionOptions);
            scope.Connect();

            Logger.Writeline("Connected to target");

            // The query has no WHERE clause, so the filtering happens on this side and the loop
            // visits services until it finds a match.
            ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Service");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

            foreach (ManagementObject manObj in searcher.Get())
            {
                // The third argument true makes the comparison ignore case.
                if (string.Compare(manObj["Name"].ToString(), "ApicHypervAgent", true) == 0)
                {
                    opflexState = (string)manObj["State"];
                    // A service that reports the State "Unknown" is treated as absent, so callers
                    // see only one not-installed value.
                    if (string.Compare(opflexState, "Unknown", true) == 0)
                    {
                        opflexState = "Not Installed";
                    }
                    Logger.Writeline("Running status: {0}", opflexState);
                    // Only the first matching service counts.
                    break;
                }
            }
            return opflexState;
        }

        /// <summary>
        /// Connects to the trimmed host name and turns any connection failure into an
        /// ArgumentException that carries the original message and HRESULT as text. It then walks
        /// the Win32_Product instances and, on the first one whose Name equals request.ProductName
        /// ignoring case, invokes the WMI method named by request.Operation with no arguments. A
        /// nonzero ReturnValue and any exception from that call are only logged, and the method
        /// returns normally. If no product matches, only log lines are written.
        /// </summary>
        public static void UninstallOpflex(InstallUninstallRequest request)
        {
            Logger.Writeline("{0} for ProductName: {1} MSI Location: {2} on HostServer {3}", request.Operation, request.ProductName, request.SourceFileNameWithPath, request.HostName_OR_Address);

            //build connection objects
            ConnectionOptions conn = new System.Management.ConnectionOptions();
            conn.Impersonation = System.Management.ImpersonationLevel.Impersonate;
            conn.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;

            // Trim removes surrounding blanks from the host field so that they do not end up
            // inside the UNC-style scope path.
            string connectionPath = "\\\\" + request.HostName_OR_Address.Trim() + "\\root\\CIMV2";
            ManagementScope scope = new System.Management.ManagementScope(connectionPath, conn);

            //connect to WMI
            try
            {
                scope.Connect();
            }
            catch (UnauthorizedAccessException unAuthExc)
            {
                String errorMessage = String.Format("Server {0} Access denied or timeout expired. \n Check if username, password  and domain are correct and if user is a member of domain Administrators group. \nException Message: {2} HRESULT COED: {3} \nFulle Exception Details: {4} \n",
                request.HostName_OR_Address, request.HostName_OR_Address, unAuthExc.Message, unAuthExc.HResult, unAuthExc);
                // The original exception is folded into the message text and is not attached as
                // InnerException.
                throw new ArgumentException(errorMessage);
            }
            catch (Exception e)
            {
                String errorMessage = String.Format("Server {0} does not exists or access denied. {2}Check host name {1} and configure firewall options. {2}Exception Message: {3} HRESULT COED: {4} {2}Fulle Exception Details: {5} {2}",
                request.HostName_OR_Address, request.HostName_OR_Address, "\n", e.Message, e.HResult, e);
                throw new ArgumentException(errorMessage);
            }

            Logger.Writeline("Connected to target {0}", request.HostName_OR_Address);

            // Win32_Product holds the products installed through Windows Installer on the target,
            // one instance for each product.
            ManagementPath ip = new System.Management.ManagementPath("Win32_Product");
            ManagementClass manCls = new System.Management.ManagementClass(scope, ip, new ObjectGetOptions());

            string productPkgFullName = OPFLEX_MSI_TARGET_DIR + OPFLEX_MSI_NAME;

            try
            {
                Logger.Writeline("Doing Uninstall Operation: {0} for Product Name: {1}", request.Operation, request.ProductName);
                foreach (ManagementObject manObj in manCls.GetInstances())
                {
                    String pn = manObj.GetPropertyValue("Name").ToString();
                    Logger.Writeline("Product Name: {0} Looking For {1}", pn, request.ProductName);
                    // The match ignores case, so a request with the product name in different
                    // casing still finds the product.
                    if (String.Compare(pn, request.ProductName, true) == 0) //IgnoreCase compare
                    {
                        Logger.Writeline("Match Found Doing Uninstall for Product Name: {0}", pn);
                        ManagementBaseObject uninstResult = null;

                        try
                        {
                            //doUninstall operation...
                            uninstResult = manObj.InvokeMethod(request.Operation, null, null);

                            if (uninstResult != null)
                            {
                                String retVal = uninstResult["ReturnValue"].ToString();
                                // Windows Installer methods return 0 on success. Any other code is
                                // logged but neither thrown nor returned.
                                if (retVal != "0")
                                {
                                    Logger.Writeline("Failed to Run: Operation: {0} on product {1} ReturnValue: {2}", request.Operation, request.ProductName, retVal);
                                }
                            }
                            // The loop stops after the first matching product whether or not the
                            // call succeeded, so a duplicate product name is never touched.
                            break; //For successful operation.
                        }
                        catch (Exception ex)
                        {
                            Logger.Writeline("Failed to Run: Operation: {0} on product {1}", request.Operation, request.ProductName);
                            Logger.Writeline("Exception Message: {0} Hresult: {1} ", ex.Message, ex.HResult);
                            Logger.Writeline("Exception: {0}", ex.ToString());
                            break; //for some sort of failure.
                        }
                    }
                }
            }
            catch (ManagementException exWMI)
            {
                Logger.Writeline("Failed to Run: Operation: {0} on product {1}", request.Operation, request.ProductName);
                Logger.Writeline("Exception Message: {0} Hresult: {1} ", exWMI.Message, exWMI.HResult);
                Logger.Writeline("Exception: {0}", exWMI.ToString());
            }
        }

        /// <summary>
        /// The order matters. CopyFile places the MSI in the root of the target's C: drive through
        /// c$, and only then is the static Win32_Product.Install method pointed at that local path.
        /// CopyFile gives no result back, so a failed copy shows up later, if at all, through the
        /// Install return code. A nonzero code throws InvalidProgramException naming the host.
        /// </summary>
        public static void InstallOpflex(string targetIpAddress)
        {
            Logger.Writeline("Copying Opflex agent to {0}", targetIpAddress);
            // The MSI has to sit in the same folder as this assembly, because that is where it is
            // copied from.
            string filePath = Path.Combine(AssemblyDirectory, OPFLEX_MSI_NAME);
            CopyFile(targetIpAddress, filePath);
            Logger.Writeline("Installing opflex agent on {0}", targetIpAddress);
            ConnectionOptions connectionOptions = new System.Management.ConnectionOptions();
            connectionOptions.Impersonation = System.Management.ImpersonationLevel.Impersonate;
            connectionOptions.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
            ManagementScope scope = new System.Management.ManagementScope("\\\\" + targetIpAddress + "\\root\\CIMV2", connectionOptions);

            scope.Connect();

            Logger.Writeline("Connected to target");
            ManagementPath path = new System.Management.ManagementPath("Win32_Product");

            // Install is a static method of the class, so it is invoked on the ManagementClass
            // itself and not on an instance.
            ManagementClass productClass = new System.Management.ManagementClass(scope, path, null);
            ManagementBaseObject inParams = productClass.GetMethodParameters("Install");

            Logger.Writeline("Received Method params");

            // AllUsers true installs the package for every user. An empty Options string passes no
            // extra installer properties.
            inParams["AllUsers"] = true;
            inParams["Options"] = string.Empty;
            inParams["PackageLocation"] = OPFLEX_MSI_TARGET_DIR + OPFLEX_MSI_NAME;
            Logger.Writeline("MSI Name: {0}", inParams["PackageLocation"]);

            ManagementBaseObject results = productClass.InvokeMethod("Install", inParams, null);
            // ReturnValue comes back as a number and is compared as text, so only "0" counts as
            // success.
            string ret = results["ReturnValue"].ToString();
            Logger.Writeline("Opflex installation result {0}", ret);
            if (ret != "0")
            {
                string msg = string.Format("Opflex installation failed on {0}", targetIpAddress);
                Logger.Writeline(msg);
                throw new InvalidProgramException(msg);
            }
        }

        /// <summary>
        /// Copies a local file into the root of \\target\c$ by running cmd's copy command hidden,
        /// and blocks until the command finishes. Uri.CheckHostName accepts DNS names and IPv4 or
        /// IPv6 literals. Anything else is logged and the method returns without copying. The
        /// command's exit code is not read.
        /// </summary>
        private static void CopyFile(string targetMachine, string filePath)
        {
            if (Uri.CheckHostName(targetMachine) == UriHostNameType.Unknown)
            {
                Logger.Writeline("Invalid target machine name {0}", targetMachine);
                return;
            }
            System.Diagnostics.Process process2 = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo process2StartInfo = new System.Diagnostics.ProcessStartInfo();
            process2StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            process2StartInfo.FileName = "cmd.exe";
            process2StartInfo.Arguments = "/C copy /Y " + '"' + filePath + '"' + " " + "\\\\" + targetMachine + "\\" + "c$" + "\\";
            process2.StartInfo = process2StartInfo;
            Logger.Writeline("Arg: {0}", process2StartInfo.Arguments);
            process2.Start();
            // Waiting here means the file is in place before InstallOpflex asks the target to
            // install it.
            process2.WaitForExit();
        }

        /// <summary>
        /// These caches start empty. Each Load method replaces its cache on every call, and the Get
        /// methods return whatever was stored last.
        /// </summary>
        private static string CitrixTenantConfig = string.Empty;
        private static string CitrixAsaTenantConfig = string.Empty;
        private static string F5TenantConfig = string.Empty;


        public static string GetCitrixTenantConfig()
        {
            return CitrixTenantConfig;
        }

        public static string GetCitrixAsaTenantConfig()
        {
            return CitrixAsaTenantConfig;
        }

        public static string GetF5TenantConfig()
        {
            return F5TenantConfig;
        }
        /// <summary>
        /// Reads the whole file next to the assembly, logs its full contents, caches the text and
        /// returns it. If the file is missing, File.ReadAllText throws and the cache keeps its
        /// previous value.
        /// </summary>
        public static string LoadCitrixTenantConfig()
        {
            var fileName = Path.Combine(AssemblyDirectory, "CitrixTenantConfig.xml");
            Logger.Writeline(string.Format("Loading Citirx tenant config file  {0}", fileName));
            var config = File.ReadAllText(fileName);
            Logger.Writeline(config);
            CitrixTenantConfig = config;
            return config;
        }

        /// <summary>
        /// Works the same way as LoadCitrixTenantConfig, but for the ASA file and its own cache.
        /// </summary>
        public static string LoadCitrixAsaTenantConfig()
        {
            var fileName = Path.Combine(AssemblyDirectory, "CitrixAsaTenantConfig.xml");
            Logger.Writeline(string.Format("Loading Citirx ASA tenant config file  {0}", fileName));
            var config = File.ReadAllText(fileName);
            Logger.Writeline(config);
            CitrixAsaTenantConfig = config;
            return config;
        }

        /// <summary>
        /// Works the same way as LoadCitrixTenantConfig, but for the F5 file and its own cache.
        /// </summary>
        public static string LoadF5TenantConfig()
        {
            var fileName = Path.Combine(AssemblyDirectory, "F5TenantConfig.xml");
            Logger.Writeline(string.Format("Loading F5 tenant config file  {0}", fileName));
            var config = File.ReadAllText(fileName);
            Logger.Writeline(config);
            F5TenantConfig = config;
            return config;
        }

        /// <summary>
        /// Builds the configuration in memory and does not read any file. It adds one logical
        /// switch to LogicalSwsToAdd, a second object with the same values to LogicalSwExtsToAdd,
        /// and one VM network with a single IP pool to VmNetworksToAdd. The three parameters appear
        /// only in the switch descriptions, and every other value comes from Abbreviation.
        /// </summary>
        public static SCVMMConfigUpdate LoadApicVMMInfraConfig(string vmmdomainName = "", string vmmCtrlrName = "", string cloudName = "")
        {
            var config = new SCVMMConfigUpdate();

            var logicsw = new SCVMMLogicalSwitchConfig();
            logicsw.Name = string.Format("{0}", Abbreviation.PREFIX_LogicalSwitch);
            logicsw.LacpModeEnable = SCVMMLacpMode.Active;
            logicsw.vmmDomName = string.Empty;
            // The description format receives its arguments in a fixed order: domain name first,
            // then controller, then cloud.
            logicsw.Description = string.Format(Abbreviation.PREFIX_LogicalSwitch_Description, vmmdomainName, vmmCtrlrName, cloudName);
            logicsw.Id = string.Format("{0}", Abbreviation.PREFIX_LogicalSwitch_Id);
            logicsw.uplinkProfileName = Abbreviation.PREFIX_uplinkProfileName;
            config.LogicalSwsToAdd.Add(logicsw);

            // A separate object with the same settings is used, so changing the entry in one list
            // does not change the entry in the other.
            var logicswext = new SCVMMLogicalSwitchConfig();
            logicswext.Name = string.Format("{0}", Abbreviation.PREFIX_LogicalSwitch);
            logicswext.vmmDomName = string.Empty;
            logicswext.Description = string.Format(Abbreviation.PREFIX_LogicalSwitch_Description, vmmdomainName, vmmCtrlrName, cloudName);
            logicswext.Id = string.Format("{0}", Abbreviation.PREFIX_LogicalSwitch_Id);
            logicswext.uplinkProfileName = Abbreviation.PREFIX_uplinkProfileName;
            logicswext.LacpModeEnable = SCVMMLacpMode.Active;
            config.LogicalSwExtsToAdd.Add(logicswext);

            var vmnet = new SCVMMVmNetworkConfig();
            vmnet.Name = Abbreviation.PREFIX_InfraVMNetwork;
            vmnet.AnyCastIP = Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP;
            vmnet.epgDelimiter = Abbreviation.PREFIX_InfraVMNetwork_Separator_v1;
            vmnet.ParentLogicalNetwork = Abbreviation.PREFIX_LogicalNetwork;
            vmnet.DisplayName = string.Empty;
            vmnet.Cloud = string.Empty;
            vmnet.vmmDomName = string.Empty;
            vmnet.EncapId = Abbreviation.PREFIX_InfraVMNetwork_EncapId;
            vmnet.EncapType = Abbreviation.PREFIX_InfraVMNetwork_EncapType;
            vmnet.IpPools = new List<SCVMMIPPool>();
            var ippool = new SCVMMIPPool();
            ippool.Name = Abbreviation.ipPool_Name;
            ippool.IpSubnetAddr = Abbreviation.ipPool_IpSubnetAddr;
            ippool.IpSubnetMask = Abbreviation.ipPool_IpSubnetMask;
            ippool.DefaultGateway = Abbreviation.ipPool_DefaultGateway;
            // The chained assignment sets all three fields to the empty string. The next line does
            // the same for the four DNS and WINS fields.
            ippool.StartIp = ippool.EndIp = ippool.ACIPoolName = string.Empty;
            ippool.DnsServers = ippool.WinsServers = ippool.DnsSuffix = ippool.dnsSearchSuffix = string.Empty;
            vmnet.IpPools.Add(ippool);
            config.VmNetworksToAdd.Add(vmnet);
            return config;
        }

        /// <summary>
        /// Parses the XML text as an fvTenant through XmlDeserializeFromString. Any failure is
        /// logged with its details and then thrown again to the caller.
        /// </summary>
        public static fvTenant DeserializeConfig(string config)
        {
            fvTenant fvt = null;
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(fvTenant));
                fvt = XmlDeserializeFromString<fvTenant>(config);
            }
            catch (Exception e)
            {
                Logger.Writeline("Failed to deserialize string with exception {0}", e);
                throw e;
            }
            return fvt;
        }
        //-------------------------------------------Json deserialize--------------
        public static T JsonDeserializeFromString<T>(string objectData)
        {
            // Uses JavaScriptSerializer with its default settings to map the JSON members onto T's
            // public properties.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<T>(objectData);
        }
        //----------------------------------Xml deserialize----------------
        public static T XmlDeserializeFromString<T>(string objectData)
        {
            // The cast to T cannot fail, because the non-generic overload builds its serializer
            // for typeof(T).
            return (T)XmlDeserializeFromString(objectData, typeof(T));
        }

        /// <summary>
        /// Builds a new XmlSerializer for the requested type on every call. DTDs are ignored and
        /// the resolver is null, so the reader fetches no external resources. The using blocks
        /// close both readers even when Deserialize throws.
        /// </summary>
        public static object XmlDeserializeFromString(string objectData, Type type)
        {
            var serializer = new XmlSerializer(type);
            object result;

            using (TextReader reader = new StringReader(objectData))
            using (XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                result = serializer.Deserialize(xmlReader);
            }

            return result;
        }

        /// <summary>
        /// Turns "subscription/account" into "account_subscription". For example, "s1/acct1" gives
        /// "acct1_s1". Text that ParseAccountInfo rejects gives an empty string.
        /// </summary>
        public static string GetSCUserRole(string comboString)
        {
            string accountname = string.Empty, subscription = string.Empty;
            string role = string.Empty;
            if (!ParseAccountInfo(comboString, out accountname, out subscription))
            {
                Logger.Writeline(string.Format("Failed to parse account info {0}", comboString));
                return string.Empty;
            }
            role = accountname + "_" + subscription;
            return role;
        }

        /// <summary>
        /// Builds the reverse of what ParseEpgDn takes apart. Tenant "T1", profile "A" and EPG "E"
        /// give "uni/tn-T1/ap-A/epg-E".
        /// </summary>
        public static string GetEpgDn(string tenant, string apName, string epgName)
        {
            return "uni/tn-" + tenant + "/ap-" + apName + "/epg-" + epgName;
        }

        //private method to get WindowsPrincipal's identity.
        private string GetIdentity()
        {
            AppDomain.CurrentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
            System.Security.Principal.WindowsPrincipal newPrincipal =
            Thread.CurrentPrincipal as System.Security.Principal.WindowsPrincipal;
            return newPrincipal.Identity.Name;
        }

        /// <summary>
        /// "uni/vmmp-Microsoft/dom-D1/ctrlr-C1" splits into ["D1", "C1"], because the empty entry
        /// before the first marker is dropped. Input without both markers throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static void GetDomNameFromVmmCtrlrP(string vmmCtrlrPdn, out string domName, out string ctrlrName)
        {
            string[] delim = { "uni/vmmp-Microsoft/dom-", "/ctrlr-" };
            var tokens = vmmCtrlrPdn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            domName = tokens[0];
            ctrlrName = tokens[1];
        }

        /// <summary>
        /// "uni/vmmp-Microsoft/dom-[D1]" gives "D1". Text containing neither marker also gives a
        /// single token, so it comes back whole. Any text after "]" makes a second token, and the
        /// result is then empty.
        /// </summary>
        public static void GetDomNameFromDomDn(string domDn, out string domName)
        {
            string[] delim = { "uni/vmmp-Microsoft/dom-[", "]" };
            var tokens = domDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Count() == 1)
            {
                domName = tokens[0];
                return;
            }
            else
            {
                domName = string.Empty;
            }
        }

        public static void GetVmmCtrlrNameFromConnectionString(string connectionString, out string ctrlrName)
        {
            string[] delim = { "|VMMCTRLR=", "|HOSTORIP=" };
            var tokens = connectionString.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Count() == 3)
            {
                ctrlrName = tokens[1]; //this has the VMMCTRLR
                return;
            }
            else
            {
                ctrlrName = string.Empty;
            }
        }

        public static string GetBDFromSubnetDn(string dn)
        {
            string[] delim = { "/BD-", "/subnet-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        /// <summary>
        /// "uni/tn-T/out-L1/instP-E" gives "L1". With fewer than two tokens the result is empty.
        /// </summary>
        public static string GetL3ExtName(string dn)
        {
            string[] delim = { "/out-", "/instP-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                return tokens[1];
            }
            return string.Empty;
        }

        /// <summary>
        /// "uni/tn-T/out-L1/rsectx" gives "L1", because the empty text after "/rsectx" is dropped.
        /// </summary>
        public static string GetL3ExtNameFromRsECtx(string dn)
        {
            string[] delim = { "/out-", "/rsectx" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                return tokens[1];
            }
            return string.Empty;
        }

        /// <summary>
        /// "uni/tn-T/BD-B1/rsctx" gives "B1". Without "/BD-" the result is empty.
        /// </summary>
        public static string GetBDFromRsCtx(string dn)
        {
            string[] delim = { "/BD-", "/rsctx" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length >= 2)
            {
                return tokens[1];
            }
            return string.Empty;
        }

        public static bool ParseVipRange(string range, out string start, out string end)
        {
            string[] delim = { "-" }; //10.56.184.2-10.56.184.3
            start = string.Empty; end = string.Empty;
            var tokens = range.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                return false;
            }
            start = tokens[0].Trim();
            IPAddress address;
            if (IPAddress.TryParse(start, out address) == false)
            {
                return false;
            }

            end = tokens[1].Trim();
            if (IPAddress.TryParse(end, out address) == false)
            {
                return false;
            }
            return true;
        }

        public static void SplitSubnetAndMask(string val, out string subnet, out string mask)
        {
            string[] delim = { "/" }; //10.56.184.0/24
            var tokens = val.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            subnet = string.Empty;
            mask = string.Empty;
            if (tokens.Length >= 1)
            {
                subnet = tokens[0];
            }
            if (tokens.Length >= 2)
            {
                mask = tokens[1];
            }
        }


        //uni/tn-TestVIPSubNets:TestVIPSubNets/ap-TestVIPSubNets
        public static string GetSvcDeviceName(string epgPKey, out string tenantName)
        {
            // "uni/tn-T1:Dev1/ap-A" splits into ["T1", "Dev1", "A"], so the tenant comes first and
            // the device name second. Input without ":" returns the profile name in place of a
            // device name.
            string[] delim = { "uni/tn-", ":", "/ap-" };
            var tokens = epgPKey.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = string.Empty;
            if (tokens.Length >= 1)
            {
                tenantName = tokens[0];
            }

            if (tokens.Length >= 2)
            {
                return tokens[1];
            }
            return string.Empty;
        }

        /// <summary>
        /// The markers are built from the given tenant and device. With tenant T and device D,
        /// "uni/epp/fv-[uni/ldev-[uni/tn-T/lDevVip-D]-ctx-[uni/tn-T/ctx-C]-bd-[uni/tn-T/BD-B]]"
        /// gives ctx "C" and bd "B". If the tenant or device does not match the DN, the first
        /// marker is not found and ctx receives the whole DN.
        /// </summary>
        public static void GetSvcDeviceBdAndCtx(string eppDn, string tenantName, string deviceName, out string bd, out string ctx)
        {
            string token1 = "uni/epp/fv-[uni/ldev-[uni/tn-" + tenantName + "/lDevVip-" + deviceName + "]-ctx-[uni/tn-" + tenantName + "/ctx-";
            string token2 = "]-bd-[uni/tn-" + tenantName + "/BD-";
            string token3 = "]]";

            Logger.Writeline("Token1 {0}, Token 2 {1}, Token 3 {2}", token1, token2, token3);
            string[] delim = { token1, token2, token3 };
            var tokens = eppDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            ctx = bd = string.Empty;
            if (tokens.Length >= 1)
            {
                ctx = tokens[0];
            }

            if (tokens.Length >= 2)
            {
                bd = tokens[1];
            }
        }

        /// <summary>
        /// The "/Orchs-" and "/srvc-" markers push any suffix into tokens after the third, so
        /// "uni/tn-T/ap-A/epg-E/Orchs-X" still gives T, A and E. It returns true only when all
        /// three values are filled. Otherwise the outs stay empty and the result is false.
        /// </summary>
        public static bool ParseEpgDn(string epgDn, out string tenantName, out string apName, out string epgName)
        {
            tenantName = string.Empty; apName = string.Empty; epgName = string.Empty;
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/Orchs-", "/srvc-" };
            var tokens = epgDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Count() >= 3)
            {
                tenantName = tokens[0];
                apName = tokens[1];
                epgName = tokens[2];
            }
            
            if (!(string.IsNullOrEmpty(tenantName) || string.IsNullOrEmpty(apName) || string.IsNullOrEmpty(epgName)))
            {
                return true;
            }
            return false;
        }

        public static string GetEpgDnFromSubnet(string subnet)
        {
            //uni/tn-ACIAdmin/ap-Ops_Ap/epg-OrchVlan/subnet-[203.0.113.1/24] 
            string[] delim = { "/subnet-" };
            // The text before "/subnet-" is returned, so a bridge-domain subnet such as
            // "uni/tn-T/BD-B/subnet-[x]" gives "uni/tn-T/BD-B". Input without the marker gives an
            // empty string.
            var tokens = subnet.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                return string.Empty;
            }
            return tokens[0];
        }

        //uni/tn-common/ap-common/cep-00-22-0d-1f-50-4b/snaf-ip-10.16.1.12/inst-igmp-comnsn/discsrc-igmp/cepNetCfgPol-[uni/tn-ACIAdmin/ap-OpsDefaults/epg-Ops_Web/subnet-[10.252.1.1/24]]/igmpIfP
        public static string GetSubnetDnFromCepNetCfgPol(string cepNetCfgPol_Dn)
        {
            string[] delim = { "/cepNetCfgPol-" };
            // Returns the text before the first "/cepNetCfgPol-", which is the DN of the object
            // holding the policy. Input without that marker gives an empty string.
            var tokens = cepNetCfgPol_Dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                return string.Empty;
            }
            return tokens[0];
        }


        public static bool ParseAccountInfo(string description, out string accountName, out string subscription)
        {
            accountName = string.Empty; subscription = string.Empty;
            char[] delim = { '/' };
            // This split keeps empty entries, so "/acct" gives an empty subscription and the
            // result is false. The subscription comes first and the account second: "s1/acct1/x"
            // gives s1 and acct1, and the extra segment is ignored.
            string[] tokens = description.Split(delim);
            if (tokens.Length < 2)
            {
                return false;
            }
            subscription = tokens[0];
            accountName = tokens[1];

            if (!(string.IsNullOrEmpty(accountName) || string.IsNullOrEmpty(subscription)))
            {
                return true;
            }

            return false;
        }

        public static void ParseRsPathEp(string dn, string topoDn, out string tenantName, out string apName, out string epgName, out string macAddress, out string topoName)
        {
            //uni/tn-ACIAdmin/ap-default/epg-default/cep-000C29059E75/rscEpToPathEp-[topology/pod-1/paths-1001/pathep-[eth1/17]]/protpaths-1001-1002/pathep-[DELL_VEP]
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/cep-", "/rscEpToPathEp-" };
            // The tokens are tenant, profile, EPG, MAC and then the path text, which is not used.
            // A DN without the "/cep-" part throws IndexOutOfRangeException.
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            apName = tokens[1];
            epgName = tokens[2];
            macAddress = tokens[3];

            //["topology/pod-1/paths-101/pathep-[ifc_s-1101-to-2003_e-4_v-retail]",
            string[] delim2 = { "topology/pod-", "/paths-", "/pathep-", "/protpaths-" };
            // "topology/pod-1/paths-101/pathep-[eth1/17]" gives ["1", "101", "[eth1/17]"], so
            // topoName is "Pod-1/Leaf-101/Port-[eth1/17]" with the brackets kept. A protpaths DN
            // gives "Leaf-1001-1002" for the pair of nodes.
            tokens = topoDn.Split(delim2, StringSplitOptions.RemoveEmptyEntries);
            topoName = "Pod-" + tokens[0] + "/Leaf-" + tokens[1] + "/Port-" + tokens[2];
        }

        //uni/tn-ACIAdmin/BD-ACIAdmin_Retail_Ext_BD 
        public static void ParseRsBdDn(string dn, out string tenantName, out string bdName)
        {
            // The empty defaults are overwritten straight away. "uni/tn-T/BD-B" gives T and B, and
            // a DN without "/BD-" throws IndexOutOfRangeException.
            tenantName = string.Empty; bdName = string.Empty;
            string[] delim = { "uni/tn-", "/BD-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            bdName = tokens[1];
        }

        //uni/tn-UTENANT_ADMIN/ctx-dev1_context
        public static void ParseFvCtxDn(string dn, out string tenantName, out string ctxName)
        {
            // "uni/tn-T/ctx-C" gives T and C. A DN without "/ctx-" throws
            // IndexOutOfRangeException.
            tenantName = string.Empty; ctxName = string.Empty;
            string[] delim = { "uni/tn-", "/ctx-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            ctxName = tokens[1];
        }

        public static void ParseProvContract(string dn, out string epg, out string ap)
        {
            // There is no tenant marker, so token 0 is the unused "uni/tn-T" prefix.
            // "uni/tn-T/ap-A/epg-E/rsprov-C" gives ap "A" and epg "E". Note that the out
            // parameters come in the order epg, then ap.
            string[] delim = { "/ap-", "/epg-", "/rsprov-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            ap = tokens[1];
            epg = tokens[2];
        }

        public static string GetContractFromDn(string tDn)
        {
            // "uni/tn-T/brc-C" gives "C". A DN without "/brc-" throws IndexOutOfRangeException.
            string[] delim = { "/brc-" };
            var tokens = tDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        public static string GetTenantFromContractDn(string tDn)
        {
            // "uni/tn-T/brc-C" gives "T". A DN without "uni/tn-" returns the whole text before
            // "/brc-".
            string[] delim = { "uni/tn-", "/brc-" };
            var tokens = tDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[0];
        }

        public static string GetContractFromRtProv(string dn)
        {
            //vzBrCP, vzBrCPVzRtCons, vzRtProv, vzRtCons
            string[] delim = { "/brc-", "/rtfvProv-" };
            // "uni/tn-T/brc-C/rtfvProv-[...]" gives "C".
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        //uni/tn-GUI_VIP_SG100/AbsGraph-ACIAdmin_VIP_sg
        public static string GetAbsGraphNamefromGraphDefDn(string graphDn)
        {
            // "uni/tn-T/AbsGraph-G" gives ["T", "G"], so the result is "G".
            string[] delim = { "uni/tn-", "/AbsGraph-" };
            var tokens = graphDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        public static void ParseConsIf(string dn, out string tenantName, out string epg, out string ap)
        {
            // "uni/tn-T/ap-A/epg-E/rsconsIf-I" gives T, A and E, and the interface name is
            // dropped.
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/rsconsIf-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            ap = tokens[1];
            epg = tokens[2];
        }

        public static void ParseLocalConsIf(string dn, out string tenantName, out string epg, out string ap)
        {
            // Split tries the markers in the order listed at each position, so "/ap-" and "/epg-"
            // win over the plain "/". The trailing segment after the EPG is cut off, and so is any
            // part of a name after a "/".
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            ap = tokens[1];
            epg = tokens[2];
        }

        public static string GetEpgRnFromDn(string dn)
        {
            string[] delim = { "uni/tn-", "/ap-", "/epg-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three tokens are required. A suffix that is not a marker stays attached:
            // "uni/tn-T/ap-A/epg-E/cep-M" returns "E/cep-M".
            if (tokens.Count() != 3)
            {
                return string.Empty;
            }
            return tokens[2];
        }

        public static string GetApRnFromEpgDn(string dn)
        {
            string[] delim = { "uni/tn-", "/ap-", "/epg-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            // "uni/tn-T/ap-A/epg-E" gives "A".
            return tokens[1];
        }
        //"uni/tn-ACIAdmin/ap-Ops_Ap/epg-OrchVlan" string
        public static string GetEpgFromDn(string dn, string localTenant)
        {
            // With localTenant "T", "uni/tn-T/ap-A/epg-E" gives "A-E", and the same DN under
            // tenant "U" gives "U-A-E". The tenant comparison is case-sensitive.
            string[] delim = { "uni/tn-", "/ap-", "/epg-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens[0] == localTenant)
            {
                return tokens[1] + "-" + tokens[2];
            }
            return tokens[0] + "-" + tokens[1] + "-" + tokens[2];
        }
        //uni/tn-Retail102/ap-A0_Answer102/epg-EPG_2Retail102/Orchs-LB1-C-868
        public static string GetEpgDnFromFvOrchsInfo(string dn)
        {
            // Returns the text before "/Orchs-", or the whole DN when the marker is absent.
            string[] delim = { "/Orchs-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[0];
        }

        //uni/tn-tenant1/ap-default/epg-default/cep-00-22-0D-1F-50-4B
        public static string GetEpgDnFromCEpDn(string dn)
        {
            // Returns the text before "/cep-", or the whole DN when the marker is absent.
            string[] delim = { "/cep-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[0];
        }

        //uni/tn-tenant1/ap-default/epg-default/cep-00-22-0D-1F-50-4B
        public static void ParseCEpDn(string dn, out string epgName, out string apName, out string tenantName)
        {
            // The defaults are overwritten at once. The outs come in the order epg, ap, tenant,
            // the reverse of the DN.
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/cep-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            epgName = string.Empty; apName = string.Empty; tenantName = string.Empty;
            epgName = tokens[2];
            apName = tokens[1];
            tenantName = tokens[0];
        }

        //uni/tn-ACIAdmin/ap-Orchestration/epg-Vlan_TenantAcitenant1_apSrvc/Orchs-Tenant1:ACITenant1-3322/srvc-plan-LBPlan /
        //uni/tn-ACIAdmin/ap-Orchestration/epg-Vlan_TenantAcitenant1_apSrvc/Orchs-Tenant1:ACITenant1-3322/srvc-plan-LBPlan2 
        public static string GetPlanNameFromSrvcDn(string dn)
        {
            // In the DNs shown, "plan-" has no slash before it, so only "/srvc-" matches and the
            // result keeps its prefix: ".../srvc-plan-LBPlan" gives "plan-LBPlan".
            string[] delim = { "/plan-", "/srvc-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        //target="uni/tn-ACIAdmin/ap-Orchestration/epg-Vlan_TenantAcitenant1_apSrvc/Orchs-Tenant1:ACITenant1-3322/srvc-plan-LBPlan"
        public static void ParseTenantACIPlanSrvc(string dn, out string tenantName, out string apName, out string epgName)
        {
            // This uses the same markers as ParseEpgDn but checks nothing, so a DN without "/epg-"
            // throws IndexOutOfRangeException.
            epgName = string.Empty; apName = string.Empty; tenantName = string.Empty;
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/Orchs-", "/srvc-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            apName = tokens[1];
            epgName = tokens[2];
        }

        //uni/tn-xyz1/svcs-ACIPool1
        public static void ParseTenantSrvcPool(string dn, out string tenantName, out string svcsPoolName)
        {
            // "uni/tn-T/svcs-P1" gives T and P1.
            tenantName = string.Empty; svcsPoolName = string.Empty;
            string[] delim = { "uni/tn-", "/svcs-" };
            var tokens = dn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tenantName = tokens[0];
            svcsPoolName = tokens[1];
        }

        /// <summary>
        /// The segments are read from the right, so the last one is always the EPG: "T/A/E" fills
        /// all three, "A/E" fills ap and epg, and "E" fills only epg. An empty string or more than
        /// three segments throws InvalidDataException.
        /// </summary>
        public static void GetEpgFromApiFormat(string apiFormat, out string epgName, out string apName, out string tenantName)
        {
            epgName = string.Empty; apName = string.Empty; tenantName = string.Empty;
            string[] delim = { "/" };
            var tokens = apiFormat.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 3)
            {
                epgName = tokens[2];
                apName = tokens[1];
                tenantName = tokens[0];
                return;
            }
            if (tokens.Length == 2)
            {
                epgName = tokens[1];
                apName = tokens[0];
                return;
            }
            if (tokens.Length == 1)
            {
                epgName = tokens[0];
                return;
            }
            throw new InvalidDataException(string.Format("Invalid string cannot parse epgName {0}", apiFormat));
        }

        public static string GetVmmDomFromPlandn(string planDn)
        {
            // The markers are lowercase and matched case-sensitively.
            // "uni/vmmp-Microsoft/dom-D1/orchs-X" gives "D1".
            string[] delim = { "/dom-", "/orchs-" };
            var tokens = planDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        //non-Orchestrated filter entries
        public static string GetFilterNameFromEntry(string entryDn)
        {
            // "uni/tn-T/flt-F/e-E" gives "F".
            string[] delim = { "/flt-", "/e-" };
            var tokens = entryDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        //uni/tn-ACIAdmin/brc-ACIAdmin_Retail_Ext_Con/subj-ACIAdmin_Retail_Ext_Subj        
        public static string GetContractFromSub(string subDn)
        {
            // "uni/tn-T/brc-C/subj-S" gives "C".
            string[] delim = { "/brc-", "/subj-" };
            var tokens = subDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            return tokens[1];
        }

        public static void ParseLBConfigDn(string lbcDn, out string tnName, out string apName, out string epgName, out string lbcName)
        {
            string[] delim = { "uni/tn-", "/ap-", "/epg-", "/Orchs-", "/LBCfg-" };
            // When an "/LBCfg-" part is present there are five tokens, and the fifth is the config
            // name, since the fourth is the Orchs value. Otherwise lbcName is empty. Fewer than
            // three tokens throws IndexOutOfRangeException.
            var tokens = lbcDn.Split(delim, StringSplitOptions.RemoveEmptyEntries);
            tnName = tokens[0]; apName = tokens[1]; epgName = tokens[2];
            if (tokens.Length == 5)
            {
                lbcName = tokens[4];
                return;
            }
            lbcName = string.Empty;
        }
        //uni/tn-ACIAdmin/ap-Default_Ap           
        public static bool AllConsAndProvInAppDefault(imdataVzBrCPVzRtCons[] consumers, imdataVzRtProv[] providers)
        {
            Logger.Writeline("Checking consumers...");
            // Null or empty arrays count as passing, so two nulls give true. The check is a
            // case-sensitive substring match on "/ap-default/" and stops at the first consumer or
            // provider outside that profile.
            if (consumers != null && consumers.Length > 0)
            {
                foreach (imdataVzBrCPVzRtCons con in consumers)
                {
                    if (!con.tDn.Contains("/ap-default/"))
                    {
                        return false;
                    }
                }
            }

            Logger.Writeline("Checking Providers...");
            if (providers != null && providers.Length > 0)
            {
                foreach (imdataVzRtProv p in providers)
                {
                    if (!p.tDn.Contains("/ap-default/"))
                    {
                        return false;
                    }
                }
            }

            Logger.Writeline("Verification finished");
            return true;
        }

        /// <summary>
        /// Every space becomes "/", including spaces inside names: "uni tn-T ap-A" gives
        /// "uni/tn-T/ap-A".
        /// </summary>
        public static string DecodeDn(string dn)
        {
            //replace spaces with a /
            return dn.Replace(' ', '/');
        }

        public static string GetNumericPortValue(string port)
        {
            // The name is lowercased before the lookup, so "HTTPS" gives "443". Unknown values,
            // including numbers such as "8080", are returned unchanged in their original case. A
            // null port throws.
            switch (port.ToLower())
            {
                case "ftpdata":
                    {
                        return "20";
                    }
                case "smtp":
                    {
                        return "25";
                    }
                case "dns":
                    {
                        return "53";
                    }
                case "http":
                    {
                        return "80";
                    }
                case "pop3":
                    {
                        return "110";
                    }
                case "https":
                    {
                        return "443";
                    }
                case "rtsp":
                    {
                        return "554";
                    }
                default:
                    {
                        return port;
                    }
            }
        }
    }
}
