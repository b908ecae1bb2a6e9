/*
 * Sends one OpflexOperation through the admin session's client and waits for it to finish. Nothing
 * is written to the pipeline on success. On failure the exception is printed and reported as a
 * non-terminating error with an id chosen by the client.
 */
using System;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPOpflexOperation")]
    public class SetOpflexOperation : PSCmdlet
    {
        OpflexOperation operation;
        [Parameter(Mandatory = true)]
        public OpflexOperation Operation
        {
            get { return operation; }
            set { operation = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient c = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Wait() blocks until the update task ends; a faulted task throws into the catch
                // below.
                c.OpflexUpdate(operation).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Update Opflex {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
