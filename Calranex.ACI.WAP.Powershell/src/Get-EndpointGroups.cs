/*
 * Lists endpoint groups for one subscription, or for every subscription of the signed-in tenant.
 * With no SubscriptionId it walks the subscription list and writes each subscription's groups in
 * turn; TenantBd is ignored on that path. With a SubscriptionId it calls either the plain query or
 * the overload that also takes TenantBd, depending on whether TenantBd was supplied. A failure
 * ends the remaining work and is reported once as a non-terminating error.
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
    [Cmdlet(VerbsCommon.Get, "ACIWAPEndpointGroups")]
    public class GetEndpointGroups : PSCmdlet
    {
        string subscriptionId;
        /// <summary>
        /// Backing field for TenantBd; it is read only when SubscriptionId is non-empty.
        /// </summary>
        BD bd;
        [Parameter(Mandatory = false)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        [Parameter(Mandatory = false)]
        public BD TenantBd
        {
            get { return bd; }
            set { bd = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Null and empty both select the all-subscriptions path.
                if (string.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription sc in subList)
                    {
                        // Subscriptions are queried one after another. An error on one skips all
                        // later ones, because the whole loop sits inside a single try.
                        List<EndPointGroup> epList = c.GetEndpointGroupsInfo(sc.SubscriptionID).Result;
                        WriteObject(epList, true);
                    }
                }
                else
                {
                    // This empty list is always replaced by the result of one of the two calls
                    // below.
                    List<EndPointGroup> epgList = new List<EndPointGroup>();
                    if (TenantBd == null)
                    {
                        epgList = c.GetEndpointGroupsInfo(subscriptionId).Result;
                    }
                    else
                    {
                        // Passes the BD to the overload that accepts it; with no BD the plain
                        // overload above is used.
                        epgList = c.GetEndpointGroupsInfo(subscriptionId, TenantBd).Result;
                    }

                    WriteObject(epgList, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list EPGs {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
