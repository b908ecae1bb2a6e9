/*
 * Turns services on or off for an endpoint group. The plan id of the group's subscription is first
 * copied onto the supplied EPGExtInfo. A non-empty ServicesMode on that object means connect, sent
 * with ConnectEpgToExtNet. An empty one means disconnect, which is sent only when the current info
 * read back from the client has a ServicesMode; otherwise a console message says nothing is
 * enabled and no request is made. Every failure, including the subscription lookup, is reported as
 * a non-terminating error.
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
    [Cmdlet(VerbsCommon.Set, "ACIWAPEPGServices")]
    public class SetEPGServices : PSCmdlet
    {
        EndPointGroup epgData;
        EPGExtInfo epgExtInfoData;
        
        [Parameter(Mandatory = true)]
        public EndPointGroup EndpointGroup
        {
            get { return epgData; }
            set { epgData = value; }
        }
        [Parameter(Mandatory = true)]
        public EPGExtInfo EPGExtInfo
        {
            get { return epgExtInfoData; }
            set { epgExtInfoData = value; }
        }
        protected override void ProcessRecord()
        {
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {
                Subscription subSc = TenantUtils.GetSubscription(epgData.SubscriptionId, this);
                // Set before either branch, so both the connect and disconnect requests carry the
                // plan id.
                epgExtInfoData.PlanId = subSc.PlanId;

                if (!String.IsNullOrEmpty(epgExtInfoData.ServicesMode))
                {
                    c.ConnectEpgToExtNet(epgData.SubscriptionId, epgExtInfoData).Wait();
                }

                else
                {
                    // The supplied object also serves as the query; its fields select which
                    // group's current settings come back.
                    EPGExtInfo einfo = c.GetEpgExtInfo(epgData.SubscriptionId, epgExtInfoData).Result;
                    if (!String.IsNullOrEmpty(einfo.ServicesMode)) 
                    {
                        // The disconnect request sends the caller's object, not the einfo that was
                        // read back.
                        c.DisconnectEpgFromExtNet(epgData.SubscriptionId, epgExtInfoData).Wait();
                    }
                    else
                    {
                        Console.WriteLine("No services currently enabled on the EPG.");
                    }
                }
            }
            catch (Exception e)
            {
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
