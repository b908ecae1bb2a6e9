/*
 * Cmdlets for listing and updating bridge-domain subnets across tenant subscriptions. The Get
 * cmdlet either walks every subscription from TenantUtils.GetSubscriptionList or queries a single
 * subscription. For a single subscription, the lookup style depends on LegacyMode and TenantBd.
 * Every subnet it returns is stamped with the plan id of its subscription before being written to
 * the pipeline. The Set cmdlet stamps the subscription and plan onto the supplied subnet and sends
 * it as an update.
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
    [Cmdlet(VerbsCommon.Get, "ACIWAPBDSubnets")]
    public class GetBDSubnets : PSCmdlet
    {
        string subscriptionId;
        BD bd;
        /// <summary>
        /// When true, this takes precedence over TenantBd in the single-subscription branch.
        /// </summary>
        bool bLegacyMode;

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

        [Parameter(Mandatory = false)]
        public bool LegacyMode
        {
           get { return bLegacyMode; }
           set { bLegacyMode = value; }
        }

        protected override void ProcessRecord()
        {
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                // An empty or missing subscription id selects the all-subscriptions path. Because
                // the try block wraps the whole loop, a failure on one subscription stops the
                // remaining ones, while results already written stay in the pipeline.
                if (String.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription item in subList)
                    {
                        List<BDSubnet> bdSubnets = conn.ListAllBDSubnets(item.SubscriptionID, item.PlanId).Result;
                        // The subscription is fetched again, and its PlanId, not item.PlanId, is
                        // what gets stamped on each returned subnet.
                        Subscription sub = TenantUtils.GetSubscription(item.SubscriptionID, this);
                        foreach (BDSubnet subnet in bdSubnets)
                        {
                            subnet.PlanId = sub.PlanId;
                        }
                        WriteObject(bdSubnets, true);
                    }
                }
                else
                {
                    Subscription sub = TenantUtils.GetSubscription(subscriptionId, this);
                    List<BDSubnet> bdSubnets = new List<BDSubnet>();
                    // Selection order: LegacyMode first, using the plain subnet query with the
                    // fixed "tenant" argument. Otherwise, with no TenantBd, every subnet in the
                    // plan is listed. Otherwise, only subnets for the given bridge domain are
                    // listed through the V2 call. The empty list created above is always replaced.
                    if (bLegacyMode)
                    {
                        bdSubnets = conn.ListBDSubnets(subscriptionId,"tenant").Result;
                    }
                    else if (bd == null)
                    {
                        bdSubnets = conn.ListAllBDSubnets(subscriptionId, sub.PlanId).Result;

                    }
                    else
                    {
                        bdSubnets = conn.ListBDSubnetsV2(subscriptionId, bd).Result;
                    }
                    foreach (BDSubnet subnet in bdSubnets)
                    {
                        subnet.PlanId = sub.PlanId;
                    }
                    WriteObject(bdSubnets, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list BDSubnets {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }
        }
    }

    [Cmdlet(VerbsCommon.Set, "ACIWAPBDSubnets")]
    public class AddBDSubnet : PSCmdlet
    {
        BDSubnet subnet;
        string subscriptionId;
        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        [Parameter(Mandatory = true)]
        public BDSubnet Subnet
        {
            get { return subnet; }
            set { subnet = value; }
        }
        protected override void ProcessRecord()
        {
            // The steps up to the try block modify the bound Subnet object itself, so the caller's
            // object keeps the new SubscriptionId and PlanId. A failing subscription lookup here
            // is a terminating error rather than a WriteError record.
            subnet.SubscriptionId = subscriptionId;
            Subscription sub = TenantUtils.GetSubscription(subnet.SubscriptionId, this);
            subnet.PlanId = sub.PlanId;
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                conn.UpdateBDSubnet(subnet.SubscriptionId, subnet).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Create BDSubnet {0}", e.Message);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }
        }
    }
}
