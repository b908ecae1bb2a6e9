/*
 * Lists contract entries for tenant subscriptions under the cmdlet name
 * Get-ACIWAPStatelessFirewall. Without a subscription id, it queries each subscription returned by
 * TenantUtils.GetSubscriptionList in turn. Otherwise it queries only the given one. Unlike the
 * bridge-domain and context cmdlets, it does not stamp a plan id onto its results.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPStatelessFirewall")]
    public class GetContracts : PSCmdlet
    {
        string subscriptionId;

        [Parameter(Mandatory = false)]
        public string SubscriptionId
        {
                get { return subscriptionId; }
                set { subscriptionId = value; }
        }

        protected override void ProcessRecord()
        {
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Null and empty strings both select the all-subscriptions path. A failure on one
                // subscription skips the rest because the loop sits inside the single try block.
                if (string.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription list in subList)
                    {
                        // Only the subscription id is passed, with no plan id. Each list is
                        // enumerated so entries reach the pipeline individually.
                        List<ACIContractEntry> allCons = conn.GetContractsList(list.SubscriptionID).Result;
                        WriteObject(allCons, true);
                    }
                }
                else
                {
                    List<ACIContractEntry> cons = conn.GetContractsList(subscriptionId).Result;
                    WriteObject(cons, true);
                }
            }
                
            catch (Exception e)
            {
                Console.WriteLine("Failed to list contracts {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }

        }
    }
}
