/*
 * Lists LB configurations for one subscription, or for each subscription of the signed-in tenant
 * when SubscriptionId is null or empty. Each subscription's list is fetched with a blocking call
 * and written item by item before moving on. Any failure stops the loop, is printed, and is
 * reported once as a non-terminating error whose id comes from the client.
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
    [Cmdlet(VerbsCommon.Get, "ACIWAPLBConfiguration")]
    public class GetLBConfiguration : PSCmdlet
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
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {
                if (string.IsNullOrEmpty(subscriptionId))
                {
                    // The subscription list comes from TenantUtils, so only subscriptions visible
                    // to the signed-in tenant are covered.
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription sc in subList)
                    {
                        // .Result blocks for each subscription; a faulted request throws here and
                        // skips all subscriptions after it.
                        List<LBConfiguration> configList = c.GetLBConfigurations(sc.SubscriptionID).Result;
                        WriteObject(configList, true);
                    }
                }
                else
                {
                    // A given SubscriptionId is used directly without checking it against the
                    // subscription list.
                    List<LBConfiguration> configList = c.GetLBConfigurations(subscriptionId).Result;
                    WriteObject(configList, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list BDSubnets {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
