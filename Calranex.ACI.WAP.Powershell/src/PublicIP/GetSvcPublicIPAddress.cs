/*
 * Lists the public IP addresses for an endpoint group's context. ProcessRecord takes the tenant,
 * application and EPG names from EndpointGroup and resolves the context DN, either from the EPG's
 * __CTX_PATH or by asking the server. It then passes the subscription id and that DN to
 * ListPublicIPAddressesAsync and writes each returned item.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPSvcPublicIPAddress")]
    public class GetSvcPublicIPAddress : PSCmdlet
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
            // Obtained before the try, so a failure to get the session client is not turned into
            // an error record.
            ACIClient client = TenantUtils.GetSessionAciClient(this);
            try
            {
                string ctxDN = string.Empty;

                EPGExtInfo epgInfo = new EPGExtInfo();

                epgInfo.Tenant = this.epgData.TenantName;
                epgInfo.App = this.epgData.ApName;
                epgInfo.Epg = this.epgData.Name;

                // The server lookup runs only when the EPG carries no context path. On either path
                // slashes become spaces, so a DN of "uni/tn-A/ctx-B" is sent as "uni tn-A ctx-B".
                if(string.IsNullOrEmpty(this.epgData.__CTX_PATH))
                {
                    ctxDN = client.GetEPGCtxDnAsync(this.epgData.SubscriptionId, epgInfo).Result;
                    ctxDN = ctxDN.Replace('/', ' ');
                }
                else
                {
                    ctxDN = this.epgData.__CTX_PATH.Replace('/', ' ');
                }

                var subscriptionId = this.epgData.SubscriptionId;
                // .Result blocks until the call completes. A failure arrives as an
                // AggregateException and is caught below.
                var result = client.ListPublicIPAddressesAsync(subscriptionId, ctxDN).Result;

                // Passing true enumerates the result, so each address becomes its own pipeline
                // object.
                WriteObject(result, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed to Get Public IP Addresses {0}", ex);
                // The error id is taken from the client's mapping of the exception. The error is
                // non-terminating, so later pipeline input is still processed.
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
