/*
 * Binds SCVMM's UpdateLogicalNetwork call, which may pass an array of logical networks, and
 * ignores it. ProcessRecord writes nothing, in line with the get cmdlet that reports no logical
 * networks.
 */
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsData.Update, "CalranexACINetworkManagerProvider.LogicalNetwork")]
    [OutputType(typeof(LogicalNetwork))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.UpdateLogicalNetwork")]
    public class UpdateCalranexProviderLogicalNetwork : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        /// <summary>
        /// Optional, so it may be null.
        /// </summary>
        [Parameter(Mandatory = false)]
        public LogicalNetwork[] LogicalNetworks;

        protected override void ProcessRecord()
        {
            // No Implementation presently
        }
    }
}
