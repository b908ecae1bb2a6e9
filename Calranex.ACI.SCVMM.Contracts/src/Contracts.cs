/*
 * Defines the remaining contracts and the web service interface. ISCVMMNordedexProxyService
 * exposes three HTTP operations. UpdateConfig takes an SCVMMConfigUpdate by POST and, like
 * GetConfigStatus, returns an SCVMMNetworkInventory. GetComputeInventory returns an
 * SCVMMComputeInventory for a version taken from the URL. SCVMMVmNetworkConfig, the element type
 * of the VM network lists in SCVMMConfigUpdate, nests SCVMMIPPool and the service EPG types.
 * LoadbalancerConfig and LoadbalancedEndpoint carry no data contract attributes;
 * LoadbalancerConfig keeps a set of DIP addresses that DiffAndUpdateStatus syncs to the input,
 * setting Status to STATUS_PENDING when the set changes.
 */
namespace Calranex.ACI.SCVMM.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.ServiceModel;
    using System.ServiceModel.Web;
    using Calranex.ACI.Utils.Logger;

    /// <summary>
    /// Uses plain [DataContract], so its members are written in the default namespace built from
    /// the CLR namespace. This holds even when the pool is nested in SCVMMConfigStatus, which uses
    /// Namespace = "".
    /// </summary>
    [DataContract]
    public class SCVMMIPPool
    {
        [DataMember(Order = 0)]
        public string Name { get; set; }
        [DataMember(Order = 1)]
        public string IpSubnetAddr { get; set; }
        [DataMember(Order = 2)]
        public string IpSubnetMask { get; set; }
        [DataMember(Order = 3)]
        public string DefaultGateway { get; set; }
        [DataMember(Order = 4)]
        public string ACIPoolName { get; set; }
        [DataMember(Order = 5)]
        public string StartIp { get; set; }
        [DataMember(Order = 6)]
        public string EndIp { get; set; }
        [DataMember(Order = 7)]
        public string DnsServers { get; set; }
        [DataMember(Order = 8)]
        public string WinsServers { get; set; }
        [DataMember(Order = 9)]
        public string DnsSuffix { get; set; }
        [DataMember(Order = 10)]
        public string dnsSearchSuffix { get; set; }
    }

    //New entities for workload inventory
    public class LoadbalancerConfig{
        public string VipAddress {get;set;}
        public string PlanName {get;set;}
        public string EpgName {get;set;}
        public string EpgRn { get; set; }
        /// <summary>
        /// DiffAndUpdateStatus keeps this equal to the last address set passed in. It uses the
        /// default string comparer, so addresses that differ only in case or spacing count as
        /// distinct.
        /// </summary>
        public HashSet<string> DipAddresses {get;set;}
        /// <summary>
        /// Starts at STATUS_PENDING from the constructor. Nothing in this class sets any other
        /// value.
        /// </summary>
        public SCVMMConfigState Status { get; set; }
        /// <summary>
        /// Keyed by string. Only ToString reads it here, printing the values in dictionary
        /// enumeration order.
        /// </summary>
        public Dictionary<string, LoadbalancedEndpoint> Endpoints { get; set; }

        /// <summary>
        /// Makes DipAddresses equal to addresses in two passes. The first adds each missing
        /// address; the second removes each held address that is absent from the input. Every
        /// change is logged and sets Status to STATUS_PENDING, while no change leaves Status as it
        /// was. For example, held {A, B} and input {B, C} adds C, removes A and sets pending. An
        /// empty input clears the set, and a null one throws when enumerated.
        /// </summary>
        public void DiffAndUpdateStatus(HashSet<string> addresses)
        {
            foreach (var address in addresses)
            {
                if (!DipAddresses.Contains(address))
                {
                    Logger.Writeline("Adding a new DIP {0} in EPG {1}", address, EpgName);
                    DipAddresses.Add(address);
                    Status = SCVMMConfigState.STATUS_PENDING;
                }
            }

            // Iterates over a copy, because removing from a HashSet while enumerating it throws
            // InvalidOperationException.
            foreach (var existingAddress in DipAddresses.ToArray())
            {
                if (!addresses.Contains(existingAddress))
                {
                    Logger.Writeline("Removing a new DIP {0} in EPG {1}", existingAddress, EpgName);
                    DipAddresses.Remove(existingAddress);
                    Status = SCVMMConfigState.STATUS_PENDING;
                }
            }
        }

        /// <summary>
        /// Leaves EpgName, PlanName and EpgRn null, which ToString prints as empty text.
        /// </summary>
        public LoadbalancerConfig()
        {
            DipAddresses = new HashSet<string>();
            Endpoints = new Dictionary<string, LoadbalancedEndpoint>();
            Status = SCVMMConfigState.STATUS_PENDING;
            VipAddress = String.Empty;
        }

        public Boolean isValidVip()
        {
            return !String.IsNullOrEmpty(VipAddress) && string.Compare(VipAddress, "0.0.0.0") != 0;
        }

        /// <summary>
        /// Builds a multi-line summary by repeated concatenation. It writes a header line, a
        /// tab-indented line of DIPs each followed by ';', and one line per endpoint. For example,
        /// DIPs {A, B} print as "A;B;" in set enumeration order.
        /// </summary>
        public override String ToString()
        {
            String loadbalancerInfo = "EPG Name: " + EpgName + " Plan: " + PlanName + " VIP:" + VipAddress + "\n";
            loadbalancerInfo += "\t DipAddresses: \n\t\t";
            foreach (String address in DipAddresses)
            {
                loadbalancerInfo += address + ";";
            }
            loadbalancerInfo += "\n";
            loadbalancerInfo += "\t Loadbalanced Endpoints:";

            foreach(var endPoint in Endpoints.Values)
            {
                loadbalancerInfo += "\n\t\t" + endPoint.ToString();
            }

            return loadbalancerInfo;
        }
    }

    /// <summary>
    /// All four fields, Port included, are unchecked strings. ToString prints null ones as empty.
    /// </summary>
    public class LoadbalancedEndpoint
    {
        public String Port { get; set; }
        public String Protocol { get; set; }
        public String Monitor { get; set; }
        public String Name { get; set; }
        
        public override String ToString()
        {
            return "Loadbalanced Endpoint Name: " + Name + " Port: " + Port + " Protocol: " + Protocol + " Monitor: " + Monitor;
        }
    }

    /// <summary>
    /// Status holds STATUS_COMPLETE_VM_NETWORK, the first ServiceEPGStatus value, when it is never
    /// assigned.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SCVMM_SERVICE_VM_VNIC_PD
    {
        [DataMember]
        public ServiceEPGStatus Status { get; set; }
        [DataMember]
        public string VMNicName {get;set;}
        [DataMember]
        public string Rn {get;set;}
    }

    /// <summary>
    /// The marked members take 0 to 4 in declaration order, so STATUS_COMPLETE_VM_NETWORK is the
    /// default.
    /// </summary>
    [DataContract(Namespace = "")]
    public enum ServiceEPGStatus
    {   [EnumMember]
        STATUS_COMPLETE_VM_NETWORK,  
        [EnumMember]
        STATUS_PENDING_VM_ATTACHED,
        [EnumMember]
        STATUS_COMPLETE_VM_ATTACHED,
        [EnumMember]
        STATUS_PENDING_DETACH,
        [EnumMember]
        STATUS_COMPLETE_VM_DETACH,
        // names used by other versions of the code
        DELETE_PENDING,
        /// <summary>
        /// DELETE_PENDING above has no initializer, so it is not an alias. It is a sixth value, 5,
        /// one past STATUS_COMPLETE_VM_DETACH, and it carries no [EnumMember]. The names from here
        /// on are aliases of the marked members.
        /// </summary>
        ATTACH_PENDING = STATUS_PENDING_VM_ATTACHED,
        STATUS_PENDING = STATUS_PENDING_VM_ATTACHED,
        STATUS_COMPLETED = STATUS_COMPLETE_VM_ATTACHED,
        DETACH_PENDING = STATUS_PENDING_DETACH,
        STATUS_PENDING_SCVMM_VM_DETACH = STATUS_PENDING_DETACH,
        STATUS_DETACHED_SCVMM_VM = STATUS_COMPLETE_VM_DETACH,
    }

    /// <summary>
    /// VMVnicList has no initializer, so it is null unless it is set or sent.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SCVMM_SERVICE_VM
    {
        [DataMember]
        public string VMName {get;set;}
        [DataMember]
        public string Dn {get;set;}
        [DataMember]
        public string CtrlrName { get; set; }
        [DataMember]
        public List<SCVMM_SERVICE_VM_VNIC_PD> VMVnicList {get;set;}
    }

    /// <summary>
    /// UNKNOWN is 0 and the default. Each of the other three values also has several alias names.
    /// </summary>
    [DataContract(Namespace = "")]
    public enum WAPACIEPGType
    {
      [EnumMember]
      UNKNOWN,
      [EnumMember]
      SHAREDINFRASTRUCTURE,
      [EnumMember]
      VIRTUALPRIVATECLOUD,
      [EnumMember]
      VIRTUALPRIVATECLOUDCOMMON,
      // names used by other versions of the code
      None = UNKNOWN,
      /// <summary>
      /// None, Invalid, UNDEFINED, WAPEPGTYPE_NONE and CrudServiceDomain0 all equal UNKNOWN (0), so
      /// a test for UNKNOWN matches each of them.
      /// </summary>
      Invalid = UNKNOWN,
      UNDEFINED = UNKNOWN,
      WAPEPGTYPE_NONE = UNKNOWN,
      CrudServiceDomain0 = UNKNOWN,
      EPGWithDefaultBDInCommonTenant = SHAREDINFRASTRUCTURE,
      EPGWithBDInUserTenant = VIRTUALPRIVATECLOUD,
      PrivateBD = VIRTUALPRIVATECLOUD,
      WAPEPGTYPE_DEFAULT_EVA = VIRTUALPRIVATECLOUD,
      EPGWithNonDefaultBDInCommonTenant = VIRTUALPRIVATECLOUDCOMMON,
      VPCInfraBD = VIRTUALPRIVATECLOUDCOMMON,
      WAPEPGTYPE_VPC_NON_CUSTOM = VIRTUALPRIVATECLOUDCOMMON
    }

    /// <summary>
    /// Its members have no Order and so go in ordinal order: VMList, VMNetworkName, vmmEpPD_dn,
    /// vmmEpPD_epgPKey, vmmEpPD_eppDn.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SCVMM_SERVICE_EPG
    {
        [DataMember]
        public string VMNetworkName { get; set; }
        [DataMember]
        public string vmmEpPD_dn { get; set; }
        [DataMember]
        public string vmmEpPD_epgPKey { get; set; }
        [DataMember]
        public string vmmEpPD_eppDn { get; set; }
        [DataMember]
        public List<SCVMM_SERVICE_VM> VMList { get; set; }
    }

    /// <summary>
    /// The serializer writes members without Order first, alphabetically with upper case before
    /// lower. It then writes Name through UserRole by Order 0 to 7. So ApName comes before Name,
    /// and customEpgName comes after UserId.
    /// </summary>
    [DataContract]
    public class SCVMMVmNetworkConfig
    {
        [DataMember(Order = 0)]
        public string Name { get; set; }
        [DataMember(Order = 1)]
        public string EncapId { get; set; }
        [DataMember(Order = 2)]
        public string AnyCastIP { get; set; }
        [DataMember(Order = 3)]
        public SCVMMEncapType EncapType { get; set; }
        [DataMember(Order = 4)]
        public string ParentLogicalNetwork { get; set; }
        [DataMember(Order = 5)]
        public List<SCVMMIPPool> IpPools { get; set; }
        [DataMember(Order = 6)]
        public SCVMMConfigState Status { get; set; }
        /// <summary>
        /// IsRequired = false, which is also the default, lets a payload omit this element.
        /// </summary>
        [DataMember(Order = 7, IsRequired=false)]
        public string UserRole { get; set; }
        // modify flags
        [DataMember]
        public bool ModifiedIpPool { get; set; }
        [DataMember]
        public bool ModifiedVlan { get; set; }
        [DataMember]
        public string DisplayName { get; set; }
        [DataMember]
        public string ApName { get; set; }
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string Cloud { get; set; }
        [DataMember]
        public string vmmDomName { get; set; }
        [DataMember]
        public string BridgeDomain { get; set; }
        [DataMember]
        public string Tenant { get; set; }
        [DataMember]
        public string GUID { get; set; }

        // epg policy features
        [DataMember]
        public string pcEnfPref { get; set; }
        [DataMember]
        public string encapMode { get; set; }
        [DataMember]
        public string primaryEncap { get; set; }
        [DataMember]
        public WAPACIEPGType EpgType { get; set; }
        [DataMember]
        public string epgDelimiter { get; set; }
        [DataMember]
        public bool IsServiceEpg { get; set; }
        /// <summary>
        /// Set independently of IsServiceEpg. Nothing here keeps the two consistent.
        /// </summary>
        [DataMember]
        public SCVMM_SERVICE_EPG ServiceEpg { get; set; }

        [DataMember]
        public string EpgName { get; set; }
        [DataMember]
        public string customEpgName{ get; set; }
        [DataMember]
        public bool isDuplicateName { get; set; }
        /// <summary>
        /// An int that defaults to 0. Nothing in this class changes it.
        /// </summary>
        [DataMember]
        public int failedProcessingCount { get; set; }
    }

    /// <summary>
    /// ENCAPT_UNKNOWN is 0, so it is the default EncapType in both SCVMMVmNetworkConfig and
    /// SCVMMLogicalNetworkConfig.
    /// </summary>
    [DataContract]
    public enum SCVMMEncapType
    {
        [EnumMember]
        ENCAPT_UNKNOWN,
        [EnumMember]
        ENCAPT_VLAN,
        [EnumMember]
        ENCAPT_VXLAN,
        [EnumMember]
        ENCAPT_NVGRE,
        // names used by other versions of the code
        VLAN = ENCAPT_VLAN,
        VXLAN = ENCAPT_VXLAN,
        NVGRE = ENCAPT_NVGRE
    }

    /// <summary>
    /// Order 0 to 5 fixes the element sequence from Name to LacpModeEnable. Only uplinkProfileName
    /// is marked optional.
    /// </summary>
    [DataContract]
    public class SCVMMLogicalSwitchConfig
    {
        [DataMember(Order = 0)]
        public string Name { get; set; }

        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        public string vmmDomName { get; set; }

        [DataMember(Order = 4, IsRequired = false)]
        public string uplinkProfileName { get; set; }

        /// <summary>
        /// Despite its flag-like name this is a three-valued enum, and UNKNOWN (0) is the default.
        /// </summary>
        [DataMember(Order = 5)]
        public SCVMMLacpMode LacpModeEnable { get; set; }
     }

    [DataContract]
    public enum SCVMMLacpMode
    {
        [EnumMember]
        UNKNOWN,
        [EnumMember]
        ENABLED,
        [EnumMember]
        DISABLED,
        // names used by other versions of the code
        Active = ENABLED,
        /// <summary>
        /// Active and Enable equal ENABLED, while Disable and Off equal DISABLED, so the pairs
        /// compare equal.
        /// </summary>
        Enable = ENABLED,
        Disable = DISABLED,
        Off = DISABLED
    }

    [DataContract]
    public class SCVMMLogicalNetworkConfig
    {
        [DataMember(Order = 0)]
        public string Name { get; set; }

        [DataMember(Order = 1)]
        public string Id { get; set; }

        [DataMember(Order = 2)]
        public string Description { get; set; }

        [DataMember(Order = 3)]
        public SCVMMEncapType EncapType { get; set; }
    }

    /// <summary>
    /// Each operation maps to a relative URI through WebGet or WebInvoke. These attributes take
    /// effect when the service is hosted with the web HTTP binding and behavior.
    /// </summary>
    [ServiceContract]
    public interface ISCVMMNordedexProxyService
    {
        /// <summary>
        /// The SCVMMConfigUpdate comes in the POST body. The reply uses the same inventory contract
        /// that GetConfigStatus returns.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "UpdateConfig")]
        SCVMMNetworkInventory UpdateConfig(SCVMMConfigUpdate configData);

        [OperationContract]
        [WebGet(UriTemplate = "GetConfigStatus")]
        SCVMMNetworkInventory GetConfigStatus();

        /// <summary>
        /// UriTemplate binds the {version} path segment to the string parameter, so GetInventory/5
        /// passes "5". The value arrives as text, not as the UInt64 type of
        /// SCVMMComputeInventory.Version.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "GetInventory/{version}")]
        SCVMMComputeInventory GetComputeInventory(String version);
    }
}
