using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;
using System.Linq;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// This Cmdlet (SSP) is used to fetch the VMNetworks exposed by a Provider. 
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CalranexACINetworkManagerProvider.VMNetwork")]
    [OutputType(typeof(VMNetwork))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.GetVMNetwork")]
    public class GetCalranexProviderVMNetwork : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        /// <summary>
        /// ID is accepted but ignored.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Guid ID;

        /// <summary>
        /// The standard ProcessRecord method of a cmdlet. No VM networks are exposed, so an empty list is written.
        /// </summary>
        protected override void ProcessRecord()
        {
            // A zero-length array written with enumeration on produces no objects, so SCVMM sees
            // no VM networks.
            var network = new VMNetwork[0];

            WriteObject(network.ToArray(), true);
        }
    }
}
