/*
 * Drives a System Center Virtual Machine Manager (SCVMM) server through PowerShell to read and
 * change its networking objects: logical networks and their definitions, logical switches with
 * their uplink port profiles and switch extension, VM networks and subnets, static IP pools,
 * clouds, host groups, user roles and VM adapters. IfcProxyCore holds one PsHelper, which Init
 * creates. Nearly every method either builds a Command with bound parameters or concatenates a
 * script string, with inserted values quoted by AppendQuotes and the server chosen by GetSCVMMArg,
 * then passes it to that helper and inspects the objects it returns. Init must run before the
 * other instance methods, since they all go through the helper it creates. Higher-level flows such
 * as UpdateConfig, AddVmNetwork and RemoveVmNetwork call the lower builders in a fixed order,
 * creating parents before children and removing children before parents.
 */
using Calranex.ACI.APIC.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Api.Controllers;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.SystemCenter.VirtualMachineManager.Remoting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Security;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Management.Automation.Runspaces;

namespace Calranex.ACI.WAP.Api
{
    /// <summary>
    /// One instance talks to one VMM server. The server name, helper and encapsulation chosen in
    /// Init are reused by every later call, so working against another server means calling Init
    /// again or using a second instance.
    /// </summary>
    public class IfcProxyCore
    {

        /// <summary>
        /// Created in Init. Every query and change goes through it, so instance methods that use it
        /// fail if Init has not run; GetVMMServerInfo is the one method that checks for null first.
        /// </summary>
        private PsHelper psHelper = null;

        private String vmmStampId = null;

        /// <summary>
        /// Encapsulation chosen at Init, VLAN by default. It decides the isolation flags of newly
        /// created logical networks, whether AddVmNetworkEx builds a VLAN-backed subnet, and
        /// whether UpdateLogicalNetworkDefinition adds a static pool. Per-network paths read
        /// SCVMMVmNetworkConfig.EncapType instead, so the two can differ within one call.
        /// </summary>
        private SCVMMEncapType encapsulation;

        /// <summary>
        /// Raised only by CheckAllowDynamicVlanOnVnic. While it is false,
        /// UpdateParentLogicalNetwork leaves out -AllowDynamicVlanOnVnic and
        /// SetLogicalNetworkDyanimicVlanOnVnic returns without doing anything.
        /// </summary>
        private bool AllowDynamicVlanOnVnic = false;

        /********Private Methods*******/

        private String GetSCVMMArg()
        {
            // -VMMServer is only added when PoliciesController reports more than one VMM server
            // and StandaloneVMMOnly is off; otherwise the cmdlets use their default connection.
            // The text starts and ends with a space, so callers that append it straight before
            // "-Name" or "|" still get separate tokens. Example: with two servers and stamp vmm1
            // the result is  -VMMServer "vmm1" followed by a space.
            if (!PoliciesController.StandaloneVMMOnly && PoliciesController.GetSCVMMCount() > 1)
            {
                return " -VMMServer " + AppendQuotes(vmmStampId) + " " ;
            }
            return "";
        }

        /*
         * Gets single psobject if only one object is returned from the collection 
         * else returns null
         * PoSh Exceptions are not converted to errors with proper error message, hence instead of checking 
         * Error or Count of Results we use this function. 
         */
        private PSObject GetSingleObj(Collection<PSObject> psObjColl)
        {
            // Returns null for zero matches, for more than one match and for a null first element
            // alike, so the caller cannot tell a missing object from an ambiguous one.
            if (psObjColl == null || psObjColl.Count != 1 || psObjColl[0] == null)
            {
                return null;
            }
            return psObjColl[0];
        }
        /********Public Methods to be exposed*******/
        // Constructor
        public IfcProxyCore()
        {
        }

        /* Method to initialize VMM Connection and also sets encapsulation for fabric */
        public void Init(string vmmStamp, SCVMMEncapType encap = SCVMMEncapType.VLAN)
        {
            if (String.IsNullOrEmpty(vmmStamp))
            {
                vmmStampId = "127.0.0.1";
            }
            else
            {
                vmmStampId = vmmStamp;
            }

            // A new helper on every Init call, so calling Init again replaces the previous helper
            // and server for all later calls.
            psHelper = new PsHelper();
            psHelper.Init(vmmStampId);
            // Encapsulation is stored after the helper is ready; it only affects builders that are
            // called later.
            encapsulation = encap;
        }

        public static string GetUplinkPortProfileName(string name)
        {
            // The profile name is the prefix constant, the separator constant and the domain name
            // joined in that order. AddLogicalSwitch, UpdateLogicalNetworkDefinition,
            // RemoveUplinkPortProfile, RemoveVmNetwork and the express script all derive it here,
            // so one domain always maps to the same profile name.
            return (Abbreviation.PREFIX_uplinkProfileName + Abbreviation.PREFIX_uplinkProfileName_Separator + name);
        }

        public static string AppendQuotes(string value)
        {
            // Produces a PowerShell double-quoted literal. Backticks are doubled first so the
            // escapes added afterwards are not escaped again. Straight and typographic double
            // quotes and the dollar sign then get a backtick, so the value stays one literal
            // instead of closing the string or expanding a variable. Null becomes "". Example:
            // a"b$c turns into "a`"b`$c".
            string escaped = (value ?? string.Empty)
                .Replace("`", "``")
                .Replace("\"", "`\"")
                .Replace("\u201C", "`\u201C")
                .Replace("\u201D", "`\u201D")
                .Replace("\u201E", "`\u201E")
                .Replace("$", "`$");
            return "\"" + escaped + "\"";
        }

        public void CheckAllowDynamicVlanOnVnic()
        {
            // Get-Member lists AllowDynamicVlanOnVnic only when logical network objects carry that
            // property, so exactly one result marks cmdlets that support it. With no logical
            // networks on the server the pipeline is empty and the flag stays false.
            string cmd = "Get-SCLogicalNetwork | Get-Member -Name AllowDynamicVlanOnVnic";
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);
            // The flag is only ever raised here, never cleared, so a later call that finds no such
            // property leaves an earlier true in place.
            if (psObjColl.Count == 1)
            {
                AllowDynamicVlanOnVnic = true;
                Logger.Writeline("SCVMM PowerShell Supports Logical Networks with AllowDynamicVlanOnVnic");
            }
        }

        public Cloud FindCloudById(Guid id)
        {
            return psHelper.FindCloudById(id);
        }

        public String GetInfraUserRoleByInfraNetworkName()
        {
            // The script returns the first VM network whose name starts with apicInfra, in the
            // order Get-SCVMNetwork yields them; the role name is then read from that object's
            // UserRole.
            string cmd = @"$VMNetworks = Get-SCVMNetwork;
                    foreach ($VMNetwork in $VMnetworks) {
                        if ($VMNetwork.Name.StartsWith('apicInfra')) {
                            return $VMNetwork;
                        }
                    }";
            return psHelper.GetVMNetworkByName(cmd).UserRole.ToString();
        }

        public Guid FindCloudIdForSubscription(string subscription)
        {
            return psHelper.FindCloudIdForSubscription(subscription);
        }

        /*
         * Method to populate Names of Switch/LogicalNetwork/VMNetworks on which to execute Get below query for efficiency purpose
         */
        public void PopulateItemsToQuery(SCVMMConfigUpdate configToQuery, HashSet<string> itemsToQuery)
        {
            // Names from all six lists land in one set, so a logical network, switch and VM
            // network sharing a name count once. The result has the shape that GetCurrentInventory
            // expects for itemsToQuery. Each list must be non-null, since foreach over null
            // throws.
            foreach (SCVMMLogicalNetworkConfig item in configToQuery.LogicalNwsToAdd)
            {
                if (!itemsToQuery.Contains(item.Name))
                {
                    itemsToQuery.Add(item.Name);
                }
            }
            foreach (SCVMMLogicalNetworkConfig item in configToQuery.LogicalNwsToRemove)
            {
                if (!itemsToQuery.Contains(item.Name))
                {
                    itemsToQuery.Add(item.Name);
                }
            }
            foreach (SCVMMLogicalSwitchConfig item in configToQuery.LogicalSwsToAdd)
            {
                if (!itemsToQuery.Contains(item.Name))
                {
                    itemsToQuery.Add(item.Name);
                }
            }
            foreach (SCVMMLogicalSwitchConfig item in configToQuery.LogicalSwsToRemove)
            {
                if (!itemsToQuery.Contains(item.Name))
                {
                    itemsToQuery.Add(item.Name);
                }
            }
            foreach (SCVMMVmNetworkConfig item in configToQuery.VmNetworksToAdd)
            {
                if (!itemsToQuery.Contains(item.Name))
                {
                    itemsToQuery.Add(item.Name);
                }
            }
            foreach (SCVMMVmNetworkConfig item in configToQuery.VmNetworksToRemove)
            {
                if (!itemsToQuery.Contains(item.Name))
                {
                    itemsToQuery.Add(item.Name);
                }
            }
        }

        /*
         * This is a hardcoded method to get the first logical switch name hence not usable in production code.
         */
        public bool GetSwitchInfo(ref string name, ref string ctrlrDn)
        {
            // Both values are reset first, so a false return comes with empty strings whether no
            // switch exists or the query throws.
            bool fSuccess = false;
            name = string.Empty;
            ctrlrDn = string.Empty;

            // Get the logical switches
            try
            {
                // Only the first switch returned is used, and its Description is handed back as
                // the controller DN.
                List<LogicalSwitch> lsList = psHelper.GetLogicalSwitches(" Get-SCLogicalSwitch " + GetSCVMMArg());
                foreach (LogicalSwitch logicalSwitch in lsList)
                {
                    name = logicalSwitch.Name;
                    ctrlrDn = logicalSwitch.Description;
                    fSuccess = true;
                    break; // Just get the first one
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate logical networks with exception {0}", ex);
            }

            return fSuccess;
        }

        public ServerConnection GetVMMServerInfo()
        {
            // Returns null rather than throwing when Init has not run. After Init it exposes the
            // helper's connection object cast to ServerConnection, which is also null if the base
            // object has another type.
            if (psHelper != null)
                return psHelper.VmmServerConnection.BaseObject as ServerConnection;

            Logger.Writeline("Returning vmmServer null");
            return null;
        }

        /*
         *  OpflexDeviceCloudMap
         *  Gets the Cloud with given cloudID
         */
        public Cloud GetCloud(Guid cloudID)
        {
            // The server is bound through an explicit VMMServer parameter rather than GetSCVMMArg,
            // so it is passed even when only one server is configured.
            Command getCommand = new Command("Get-SCCloud");
            CommandParameter paramGuid = new CommandParameter("ID", cloudID);
            CommandParameter paramVMMServer = new CommandParameter("VMMServer", vmmStampId);
            getCommand.Parameters.Add(paramGuid);
            getCommand.Parameters.Add(paramVMMServer);
            Collection<PSObject> results = psHelper.ExecutePScommand(getCommand);

            // Exactly one match is required; none or several both give null, and so does a result
            // whose base object is not a Cloud.
            if (results.Count == 1)
            {
                Cloud cloud = results[0].BaseObject as Cloud;
                return cloud;
            }

            return null;
        }

        public Cloud GetCloud(string cloudName)
        {
            // Text that Logger.IsValidGuid accepts is looked up by ID through the Guid overload,
            // so a cloud whose name looks like a GUID is never found by name here.
            if (Logger.IsValidGuid(cloudName))
            {
                return GetCloud(Logger.StringToValidGuid(cloudName));
            }

            Command getCommand = new Command("Get-SCCloud");
            CommandParameter paramCLoudName = new CommandParameter("Name", cloudName);
            CommandParameter paramVMMServer = new CommandParameter("VMMServer", vmmStampId);
            getCommand.Parameters.Add(paramCLoudName);
            getCommand.Parameters.Add(paramVMMServer);
            Collection<PSObject> results = psHelper.ExecutePScommand(getCommand);

            if (results.Count == 1)
            {
                Cloud cloud = results[0].BaseObject as Cloud;
                return cloud;
            }

            return null;
        }


        public String GetUplinkPortProfileId(string UplinkPortProfile)
        {
            // Looks up the uplink port profile set by name and returns its ID as text. It returns
            // null unless exactly one set matches.
            Command getCommand = new Command("Get-SCUplinkPortProfileSet");
            CommandParameter paramUpkinkPort = new CommandParameter("Name", UplinkPortProfile);
            getCommand.Parameters.Add(paramUpkinkPort);
            Collection<PSObject> results = psHelper.ExecutePScommand(getCommand);

            if (results.Count == 1)
            {
                UplinkPortProfileSet UplinkPortObj = results[0].BaseObject as UplinkPortProfileSet;
                return UplinkPortObj.ID.ToString();
            }

            return null;
        }

        public VMMDomainData GetVmmDomName(Cloud cloud)
        {
            VMMDomainData vmmDomData = new VMMDomainData();
            string getCommand = string.Empty;

            // A cloud must carry exactly one logical network. More than one, or none, throws
            // InvalidOperationException naming the cloud. A single network whose name lacks the
            // logical network prefix yields an empty VMMDomainData.
            if (cloud.LogicalNetworks.Count == 1)
            {
                foreach (LogicalNetwork ln in cloud.LogicalNetworks)
                {
                    string prefix = Abbreviation.PREFIX_LogicalNetwork + Abbreviation.PREFIX_LogicalNetwork_Separator;
                    if (ln.Name.StartsWith(Abbreviation.PREFIX_LogicalNetwork))
                    {
                        // The script gathers every logical network definition whose name starts
                        // with apicInfra. The loop below keeps the first one whose parent logical
                        // network has the cloud network's ID and parses the domain from that
                        // definition's name; when none matches, the empty result is returned.
                        getCommand = "$apicLNs = @();\n";
                        getCommand += "$allLogicalNetworkDefinitions = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + ";\n";
                        getCommand += @"
                                foreach ($logicalNetworkDefinition in $allLogicalNetworkDefinitions) {
                                    if ($logicalNetworkDefinition.Name.StartsWith('apicInfra')) {
                                        $apicLNs += $logicalNetworkDefinition;
                                    }
                                }
                                return $apicLNs;";

                        Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCommand, false);

                         // each pobj would represent objects, PoSh Function output may not return list of object
                        // hence SCVMM queries return one object as output in a list
                        foreach (PSObject psObj in psObjColls)
                        {
                            // Each returned object is expected to wrap a LogicalNetworkDefinition;
                            // its parent network ID ties it to the cloud's network.
                            LogicalNetworkDefinition lnd = psObj.BaseObject as LogicalNetworkDefinition;
                            if (lnd.LogicalNetwork.ID == ln.ID)
                            {
                                vmmDomData = GetVmmDomName(lnd);
                                break;
                            }
                        }
                    }
                }
            }
            else if (cloud.LogicalNetworks.Count > 1)
            {
                string error = "Only 1 Logical Network Allowed on Cloud:" + cloud.Name;
                throw new System.InvalidOperationException(error);
            }
            else if (cloud.LogicalNetworks.Count < 1)
            {
                string error = "No Logical Network found on Cloud:" + cloud.Name;
                throw new System.InvalidOperationException(error);
            }

            return vmmDomData;
        }

        public VMMDomainData GetVmmDomName(LogicalNetworkDefinition lnd)
        {
            VMMDomainData vmmDomData = new VMMDomainData();

            // Two naming schemes are recognised. A name that the versioned separator constant
            // splits into more than one part follows the versioned scheme. Otherwise only the
            // plain form apicInfra_<domain>_NS is accepted, and any other name logs a message and
            // leaves the domain name empty, which GetVmmDomains then skips.
            string[] separators = new string[] { Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 };
            string[] result = lnd.Name.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            if (result.Count() > 1)
            {
                // apicInfra_SampleVMMDomainName_v1_LX_AVS-1_VRF_US_N
                // apicInfra_SampleVMMDomainName_v1_A_NS

                if (lnd.Name.EndsWith(Abbreviation.PREFIX_InfraVMNetwork_Separator_v1 + "A_NS" ) && (result.Length == 5))
                {
                    vmmDomData.VMMDomainName = result[3] + "_" + result[2];
                    vmmDomData.LeagacyWAPMode = true;
                    vmmDomData.LegacyWAPSwitchSuffix = result[3];
                }
                else
                {
                    // Other versioned names take the fourth part up to, but not including, its
                    // last underscore.
                    vmmDomData.VMMDomainName = result[3].Substring(0, result[3].LastIndexOf("_"));
                }
            }
            else
            {
                if (lnd.Name.StartsWith("apicInfra_") && lnd.Name.EndsWith("_NS"))
                {
                    // Removes the fixed prefix and then the three-character _NS suffix:
                    // apicInfra_Dom1_NS becomes Dom1_NS and then Dom1.
                    vmmDomData.VMMDomainName = lnd.Name.Remove(0, "apicInfra_".Length);
                    vmmDomData.VMMDomainName = vmmDomData.VMMDomainName.Substring(0, vmmDomData.VMMDomainName.Length - "_NS".Length);
                }
                else
                {
                    Logger.Writeline("Matching VMM Domain not found for LND:{0}", lnd.Name);
                }
            }

            Logger.Writeline("LND: {0} Domain: {1} Legacy WAP: {2}", lnd.Name, vmmDomData.VMMDomainName, vmmDomData.LeagacyWAPMode);

            return vmmDomData;
        }

        public string GetVmmCtrlrNameViaNetworkService(string domainName)
        {
            String cmd = string.Empty;
            String vmmCtrlrName = string.Empty;

            /* Get Network Service */
            cmd = "Get-SCNetworkService " + GetSCVMMArg() + " -Name " + AppendQuotes("APIC_" + domainName);

            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);

            // Zero or several services give an empty string. So does a single service with an
            // empty connection string, since the loop then finds nothing to parse.
            if (psObjColl.Count != 1)
            {
                // error case
                return string.Empty;
            }
            else
            {
                foreach (PSObject psObj in psObjColl)
                {
                    NetworkService netSvcCtrlr = psObj.BaseObject as NetworkService;
                    if (!string.IsNullOrEmpty(netSvcCtrlr.ConnectionString))
                    {
                        // The controller name is whatever
                        // Utils.GetVmmCtrlrNameFromConnectionString writes to its out argument;
                        // the loop stops at the first service with a connection string.
                        Utils.GetVmmCtrlrNameFromConnectionString(netSvcCtrlr.ConnectionString, out vmmCtrlrName);
                        break;
                    }
                }
                return vmmCtrlrName;
            }
        }

        public Collection<Task>GetRecentJobs(DateTime LastJobsCheckTime)
        {
            // Jobs come from Get-SCJob limited by the -Newest parameter. Only those whose EndTime
            // is later than LastJobsCheckTime are kept, so passing the time of the previous check
            // skips jobs that ended before it.
            Command getCommand = new Command("Get-SCJob");
            CommandParameter vmmServerParam = new CommandParameter("VMMServer", vmmStampId);
            CommandParameter newestParam = new CommandParameter("Newest", 1);
            getCommand.Parameters.Add(newestParam);
            getCommand.Parameters.Add(vmmServerParam);

            Collection<Task> jobs = new Collection<Task>();
            Collection<PSObject> results = psHelper.ExecutePScommand(getCommand);

            foreach (PSObject psObj in results)
            {
                Task item = psObj.BaseObject as Task;
                // The comparison is strict, so a job that ended exactly at LastJobsCheckTime is
                // not returned.
                if (item.EndTime > LastJobsCheckTime)
                {
                    jobs.Add(item);
                }
            }

            return jobs;
        }

        public List<HostGroup> GetHostGroups(String cloudName)
        {
            // The cloud is selected by ID when the text passes Logger.IsValidGuid, otherwise by
            // name. The host group list of the single matching cloud is returned, and null when
            // zero or several clouds match.
            String cmd = "Get-SCCloud " + GetSCVMMArg();
            if (Logger.IsValidGuid(cloudName))
            {
                cmd = cmd + " -ID " + AppendQuotes(cloudName);
            }
            else
            {
                cmd = cmd + " -Name " + AppendQuotes(cloudName);
            }
            String cmdHost = "Get-SCVMHostGroup " + GetSCVMMArg();
            Collection<PSObject> psHostObjColl = psHelper.ExecutePScommand(cmdHost, false);
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);

            if (psObjColl.Count == 1)
            {
                Cloud cloud = psObjColl[0].BaseObject as Cloud;
                return cloud.HostGroup;
            }

            return null;
        }

        public Collection<PSObject> GetCustomPropertyValue()
        {
            // Returns the raw PowerShell objects of every custom property value on the server,
            // with no filtering or conversion.
            String cmd = "Get-SCCustomPropertyValue  -all  " + GetSCVMMArg();
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);
            return psObjColl;
        }

        public Collection<PSObject> GetHosts(HostGroup hostGroup)
        {
            // The host group object itself is bound as a parameter, so no name lookup or quoting
            // is involved.
            Command getCommand = new Command("Get-SCVMHost");
            CommandParameter hostGroupParam = new CommandParameter("VMHostGroup", hostGroup);
            getCommand.Parameters.Add(hostGroupParam);
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(getCommand);

            return psObjColl;
        }

        public Collection<PSObject> GetVMs(Host host)
        {
            // The host is inserted into the script text through its string form rather than bound
            // as an object as GetHosts does with its host group.
            String cmd = "Get-SCVirtualMachine -VMHost  " + host + GetSCVMMArg();

            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);
            return psObjColl;
        }


        public Collection<PSObject> GetHostNetworkAdapters(Host host)
        {
            // The adapters are sorted by Name inside PowerShell, so callers receive them in name
            // order.
            String cmd = "Get-SCVMHostNetworkAdapter -VMHost  " + host + GetSCVMMArg() + " | Sort-Object Name";

            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);
            return psObjColl;
        }

        public Collection<PSObject> GetAllHostNetworkAdapters()
        {
            // Covers the adapters of every host on the server; no host filter is applied.
            String cmd = "Get-SCVMHostNetworkAdapter " + GetSCVMMArg();
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);
            return psObjColl;
        }

        public Collection<PSObject> GetHostVirtualNetworkAdapters(Host host)
        {
            // Lists the virtual network adapters on one host; like GetVMs, it inserts the host
            // through its text form.
            String cmd = "Get-SCVirtualNetworkAdapter -VMHost  " + host + GetSCVMMArg();
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(cmd, false);
            return psObjColl;
        }


        public SCVMMNetworkInventory GetCurrentInventory(VmmDomain vmmDomain, bool bThrowEx = false)
        {
            // Gives the full inventory with no name filter. The empty itemsToQuery lets every item
            // pass, and the overload does not read the empty update object.
            return this.GetCurrentInventory(vmmDomain, new SCVMMConfigUpdate(), new HashSet<string>(), bThrowEx: bThrowEx);
        }

        private NetworkService GetNetworkService(VmmDomain vmmDomain, string switchName)
        {
            // The network service name is the switch name with apicVswitch replaced by APIC, so
            // apicVswitch_Dom1 maps to APIC_Dom1. Replace changes every occurrence, not just a
            // prefix.
            string NetworkServiceName = switchName.Replace("apicVswitch", "APIC");

            NetworkService networkSvc = null;

            try
            {
                /* Get Network Service */
                Command getSvcCommand = new Command("Get-SCNetworkService");
                CommandParameter vmmServer = new CommandParameter("VMMServer", vmmStampId);
                CommandParameter networkSvcName = new CommandParameter("Name", NetworkServiceName);
                getSvcCommand.Parameters.Add(networkSvcName);
                getSvcCommand.Parameters.Add(vmmServer);

                // A lookup that throws is logged with the domain and service name and yields null,
                // the same result as a missing service.
                networkSvc = this.GetSingleObj(psHelper.ExecutePScommand(getSvcCommand)).BaseObject as NetworkService;
                if (networkSvc == null)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Unable to get Network Service:{0}, for vmmDomain:{1}, Exception Message:{2}", NetworkServiceName, vmmDomain, e.Message);
                networkSvc = null;
            }

            return networkSvc;
        }

        private string GetNetworServiceConnectionString(Dictionary<string, string> SwitchOpaqueData)
        {
            string ConnectionString = string.Empty;

            int count = 0;
            // Joins the pairs as key=value separated by |, in the dictionary's enumeration order,
            // with no separator before the first pair: {GUID: g, VMMDOMAIN: d} becomes
            // GUID=g|VMMDOMAIN=d. Keys and values must not contain | or =, since
            // GetSwitchOpaqueData and EnableACISwitchExtension split on those characters when
            // reading the string back.
            foreach (KeyValuePair<string, string> pair in SwitchOpaqueData)
            {
                if (count == 0)
                {
                    ConnectionString = ConnectionString + pair.Key + "=" + pair.Value;
                    count = count + 1;
                }
                else
                {
                    ConnectionString = ConnectionString + "|" + pair.Key + "=" + pair.Value;
                    count = count + 1;
                }
            }

            Logger.Writeline("Final ConnectionString:{0}", ConnectionString);

            return ConnectionString;
        }

        public Dictionary<string, string> GetSwitchOpaqueData(VmmDomain vmmDomain, string switchName)
        {
            // Returns null, not an empty dictionary, when the service is missing, has no
            // connection string, or parsing throws. An empty dictionary only comes back when the
            // connection string holds no well-formed pair.
            Dictionary<string, string> SwitchOpaqueData = new Dictionary<string, string>();
            try
            {
                var NetworkServiceName = switchName.Replace("apicVswitch", "APIC");

                /* Get Network Service */
                NetworkService networkSvc = this.GetNetworkService(vmmDomain, switchName);
                if (networkSvc == null)
                {
                    return null;
                }

                if (String.IsNullOrEmpty(networkSvc.ConnectionString))
                {
                    return null;
                }

                /* Update logical switch's virtual switch extension for APIC */
                /* Read OpFlexNetworkServer which is the connectionString */
                string[] separators = new string[] { "|" };
                // Parses the key=value pairs split on |: A=1|B=2|C yields {A: 1, B: 2}. The
                // segment C is dropped, and so is any segment with a second = (three parts). A key
                // that appears twice makes Dictionary.Add throw, which the catch turns into null.
                string[] result = networkSvc.ConnectionString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                foreach (string keyValuePair in result)
                {
                    string[] keyvalueseparators = new string[] { "=" };
                    string[] keyvalueResult = keyValuePair.Split(keyvalueseparators, StringSplitOptions.RemoveEmptyEntries);
                    if (keyvalueResult.Count() == 2)
                    {
                        SwitchOpaqueData.Add(keyvalueResult[0], keyvalueResult[1]);
                    }
                }

            }
            catch (Exception e)
            {
                Logger.Writeline("Exception during Switch Opque Data Query, Message: {0}", e.Message);
                return null;
            }

            return SwitchOpaqueData;
        }

        /// <summary>
        /// Makes a logical switch use the switch extension backed by a network service. It ensures
        /// a run-as account, creates or refreshes the network service and its connection string,
        /// then adds the matching extension to the switch. All steps share one try, so the first
        /// failure is logged, the remaining steps are skipped, and nothing is rethrown to the
        /// caller.
        /// </summary>
        public void EnableACISwitchExtension(VmmDomain vmmDomain, string switchName)
        {
            // One fixed run-as account name is shared by every switch, so the account is created
            // once and then reused.
            String runAsAccountName = "APICUser";
            string NetworkServiceName = switchName.Replace("apicVswitch", "APIC");
            // Name of the configuration provider that Add-SCNetworkService needs; a provider with
            // exactly this name must be installed on the VMM server, or the provider lookup below
            // fails.
            String hostProvider = "Calranex ACI Network Manager provider";
            SecureString secStringPassword = new SecureString();
            Collection<PSObject> psObjColl;
            Dictionary<string, string> SwitchOpaqueData = new Dictionary<string, string>();

            try
            {
                // Plain script form of the account lookup; the account name is a constant without
                // spaces, so it is inserted unquoted.
                String createRunAsAccountScript = "Get-SCRunAsAccount -name " + runAsAccountName + GetSCVMMArg();

                psObjColl = psHelper.ExecutePScommand(createRunAsAccountScript, false);

                CommandParameter runAsAccountCommandParam = new CommandParameter("Name", runAsAccountName);
                CommandParameter vmmServerCommandParam = new CommandParameter("VMMServer", vmmStampId);
                CommandParameter networkSvcParam = new CommandParameter("Name", NetworkServiceName);

                // When no account exists, one is created whose password is 24 random bytes encoded
                // as Base64, that is 32 characters, appended to a SecureString one character at a
                // time.
                if (psObjColl.Count == 0)
                {
                    /* Create a new run as account, with a random password */
                    byte[] randomPassword = new byte[24];
                    new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(randomPassword);
                    foreach (char c in Convert.ToBase64String(randomPassword))
                    {
                        secStringPassword.AppendChar(c);
                    }
                    PSCredential FabricCredential = new PSCredential(runAsAccountName, secStringPassword);
                    createRunAsAccountScript = "New-SCRunAsAccount -Name " + runAsAccountName + " -Credential " + FabricCredential;

                    // Built as a Command so that the PSCredential is bound as an object instead of
                    // being turned into script text.
                    Command getCommand = new Command("New-SCRunAsAccount");
                    CommandParameter fabricCredential = new CommandParameter("Credential", FabricCredential);
                    getCommand.Parameters.Add(runAsAccountCommandParam);
                    getCommand.Parameters.Add(fabricCredential);
                    getCommand.Parameters.Add(vmmServerCommandParam);

                    psObjColl = psHelper.ExecutePScommand(getCommand);
                }

                // GetCommand
                Command getSvcCommand = new Command("Get-SCNetworkService");
                getSvcCommand.Parameters.Add(networkSvcParam);
                getSvcCommand.Parameters.Add(vmmServerCommandParam);

                // Zero services means a new one is added below and one means the existing service
                // is updated. Several matches skip the whole service block and go straight to the
                // extension step.
                psObjColl = psHelper.ExecutePScommand(getSvcCommand);

                if ((psObjColl.Count == 0) || (psObjColl.Count == 1))
                {
                    /* Update logical switch's virtual switch extension for APIC */
                    Command runAscommand = new Command("Get-SCRunAsAccount");
                    runAscommand.Parameters.Add(runAsAccountCommandParam);
                    runAscommand.Parameters.Add(vmmServerCommandParam);
                    // The account is read again here, since it now exists either way, so it can be
                    // passed as the service's RunAsAccount.
                    RunAsAccount runAsAccount = this.GetSingleObj(psHelper.ExecutePScommand(runAscommand)).BaseObject as RunAsAccount;

                    Command getconfigCommand = new Command("Get-SCConfigurationProvider");
                    CommandParameter hostProviderParam = new CommandParameter("Name", hostProvider);
                    getconfigCommand.Parameters.Add(hostProviderParam);
                    getconfigCommand.Parameters.Add(vmmServerCommandParam);

                    ConfigurationProvider configProvider = this.GetSingleObj(psHelper.ExecutePScommand(getconfigCommand)).BaseObject as ConfigurationProvider;

                    HostGroup rootHostGroup = null;
                    // The root host group is the one with no parent. Only the first match is used,
                    // and finding none throws, which the outer catch logs before the extension
                    // step is reached.
                    string cmdHost = "Get-SCVMHostGroup -VMMServer " + AppendQuotes(vmmStampId) + " | where{ $_.ParentHostGroup.Length -eq 0 } ";
                    Logger.Writeline("Searching for Root Host Group (All Hosts)");
                    Collection<PSObject> psHostObjColl = psHelper.ExecutePScommand(cmdHost, false);
                    if (psHostObjColl.Count == 0)
                    {
                        Logger.Writeline("No Root Host Group (All Hosts) Found in SCVMM");
                        throw new Exception(string.Format("Command: {0} \n Result: No Root Host Group (All Hosts) Found in SCVMM", cmdHost));
                    }
                    foreach (PSObject item in psHostObjColl)
                    {
                        rootHostGroup = item.BaseObject as HostGroup;
                        break; // read only the first item from the list
                    }

                    NetworkService svc = null;

                    // Build a hashtable with network service properties
                    CommandParameter networkServiceParam = null;
                    bool bAdd = false;
                    bool bUpdate = false;
                    // Gets the NONENGLISH value the connection string should hold now, as reported
                    // by Logger.GetApicNonEnglishSupport; existing services are corrected to it
                    // below.
                    string nonEnglishSupport = Logger.GetApicNonEnglishSupport();
                    // For an existing service, the opaque data is rebuilt from its connection
                    // string, correcting or filling keys and raising bUpdate whenever the stored
                    // string must be rewritten.
                    if (psObjColl.Count == 1)
                    {
                        svc = psObjColl[0].BaseObject as NetworkService;
                        networkServiceParam = new CommandParameter("NetworkService", svc);

                        // Loop through the key-value pairs
                        string[] separators = new string[] { "|" };
                        string[] result = null;

                        // An existing service with an empty connection string is left as it is:
                        // only TIMESTAMP gets added, bUpdate stays false, and nothing is sent.
                        if (!string.IsNullOrEmpty(svc.ConnectionString))
                        {
                            result = svc.ConnectionString.Split(separators, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string keyValuePair in result)
                            {
                                string[] keyvalueseparators = new string[] { "=" };
                                string[] keyvalueResult = keyValuePair.Split(keyvalueseparators, StringSplitOptions.RemoveEmptyEntries);
                                if (keyvalueResult.Count() == 2)
                                {
                                    // The NONENGLISH key is matched ignoring case. A different
                                    // stored value is replaced by the current setting and marks
                                    // the service for update, and the continue keeps the old value
                                    // from being added as well.
                                    if (String.Compare(keyvalueResult[0], "NONENGLISH", true) == 0)
                                    {
                                        Logger.Writeline(
                                            "Existing Key:{0}, Value:{1}, Expected Value {2}",
                                            keyvalueResult[0],
                                            keyvalueResult[1],
                                            nonEnglishSupport
                                            );

                                        if (String.Compare(keyvalueResult[1], nonEnglishSupport, true) != 0)
                                        {
                                            // Fix 
                                            // Logicalswitch might have been deployed on HostMutiple times with List of NonEnglish support as Windows Locale i.e standard date. 
                                            // Which will result in all new LS deployment to fail. This fixes the connectionstring to reflect current setting.
                                            SwitchOpaqueData.Add(keyvalueResult[0], nonEnglishSupport);
                                            bUpdate = true;

                                            Logger.Writeline(
                                                "Updated Key:{0}, Value:{1} with Expected Value {2}",
                                                keyvalueResult[0],
                                                keyvalueResult[1],
                                                nonEnglishSupport
                                                );

                                            continue;
                                        }
                                    }

                                    // Every other well-formed pair is copied unchanged; segments
                                    // that do not split into exactly two parts are dropped.
                                    SwitchOpaqueData.Add(keyvalueResult[0], keyvalueResult[1]);

                                    Logger.Writeline(
                                        "Added Key:{0}, Value:{1}",
                                        keyvalueResult[0],
                                        keyvalueResult[1]
                                        );
                                }
                            }

                            //We pass _anycast_* message as Anycast IP only temporary till this is fixed in ACI Firmware. Hence not sure if this is stored in ConnectionString earlier. 
                            //If connectionstring already has AnycastIP then we will not try to add it, hence no harm is done.
                            if (SwitchOpaqueData.Count == 6)
                            {
                                SwitchOpaqueData.Add("ANYCASTIP", Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP);
                                bUpdate = true;

                                Logger.Writeline(
                                        "Added Missing Key:ANYCASTIP, Value:{0}",
                                        Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP
                                        );
                            }

                            // A connection string without the NONENGLISH key gets it with the
                            // current setting, which also forces an update.
                            if (!SwitchOpaqueData.ContainsKey("NONENGLISH"))
                            {
                                SwitchOpaqueData.Add("NONENGLISH", nonEnglishSupport);
                                bUpdate = true;

                                Logger.Writeline(
                                        "Added Missing Key:NONENGLISH, Value:{0}",
                                        nonEnglishSupport
                                        );
                            }
                        }
                    }
                    else
                    {
                        // For a new service, the opaque data starts with seven keys: a fresh GUID,
                        // the domain's name, controller name, stamp ID and cloud, the anycast
                        // constant and the NONENGLISH setting. TIMESTAMP comes next and makes
                        // eight.
                        SwitchOpaqueData.Add("GUID", System.Guid.NewGuid().ToString());
                        SwitchOpaqueData.Add("VMMDOMAIN", vmmDomain.Name);
                        SwitchOpaqueData.Add("VMMCTRLR", vmmDomain.CtlrlrName);
                        SwitchOpaqueData.Add("HOSTORIP", vmmDomain.VmmStampId);
                        SwitchOpaqueData.Add("ROOTCONT", vmmDomain.ScvmmCloud);
                        SwitchOpaqueData.Add("ANYCASTIP", Abbreviation.PREFIX_InfraVMNetwork_AnyCastIP);
                        SwitchOpaqueData.Add("NONENGLISH", nonEnglishSupport);

                        // New Network Service
                        bAdd = true;
                    }

                    // Remove and then Add leave exactly one TIMESTAMP holding the current time as
                    // a Windows file time, whether or not one was parsed. The service is only
                    // written when bAdd or bUpdate is set, so an unchanged existing service keeps
                    // the timestamp it already stores.
                    SwitchOpaqueData.Remove("TIMESTAMP");
                    SwitchOpaqueData.Add("TIMESTAMP", DateTime.Now.ToFileTime().ToString());

                    string connectionString = this.GetNetworServiceConnectionString(SwitchOpaqueData);

                    Command svcCommand = null;
                    Command svcCommand1 = null;
                    CommandParameter runAsAccountParam = new CommandParameter("RunAsAccount", runAsAccount);
                    CommandParameter configProviderParam = new CommandParameter("ConfigurationProvider", configProvider);
                    CommandParameter rootHostGroupParam = new CommandParameter("VMHostGroup", rootHostGroup);
                    CommandParameter connString = new CommandParameter("ConnectionString", connectionString);
                    CommandParameter forceParam = new CommandParameter("Force");

                    // psObjColl still holds the service query result at this point. Zero builds
                    // Add-SCNetworkService, attached to the root host group with the provider and
                    // account; one builds Set-SCNetworkService with -Force on the existing object.
                    if (psObjColl.Count == 0)
                    {
                        // Add-SCNetworkService
                        svcCommand = new Command("Add-SCNetworkService");
                        svcCommand.Parameters.Add(rootHostGroupParam);
                        svcCommand.Parameters.Add(networkSvcParam);
                        svcCommand.Parameters.Add(configProviderParam);
                        svcCommand.Parameters.Add(runAsAccountParam);
                        svcCommand.Parameters.Add(connString);
                        svcCommand.Parameters.Add(vmmServerCommandParam);
                    }
                    else
                    {
                        // Set-SCNetworkService
                        svcCommand1 = new Command("Set-SCNetworkService");
                        svcCommand1.Parameters.Add(networkServiceParam);
                        svcCommand1.Parameters.Add(forceParam);
                        svcCommand1.Parameters.Add(runAsAccountParam);
                        svcCommand1.Parameters.Add(connString);
                        svcCommand1.Parameters.Add(vmmServerCommandParam);
                    }

                    /* Things like a different hostprovider was added */
                    if (bAdd)
                    {
                        Logger.Writeline("Adding NetworkService");
                        psHelper.ExecutePScommand(svcCommand);
                    }
                    /* Extension Mode Changes only */
                    else if (bUpdate)
                    {
                        Logger.Writeline("Updating NetworkService");
                        psHelper.ExecutePScommand(svcCommand1);

                        Logger.Writeline("Refreshing NetworkService");
                        Command refreshSvcCommand = new Command("Read-SCNetworkService");
                        refreshSvcCommand.Parameters.Add(networkServiceParam);
                        psHelper.ExecutePScommand(refreshSvcCommand);
                    }
                }

                /* Find the logical switch in VMM */
                Command psCommand = new Command("Get-SCVirtualSwitchExtensionManager");
                psCommand.Parameters.Add(vmmServerCommandParam);

                psObjColl = psHelper.ExecutePScommand(psCommand);

                foreach (PSObject obj in psObjColl)
                {
                    var virtualSwitchExtensionManager = obj.BaseObject as VirtualSwitchExtensionManager;

                    if (String.Equals(virtualSwitchExtensionManager.Name, NetworkServiceName, StringComparison.OrdinalIgnoreCase))
                    {
                        Command psExtCommand1 = new Command("Get-SCVirtualSwitchExtension");
                        CommandParameter manager = new CommandParameter("VirtualSwitchExtensionManager", virtualSwitchExtensionManager);
                        psExtCommand1.Parameters.Add(vmmServerCommandParam);
                        psExtCommand1.Parameters.Add(manager);
                        // The extension offered by that manager, read through GetSingleObj and
                        // therefore expected to be exactly one.
                        VirtualSwitchExtension virtualSwitchExtension =
                            this.GetSingleObj(psHelper.ExecutePScommand(psExtCommand1)).BaseObject as VirtualSwitchExtension;

                        Command psCommandx = new Command("Get-SCLogicalSwitch");
                        CommandParameter logicalSwitchParam = new CommandParameter("Name", switchName);
                        psCommandx.Parameters.Add(vmmServerCommandParam);
                        psCommandx.Parameters.Add(logicalSwitchParam);
                        LogicalSwitch logicalSwitch = this.GetSingleObj(psHelper.ExecutePScommand(psCommandx)).BaseObject as LogicalSwitch;

                        bool bHasExtension = false;
                        // A switch that already lists an extension with this ID is left unchanged,
                        // so calling again does not add the extension twice.
                        foreach (VirtualSwitchExtension extension in logicalSwitch.VirtualSwitchExtensions)
                        {
                            if (extension.ID == virtualSwitchExtension.ID)
                            {
                                bHasExtension = true;
                                break;
                            }
                        }

                        if (bHasExtension) break;

                        // The switch's current extension list plus the new one is passed to
                        // Set-SCLogicalSwitch, so the extensions already on the switch are kept.
                        // The list taken from the switch object is extended in place before it is
                        // sent.
                        List<VirtualSwitchExtension> extensions = logicalSwitch.VirtualSwitchExtensions;

                        // Add the APIC extension to this switch
                        extensions.Add(virtualSwitchExtension);

                        Command psCommand1 = new Command("Set-SCLogicalSwitch");
                        CommandParameter switchExtensionsParam = new CommandParameter("VirtualSwitchExtensions", extensions.ToArray());
                        CommandParameter lsParam = new CommandParameter("LogicalSwitch", logicalSwitch);
                        psCommand1.Parameters.Add(vmmServerCommandParam);
                        psCommand1.Parameters.Add(switchExtensionsParam);
                        psCommand1.Parameters.Add(lsParam);
                        psHelper.ExecutePScommand(psCommand1);

                        // Only the first manager with a matching name is processed.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception: {0}", e.ToString());
            }
        }

        // Returns the current inventory
        public SCVMMNetworkInventory GetCurrentInventory(
            VmmDomain vmmDomain, SCVMMConfigUpdate configToQuery, 
            HashSet<string> itemsToQuery, 
            bool bThrowEx = false)
        {
            // A switch extension whose DriverNetCfgInstanceId equals this fixed GUID is reported
            // as the LOGICAL_SWITCH_EXTENSION item of its switch.
            Guid drvrGuid = new Guid("5bf5f809-67e3-403d-9a90-d924e1927213");
            SCVMMNetworkInventory inventory = new SCVMMNetworkInventory();
            inventory.CurrentConfigItems = new List<SCVMMConfigStatus>();
            bool bValidateQuery = false;

            // With a domain that names a logical network, the three queries are narrowed to that
            // network, the domain's switch and the VM networks of that network; otherwise every
            // object on the server is read. Separately, a non-empty itemsToQuery drops any item
            // whose name is not in the set, and an empty set keeps everything.
            if ((vmmDomain != null) && !String.IsNullOrEmpty(vmmDomain.GetLogicalNetworkName()))
            {
                bValidateQuery = true;
            }
            // Each of the three sections has its own try. A failure is logged and the later
            // sections still run, unless bThrowEx asks for a rethrow, in which case the inventory
            // built so far is not returned.
            try
            {
                String getCmd = " Get-SCLogicalNetwork " + GetSCVMMArg();
                if (bValidateQuery)
                {
                    getCmd = getCmd + " -Name " + AppendQuotes(vmmDomain.GetLogicalNetworkName());
                }
                List<LogicalNetwork> lnList = psHelper.GetLogicalNetworks(getCmd);
                foreach (LogicalNetwork ln in lnList)
                {

                    // If item is not Query list no need to send Back in the response!
                    if (itemsToQuery.Any() && !itemsToQuery.Contains(ln.Name))
                    {
                        continue;
                    }

                    SCVMMConfigStatus item = new SCVMMConfigStatus();
                    item.Name = ln.Name;
                    // For logical networks and switches, CurrentVersion carries the SCVMM object
                    // ID rather than a version number.
                    item.CurrentVersion = ln.ID.ToString();
                    item.Type = SCVMMConfigType.LOGICAL_NETWORK;
                    item.Status = SCVMMConfigState.SUCCESS;
                    inventory.CurrentConfigItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate logical networks with exception {0}", ex);
                if (bThrowEx) { throw ex; }
            }

            // Get the logical switches
            try
            {
                String getCmd = " Get-SCLogicalSwitch " + GetSCVMMArg();
                if (bValidateQuery)
                {
                    getCmd = getCmd + " -Name " + AppendQuotes(vmmDomain.GetLogicalSwitchName());
                }
                
                List<LogicalSwitch> lsList = psHelper.GetLogicalSwitches(getCmd);
                foreach (LogicalSwitch ls in lsList)
                {
                    // If item is not Query list no need to send Back in the response!
                    if (itemsToQuery.Any() && !itemsToQuery.Contains(ls.Name))
                    {
                        Logger.Writeline("Skipping insertion of Logical Switch: {0} in inv status", ls.Name);
                        continue;
                    }

                    SCVMMConfigStatus item = new SCVMMConfigStatus();
                    item.Name = ls.Name;
                    item.CurrentVersion = ls.ID.ToString();
                    item.Type = SCVMMConfigType.LOGICAL_SWITCH;
                    item.Status = SCVMMConfigState.SUCCESS;
                    inventory.CurrentConfigItems.Add(item);

                    /* check if ACI Switch Extension are present per logical switch */
                    try
                    {
                        // Adds at most one extension item per switch, since the loop stops at the
                        // first matching driver. An error here is logged and only loses the
                        // extension item, not the switch item added above.
                        if (ls.VirtualSwitchExtensions.Count > 0)
                        {
                            foreach (VirtualSwitchExtension ext in ls.VirtualSwitchExtensions)
                            {
                                if (ext.DriverNetCfgInstanceId.Equals(drvrGuid))
                                {
                                    SCVMMConfigStatus vsItem = new SCVMMConfigStatus();
                                    vsItem.Name = ls.Name;
                                    vsItem.CurrentVersion = ls.ID.ToString();
                                    vsItem.Type = SCVMMConfigType.LOGICAL_SWITCH_EXTENSION;
                                    vsItem.Status = SCVMMConfigState.SUCCESS;
                                    inventory.CurrentConfigItems.Add(vsItem);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Writeline("Failed to enumerate logical Switch extensions with exception {0}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate logical Switches with exception {0}", ex);
                if (bThrowEx) { throw ex; }
            }

            // Get the VM networks
            try
            {
                // We will filter in the below for-loop
                String getCmd = "$allVMSubnets = Get-SCVMSubnet " + GetSCVMMArg() + "\n";
                if (bValidateQuery)
                {
                    // The VM networks are limited to the domain's logical network. If that network
                    // is missing, the if in the script produces no output, so no VM networks are
                    // reported.
                    getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmmDomain.GetLogicalNetworkName()) + "\n";
                    getCmd += "if ($logicalNetwork) {";
                    getCmd = getCmd + " Get-SCVMNetwork " + GetSCVMMArg() + " -LogicalNetwork $logicalNetwork }";
                }
                else
                {
                    getCmd = getCmd + "Get-SCVMNetwork " + GetSCVMMArg();
                }

                List<VMNetwork> vmNetList = psHelper.GetVMNetworks(getCmd);

                /* Query all the static ip pools associated with SCVMM, later find out to which vmnetwork it map */
                string scvmmGetAllStaticIpPoolCmd = "Get-SCStaticIPAddressPool " + GetSCVMMArg();
                // All static IP pools are fetched in one call and keyed by VM subnet ID, so each
                // VM network below is matched by a dictionary lookup instead of its own pool
                // query.
                ConcurrentDictionary<Guid, StaticIPAddressPool> staticIpPoolKeyedByVMSubnetId = psHelper.GetStaticIPPoolsKeyedByVMSubnetId(scvmmGetAllStaticIpPoolCmd);

                foreach (VMNetwork vmNet in vmNetList)
                {
                    /* If item is not Query list no need to send Back in the response */
                    if (itemsToQuery.Any() && !itemsToQuery.Contains(vmNet.Name))
                    {
                        Logger.Writeline("Skipping insertion of VmNet: {0} in inv status", vmNet.Name);
                        continue;
                    }

                    // Defaults for a network with no VM subnet or no subnet VLAN: VLAN 0 and the
                    // subnet constant from Abbreviation. CurrentVersion below carries this VLAN ID
                    // as text, so a VM network item reports its VLAN where the other item types
                    // report an object ID.
                    int vlanId = 0;
                    String ipSubnet = Abbreviation.ipPool_IpSubnetAddr;
                    Guid vmSubnetId = Guid.Empty;

                    try
                    {
                        // Only the first VM subnet and its first subnet VLAN are read. A failure
                        // while reading them is logged and the defaults are kept.
                        VMSubnet vmSubnet = vmNet.VMSubnet.FirstOrDefault();
                        if (vmSubnet != null)
                        {
                            vmSubnetId = vmSubnet.ID;
                            var subnetVlan = vmSubnet.SubnetVLans.FirstOrDefault();

                            if (subnetVlan != null)
                            {
                                vlanId = subnetVlan.VLanID;
                                ipSubnet = subnetVlan.Subnet;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline("IGNORED Exception in querying vlan ID for VMnetwork Name: {0}\n Exception: {1}",
                            vmNet.Name, e.ToString());
                    }

                    SCVMMConfigStatus item = new SCVMMConfigStatus();

                    /* Return VmNetwork Name and Guid of the logicalNetwork associate with it  */
                    item.Name = vmNet.Name;

                    // Per-network logging is only written while VmmDomain.DEBUG_TENANT_MAPPING is
                    // set.
                    if (VmmDomain.DEBUG_TENANT_MAPPING)
                    {
                        Logger.Writeline("Adding {0}", vmNet.Name);
                    }

                    item.CurrentVersion = vlanId.ToString();
                    item.Type = SCVMMConfigType.VM_NETWORK;
                    item.Status = SCVMMConfigState.SUCCESS;
                    item.ParentLogicalNetworkname = vmNet.LogicalNetwork.Name;
                    item.IpSubnet = ipSubnet;
                    SCVMMIPPool PPool = new SCVMMIPPool();
                    item.ipPool = PPool;

                    //Modified to get static IP pool by this new way. 
                    if (vmSubnetId != Guid.Empty)
                    {
                        item.vmSubnetId = vmSubnetId.ToString();
                        try
                        {
                            StaticIPAddressPool getStaticIpPool;
                            if (staticIpPoolKeyedByVMSubnetId.TryGetValue(vmSubnetId, out getStaticIpPool))
                            {
                                // The pool name is split on the VM network name plus an
                                // underscore. Network Net1 with pool Net1_pool1 gives two tokens,
                                // empty and pool1, so ACIPoolName is pool1. A name without that
                                // marker, or with it twice, keeps the full SCVMM pool name. This
                                // undoes GetIpPoolName when the network name equals the prefix
                                // used there.
                                var nameFromSCVMMStaticPoolTokens = getStaticIpPool.Name.Split(new[] { vmNet.Name + "_" }, StringSplitOptions.None);
                                if (2 == nameFromSCVMMStaticPoolTokens.Count())
                                {
                                    item.ipPool.ACIPoolName = nameFromSCVMMStaticPoolTokens[1];
                                }
                                else
                                {
                                    item.ipPool.ACIPoolName = getStaticIpPool.Name;
                                }
                                item.ipPool.StartIp = getStaticIpPool.IPAddressRangeStart;
                                item.ipPool.EndIp = getStaticIpPool.IPAddressRangeEnd;
                                item.ipPool.DnsSuffix = getStaticIpPool.DNSSuffix;
                                // Multi-valued pool fields are joined with commas, the same form
                                // convertListtoString builds and compareStaticIpPoolStrings
                                // compares against.
                                item.ipPool.DnsServers = string.Join(",", getStaticIpPool.DNSServers);
                                item.ipPool.WinsServers = string.Join(",", getStaticIpPool.WINSServers);
                                item.ipPool.dnsSearchSuffix = string.Join(",", getStaticIpPool.DNSSearchSuffixes);
                                item.ipPool.DefaultGateway = string.Join(",", getStaticIpPool.DefaultGateways);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Writeline("Unable to read StaticIPAddressPool from SCVMM with Exception: {0}", e.ToString());
                        }
                    }

                    item.guid = vmNet.ID.ToString();
                    // userRole is only filled when the network has a role with a non-empty name;
                    // otherwise it keeps its default.
                    if (vmNet.UserRole != null && !(String.IsNullOrEmpty(vmNet.UserRole.Name)))
                    {
                        item.userRole = vmNet.UserRole.Name;
                    }
                    inventory.CurrentConfigItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate Get-SCVmNetwork logical Switches with exception {0}", ex);
                if (bThrowEx) { throw ex; }
            }

            return inventory;
        }

        public Dictionary<string, string> GetClouds()
        {
            return psHelper.GetClouds(" Get-SCCloud " + GetSCVMMArg());
        }

        /// <summary>
        /// Parses every apicInfra logical network definition into domain data, keyed by domain
        /// name; definitions that yield an empty domain name are skipped.
        /// </summary>
        public Dictionary<string, VMMDomainData> GetVmmDomains()
        {
            Dictionary<string, VMMDomainData> vmmDomDetails = new Dictionary<string, VMMDomainData>();
            string logicalNetworkName = string.Empty;
            String getCmd = "$apicLNs = @();\n";
            getCmd = getCmd + "$allLogicalNetworkDefinitions = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + ";\n";
            getCmd += @"
                    foreach ($logicalNetworkDefinition in $allLogicalNetworkDefinitions) {
                        if ($logicalNetworkDefinition.Name.StartsWith('apicInfra')) {
                            $apicLNs += $logicalNetworkDefinition;
                        }
                    }
                    return $apicLNs;";

            Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCmd, false);

            // each pobj would represent objects, PoSh Function output may not return list of object
            // hence SCVMM queries return one object as output in a list
            foreach (PSObject psObj in psObjColls)
            {
                LogicalNetworkDefinition lnd = psObj.BaseObject as LogicalNetworkDefinition;
                VMMDomainData vmmDomData = this.GetVmmDomName(lnd);

                VMMDomainData vmmDom;
                // TryGetValue before Add keeps the first definition's data, so for a domain with
                // several definitions the legacy flags come from whichever definition SCVMM listed
                // first.
                if (!string.IsNullOrEmpty(vmmDomData.VMMDomainName) && !vmmDomDetails.TryGetValue(vmmDomData.VMMDomainName, out vmmDom))
                {
                    vmmDomDetails.Add(vmmDomData.VMMDomainName, vmmDomData);
                }
            }

            return vmmDomDetails;
        }

        public string GetCloudbyLogicalNetworkName(string LogicalNetworkName)
        {
            string cloudName = string.Empty;
            //Need to use LogicalSwitch to get Cloud Information
            String NetworkServiceName = LogicalNetworkName.Replace("apicLogicalNetwork", "apicVswitch");
            string getCmd = " Get-SCLogicalSwitch " + GetSCVMMArg() + " -Name " + AppendQuotes(NetworkServiceName);
            LogicalSwitch logicalSwitch =  psHelper.GetLogicalSwitchByName(getCmd);
            if(logicalSwitch != null)
            {
                try
                {
                    // Everything after the first CloudName marker, trimmed, is the cloud name, so
                    // a description ending in CloudName Cloud1 yields Cloud1. An exception, such
                    // as one from a null description, is logged and the empty name returned.
                    int index = logicalSwitch.Description.IndexOf("CloudName") + "CloudName".Length;
                    int totalLen = logicalSwitch.Description.Length;
                    cloudName = logicalSwitch.Description.Substring(index, (totalLen - index)).Trim();
                    Logger.Writeline("Found Matching Cloud Name {0}", cloudName);
                }
                catch
                {
                    Logger.Writeline("Error Finding Cloud for Logical Network {0}", LogicalNetworkName);
                }
            }
            else
            {
                Logger.Writeline("Logical Switch with Name {0} does not exist", NetworkServiceName);
            }
            return cloudName;
        }


        // Query all relevant VMs on the APIC switch
        public bool GetVMsOnSwitch(Dictionary<Guid, VM> currentVms)
        {
            bool fSuccess = false;

            // Get the VMs
            try
            {
                List<VM> vms = psHelper.GetVMs(" Get-VM " + GetSCVMMArg());

                foreach (VM vm in vms)
                {
                    bool bValidVM = false;
                    Logger.Writeline("VM name --- {0} HostID {1}", vm.ID, vm.HostId);
                    foreach (VirtualNetworkAdapter vmNw in vm.VirtualNetworkAdapters)
                    {
                        if (vmNw.VMNetwork != null)
                        {
                            Logger.Writeline("VMNetwork Name {0}", vmNw.VMNetwork.Name);
                            bValidVM = true;
                        }
                    }
                    if (bValidVM)
                    {
                        // new Guid throws on a VMId that is not GUID text, and the catch turns
                        // that into false.
                        currentVms.Add(new Guid(vm.VMId), vm);
                    }
                }
                fSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate vms on switches with exception {0}", ex);
                fSuccess = false;
            }

            return fSuccess;
        }

        /// <summary>
        /// Connects one VM adapter to a VM network, or disconnects it. The adapter is found by a
        /// display name derived from its slot. Detaching an adapter that is not connected, or not
        /// found, returns quietly; attaching with no matching adapter throws
        /// InvalidProgramException.
        /// </summary>
        public void VmAttachOrDetach(string VmName, string vmNicName, string VmNetworkName, bool vmDetach = false)
        {
            Logger.Writeline(
                        "Doing VM {0} operation for vmName {1} vmNIC {2} on VmNetwork {3} ",
                        (vmDetach ? "Detach" : "Attach"), VmName, vmNicName, VmNetworkName
                        );


            // Get the VM networks
            string vmNicId = string.Empty;
            bool bexists = false;
            String getCmd = " Get-VM -Name " + AppendQuotes(VmName) + GetSCVMMArg();
            List<VM> vms = psHelper.GetVMs(getCmd);

            foreach (VM vm in vms)
            {
                // Get-VM -Name already filters, but the trimmed name is compared again ignoring
                // case, and every VM that matches is scanned.
                if (String.Compare(vm.Name.Trim(), VmName, true) == 0)
                {
                    Logger.Writeline("VM name --- {0} HostID {1}", vm.ID, vm.HostId);
                    foreach (VirtualNetworkAdapter vmNw in vm.VirtualNetworkAdapters)
                    {
                        // Adapter names are rebuilt from zero-based slots: SlotId 0 is Network
                        // Adapter 1 and SlotId 1 is Network Adapter 2, each compared with
                        // vmNicName ignoring case.
                        int SlotId = vmNw.SlotId + 1;
                        String VNicNameFromSlot = "Network Adapter " + SlotId;
                        if (String.Compare(VNicNameFromSlot, vmNicName, true) == 0)
                        {
                            vmNicId = vmNw.ID.ToString();
                            // A matching adapter that is disconnected still records its ID, so an
                            // attach can go ahead, while bexists stays false.
                            if (vmNw.VMNetwork == null)
                            {
                                // VMNetwork is null which is expected break the loop.
                                break;
                            }
                            Logger.Writeline(
                        "VM {0} is Attached to VMNetwork Name {0}", VmName, vmNw.VMNetwork.Name
                        );
                            // found VMNetwork might not be right time to exit the loop.
                            bexists = true;
                            break;
                        }
                    }
                }
            }

            // A detach of an adapter that is not connected, or not found, counts as already done.
            if (!bexists)
            {
                if (vmDetach)
                {
                    Logger.Writeline(
                    "nothing to do, VM {0} is not attached for vmNicName {1} vmNicId {2} to vmnetwork {3}.", VmName,vmNicName, vmNicId, VmNetworkName
                    );
                    return;
                }
            }

            // Reached only for an attach with no matching adapter, because bexists is only set
            // together with vmNicId.
            if (String.IsNullOrEmpty(vmNicId))
            {
                string ErrorMsg = string.Format("VM NicName {0} and its vnicID not found. Failed VM {1} operation for VM {2} on vmNIC {3} for VmNetwork {4}", vmNicName, (vmDetach ? "Detach" : "Attach"), VmName, vmNicName, VmNetworkName);
                Logger.Writeline(ErrorMsg);
                throw new System.InvalidProgramException(ErrorMsg);
            }

            // VM Nic adapter ID matches. Do detach or attach operation

            String cmd = "$VirtualNetworkAdapter = Get-SCVirtualNetworkAdapter -ID " + AppendQuotes(vmNicId) + " \n";
            // A detach clears both the logical network and the connection. An attach looks the VM
            // network up by name alone, without a logical network, and binds it to the adapter.
            if (vmDetach)
            {
                cmd = cmd + "Set-SCVirtualNetworkAdapter -VirtualNetworkAdapter $VirtualNetworkAdapter -NoLogicalNetwork -NoConnection";
                psHelper.ExecutePScommand(cmd, false);
            }
            else
            {
                cmd = cmd + "$VMNetwork = Get-SCVMNetwork -Name " + AppendQuotes(VmNetworkName) + " \n";
                cmd = cmd + "Set-SCVirtualNetworkAdapter -VirtualNetworkAdapter $VirtualNetworkAdapter -VMNetwork $VMNetwork";
                psHelper.ExecutePScommand(cmd, false);
            }
        }


        // Query all relevant Hosts on the APIC switch
        public bool GetHostsOnSwitch(Dictionary<Guid, VirtualNetwork> currentHosts, string HostName = "")
        {
            bool fSuccess = false;

            // Get the host virtual networks
            try
            {
                List<VirtualNetwork> virtualNetworks = psHelper.GetVirtualNetworks(" Get-SCVirtualNetwork " + GetSCVMMArg());

                // A null list counts as failure, while an empty list counts as success with
                // nothing added.
                if (virtualNetworks == null)
                {
                    Logger.Writeline("No hosts networks returned ");
                    return false;
                }

                foreach (VirtualNetwork vNetwork in virtualNetworks)
                {
                    if (vNetwork.LogicalSwitch == null)
                    {
                        Logger.Writeline("No Logical Switch");
                        continue;
                    }

                    if (vNetwork.VMHost == null)
                    {
                        Logger.Writeline("No Vm Host");
                        continue;
                    }

                    Logger.Writeline("Host name --- {0} Guid {1} Switch Name {2}, input HostName={3} ",
                        vNetwork.VMHost.Name, vNetwork.VMHostID, vNetwork.LogicalSwitch.Name, HostName);

                    if (vNetwork.VMHostNetworkAdapters == null || vNetwork.VMHostNetworkAdapters.Any() == false)
                    {
                        Logger.Writeline("Found empty VMHostNetworkAdapters, Skipping Host name --- {0} Guid {1} Switch Name {2}, input HostName={3} ",
                        vNetwork.VMHost.Name, vNetwork.VMHostID, vNetwork.LogicalSwitch.Name, HostName);
                        continue;
                    }

                    if (!String.IsNullOrEmpty(HostName))
                    {
                        // Substring match on lower-cased names, so it ignores case and HostName
                        // host1 also matches host10.
                        if (!vNetwork.VMHost.Name.ToLower().Contains(HostName.ToLower()))
                        {
                            Logger.Writeline("Mismatch Hostname, Skipping Host name --- {0} Guid {1} Switch Name {2}, input HostName={3} ",
                                vNetwork.VMHost.Name, vNetwork.VMHostID, vNetwork.LogicalSwitch.Name, HostName);
                            continue;
                        }

                        Logger.Writeline("Found Specific Host name --- {0} Guid {1} Switch Name {2}",
                            vNetwork.VMHost.Name, vNetwork.VMHostID, vNetwork.LogicalSwitch.Name);
                        currentHosts.Add(vNetwork.VMHostID, vNetwork);
                        break;
                    }

                    currentHosts.Add(vNetwork.VMHostID, vNetwork);
                }

                fSuccess = true;
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate Hosts with switches with exception {0}", ex);
                fSuccess = false;
            }

            return fSuccess;
        }

        // Update configuration
        public SCVMMNetworkInventory UpdateConfig(
            SCVMMConfigUpdate configUpdate, VmmDomain domain, out string expectionMsg,
            bool returnLatestInvtory = false
            )
        {
            expectionMsg = "";

            HashSet<string> itemsToQuery = new HashSet<string>();

            if (configUpdate.LogicalSwsToAdd != null)
            {
                SCVMMLogicalSwitchConfig logicalSw = null;

                // It is an error if there is more than 1 element in list - so will just update the first element
                if (configUpdate.LogicalSwsToAdd.Any())
                {
                    logicalSw = configUpdate.LogicalSwsToAdd.FirstOrDefault();
                    Logger.Writeline("Call to add Logical Switch with Name {0}", logicalSw.Name);
                    itemsToQuery.Add(logicalSw.Name);

                    // Add Logical Switch
                    this.AddLogicalSwitch(logicalSw);

                    // Enable Extension
                    this.EnableACISwitchExtension(domain, logicalSw.Name);
                }
            }

            if (configUpdate.LogicalSwExtsToAdd != null)
            {
                SCVMMLogicalSwitchConfig logicalSw = null;

                // It is an error if there is more than 1 element in list - so will just update the first element
                if (configUpdate.LogicalSwExtsToAdd.Any())
                {
                    logicalSw = configUpdate.LogicalSwExtsToAdd.FirstOrDefault();

                    Logger.Writeline("Call to add Logical Switch extension for switch {0}", logicalSw.Name);

                    this.EnableACISwitchExtension(domain, logicalSw.Name);
                }
            }

            if (configUpdate.VmNetworksToAdd != null)
            {
                foreach (SCVMMVmNetworkConfig vmNet in configUpdate.VmNetworksToAdd)
                {
                    try
                    {
                        // A VM network without IpPools is rejected before any SCVMM call. The
                        // exception is caught below like any other, so the rest of the batch still
                        // runs.
                        if (vmNet.IpPools == null)
                        {
                            Logger.Writeline("No IP Pools found");
                            throw new InvalidProgramException("No IP Pools found");
                        }

                        /* for error handling of one failed VmNetwork in batch of VmNetwork */
                        itemsToQuery.Add(vmNet.Name);

                        this.AddVmNetwork(vmNet);
                    }
                    catch (Exception e)
                    {
                        // Each failure overwrites expectionMsg, so after several failures only the
                        // last message reaches the caller, while every one is logged.
                        expectionMsg = e.Message;
                        Logger.Writeline("VmNetworksToAdd: Exception MSg: {0} \n Exception Details: {1}", e.Message, e.ToString());
                    }
                    
                }
            }

            if (configUpdate.VmNetworksToRemove != null)
            {
                foreach (SCVMMVmNetworkConfig vmNet in configUpdate.VmNetworksToRemove)
                {
                    Logger.Writeline("Remove VmNetwork {0}", vmNet.Name);
                    try
                    {

                        if (vmNet.IpPools == null)
                        {
                            Logger.Writeline("No IP Pools found");
                            throw new InvalidProgramException("No IP Pools found");
                        }

                        /* for error handling of one failed VmNetwork in batch of VmNetwork */
                        itemsToQuery.Add(vmNet.Name);

                        this.RemoveVmNetwork(vmNet);
                    }
                    catch(Exception e)
                    {
                        expectionMsg = e.Message;
                        Logger.Writeline("VmNetworksToRemove: Exception MSg: {0} \n Exception Details: {1}", e.Message, e.ToString());
                    }

                }
            }

            // Switch removal runs after all the VM network work in the batch.
            if (configUpdate.LogicalSwsToRemove != null)
            {
                SCVMMLogicalSwitchConfig logicalSw = null;

                // It is an error if there is more than 1 element in list - so will just update the first element
                if (configUpdate.LogicalSwsToRemove.Any())
                {
                    logicalSw = configUpdate.LogicalSwsToRemove.FirstOrDefault();
                    Logger.Writeline("Call to Remove Logical Switch with Name {0}", logicalSw.Name);
                    itemsToQuery.Add(logicalSw.Name);

                    // Remove Logical Switch
                    try
                    {
                        this.RemoveLogicalSwitch(logicalSw);
                    }
                    catch (Exception e)
                    {
                        expectionMsg = e.Message;
                        Logger.Writeline("LogicalSwsToRemove: Exception MSg: {0} \n Exception Details: {1}", e.Message, e.ToString());
                    }
                }
            }

            // Refresh the inventory only when the caller asks for it; this is a slow call.
            SCVMMNetworkInventory currentInventory = null;

            if (returnLatestInvtory)
            {
                // The returned inventory is the domain-wide one, without the itemsToQuery filter.
                currentInventory = this.GetCurrentInventory(domain, false);
            }

            return currentInventory;
        }

        /// <summary>
        /// Gives an existing VM network its missing subnet. One subnet VLAN, built from the first
        /// pool's subnet and EncapId, is set on the definition &lt;name&gt;_NS, and a VM subnet
        /// &lt;name&gt;_0 is created on it; for network Web these are Web_NS and Web_0. IpPools
        /// must hold at least one pool.
        /// </summary>
        private void CreateVmNetworkSubnet(SCVMMVmNetworkConfig vmNet)
        {
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            String ipSubnet = pool.IpSubnetAddr;

            string lndName = vmNet.Name + "_NS";
            string vmSubnetName = vmNet.Name + "_0";
            string getCmd = string.Empty;

            /* Update the parent logical network  */
            getCmd = getCmd + " $logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + " $vmNetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork\n";
            getCmd = getCmd + " $logicalNetworkDefinition = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork\n";

            getCmd = getCmd + " $allSubnetVlan = @() \n";
            getCmd = getCmd + " $allSubnetVlan += New-SCSubnetVLan " + GetSCVMMArg() + " -Subnet " + AppendQuotes(ipSubnet) + " -VLanID " + (vmNet.EncapId) + " \n";
            // The definition receives this one-entry list through -SubnetVLan before the new VM
            // subnet refers to the same list, so both carry the same subnet and VLAN.
            getCmd = getCmd + " Set-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition -Name " +
                AppendQuotes(lndName) + " -SubnetVLan $allSubnetVlan  \n";
            getCmd = getCmd + " $vmSubnet = New-SCVMSubnet " + GetSCVMMArg() + " -Name " + AppendQuotes(vmSubnetName)
                + " -LogicalNetworkDefinition $logicalNetworkDefinition -SubnetVLan $allSubnetVlan -VMNetwork $vmNetwork \n";

            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// Ensures a VM network exists with a subnet and records its SCVMM ID in net.GUID. The
        /// network is found by GUID, or without one by name within the parent logical network; with
        /// neither set it throws. Found with a subnet, nothing changes; found without one, only the
        /// subnet is added. Not found, the parent network and definition are prepared, the network
        /// is created, and then looked up again for its ID.
        /// </summary>
        public void AddVmNetwork(SCVMMVmNetworkConfig net)
        {
            string getCmd = string.Empty;

            if (!String.IsNullOrEmpty(net.GUID))
            {
                getCmd = getCmd + " Get-SCVmNetwork " + GetSCVMMArg() + " -ID " + AppendQuotes(net.GUID) + "\n";
            }
            else if (!String.IsNullOrEmpty(net.ParentLogicalNetwork))
            {
                getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(net.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "if ($logicalNetwork) { Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(net.Name) + " -LogicalNetwork $logicalNetwork } \n";
            }
            else
            {
                throw new System.ArgumentNullException("VMNetwork: {0} is not associated to a Logical Network", net.Name);
            }

            VMNetwork rvm = psHelper.GetVMNetworkByName(getCmd);

            //Even if Get-SCVMNetwork returns Null for non-existing VMNetwork it is not error from SCVMM.
            // However, to make the upper layer code simple we return success case here
            // In this case we should go through the create case function below, but the rvm is not null so we don't
            if (rvm != null)
            {
                // net.GUID is written back into the caller's config object, so later steps on the
                // same config can look the network up by ID.
                net.GUID = rvm.ID.ToString();
                Logger.Writeline("Found the VmNetwork {0} with GUID {1} ", net.Name, net.GUID);
                if ( ( rvm.VMSubnet == null ) || ! rvm.VMSubnet.Any() || 
                     ( rvm.VMSubnet.FirstOrDefault().SubnetVLans == null) ||
                     ! rvm.VMSubnet.FirstOrDefault().SubnetVLans.Any())
                {
                    Logger.Writeline("For VmNetwork {0} subnet is missing", net.Name);
                    CreateVmNetworkSubnet(net);
                    return;
                }
            }
            else
            {
                Logger.Writeline("Cannot find the VmNetwork {0}", net.Name);
                this.UpdateParentLogicalNetwork(net);

                // The network's own EncapType, not the instance field, picks the creation path.
                // NVGRE uses network virtualization; anything else goes through AddVmNetworkEx,
                // which then chooses VLAN or no isolation from the instance field.
                if (net.EncapType != SCVMMEncapType.NVGRE)
                {
                    this.AddVmNetworkEx(net);
                }
                else
                {
                    this.AddVmNetworkNvgre(net);
                }

                // The new network is looked up again by name and parent network, since its ID is
                // not known yet. If nothing is found, net.GUID stays unset without an error.
                getCmd = " $logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(net.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + " Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(net.Name) + " -LogicalNetwork $logicalNetwork\n";
                rvm = psHelper.GetVMNetworkByName(getCmd);
                if (rvm != null) { 
                    net.GUID = rvm.ID.ToString();
                    Logger.Writeline("Found the VmNetwork {0} with GUID {1} ", net.Name, net.GUID);
                }
            }
        }

        /// <summary>
        /// Renames an existing VM network, found by net.GUID, and its related objects to the names
        /// derived from the config: network N, subnet N_0, definition N_NS, and the pool name from
        /// GetIpPoolName. Returns true when the network was found and the rename script ran, and
        /// false when no network has that ID. A config without a GUID throws, and IpPools must not
        /// be null.
        /// </summary>
        public bool UpdateSCVMMNetworkName(SCVMMVmNetworkConfig vmNet)
        {
            var vmNetworkFullName = ApicTenant.GetVmNetworkName(vmNet.Tenant, vmNet.ApName, vmNet.EpgName, vmNet.epgDelimiter, vmNet.vmmDomName, vmNet.customEpgName);
            var subNetName = vmNetworkFullName + "_0";
            var lndName = vmNetworkFullName + "_NS";
            /* Static Ip Pools */
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            var ipPoolName = GetIpPoolName(vmNet, pool);
            string getCmd = string.Empty;
            bool bIsStaticIPPoolRenamed = true;

            if (!String.IsNullOrEmpty(vmNet.GUID))
            {
                getCmd = "Get-SCVMNetwork " + GetSCVMMArg() + " -ID " + AppendQuotes(vmNet.GUID);
            }
            else
            {
                throw new System.ArgumentNullException("VMNetwork: {0} is not associated to a Logical Network", vmNet.Name);
            }

            VMNetwork rvm = psHelper.GetVMNetworkByName(getCmd);

            /* Rename VM Network , SCVMM Subnet, LogicalNetworkDefinition Name */
            if (rvm != null)
            {
                // If the static ip pool is modified, try to add the Static IPPool in case its missing
                // This is to allow  IPPool existance a  part of the rename vmnet API call instead of new operation
                // since we do not control delete order for the below two operations.
                // 1. User Deletes static ip pool via APIC/OpenStack.
                // 2. API to remove Staic IPPool in WAP returns but Async SCVMM Job in progress and not yet done/saved on db
                // 3. API to rename VM does not find IPPool in SCVMM, becausee above is pending and hence will try to add a new one
                if (vmNet.ModifiedIpPool && IsStaticIPPoolParamsValid(pool))
                {
                    AddStaticIpPool(vmNet, string.Empty);
                } 

                /* Rename Flow */   
                bIsStaticIPPoolRenamed = true;    
                getCmd = "$vmnetwork = Get-SCVMNetwork " + GetSCVMMArg() + "-ID " + AppendQuotes(vmNet.GUID) + "\n";
                getCmd = getCmd + "$vmsubnetList = Get-SCVMSubnet -VMNetwork $vmnetwork\n";
                getCmd = getCmd + "if ($vmsubnetList) {$vmsubnet = $vmsubnetList[0]} \n";
                getCmd = getCmd + "$ln = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";

                getCmd = getCmd + "if ($vmsubnet) {\n";
                // The definition is looked up under the network's current name plus _NS before any
                // renaming; if that fails, it is matched by the subnet and VLAN of the first VM
                // subnet. The renames follow in the order subnet, network, definition, pool, all
                // inside the if, so a network without a VM subnet is not renamed at all.
                getCmd = getCmd + "   $lndName = $vmnetwork.Name + " + AppendQuotes("_NS") + "\n";
                getCmd = getCmd + "   $lnd = Get-SCLogicalNetworkDefinition $lndName -LogicalNetwork $ln\n";
                getCmd = getCmd + "   if ($lnd -eq $null) {\n";
                getCmd = getCmd + "      $lnd = Get-SCLogicalNetworkDefinition -Subnet $vmsubnet.SubnetVlans.Subnet -VLanID $vmsubnet.SubnetVlans.VLanID -LogicalNetwork $ln\n";
                getCmd = getCmd + "   }\n";
                getCmd = getCmd + "   Set-SCVMSubnet -VMSubnet $vmsubnet -Name " + AppendQuotes(subNetName) + "\n";
                getCmd = getCmd + "   Set-SCVMNetwork -VMNetwork $vmnetwork -Name " + AppendQuotes(vmNetworkFullName) + "\n";
                getCmd = getCmd + "   Set-SCLogicalNetworkDefinition -LogicalNetworkDefinition $lnd -Name " + AppendQuotes(lndName) + "\n";
                getCmd = getCmd + "   $ippool = Get-SCStaticIPAddressPool " + GetSCVMMArg() + " -LogicalNetworkDefinition $lnd\n";
                getCmd = getCmd + "   if ($ippool) {\n";
                getCmd = getCmd + "       Set-SCStaticIPAddressPool -StaticIPAddressPool $ippool -Name " + AppendQuotes(ipPoolName) + "\n";
                getCmd = getCmd + "   }\n";
                getCmd = getCmd + "}";
                psHelper.ExecutePScommand(getCmd, false);
            }
            else
                bIsStaticIPPoolRenamed = false;

            return bIsStaticIPPoolRenamed;
        }

        /// <summary>
        /// True only when the VM network exists in its parent logical network and has a VM subnet
        /// with at least one subnet VLAN, the same test AddVmNetwork uses to decide whether to add
        /// a subnet. net.GUID is set whenever the network is found.
        /// </summary>
        public bool IsCompleteVmNetwork(SCVMMVmNetworkConfig net)
        {
            string getCmd = string.Empty;

            getCmd = getCmd + " $logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(net.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + " Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(net.Name) + " -LogicalNetwork $logicalNetwork\n";
            VMNetwork rvm = psHelper.GetVMNetworkByName(getCmd);

            //Even if Get-SCVMNetwork returns Null for non-existing VMNetwork it is not error from SCVMM.
            if (rvm != null)
            {
                net.GUID = rvm.ID.ToString();
                Logger.Writeline("Found the VmNetwork {0} with GUID {1} ", net.Name, net.GUID);
                if ((rvm.VMSubnet == null) || !rvm.VMSubnet.Any() ||
                    (rvm.VMSubnet.FirstOrDefault().SubnetVLans == null) ||
                    !rvm.VMSubnet.FirstOrDefault().SubnetVLans.Any())
                {
                    Logger.Writeline("For VmNetwork {0} subnet is missing", net.Name);
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the network service paired with a switch (apicVswitch replaced by APIC). A
        /// missing service is accepted without error, and an empty result from the removal is only
        /// logged, not thrown.
        /// </summary>
        public void RemoveLogicalSwitchExtension(string switchName)
        {
            string NetworkServiceName = switchName.Replace("apicVswitch", "APIC");
            Command getSvcCommand = new Command("Get-SCNetworkService");
            CommandParameter vmmServer = new CommandParameter("VMMServer", vmmStampId);
            CommandParameter networkSvcName = new CommandParameter("Name", NetworkServiceName);
            getSvcCommand.Parameters.Add(vmmServer);
            getSvcCommand.Parameters.Add(networkSvcName);
            PSObject networkSvcObj = this.GetSingleObj(psHelper.ExecutePScommand(getSvcCommand));
            // GetSingleObj gives null for zero or several services, and both cases are treated as
            // nothing to remove.
            NetworkService networkSvc = (networkSvcObj == null) ? null : networkSvcObj.BaseObject as NetworkService;
            
            if (networkSvc != null) 
            {
                Command getCommand = new Command("Remove-SCNetworkService");
                CommandParameter fabric = new CommandParameter("NetworkService", networkSvc);
                getCommand.Parameters.Add(fabric);

                // Remove the host provider
                Collection<PSObject> results = psHelper.ExecutePScommand(getCommand);
                if (results.Count == 0)
                {
                    Logger.Writeline("Failed to delete network service {0}", NetworkServiceName);
                }
            }

            return;
        }

        /// <summary>
        /// True when a virtual network named after the switch refers to that switch, that is, when
        /// the switch is deployed on at least one host; the host adapters found are only logged. A
        /// missing switch, or no virtual networks, gives false.
        /// </summary>
        public bool LogicalSwitchHasHostsAttached(string lsName)
        {
            // Find Logical Switch by name
            String getCmd = " Get-SCLogicalSwitch " + GetSCVMMArg() + " -Name " + AppendQuotes(lsName);
            LogicalSwitch logicalSwitch = psHelper.GetLogicalSwitchByName(getCmd);
            if (logicalSwitch == null)
            {
                Logger.Writeline("Logical Switch with Name {0} does not exist", lsName);
                return false;
            }
            
            // Check if VirtualNetwork exists with host
            getCmd = " Get-SCVirtualNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(lsName);
            List<VirtualNetwork> virtualNetworks = psHelper.GetVirtualNetworks(getCmd);

            if(virtualNetworks.Count == 0) { return false; }

            bool hasHost = false;
            foreach (VirtualNetwork virtualNetwork in virtualNetworks)
            {
                // Let us iterate until all virtual network adapter is deleted.
                if (logicalSwitch == virtualNetwork.LogicalSwitch)
                {
                    Logger.Writeline("LogicalSwitch: " + lsName + " Deployed to Host: " + virtualNetwork.VMHost +
                        " with ID: " + virtualNetwork.VMHostID);

                    List<HostNetworkAdapter> hostNwAdaptors = virtualNetwork.VMHostNetworkAdapters;

                    foreach (HostNetworkAdapter hNwAdpt in hostNwAdaptors)
                    {
                        Logger.Writeline("LogicalSwitch: " + lsName + " Deployed to HostAdapter: " + hNwAdpt.Name + " ConnectionName: " + hNwAdpt.ConnectionName);
                    }

                    hasHost = true;
                }
            }

            return hasHost;
        }

        /// <summary>
        /// Deletes a switch by name and then its network service. A switch that does not exist is
        /// not an error. The switch is found with a where filter over the full list, and
        /// PowerShell's -eq in it ignores case.
        /// </summary>
        public void RemoveLogicalSwitch(SCVMMLogicalSwitchConfig ls)
        {

            //Even if Get-SCLogicalSwitch returns Null for non-existing LogicalSwitch it is not error from SCVMM - OpenStack Check. 
            String getCmd = " Get-SCLogicalSwitch " + GetSCVMMArg() + "| where { $_.Name -eq ";
            getCmd = getCmd + AppendQuotes(ls.Name) + " }";
            LogicalSwitch rls = psHelper.GetLogicalSwitchByName(getCmd);
            if (rls == null)
            {
                Logger.Writeline("Logical Switch with Name {0} does not exist", ls.Name);
                return;
            }

            getCmd = "$LgclSw = Get-SCLogicalSwitch " + GetSCVMMArg() + "| where { $_.Name -eq " + AppendQuotes(ls.Name) + " } \n";
            getCmd = getCmd + " Remove-SCLogicalSwitch " + GetSCVMMArg() + " -LogicalSwitch $LgclSw";

            // The removal script's output is read as a switch. A null result is taken as failure
            // and throws InvalidProgramException, and the network service is then not removed.
            rls = psHelper.GetLogicalSwitchByName(getCmd);
            if (rls == null)
            {
                throw new System.InvalidProgramException(string.Format("Failed to delete Logical Switch {0}", ls.Name));
            }

            // remove the opaquedata
            this.RemoveLogicalSwitchExtension(ls.Name);
        }

        /// <summary>
        /// Creates a switch only when none of that name exists; an existing switch returns at once,
        /// so its uplink port profile is not touched either. For a new switch the domain's uplink
        /// port profile is created or updated with the requested LACP mode first, since the uplink
        /// port profile set created below refers to that profile.
        /// </summary>
        public void AddLogicalSwitch(SCVMMLogicalSwitchConfig ln)
        {
            //Even if Get-SCLogicalSwitch returns Null for non-existing LogicalSwitch it is not error from SCVMM - OpenStack Check. 
            string getCmd = " Get-SCLogicalSwitch " + GetSCVMMArg() + "| where { $_.Name -eq ";
            getCmd = getCmd + AppendQuotes(ln.Name) + " }";
            LogicalSwitch rls = psHelper.GetLogicalSwitchByName(getCmd);
            if (rls != null)
            {
                Logger.Writeline("Found the Logical Switch with Name {0}", ln.Name);
                return;
            }

            //DefaultUplinkPortProfile
            var uplinkPortProfile = GetUplinkPortProfileName(ln.vmmDomName);

            //Create new profile
            this.AddDefaultUplinkPortProfile(uplinkPortProfile, ln.LacpModeEnable);

            getCmd = "$logicalSwitch = New-SCLogicalSwitch " + GetSCVMMArg() + " -Name ";
            getCmd = getCmd + AppendQuotes(ln.Name);
            // The switch gets SR-IOV off, Team uplink mode and the Description from the config,
            // which GetSwitchInfo and GetCloudbyLogicalNetworkName later read back.
            getCmd = getCmd + " -Description " + AppendQuotes(ln.Description) + " -EnableSriov $false -SwitchUplinkMode " + AppendQuotes("Team");
            getCmd = getCmd + "\n";
            getCmd = getCmd + "$nativeProfile = Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortProfile) + "\n";

            // Create the uplink port profile set
            getCmd = getCmd + "New-SCUplinkPortProfileSet " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortProfile);
            getCmd = getCmd + " -LogicalSwitch $logicalSwitch -NativeUplinkPortProfile $nativeProfile";
            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// Drops the first underscore-separated token and rejoins the rest with underscores,
        /// trimming each: apicVswitch_Dom_A gives Dom_A. Empty tokens vanish, so a__b gives b, and
        /// a name with a single token only logs an error. The set only gains names it does not yet
        /// hold.
        /// </summary>
        private void UpdateSCVMMObjectNames(HashSet<string> objectNames, string name)
        {
            string vmmObject = string.Empty;
            string[] separators = new string[] { "_" };
            string[] result = name.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            //Only needed for LegacyWap apicSwitches
            if (result.Length >= 2 && !(string.IsNullOrEmpty(result[1])))
            {
                // i runs from 2 up to the token count and reads token i-1, so the loop visits the
                // second token through the last one.
                for (int i = 2; result.Length >= i; i++)
                {
                    if (i == 2)
                    {
                        vmmObject = result[i - 1].Trim();
                    }
                    else
                    {
                        vmmObject = vmmObject + separators[0] + result[i - 1].Trim();
                    }
                }
                
                if (!string.IsNullOrEmpty(vmmObject))
                {
                    if (!objectNames.Contains(vmmObject))
                    {
                        objectNames.Add(vmmObject);
                    }
                    Logger.Writeline("Found vmmDomain= {0} from Logical Switch Name= {1} ", vmmObject, name);
                }
            }
            else
            {
                Logger.Writeline("Error in name: {0}", name);
            }
        }

        /// <summary>
        /// Collects domain names from every switch whose name contains lsPrefix anywhere, ignoring
        /// case, by stripping the first token of each matching name.
        /// </summary>
        public void GetVmmDomNamesFromLogicalSwitches(HashSet<string> apicObjectNames, string lsPrefix)
        {
            string getCmd = " Get-SCLogicalSwitch " + GetSCVMMArg();

            List<LogicalSwitch> lsList = psHelper.GetLogicalSwitches(getCmd);

            // Loop till get the right switch
            foreach (LogicalSwitch ls in lsList)
            {
                String lsName = ls.Name;
                var vswitches = String.Empty;

                Logger.Writeline("Logical Switch Name= {0} Looking for lsPrefiox= {1} ", lsName, lsPrefix);

                if ((lsName.IndexOf(lsPrefix, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    Logger.Writeline("Found Logical Switch Name= {0} Matching lsPrefiox= {1} having Description {2}", lsName, lsPrefix, ls.Description);

                    this.UpdateSCVMMObjectNames(apicObjectNames, ls.Name);
                }
            }
        }

        /// <summary>
        /// Same collection as GetVmmDomNamesFromLogicalSwitches, applied to logical network names.
        /// </summary>
        public void GetVmmDomNamesFromLogicalNetworks(HashSet<string> apicObjectNames, string lsPrefix)
        {
            string getCmd = " Get-SCLogicalNetwork " + GetSCVMMArg();

            List<LogicalNetwork> lsList = psHelper.GetLogicalNetworks(getCmd);

            // Loop till get the right switch
            foreach (LogicalNetwork ln in lsList)
            {
                String lnName = ln.Name;
                var vswitches = String.Empty;

                Logger.Writeline("Logical Network Name= {0} Looking for lsPrefiox= {1} ", lnName, lsPrefix);

                if ((lnName.IndexOf(lsPrefix, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    Logger.Writeline("Found Logical Network Name= {0} Matching lsPrefiox= {1} ", lnName, lsPrefix);
                    this.UpdateSCVMMObjectNames(apicObjectNames, ln.Name);
                }
            }
        }

        public NativeUplinkPortProfile GetUplinkPortProfile(string uplinkPortprofile)
        {

            string getCmd = "Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortprofile);
            NativeUplinkPortProfile np = psHelper.GetNativeUplinkPortProfileByName(getCmd);
            return np;
        }

        /// <summary>
        /// Creates the named native uplink port profile or, when it exists, rewrites its teaming
        /// settings, so the LACP mode of the latest call wins. Disabled LACP maps to HyperVPort
        /// load balancing with SwitchIndependent teaming; any other mode maps to TransportPorts
        /// with Lacp.
        /// </summary>
        public void AddDefaultUplinkPortProfile(string uplinkPortprofile, SCVMMLacpMode LacpMode = SCVMMLacpMode.DISABLED)
        {

            string getCmd = "Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortprofile);
            NativeUplinkPortProfile np = psHelper.GetNativeUplinkPortProfileByName(getCmd);
            if (np == null)
            {
                Logger.Writeline(
                  "Cannot find the default uplink port profile, creating it");
                // A new profile starts with an empty definition list;
                // UpdateLogicalNetworkDefinition attaches definitions to it later.
                getCmd = "$definition = @()\n";
                getCmd = getCmd + "New-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name ";
                if (LacpMode == SCVMMLacpMode.DISABLED)
                {
                    getCmd = getCmd + AppendQuotes(uplinkPortprofile) + " -Description \"\" -LogicalNetworkDefinition $definition -EnableNetworkVirtualization $false -LBFOLoadBalancingAlgorithm " + AppendQuotes("HyperVPort") +
                       " -LBFOTeamMode " + AppendQuotes("SwitchIndependent") + " ";
                }
                else
                {
                    getCmd = getCmd + AppendQuotes(uplinkPortprofile) + " -Description \"\" -LogicalNetworkDefinition $definition -EnableNetworkVirtualization $false -LBFOLoadBalancingAlgorithm " + AppendQuotes("TransportPorts") +
                       " -LBFOTeamMode " + AppendQuotes("Lacp") + " ";
                }

                psHelper.ExecutePScommand(getCmd, false);
            }
            else
            {
                Logger.Writeline("uplink port profile {0} already exists.", uplinkPortprofile);
                // The existing profile is fetched by an exact-name where filter over the full list
                // and updated in place; no definitions are added or removed here.
                getCmd = "$portProfile =  Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + "| where { $_.Name -eq ";
                getCmd = getCmd + AppendQuotes(uplinkPortprofile) + " }\n";

                // ### WORKAROUND ### //
                // Bug in SCVMM PowerShell w.r.t " -NativeUplinkPortProfile $portProfile" being set rather than 
                // the parameters, so we need the remove-scvirtualswitch extension as well to clean up the "id" field 
                // Otherwise for subseuqent changes it assumes fields to be uplink profile instead of the switch config fields
                if (LacpMode == SCVMMLacpMode.DISABLED)
                {
                    getCmd = getCmd + "Set-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -NativeUplinkPortProfile $portProfile -Description \"\" -EnableNetworkVirtualization $false -LBFOLoadBalancingAlgorithm " + AppendQuotes("HyperVPort") +
                       " -LBFOTeamMode " + AppendQuotes("SwitchIndependent") + " ";
                    Logger.Writeline("uplink port profile {0} updating with LACPMode disabled.", uplinkPortprofile);
                }
                else
                {
                    getCmd = getCmd + "Set-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -NativeUplinkPortProfile $portProfile -Description \"\" -EnableNetworkVirtualization $false -LBFOLoadBalancingAlgorithm " + AppendQuotes("TransportPorts") +
                       " -LBFOTeamMode " + AppendQuotes("Lacp") + " ";
                    Logger.Writeline("uplink port profile {0} updating with LACPMode enabled.", uplinkPortprofile);
                }

                psHelper.ExecutePScommand(getCmd, false);
            }
        }

        /// <summary>
        /// Returns true when the domain's profile is absent, either from the start or after the
        /// removal, which a second query confirms; false means the profile still exists.
        /// </summary>
        public bool RemoveUplinkPortProfile(string vmmDomName)
        {
            var uplinkPortprofile = GetUplinkPortProfileName(vmmDomName);
            string getCmd = " Get-SCNativeUplinkPortProfile " + GetSCVMMArg() +  " -Name " + AppendQuotes(uplinkPortprofile);
            NativeUplinkPortProfile np = psHelper.GetNativeUplinkPortProfileByName(getCmd);

            if (np == null)
            {
                Logger.Writeline("UplinkPortProfile {0} does not exist, nothing to delete.", uplinkPortprofile);
                return true;
            }

            Logger.Writeline("Deleting uplink port profile {0} .", uplinkPortprofile);
            getCmd = "$portProfile =  Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortprofile) + "\n";
            getCmd = getCmd + "Remove-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -NativeUplinkPortProfile $portProfile ";

            psHelper.ExecutePScommand(getCmd, false);

            // Verify the profile has been deleted
            getCmd = " Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortprofile);
            np = psHelper.GetNativeUplinkPortProfileByName(getCmd);

            if (np == null)
            {
                Logger.Writeline("Success: UplinkPortProfile {0} deleted.", uplinkPortprofile);
                return true;
            }

            Logger.Writeline("Failed: UplinkPortProfile {0} delete.", uplinkPortprofile);
            return false;
        }

        /// <summary>
        /// Creates the parent logical network if it is missing and, for non-NVGRE networks, its
        /// definition. The isolation flags follow the instance encapsulation from Init: VLAN gives
        /// definition-based isolation without network virtualization, while any other value enables
        /// virtualization with GRE. An empty result from the creation script throws
        /// InvalidProgramException. IpPools must not be null.
        /// </summary>
        public void UpdateParentLogicalNetwork(SCVMMVmNetworkConfig vmNet)
        {
            /*Used for Ip Pool creation at the LND */
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            if (pool == null)
            {
                throw new InvalidProgramException("No Ip Pools found in VmNetworks");
            }
            String ipSubnet = pool.IpSubnetAddr;

            /* Update the parent logical network  */
            string getCmd = "";

            getCmd = " Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork);

            LogicalNetwork ln = psHelper.GetLogicalNetworkByName(getCmd);
            if (ln == null)
            {
                getCmd = "New-SCLogicalNetwork  " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork);

                // Passed only after CheckAllowDynamicVlanOnVnic has seen the property on this
                // server's cmdlets.
                if (AllowDynamicVlanOnVnic)
                {
                    getCmd = getCmd + " -AllowDynamicVlanOnVnic $true";
                }

                if (encapsulation == SCVMMEncapType.VLAN)
                {
                    getCmd = getCmd + " -LogicalNetworkDefinitionIsolation $true -EnableNetworkVirtualization $false -UseGRE $false -IsPVLAN $false \n";
                }
                else
                {
                    getCmd = getCmd + " -LogicalNetworkDefinitionIsolation $false -EnableNetworkVirtualization $true -UseGRE $true -IsPVLAN $false \n";
                }

                Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCmd, false) ;
                if(!psObjColls.Any())
                {
                    throw new InvalidProgramException(string.Format("Failed to add Logical network {0}", vmNet.ParentLogicalNetwork));
                }
            }

            // This check reads the network's own EncapType, so an NVGRE network gets its logical
            // network here but no VLAN definition.
            if (vmNet.EncapType != SCVMMEncapType.NVGRE)
            {
                this.UpdateLogicalNetworkDefinition(vmNet, ipSubnet);
            }
        }

        public bool IsCloudExists(String cloud)
        {
            return psHelper.IsCloudExists(cloud);
        }

        /// <summary>
        /// Points the definition &lt;name&gt;_NS at one subnet VLAN made from the first pool's
        /// subnet and the config's current EncapId. Throws when there is no pool; nothing checks
        /// beforehand that the definition exists.
        /// </summary>
        public void UpdateLogicalNetworkDefinitionVlan(SCVMMVmNetworkConfig vmNet)
        {
            Logger.Writeline("Updating VLAN for VMNetwork {0} LND", vmNet.Name);

            /*Used for Ip Pool creation at the LND */
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            if (pool == null)
            {
                throw new InvalidProgramException("No Ip Pools found in VmNetworks");
            }
            String ipSubnet = pool.IpSubnetAddr;


            /* Update the LogicalNetworkDefinition  */
            string getCmd = "";
            string lndName = vmNet.Name + "_NS";
            getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + "$logicalNetworkDefinition = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork\n";
            getCmd += "$allSubnetVlan = @() \n";
            getCmd = getCmd + "$allSubnetVlan += New-SCSubnetVLan " + GetSCVMMArg() + " -Subnet " + AppendQuotes(ipSubnet) + " -VLanID " + (vmNet.EncapId) + " \n";
            getCmd = getCmd + " Set-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition -Name " + AppendQuotes(lndName) + " -SubnetVLan $allSubnetVlan";

            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// Ensures that the definition &lt;name&gt;_NS exists, that it is attached to the domain's
        /// uplink port profile, and, for NVGRE instances, that it carries a pool. The steps run in
        /// that order because the profile update looks the definition up by name.
        /// </summary>
        private void UpdateLogicalNetworkDefinition(SCVMMVmNetworkConfig vmNet, String ipSubnet)
        {

            //Get LogicalNetworkDefinition
            string lndName = vmNet.Name + "_NS";
            String getCmd = string.Empty;
            getCmd = getCmd + " $logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + " Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork\n";

            LogicalNetworkDefinition lnd = psHelper.GetLogicalNetworkDefinitionByName(getCmd);

            //Create the LND if it doesnt Exist
            if (lnd == null)
            {
                // LND not Found create the LND
                getCmd = "\n" + " $logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "$allHostGroups = @() \n";

                bool bFound = false;

                // A new definition spans every host group of the config's cloud. A cloud with none
                // throws InvalidOperationException before anything is created.
                foreach (String hostGroup in psHelper.GetHostGroupsInCloud(vmNet.Cloud))
                {
                    bFound = true;

                    getCmd = getCmd + "$allHostGroups += Get-SCVMHostGroup " + GetSCVMMArg() + " -Name " + AppendQuotes(hostGroup) + " \n";
                }

                if (!bFound)
                {
                    throw new InvalidOperationException("Could not find any hostgroups");
                }
                
                getCmd = getCmd + "$allSubnetVlan = @() \n";
                getCmd = getCmd + "$allSubnetVlan += New-SCSubnetVLan " + GetSCVMMArg() + " -Subnet " + AppendQuotes(ipSubnet) + " -VLanID " + (vmNet.EncapId) + " \n";

                getCmd = getCmd + "New-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork -VMHostGroup $allHostGroups -SubnetVLan $allSubnetVlan";
                Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCmd, false) ;
                if(!psObjColls.Any())
                {
                    throw new InvalidProgramException(string.Format("Failed to add Logical network definition {0}", lndName));
                }
            }

            //This might fail if LND is already present in port profile, hence we query LND from port profile first
            var uplinkPortProfile = GetUplinkPortProfileName(vmNet.vmmDomName);
            if (psHelper.DoesPortProfileHaveLND(uplinkPortProfile, lndName) == true)
            {
                Logger.Writeline("The Port Profile {0} already has LND {1}",
                    uplinkPortProfile, lndName);
            } else { 
            //Update the Port Profile with the LND
                getCmd = "$portProfile = Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortProfile) + " \n";

                getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "$logicalNetworkDefinitionsToAdd = @()\n";
                getCmd = getCmd + "$logicalNetworkDefinitionsToAdd += Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork\n";
                getCmd = getCmd +
                    "Set-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -NativeUplinkPortProfile $portProfile -Name " + AppendQuotes(uplinkPortProfile) +
                    " -Description \"\" -EnableNetworkVirtualization $false -AddLogicalNetworkDefinition $logicalNetworkDefinitionsToAdd";
                Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCmd, false) ;
                // An empty result from the profile update is taken as failure and throws
                // InvalidProgramException.
                if(!psObjColls.Any())
                {
                    throw new InvalidProgramException(string.Format("Failed to update Uplink Port profile with LNDEF {0}", lndName ));
                }
            }

            // Add Static IP pools
            if (encapsulation == SCVMMEncapType.NVGRE)
            {
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "$vtepLnd = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + "-Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork\n";
                string vtepPoolName = vmNet.Name + "_IP";

                getCmd = getCmd + "New-SCStaticIPAddressPool " + GetSCVMMArg() + " -Name " + AppendQuotes(vtepPoolName) + " -Subnet " + AppendQuotes(ipSubnet) + " -LogicalNetworkDefinition $vtepLnd";
                psHelper.ExecutePScommand(getCmd, false);
            }
        }

        // update host groups in all the LNDs attached to the given logicalnetwork
        public void UpdateHostGroupInAllLND(string cloudName, string logicalNetworkName, List<string> hgAlreadyAttached,
            VmmDomain vmmDomPInstance = null)
        {
            string getCmd = "";
            string getCmd1 = "";

            getCmd1 = "$allHostGroups = @() \n";

            List<string> hgNewList = new List<string>();

            List<string> apicHostGroup = new List<string>();
            // apicHostGroup collects the cloud's groups, and hgNewList those the caller has not
            // recorded yet.
            foreach (String hostGroup in psHelper.GetHostGroupsInCloud(cloudName))
            {
                apicHostGroup.Add(hostGroup);
                if (!hgAlreadyAttached.Contains(hostGroup))
                {
                    Logger.Writeline("Found new HG {0}, preparing to add in LND", hostGroup);
                    hgNewList.Add(hostGroup);
                }
                getCmd1 = getCmd1 + "$allHostGroups += Get-SCVMHostGroup " + GetSCVMMArg() + " -Name " + AppendQuotes(hostGroup) + " \n";
            }

            // With no new group nothing is compared, so a definition holding groups outside the
            // cloud keeps them until a new group appears.
            if (hgNewList.Count <= 0)
            {
                return;
            }

            // get LND one by one from SCVMM each time
            List<LogicalNetworkDefinition> lnd_list_scvmm = psHelper.GetLogicalNetworkDefinitionsByLogicalNetwork(logicalNetworkName);
            foreach (LogicalNetworkDefinition lnd_scvmm in lnd_list_scvmm)
            {
                getCmd = "$allHostGroups = @() \n";
                getCmd = getCmd + "$removeHG = @() \n";

                List<string> hgAddList = new List<string>();
                List<string> hgRemoveList = new List<string>();
                bool getCmdNeeded = false;
                
                // Groups on the definition that the cloud does not have are listed for removal.
                foreach (HostGroup hg in lnd_scvmm.HostGroups)
                {
                    if (apicHostGroup.Contains(hg.Name) == false)
                    {
                        hgRemoveList.Add(hg.Name);
                    }
                }

                // Cloud groups missing from the definition, compared ignoring case, are listed for
                // addition.
                foreach (string hgOrphan in apicHostGroup)
                {
                    int foundH = 0;
                    foreach (HostGroup hg in lnd_scvmm.HostGroups)
                    {
                        if (String.Compare(hg.Name, hgOrphan, true) == 0)
                        {
                            foundH = 1;
                        }
                    }

                    if (foundH == 0)
                    {
                        hgAddList.Add(hgOrphan);
                    }
                }

                // A heartbeat goes out once per definition through the domain object, so a run
                // over many definitions keeps reporting.
                if (vmmDomPInstance != null)
                {
                    vmmDomPInstance.CheckAndSendHBToAPic("UpdateHostGroupInAllLND");
                }
                
                foreach (string hg in hgAddList)
                {
                    getCmd = getCmd + "$allHostGroups += Get-SCVMHostGroup " + GetSCVMMArg() + " -Name " + AppendQuotes(hg) + " \n";
                    getCmdNeeded = true;
                }

                foreach (string hg in hgRemoveList)
                {
                    getCmd = getCmd + "$removeHG += Get-SCVMHostGroup " + GetSCVMMArg() + " -Name " + AppendQuotes(hg) + " \n";
                    getCmdNeeded = true;
                }

                // Set-SCLogicalNetworkDefinition runs only for definitions that need a change. An
                // empty result stops the method before hgAlreadyAttached is updated, so the next
                // call sees the same groups as new and tries again.
                if (getCmdNeeded == true)
                {
                    getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkName) + "\n";
                    getCmd = getCmd + " $logicalNetworkDefinition = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lnd_scvmm.Name) + " -LogicalNetwork $logicalNetwork\n";
                    getCmd = getCmd + " Set-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition  -Name " + AppendQuotes(lnd_scvmm.Name) + " -AddVMHostGroup $allHostGroups -RemoveVMHostGroup $removeHG \n";

                    Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCmd, false);
                    if (!psObjColls.Any())
                    {
                        Logger.Writeline("Failed to add new HostGroup {0} for LND={1}. ", getCmd, lnd_scvmm.Name);
                        return;
                    }
                }
            }

            // store HG list for LND in SCVMMDrvrs's List<T> variable
            foreach (string hgNew in hgNewList) { 
                if (!hgAlreadyAttached.Contains(hgNew))
                {
                    hgAlreadyAttached.Add(hgNew);
                }
            }
        }
        
        public bool isACI_IpAddressValid(string ipAddress)
        {
            if (String.IsNullOrEmpty(ipAddress) || (String.Compare(ipAddress, "0.0.0.0") == 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Two null pools match, and one null pool differs. For two pools, an empty ACIPoolName on
        /// both counts as no change without looking at any other field. Otherwise name, gateway,
        /// search suffix, DNS servers, DNS suffix, end address and start address are compared
        /// ignoring case, WINS servers with case, and any difference returns true.
        /// </summary>
        public bool IpPoolChangeDetected(SCVMMIPPool apicIpPool, SCVMMIPPool scvmmIpPool)
        {

            if (apicIpPool == null)
            {
                Logger.Writeline("apicIpPool is NULL");
            }
            
            if (scvmmIpPool == null)
            {
                Logger.Writeline("scvmmIpPool is NULL");
            }

            if ((apicIpPool == null) && (scvmmIpPool == null))
            {
                return false;
            }

            // Effectively one is NULL, so a difference was detected!
            if ((apicIpPool == null && scvmmIpPool != null) || (apicIpPool != null && scvmmIpPool == null))
            {
                return true;
            }

            // Neither of the IP Pool Addresses are NULL
            if ((apicIpPool != null && scvmmIpPool != null))
            {
                // Keep a counter of any number of properties that is different
                int countMismatches = 0;
                String mismatchedPropValues = string.Empty;

                if (string.IsNullOrEmpty(apicIpPool.ACIPoolName) && string.IsNullOrEmpty(scvmmIpPool.ACIPoolName))
                {
                    // Both null and this will result in mismatch next comparison.
                    return false;
                }
                
                if (String.Compare(apicIpPool.ACIPoolName, scvmmIpPool.ACIPoolName, true) != 0)
                {
                    mismatchedPropValues = " apicIpPool.ACIPoolName:" + apicIpPool.ACIPoolName +
                                        " scvmmIpPool.ACIPoolName:" + scvmmIpPool.ACIPoolName;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (String.Compare(apicIpPool.DefaultGateway, scvmmIpPool.DefaultGateway, true) != 0)
                {
                    mismatchedPropValues += " apicIpPool.DefaultGateway:" + apicIpPool.DefaultGateway + "\nscvmmIpPool.DefaultGateway:" + scvmmIpPool.DefaultGateway + "\n";
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (String.Compare(apicIpPool.dnsSearchSuffix, scvmmIpPool.dnsSearchSuffix, true) != 0)
                {
                    mismatchedPropValues = " apicIpPool.dnsSearchSuffix:" + apicIpPool.dnsSearchSuffix +
                                        " scvmmIpPool.dnsSearchSuffix:" + scvmmIpPool.dnsSearchSuffix;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (String.Compare(apicIpPool.DnsServers, scvmmIpPool.DnsServers, true) != 0)
                {
                    mismatchedPropValues = " apicIpPool.DnsServers:" + apicIpPool.DnsServers +
                                        " scvmmIpPool.DnsServers:" + scvmmIpPool.DnsServers;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }
                    
                if (String.Compare(apicIpPool.DnsSuffix, scvmmIpPool.DnsSuffix, true) != 0)
                {
                    mismatchedPropValues = " apicIpPool.DnsSuffix:" + apicIpPool.DnsSuffix +
                                        " scvmmIpPool.DnsSuffix:" + scvmmIpPool.DnsSuffix;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (String.Compare(apicIpPool.EndIp, scvmmIpPool.EndIp, true) != 0)
                {
                    mismatchedPropValues = " apicIpPool.EndIp:" + apicIpPool.EndIp +
                                        " scvmmIpPool.EndIp:" + scvmmIpPool.EndIp;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (String.Compare(apicIpPool.StartIp, scvmmIpPool.StartIp, true) != 0)
                {
                    mismatchedPropValues = " apicIpPool.StartIp:" + apicIpPool.StartIp +
                                        " scvmmIpPool.StartIp:" + scvmmIpPool.StartIp;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (String.Compare(apicIpPool.WinsServers, scvmmIpPool.WinsServers) != 0)
                {
                    mismatchedPropValues = " apicIpPool.WinsServers:" + apicIpPool.WinsServers +
                                        " scvmmIpPool.WinsServers:" + scvmmIpPool.WinsServers;
                    Logger.Writeline(mismatchedPropValues);
                    countMismatches++;
                }

                if (countMismatches > 0)
                {
                    Logger.Writeline("Number of mismatched IP Pool Properties:{0}", countMismatches);
                    return true;
                }
            }

            return false;
        }

       

        public bool IsStaticIPPoolParamsValid(SCVMMIPPool pool)
        {
            /* Perform validation of params that results in SCVMM errors when creating StaticIPPool */
           

            // Return false if pool is null
            if (pool == null)
            {
                return false;
            }
                            
            //If DnsServer is not specified StartIP and EndIP are mandated in SCVMM
            if (String.IsNullOrEmpty(pool.DnsServers) == false)
            {
                return true; // Can be added
            }
           
            // If You are here the worst thing that could have happened is APIC operation returned some IPAddr 0.0.0.0. 
            if (isACI_IpAddressValid(pool.StartIp) && isACI_IpAddressValid(pool.EndIp))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the -Description argument only for service EPG configs; any other config gives an
        /// empty string, so the caller's command carries no description. Example: service name
        /// Web|Dom1, delimiter | and domain Dom1 split on |Dom1 into Web, giving -Description "APIC
        /// Name: Web".
        /// </summary>
        public static string GetVMNetworkDescription(SCVMMVmNetworkConfig vmNet)
        {
            string description = string.Empty;
            if (vmNet != null && vmNet.IsServiceEpg && vmNet.ServiceEpg != null)
            {
                string strDescriptionToShow = string.Empty;
                if (!string.IsNullOrEmpty(vmNet.ServiceEpg.VMNetworkName))
                {
                    string vmNetName = vmNet.ServiceEpg.VMNetworkName;
                    
                    if (!string.IsNullOrEmpty(vmNet.vmmDomName)) {
                        var epgDel = vmNet.epgDelimiter;
                        var delList = new List<string>();
                        string[] separators = new string[] { epgDel };
                        if (string.IsNullOrEmpty(epgDel))
                        {
                            // Without a configured delimiter, every delimiter in
                            // Abbreviation.CUSTOM_EPG_DELIM_LIST is tried, each joined with the
                            // domain name.
                            separators = Abbreviation.CUSTOM_EPG_DELIM_LIST;
                        }

                        foreach (var item in separators)
                        {
                            var delimeterWithVmmDomain = item + vmNet.vmmDomName;
                            delList.Add(delimeterWithVmmDomain);
                        }
            
                        var vmNetNameFromTokens= vmNet.ServiceEpg.VMNetworkName.Split(delList.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                        // Split removes every occurrence and the text before the first one is
                        // kept. A name that consists only of delimiter and domain leaves no token,
                        // and then the full name is shown.
                        if (vmNetNameFromTokens.Length > 0 && !string.IsNullOrEmpty(vmNetNameFromTokens[0]))
                        {
                            vmNetName = vmNetNameFromTokens[0];
                        }
                        else
                        {
                            vmNetName = vmNet.ServiceEpg.VMNetworkName;
                        }
                    }

                    strDescriptionToShow = "APIC Name: " + vmNetName;
                    
                }
                if (!string.IsNullOrEmpty(strDescriptionToShow))
                {
                    description = " -Description " + AppendQuotes(strDescriptionToShow) + " ";
                }
            }
            return description;
        }

        /// <summary>
        /// Creates a VM network in one script. With VLAN encapsulation on the instance it gets
        /// VLANNetwork isolation and a VM subnet &lt;name&gt;_0 on definition &lt;name&gt;_NS,
        /// using the first pool's subnet and EncapId; otherwise it gets NoIsolation and no subnet.
        /// A static pool follows only when IsStaticIPPoolParamsValid accepts the first pool.
        /// </summary>
        public void AddVmNetworkEx(SCVMMVmNetworkConfig vmNet)
        {
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            String ipSubnet = pool.IpSubnetAddr;

            string lndName = vmNet.Name + "_NS";
            string vmSubnetName = vmNet.Name + "_0";
            string getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            string description = GetVMNetworkDescription(vmNet);
            if (encapsulation == SCVMMEncapType.VLAN)
            {
                // Create a new VMNetwork
                getCmd = getCmd + "$vmNetwork = New-SCVMNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork -IsolationType " + AppendQuotes("VLANNetwork") + description + "\n";

                // Update the LogicalNetworkDefintion
                getCmd = getCmd + "$logicalNetworkDefinition = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(lndName) + " -LogicalNetwork $logicalNetwork\n";
                getCmd = getCmd + "$subnetVLAN = New-SCSubnetVLan " + GetSCVMMArg() + " -Subnet " + AppendQuotes(ipSubnet) + " -VLanID " + (vmNet.EncapId) + "\n";

                // Finally VM Subnet via above updates
                getCmd = getCmd + "$vmSubnet = New-SCVMSubnet " + GetSCVMMArg() + " -Name " + AppendQuotes(vmSubnetName) + " -LogicalNetworkDefinition $logicalNetworkDefinition -SubnetVLan $subnetVLAN -VMNetwork $vmNetwork\n";
            }
            else
            {
                // Create a VXLAN network
                getCmd = getCmd + "$vmNetwork = New-SCVMNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork -IsolationType " + AppendQuotes("NoIsolation") + description + "\n";
            }

            if (!String.IsNullOrEmpty(vmNet.UserRole))
            {
                // The member added to the role is the Windows identity this process runs as.
                string user = WindowsIdentity.GetCurrent().Name;
                // A role name ending in a GUID is looked up by that ID, otherwise by its full
                // name; see GetUserRoleID.
                string userRoleID = GetUserRoleID(vmNet.UserRole);
                getCmd = getCmd + "$role = Get-SCUserRole " + GetSCVMMArg(); 
                if (userRoleID == string.Empty)
                {
                    getCmd = getCmd + " -name " + AppendQuotes(vmNet.UserRole) + "\n";
                }
                else
                {
                    getCmd = getCmd + " -id " + AppendQuotes(userRoleID) + "\n";
                }
                // The identity joins the role before the role is set on the network. All lines run
                // as one script, so $vmNetwork from New-SCVMNetwork is still in scope.
                getCmd = getCmd + "Set-SCUserRole  " + GetSCVMMArg() + " -UserRole $role -AddMember " + AppendQuotes(user) + "\n";
                getCmd = getCmd + "Set-SCVMNetwork " + GetSCVMMArg() + " $vmNetwork -UserRole $role";
            }

            psHelper.ExecutePScommand(getCmd, false);

            if (IsStaticIPPoolParamsValid(pool) == true)
            {
                this.AddStaticIpPool(vmNet, lndName);
            }
        }

        /// <summary>
        /// Recreates only the VM network, choosing isolation the same way as AddVmNetworkEx,
        /// without subnet, pool or user role. RemoveVmNetwork calls it when the definition cannot
        /// be removed, so that a later delete finds the network and repeats the whole sequence.
        /// </summary>
        public void AddVmNetworkForDeleteRetry(SCVMMVmNetworkConfig vmNet)
        {
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            String ipSubnet = pool.IpSubnetAddr;

            string lndName = vmNet.Name + "_NS";
            string vmSubnetName = vmNet.Name + "_0";
            string getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            string description = GetVMNetworkDescription(vmNet);
            if (encapsulation == SCVMMEncapType.VLAN)
            {
                // Create a new VMNetwork
                getCmd = getCmd + "$vmNetwork = New-SCVMNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork -IsolationType " + AppendQuotes("VLANNetwork") + description + "\n";
            }
            else
            {
                // Create a VXLAN network
                getCmd = getCmd + "$vmNetwork = New-SCVMNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork -IsolationType " + AppendQuotes("NoIsolation") + description + "\n";
            }

            psHelper.ExecutePScommand(getCmd, false);
            return;
        }

        public void RenameVMNetwork(SCVMMVmNetworkConfig vmNet)
        {
        }

        public static string GetNvgreSubnetName(string vmNet)
        {
            // Uses the same _0 suffix as the VLAN subnets, so Web gives Web_0; AddNvgreSubnet and
            // RemoveNvgreVMSubnet find the subnet by this name.
            return (vmNet + "_0");
        }

        /// <summary>
        /// Treats the last 36 characters of a role name as a possible GUID in D format (hyphenated,
        /// no braces). Names shorter than 36 characters, or whose tail does not parse, give an
        /// empty string, which callers take as the cue to look the role up by name. A parsed GUID
        /// comes back in lowercase D format.
        /// </summary>
        public static string GetUserRoleID(string userRoleName)
        {
            // Append userRoleName with roleID
            if (userRoleName.Length < 36)
            {
                return string.Empty;
            }

            string userRoleID = userRoleName.Substring(userRoleName.Length - 36);
            Guid guidOutput;
            bool isValid = Guid.TryParseExact(userRoleID, "D", out guidOutput);
            if (isValid)
            {
                return guidOutput.ToString();
            }

            //Return an empty string when GUID is not found as GUID maybe removed from UserRole in SCVMM side
            return string.Empty;
        }

        /// <summary>
        /// Pool names are the VM network name prefix plus _ and the pool's ACIPoolName, or _IP when
        /// the pool has none: prefix P with pool1 gives P_pool1, and with no name P_IP.
        /// GetCurrentInventory recovers ACIPoolName by splitting on the network name and an
        /// underscore.
        /// </summary>
        private static string GetIpPoolName(SCVMMVmNetworkConfig vmNet, SCVMMIPPool pool)
        {
            string ipPoolNamePrefix = GetIpPoolNamePrefix(vmNet);
            
            string ipPoolNameSuffix = "_IP";
            if (pool != null && !string.IsNullOrEmpty(pool.ACIPoolName))
            {
                ipPoolNameSuffix = "_" + pool.ACIPoolName;
            }

            return ipPoolNamePrefix + ipPoolNameSuffix;
        }

        private static string GetIpPoolNamePrefix(SCVMMVmNetworkConfig vmNet)
        {
            return ApicTenant.GetVmNetworkName(vmNet.Tenant, vmNet.ApName, vmNet.EpgName, vmNet.epgDelimiter, vmNet.vmmDomName, vmNet.customEpgName);
        }

        /// <summary>
        /// Creates an NVGRE network using Windows network virtualization with IPv4 customer and
        /// provider address pools, then its VM subnet and static pool. The user role is set last,
        /// in a separate script that looks the new network up again by name. The pool is created
        /// without the IsStaticIPPoolParamsValid check that AddVmNetworkEx applies.
        /// </summary>
        private void AddVmNetworkNvgre(SCVMMVmNetworkConfig vmNet)
        {
            string getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            string description = GetVMNetworkDescription(vmNet);
            getCmd = getCmd + "$vmNetwork = New-SCVMNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork -IsolationType " + AppendQuotes("WindowsNetworkVirtualization") + " -CAIPAddressPoolType " + AppendQuotes("IPV4") + " -PAIPAddressPoolType  " + AppendQuotes("IPV4") + description + "\n";

            psHelper.ExecutePScommand(getCmd, false);

            this.AddNvgreSubnet(vmNet);

            this.AddStaticIpPool(vmNet, string.Empty);

            if (!String.IsNullOrEmpty(vmNet.UserRole))
            {
                string user = WindowsIdentity.GetCurrent().Name;
                string userRoleID = GetUserRoleID(vmNet.UserRole);
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "$vmNetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork\n";
                getCmd = getCmd + "$role = Get-SCUserRole " + GetSCVMMArg();

                if (userRoleID == string.Empty)
                {
                    getCmd = getCmd + " -name " + AppendQuotes(vmNet.UserRole) + "\n";
                }
                else
                {
                    getCmd = getCmd + " -id " + AppendQuotes(userRoleID) + "\n";
                }

                getCmd = getCmd + "Set-SCUserRole " + GetSCVMMArg() + " -UserRole $role -AddMember " + AppendQuotes(user) + "\n";
                getCmd = getCmd + "Set-SCVMNetwork " + GetSCVMMArg() + " $vmNetwork -UserRole $role";

                psHelper.ExecutePScommand(getCmd, false);
            }
        }

        /// <summary>
        /// Does nothing when a VM subnet with the _0 name already exists. Otherwise it creates one
        /// whose subnet VLAN has the subnet but no VLAN ID. The VM network is found by name only,
        /// without its logical network.
        /// </summary>
        private void AddNvgreSubnet(SCVMMVmNetworkConfig vmNet)
        {
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            String ipSubnet = pool.IpSubnetAddr;

            string vmSubnetName = GetNvgreSubnetName(vmNet.Name);

            string getCmd = "Get-SCVMSubnet " + GetSCVMMArg() + " -Name " + AppendQuotes(vmSubnetName) + " \n";
            if (psHelper.GetVMSubnets(getCmd).FirstOrDefault() != null)
            {
                return;
            }

            getCmd = "$vmNetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + "\n";
            getCmd = getCmd + "$subnetVLAN = New-SCSubnetVLan " + GetSCVMMArg() + " -Subnet " + AppendQuotes(ipSubnet) + " \n ";
            
            getCmd = getCmd + "New-SCVMSubnet " + GetSCVMMArg() + " -Name " + AppendQuotes(vmSubnetName) + " -SubnetVLan $subnetVLAN -VMNetwork $vmNetwork\n";
            psHelper.ExecutePScommand(getCmd, false);
        }


        /// <summary>
        /// Trims each item and joins them with commas: [" a", "b "] gives a,b. An item that trims
        /// to empty while nothing has been written yet leaves the string empty, so the next item
        /// starts it without a leading comma.
        /// </summary>
        public static string convertListtoString(List<string> stringList, string seperationDelimeter = ",")
        {
            var strValue = string.Empty;
            foreach (var item in stringList)
            {
                if (strValue == string.Empty)
                {
                    strValue = item.Trim();
                }
                else
                {
                    strValue = strValue + "," + item.Trim();
                }
            }
            return strValue;
        }


        public static bool compareStaticIpPoolStrings(
            string scvmmValue, string apicValue, string seperationDelimeter = ",")
        {
            var apicStrValue = apicValue.Replace(";", ",");
            apicStrValue = apicStrValue.Replace(" ", "");

            //Do String comparison
            if (String.Compare(scvmmValue, apicStrValue, true) == 0)
            {
                return true;
            }

            return false;
        }

        /*
         * Powershell Objects in SCVMM do not support non-string values.
         * To solve this problem SCVMM powershell 3.0 supports a helper function ConvertTo-Expression 
         * that converts the collection/value to a valid powershell format that is executed on the shell.
         * 
         * However this function is removed in 2012SP1 and does not work with 2012R2 
         * workaround is to represent an entire powershell array as string with each element quoted and 
         * delimted by commas
         */
        public static string GetQuotesMultipleEntry(string value, bool bReturnFirstEntryOnly = false)
        {
            var delimeter = new string[] { ",", ";" };
            string[] resultParsed = value.Split(delimeter, StringSplitOptions.RemoveEmptyEntries);
            if (resultParsed.Length < 1)
            {
                return string.Empty;
            }
            string strArray = string.Empty;
            foreach (string str in resultParsed)
            {
                var strValue = str.Trim();
                if (strValue.Length > 0)
                {
                    if (strArray == string.Empty)
                    {
                        strArray = AppendQuotes(strValue);
                        if (bReturnFirstEntryOnly == true)
                        {
                            return strArray;
                        }
                    }
                    else
                    {
                        strArray = strArray + "," + AppendQuotes(strValue);
                    }
                }
           }
            return strArray;
        }

        /// <summary>
        /// Creates the static IP pool of a VM network from the config's first pool, or modifies the
        /// pool already on the network's definition, then reads it back. Throws
        /// InvalidProgramException when no pool exists afterwards and, for a modification, when the
        /// DNS servers in SCVMM do not match the request.
        /// </summary>
        public void AddStaticIpPool(SCVMMVmNetworkConfig vmNet, string lnDefName)
        {
            String getCmd;
            String ipSubnet;

            if (string.IsNullOrEmpty(lnDefName))
            {
                lnDefName = vmNet.Name + "_NS";
            }

            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            var ipPoolName = GetIpPoolName(vmNet, pool);

            bool bModify = false;
            // A GUID takes priority. Without one, the network is looked up by this tenant-derived
            // name rather than vmNet.Name.
            var vmNetworkName = ApicTenant.GetVmNetworkName(vmNet.Tenant, vmNet.ApName, vmNet.EpgName, vmNet.epgDelimiter, vmNet.vmmDomName, vmNet.customEpgName);

            /* Retrieve VMNetwork based on Guid first */
            getCmd = string.Empty;
            if (!String.IsNullOrEmpty(vmNet.GUID))
            {
                getCmd = getCmd + "$vmnetwork = Get-SCVMNetwork " + GetSCVMMArg() + "-ID " + AppendQuotes(vmNet.GUID) + "\n";
            }
            else if (!String.IsNullOrEmpty(vmNet.ParentLogicalNetwork))
            {
                getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + GetSCVMMArg() + "\n";
                getCmd = getCmd + "if ($logicalNetwork) { $vmnetwork = Get-SCVMNetwork -LogicalNetwork $logicalNetwork -Name " + AppendQuotes(vmNetworkName) + GetSCVMMArg() + " }\n"; 
            }
            else
            {
                throw new System.ArgumentNullException("VMNetwork: {0} is not associated to a Logical Network", vmNet.Name);
            }

            getCmd = getCmd + "$vmsubnetList = Get-SCVMSubnet -VMNetwork $vmnetwork\n";
            getCmd = getCmd + "if ($vmsubnetList) {$vmsubnet = $vmsubnetList[0]} \n";
            getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            // The definition is found from the network's SCVMM name plus _NS.
            getCmd = getCmd + "$lndName = $vmnetwork.Name + " + AppendQuotes("_NS") + "\n";
            getCmd = getCmd + "$logicalNetworkDefinition = Get-SCLogicalNetworkDefinition $lndName -LogicalNetwork $logicalNetwork\n";

            //Save This Prefix for Query If Required.
            var getCmd4StaticIpPoolQuery = getCmd;

            /* Does the StaticPool already exist */
            string getCmdStaticIpPoolList = getCmd + "Get-SCStaticIPAddressPool " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition\n";
            // The same query prefix serves for this existence check and for the verification after
            // the write, so both look at the same definition.
            List<StaticIPAddressPool> scvmmlist = psHelper.GetStaticIPPools(getCmdStaticIpPoolList);

            //Save the StaticIPPool obj is SCVMM has a Pool, it might be that user updated only scvmmlist.SubnetVLans or DchpServerAddresses or default gateway and it 
            // will fall into obj ==null case and return false.
            StaticIPAddressPool obj = null;
            // Any pool on the definition switches to modify mode. If there are several, only the
            // first is changed and a warning is logged.
            if (scvmmlist.Count >= 1)
            {
                obj = scvmmlist.FirstOrDefault();
                Logger.Writeline("Doing Modification of StaticIPPool name {0} ", ipPoolName);
                bModify = true;
                if (scvmmlist.Count > 1)
                {
                    Logger.Writeline("Warning - More than 1 StatIPPool associated to VMNetwork {0} ", vmNetworkName);
                }
            }
                
            /*LND Ip Pool Prep */
            String gw = pool.DefaultGateway;
            string defGw = string.Empty;
            // New pools take their subnet from VmmDomain.GetSubnetIpFromGatewayIp applied to
            // IpSubnetAddr; a modified pool is not given a subnet.
            string strIpSubnetPrefix = VmmDomain.GetSubnetIpFromGatewayIp(pool.IpSubnetAddr, out defGw);
            string vmSubnetName = GetNvgreSubnetName(vmNet.Name);
            getCmd = getCmd4StaticIpPoolQuery;
            getCmd = getCmd + "$allGateways = @() \n";
            getCmd = getCmd + "$allGateways += New-SCDefaultGateway -IPAddress " + AppendQuotes(gw) + " -Automatic \n";
            
            // Empty list fields become empty arrays, so on modify they replace the stored values
            // instead of leaving them out; the DNS check after the write depends on this.
            if (string.IsNullOrEmpty(pool.DnsServers))
            {
                getCmd = getCmd + "$allDnsServer = @() \n";
            }
            else
            {
                getCmd = getCmd + "$allDnsServer = @(" + GetQuotesMultipleEntry(pool.DnsServers) + ") \n";
            }
            
            if (string.IsNullOrEmpty(pool.WinsServers))
            {
                getCmd = getCmd + "$allWinsServers = @() \n";
            }
            else
            {
                getCmd = getCmd + "$allWinsServers = @(" + GetQuotesMultipleEntry(pool.WinsServers) + ") \n";
            }

            if (string.IsNullOrEmpty(pool.dnsSearchSuffix))
            {
                getCmd = getCmd + "$allDnsSuffixes = @() \n";
            }
            else
            {
                getCmd = getCmd + "$allDnsSuffixes = @(" + GetQuotesMultipleEntry(pool.dnsSearchSuffix) + ") \n";
            }

            string comand = " ";
            // Only the first DNS suffix entry is used, and -DNSSuffix is left out altogether when
            // none is given.
            if (!String.IsNullOrEmpty(pool.DnsSuffix))
            {
                string DnsSuffix = GetQuotesMultipleEntry(pool.DnsSuffix, true);
                if (DnsSuffix.Length > 0)
                {
                    comand = "-DNSSuffix " + DnsSuffix + " ";
                }
            }

            Logger.Writeline(
                "{0} SCStaticIPPool name {1} with subnet {2}", 
                (bModify ? "Modifying" : "Creating"), 
                ipPoolName, 
                strIpSubnetPrefix
                );

            if(bModify)
            {
                getCmd = getCmd + " $ipPool = Get-SCStaticIPAddressPool " + GetSCVMMArg() + " -ID " + AppendQuotes(obj.ID.ToString()) + " \n";
                getCmd = getCmd + "Set-SCStaticIPAddressPool -StaticIPAddressPool $ipPool ";
            }
            else { 
                getCmd = getCmd + "New-SCStaticIPAddressPool -LogicalNetworkDefinition $logicalNetworkDefinition -Subnet " + AppendQuotes(strIpSubnetPrefix) + " ";
            }

            // The address range is only passed when both ends are valid; otherwise the pool is
            // written without a range, which IsStaticIPPoolParamsValid only accepts when DNS
            // servers are set.
            if (isACI_IpAddressValid(pool.StartIp) && isACI_IpAddressValid(pool.EndIp))
            {
                getCmd = getCmd + GetSCVMMArg() + " -Name " + AppendQuotes(ipPoolName) + " -DefaultGateway $allGateways -IPAddressRangeStart " + AppendQuotes(pool.StartIp) + " -IPAddressRangeEnd " + AppendQuotes(pool.EndIp) + " -DNSServer $allDnsServer -WINSServer $allWinsServers -DNSSearchSuffix $allDnsSuffixes " + comand;
            }
            else
            {
                getCmd = getCmd + GetSCVMMArg() + " -Name " + AppendQuotes(ipPoolName) + " -DefaultGateway $allGateways -DNSServer $allDnsServer -WINSServer $allWinsServers -DNSSearchSuffix $allDnsSuffixes " + comand;
            }

            psHelper.ExecutePScommand(getCmd, false);

            //Check SCVMM IP Pool Creation/Modification by Query from ACI of StaticIP
            getCmd = getCmdStaticIpPoolList;
            List<StaticIPAddressPool> scvmmlist2 = psHelper.GetStaticIPPools(getCmd);
            
            // No pool at all after the write throws, for creation and modification alike.
            if (scvmmlist2.FirstOrDefault() == null)
            {
                throw new InvalidProgramException(
                    string.Format(
                    "SCStaticIPAddressPool with name {0} Failed to {1} on SCVMM. Please check SCVMM controller to fix this issue",
                    ipPoolName, (bModify ? "modify" : "create"))
                    );
            }

            if (bModify)
            {
                StaticIPAddressPool temp = scvmmlist2.FirstOrDefault();
                string tempValue = convertListtoString(temp.DNSServers);
                // An empty DNS request requires the SCVMM pool to have no DNS servers left.
                // Otherwise the SCVMM list, joined with commas, must equal the request once
                // compareStaticIpPoolStrings has normalised it.
                if (String.IsNullOrEmpty(pool.DnsServers))
                {
                    if (temp.DNSServers.Count > 0)
                    {
                        throw new InvalidProgramException(
                        string.Format(
                        "SCStaticIPAddressPool with name {0} failed to remove DnsServers Property value {1} on SCVMM server. Please check SCVMM server to fix this issue",
                        ipPoolName, tempValue)
                        );
                    }
                }
                else
                {
                    if (!compareStaticIpPoolStrings(tempValue, pool.DnsServers))
                    {
                        throw new InvalidProgramException(
                        string.Format(
                        "SCStaticIPAddressPool with name {0} failed to modify DnsServers Property value from {1} to {2} on SCVMM server. Please check SCVMM server to fix this issue",
                        ipPoolName, tempValue, pool.DnsServers)
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Removes one definition from the uplink port profile; RemoveLogicalNetworkDefinition runs
        /// this before Remove-SCLogicalNetworkDefinition.
        /// </summary>
        private void DettachLogicalNetworkDefFromUplinkProfile(string logicalNetworkDefinition, string uplinkPortProfile, string logicalNetworkName)
        {
            string cmd = "$portProfile = Get-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -Name " + AppendQuotes(uplinkPortProfile) + "\n";
            cmd = cmd + "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkName) + "\n";

            cmd = cmd + "$logicalNetworkDefinitionsToRemove = @() \n";
            cmd = cmd + "$logicalNetworkDefinitionsToRemove += Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkDefinition) +
                " -LogicalNetwork $logicalNetwork\n";
            cmd = cmd +
                "Set-SCNativeUplinkPortProfile " + GetSCVMMArg() + " -NativeUplinkPortProfile $portProfile -Name " + AppendQuotes(uplinkPortProfile) +
                " -Description \"\" -EnableNetworkVirtualization $false -RemoveLogicalNetworkDefinition $logicalNetworkDefinitionsToRemove";

            psHelper.ExecutePScommand(cmd, false);
        }

        /// <summary>
        /// False when the VM network is not found in its parent logical network; otherwise true
        /// when any virtual adapter on the server refers to it. Every adapter is listed with -All
        /// and filtered inside PowerShell.
        /// </summary>
        public bool VmNetworkHasVmAttached(SCVMMVmNetworkConfig vmNet)
        {
            //In short while trying to query rvm - we need to give logical network as parent defaults to all logical networks 
            //This is also a problem for VmNetwork get of VMs with the SCVMM kit API
            string getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + " Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork\n";
            VMNetwork rvm = psHelper.GetVMNetworkByName(getCmd);

            if (rvm == null)
            {
                return false;
            }

            /* Get VNics associated with this network */
            getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + "$Vmnet = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork\n";;
            getCmd = getCmd + "get-scvirtualnetworkadapter -All | where {$_.VMNetwork -eq $Vmnet}";
            Collection<PSObject> psObjColl = psHelper.ExecutePScommand(getCmd, false);

            if (psObjColl != null)
            {
                Logger.Writeline("Vnic Attached Count={0}",psObjColl.Count);
            }

            return psObjColl != null && psObjColl.Any();
        }

        /// <summary>
        /// Deletes a VM network and then, for non-NVGRE networks, its definition and, once the
        /// logical network has no definitions left, the logical network too. An already deleted
        /// network still goes through the definition cleanup, so the method can be called again
        /// after a partial failure.
        /// </summary>
        public void RemoveVmNetwork(SCVMMVmNetworkConfig vmNet, bool AutoDetachServiceVm = false)
        {
            // A config without any pool is rejected before SCVMM is contacted.
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            if (pool == null)
            {
                throw new InvalidProgramException("No Ip Pools found in VmNetworks");
            }

            /* Delete VmNetwork by querying with GUID */
            string getCmd = string.Empty;
            if(!String.IsNullOrEmpty(vmNet.GUID))
            {
                getCmd = getCmd + "Get-SCVMNetwork " + GetSCVMMArg() + " -ID " + AppendQuotes(vmNet.GUID) + "\n";
            }
            else if (!String.IsNullOrEmpty(vmNet.ParentLogicalNetwork))
            {
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "if ($logicalNetwork) { Get-SCVMNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork }\n"; 
            } 
            else
            {
                throw new System.ArgumentNullException("VMNetwork: {0} is not associated to a Logical Network", vmNet.Name);
            }

            VMNetwork rvm = psHelper.GetVMNetworkByName(getCmd);
            if (rvm == null)
            {
                Logger.Writeline("VmNetwork {0} is already deleted", vmNet.Name);
            }
            else
            {

                bool bAutoDetach = false;
                // Detaching is only allowed for service networks: the flag must be set and the
                // name must start with the service network prefix.
                if (AutoDetachServiceVm && (vmNet.Name).StartsWith(Abbreviation.PREFIX_VMNetwork_Service))
                {
                    bAutoDetach = true;
                }

                /*
                 * If a VM is Attached to a VMNetwork we need get VNics associated with this network
                 * so the operation will fail if the errors indicate serious issues. 
                 * poSh will return a collection that is not empty but the PSObj is a vNicAdapter Object.
                 */
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "if ($logicalNetwork) { \n";
                if (!String.IsNullOrEmpty(vmNet.GUID))
                {
                    getCmd = getCmd + "   $vmNetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -ID " + AppendQuotes(vmNet.GUID) + "\n";
                }
                else
                {
                    getCmd = getCmd + "   $vmNetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork\n";
                }
                getCmd = getCmd + "   get-scvirtualnetworkadapter -All | where {$_.VMNetwork -eq $vmNetwork} \n";
                getCmd = getCmd + "}";
                Collection<PSObject> psObjColl = psHelper.ExecutePScommand(getCmd, false);

                // In blocking mode the first attached adapter throws with its name, MAC address
                // and switch. In auto-detach mode each adapter is disconnected and the delete
                // continues.
                if (psObjColl != null && psObjColl.Any())
                {
                    // enumerarte Negative Cases: If there are VMs attached to a vmNetwork we need to enumerate 
                    // the error before calling "Remove-SCVMNetwork -VMNetwork $vmNetwork". Remove-SCVMNetwork
                    // appears to return a success even the VM is still attached to the VMNetwork.
                    // Explicitly disallow VMNetwork Removal if VMs are still attached
                    foreach (PSObject vnetAdptObj in psObjColl)
                    {
                        VirtualNetworkAdapter vmVnicAdapter = vnetAdptObj.BaseObject as VirtualNetworkAdapter;

                        if (bAutoDetach == true)
                        {
                            Logger.Writeline(
                            "Detaching Service VmNetwork {0} used by VM {1} with MACAddress {2} on LogicalSwitch {3}. So Doing Detach VM...",
                            vmNet.Name, vmVnicAdapter.Name, vmVnicAdapter.MACAddress, vmVnicAdapter.VirtualNetwork);

                            getCmd = "$VirtualNetworkAdapter = Get-SCVirtualNetworkAdapter " + GetSCVMMArg() + " -ID " + AppendQuotes(vmVnicAdapter.ID.ToString()) + " \n";
                            getCmd = getCmd + "Set-SCVirtualNetworkAdapter -VirtualNetworkAdapter $VirtualNetworkAdapter -NoLogicalNetwork -NoConnection";
                            psHelper.ExecutePScommand(getCmd, false);
                        }
                        else
                        {
                            string errMsg = string.Format(
                            "Cannot Delete VmNetwork {0}. Its used by {1} with MACAddress {2} on LogicalSwitch {3}.", 
                            vmNet.Name, vmVnicAdapter.Name, vmVnicAdapter.MACAddress, vmVnicAdapter.VirtualNetwork);
                            Logger.Writeline(errMsg);
                            throw new InvalidProgramException(errMsg);
                        }
                    }
                }

                // Dependants go before the network: pools first, with verification, then the NVGRE
                // VM subnet.
                Logger.Writeline("No Dependency found for VMNetwork {0} so removing it.", vmNet.Name);

                /* Remove Static IP Pool */
                this.RemoveStaticIPPool(vmNet);

                /* If Encapsulation is Nvgre we need to remove VM Subnet and then VMNetwork */
                if (vmNet.EncapType == SCVMMEncapType.NVGRE)
                {
                    this.RemoveNvgreVMSubnet(vmNet);
                }

                /* Update the parent logical network  */
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n"; 
                // The network is piped into Remove-SCVMNetwork, found by name within its parent
                // network. A null result from this script is taken as failure and throws.
                getCmd = getCmd + "Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork | Remove-SCVMNetwork\n";
                rvm = psHelper.GetVMNetworkByName(getCmd);

                if (rvm == null)
                {
                    throw new InvalidProgramException(string.Format("Failed to delete Vmnetwork {0}",vmNet.Name));
                }

            }

            if (vmNet.EncapType != SCVMMEncapType.NVGRE)
            {
                var lndName = vmNet.Name + "_NS";
                try
                {
                    // A definition that cannot be removed throws InvalidProgramException. The VM
                    // network is then recreated and the exception rethrown, so the caller sees the
                    // failure and a retry finds a network to delete again.
                    this.RemoveLogicalNetworkDefinition(vmNet.ParentLogicalNetwork, lndName, GetUplinkPortProfileName(vmNet.vmmDomName));
                }
                catch (InvalidProgramException)
                {
                    Logger.Writeline("Re-Creating VMNetwork to force LND Deletion in the future", vmNet.Name);
                    this.AddVmNetworkForDeleteRetry(vmNet);
                    throw;
                }

                /* Delete Logical Network */
                getCmd = " Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork);
                LogicalNetwork ln = psHelper.GetLogicalNetworkByName(getCmd);
                // A parent network that no longer exists ends the cleanup.
                if (ln == null)
                {
                    return;
                }

                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetwork $logicalNetwork";
                Collection<PSObject> psObjColls = psHelper.ExecutePScommand(getCmd, false) ;
                // The logical network is removed only when no definitions remain on it, so a
                // network still used by other VM networks stays.
                if (!psObjColls.Any())
                {
                    this.RemoveLogicalNetwork(vmNet.ParentLogicalNetwork);
                }
            }
        }

        /// <summary>
        /// Removes the _0 VM subnet if it exists; an absent subnet is skipped without error.
        /// </summary>
        private void RemoveNvgreVMSubnet(SCVMMVmNetworkConfig vmNet)
        {
            string getCmd = "Get-SCVMSubnet " + GetSCVMMArg() + " -Name " + AppendQuotes(GetNvgreSubnetName(vmNet.Name)) + " \n";

            if (psHelper.GetVMSubnets(getCmd).FirstOrDefault() != null)
            {

                getCmd = "$vmSubnet = Get-SCVMSubnet " + GetSCVMMArg() + " -Name " + AppendQuotes(GetNvgreSubnetName(vmNet.Name)) + " \n";
                getCmd = getCmd + "Remove-SCVMSubnet " + GetSCVMMArg() + " -VMSubnet $vmSubnet";
                psHelper.ExecutePScommand(getCmd, false);
            }
        }

        /// <summary>
        /// Revokes every allocated address of every pool on the network's definition, then removes
        /// those pools. With verifyRemove, a second query must find no pool left, or
        /// InvalidProgramException is thrown.
        /// </summary>
        public void RemoveStaticIPPool(SCVMMVmNetworkConfig vmNet, bool verifyRemove = true)
        {
            var ipPoolNamePrefix = GetIpPoolNamePrefix(vmNet);
            string getCmd = string.Empty;
            if (!String.IsNullOrEmpty(vmNet.GUID))
            {
                getCmd = getCmd + "$vmnetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -ID " + AppendQuotes(vmNet.GUID) + "\n";
            }
            else if (!String.IsNullOrEmpty(vmNet.ParentLogicalNetwork))
            {
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "if ($logicalNetwork) { $vmnetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork }\n"; 
            }
            else
            {
                throw new System.ArgumentNullException("Parent Logical Network not set for VMNetwork: {0}", vmNet.Name);
            }

            //Save this prefix for Query If Required
            string getCmd4StaticIpPoolQuery = getCmd;

            getCmd = getCmd + "$vmsubnetList = Get-SCVMSubnet -VMNetwork $vmnetwork\n";
            getCmd = getCmd + "if ($vmsubnetList) {$vmsubnet = $vmsubnetList[0]} \n";
            getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + "$lndName = $vmnetwork.Name + " + AppendQuotes("_NS") + "\n";
            // The definition lookup matches UpdateSCVMMNetworkName: by <name>_NS first, then by
            // the first VM subnet's subnet and VLAN. A network without a VM subnet has nothing
            // removed and passes the verification.
            getCmd = getCmd + "if ($vmsubnet) {\n";
            getCmd = getCmd + "   $lnd = Get-SCLogicalNetworkDefinition $lndName -LogicalNetwork $logicalNetwork\n";
            getCmd = getCmd + "   if ($lnd -eq $null) {\n";
            getCmd = getCmd + "      $lnd = Get-SCLogicalNetworkDefinition -Subnet $vmsubnet.SubnetVlans.Subnet -VLanID $vmsubnet.SubnetVlans.VLanID -LogicalNetwork $logicalNetwork\n";
            getCmd = getCmd + "   }\n";
            getCmd = getCmd + "   if ($lnd) {\n";
            getCmd = getCmd + "       $poolArray = Get-SCStaticIPAddressPool " + GetSCVMMArg() + " -LogicalNetworkDefinition $lnd\n";
            getCmd = getCmd + "       if ($poolArray) {\n";
            getCmd = getCmd + "           ForEach ($pool in $poolArray) { Get-SCIPAddress -StaticIPAddressPool $pool | Revoke-SCIPAddress } \n";
            getCmd = getCmd + "           ForEach ($pool in $poolArray) { Remove-SCStaticIPAddressPool -StaticIPAddressPool $pool } \n";
            getCmd = getCmd + "       }\n";
            getCmd = getCmd + "   }\n";
            getCmd = getCmd + "}\n";
            psHelper.ExecutePScommand(getCmd, false);

            if (verifyRemove)
            {
                // Query
                getCmd = getCmd4StaticIpPoolQuery;
                getCmd = getCmd + "$vmsubnetList = Get-SCVMSubnet -VMNetwork $vmnetwork\n";
                getCmd = getCmd + "if ($vmsubnetList) {$vmsubnet = $vmsubnetList[0]} \n";
                getCmd = getCmd + "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
                getCmd = getCmd + "$lndName = $vmnetwork.Name + " + AppendQuotes("_NS") + "\n";
                getCmd = getCmd + "if ($vmsubnet) {\n";
                getCmd = getCmd + "   $lnd = Get-SCLogicalNetworkDefinition $lndName -LogicalNetwork $logicalNetwork\n";
                getCmd = getCmd + "   if ($lnd -eq $null) {\n";
                getCmd = getCmd + "      $lnd = Get-SCLogicalNetworkDefinition -Subnet $vmsubnet.SubnetVlans.Subnet -VLanID $vmsubnet.SubnetVlans.VLanID -LogicalNetwork $logicalNetwork\n";
                getCmd = getCmd + "   }\n";
                getCmd = getCmd + "   if ($lnd) {\n";
                getCmd = getCmd + "      Get-SCStaticIPAddressPool " + GetSCVMMArg() + " -LogicalNetworkDefinition $lnd\n";
                getCmd = getCmd + "   }\n";
                getCmd = getCmd + "}\n";
                List<StaticIPAddressPool> list = psHelper.GetStaticIPPools(getCmd);

                if (list.FirstOrDefault() != null)
                {
                    string strError = 
                        string.Format("Failed to delete SCStaticIPAddressPool with name {0} on SCVMM", list.FirstOrDefault().Name);
                    Logger.Writeline(strError);
                    throw new InvalidProgramException(string.Format("{0}. Please check SCVMM controller to fix this issue", strError)); 
                }
            }
        }

        /// <summary>
        /// Removes every definition of the logical network one at a time, then the network itself
        /// if it still exists.
        /// </summary>
        public void RemoveLogicalNetwork(string logicalNetwork)
        {
            List<LogicalNetworkDefinition> list = psHelper.GetLogicalNetworkDefinitionsByLogicalNetwork(logicalNetwork);

            // First remove all the attached LNDs
            string getCmd = string.Empty;
            foreach (LogicalNetworkDefinition lnd in list)
            {
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + "-Name " + AppendQuotes(logicalNetwork) + "\n";
                getCmd = getCmd + "$logicalNetworkDefinition = Get-SCLogicalNetworkDefinition  " + GetSCVMMArg() + " -Name " + AppendQuotes(lnd.Name) + " -LogicalNetwork $logicalNetwork \n";
                getCmd = getCmd + "Remove-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition";
                psHelper.ExecutePScommand(getCmd, false);
            }

            getCmd = "Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetwork);
            LogicalNetwork rln = psHelper.GetLogicalNetworkByName(getCmd);
            if (rln != null)
            {
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetwork) + "\n";
                getCmd = getCmd + "Remove-SCLogicalNetwork " + GetSCVMMArg() + " -LogicalNetwork $logicalNetwork";
                psHelper.ExecutePScommand(getCmd, false);
            }
        }

        /// <summary>
        /// Returns quietly when the definition is absent. Otherwise it detaches the definition from
        /// the uplink port profile, removes it scoped to its logical network, and if that throws
        /// retries with a lookup by name alone. A definition still present afterwards throws
        /// InvalidProgramException, which RemoveVmNetwork catches to recreate the VM network.
        /// </summary>
        private void RemoveLogicalNetworkDefinition(string logicalNetworkName, string logicalNetworkDefinition, string uplinkPortProfile)
        {
            
            string getCmd = "$logicalNetwork = Get-SCLogicalNetwork -Name " + AppendQuotes(logicalNetworkName) + "\n";
            getCmd = getCmd + "Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkDefinition) + " -LogicalNetwork $logicalNetwork\n";

            LogicalNetworkDefinition lnd = psHelper.GetLogicalNetworkDefinitionByName(getCmd);
            if (lnd == null)
            {
                // LND does not exist no need to remove LND anymore we are done.
                Logger.Writeline("Logical network Definition does not exist {0}", logicalNetworkDefinition);
                return;
            }

            this.DettachLogicalNetworkDefFromUplinkProfile(logicalNetworkDefinition, uplinkPortProfile, logicalNetworkName);
            
            // A bug in SCVMM PowerShell for 2012R2 (not seen for 2012SP1) , hence we use wa to get it to work
            // i.e. get the logical network via name and then filter it by name
            // The target code and API version is controlled by Sec 2.9.2 of the SCVMM PowerShell API Ref Guide
            // Some parameters are deprecated or added in 0827 packages
            try
            {
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkName) + "\n";
                getCmd = getCmd + "$logicalNetworkDefinition = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetwork $logicalNetwork -Name " + AppendQuotes(logicalNetworkDefinition) + "\n";
                getCmd = getCmd + "Remove-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition";

                psHelper.ExecutePScommand(getCmd, false);
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to enumerate logical networks with exception {0}, trying second method", ex);
                // Second attempt to delete logical network definition
                getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkName) + "\n";
                getCmd = getCmd + "$logicalNetworkDefinition = Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkDefinition) + "\n";
                getCmd = getCmd + "Remove-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -LogicalNetworkDefinition $logicalNetworkDefinition";
                psHelper.ExecutePScommand(getCmd, false);
            }

            getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkName) + "\n";
            getCmd = getCmd + "Get-SCLogicalNetworkDefinition " + GetSCVMMArg() + " -Name " + AppendQuotes(logicalNetworkDefinition) + " -LogicalNetwork $logicalNetwork\n";

            LogicalNetworkDefinition tlnd = psHelper.GetLogicalNetworkDefinitionByName(getCmd);
            if (tlnd != null)
            {
                Logger.Writeline("Ops Still LND Exist with name {0} Deletion failed. ", logicalNetworkDefinition);
                throw new InvalidProgramException(string.Format("Failed to delete LogicalNetworkDefinition {0}", logicalNetworkDefinition));
            }
        }

        private void RemoveExtraneousLogicalNetworkDefinitions(string logicalNetworkName)
        {
        }

        /// <summary>
        /// Adds a member to a role found by the GUID at the end of its name, when GetUserRoleID
        /// finds one, otherwise by the full name.
        /// </summary>
        public void AddMemberToUserRole(string member, string role)
        {
            string getCmd = "$role = Get-SCUserRole " + GetSCVMMArg(); 

            string userRoleID = GetUserRoleID(role);
            if (userRoleID == string.Empty)
            {
                getCmd = getCmd + " -name " + AppendQuotes(role) + "\n";
            }
            else
            {
                getCmd = getCmd + " -id " + AppendQuotes(userRoleID) + "\n";
            }

            getCmd = getCmd + "Set-SCUserRole " + GetSCVMMArg() + " -UserRole $role -AddMember " + AppendQuotes(member);
            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// With an empty UserRole the script only looks the network up and changes nothing.
        /// Otherwise the current Windows identity joins the role and the role is assigned to the
        /// network, as in AddVmNetworkEx.
        /// </summary>
        public void UpdateUserRoleOnVmNetwork(SCVMMVmNetworkConfig vmNet)
        {
            string getCmd = "$logicalNetwork = Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.ParentLogicalNetwork) + "\n";
            getCmd = getCmd + "$vmNetwork = Get-SCVmNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(vmNet.Name) + " -LogicalNetwork $logicalNetwork\n";;
            if (!String.IsNullOrEmpty(vmNet.UserRole))
            {
                string user = WindowsIdentity.GetCurrent().Name;
                string userRoleID = GetUserRoleID(vmNet.UserRole);
                getCmd = getCmd + "$role = Get-SCUserRole " + GetSCVMMArg();
                if (userRoleID == string.Empty)
                {
                    getCmd = getCmd + " -name " + AppendQuotes(vmNet.UserRole) + "\n";
                }
                else
                {
                    getCmd = getCmd + " -id " + AppendQuotes(userRoleID) + "\n";
                }
                getCmd = getCmd + "Set-SCUserRole  " + GetSCVMMArg() + " -UserRole $role -AddMember " + AppendQuotes(user) + "\n";
                getCmd = getCmd + "Set-SCVMNetwork " + GetSCVMMArg() + " $vmNetwork -UserRole $role";
            }
            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// Does nothing unless CheckAllowDynamicVlanOnVnic has set the flag; after that, it enables
        /// the setting on the named network only when it is not already on.
        /// </summary>
        public void SetLogicalNetworkDyanimicVlanOnVnic(string LogicalNetworkName)
        {
            if (AllowDynamicVlanOnVnic == false)
            {
                return;
            }

            string cmd = " Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(LogicalNetworkName);
            LogicalNetwork logicalNetwork = psHelper.GetLogicalNetworkByName(cmd);
            if (logicalNetwork != null && !logicalNetwork.AllowDynamicVlanOnVnic)
            {
                Logger.Writeline("Configure Logical Network for Dynamic Vlan On Vnic");
                Command getCommand = new Command("Set-SCLogicalNetwork");
                CommandParameter lnParam = new CommandParameter("LogicalNetwork", logicalNetwork);
                CommandParameter dvlanparam = new CommandParameter("AllowDynamicVlanOnVnic", true);
                getCommand.Parameters.Add(lnParam);
                getCommand.Parameters.Add(dvlanparam);
                psHelper.ExecutePScommand(getCommand);
                return;
            }
            Logger.Writeline("Logical Network not found: {0}", LogicalNetworkName);
        }


        //need to expand to LND level
        public void AddLogicalNetworkToCloud(string LogicalNetwork, string Cloud)
        {
            string getCmd = "$cloud = Get-SCCloud " + GetSCVMMArg();
            
            if (Logger.IsValidGuid(Cloud))
            {
                getCmd = getCmd + " -ID " + AppendQuotes(Cloud) + " \n";
            }
            else
            {
                getCmd = getCmd + " -Name " + AppendQuotes(Cloud) + " \n";
            }

            getCmd = getCmd + "$addResources = @() \n";
            getCmd = getCmd + "$addResources += Get-SCLogicalNetwork " + GetSCVMMArg() + " -Name " + AppendQuotes(LogicalNetwork) + " \n";
            getCmd = getCmd + "Set-SCCloud " + GetSCVMMArg() + " -Cloud $cloud -AddCloudResource $addResources ";
            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// Creates a VLAN VM network with its whole chain in one PowerShell run, built by
        /// GetVmNetworkScriptBlock, instead of the step-by-step calls of AddVmNetwork; no static
        /// pool or user role is set.
        /// </summary>
        public void AddVmNetworkExpress(SCVMMVmNetworkConfig vmNet)
        {
            string getCmd = GetVmNetworkScriptBlock(vmNet);
            psHelper.ExecutePScommand(getCmd, false);
        }

        /// <summary>
        /// Declares the inputs as quoted script variables, then appends a fixed script that creates
        /// the logical network and the definition when missing, attaches the definition to the
        /// domain profile if needed, and creates the VM network, subnet VLAN and VM subnet. The
        /// cloud is looked up by $clId only when the config's cloud is a GUID, since $clId is not
        /// assigned otherwise.
        /// </summary>
        private string GetVmNetworkScriptBlock(SCVMMVmNetworkConfig vmNet)
        {
            SCVMMIPPool pool = vmNet.IpPools.FirstOrDefault();
            String ipSubnet = pool.IpSubnetAddr;

            string uplinkPortProfileName = GetUplinkPortProfileName(vmNet.vmmDomName);

            string lndName = vmNet.Name + "_NS";
            string vmSubnetName = vmNet.Name + "_0";
            
            string getCmd = "$vmNetName = " + AppendQuotes(vmNet.Name) + "; \n";
            getCmd = getCmd + "$ipSubnet = " + AppendQuotes(ipSubnet) + "; \n";
            getCmd = getCmd + "$lnName = " + AppendQuotes(vmNet.ParentLogicalNetwork) + "; \n";
            if (Logger.IsValidGuid(vmNet.Cloud))
            {
                getCmd = getCmd + "$clId = " + AppendQuotes(vmNet.Cloud) + "; \n";
            }

            getCmd = getCmd + "$clName = " + AppendQuotes(vmNet.Cloud) + "; \n";
            getCmd = getCmd + "$portProfileName = " + AppendQuotes(uplinkPortProfileName) + "; \n";
            getCmd = getCmd + "$lndName = " + AppendQuotes(lndName) + "; \n";
            // EncapId is inserted unquoted, as a number.
            getCmd = getCmd + "$encap = " + vmNet.EncapId + "; \n";
            getCmd = getCmd + "$vmSubnetName = " + AppendQuotes(vmSubnetName) + "; \n";

            // The return ends the whole script, so a VM network with that name in any logical
            // network skips every later step.
            getCmd = getCmd + @"$vmNetwork = Get-SCVMNetwork -Name $vmNetName;

                            if($vmNetwork -ne $null)
                            {
                                return;
                            }

                            # Update the parent logical network
                            $ln = Get-SCLogicalNetwork | where { $_.Name -eq $lnName };
                            if($ln -eq $null)
                            {
                                $ln = New-SCLogicalNetwork -Name $lnName  -LogicalNetworkDefinitionIsolation $true -EnableNetworkVirtualization $false -UseGRE $false -IsPVLAN $false;
                            }

                            $lnd = Get-SCLogicalNetworkDefinition -Name $lndName;
                            if($lnd -eq $null)
                            {
                                if ($clId)
                                {
                                    $cl = Get-SCCloud -ID $clId;
                                }
                                else
                                {
                                    $cl = Get-SCCloud -Name $clName;
                                }
                                $allHostGroups = $cl.HostGroup;
                                $allSubnetVlan = @();
                                $allSubnetVlan += New-SCSubnetVLan -Subnet $ipsubnet -VLanID $encap;
                                $lnd = New-SCLogicalNetworkDefinition -Name $lndName -LogicalNetwork $ln -VMHostGroup $allHostGroups -SubnetVLan $allSubnetVlan -RunAsynchronously;           
                            }

                            $pp = Get-SCNativeUplinkPortProfile | where { $_.Name -eq $portProfileName };
                            $lnds = $pp.LogicalNetworkDefinitions;
                            $found = 0;
                            foreach($lndT in $lnds)
                            {
                                    if($lndT.name -eq $lndName)
                                    {
                                        $found = 1;
                                        break;
                                    }
                            }

                            if($found -eq 0)
                            {
                                $logicalNetworkDefinitionsToAdd = @();
                                $logicalNetworkDefinitionsToAdd += $lnd;
                                Set-SCNativeUplinkPortProfile -NativeUplinkPortProfile $pp -Name $portProfileName -EnableNetworkVirtualization $false -AddLogicalNetworkDefinition $logicalNetworkDefinitionsToAdd -RunAsynchronously;
                            }
                    ";

            // Appended after the early return, so these lines only run when no network of that
            // name existed; they reuse $ln and $lnd from the steps above.
            getCmd = getCmd + "$vmNetwork = New-SCVMNetwork -Name $vmNetName -LogicalNetwork $ln -IsolationType " + AppendQuotes("VLANNetwork") + "; \n";
            getCmd = getCmd + @"$subnetVLAN = New-SCSubnetVLan -Subnet $ipSubnet -VLanID $encap;
                          $vmSubnet = New-SCVMSubnet -Name $vmSubnetName -LogicalNetworkDefinition $lnd -SubnetVLan $subnetVLAN -VMNetwork $vmNetwork;
                          ";

            return getCmd;
        }
    }
}
