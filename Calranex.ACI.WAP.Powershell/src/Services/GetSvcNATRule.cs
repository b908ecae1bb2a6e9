/*
 * Lists the NAT rules of an endpoint group. It sends ListEPGNATRulesAsync a new EPG_NAT_Rule
 * holding only the EPG's tenant, application and EPG names, under the EPG's subscription id.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPSvcNATRule")]
    public class GetSvcNATRule : PSCmdlet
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
                // This request object acts only as a filter: just the three identity fields are
                // filled in.
                EPG_NAT_Rule serviceRequest = new EPG_NAT_Rule();

                serviceRequest.Tenant = this.epgData.TenantName;
                serviceRequest.App = this.epgData.ApName;
                serviceRequest.Epg = this.epgData.Name;

                // .Result blocks until the rules arrive. WriteObject with true writes each rule as
                // a separate pipeline object.
                var result = client.ListEPGNATRulesAsync(this.epgData.SubscriptionId, serviceRequest).Result;
                WriteObject(result, true);
            }
            catch (Exception ex)
            {
                // Failures are printed and reported as a non-terminating error with an id from the
                // client, and nothing is output.
                Console.WriteLine("failed to Get NAT Rules {0}", ex);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
