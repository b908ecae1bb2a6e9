/*
 * Sends a tenant plan's consumed shared services to the server. ProcessRecord fetches the
 * subscription named by the plan's own SubscriptionId, copies its plan id into the plan and clears
 * ProvidedServices and AvailableServices. It then calls UpdateConsumedSharedServices with the
 * SubscriptionId parameter and waits for it.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPUpdateShareServiceConsumption")]
    public class SetACIWAPTenantPlan: PSCmdlet
    {
        private ACITenantPlan plan;
        private string subscriptionId;

        [Parameter(Mandatory = true)]
        public ACITenantPlan Plan
        {
            get { return plan; }
            set { plan = value; }
        }

        [Parameter(Mandatory = true)]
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
            // This lookup uses plan.SubscriptionId, while the update uses the separate
            // SubscriptionId parameter, and the two are not compared. It runs before the try, so a
            // failed lookup stops the cmdlet instead of writing an error record.
            Subscription subscription = TenantUtils.GetSubscription((this.plan.SubscriptionId), this);
            this.plan.PlanId = subscription.PlanId;
            // Both service lists are sent as null; only the other fields of the plan carry data in
            // the update.
            this.plan.ProvidedServices = null;
            this.plan.AvailableServices = null;
            ACIClient client = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Wait blocks until the update completes, and nothing is written on success.
                client.UpdateConsumedSharedServices(this.subscriptionId, this.plan).Wait();
            }
            catch (Exception ex)
            {
                // Only the message is printed, but the error record still carries the full
                // exception.
                Console.WriteLine("failed to Update Tenant Plan {0}", ex.Message);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
