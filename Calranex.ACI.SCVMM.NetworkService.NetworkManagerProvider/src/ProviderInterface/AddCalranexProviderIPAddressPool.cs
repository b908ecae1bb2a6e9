/*
 * Registers the cmdlet that SCVMM maps to its AddIPAddressPool operation through the ManagedName
 * attribute. PowerShell binds the parameters, and the connection comes from the pipeline.
 * ProcessRecord writes nothing, so no pool is created or returned.
 */
using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Add, "CalranexACINetworkManagerProvider.IPAddressPool")]
    [OutputType(typeof(IPAddressPool))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.AddIPAddressPool")]
    public class AddCalranexProviderIPAddressPool : Cmdlet
    {
        /// <summary>
        /// Takes the connection object that the open-connection cmdlet writes to the pipeline.
        /// ValidateNotNullOrEmpty rejects null before ProcessRecord runs.
        /// </summary>
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        [Parameter(Mandatory = true)]
        public Guid VMSubnetId;

        [Parameter(Mandatory = true)]
        public string Name;

        [Parameter(Mandatory = false)]
        public string Description;

        [Parameter(Mandatory = true)]
        public string IPAddressSubnet;

        [Parameter(Mandatory = true)]
        public string AddressRangeStart;

        [Parameter(Mandatory = true)]
        public string AddressRangeEnd;

        [Parameter(Mandatory = false)]
        public NetworkGatewayInfo[] NetworkGatewayInfo;

        protected override void ProcessRecord()
        {
            // Not Supported presently.
        }
    }
}
