using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// This Cmdlet (SSP) is used to Update or Modify an existing VM Network 
    /// </summary>
    [Cmdlet(VerbsData.Update, "CalranexACINetworkManagerProvider.VMNetwork")]
    [OutputType(typeof(VMNetwork))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.UpdateVMNetwork")]
    public class UpdateCalranexProviderVMNetwork : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        /// <summary>
        /// VMNetworks is optional and never read. The cmdlet writes nothing, whatever networks are
        /// passed.
        /// </summary>
        [Parameter(Mandatory = false)]
        public VMNetwork[] VMNetworks;

        /// <summary>
        /// The standard ProcessRecord method of a cmdlet.
        /// </summary>
        protected override void ProcessRecord()
        {
            // No Implementation presently
        }
    }
}
