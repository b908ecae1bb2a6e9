/*
 * Admin cmdlets for ACI plans and services resource pools. Each cmdlet fetches the session
 * connection that Set-ACIWAPAdminLogin stores, then makes one blocking call on it. Get-ACIWAPPlans
 * and Get-ACIWAPServicesResourcePools write their lists to the pipeline one item at a time.
 * Set-ACIWAPPlan and Remove-ACIWAPPlan send the supplied plan object back unchanged, so the object
 * usually comes from Get-ACIWAPPlans. Any exception from the request is logged to the console and
 * written as a non-terminating error, using the error id that the connection derives from it.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPPlans")]
    public class GetACIWAPPlans : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            ACIClient conn = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Result blocks until the request finishes, and a failure surfaces as an
                // AggregateException caught below. Passing true to WriteObject enumerates the
                // list, so each plan becomes its own pipeline object and an empty list writes
                // nothing.
                List<ACIPlan> planList = conn.GetACIPlans().Result;
                WriteObject(planList, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list ACI Plans {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));

            }
        }
    }

    [Cmdlet(VerbsCommon.Set, "ACIWAPPlan")]
    public class SetACIWAPPlan : PSCmdlet
    {
        ACIPlan plan;
        /// <summary>
        /// Mandatory, so PowerShell prompts for the plan or rejects the call before ProcessRecord
        /// runs.
        /// </summary>
        [Parameter(Mandatory = true)]
        public ACIPlan Plan
        {
            get { return plan; }
            set { plan = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient conn = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Wait blocks until the update finishes; nothing is written to the pipeline on
                // success.
                conn.UpdateACIPlan(plan).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to update ACI Plans {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }
        }
    }

    [Cmdlet(VerbsCommon.Remove, "ACIWAPPlan")]
    public class RemoveACIWAPPlan : PSCmdlet
    {
        ACIPlan plan;
        [Parameter(Mandatory = true)]
        public ACIPlan Plan
        {
            get { return plan; }
            set { plan = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient conn = AdminUtils.GetSessionAciClient(this);
            try
            {
                // The whole plan object is passed to the delete call, not just an identifier.
                conn.DeleteACIPlan(plan).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to Get ACI Plans {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));

            }
        }
    }

    [Cmdlet(VerbsCommon.Get, "ACIWAPServicesResourcePools")]
    public class GetACIWAPServicesResourcePools : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            ACIClient conn = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Same blocking and enumeration pattern as Get-ACIWAPPlans, applied to the
                // services resource pool list.
                List<ACIServicesResourcePool> planList = conn.GetACIServicesResourcePools().Result;
                WriteObject(planList, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list ACI Plans {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));

            }
        }
    }


}
