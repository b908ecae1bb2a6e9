/*
 * Keeps the controller's fault flags and error message in step with the result of a compute
 * inventory pass, and runs that pass in the background one at a time.
 * RaiseOrClearFault_CompInventory decides from its three optional strings which inventory faults
 * to raise or clear through SetClearFault, and it sets the shared vmmCtrlr_msftConfigErrMsg
 * through Set_msftConfigErrMsg. SyncComputeInventoryTask gates each SyncComputeInventory run on
 * autoReset, so a run cannot start until the one before it has finished. SyncComputeInventoryAbort
 * sends a heartbeat and logs how long a run lasted.
 */
using System;
using System.Text;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {    
        /// <summary>
        /// A null or empty argument counts as a clean result for that fault. For example, passing
        /// only duplicateMacInventory="aa" raises the duplicate MAC fault, clears the invalid
        /// object and zero MAC faults, and sets the message to "Duplicate MAC: aa ".
        /// </summary>
        public void RaiseOrClearFault_CompInventory(string invalidInventoryObjct = null,
                                                    string duplicateMacInventory = null,
                                                    string zeroMacInventory = null)
        {
            // Any exception is logged and swallowed, so callers never see a failure, and the
            // faults handled before the throw keep their new state.
            try
            {
                // The first builder collects the names of cleared faults and the second the names
                // of raised ones, only for the two log lines at the end.
                StringBuilder msftCfgIssueCleared = new StringBuilder();
                StringBuilder msftCfgIssueToReset = new StringBuilder();

                //aaa cert
                SetClearFault(ref msftCfgIssueCleared, "aaacert_invalid ",
                              ref vmmCtrlr_msftConfigIssues,
                              msftConfigIssue_aaacert_invalid,
                              false /*RaiseIfNotSet*/, true /*ClearOldState*/);

                //inventory failed
                SetClearFault(ref msftCfgIssueCleared, "inventory_failed ",
                              ref vmmCtrlr_msftConfigIssues,
                              msftConfigIssue_inventory_failed,
                              false /*RaiseIfNotSet*/, true /*ClearOldState*/);

                //Invalid or Duplicate in Inventory
                StringBuilder tempSB = new StringBuilder();
                // The message is rebuilt only when at least one problem is reported, and each
                // present problem adds its own text to tempSB.
                if (!String.IsNullOrEmpty(invalidInventoryObjct) ||
                    !String.IsNullOrEmpty(duplicateMacInventory) ||
                    !String.IsNullOrEmpty(zeroMacInventory))
                {

                    if (!String.IsNullOrEmpty(invalidInventoryObjct))
                    {
                        tempSB.AppendFormat("Duplicate OID: {0} ", invalidInventoryObjct);
                        SetClearFault(ref msftCfgIssueToReset, "invalid_object_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_invalid_object_in_inventory,
                                      true /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    }
                    else
                    {
                        SetClearFault(ref msftCfgIssueCleared, "invalid_object_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_invalid_object_in_inventory,
                                      false /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    }

                    if (!String.IsNullOrEmpty(duplicateMacInventory))
                    {
                        tempSB.AppendFormat("Duplicate MAC: {0} ", duplicateMacInventory);
                        SetClearFault(ref msftCfgIssueToReset, "duplicate_mac_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_duplicate_mac_in_inventory,
                                      true /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    }
                    else
                    {
                        SetClearFault(ref msftCfgIssueCleared, "duplicate_mac_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_duplicate_mac_in_inventory,
                                      false /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    }

                    if (!String.IsNullOrEmpty(zeroMacInventory))
                    {
                        tempSB.AppendFormat("ZeroMac Found: {0} ", zeroMacInventory);
                        SetClearFault(ref msftCfgIssueToReset, "zero_mac_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_zero_mac_in_inventory,
                                      true /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    }
                    else
                    {
                        SetClearFault(ref msftCfgIssueCleared, "zero_mac_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_zero_mac_in_inventory,
                                      false /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    }

                    // The text has no problem-free parts, because only the non-empty arguments
                    // appended to tempSB.
                    Set_msftConfigErrMsg(tempSB.ToString());
                }
                else
                {
                    // With all three inputs empty, every inventory fault is cleared.
                    SetClearFault(ref msftCfgIssueCleared, "invalid_object_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_invalid_object_in_inventory,
                                      false /*RaiseIfNotSet*/, true /*ClearOldState*/);

                    SetClearFault(ref msftCfgIssueCleared, "duplicate_mac_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_duplicate_mac_in_inventory,
                                      false /*RaiseIfNotSet*/, true /*ClearOldState*/);
                     SetClearFault(ref msftCfgIssueCleared, "zero_mac_in_inventory ",
                                      ref vmmCtrlr_msftConfigIssues,
                                      msftConfigIssue_zero_mac_in_inventory,
                                      false /*RaiseIfNotSet*/, true /*ClearOldState*/);
                    // The message is emptied directly rather than through Set_msftConfigErrMsg, so
                    // no change line is logged here. The summary log below still shows the result.
                    vmmCtrlr_msftConfigErrMsg = String.Empty;
                }

                if (!String.IsNullOrEmpty(msftCfgIssueCleared.ToString()))
                    Calranex.ACI.Utils.Logger.Logger.ELogWriteline("CLEARED OLD msftConfigIssue Faults: {0}, ErrorMsg {1}", msftCfgIssueCleared.ToString(), vmmCtrlr_msftConfigErrMsg);
                if (!String.IsNullOrEmpty(msftCfgIssueToReset.ToString()))
                    Calranex.ACI.Utils.Logger.Logger.ELogWriteline("RAISED NEW msftConfigIssue Faults: {0}, ErrorMsg {1}", msftCfgIssueToReset.ToString(), vmmCtrlr_msftConfigErrMsg);

                Calranex.ACI.Utils.Logger.Logger.Writeline("msftConfigIssue : {0}, ErrorMsg {1}", vmmCtrlr_msftConfigIssues, vmmCtrlr_msftConfigErrMsg);
            }
            catch (Exception e)
            {
                Calranex.ACI.Utils.Logger.Logger.ELogWriteline("Failed Exception MSG: {0}\n {1}", e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the stored message actually changed, ignoring case. remoteErroMsg
        /// must not be null, because its Length is read without a check.
        /// </summary>
        public bool Set_msftConfigErrMsg(string remoteErroMsg)
        {
            string oldErrMsg = vmmCtrlr_msftConfigErrMsg;
            // Messages longer than Remote_ErrMsg_MaxSize are cut to that many leading characters.
            // If the limit were 5, "Duplicate MAC: aa " would be stored as "Dupli".
            if (remoteErroMsg.Length > Remote_ErrMsg_MaxSize)
            {
                vmmCtrlr_msftConfigErrMsg = remoteErroMsg.Substring(0, Remote_ErrMsg_MaxSize);
            }
            else
            {
                vmmCtrlr_msftConfigErrMsg = remoteErroMsg;
            }
            // Because the comparison ignores case, a change in case alone still updates the field
            // but returns false and writes no log line.
            if (String.Compare(oldErrMsg, vmmCtrlr_msftConfigErrMsg, true) != 0)
            {
                Calranex.ACI.Utils.Logger.Logger.Writeline("msftConfigIssue : {0}, ErrorMsg {1}", vmmCtrlr_msftConfigIssues, vmmCtrlr_msftConfigErrMsg);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns at once without waiting, and the task is not kept.
        /// </summary>
        public void SyncComputeInventoryTask()
        {
            var inventoryTask = Task.Run(() =>
            {
                // Blocks this pool thread until the previous run has signalled, which keeps
                // inventory runs one at a time.
                autoReset.WaitOne();
                SyncComputeInventory();
            }
            ).ContinueWith(t => autoReset.Set());
        }
               

        public void SyncComputeInventoryAbort(string message, string ctrlrName, string domName,
                                              string rootContName, DateTime inventoryStartTime)
        {
            CheckAndSendHBToAPic(message);
            var inventoryEndTime = DateTime.Now;
            // Only the hours, minutes, seconds and milliseconds parts are logged, without zero
            // padding, so a run of 1h 2m 3.004s prints as 1:2:3:4 and whole days are dropped.
            var ts = inventoryEndTime - inventoryStartTime;
            Calranex.ACI.Utils.Logger.Logger.Writeline("SyncComputeInventory took (hh:mm:ss:ms) {0}:{1}:{2}:{3} for Ctrlr: {4} Dom: {5} Cloud: {6}",
                                      ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds, ctrlrName, domName, rootContName);        
        }
    }
}
