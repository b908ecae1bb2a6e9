using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;
using VSEM = Microsoft.SystemCenter.NetworkService.VSEM;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{

    /// <summary>
    /// This cmdlet will report properties real quick
    /// This will be very basic at this stage and will not aid in dynamic property release. 
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CalranexACINetworkManagerProvider.VSEMSwitchExtensionInfo")]
    [OutputType(typeof(VSEM.VSEMSwitchExtensionInfo))]
    [ManagedName("Microsoft.SystemCenter.NetworkService.GetVSEMSwitchExtensionInfo")]
    public class GetCalranexProviderSwitchExtensionInfo : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public APICConnection Connection;

        /// <summary>
        /// ID is accepted but never consulted.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Guid ID;

        protected override void ProcessRecord()
        {
            // Written even when the ID is empty, so SCVMM receives one extension info with only
            // default fields rather than nothing.
            var switchExtension = new VSEM.VSEMSwitchExtensionInfo();

            if (Connection.SwitchExtensionID != Guid.Empty)
            {
                switchExtension.Name = "Calranex ACI Virtual Switch Filter";
                // Please Make sure that you use the same switchExtension.Id anywhere where you are populating this.
                switchExtension.Id = Connection.SwitchExtensionID;
                // Reported as a filter, matching the filter driver whose instance id is set below.
                switchExtension.ExtensionType = VSEM.VSEMExtensionType.Filter;
                switchExtension.MinVersion = new Version("0.0.0.0"); // Minimum extension version supported by this provider
                switchExtension.MaxVersion = new Version("99.99.99.99"); // Maximum extension version supported by this provider
                switchExtension.DriverNetCfgInstanceId = new Guid("5BF5F809-67E3-403D-9A90-D924E1927213"); // following is the guid for the filter driver component that ships with the extension.
                switchExtension.IsSwitchTeamSupported = false; // multi-NIC-switch
                // Each property value comes straight from the connection string, so a missing key
                // is sent as an empty string. TimeStamp is read as a Windows file time, and 0 if
                // TIMESTAMP was omitted.
                switchExtension.SwitchExtSwitchFeatureConfigs = new VSEM.VSEMSwitchExtSwitchFeatureConfig[]
                {
                    new VSEM.VSEMSwitchExtSwitchFeatureConfig
                    {
                        Id = new Guid("10EAE36B-E9BE-41BA-A024-3BD5F5755B6A"), //This is the CLSID found in the MOF file for the opaque class
                        Name = "ACI Virtual Switch Filter Opaque Data",
                        WmiClassName = "ACI_SwitchFilterOpaqueData",
                        LastModifiedTimeStamp = DateTime.FromFileTime(Connection.TimeStamp),
                        Properties =
                            new[]
                            {
                                // "Property name" : "Value"
                                new VSEM.PropertyNameValuePair { IsArray = false, PropertyName = "VMMDomain", PropertyValue = Connection.VMMDomain, PropertyType = VSEM.PropertyType.String },
                                new VSEM.PropertyNameValuePair { IsArray = false, PropertyName = "VMMCtrlr", PropertyValue = Connection.VMMCtrlr, PropertyType = VSEM.PropertyType.String },
                                new VSEM.PropertyNameValuePair { IsArray = false, PropertyName = "VMMCtrlrHostOrIP", PropertyValue = Connection.HostOrIP, PropertyType = VSEM.PropertyType.String },
                                new VSEM.PropertyNameValuePair { IsArray = false, PropertyName = "VmmRootContrainer", PropertyValue = Connection.RootContainer, PropertyType = VSEM.PropertyType.String },
                                new VSEM.PropertyNameValuePair { IsArray = false, PropertyName = "AnyCastIP", PropertyValue = Connection.AnyCastIP, PropertyType = VSEM.PropertyType.String },
                                new VSEM.PropertyNameValuePair { IsArray = false, PropertyName = "NonEnglish", PropertyValue = Connection.NonEnglish, PropertyType = VSEM.PropertyType.String },
                            }
                    }
                };
                WriteObject(new [] {switchExtension}, true);
                return;
            }
            
            // Reached only when SwitchExtensionID is empty. The extension info goes out with
            // defaults only.
            WriteObject(new [] {switchExtension}, true);
        }
    }
}
