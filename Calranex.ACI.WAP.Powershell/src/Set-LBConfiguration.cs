/*
 * Stores an LB configuration for a subscription. The SubscriptionId parameter is copied into the
 * config, the subscription's plan id is looked up and set on it, and the config is sent with
 * UpdateLBConfiguration and awaited. The lookup runs outside the try block, so a failure there
 * ends the cmdlet, while a failed update becomes a non-terminating error.
 */
using System;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPLBConfiguration")]
    public class SetLBConfiguration : PSCmdlet
    {
        LBConfiguration config;
        string subscriptionId;

        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
        
        [Parameter(Mandatory = true)]
        public LBConfiguration Config
        {
            get { return config; }
            set { config = value; }
        }
        protected override void ProcessRecord()
        {
            // Overwrites any subscriptionId already on the passed object, so the parameter always
            // takes precedence.
            config.subscriptionId = subscriptionId;
            Subscription subSc = TenantUtils.GetSubscription(config.subscriptionId, this);
            config.PlanId = subSc.PlanId;

            ACIClient c = TenantUtils.GetSessionAciClient(this);

            try
            {
                // Wait() blocks until the update finishes; a faulted task throws here and is
                // reported below.
                c.UpdateLBConfiguration(config.subscriptionId, config).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Create LBConfiguration {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
