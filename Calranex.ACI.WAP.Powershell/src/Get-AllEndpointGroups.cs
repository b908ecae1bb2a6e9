/*
 * Retrieves endpoint groups through the admin session's ACI client, passing no subscription, and
 * writes each group to the pipeline. A failure is printed and reported as a non-terminating error
 * whose id comes from the client's GetPSCmdLetErrorId.
 */
using System;
using System.Collections.Generic;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Calranex.ACI.WAP.Contracts;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPAllEndpointGroups")]
    public class GetAllEndpointGroups : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            ACIClient c = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Blocks on the async call; a faulted task throws here and goes to the catch
                // below.
                List<EndPointGroup> epList = c.GetEPgsBasedOnTyperAsync().Result;
                WriteObject(epList, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list Eps {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
