/*
 * Binds SCVMM's SetIPAddressPool call to a cmdlet. Only the connection and pool ID are mandatory,
 * and the other parameters are optional fields to change. ProcessRecord ignores all of them and
 * writes no updated IPAddressPool to the pipeline.
 */
using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Set, "CalranexACINetworkManagerProvider.IPAddressPool")]
    [OutputType(typeof(IPAddressPool))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.SetIPAddressPool")]
    public class SetCalranexProviderIPAddressPool : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public IConnection Connection;

        [Parameter(Mandatory = true)]
        public Guid IPAddressPoolId;

        /// <summary>
        /// Each optional parameter the caller leaves out stays null, and none of them is validated.
        /// </summary>
        [Parameter(Mandatory = false)]
        public string Name;

        [Parameter(Mandatory = false)]
        public string Description;

        [Parameter(Mandatory = false)]
        public string IPAddressSubnet;

        [Parameter(Mandatory = false)]
        public string AddressRangeStart;

        [Parameter(Mandatory = false)]
        public string AddressRangeEnd;

        [Parameter(Mandatory = false)]
        public NetworkGatewayInfo[] NetworkGatewayInfo;

        protected override void ProcessRecord()
        {
            // Not Supported presently.
        }
    }
}
