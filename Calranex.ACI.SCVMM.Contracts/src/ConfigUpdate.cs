/*
 * Defines the network configuration that UpdateConfig receives and that UpdateConfig and
 * GetConfigStatus return. SCVMMConfigUpdate carries lists of logical networks, logical switches,
 * switch extensions and VM networks to add or remove, plus agent settings. SCVMMNetworkInventory
 * answers with one SCVMMConfigStatus per item, giving its state and type. The state and type enums
 * declare [EnumMember] names plus alias names that share their numbers, so either spelling
 * compares equal in code. The request classes each carry the string fields of one attach, install
 * or cloud operation, in a fixed element order.
 */
namespace Calranex.ACI.SCVMM.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Uses plain [DataContract] without Namespace = "", so its elements fall in the serializer's
    /// default namespace, which is built from the CLR namespace. Its members have no Order, so they
    /// go alphabetically, with HypervAgentSettings first and LogicalSwExtsToAdd before
    /// LogicalSwsToAdd.
    /// </summary>
    [DataContract]
    public class SCVMMConfigUpdate
    {
        [DataMember]
        public List<SCVMMLogicalNetworkConfig> LogicalNwsToAdd { get; set; }
        [DataMember]
        public List<SCVMMLogicalNetworkConfig> LogicalNwsToRemove { get; set; }
        [DataMember]
        public List<SCVMMLogicalSwitchConfig> LogicalSwsToAdd { get; set; }
        /// <summary>
        /// Has the same element type as LogicalSwsToAdd. Only the list an entry sits in marks it as
        /// an extension, since SCVMMLogicalSwitchConfig has no field for that.
        /// </summary>
        [DataMember]
        public List<SCVMMLogicalSwitchConfig> LogicalSwExtsToAdd { get; set; }
        [DataMember]
        public List<SCVMMLogicalSwitchConfig> LogicalSwsToRemove { get; set; }
        [DataMember]
        public List<SCVMMVmNetworkConfig> VmNetworksToAdd { get; set; }
        [DataMember]
        public List<SCVMMVmNetworkConfig> VmNetworksToRemove { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays null unless a caller or the payload
        /// supplies it.
        /// </summary>
        [DataMember]
        public HypervAgentSettings HypervAgentSettings { get; set; }

        /// <summary>
        /// Fills every list but not HypervAgentSettings. As with the other contracts, this does not
        /// run when a message is deserialized.
        /// </summary>
        public SCVMMConfigUpdate()
        {
            LogicalNwsToAdd = new List<SCVMMLogicalNetworkConfig>();
            LogicalNwsToRemove = new List<SCVMMLogicalNetworkConfig>();
            LogicalSwsToAdd = new List<SCVMMLogicalSwitchConfig>();
            LogicalSwExtsToAdd = new List<SCVMMLogicalSwitchConfig>();
            LogicalSwsToRemove = new List<SCVMMLogicalSwitchConfig>();
            VmNetworksToAdd = new List<SCVMMVmNetworkConfig>();
            VmNetworksToRemove = new List<SCVMMVmNetworkConfig>();
        }
    }

    [DataContract(Namespace="")]
    public class SCVMMNetworkInventory
    {
        /// <summary>
        /// No constructor sets this, so a new SCVMMNetworkInventory has a null list until it is
        /// assigned.
        /// </summary>
        [DataMember]
        public List<SCVMMConfigStatus> CurrentConfigItems { get; set; }
    }

    [DataContract(Namespace = "")]
    public class SCVMMConfigStatus
    {
        /// <summary>
        /// Explicit Order values fix the element sequence as Name, CurrentVersion, Status, Type,
        /// and so on up to ipPool, whatever the property names are. A new member needs its own
        /// Order value to land in a known place.
        /// </summary>
        [DataMember(Order = 0)]
        public string Name { get; set; }
        [DataMember(Order = 1)]
        public string CurrentVersion { get; set; }
        /// <summary>
        /// Holds STATUS_UNKNOWN, value 0, when it is never assigned.
        /// </summary>
        [DataMember(Order = 2)]
        public SCVMMConfigState Status { get; set; }
        [DataMember(Order = 3)]
        public SCVMMConfigType Type { get; set; }

        // required for discovery of service level objects
        [DataMember(Order = 4)]
        public string ParentLogicalNetworkname { get; set; }
        [DataMember(Order = 5)]
        public string IpSubnet { get; set; }

        // required for discovering Vms attached to the service
        [DataMember(Order = 6)]
        public string guid { get; set; }
        [DataMember(Order = 7)]
        public string userRole { get; set; }
        [DataMember(Order = 8)]
        public string vmSubnetId { get; set; }
        /// <summary>
        /// A nested pool contract. It stays null unless assigned, since nothing here creates one.
        /// </summary>
        [DataMember(Order = 9)]
        public SCVMMIPPool ipPool { get; set; }
    }

    /// <summary>
    /// The marked members take 0 to 4 in declaration order, so STATUS_UNKNOWN is the default. Each
    /// alias below reuses one of those numbers.
    /// </summary>
    [DataContract(Namespace = "")]
    public enum SCVMMConfigState
    {
        [EnumMember]
        STATUS_UNKNOWN,  // Operation state is unknown
        [EnumMember]
        STATUS_PENDING,  // Operation is pending
        [EnumMember]
        STATUS_COMPLETE, // Operation is complete
        [EnumMember]
        STATUS_FAULTED, // Operation is faulted
        [EnumMember]
        STATUS_PENDING_DELETE, // Delete is pending
        // names used by other versions of the code
        PENDING = STATUS_PENDING,
        /// <summary>
        /// The aliases carry no [EnumMember], so the serializer does not treat them as wire names.
        /// A value set through an alias is written under the marked member with the same number.
        /// Enum.ToString on a number that has several names may return any one of them.
        /// </summary>
        Pending = STATUS_PENDING,
        PendingCreate = STATUS_PENDING,
        PendingModify = STATUS_PENDING,
        STATUS_PENDING_SCVMM_CREATE = STATUS_PENDING,
        SUCCESS = STATUS_COMPLETE,
        SUCCEEDED = STATUS_COMPLETE,
        UNCHANGED = STATUS_COMPLETE,
        BadConfiguration = STATUS_FAULTED,
        PENDING_DELETE = STATUS_PENDING_DELETE,
        PendingDelete = STATUS_PENDING_DELETE,
        STATUS_PENDING_SCVMM_DELETE = STATUS_PENDING_DELETE,
        /// <summary>
        /// Shares the number of STATUS_PENDING_DELETE, so code that assigns DELETED reads back as
        /// pending delete.
        /// </summary>
        DELETED = STATUS_PENDING_DELETE
    }

    [DataContract(Namespace = "")]
    public enum SCVMMConfigType
    {
        [EnumMember]
        UNKNOWN,
        [EnumMember]
        LOGICAL_NETWORK,
        [EnumMember]
        LOGICAL_SWITCH,
        [EnumMember]
        VM_NETWORK,
        [EnumMember]
        LOGICAL_SWITCH_EXTENSION,
        // names used by other versions of the code
        LogicalNetwork = LOGICAL_NETWORK,
        LogicalSwitch = LOGICAL_SWITCH,
        /// <summary>
        /// VMNetwork, VmNetwork, VirtualNetwork and TYPE_FABRIC_VMNETWORK all equal VM_NETWORK (3).
        /// No alias is given for LOGICAL_SWITCH_EXTENSION.
        /// </summary>
        VMNetwork = VM_NETWORK,
        VmNetwork = VM_NETWORK,
        VirtualNetwork = VM_NETWORK,
        TYPE_FABRIC_VMNETWORK = VM_NETWORK
    }

    // vmmCtrlr_msftConfigIssues flags of a VmmDomain
    public enum SCVMMConfigErrors
    {
        /// <summary>
        /// The values are distinct bits, so they combine with bitwise OR. For example, 0x48 means
        /// MissingRootContainerDN plus InvalidObjectInRootContainer, and 0x9 means
        /// InvalidRootContainerDN plus MissingRootContainerDN.
        /// </summary>
        InvalidRootContainerDN = 0x1,
        MissIngHostGroupInCloud = 0x4,
        MissingRootContainerDN = 0x8,
        InvalidObjectInRootContainer = 0x40
    }

    /// <summary>
    /// Carries one VM NIC request as five strings in this fixed Order: VmName, NicID, HostName,
    /// NicName, VmNetworkName.
    /// </summary>
    [DataContract(Namespace = "")]
    public class VmAttachRequest
    {
        [DataMember(Order = 0)]
        public string VmName { get; set; }
        [DataMember(Order = 1)]
        public string NicID { get; set; }
        [DataMember(Order = 2)]
        public string HostName { get; set; }
        [DataMember(Order = 3)]
        public string NicName { get; set; }
        [DataMember(Order = 4)]
        public string VmNetworkName { get; set; }

    }

    /// <summary>
    /// Names the host by both name and ID and the NIC by both ID and name. Nothing here checks that
    /// each pair agrees.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PnicAttachRequest
    {
        [DataMember(Order = 0)]
        public string HostName { get; set; }
        [DataMember(Order = 1)]
        public string HostID { get; set; }
        [DataMember(Order = 2)]
        public string NicID { get; set; }
        [DataMember(Order = 3)]
        public string NicName { get; set; }
    }

    /// <summary>
    /// Operation and InstallUpdateOption are free strings, not enums, so any text is accepted at
    /// this level.
    /// </summary>
    [DataContract(Namespace = "")]
    public class InstallUninstallRequest
    {
        [DataMember(Order = 0)]
        public string ProductName { get; set; }
        [DataMember(Order = 1)]
        public string Operation { get; set; }
        [DataMember(Order = 2)]
        public string InstallUpdateOption { get; set; }
        [DataMember(Order = 3)]
        public string SourceFileNameWithPath { get; set; }
        [DataMember(Order = 4)]
        public string HostName_OR_Address { get; set; }
        [DataMember(Order = 5)]
        public string TargetLocation { get; set; }
    }

    /// <summary>
    /// The only fields are a cloud name and a single host-or-address string, written in that Order.
    /// </summary>
    [DataContract(Namespace = "")]
    public class PnicAttachCloud
    {
        [DataMember(Order = 0)]
        public string CloudName { get; set; }
        [DataMember(Order = 1)]
        public string HostOrIP { get; set; }
    }

}
