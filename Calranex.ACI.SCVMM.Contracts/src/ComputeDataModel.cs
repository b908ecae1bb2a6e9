/*
 * Defines the data contracts for a compute inventory. An SCVMMComputeInventory carries a version,
 * a full-sync flag and four lists of added and removed hosts and virtual machines. Each host or VM
 * carries its own list of network interfaces. The constructors set strings to empty and lists to
 * new empty lists, so objects built in code can be read without null checks. HasUpdates and
 * ToString read the delta lists but never Version or IsFullSync.
 */
namespace Calranex.ACI.SCVMM.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;

    /// <summary>
    /// Its members have no Order, so the data contract serializer writes and expects them
    /// alphabetically: HostsAdded, HostsRemoved, IsFullSync, Version, VmsAdded, VmsRemoved.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SCVMMComputeInventory
    {
        [DataMember]
        public UInt64 Version { get; set; }

        // IsFullSync flag, if true,
        // - whatever (HostsAdded, HostsRemoved, VmsAdded, VmsRemoved) cleared before applying
        // - always applied HostAdded, ignore other three
        [DataMember]
        public bool IsFullSync { get; set; }

        [DataMember]
        public List<HostConfiguration> HostsAdded { get; set; }

        [DataMember]
        public List<HostConfiguration> HostsRemoved { get; set; }

        [DataMember]
        public List<VirtualMachineConfiguration> VmsAdded { get; set; }

        [DataMember]
        public List<VirtualMachineConfiguration> VmsRemoved { get; set; }
        
        /// <summary>
        /// Runs only for objects built in code. The data contract serializers don't call
        /// constructors, so a received message that omits a list leaves that property null.
        /// </summary>
        public SCVMMComputeInventory()
        {
            Version = 0;
            IsFullSync = false;
            HostsAdded = new List<HostConfiguration>();
            HostsRemoved = new List<HostConfiguration>();
            VmsAdded = new List<VirtualMachineConfiguration>();
            VmsRemoved = new List<VirtualMachineConfiguration>();
        }

        /// <summary>
        /// True when any of the four lists has an element. A full sync that carries no hosts
        /// returns false even though IsFullSync is set. A null list makes Any throw
        /// ArgumentNullException.
        /// </summary>
        public bool HasUpdates()
        {
            return HostsAdded.Any() || HostsRemoved.Any() || VmsAdded.Any() || VmsRemoved.Any();
        }

        /// <summary>
        /// Appends one record for each added host, then one for each removed host, with no
        /// separator between records. The VM lists are not written. With both host lists empty the
        /// result is an empty string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (var host in this.HostsAdded)
            {
                builder.AppendFormat("ADDED - Host ID: {0} Host Name {1} HGID {2} HGName {3} CloudID {4} CloudName {5}",
                    host.ID, host.Name, host.HostGroupID, host.HostGroupName, host.CloudID, host.CloudName);
            }

            foreach (var removedHost in this.HostsRemoved)
            {
                builder.AppendFormat("REMOVED - Host ID: {0} Host Name {1} HGID {2} HGName {3} CloudID {4} CloudName {5}",
                    removedHost.ID, removedHost.Name, removedHost.HostGroupID, removedHost.HostGroupName, removedHost.CloudID, removedHost.CloudName);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Has no constructor, so fields left unset stay null rather than empty as in the other
    /// contracts in this file.
    /// </summary>
    [DataContract(Namespace = "")]
    public class CloudHostRequest
    {
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostID { get; set; }

        [DataMember]
        public string CloudName { get; set; }

        [DataMember]
        public string CloudID { get; set; }
    }

    /// <summary>
    /// ToString of SCVMMComputeInventory prints every field here except Nics.
    /// </summary>
    [DataContract(Namespace = "")]
    // contains nic members
    public class HostConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string HostGroupName { get; set; }

        [DataMember]
        public string HostGroupID { get; set; }
        [DataMember]
        public string CloudName { get; set; }

        [DataMember]
        public string CloudID { get; set; }
        
        [DataMember]
        public List<SCVMM_NetworkInterface> Nics { get; set; }

        public HostConfiguration()
        {
            Name = string.Empty;
            ID = string.Empty;
            HostGroupID = string.Empty;
            HostGroupName = string.Empty;
            CloudName = string.Empty;
            CloudID = string.Empty;
            Nics = new List<SCVMM_NetworkInterface>();
        }
    }

    /// <summary>
    /// Holds only a NIC list, of the same element type that HostConfiguration and
    /// VirtualMachineConfiguration use.
    /// </summary>
    [DataContract(Namespace = "")]
    // contains nic members
    public class HostNetworkConfiguration
    {
        [DataMember]
        public List<SCVMM_NetworkInterface> Nics { get; set; }
        
        public HostNetworkConfiguration()
        {
            Nics = new List<SCVMM_NetworkInterface>();
        }
    }

    /// <summary>
    /// Names its host through HostID and HostName. Nothing here checks that this host appears in
    /// the same inventory.
    /// </summary>
    [DataContract(Namespace = "")]
    // contains nic members
    public class VirtualMachineConfiguration
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string HostID { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string UserRoleName { get; set; }

        [DataMember]
        public List<SCVMM_NetworkInterface> Nics { get; set; }
        public VirtualMachineConfiguration()
        {
            Name = string.Empty;
            ID = string.Empty;
            HostID = string.Empty;
            HostName = string.Empty;
            UserRoleName = string.Empty;
            Nics = new List<SCVMM_NetworkInterface>();
        }
    }

    /// <summary>
    /// Every address field is a plain string. Nothing here parses or checks IP or MAC formats, and
    /// the constructor sets all of them to empty rather than null.
    /// </summary>
    [DataContract(Namespace = "")]
    public class SCVMM_NetworkInterface
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string IpAddress { get; set; }

        [DataMember]
        public string MacAddress { get; set; }

        [DataMember]
        public string DhcpServer { get; set; }

        [DataMember]
        public string VmNetwork { get; set; }

        [DataMember]
        public string LogicalSwitch { get; set; }

        [DataMember]
        public string ConnectionName { get; set; }

        public SCVMM_NetworkInterface()
        {
            Name = string.Empty;
            ID = string.Empty;
            IpAddress = string.Empty;
            MacAddress = string.Empty;
            DhcpServer = string.Empty;
            VmNetwork = string.Empty;
            LogicalSwitch = string.Empty;
            ConnectionName = string.Empty;
        }
    }

}
