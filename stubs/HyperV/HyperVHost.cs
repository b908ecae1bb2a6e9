// Stand-in for the Hyper-V host: its virtual switches, VMs, network adapters and the switch and port features of the
// switch extensions (the ACI extension's and the in-box VLAN and port-profile features), kept as XML in the file named by
// the environment variable CALRANEX_HYPERV_STORE so that every runspace and process sees one host. A change loads the
// file, changes it and saves it under a lock file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Xml.Serialization;

namespace Microsoft.HyperV.PowerShell
{
    public class VMSwitch
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// SwitchType is a plain string in this stub, while in the Hyper-V module it is the
        /// VMSwitchType enum (Private, Internal or External), so callers that compare it with enum
        /// values get string comparisons here.
        /// </summary>
        public string SwitchType { get; set; }
        public string[] NetAdapterInterfaceDescriptions { get; set; }
    }

    public class VirtualMachine
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// State is a plain string in this stub, while in the Hyper-V module it is the VMState enum
        /// (such as Running or Off).
        /// </summary>
        public string State { get; set; }
    }

    public class VMNetworkAdapter
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string VMName { get; set; }
        public bool IsManagementOs { get; set; }
        public string SwitchName { get; set; }
        public string MacAddress { get; set; }
        public string[] IPAddresses { get; set; }
    }

    public class Setting
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public string Type;
        [XmlText] public string Value;
    }

    // A feature of a switch extension; SettingData is read and set by name ($f.SettingData['x'] or $f.SettingData.x).
    public class VMSwitchExtensionFeature
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ExtensionName { get; set; }
        public Guid InstanceId { get; set; }

        [XmlIgnore]
        public Hashtable SettingData { get; set; } = new Hashtable(StringComparer.OrdinalIgnoreCase);

        [XmlElement("Setting")]
        public Setting[] Settings
        {
            get { return SettingData.Keys.Cast<string>().OrderBy(k => k).Select(k => Save(k, SettingData[k])).ToArray(); }
            set
            {
                SettingData = new Hashtable(StringComparer.OrdinalIgnoreCase);
                foreach (Setting s in value ?? new Setting[0])
                    SettingData[s.Name] = s.Type == "System.Byte[]" ? Convert.FromBase64String(s.Value ?? "")
                        : Convert.ChangeType(s.Value ?? "", System.Type.GetType(s.Type), CultureInfo.InvariantCulture);
            }
        }

        static Setting Save(string name, object value)
        {
            value = value is PSObject ? ((PSObject)value).BaseObject : value ?? "";
            if (value.GetType().IsEnum)
                value = Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType()));
            if (value is byte[])
                return new Setting { Name = name, Type = "System.Byte[]", Value = Convert.ToBase64String((byte[])value) };
            if (value.GetType().Assembly != typeof(object).Assembly)
                value = value.ToString();
            return new Setting { Name = name, Type = value.GetType().FullName, Value = Convert.ToString(value, CultureInfo.InvariantCulture) };
        }

        // A new feature of this kind, with these settings (Get-VMSystemSwitchExtension*Feature hands out copies).
        internal VMSwitchExtensionFeature Copy()
        {
            var copy = (VMSwitchExtensionFeature)Activator.CreateInstance(GetType());
            copy.Id = Id;
            copy.Name = Name;
            copy.ExtensionName = ExtensionName;
            copy.SettingData = new Hashtable(SettingData, StringComparer.OrdinalIgnoreCase);
            return copy;
        }
    }

    public class VMSwitchExtensionSwitchFeature : VMSwitchExtensionFeature
    {
        public string SwitchName { get; set; }
    }

    public class VMSwitchExtensionPortFeature : VMSwitchExtensionFeature
    {
        public string VMNetworkAdapterId { get; set; }
    }

    public class HostException : Exception
    {
        public HostException(string message) : base(message)
        {
        }
    }

    [XmlRoot("HyperVHost")]
    public class HyperVHost
    {
        public const string PathVariable = "CALRANEX_HYPERV_STORE";
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(HyperVHost));

        public List<VMSwitch> Switches { get; set; } = new List<VMSwitch>();
        public List<VirtualMachine> VMs { get; set; } = new List<VirtualMachine>();
        public List<VMNetworkAdapter> Adapters { get; set; } = new List<VMNetworkAdapter>();
        public List<VMSwitchExtensionSwitchFeature> SwitchFeatures { get; set; } = new List<VMSwitchExtensionSwitchFeature>();
        public List<VMSwitchExtensionPortFeature> PortFeatures { get; set; } = new List<VMSwitchExtensionPortFeature>();

        // The features the installed switch extensions offer (Get-VMSystemSwitchExtension*Feature), with their defaults.
        public static readonly VMSwitchExtensionFeature[] SystemFeatures =
        {
            Feature<VMSwitchExtensionSwitchFeature>("10EAE36B-E9BE-41BA-A024-3BD5F5755B6A", "Calranex ACI Opaque Data", "VMMDomain", "", "VMMCtrlr", "", "VMMCtrlrHostOrIP", "", "AnyCastIP", "", "NonEnglish", ""),
            Feature<VMSwitchExtensionSwitchFeature>("61097E76-544D-44AC-90C0-CDB2B95AAAAA", "Calranex ACI Config", "DFWEnabled", 0, "IPuSegEnabled", 0),
            Feature<VMSwitchExtensionSwitchFeature>("cfd36aa5-bc3d-4ef2-aa9c-dc205cdd7b50", "Calranex ACI Opflex Scope", "scopeid", 0UL, "ScopeValArray", new byte[0]),
            Feature<VMSwitchExtensionPortFeature>("b21fc3b3-f6b1-4dba-be2b-a2df747a7293", "Calranex ACI Opflex PropData", "scopeid", 0UL),
            Feature<VMSwitchExtensionPortFeature>("952c5004-4465-451c-8cb8-fa9ab382b773", "Ethernet Switch Port VLAN Settings", "OperationMode", 0, "AccessVlanId", 0, "NativeVlanId", 0,
                "PvlanMode", 0, "PrimaryVlanId", 0, "SecondaryVlanId", 0),
            Feature<VMSwitchExtensionPortFeature>("9940cd46-8b06-43bb-b9d5-93d50381fd56", "Ethernet Switch Port Profile Settings", "ProfileId", "", "ProfileName", "", "ProfileData", 1),
        };

        static VMSwitchExtensionFeature Feature<T>(string id, string name, params object[] settings) where T : VMSwitchExtensionFeature, new()
        {
            var f = new T { Id = new Guid(id), Name = name, ExtensionName = name.StartsWith("Calranex") ? "Calranex ACI Switch Extension" : "Microsoft Windows Filtering Platform" };
            for (int i = 0; i < settings.Length; i += 2)
                f.SettingData[(string)settings[i]] = settings[i + 1];
            return f;
        }

        static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PathVariable);
                if (string.IsNullOrEmpty(path))
                    throw new HostException("No Hyper-V host: the environment variable " + PathVariable + " does not name the host's store file.");
                return path;
            }
        }

        /// <summary>
        /// The Hyper-V module asks the Virtual Machine Management service for host state through
        /// WMI. This stub instead reads the whole host from the XML file named by
        /// CALRANEX_HYPERV_STORE, and throws HostException when that variable is unset or the file
        /// is missing.
        /// </summary>
        public static HyperVHost Read()
        {
            string path = FilePath;
            if (!File.Exists(path))
                throw new HostException("The Hyper-V Virtual Machine Management service is not running: " + path + " does not exist.");
            using (var stream = File.OpenRead(path))
                return (HyperVHost)serializer.Deserialize(stream);
        }

        public static void Update(Action<HyperVHost> change)
        {
            string path = FilePath;
            DateTime giveUp = DateTime.UtcNow.AddMinutes(1);
            FileStream lockFile = null;
            while (lockFile == null)
            {
                try
                {
                    lockFile = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow > giveUp)
                        throw;
                    Thread.Sleep(20);
                }
            }
            using (lockFile)
            {
                HyperVHost host = Read();
                change(host);
                using (var stream = File.Create(path + ".tmp"))
                    serializer.Serialize(stream, host);
                File.Copy(path + ".tmp", path, true);
                File.Delete(path + ".tmp");
            }
        }

        public VMSwitch Switch(string name)
        {
            VMSwitch s = Switches.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (s == null)
                throw new HostException(string.Format("Hyper-V was unable to find a virtual switch with name \"{0}\".", name));
            return s;
        }
    }
}
