/*
 * Applies a contract entry for a subscription. The protocol is first normalized through
 * ACIClient.GetApicProtocol. Unless the source network is "external", both named endpoint groups
 * must exist and share a BD; otherwise the cmdlet returns without sending anything. For entries
 * marked "deleted", "unspecified" ports are blanked, and a missing name is built from the
 * networks, protocol and ports; for any other status the name is cleared. The entry is then sent
 * with UpdateContractEntry and awaited.
 */
using System;
using System.Collections.Generic;
using Calranex.ACI.WAP.ApiClient;
using System.Management.Automation;
using Calranex.ACI.WAP.Contracts.DataContracts;
using Calranex.ACI.WAP.ApiClient.DataContracts;

namespace Calranex.ACI.WAP.Powershell
{
    [Cmdlet(VerbsCommon.Set, "ACIWAPStatelessFirewall")]
    public class SetContract : PSCmdlet
    {
        string subscriptionId;
        ACIContractEntry contract;
        
        [Parameter(Mandatory = true)]
        public string SubscriptionId
        {
            get { return subscriptionId; }
            set { subscriptionId = value; }
        }

        [Parameter(Mandatory = true)]
        public ACIContractEntry Contract
        {
            get { return contract; }
            set { contract = value; }
        }

        protected override void ProcessRecord()
        {
            ACIClient c = TenantUtils.GetSessionAciClient(this);
            try
            {
                contract.Protocol = ACIClient.GetApicProtocol(contract.Protocol);

                // Validate the networks specified are either external or in the same subnet
                List<EndPointGroup> existingEpgs = c.GetEndpointGroupsInfo(subscriptionId).Result;
                // The comparison ignores case. When FromEpgName is "external", neither group is
                // looked up, not even ToEpgName.
                if (string.Compare(contract.FromEpgName, "external", true) != 0)
                {
                    EndPointGroup fromEpg = null, toEpg = null;
                    // Works as a flag, so both lookups run and each missing name gets its own
                    // error before the method returns.
                    int error = 0;
                    try
                    {
                        // Find matches Name exactly and case-sensitively, and returns the first
                        // match or null.
                        fromEpg = existingEpgs.Find(x => x.Name == contract.FromEpgName);
                        if (fromEpg == null)
                        {
                            // Thrown only to be caught just below, turning a missing group into an
                            // ErrorRecord that names it as the target.
                            throw new ArgumentException("From network does not exist", "FromEpgName: " + contract.FromEpgName);
                        }
                    }
                    catch (ArgumentException e)
                    {
                        string ex = "From network " + contract.FromEpgName + " does not exist";
                        WriteError(new ErrorRecord(e, ex, ErrorCategory.InvalidArgument, contract.FromEpgName));
                        error = 1;
                    }

                    try
                    {
                        toEpg = existingEpgs.Find(x => x.Name == contract.ToEpgName);
                        if (toEpg == null)
                        {
                            // Same pattern as the source lookup, so a missing destination is
                            // reported even if the source was also missing.
                            throw new ArgumentException("To network does not exist", "ToEpgName: " + contract.ToEpgName);
                        }
                    }
                    catch (ArgumentException e)
                    {
                        string ex = "To network " + contract.ToEpgName + " does not exist";
                        WriteError(new ErrorRecord(e, ex, ErrorCategory.InvalidArgument, contract.ToEpgName));
                        error = 1;
                    }

                    if (error == 1)
                        return;

                    // For example, BDName "bd1" against "bd2" prints the message and returns: no
                    // request is sent and no ErrorRecord is written.
                    if (fromEpg.BDName.ToString() != toEpg.BDName.ToString())
                    {
                        var msg = string.Format("Failed to apply contract. Networks must be in the same subnet.");
                        Console.WriteLine(msg);
                        return;
                    }
                }

                // The status check ignores case; a null EntryStatus does not compare equal and
                // falls into the else branch.
                if (string.Compare(contract.EntryStatus, "deleted", true) == 0)
                {
                    // "unspecified" in any casing becomes empty, so it adds nothing to a generated
                    // name.
                    if (string.Compare(contract.dToPort, "unspecified", true) == 0)
                        contract.dToPort = "";
                    if (string.Compare(contract.dFromPort , "unspecified", true) == 0)
                        contract.dFromPort = "";

                    // A name supplied by the caller is kept as is for deleted entries.
                    if (string.IsNullOrEmpty(contract.Name))
                    {
                        if (string.Compare(contract.FromEpgName, "external", true) == 0)
                        {
                            // No separators are used; for example, ToEpgName "web", protocol "tcp"
                            // and ports "80" and "443" give "L3webtcp80443".
                            contract.Name = L3ExtPrefix + contract.ToEpgName + contract.Protocol + contract.dFromPort + contract.dToPort;
                        }

                        else
                        {
                            // For example, "app", "db", "tcp", "3306", "3306" give
                            // "app_db_tcp_3306_3306"; if both ports were "unspecified", the name
                            // is "app_db_tcp__".
                            contract.Name = contract.FromEpgName + "_" + contract.ToEpgName + "_" + contract.Protocol + "_" +
                                contract.dFromPort + "_" + contract.dToPort;
                        }
                    }
                }

                else
                {
                    // For any status other than "deleted", the name is emptied even if the caller
                    // supplied one.
                    contract.Name = "";
                }

                // Blocks until the update completes; a faulted task is reported by the catch below
                // with an id from the client.
                c.UpdateContractEntry(subscriptionId, contract).Wait();
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to list contracts {0}", e);
                string errorId = c.GetPSCmdLetErrorId(e);
                WriteError(new ErrorRecord(e, errorId, ErrorCategory.InvalidResult, null));
            }
        }

        /// <summary>
        /// Prefix used only for names generated when the source is "external".
        /// </summary>
        static string L3ExtPrefix = "L3";
    }
}
