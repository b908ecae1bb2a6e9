using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// This Cmdlet (BSP) is used to remove a VMNetworkSubnet on the Existing VMNetwork 
    /// </summary>
    [Cmdlet(VerbsCommon.Remove, "CalranexACINetworkManagerProvider.VMSubnet")]
    [ManagedName("Microsoft.SystemCenter.NetworkService.RemoveVMSubnet")]
    public class RemoveCalranexProviderVMSubnet : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        [Parameter(Mandatory = true)]
        public Guid VMSubnetId;

        /// <summary>
        /// VMSubnetId is bound but never read. The cmdlet completes without output or error.
        /// </summary>
        protected override void ProcessRecord()
        {
            // Not supported presently.
        }
    }
}
