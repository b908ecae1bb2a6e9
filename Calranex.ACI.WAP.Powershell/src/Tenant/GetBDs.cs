/*
 * Cmdlets to list, add and remove bridge domains within tenant subscriptions. Listing without a
 * subscription id walks every subscription from TenantUtils.GetSubscriptionList. With a
 * subscription id, it lists all bridge domains in that subscription's plan, or only those under
 * the given context. Every listed bridge domain is stamped with its subscription's plan id. Adding
 * builds a new BD object linked to the supplied context and carrying one subnet entry. Removing
 * passes the supplied BD object straight to the client. Every request blocks, and failures become
 * non-terminating errors.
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
    [Cmdlet(VerbsCommon.Get, "ACIWAPBDs")]
    public class GetBDs : PSCmdlet
    {
        string subscriptionId;
        Ctx vrf;

        [Parameter(Mandatory = false)]
        public string SubscriptionId
        {
           get { return subscriptionId; }
           set { subscriptionId = value; }
        }

        [Parameter(Mandatory = false)]
        public Ctx TenantCtx
        {
            get { return vrf; }
            set { vrf = value; }
        }

        protected override void ProcessRecord()
        {
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Both branches share one try block. In the all-subscriptions loop, an exception
                // from one subscription skips every later subscription.
                if (String.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription item in subList)
                    {
                        List<BD> bds = conn.ListAllBDsInPlan(item.SubscriptionID, item.PlanId).Result;
                        // The subscription is looked up again per item, and its PlanId is written
                        // onto each bridge domain before output.
                        Subscription sub = TenantUtils.GetSubscription(item.SubscriptionID, this);
                        foreach (BD bd in bds)
                        {
                            bd.PlanId = sub.PlanId;
                        }
                        WriteObject(bds, true);
                    }
                }
                else
                {
                    Subscription sub = TenantUtils.GetSubscription(subscriptionId, this);
                    List<BD> bds = new List<BD>();
                    // Without TenantCtx, every bridge domain in the subscription's plan is listed.
                    // With it, only those belonging to that context are listed. The initial empty
                    // list is replaced in both cases.
                    if (vrf == null)
                    {
                        bds = conn.ListAllBDsInPlan(subscriptionId, sub.PlanId).Result;

                    }
                    else
                    {
                        bds = conn.ListBDs(subscriptionId, vrf).Result;
                    }

                    foreach (BD bd in bds)
                    {
                        bd.PlanId = sub.PlanId;
                    }
                    WriteObject(bds, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list BDs {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }
            
        }
    }

    [Cmdlet(VerbsCommon.Add, "ACIWAPBD")]
    public class AddBD : PSCmdlet
    {
        string subscriptionId;
        Ctx vrf;
        string bdname;
        string bdsubnet;

        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        [Parameter(Mandatory = true)]
        public Ctx TenantCtx
        {
            get { return vrf; }
            set { vrf = value; }
        }

        [Parameter(Mandatory = true)]
        public string BDName
        {
            get { return bdname; }
            set { bdname = value; }
        }

        [Parameter(Mandatory = false)]
        public string BDSubnet
        {
            get { return bdsubnet; }
            set { bdsubnet = value; }
        }

        protected override void ProcessRecord()
        {
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                // This lookup runs inside the try block, so an unknown subscription is reported as
                // a non-terminating error and no bridge domain is sent.
                Subscription subs = TenantUtils.GetSubscription(subscriptionId, this);
                BD newBd = new BD();
                newBd.Name = BDName;
                newBd.PlanId = subs.PlanId;
                // The new bridge domain takes the context's __PATH value, tying it to the context
                // passed in TenantCtx.
                newBd.__PATH = TenantCtx.__PATH;
                newBd.SubnetGatewayList = new List<BDSubnet>();
                // Exactly one subnet entry is always added. When BDSubnet is omitted, that entry's
                // Subnet is null.
                BDSubnet bdSubnet = new BDSubnet();
                bdSubnet.Subnet = BDSubnet;
                newBd.SubnetGatewayList.Add(bdSubnet);
                conn.AddBD(subscriptionId, newBd).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list BDs {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }

        }
    }

    [Cmdlet(VerbsCommon.Remove, "ACIWAPBD")]
    public class RemoveBD : PSCmdlet
    {
        string subscriptionId;
        BD tenBD;

        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        [Parameter(Mandatory = true)]
        public BD TenantBD
        {
            get { return tenBD; }
            set { tenBD = value; }
        }

        protected override void ProcessRecord()
        {
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                // The returned subscription is not used. Because this call comes before RemoveBD,
                // any exception it raises prevents the removal and is reported by the catch.
                TenantUtils.GetSubscription(subscriptionId, this);
                conn.RemoveBD(subscriptionId, TenantBD).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list BDs {0}", e);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }

        }
    }
}
