/*
 * Deletes an endpoint group passed as a parameter. It first looks up the group's subscription and
 * copies the plan id and account admin email onto the group. It then marks the group's Action as
 * "delete" and sends it with DeleteEndPointGroup, waiting for completion. A failed lookup happens
 * before the try and ends the cmdlet; a failed delete becomes a non-terminating error.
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
    [Cmdlet(VerbsCommon.Remove, "ACIWAPEndpointGroup")]
    public class RemoveEndpointGroup : PSCmdlet
    {
        EndPointGroup endpointGroup;
        
        [Parameter(Mandatory = true)]
        public EndPointGroup Epg
        {
            get { return endpointGroup; }
            set { endpointGroup = value; }
        }
        protected override void ProcessRecord()
        {
            Subscription subSc = TenantUtils.GetSubscription(endpointGroup.SubscriptionId, this);
            endpointGroup.PlanId = subSc.PlanId;
            endpointGroup.AccountName = subSc.AccountAdminLiveEmailId;
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Epg returns the same object as endpointGroup, so this Action value travels with
                // the request body sent below.
                Epg.Action = "delete";
                c.DeleteEndPointGroup(endpointGroup.SubscriptionId, endpointGroup).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Create EPGs {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
