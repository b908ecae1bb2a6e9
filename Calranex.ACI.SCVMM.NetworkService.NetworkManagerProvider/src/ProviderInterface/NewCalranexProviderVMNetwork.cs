using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// This Cmdlet (SSP) is used to create a new VM Network. It performs no operation.
    /// </summary>
    [Cmdlet(VerbsCommon.New, "CalranexACINetworkManagerProvider.VMNetwork")]
    [OutputType(typeof(VMNetwork))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.NewVMNetwork")]
    public class NewCalranexProviderVMNetwork : Cmdlet
    {
        /// <summary>
        /// Nothing reads the connection or any other argument, and no VMNetwork is written back.
        /// </summary>
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        [Parameter(Mandatory = true)]
        public string VMSubnetName;

        [Parameter(Mandatory = true)]
        public string VMNetworkName;

        [Parameter(Mandatory = true)]
        public Guid LogicalNetworkDefinitionId;

        /// <summary>
        /// Nullable, so omitting the parameter leaves null rather than 0.
        /// </summary>
        [Parameter(Mandatory=false)]
        public long? MaxNumberOfPorts;

        /// <summary>
        /// PowerShell binds parameter names case-insensitively, so a caller naming it IPSubnets
        /// still lands here.
        /// </summary>
        [Parameter(Mandatory = false)]
        public IPSubnet[] ipSubnets;

        /// <summary>
        /// The standard ProcessRecord method of a cmdlet.
        /// </summary>
        protected override void ProcessRecord()
        {
            // No implementation
        }
    }
}
