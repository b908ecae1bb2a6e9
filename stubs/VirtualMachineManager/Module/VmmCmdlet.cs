// Stand-in for the common part of the SCVMM cmdlets: -VMMServer, reading and changing the SCVMM store, and VMM errors
// raised as terminating errors of the cmdlet.
using System;
using System.Management.Automation;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.VirtualManager.Utils;

namespace VirtualMachineManagerStandIn
{
    public abstract class VmmCmdlet : PSCmdlet
    {
        [Parameter]
        public string VMMServer { get; set; }

        protected abstract void Run();

        protected override void ProcessRecord()
        {
            try
            {
                Run();
            }
            catch (VmmException e)
            {
                ThrowTerminatingError(new ErrorRecord(e, "VmmError", ErrorCategory.InvalidOperation, null));
            }
        }

        protected bool Given(string parameter)
        {
            return MyInvocation.BoundParameters.ContainsKey(parameter);
        }

        protected static bool Match(ClientObject item, Guid id, string name)
        {
            return (id == Guid.Empty || item.ID == id) && (name == null || VmmStore.Same(item.Name, name));
        }

        protected VmmStore Read()
        {
            VmmStore store = VmmStore.Read();
            store.Server(VMMServer);
            return store;
        }

        // Runs a change of SCVMM as a VMM job and writes the object it returns.
        protected void Change(string job, CarmineObjectType type, Func<VmmStore, ClientObject> change)
        {
            ClientObject result = VmmStore.Update(store =>
            {
                store.Server(VMMServer);
                ClientObject changed = change(store);
                store.Job(job, type, changed);
                return changed;
            });
            if (result != null)
            {
                WriteObject(result);
            }
        }
    }

    // SCVMM also takes a name where it takes an object ("-VMHost <host>", "-LogicalNetwork '<name>'"): the name stands
    // for the object until the cmdlet looks it up.
    public class ByNameAttribute : ArgumentTransformationAttribute
    {
        private readonly Type type;

        public ByNameAttribute(Type type)
        {
            this.type = type;
        }

        public override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
        {
            object value = inputData is PSObject ? ((PSObject)inputData).BaseObject : inputData;
            if (!(value is string))
            {
                return inputData;
            }
            var named = (ClientObject)Activator.CreateInstance(type);
            named.Name = (string)value;
            return named;
        }
    }
}
