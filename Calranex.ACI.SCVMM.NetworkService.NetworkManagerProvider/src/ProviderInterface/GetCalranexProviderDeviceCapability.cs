using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;
using VSEM = Microsoft.SystemCenter.NetworkService.VSEM;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    /// <summary>
    /// GetDeviceCapability cmdlet provides SCVMM with a description of the capabilities of the VSEM provider.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CalranexACINetworkManagerProvider.DeviceCapability")]
    [OutputType(typeof(NetworkServiceSystemInformation))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.GetDeviceCapability")]
    public class GetCalranexProviderSystemInfo : Cmdlet
    {
        // This is mandatory as on connection with DLL, this parameter will be added.
        // Hence write code accordingly.
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        protected override void ProcessRecord()
        {
            // An unfilled object is still written when the ID is empty, so SCVMM always receives
            // exactly one result.
            var systemInfo = new NetworkServiceSystemInformation();
            
            // We will fill this object only if Connection is valid.
            // SCVMM would query this cmdlet as well after rebooting to determine
            // if there's anything wrong. If it's not valid,
            // it would mean there is an issue and SCVMM does not expect ID to
            // be populated or it will not install the extensions.
            if (Connection.SwitchExtensionID != Guid.Empty)
            {
                // Id, SwitchExtensionInfoIds and the switch extension info cmdlet's Id all read
                // Connection.SwitchExtensionID and must stay the same value.
                systemInfo.Id = Connection.SwitchExtensionID;
                // These strings are constants and do not depend on the connection string.
                systemInfo.Name = "Calranex ACI";
                systemInfo.Manufacturer = "Calranex Systems, Inc.";
                systemInfo.Version = "1.0";
                systemInfo.Model = "APIC";
                systemInfo.Description = "Calranex ACI";

                // Start VSEM Capability information
                systemInfo.SwitchExtensionManagementInformation = new VSEM.VSEMCapabilities
                {
                    SwitchExtensionInfoIds = new Guid[] {Connection.SwitchExtensionID},
                    SupportsVMNetworkOperations = true,
                    VendorId = "{43567F05-3C67-4D29-A0D6-5A96E416DEDC}" // This is Calranex's vendor id of the switch extension that handles overlay. SCVMM has predefined mapping for this.
                };
                // End VSEM Capability information
            }

            WriteObject(systemInfo);
        }
    }
}
