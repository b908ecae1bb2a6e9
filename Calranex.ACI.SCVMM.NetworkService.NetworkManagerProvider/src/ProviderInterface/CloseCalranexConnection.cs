using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// Only echoes the connection back. APICConnection.Dispose is empty, so nothing is released by
    /// closing.
    /// </summary>
    [Cmdlet(VerbsCommon.Close, "CalranexACINetworkManagerProvider.Connection")]
    [ManagedName("Microsoft.SystemCenter.NetworkService.CloseDeviceConnection")]
    public class CloseCalranexVSEMConnection : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        /// <summary>
        /// The standard ProcessRecord method of a cmdlet
        /// This method writes the connection object back out.
        /// </summary>
        protected override void ProcessRecord()
        {
            // Write the Close connection object. 
            WriteObject(Connection);
        }
    }
}
