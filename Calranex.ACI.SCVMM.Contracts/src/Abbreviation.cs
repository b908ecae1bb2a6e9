/*
 * Keeps process-wide static defaults for infrastructure names, prefixes, an IP pool and Hyper-V
 * agent polling and error texts, and lets startup replace some of them from an XML file found
 * beside the executing assembly. InitApicVMMAbbreviation wraps InitFromAPICVMMInfraConfigXML: it
 * catches whatever the loader throws, then logs the values in force. The loader deserializes the
 * file into SCVMMConfigUpdate and copies chosen values into the static fields, one after another.
 * Anything assigned before an exception stays in place. All fields are public, static and
 * writable, so code that reads them before initialization sees the built-in defaults.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;

namespace Calranex.ACI.SCVMM.Contracts
{
    /// <summary>
    /// Static holder whose fields start with built-in defaults that the XML loader may overwrite.
    /// </summary>
    public class Abbreviation
    {
        /// <summary>
        /// Being const, this value is compiled into every caller. Its only use here is as the
        /// starting value of ipPool_IpSubnetAddr.
        /// </summary>
        public const string tenantIpPool_IpSubnetAddr =
            "10.0.1.0/24";

        public const string tenantIpPool_DefaultGateway = "10.0.1.1";

        /// <summary>
        /// CodeBase is a URI string, so the path is taken from the URI and unescaped before the
        /// file name is stripped. For example, "%20" in the path becomes a space.
        /// </summary>
        public static string xmlAssemblyDirectory
        {
            get
            {
                string CodeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Throws if ApicVMMInfraConfig.xml is missing or malformed, and relies on
        /// InitApicVMMAbbreviation to catch that. A non-empty anycastIp takes precedence over the
        /// AnyCastIP value in the file.
        /// </summary>
        public static void InitFromAPICVMMInfraConfigXML(string anycastIp)
        {
            // load the XML file settings only AppmMgr has knowledge of.
         
            string XMLFile_VxlanMcastAddrBaseSettings = Path.Combine(xmlAssemblyDirectory,  "ApicVMMInfraConfig.xml");

            Logger.Writeline(string.Format("InitFromAPICVMMInfraConfigXML: Loading Infra config file  {0}", XMLFile_VxlanMcastAddrBaseSettings));
            XmlSerializer serializer = new XmlSerializer(typeof(SCVMMConfigUpdate));
            StreamReader reader = new StreamReader(XMLFile_VxlanMcastAddrBaseSettings);
            var obj2 = serializer.Deserialize(reader);
            SCVMMConfigUpdate port = (SCVMMConfigUpdate)obj2;
            reader.Close();


            // The deserialized object is cast to SCVMMConfigUpdate; when that yields null, the
            // else branch only logs the defaults.
            if (port != null)
            {
                HypervAgentSettings hvh = port.HypervAgentSettings;
                if (hvh != null)
                {
                    if (!String.IsNullOrEmpty(hvh.WmiPollInterval))
                    {
                        int PollValue = 0;
                        // The XML gives seconds and the field stores milliseconds. "5" passes the
                        // 1..30 check and becomes 5000. "45" parses but is out of range, so the
                        // default stays and only the "Default is" line is logged.
                        bool isvalid = int.TryParse(hvh.WmiPollInterval, out PollValue);
                        if (isvalid)
                        {
                            Logger.Writeline("HVAgent_WmiPollInterval Default is {0}, From XML: {1}, Minimum  1 and max 30 seconds allowed.",HVAgent_WmiPollInterval.ToString(), hvh.WmiPollInterval);
                            if (PollValue >= 1 && PollValue <= 30)
                            {
                                HVAgent_WmiPollInterval = (PollValue * 1000);
                                Logger.Writeline("HVAgent_WmiPollInterval set to {0} milliseconds.",HVAgent_WmiPollInterval.ToString());
                            }
                        }
                        else
                        {
                            Logger.Writeline("Using HVAgent_WmiPollInterval Default is {0}, invalid value found in XML: {1}", HVAgent_WmiPollInterval.ToString(), hvh.WmiPollInterval);
                        }
                    }

                    if (!String.IsNullOrEmpty(hvh.StatsPollInterval))
                    {
                        int PollValue = 0;
                        bool isvalid = int.TryParse(hvh.StatsPollInterval, out PollValue);
                        // Same scheme with a 10..300 second range: "120" becomes 120000. "5" is
                        // rejected silently and 60000 stays.
                        if (isvalid)
                        {
                            Logger.Writeline("HVAgent_StatsPollInterval Default is {0}, From XML: {1}, Min 10 and max 300 seconds allowed",HVAgent_StatsPollInterval.ToString(), hvh.StatsPollInterval);
                            if (PollValue >= 10 && PollValue <= 300)
                            {
                                HVAgent_StatsPollInterval = (PollValue * 1000);
                                Logger.Writeline("HVAgent_StatsPollInterval set to {0} milliseconds.",HVAgent_StatsPollInterval.ToString());
                            }
                        }
                        else
                        {
                            Logger.Writeline("Using HVAgent_StatsPollInterval Default is {0}, invalid value found in XML: {1}", HVAgent_StatsPollInterval.ToString(), hvh.StatsPollInterval);
                        }
                    }

                    Logger.Writeline("Default: HVAgent_Err_NoAPicSwitch {0}, HVAgent_Err_NoSwitchWithPrefix {1}, HVAgent_Err_MultipleVTEPFound {2}", HVAgent_Err_NoAPicSwitch, HVAgent_Err_NoSwitchWithPrefix, HVAgent_Err_MultipleVTEPFound);

                    // Each error text is replaced only when the XML supplies a non-empty value.
                    // The HypervAgentSettings constructor sets the properties to empty strings, so
                    // an element left out of the file keeps the built-in text.
                    if (!String.IsNullOrEmpty(hvh.Err_NoAPicSwitch))
                    {
                        HVAgent_Err_NoAPicSwitch = hvh.Err_NoAPicSwitch;
                        Logger.Writeline("From XML: HVAgent_Err_NoAPicSwitch is set to {0}", HVAgent_Err_NoAPicSwitch);
                    }

                    if (!String.IsNullOrEmpty(hvh.Err_NoSwitchWithPrefix))
                    {
                        HVAgent_Err_NoSwitchWithPrefix = hvh.Err_NoSwitchWithPrefix;
                        Logger.Writeline("From XML: HVAgent_Err_NoSwitchWithPrefix is set to {0}", HVAgent_Err_NoSwitchWithPrefix);
                    }

                    if (!String.IsNullOrEmpty(hvh.Err_MultipleVTEPFound))
                    {
                        HVAgent_Err_MultipleVTEPFound = hvh.Err_MultipleVTEPFound;
                        Logger.Writeline("From XML: HVAgent_Err_MultipleVTEPFound is set to {0}", HVAgent_Err_MultipleVTEPFound);
                    }

                }

                //  read the LogicalSwitch for APIC name info.
                foreach (SCVMMLogicalSwitchConfig ls in port.LogicalSwsToAdd)
                {
                    // Only the first logical switch is read, because of the break. An empty list
                    // leaves every switch default unchanged, and a null list throws inside
                    // foreach.
                    PREFIX_LogicalSwitch = ls.Name;
                    PREFIX_LogicalSwitch_Id = ls.Id;
                    PREFIX_LogicalSwitch_Description = ls.Description;
                    PREFIX_uplinkProfileName = ls.uplinkProfileName;
                    break;
                }

                //  read the APIC InfraVMNetwork names
                foreach (SCVMMVmNetworkConfig vmn in port.VmNetworksToAdd)
                {
                    // Only the first VM network is read, and all of its IP pools but the first are
                    // ignored.
                    PREFIX_InfraVMNetwork = vmn.Name;
                    // A caller-supplied anycast IP wins; the XML value is used only when the
                    // argument is null or empty.
                    if (String.IsNullOrEmpty(anycastIp))
                    {
                        PREFIX_InfraVMNetwork_AnyCastIP = vmn.AnyCastIP;
                    }
                    else
                    {
                        PREFIX_InfraVMNetwork_AnyCastIP = anycastIp;
                    }
                    PREFIX_InfraVMNetwork_EncapId = vmn.EncapId;
                    PREFIX_InfraVMNetwork_EncapType = vmn.EncapType;

                    // The name is split on "|" with empty pieces dropped. "abc|def" gives
                    // PREFIX_InfraVMNetwork_1 = "abc" and PREFIX_InfraVMNetwork_2 = "abcNetwork".
                    // "|abc" also yields "abc". A name of only separators leaves both prefixes as
                    // they were, and a null name throws here.
                    string[] val = PREFIX_InfraVMNetwork.Split(new string[] { PREFIX_InfraVMNetwork_Separator_v1 }, StringSplitOptions.RemoveEmptyEntries);

                    if (val.Length > 0)
                    {
                        PREFIX_InfraVMNetwork_1 = val[0];
                        PREFIX_InfraVMNetwork_2 = PREFIX_InfraVMNetwork_1  + "Network";
                    }

                    PREFIX_LogicalNetwork = vmn.ParentLogicalNetwork;

                    foreach (SCVMMIPPool pool in vmn.IpPools)
                    {
                        // The first pool's values replace the defaults, which come from
                        // tenantIpPool_IpSubnetAddr and tenantIpPool_DefaultGateway.
                        ipPool_Name = pool.Name;
                        ipPool_IpSubnetAddr = pool.IpSubnetAddr;
                        ipPool_IpSubnetMask = pool.IpSubnetMask;
                        ipPool_DefaultGateway = pool.DefaultGateway;
                        break;
                    }
                    // This break ends the outer loop after the first VM network, even if it had no
                    // pools.
                    break;
                }
      
                Logger.Writeline("InitFromAPICVMMInfraConfigXML: From XML PREFIX: LS= {0}, LS_seperator: {1} VMInfra: {2}, Separator: {3} {4} LN {5}, LN_Separator {6} LS_UplnikName {7}",
                    PREFIX_LogicalSwitch, PREFIX_LogicalSwitch_Separator, PREFIX_InfraVMNetwork, PREFIX_InfraVMNetwork_1, PREFIX_InfraVMNetwork_2,
                    PREFIX_LogicalNetwork, PREFIX_LogicalNetwork_Separator, PREFIX_uplinkProfileName);

            }
            else
            {
                Logger.Writeline("InitFromAPICVMMInfraConfigXML: using DEFAULT PREFIX: LS= {0}, LS_seperator: {1} VMInfra: {2}, Separator: {3} {4} LN {5}, LN_Separator {6} LS_UplinkName {7}",
                    PREFIX_LogicalSwitch, PREFIX_LogicalSwitch_Separator, PREFIX_InfraVMNetwork, PREFIX_InfraVMNetwork_1, PREFIX_InfraVMNetwork_2,
                    PREFIX_LogicalNetwork, PREFIX_LogicalNetwork_Separator, PREFIX_uplinkProfileName);
            }

        }

        //  for all settings
        public static int HVAgent_WmiPollInterval = 2000;
        /// <summary>
        /// Both poll intervals are in milliseconds. The defaults, 2000 and 60000, sit inside the
        /// 1..30 s and 10..300 s ranges that the loader accepts from XML.
        /// </summary>
        public static int HVAgent_StatsPollInterval = 60000;
        public static String HVAgent_Err_NoAPicSwitch = "There is no APIC switch";
        public static string HVAgent_Err_NoSwitchWithPrefix = "There is no switch containing: ";
        public static string HVAgent_Err_MultipleVTEPFound = "Multiple APIC LogicalSwitch VTEP found: ";

        public static string PREFIX_LogicalSwitch = "apicVswitch"; // override based on XML file setting 
        public static string PREFIX_LogicalSwitch_Separator = "_";       // not used
        public static string PREFIX_LogicalSwitch_Id = "16DE7BBF-0E84-4F74-8DCF-BA83E67492CD"; // override based on XML file setting 
        public static string PREFIX_LogicalSwitch_Description = "APIC Logical switch for vmmDomainName {0} vmmCtrlrName {1} having CloudName {2}";   // override based on XML file setting 

        public static string PREFIX_uplinkProfileName = "apicUplinkPortProfile";    // override based on XML file setting 
        public static string PREFIX_uplinkProfileName_Separator = "_";

        public static string PREFIX_InfraVMNetwork_1 = "apicInfra";   // override based on XML file setting. first part of vmmInfraVmName between 1st and 2nd "|"
        public static string PREFIX_InfraVMNetwork_2 = "apicInfraNetwork";    // override based on XML file setting  appended with "Network".
        public static string PREFIX_InfraVMNetwork = "apicInfra";    // this must not chage until VirtInfraComptServiceImpl.cs handles it.
        public static string PREFIX_VMNetwork_Service = "apicVmNetwork_";    // append epgDN hex encoded identifier to create VM Network name.

        public static string PREFIX_InfraVMNetwork_AnyCastIP = "10.0.0.30";   // override based on XML file setting 
        public static string PREFIX_InfraVMNetwork_Separator_v1 = "|";
        public static string PREFIX_InfraVMNetwork_Separator_v2 = "_";
        public static string PREFIX_InfraVMNetwork_EncapId = "4";   // not used.
        public static SCVMMEncapType PREFIX_InfraVMNetwork_EncapType = SCVMMEncapType.ENCAPT_VLAN;   // not used

        public static String[] CUSTOM_EPG_DELIM_LIST = { "|", "~", "!", "@", "^", "+", "=" }; // Candidate EPG custom delimiters

        public static string PREFIX_LogicalNetwork = "apicLogicalNetwork"; // this must not change until NetworkProvider.cs handles it.
        public static string PREFIX_LogicalNetwork_Separator = "_";  // not used

        public static string ipPool_Name = "InfraIpPool";    // override based on XML file setting 
        /// <summary>
        /// These initializers refer to const values rather than static fields, so their order among
        /// the static initializers does not affect the result.
        /// </summary>
        public static string ipPool_IpSubnetAddr = tenantIpPool_IpSubnetAddr;    // override based on XML file setting 
        public static string ipPool_IpSubnetMask = "255.255.255.0";    // override based on XML file setting 
        public static string ipPool_DefaultGateway = tenantIpPool_DefaultGateway;    // override based on XML file setting 

        /// <summary>
        /// Never throws from loading: any failure is logged and the fields keep whatever values
        /// they have at that point. The infra VM network and IP pool summary is logged either way.
        /// </summary>
        public static void InitApicVMMAbbreviation(string anycastIp)
        {
            // this abstraction is also used in PRODUCT code to parse inband APIC messages.
            // So use appmgr startup params to setup the abstraction.

            //
            // use value set (or not) by XML file settings.

            try
            {
                InitFromAPICVMMInfraConfigXML(anycastIp);
            }
            catch (Exception ex)
            {
                Logger.Writeline("InitApicVMMAbbreviation failed in InitFromAPICVMMInfraConfigXML() due to exception {0}", ex.ToString());
                Logger.Writeline("InitApicVMMAbbreviation: using DEFAULT PREFIX: LS= {0}, LS_seperator: {1} VMInfra: {2}, Separator: {3} {4} LN {5}, LN_Separator {6} LS_uplinkName {7}",
                    PREFIX_LogicalSwitch, PREFIX_LogicalSwitch_Separator, PREFIX_InfraVMNetwork, PREFIX_InfraVMNetwork_1, PREFIX_InfraVMNetwork_2,
                    PREFIX_LogicalNetwork, PREFIX_LogicalNetwork_Separator, PREFIX_uplinkProfileName);
    
            }

            // Logs the final state, whether it came from the XML or the defaults.
            Logger.Writeline("InitApicVMMAbbreviation: InfraVMNetwork: EncapId= {0}, EncapType: {1} Ipppol: name: {2}, SubnetAddr: {3} Mask {4} DefaultGW {5}",
                PREFIX_InfraVMNetwork_EncapId, PREFIX_InfraVMNetwork_EncapType.ToString(), ipPool_Name, ipPool_IpSubnetAddr, ipPool_IpSubnetMask, ipPool_DefaultGateway);
        }

        public static String L3ExtPrefix = "L3";
    }

    //  Hyper-v Agent settings.  Read by SCVMM assemblies
    [DataContractAttribute]
    public class HypervAgentSettings
    {
        //
        // For the WMI polling
        [DataMemberAttribute(Order = 0)]
        public string WmiPollInterval { get; set; }


        // For the AHV stats consolidation
        [DataMemberAttribute(Order = 1)]
        public string StatsPollInterval { get; set; }

        // For SCVMM VTEP detection
        [DataMemberAttribute(Order = 2)]
        public string Err_NoAPicSwitch { get; set; }

        /// <summary>
        /// Order fixes where these members appear when serialized with a DataContractSerializer;
        /// the ordering is 0 through 4, following declaration.
        /// </summary>
        [DataMemberAttribute(Order = 3)]
        public string Err_NoSwitchWithPrefix { get; set; }

        [DataMemberAttribute(Order = 4)]
        public string Err_MultipleVTEPFound { get; set; }

        /// <summary>
        /// Empty strings, not null, are the "unset" marker. The loader tests each property with
        /// String.IsNullOrEmpty and keeps its own default when it finds one empty.
        /// </summary>
        public HypervAgentSettings()
        {
            WmiPollInterval = "";
            StatsPollInterval = "";
            Err_NoAPicSwitch = "";
            Err_NoSwitchWithPrefix = "";
            Err_MultipleVTEPFound = "";
        }

    }

}
