/*
 * Reads the extended info (EPGExtInfo) of one endpoint group. ProcessRecord builds a query from
 * the group's tenant, application profile and name, and asks the client for the info within the
 * group's subscription. It then puts the subscription's plan id on the returned object and writes
 * it out. Any failure, including the subscription lookup, becomes a non-terminating error whose
 * target is the group's name.
 */
using System;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPEPGServices")]
    public class GetEPGServices : PSCmdlet
    {
        EndPointGroup epgData;
        
        [Parameter(Mandatory = true)]
        public EndPointGroup EndpointGroup
        {
            get { return epgData; }
            set { epgData = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Only Tenant, App and Epg are filled in; this object is only the query, and the
                // result comes back as einfo1.
                EPGExtInfo einfo = new EPGExtInfo();
                einfo.Tenant = epgData.TenantName;
                einfo.App = epgData.ApName;
                einfo.Epg = epgData.Name;

                EPGExtInfo einfo1 = c.GetEpgExtInfo(epgData.SubscriptionId, einfo).Result;
                Subscription subSc = TenantUtils.GetSubscription(epgData.SubscriptionId, this);
                // The plan id goes on the returned object, so the output carries the
                // subscription's plan.
                einfo1.PlanId = subSc.PlanId;

                WriteObject(einfo1, true);
            }
            catch (Exception e)
            {
                string errorId = "Unable to GET EndPointGroup Service Info";
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidData, epgData.Name));
            }
        }
    }
}
