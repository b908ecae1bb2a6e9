/*
 * Lists endpoints for one subscription, or for each subscription of the signed-in tenant when
 * SubscriptionId is null or empty. Lists are requested one subscription at a time, and each is
 * written out item by item before the next request. A failure aborts the rest and is printed, then
 * reported as a single non-terminating error with an id from the client.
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
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPEndpoints")]
    public class GetEndpoints : PSCmdlet
    {
        string subscriptionId;

        [Parameter(Mandatory=false)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {

                if (string.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription sc in subList)
                    {
                        // .Result blocks for each subscription, so the requests run in sequence,
                        // not in parallel.
                        List<Endpoint> epList = c.GetEndPointsInfo(sc.SubscriptionID).Result;
                        WriteObject(epList, true);
                    }
                }
                else
                {
                    // A single subscription is queried directly without fetching the subscription
                    // list.
                    List<Endpoint> epList = c.GetEndPointsInfo(subscriptionId).Result;
                    WriteObject(epList, true);
                }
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
