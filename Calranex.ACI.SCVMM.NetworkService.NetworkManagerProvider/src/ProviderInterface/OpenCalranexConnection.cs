/*
 * Turns the connection string that SCVMM passes in into an APICConnection and writes it to the
 * pipeline. The other provider cmdlets then take it as their Connection parameter. The string is a
 * list of KEY=value pairs joined by '|'. Each recognized key fills one field, and a key that never
 * appears leaves its field at the default, such as Guid.Empty.
 */
using System;
using System.Management.Automation;
using System.Management.Instrumentation;
using Microsoft.SystemCenter.NetworkService;

namespace Calranex.ACI.SCVMM.NetworkService.NetworkManagerProvider
{
    [Cmdlet(VerbsCommon.Open, "CalranexACINetworkManagerProvider.Connection")]
    [ManagedName("Microsoft.SystemCenter.NetworkService.OpenDeviceConnection")]
    [OutputType(typeof(APICConnection))]
    public class OpenCalranexVSEMConnection : Cmdlet
    {
        [Parameter(ValueFromPipeline = true, Mandatory = true)]
        [ValidateNotNullOrEmpty]
        public ConnectionParams ConnectionParams;

        /// <summary>
        /// The standard ProcessRecord method of a cmdlet
        /// This processes the connection parameters specified in the connection string and creates a APICConnection
        /// </summary>
        protected override void ProcessRecord()
        {
            var connection = new APICConnection();

            //Parse connection string and populate APICConnection            
            string[] split1 = { "|" };
            string[] split2 = { "=" };
            // Empty segments are dropped, so 'GUID=x||VMMDOMAIN=d' yields two pairs. A repeated
            // key overwrites the earlier value.
            var splits1 = ConnectionParams.ConnectionString.Split(split1,
                                                                  StringSplitOptions.RemoveEmptyEntries);
            foreach (var splitstr1 in splits1)
            {
                // Only the first two tokens are read, so 'HOSTORIP=a=b' stores 'a'. A segment with
                // no value, such as 'VMMDOMAIN=', leaves one token, and splits2[1] throws
                // IndexOutOfRangeException.
                var splits2 = splitstr1.Split(split2, StringSplitOptions.RemoveEmptyEntries);
                // Keys match case-sensitively, and unrecognized keys fall through and are ignored.
                switch (splits2[0])
                {
                    case "GUID":
                        // A malformed GUID throws FormatException. An absent one leaves
                        // Guid.Empty, which makes the capability and switch extension cmdlets
                        // return unfilled objects.
                        connection.SwitchExtensionID = new Guid(splits2[1]);
                        break;
                    
                    case "VMMDOMAIN":
                        connection.VMMDomain = splits2[1];
                        break;

                    case "VMMCTRLR":
                        connection.VMMCtrlr = splits2[1];
                        break;

                    case "HOSTORIP":
                        connection.HostOrIP = splits2[1];
                        break;

                    case "ROOTCONT":
                        connection.RootContainer = splits2[1];
                        break;

                    case "ANYCASTIP":
                        connection.AnyCastIP = splits2[1];
                        break;

                    case "TIMESTAMP":
                        // long.Parse throws on non-numeric or overflowing text. The value is later
                        // read with DateTime.FromFileTime as the last-modified time of a feature
                        // config.
                        connection.TimeStamp = long.Parse(splits2[1]);
                        break;

                    case "NONENGLISH":
                        connection.NonEnglish = splits2[1];
                        break;
                }
            }

            // Write the Connection object out to be consumed in the Process Record of following Cmdlets.
            WriteObject(connection);
        }
    }
}
