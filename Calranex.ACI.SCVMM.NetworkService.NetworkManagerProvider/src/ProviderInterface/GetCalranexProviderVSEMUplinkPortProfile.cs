using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;
using VSEM = Microsoft.SystemCenter.NetworkService.VSEM;
using System.Linq;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Get, "CalranexACINetworkManagerProvider.VSEMUplinkPortProfile")]
    [OutputType(typeof(VSEM.VSEMUplinkPortProfile))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.GetVSEMUplinkPortProfile")]
    public class GetCalranexProviderVSEMUplinkPortProfile : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        [Parameter(Mandatory = false)]
        public Guid ID;

        protected override void ProcessRecord()
        {
            // As of right now, there is no way to create dynamic uplink port profiles through SCVMM.
            // Cmdlets remain here for reporting service capability to SCVMM.
            var list = new List<VSEM.VSEMUplinkPortProfile>();
            // Enumerating the empty array writes no objects, so SCVMM sees zero uplink port
            // profiles whatever ID is passed.
            WriteObject(list.ToArray(), true);
        }
    }
}
