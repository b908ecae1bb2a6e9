/*
 * Lists the load-balancer virtual servers of an endpoint group. It sends
 * ListEPGLBVirtualServerAsync a new LBConfiguration holding only the EPG's tenant, application and
 * EPG names, under the EPG's subscription id.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPSvcLBVirtualServer")]
    public class GetSvcLBVirtualServer : PSCmdlet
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
                // Only the three identity fields are set; the rest of this request object keeps
                // its defaults.
                LBConfiguration serviceRequest = new LBConfiguration();

                serviceRequest.TenantName = this.epgData.TenantName;
                serviceRequest.ApName = this.epgData.ApName;
                serviceRequest.EpgName = this.epgData.Name;
                
                // .Result blocks until the list arrives. WriteObject with true then enumerates it,
                // so each virtual server becomes its own pipeline object.
                var result = client.ListEPGLBVirtualServerAsync(this.epgData.SubscriptionId, serviceRequest).Result;
                WriteObject(result, true);
            }
            catch (Exception ex)
            {
                // Failures are printed and written as a non-terminating error, and no output is
                // produced.
                Console.WriteLine("failed to list LB Virtual Servers {0}", ex);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
