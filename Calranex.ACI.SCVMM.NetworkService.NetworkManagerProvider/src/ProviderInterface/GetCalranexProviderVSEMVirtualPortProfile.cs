/*
 * Answers SCVMM's request for virtual port profiles with an empty result, whether or not an ID is
 * supplied.
 */
using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;
using VSEM = Microsoft.SystemCenter.NetworkService.VSEM;
using System.Linq;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Get, "CalranexACINetworkManagerProvider.VSEMVirtualPortProfile")]
    [OutputType(typeof(VSEM.VSEMVirtualPortProfile))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.GetVSEMVirtualPortProfile")]
    public class GetCalranexProviderVSEMVirtualPortProfile : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        [Parameter(Mandatory = false)]
        public Guid ID;

        protected override void ProcessRecord()
        {
            var vpp = new VSEM.VSEMVirtualPortProfile[0];
            // Passing true enumerates the array, so the pipeline receives zero objects rather than
            // one empty array. ToArray only yields another empty array.
            WriteObject(vpp.ToArray(), true);
        }
    }
}
