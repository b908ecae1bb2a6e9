/*
 * Lists the signed-in tenant's subscriptions through TenantUtils and writes each one to the
 * pipeline. A failure is printed and rethrown, so it ends the cmdlet as a terminating error rather
 * than becoming an ErrorRecord.
 */
using System;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.Contracts.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPSubscriptions")]
    public class GetACIWAPSubscriptions : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            try
            {

                SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                // Passing true enumerates the SubscriptionList, so each subscription is its own
                // pipeline object.
                WriteObject(subList, true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list subscriptions {0}", e);
                throw e;
            }

        }
    }
}
