/*
 * Sends an updated HA configuration through the admin session's client. If ScvmmAddresses is null
 * or empty, the cmdlet prints a message and returns before any client is fetched, writing no
 * PowerShell error. Otherwise the update is awaited and any failure becomes a non-terminating
 * error.
 */
using System;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPHAConfiguration")]
    public class SetACIWAPHAConfiguration : PSCmdlet
    {
        HAConfiguration haConfig;
        
        [Parameter(Mandatory = true)]
        public HAConfiguration HAConfig
        {
            get { return haConfig; }
            set { haConfig = value; }
        }
        protected override void ProcessRecord()
        {
            if (string.IsNullOrEmpty(haConfig.ScvmmAddresses))
            {
                // string.Format with no placeholders returns the text unchanged.
                var msg = string.Format("Invalid HA configuration, scvmm list is empty");
                Console.WriteLine(msg);
                return;
            }
            ACIClient c = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Wait() blocks until the update completes; a faulted task throws here and is
                // reported below.
                c.UpdateHAConfiguration(haConfig).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to update HA Configuration {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
