/*
 * Creates an endpoint group from the Epg parameter through the tenant session's ACI client.
 * ProcessRecord looks up the group's subscription and copies its plan id and account admin email
 * onto the group. It then rejects any group that sets a DNS, IP range or WINS option, and only
 * after that sends the add request and waits for it to finish. A failed add is printed and
 * reported as a non-terminating error; failures before the try block end the cmdlet instead.
 */
using System;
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
    [Cmdlet(VerbsCommon.Add, "ACIWAPEndpointGroup")]
    public class AddEndpointGroup : PSCmdlet
    {
        /// <summary>
        /// Backing field for Epg; the caller's object is changed in place by the PlanId and
        /// AccountName assignments below.
        /// </summary>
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

            // A non-empty value in any of these five options stops the cmdlet before the request
            // is sent. The throw sits outside the try, so it is a terminating error rather than an
            // ErrorRecord.
            if (!String.IsNullOrEmpty(Epg.DnsSearchSuffix) || !String.IsNullOrEmpty(Epg.DnsSuffix) ||
                !String.IsNullOrEmpty(Epg.StartIP) || !String.IsNullOrEmpty(Epg.EndIP) ||
                !String.IsNullOrEmpty(Epg.WinsServers))
            {
                string msg = "EPG Options: DnsSearchSuffix, DnsSuffix, StartIP, EndIP, and WinsServers are currently not supported";
                throw new Exception(msg);
            }

            try
            {
                // Wait() blocks until the call completes; a faulted task surfaces as an
                // AggregateException, which the catch passes to GetPSCmdLetErrorId.
                c.AddEndPointGroup(endpointGroup.SubscriptionId, endpointGroup).Wait();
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
