/*
 * Provides admin cmdlets that read and update VLAN namespaces. Both use the ACI client stored in
 * the session, fetched with AdminUtils rather than TenantUtils. The getter writes each namespace
 * to the pipeline separately; the setter sends one VlanNsUpdate and outputs nothing. Both block on
 * the async call and turn any failure inside the try into a console message plus a non-terminating
 * error record.
 */
using System;
using System.Management.Automation;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Get, "ACIWAPVlanNamespace")]
    public class GetVlanNamespace : PSCmdlet 
    {
        protected override void ProcessRecord()
        {
            var client = AdminUtils.GetSessionAciClient(this);
            try
            {
                var vlanNs = client.GetVlanNsAsync().Result;
                // The true argument writes each namespace as its own pipeline object.
                WriteObject(vlanNs,true);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list VLAN Namespace {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }
    }

    [Cmdlet(VerbsCommon.Set, "ACIWAPVlanNamespace")]
    public class SetVlanNamespace : PSCmdlet 
    {
        private VlanNsUpdate vlanns;
        [Parameter(Mandatory=true)]
        public VlanNsUpdate VlanNamespace
        {
            get { return vlanns; }
            set { vlanns = value; }
        }
     
        protected override void ProcessRecord()
        {
            // Called before the try, so anything it throws is not caught below.
            var client = AdminUtils.GetSessionAciClient(this);
            try
            {
                // Wait surfaces a server error as an AggregateException, which the catch reports.
                client.UpdateVlanNsAsync(vlanns).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("failed to update vlan namespace {0}", e);
                var errorId = client.GetPSCmdLetErrorId(e);
                base.WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }        
        }
    }
}
