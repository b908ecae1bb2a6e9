/*
 * Fetches the HA configuration through the admin session's client and writes it out. A failure is
 * printed and reported as a non-terminating error with a fixed error id.
 */
using System;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPHAConfiguration")]
    public class GetACIWAPHAConfiguration : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            ACIClient c = AdminUtils.GetSessionAciClient(this);
            try
            {
                // .Result blocks until the request completes; a faulted task throws here and is
                // handled below.
                HAConfiguration haConfig = c.GetHAConfigurationAsync().Result;
                WriteObject(haConfig, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to get HA configuration {0}", e);
                WriteError(new ErrorRecord(e, "GetACIWAPHAConfigurationFailed", ErrorCategory.NotSpecified, null));
            }
        }
    }
}
