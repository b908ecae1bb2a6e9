/*
 * Exposes SCVMM's AddVMSubnet operation as a cmdlet whose parameters describe a subnet to add to
 * an existing VM network. ProcessRecord is empty, so the call finishes without creating a subnet
 * or writing a VMSubnet to the pipeline.
 */
using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// This Cmdlet (BSP) is used to add a New VMNetworkSubnet on the Existing VMNetwork 
    /// </summary>
    [Cmdlet(VerbsCommon.Add, "CalranexACINetworkManagerProvider.VMSubnet")]
    [OutputType(typeof(VMSubnet))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.AddVMSubnet")]
    public class AddCalranexProviderVMSubnet : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        [Parameter(Mandatory = true)]
        public string Name;

        [Parameter(Mandatory = true)]
        public Guid VMNetworkId;

        [Parameter(Mandatory = true)]
        public Guid LogicalNetworkDefinitionId;

        /// <summary>
        /// Nullable, so an omitted port limit stays null instead of reading as zero.
        /// </summary>
        [Parameter(Mandatory = false)]
        public long? MaxNumberOfPorts;

        [Parameter(Mandatory = false)]
        public IPSubnet[] ipSubnets;

        protected override void ProcessRecord()
        {
            // Not supported presently.
        }
    }
}
