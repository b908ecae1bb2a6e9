// Stand-in for SCVMM's side of a network-service (VSEM) provider: SCVMM imports the provider module that the configuration
// provider names, calls each operation through the provider's cmdlet whose [ManagedName] is
// "Microsoft.SystemCenter.NetworkService.<operation>", opens a connection with the network service's connection string,
// pipes that connection into the other operations and hands it to CloseDeviceConnection at the end. The SDK types the
// provider answers with are read by their property names, as SCVMM reads them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.SystemCenter.VirtualMachineManager;

namespace VirtualMachineManagerStandIn
{
    public class NetworkServiceProvider
    {
        public const string OperationPrefix = "Microsoft.SystemCenter.NetworkService.";
        private readonly Dictionary<string, CmdletInfo> operations = new Dictionary<string, CmdletInfo>();

        // What SCVMM reads from a network service.
        public class Reading
        {
            public PSObject SystemInfo;
            public List<PSObject> SwitchExtensions = new List<PSObject>();
            public int LogicalNetworks, VMNetworks, UplinkPortProfiles, VirtualPortProfiles;
        }

        public NetworkServiceProvider(ConfigurationProvider provider)
        {
            if (provider == null || string.IsNullOrEmpty(provider.ModuleName))
            {
                throw new VmmException("The configuration provider " + (provider == null ? "" : provider.Name) + " names no provider module.");
            }
            PSModuleInfo module;
            try
            {
                module = Invoke(new Command("Import-Module") { Parameters = { { "Name", provider.ModuleName }, { "PassThru", true }, { "ErrorAction", "Stop" } } }, null)
                    .Select(o => o.BaseObject).OfType<PSModuleInfo>().First();
            }
            catch (Exception e)
            {
                throw new VmmException("Unable to load the network service provider " + provider.ModuleName + " of configuration provider " + provider.Name + ": " + e.Message);
            }
            foreach (CmdletInfo cmdlet in module.ExportedCmdlets.Values)
            {
                foreach (object attribute in cmdlet.ImplementingType.GetCustomAttributes(true).Where(a => a.GetType().Name == "ManagedNameAttribute"))
                {
                    operations[(string)attribute.GetType().GetProperty("Name").GetValue(attribute, null)] = cmdlet;
                }
            }
        }

        // Runs a command in the runspace of the calling cmdlet or script; a failure comes back as the command's own exception.
        private static Collection<PSObject> Invoke(Command command, object input)
        {
            using (PowerShell ps = PowerShell.Create(RunspaceMode.CurrentRunspace))
            {
                ps.Commands.AddCommand(command);
                Collection<PSObject> result;
                try
                {
                    result = input == null ? ps.Invoke() : ps.Invoke(new[] { input });
                }
                catch (RuntimeException e)
                {
                    throw e.InnerException ?? e;
                }
                if (ps.Streams.Error.Count > 0)
                {
                    throw ps.Streams.Error[0].Exception;
                }
                return result;
            }
        }

        // Calls an operation of the provider with the connection (or, for OpenDeviceConnection, the connection parameters)
        // piped in; the provider's error is SCVMM's error.
        public Collection<PSObject> Call(string operation, object connection, IDictionary parameters = null)
        {
            CmdletInfo cmdlet;
            if (!operations.TryGetValue(OperationPrefix + operation, out cmdlet))
            {
                throw new VmmException("The network service provider does not implement " + operation + ".");
            }
            var command = new Command(cmdlet.Name);
            foreach (DictionaryEntry parameter in parameters ?? new Hashtable())
            {
                command.Parameters.Add((string)parameter.Key, parameter.Value);
            }
            try
            {
                return Invoke(command, connection);
            }
            catch (Exception e)
            {
                throw new VmmException("The network service provider failed in " + operation + ": " + e.Message);
            }
        }

        // Opens a connection to the network service: the provider parses the connection string.
        public object Open(string connectionString)
        {
            CmdletInfo open;
            if (!operations.TryGetValue(OperationPrefix + "OpenDeviceConnection", out open))
            {
                throw new VmmException("The network service provider does not implement OpenDeviceConnection.");
            }
            Type paramsType = open.Parameters.Values.Select(p => p.ParameterType).First(t => t.Name == "ConnectionParams");
            object connectionParams = Activator.CreateInstance(paramsType);
            paramsType.GetProperty("ConnectionString").SetValue(connectionParams, connectionString, null);
            PSObject connection = Call("OpenDeviceConnection", connectionParams).FirstOrDefault();
            if (connection == null)
            {
                throw new VmmException("The network service provider opened no connection.");
            }
            return connection.BaseObject;
        }

        // Closes a connection: the provider hands the connection back and SCVMM disposes of it.
        public object Close(object connection)
        {
            object closed = Call("CloseDeviceConnection", connection).Select(o => o.BaseObject).FirstOrDefault();
            (closed as IDisposable)?.Dispose();
            return closed;
        }

        // Opens the network service, reads what SCVMM keeps of it and closes it again.
        public Reading Read(string connectionString)
        {
            object connection = Open(connectionString);
            var reading = new Reading();
            try
            {
                reading.SystemInfo = Call("GetDeviceCapability", connection).FirstOrDefault();
                reading.SwitchExtensions.AddRange(Call("GetVSEMSwitchExtensionInfo", connection));
                reading.LogicalNetworks = Call("GetLogicalNetwork", connection).Count;
                reading.VMNetworks = Call("GetVMNetwork", connection).Count;
                reading.UplinkPortProfiles = Call("GetVSEMUplinkPortProfile", connection).Count;
                reading.VirtualPortProfiles = Call("GetVSEMVirtualPortProfile", connection).Count;
            }
            finally
            {
                Close(connection);
            }
            return reading;
        }

        private static object Value(PSObject item, string name)
        {
            PSPropertyInfo property = item == null ? null : item.Properties[name];
            return property == null ? null : property.Value;
        }

        // Keeps what was read with the network service: its system information and, under its switch extension manager,
        // the switch extensions that its capabilities name.
        public static void Keep(VmmStore store, NetworkService service, Reading reading)
        {
            service.Manufacturer = (string)Value(reading.SystemInfo, "Manufacturer");
            service.Model = (string)Value(reading.SystemInfo, "Model");
            service.Version = (string)Value(reading.SystemInfo, "Version");
            var capabilities = Value(reading.SystemInfo, "SwitchExtensionManagementInformation");
            var ids = ((capabilities == null ? null : Value(PSObject.AsPSObject(capabilities), "SwitchExtensionInfoIds")) as IEnumerable ?? new object[0]).Cast<object>().ToList();

            VirtualSwitchExtensionManager manager = store.VirtualSwitchExtensionManagers.FirstOrDefault(m => m.NetworkServiceID == service.ID);
            if (manager == null)
            {
                manager = new VirtualSwitchExtensionManager { ID = Guid.NewGuid(), Name = service.Name, NetworkServiceID = service.ID };
                store.VirtualSwitchExtensionManagers.Add(manager);
            }
            foreach (PSObject info in reading.SwitchExtensions.Where(i => ids.Contains(Value(i, "Id"))))
            {
                var driver = (Guid)Value(info, "DriverNetCfgInstanceId");
                VirtualSwitchExtension extension = store.VirtualSwitchExtensions.FirstOrDefault(e => e.VirtualSwitchExtensionManagerID == manager.ID && e.DriverNetCfgInstanceId == driver);
                if (extension == null)
                {
                    extension = new VirtualSwitchExtension { ID = Guid.NewGuid(), DriverNetCfgInstanceId = driver, VirtualSwitchExtensionManagerID = manager.ID };
                    store.VirtualSwitchExtensions.Add(extension);
                }
                extension.Name = (string)Value(info, "Name");
                extension.FeatureProperties = ((Value(info, "SwitchExtSwitchFeatureConfigs") as IEnumerable) ?? new object[0]).Cast<object>()
                    .SelectMany(c => (Value(PSObject.AsPSObject(c), "Properties") as IEnumerable ?? new object[0]).Cast<object>().Select(PSObject.AsPSObject))
                    .Select(p => new SwitchFeatureProperty { Name = (string)Value(p, "PropertyName"), Value = (string)Value(p, "PropertyValue") }).ToList();
            }
        }
    }
}
