/*
 * Fetches the per-host Opflex information through the admin session's client and writes each
 * HostOpflexInfo entry to the pipeline. A failure is printed and reported as a non-terminating
 * error with an id the client derives from the exception.
 */
using System;
using System.Collections.Generic;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPOpflexInfo")]
    public class GetOpflexInfo : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            ACIClient c = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Blocks until the request finishes; a faulted task throws here.
                List<HostOpflexInfo> info = c.GetOpflexInfo().Result;
                WriteObject(info, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to get OpflexInfo {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
