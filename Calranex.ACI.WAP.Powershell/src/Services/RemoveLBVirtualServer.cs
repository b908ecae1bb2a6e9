/*
 * Removes a load-balancer virtual server from an endpoint group. ProcessRecord overwrites the
 * tenant, application and EPG names on VirtualServer with those of EndpointGroup. It then passes
 * the object with the EPG's subscription id to RemoveEPGLBVirtualServerAsync and waits.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Remove, "ACIWAPSvcLBVirtualServer")]
    public class RemoveLBVirtualServer : PSCmdlet
    {
        private EndPointGroup epgData;
        private LBConfiguration epglbVServerData;

        [Parameter(Mandatory = true)]
        public EndPointGroup EndpointGroup
        {
            get { return epgData; }
            set { epgData = value; }
        }

        [Parameter(Mandatory = true)]
        public LBConfiguration VirtualServer
        {
            get { return epglbVServerData; }
            set { epglbVServerData = value; }
        }

        /// <summary>
        /// ProcessRecord method.
        /// </summary>
        protected override void ProcessRecord()
        {
            // Fetched outside the try, so a failure to get the session client is not turned into
            // an error record.
            ACIClient client = TenantUtils.GetSessionAciClient(this);
            try
            {
                // The removal always targets the given EndpointGroup, whatever names VirtualServer
                // carried before.
                epglbVServerData.TenantName = this.epgData.TenantName;
                epglbVServerData.ApName = this.epgData.ApName;
                epglbVServerData.EpgName = this.epgData.Name;

                // Wait blocks until removal finishes and nothing is output. Faults arrive wrapped
                // in an AggregateException and become non-terminating errors below.
                client.RemoveEPGLBVirtualServerAsync(this.epgData.SubscriptionId, this.epglbVServerData).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed to Remove LB Virtual Server {0}", ex);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
