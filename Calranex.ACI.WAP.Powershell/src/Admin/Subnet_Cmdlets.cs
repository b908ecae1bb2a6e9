/*
 * Provides a cmdlet that withdraws a public IP address from the network context of an endpoint
 * group. ProcessRecord gets the session API client and looks up the subscription to read its plan.
 * It then fills an EPGExtInfo from the group, finds the context path, and passes both to the
 * revoke call. Failures along that path, including those from the blocking task waits, become a
 * non-terminating error record.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsSecurity.Revoke, "ACIWAPSvcPublicIPAddress")]
    public class RevokeSvcPublicIPAddress : PSCmdlet
    { 
      

        private EndPointGroup epgData;
        [Parameter(Mandatory = true)]
        public EndPointGroup EndpointGroup
        {
            get { return epgData; }
            set { epgData = value; }
        }
        private PublicIPAddress vrfIp;
        [Parameter(Mandatory = true)]
        public PublicIPAddress PublicIP
        {
            get { return vrfIp;}
            set { vrfIp = value; }
        }
        protected override void ProcessRecord()
        {
            var client = TenantUtils.GetSessionAciClient(this);
            try
            {
                String ctxName = String.Empty;
                var tenantSubScription = TenantUtils.GetSubscription(epgData.SubscriptionId, this);              
                EPGExtInfo epgInfo = new EPGExtInfo();
                epgInfo.PlanId = tenantSubScription.PlanId;
                epgInfo.Tenant = epgData.TenantName;
                epgInfo.App = epgData.ApName;
                epgInfo.Epg = epgData.Name;
                if (String.IsNullOrEmpty(epgData.__CTX_PATH))
                {
                    // The server is asked for the context path only when the group carries none.
                    // In both cases each '/' becomes a space, so 'a/b' is sent as 'a b'.
                    ctxName = client.GetEPGCtxDnAsync(epgData.SubscriptionId, epgInfo).Result;
                    ctxName = ctxName.Replace('/', ' ');
                }
                else
                {
                    ctxName = epgData.__CTX_PATH.Replace('/', ' ');
                }
                
                // The public IP object passed in is changed in place to carry the group details
                // before it is sent.
                vrfIp.EpgInfo = epgInfo;
                client.RevokePublicIPAddressAsync(epgData.SubscriptionId, ctxName, vrfIp).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to Revoke Public IP Addresses {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }

        }
       
    }
}
