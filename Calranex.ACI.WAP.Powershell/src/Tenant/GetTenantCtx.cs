/*
 * Cmdlets to list, remove and add tenant contexts (Ctx objects) in subscriptions. Listing either
 * loops over every subscription from TenantUtils.GetSubscriptionList or queries the given one.
 * Each context is stamped with the plan id of its re-fetched subscription before output. Removing
 * stamps the subscription and plan onto the supplied context before deleting it. Adding builds a
 * new context from the name, subscription and plan. Both print a console message on success, and
 * failures become non-terminating errors carrying the connection's error id.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPTenantCtx")]
    public class GetTenantCtx : PSCmdlet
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
                if (String.IsNullOrEmpty(subscriptionId))
                {
                    SubscriptionList subList = TenantUtils.GetSubscriptionList(this);
                    foreach (Subscription item in subList)
                    {
                        // The query uses the plan id from the subscription list entry. The value
                        // then stamped on each context comes from the separate GetSubscription
                        // lookup that follows.
                        List<Ctx> ctxes = conn.ListTenantCtxes(item.SubscriptionID, item.PlanId).Result;
                        Subscription sub = TenantUtils.GetSubscription(item.SubscriptionID, this);
                        foreach (Ctx ctx in ctxes)
                        {
                            ctx.PlanId = sub.PlanId;
                        }
                        
                        WriteObject(ctxes, true);
                    }
                }
                else
                {
                    Subscription sub = TenantUtils.GetSubscription(subscriptionId, this);
                    // The plan id for a single subscription comes from GetSubscription, which runs
                    // inside the try block here, so a lookup failure is reported rather than
                    // thrown.
                    List<Ctx> ctxes = conn.ListTenantCtxes(subscriptionId, sub.PlanId).Result;
                    foreach (Ctx ctx in ctxes)
                    {
                        ctx.PlanId = sub.PlanId;
                    }
                    WriteObject(ctxes, true);
                }

            }
            catch (Exception e)
            {
                Console.WriteLine("failed to list ACI Tenant context. Error: {0}", e.Message);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));

            }
        }
    }

    [Cmdlet(VerbsCommon.Remove, "ACIWAPTenantCtx")]
    public class RemoveTenantCtx : PSCmdlet
    {
        Ctx tenantContext;
        string subscriptionId;

        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        [Parameter(Mandatory = true)]
        public Ctx TenantContext
        {
            get { return tenantContext; }
            set { tenantContext = value; }
        }

        protected override void ProcessRecord()
        {
            // These stamping steps run before the try block. They modify the caller's Ctx object,
            // and any failure in the subscription lookup escapes as a terminating error.
            tenantContext.SubscriptionId = subscriptionId;
            Subscription sub = TenantUtils.GetSubscription(tenantContext.SubscriptionId, this);
            tenantContext.PlanId = sub.PlanId;
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {                
                conn.DeleteTenantCtx(tenantContext.SubscriptionId, tenantContext).Wait();
                // Printed only after Wait returns without an exception, so it is never shown for a
                // failed delete.
                Console.WriteLine("Tenant context '{0}' removed successfully.",tenantContext.Name);
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Remove Tenant context. Error : {0}",e.Message);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));

            }
        }
    }

    [Cmdlet(VerbsCommon.Add,"ACIWAPTenantCtx")]
    public class AddTenantCtx : PSCmdlet
    {
        string ctxName;
        string subscriptionId;

        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }
        [Parameter(Mandatory = true)]
        public string ContextName
        {
            get { return ctxName; }
            set { ctxName = value; }
        }

        protected override void ProcessRecord()
        {
            // The subscription lookup sits outside the try block, so an unknown subscription ends
            // the cmdlet before any context is built.
            Subscription sub = TenantUtils.GetSubscription(subscriptionId, this);
            ACIClient conn = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Only the name, subscription id and plan id are set on the new context;
                // everything else keeps its default.
                Ctx newCtx = new Ctx();
                newCtx.Name = ContextName;
                newCtx.SubscriptionId = subscriptionId;
                newCtx.PlanId = sub.PlanId;
                conn.AddTenantCtx(subscriptionId, newCtx).Wait();
                Console.WriteLine("Tenant context '{0}' added successfully.", newCtx.Name);
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Add Tenant context. Error : {0}", e.Message);
                string errorId = conn.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidOperation, null));
            }
        }
    }
}
