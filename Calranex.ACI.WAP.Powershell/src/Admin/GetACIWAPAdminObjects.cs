/*
 * Lists the generic ACI objects visible to the admin connection stored in the PowerShell session
 * and writes them to the pipeline one at a time. A failed request is reported as a non-terminating
 * error.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPAdminObjects")]
    public class GetACIWAPAdminObjects : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            // This call runs outside the try block. If no connection is stored in the session, the
            // exception ends the cmdlet as a terminating error instead of going through
            // WriteError.
            ACIClient conn = AdminUtils.GetSessionAciClient(this);
            try
            {
                List<ACIGenericObject> dnList = conn.GetACIObjects().Result;
                WriteObject(dnList, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list ACIAdminObjects {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));

            }
        }
    }
}
