/*
 * Defines tenant cmdlets for shared services: listing the services a tenant's plan provides and
 * consumes, updating a shared-service contract, listing consumers of a named service, and reading
 * or updating the rules on a service. Each cmdlet takes the ACI client and subscription data from
 * the session through TenantUtils and blocks on the async client call with Result or Wait. Results
 * are written with enumeration, so each item reaches the pipeline on its own. When no subscription
 * ID is given, the listing cmdlets walk every subscription of the user id stored in TenantUtils.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPTenantSharedService")]
    public class GetTenantSharedService : PSCmdlet
    {
        private string subscriptionId;
        [Parameter(Mandatory = false)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
       
        protected override void ProcessRecord()
        {
            // Fetched before the try block, as in every cmdlet here. A missing session connection
            // therefore ends the cmdlet with its exception rather than becoming an error record.
            var client = TenantUtils.GetSessionAciClient(this);
            try
            {
                if (String.IsNullOrEmpty(subscriptionId))
                {
                    // A failing subscription jumps to the catch and ends the loop. Results already
                    // written for earlier subscriptions stay in the pipeline.
                    SubscriptionList tenantSubs = TenantUtils.GetSubscriptionList(this);                   
                    foreach (Subscription tenantSub in tenantSubs)
                    {                        
                        List<TenantSharedService> sharedServices = new List<TenantSharedService>();
                        var subscription = TenantUtils.GetSubscription(tenantSub.SubscriptionID, this);
                        ACITenantPlan tenantPlan = new ACITenantPlan();
                        tenantPlan.SubscriptionId = tenantSub.SubscriptionID;
                        // The plan lookup needs both IDs, so the subscription is fetched first
                        // only to read its PlanId.
                        tenantPlan.PlanId = subscription.PlanId;
                        var tenantPlanObj = client.FindTenantPlan(tenantSub.SubscriptionID, tenantPlan).Result;
                        foreach (TenantSharedService svc in tenantPlanObj.ProvidedServices)
                        {
                            // The returned service objects are tagged in place, provided ones as
                            // Provider and consumed ones as Consumer, so callers can tell them
                            // apart after the two lists are merged.
                            svc.Type = "Provider";
                            sharedServices.Add(svc);
                        }
                        foreach (TenantSharedService svc in tenantPlanObj.ConsumedServices)
                        {
                            svc.Type = "Consumer";
                            sharedServices.Add(svc);
                        }
                        // The true argument enumerates the list, so each service is written as a
                        // separate object. A fresh list per subscription keeps each batch
                        // separate.
                        WriteObject(sharedServices, true);
                    }
                }
                else
                {
                    // Same steps as one pass of the loop above, for the single given subscription.
                    List<TenantSharedService> sharedServices = new List<TenantSharedService>();
                    var subscription = TenantUtils.GetSubscription(subscriptionId, this);
                    ACITenantPlan tenantPlan = new ACITenantPlan();
                    tenantPlan.SubscriptionId = subscriptionId;
                    tenantPlan.PlanId = subscription.PlanId;                    
                    var tenantPlanObj = client.FindTenantPlan(subscriptionId, tenantPlan).Result;                    
                    foreach (TenantSharedService svc in tenantPlanObj.ProvidedServices)
                    {
                        svc.Type = "Provider";
                        sharedServices.Add(svc);
                    }
                    foreach (TenantSharedService svc in tenantPlanObj.ConsumedServices)
                    {
                        svc.Type = "Consumer";
                        sharedServices.Add(svc);
                    }                   
                    WriteObject(sharedServices, true);                  
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list shared services {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }

    [Cmdlet(VerbsCommon.Set, "ACIWAPTenantSharedService")]
    public class SetTenantSharedService : PSCmdlet
    {
        private ACISharedServiceContractEntry sharedSvc;
         [Parameter(Mandatory = true)]
        public ACISharedServiceContractEntry SharedSvc
        {
            get { return sharedSvc; }
            set { sharedSvc = value; }
        }
        private string subscriptionId;
        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }


      

        protected override void ProcessRecord()
        {
            var client = TenantUtils.GetSessionAciClient(this);
            try
            {  
                // Names longer than 7 characters are rejected before any server call. An
                // 8-character name writes an error record and returns; a 7-character name is sent.
                // A null SharedSvc or ContractName throws here and is caught below.
                if(sharedSvc.ContractName.Length > 7)
                {
                var e = new Exception("Name of the shared service should be less than 5 characters");
                    var errorId = client.GetPSCmdLetErrorId(e);
                    base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
                    return;
                }
                
                // Wait rethrows a server failure wrapped in an AggregateException, and that
                // wrapper is what reaches the catch.
                client.UpdateSharedServiceContracts(subscriptionId,sharedSvc).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Set Shared Service {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }

    [Cmdlet(VerbsCommon.Get,"ACIWAPConsumersForSharedService")]
    public class GetconsumersForSharedService : PSCmdlet
    {
        private string subscriptionId;        
        /// <summary>
        /// Both parameters accept pipeline input, so ProcessRecord runs once per piped record with
        /// the values bound for that record.
        /// </summary>
        [Parameter(Mandatory = false, ValueFromPipelineByPropertyName = true, ValueFromPipeline=true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
        private String svcName;
        [Parameter(Mandatory = true, ValueFromPipelineByPropertyName = true, ValueFromPipeline = true)]
        public String ServiceName
        {
            get { return svcName; }
            set { svcName = value; }
        }

        protected override void ProcessRecord()
        {
            var client = TenantUtils.GetSessionAciClient(this);
            // Copies the field into a local of the same name, which hides the field for the rest
            // of the method.
            String svcName = this.svcName;
            try
            {  
                if (String.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList tenantSubs = TenantUtils.GetSubscriptionList(this);                   
                    foreach (Subscription tenantSub in tenantSubs)
                    {                       
                        // Each subscription's consumers are written as soon as they arrive, so
                        // output from earlier subscriptions survives a later failure.
                        var consumers = client.GetConsumersForSharedServices(tenantSub.SubscriptionID, svcName).Result;                        
                        WriteObject(consumers, true);
                    }
                }
                else
                {                   
                    var consumers = client.GetConsumersForSharedServices(subscriptionId, svcName).Result;
                    WriteObject(consumers, true);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to find the list of tenants consuming the shared services {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }        

    }
    [Cmdlet(VerbsCommon.Set,"ACIWAPAclForSharedService")]
    public class SetAclForSharedService : PSCmdlet
    {
        private string subscriptionId;
        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
        private String svcName;
        [Parameter(Mandatory = true)]
        public String ServiceName
        {
            get { return svcName; }
            set { svcName = value; }
        }
        ACIContractEntry Contract;
        [Parameter(Mandatory = true)]
        public ACIContractEntry AciContract
        {
            get { return Contract; }
            set { Contract = value; }
        }
        /// <summary>
        /// Sends exactly one rule: the given contract wrapped in a new one-item list under the
        /// service name. Nothing here catches exceptions, so a failed call ends the cmdlet with the
        /// exception instead of writing an error record.
        /// </summary>
        protected override void ProcessRecord()
        {
            var client = TenantUtils.GetSessionAciClient(this);
            SharedService newSrvc = new SharedService();
            newSrvc.Name = ServiceName;
            List<ACIContractEntry> aciContractss = new List<ACIContractEntry>();
            aciContractss.Add(Contract);
            newSrvc.Rules = aciContractss;
            client.UpdateRulesSharedServiceContract(subscriptionId, newSrvc).Wait();
        }
    }

    [Cmdlet(VerbsCommon.Get,"ACIWAPAclForSharedService")]
    public class GetAclsForSharedService : PSCmdlet
    {
        private string subscriptionId;
        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
        private string srvc;
        [Parameter(Mandatory = true)]
        public string Service
        {
            get { return srvc; }
            set { srvc = value; }
        }
        protected override void ProcessRecord()
        {
            var client = TenantUtils.GetSessionAciClient(this);
            try
            {
                // The Service parameter is passed as the service name; the returned contracts are
                // written one by one.
                var aciContracts = client.GetAclsForSharedServices(subscriptionId, srvc).Result;
                WriteObject(aciContracts,true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to get the ACL's for the specified shared service {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
