/*
 * Finds the tenant plan for one subscription, or for every subscription when no id is given. For
 * each subscription it reads the subscription record to get its plan id, builds an ACITenantPlan
 * with the subscription and plan ids, and asks FindTenantPlan for the plan. Each result is written
 * to the pipeline, and one session client serves all the calls.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPTenantPlan")]
    public class GetTenantPlan: PSCmdlet
    {
        private string subscriptionId;

        /// <summary>
        /// Optional; a null or empty value selects the path that covers all subscriptions.
        /// </summary>
        [Parameter(Mandatory = false)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        /// <summary>
        /// ProcessRecord method.
        /// </summary>
        protected override void ProcessRecord()
        {
            ACIClient client = TenantUtils.GetSessionAciClient(this);

            try
            {
                if(string.IsNullOrEmpty(this.subscriptionId))
                {
                    SubscriptionList subscriptions = TenantUtils.GetSubscriptionList(this);
                    foreach(Subscription subs in subscriptions)
                    {
                        // Each listed subscription is fetched again by its id, and that fetched
                        // record supplies the plan id.
                        Subscription subscription = TenantUtils.GetSubscription(subs.SubscriptionID, this);
                        ACITenantPlan tenantPlan = new ACITenantPlan();
                        tenantPlan.SubscriptionId = subs.SubscriptionID;
                        tenantPlan.PlanId = subscription.PlanId;
                        // An exception here leaves the loop, so later subscriptions are skipped
                        // while plans already written stay in the output.
                        ACITenantPlan result = client.FindTenantPlan(subs.SubscriptionID, tenantPlan).Result;
                        WriteObject(result, true);
                    }

                    // Returning here stops the single-subscription path below from running with
                    // the empty id.
                    return;
                }

                // The single-id path does the same lookup as the loop, for the given subscription
                // only.
                Subscription etsubscription = TenantUtils.GetSubscription(this.subscriptionId, this);
                ACITenantPlan eTenantPlan = new ACITenantPlan();
                eTenantPlan.SubscriptionId = this.subscriptionId;
                eTenantPlan.PlanId = etsubscription.PlanId;
                ACITenantPlan eTenantPlanResult = client.FindTenantPlan(this.subscriptionId, eTenantPlan).Result;
                WriteObject(eTenantPlanResult, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed to find TenantPlan {0}", ex);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
