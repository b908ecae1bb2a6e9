/*
 * Grants a public IP address to an endpoint group's context and writes nothing on success.
 * ProcessRecord looks up the EPG's subscription to get its plan id, then fills an EPGExtInfo with
 * that plan and the tenant, application and EPG names. It resolves the context DN from __CTX_PATH
 * or from the server, then calls GrantPublicIPAddressAsync and waits for it to finish.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Subscription = Calranex.ACI.WAP.Contracts.DataContracts.Subscription;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsSecurity.Grant, "ACIWAPSvcPublicIPAddress")]
    public class GrantSvcPublicIPAddress : PSCmdlet
    {
        private EndPointGroup epgData;

        [Parameter(Mandatory = true)]
        public EndPointGroup EndpointGroup
        {
            get { return epgData; }
            set { epgData = value; }
        }

        /// <summary>
        /// ProcessRecord method.
        /// </summary>
        protected override void ProcessRecord()
        {
            ACIClient client = TenantUtils.GetSessionAciClient(this);
            try
            {
                // The lookup runs inside the try, so a failed subscription lookup becomes a
                // non-terminating error rather than stopping the cmdlet.
                Subscription eTenantSubscription = TenantUtils.GetSubscription(this.epgData.SubscriptionId, this);
                string ctxDN = string.Empty;

                EPGExtInfo epgInfo = new EPGExtInfo();
                // The same EPGExtInfo, now carrying the plan id, is used both for the context
                // lookup and for the grant call.
                epgInfo.PlanId = eTenantSubscription.PlanId;
                epgInfo.Tenant = this.epgData.TenantName;
                epgInfo.App = this.epgData.ApName;
                epgInfo.Epg = this.epgData.Name;

                // On both paths slashes in the DN become spaces, for example "uni/tn-A/ctx-B"
                // becomes "uni tn-A ctx-B".
                if (string.IsNullOrEmpty(this.epgData.__CTX_PATH))
                {
                    ctxDN = client.GetEPGCtxDnAsync(this.epgData.SubscriptionId, epgInfo).Result;
                    ctxDN = ctxDN.Replace('/', ' ');
                }
                else
                {
                    ctxDN = this.epgData.__CTX_PATH.Replace('/', ' ');
                }

                // Wait blocks until the grant finishes. A fault comes back wrapped in an
                // AggregateException and is handled below.
                client.GrantPublicIPAddressAsync(this.epgData.SubscriptionId, ctxDN,  epgInfo).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed to Get Public IP Addresses {0}", ex);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
