/*
 * Removes a NAT rule from an endpoint group. ProcessRecord overwrites the rule's tenant,
 * application and EPG names with those of EndpointGroup. It then calls RemoveEPGNATRuleAsync with
 * the EPG's subscription id and waits for it.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Remove, "ACIWAPSvcNATRule")]
    public class RemoveSvcNATRule : PSCmdlet
    {
        private EndPointGroup epgData;
        private EPG_NAT_Rule epgNatRuleData;

        [Parameter(Mandatory = true)]
        public EndPointGroup EndpointGroup
        {
            get { return epgData; }
            set { epgData = value; }
        }

        [Parameter(Mandatory = true)]
        public EPG_NAT_Rule NATRule
        {
            get { return epgNatRuleData; }
            set { epgNatRuleData = value; }
        }

        /// <summary>
        /// ProcessRecord method.
        /// </summary>
        protected override void ProcessRecord()
        {
            ACIClient client = TenantUtils.GetSessionAciClient(this);
            try
            {
                // Overwriting these fields ties the removal to this EPG, even if NATRule was built
                // with other names.
                epgNatRuleData.Tenant = this.epgData.TenantName;
                epgNatRuleData.App = this.epgData.ApName;
                epgNatRuleData.Epg = this.epgData.Name;

                // Wait blocks for completion and nothing is written on success. A failure is
                // caught below as a non-terminating error whose id comes from the client.
                client.RemoveEPGNATRuleAsync(this.epgData.SubscriptionId, this.epgNatRuleData).Wait();
            }
            catch (Exception ex)
            {
                Console.WriteLine("failed to Remove NAT Rule {0}", ex);
                string errId = client.GetPSCmdLetErrorId(ex);
                WriteError(new ErrorRecord(ex, errId, ErrorCategory.InvalidResult, null));
            }
        }
    }
}
