/*
 * Maps SCVMM's RemoveIPAddressPool operation to a cmdlet that takes a connection and a pool ID.
 * ProcessRecord does nothing, so no pool is removed and nothing is written.
 */
using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Remove, "CalranexACINetworkManagerProvider.IPAddressPool")]
    [ManagedName("Microsoft.SystemCenter.NetworkService.RemoveIPAddressPool")]
    [OutputType(typeof(IPAddressPool))]
    public class RemoveCalranexProviderIPAddressPool : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        /// <summary>
        /// No validation attribute applies, so Guid.Empty is accepted.
        /// </summary>
        [Parameter(Mandatory = true)]
        public Guid IPAddressPoolId;

        protected override void ProcessRecord()
        {
            // Not Supported presently.
        }
    }
}
