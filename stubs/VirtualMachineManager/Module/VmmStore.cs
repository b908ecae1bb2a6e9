// Stand-in for the SCVMM server and its database: the VMM objects of one SCVMM, kept as XML in the file named by the
// environment variable CALRANEX_SCVMM_STORE, so that every runspace and process sees the same SCVMM. A change loads the
// file, changes it and saves it under a lock file; a reader sees the last saved file. Relations are stored as IDs and
// the object-valued properties (VMNetwork.LogicalNetwork, Cloud.HostGroup, ...) are filled from them on every read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.SystemCenter.Foundation.SPFData;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.SystemCenter.VirtualMachineManager.Remoting;
using Microsoft.VirtualManager.Utils;

namespace VirtualMachineManagerStandIn
{
    /// <summary>
    /// Keeps every VMM object of one SCVMM in a single XML file, reread and relinked on each Read
    /// and rewritten whole on each Update. There is no server process, connection or job engine
    /// behind it, and the only thing serializing changes is the lock file.
    /// </summary>
    public class VmmException : Exception
    {
        public VmmException(string message) : base(message)
        {
        }
    }

    public class VmmStore
    {
        public const string PathVariable = "CALRANEX_SCVMM_STORE";
        private static readonly XmlSerializer serializer = CreateSerializer();

        public List<ServerConnection> VMMServers { get; set; } = new List<ServerConnection>();
        public List<Stamp> SpfStamps { get; set; } = new List<Stamp>();
        public List<HostGroup> HostGroups { get; set; } = new List<HostGroup>();
        public List<Host> Hosts { get; set; } = new List<Host>();
        public List<HostNetworkAdapter> HostNetworkAdapters { get; set; } = new List<HostNetworkAdapter>();
        public List<VirtualNetwork> VirtualNetworks { get; set; } = new List<VirtualNetwork>();
        public List<VM> VMs { get; set; } = new List<VM>();
        public List<VirtualNetworkAdapter> VirtualNetworkAdapters { get; set; } = new List<VirtualNetworkAdapter>();
        public List<Cloud> Clouds { get; set; } = new List<Cloud>();
        public List<UserRole> UserRoles { get; set; } = new List<UserRole>();
        public List<UserRoleQuota> UserRoleQuotas { get; set; } = new List<UserRoleQuota>();
        public List<CustomPropertyValue> CustomPropertyValues { get; set; } = new List<CustomPropertyValue>();
        public List<Task> Jobs { get; set; } = new List<Task>();
        public List<LogicalNetwork> LogicalNetworks { get; set; } = new List<LogicalNetwork>();
        public List<LogicalNetworkDefinition> LogicalNetworkDefinitions { get; set; } = new List<LogicalNetworkDefinition>();
        public List<VMNetwork> VMNetworks { get; set; } = new List<VMNetwork>();
        public List<VMSubnet> VMSubnets { get; set; } = new List<VMSubnet>();
        public List<StaticIPAddressPool> StaticIPAddressPools { get; set; } = new List<StaticIPAddressPool>();
        public List<AllocatedIPAddress> AllocatedIPAddresses { get; set; } = new List<AllocatedIPAddress>();
        public List<LogicalSwitch> LogicalSwitches { get; set; } = new List<LogicalSwitch>();
        public List<NativeUplinkPortProfile> NativeUplinkPortProfiles { get; set; } = new List<NativeUplinkPortProfile>();
        public List<UplinkPortProfileSet> UplinkPortProfileSets { get; set; } = new List<UplinkPortProfileSet>();
        public List<NetworkService> NetworkServices { get; set; } = new List<NetworkService>();
        public List<VirtualSwitchExtensionManager> VirtualSwitchExtensionManagers { get; set; } = new List<VirtualSwitchExtensionManager>();
        public List<VirtualSwitchExtension> VirtualSwitchExtensions { get; set; } = new List<VirtualSwitchExtension>();
        public List<RunAsAccount> RunAsAccounts { get; set; } = new List<RunAsAccount>();
        public List<ConfigurationProvider> ConfigurationProviders { get; set; } = new List<ConfigurationProvider>();

        // The object-valued properties are not stored: they are rebuilt from the IDs by Link().
        private static XmlSerializer CreateSerializer()
        {
            var overrides = new XmlAttributeOverrides();
            foreach (Type type in typeof(ClientObject).Assembly.GetTypes().Where(t => typeof(ClientObject).IsAssignableFrom(t)))
            {
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    Type t = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : property.PropertyType;
                    if (typeof(ClientObject).IsAssignableFrom(t))
                    {
                        overrides.Add(type, property.Name, new XmlAttributes { XmlIgnore = true });
                    }
                }
            }
            return new XmlSerializer(typeof(VmmStore), overrides);
        }

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PathVariable);
                if (string.IsNullOrEmpty(path))
                {
                    throw new VmmException("No SCVMM: the environment variable " + PathVariable + " does not name the SCVMM store file.");
                }
                return path;
            }
        }

        public static VmmStore Read()
        {
            string path = FilePath;
            if (!File.Exists(path))
            {
                throw new VmmException("Unable to connect to the VMM management server: the SCVMM store " + path + " does not exist.");
            }
            VmmStore store;
            using (var stream = File.OpenRead(path))
            {
                store = (VmmStore)serializer.Deserialize(stream);
            }
            store.Link();
            return store;
        }

        public static T Update<T>(Func<VmmStore, T> change)
        {
            string path = FilePath;
            using (LockFile(path + ".lock"))
            {
                VmmStore store = Read();
                T result = change(store);
                store.Link();
                using (var stream = File.Create(path + ".tmp"))
                {
                    serializer.Serialize(stream, store);
                }
                File.Replace(path + ".tmp", path, null);
                return result;
            }
        }

        private static FileStream LockFile(string path)
        {
            DateTime giveUp = DateTime.UtcNow.AddMinutes(1);
            while (true)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > giveUp)
                    {
                        throw;
                    }
                    Thread.Sleep(20);
                }
            }
        }

        // The VMM server a cmdlet talks to: by name, or the local one for no name, a loopback name or this machine's name.
        public ServerConnection Server(string computerName)
        {
            IPAddress address;
            if (VMMServers.Count > 0 && (string.IsNullOrEmpty(computerName) || Same(computerName, "localhost")
                || Same(computerName.Split('.')[0], Dns.GetHostName())
                || (IPAddress.TryParse(computerName, out address) && IPAddress.IsLoopback(address))))
            {
                return VMMServers[0];
            }
            ServerConnection server = VMMServers.FirstOrDefault(s => Same(s.Name, computerName) || Same(s.FQDN, computerName));
            if (server == null)
            {
                throw new VmmException(string.Format("Unable to connect to the VMM management server {0}.", computerName));
            }
            return server;
        }

        public static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static T Find<T>(List<T> list, Guid id) where T : ClientObject
        {
            return id == Guid.Empty ? null : list.FirstOrDefault(o => o.ID == id);
        }

        private static List<T> FindAll<T>(List<T> list, List<Guid> ids) where T : ClientObject
        {
            return ids.Select(id => Find(list, id)).Where(o => o != null).ToList();
        }

        // The stored object a parameter value stands for: by ID, or by name when only a name was given.
        public static T Resolve<T>(List<T> list, T value) where T : ClientObject
        {
            if (value == null)
            {
                return null;
            }
            T found = value.ID != Guid.Empty ? Find(list, value.ID) : list.FirstOrDefault(o => Same(o.Name, value.Name));
            if (found == null)
            {
                throw new VmmException(string.Format("Unable to find the {0} {1} in the VMM database.", typeof(T).Name, value.Name));
            }
            return found;
        }

        public static List<T> Resolve<T>(List<T> list, T[] values) where T : ClientObject
        {
            return values == null ? new List<T>() : values.Select(v => Resolve(list, v)).ToList();
        }

        public static void CheckUnique<T>(IEnumerable<T> list, string name) where T : ClientObject
        {
            if (list.Any(o => Same(o.Name, name)))
            {
                throw new VmmException(string.Format("The specified name {0} is already in use by another {1}.", name, typeof(T).Name));
            }
        }

        public static void CheckUnused(ClientObject item, IEnumerable<ClientObject> users)
        {
            ClientObject user = users.FirstOrDefault();
            if (user != null)
            {
                throw new VmmException(string.Format("Unable to remove {0} {1} because it is in use by {2} {3}.", item.GetType().Name, item.Name, user.GetType().Name, user.Name));
            }
        }

        /// <summary>
        /// Each job is recorded as already completed, with equal start and end times, and only the
        /// newest 100 are kept. This is unlike SCVMM, where a job runs on the server and can still
        /// be running, or can fail, after the cmdlet that started it returns.
        /// </summary>
        public void Job(string name, CarmineObjectType type, ClientObject result)
        {
            DateTime now = DateTime.Now;
            Jobs.Add(new Task { ID = Guid.NewGuid(), Name = name, StartTime = now, EndTime = now, IsCompleted = true, ResultObjectType = type, ResultName = result == null ? null : result.Name });
            if (Jobs.Count > 100)
            {
                Jobs.RemoveAt(0);
            }
        }

        // Child groups are copies without their ParentHostGroup: a host group never holds itself.
        private List<HostGroup> ChildGroups(Guid id)
        {
            return HostGroups.Where(c => c.ParentHostGroupID == id)
                .Select(c => new HostGroup { ID = c.ID, Name = c.Name, ParentHostGroupID = c.ParentHostGroupID, ChildGroups = ChildGroups(c.ID) }).ToList();
        }

        public void Link()
        {
            foreach (HostGroup group in HostGroups)
            {
                HostGroup parent = Find(HostGroups, group.ParentHostGroupID);
                group.ParentHostGroup = parent == null ? null : new HostGroup { ID = parent.ID, Name = parent.Name, ParentHostGroupID = parent.ParentHostGroupID };
                group.ChildGroups = ChildGroups(group.ID);
            }
            foreach (Cloud cloud in Clouds)
            {
                cloud.HostGroup = FindAll(HostGroups, cloud.HostGroupIDs);
                cloud.LogicalNetworks = FindAll(LogicalNetworks, cloud.LogicalNetworkIDs);
            }
            foreach (VMNetwork network in VMNetworks)
            {
                network.LogicalNetwork = Find(LogicalNetworks, network.LogicalNetworkID);
                network.UserRole = Find(UserRoles, network.UserRoleID);
                network.VMSubnet = VMSubnets.Where(s => s.VMNetworkID == network.ID).ToList();
            }
            foreach (VirtualNetworkAdapter adapter in VirtualNetworkAdapters)
            {
                adapter.VMNetwork = Find(VMNetworks, adapter.VMNetworkID);
            }
            foreach (VM vm in VMs)
            {
                vm.VirtualNetworkAdapters = VirtualNetworkAdapters.Where(a => a.VMID == vm.ID).OrderBy(a => a.SlotId).ToList();
            }
            foreach (Host host in Hosts)
            {
                host.VMs = VMs.Where(vm => vm.HostId == host.ID).ToList();
            }
            foreach (HostNetworkAdapter adapter in HostNetworkAdapters)
            {
                adapter.VMHost = Find(Hosts, adapter.VMHostID);
                adapter.UplinkPortProfileSet = Find(UplinkPortProfileSets, adapter.UplinkPortProfileSetID);
            }
            foreach (LogicalSwitch logicalSwitch in LogicalSwitches)
            {
                logicalSwitch.VirtualSwitchExtensions = FindAll(VirtualSwitchExtensions, logicalSwitch.VirtualSwitchExtensionIDs);
            }
            foreach (VirtualNetwork network in VirtualNetworks)
            {
                network.LogicalSwitch = Find(LogicalSwitches, network.LogicalSwitchID);
                network.VMHost = Find(Hosts, network.VMHostID);
                network.VMHostNetworkAdapters = FindAll(HostNetworkAdapters, network.VMHostNetworkAdapterIDs);
            }
            foreach (LogicalNetworkDefinition definition in LogicalNetworkDefinitions)
            {
                definition.LogicalNetwork = Find(LogicalNetworks, definition.LogicalNetworkID);
                definition.HostGroups = FindAll(HostGroups, definition.HostGroupIDs);
            }
            foreach (NativeUplinkPortProfile profile in NativeUplinkPortProfiles)
            {
                profile.LogicalNetworkDefinitions = FindAll(LogicalNetworkDefinitions, profile.LogicalNetworkDefinitionIDs);
            }
            // A pool on a logical network definition serves the VM subnet made on that definition.
            foreach (StaticIPAddressPool pool in StaticIPAddressPools)
            {
                pool.VMSubnet = VMSubnets.FirstOrDefault(s => s.LogicalNetworkDefinitionID == pool.LogicalNetworkDefinitionID);
            }
        }
    }
}
