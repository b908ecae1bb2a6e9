/*
 * Binds SCVMM's PublishVMNetwork call, which carries a VM network and a publish operation type,
 * and does nothing with them. Once parameters bind, the call returns without output.
 */
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsData.Publish, "CalranexACINetworkManagerProvider.VMNetwork")]
    [OutputType(typeof(VMNetwork))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.PublishVMNetwork")]
    public class PublishCalranexProviderVMNetwork : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        [Parameter(ValueFromPipeline = false, Mandatory = true)]        
        public NetworkEntityPublishType OperationType;

        /// <summary>
        /// Not taken from the pipeline, so only the connection arrives there and the VM network
        /// must be named as a parameter.
        /// </summary>
        [Parameter(ValueFromPipeline = false, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public VMNetwork VMNetwork;

        protected override void ProcessRecord()
        {
            // NoOp. We do not expect cloudvm nics to appear in hyper-v vms. 
        }
    }
}
