using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;
using System.Linq;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Get, "CalranexACINetworkManagerProvider.LogicalNetwork")]
    [OutputType(typeof(LogicalNetwork))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.GetLogicalNetwork")]
    public class GetCalranexProviderLogicalNetwork : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        /// <summary>
        /// ID is accepted but never used to filter.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Guid ID;

        protected override void ProcessRecord()
        {
            // As of right now, there is no way to create dynamic logical networks through SCVMM.
            // Cmdlets remain here for reporting service capability to SCVMM.
            var list = new List<LogicalNetwork>();
            // With enumeration on, the empty array writes nothing at all, not one empty array.
            WriteObject(list.ToArray(), true);
        }
    }
}
