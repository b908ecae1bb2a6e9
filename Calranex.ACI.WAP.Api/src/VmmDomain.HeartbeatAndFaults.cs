/*
 * Keeps one VMM domain in step with the APIC and SCVMM. It clears the tenant cache before each
 * sweep, looks up an EPG's bridge domain on the APIC, and posts a "deleted" controller record. It
 * paces heartbeats, LACP reconciliation and dynamic-VLAN setup by elapsed time, and turns SCVMM
 * custom properties into label definition and label value objects. Duplicate and zero-MAC
 * detection works through seen-sets and string builders supplied by the caller. Config-issue
 * faults are bits in vmmCtrlr_msftConfigIssues: SetClearFault flips them, and
 * RaiseOrClearFault_PostFailed uses it after a failed APIC post, such as the one in
 * DeleteCompCtrlr.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management.Automation;
using System.Text;
using System.Web.Http;
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.Api.Controllers;
using Calranex.ACI.WAP.Contracts;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.SystemCenter.VirtualMachineManager.Remoting;
using Microsoft.VirtualManager.Remoting;
using Calranex.ACI.vLeaf.Contracts;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// To cleanup Tenant cache for next sweep
        /// </summary>
        /// <returns>true on success</returns>
        public Boolean CleanupTenantsCache()
        {
            // Stays false unless Clear completes, so any exception caught below reports failure to
            // the caller.
            Boolean ret = false;
            try
            {
                // Empties the whole tenant cache, so the next sweep rebuilds it from scratch.
                CurrentTenants.Clear();
                ret = true;
                Logger.Writeline("CleanupTenantCache() for vmmDomain Name : {0}", GetVmmDomName());
            }
            catch (ApplicationException ae)
            {
                // ApplicationException is caught before the general Exception so its log line can
                // be told apart; both paths return false.
                Logger.Writeline("Failed to CleanupTenantsCache() VMMdomainName {0} ApplicationException Message : {1}\n Details: {2}", GetVmmDomName(), ae.Message, ae.ToString());
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to CleanupTenantsCache() VmmDomainName {0} Message : {1}\n Details: {2}", GetVmmDomName(), ex.Message, ex.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Function to retrieve the BD name/BD tenant from APIC
        /// </summary>
        /// <param name="apicTenantName"></param>
        /// <param name="apName"></param>
        /// <param name="epgName"></param>
        /// <param name="bdName"></param>
        /// <param name="bdTenant"></param>
        /// <param name="epgType"></param>
        private static void GetBDNameFromApic(string apicTenantName, string apName, string epgName, out string bdName, out string bdTenant, out WAPACIEPGType epgType)
        {
            bdTenant = string.Empty;
            bdName = string.Empty;
            epgType = WAPACIEPGType.None;
            // The query targets the EPG's bridge-domain relation object; tenant "T", profile "A"
            // and EPG "E" give "uni/tn-T/ap-A/epg-E/rsbd".
            string dn = "uni/tn-" + apicTenantName + "/ap-" + apName + "/epg-" + epgName + "/rsbd";
            imdata queryEpgBdRelResponse = ApicClient.GetApicMoByDn(dn);
            // With no items the outputs keep their empty values and epgType stays None, which
            // GetBDName treats as not found.
            if (queryEpgBdRelResponse.Items != null)
            {
                // Each item overwrites the outputs, so if the APIC returns several relations, the
                // last one decides the result.
                foreach (var bdRel in queryEpgBdRelResponse.Items)
                {
                    // Splits the relation's target DN into the BD's tenant and name; the item is
                    // assumed to be an fvRsBd, or the cast throws.
                    Utils.ParseRsBdDn(((imdataFvRsBd)bdRel).tDn, out bdTenant, out bdName);
                    // Classification order matters: any tenant other than "common" wins first,
                    // then within "common" a BD not named "default", and only "common"/"default"
                    // gives the default-BD type.
                    if (bdTenant != "common")
                    {
                        epgType = WAPACIEPGType.EPGWithBDInUserTenant;
                    }
                    else if (bdName != "default")
                    {
                        epgType = WAPACIEPGType.EPGWithNonDefaultBDInCommonTenant;
                    }
                    else
                    {
                        epgType = WAPACIEPGType.EPGWithDefaultBDInCommonTenant;
                    }
                    Logger.Writeline("For APIC Tenant {0}, epg {1} the BD tenant is {2}, BD Name is {3}, of epgType:{4}", apicTenantName, epgName, bdTenant, bdName, epgType);
                }
            }
        }



        /// <summary>
        /// To get and update endpointGroup BD/Tenant and epgType info
        /// </summary>
        /// <param name="apicTenantName">APIC Tenant name</param>
        /// <param name="apName">applicationProfile name</param>
        /// <param name="epgName">endPointGroup name</param>
        /// <param name="epgType">output param type of EPG</param>
        /// <returns>bool</returns>
        private Boolean GetBDName(string apicTenantName, string apName, string epgName, 
                                    out string bdName, out string bdTenant, out WAPACIEPGType epgType)
        {
            bdTenant = string.Empty;
            bdName = string.Empty;
            epgType = WAPACIEPGType.None;

            // The APIC lookup overwrites all three outputs; the initial values above only satisfy
            // the out-parameter rule.
            GetBDNameFromApic(apicTenantName, apName, epgName, out bdName, out bdTenant, out epgType);
            // None is the only failure signal: the APIC lookup sets a type whenever it finds a
            // relation.
            if (epgType == WAPACIEPGType.None)
            {
                Logger.Writeline("Failed to find EPG {0} BD from APIC", apicTenantName + "-" + epgName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// To get and update endpointGroup BD/Tenant and epgType info
        /// </summary>
        /// <param name="apicTenantName">APIC Tenant name</param>
        /// <param name="apName">applicationProfile name</param>
        /// <param name="epgName">endPointGroup name</param>
        /// <param name="epgType">output param type of EPG</param>
        /// <returns>bool</returns>
        public Boolean GetAndUpdateEndpointGroupType(string apicTenantName, string apName, string epgName, out WAPACIEPGType epgType, out String bdName, out string bdTenant)
        {
            bdName = String.Empty;
            bdTenant = String.Empty;
            epgType = WAPACIEPGType.None;

            WAPACIEPGType myEpgtType = WAPACIEPGType.None;
            // Delegates to the overload with the other out-parameter order and copies the type
            // back, so both overloads give the same result.
            Boolean result = GetAndUpdateEndpointGroupType(apicTenantName, apName, epgName, out bdName, out bdTenant, out myEpgtType);
            epgType = myEpgtType;
            return result;
        }
        public Boolean GetAndUpdateEndpointGroupType(string apicTenantName, string apName, string epgName, out string bdName, out string bdTenant, out WAPACIEPGType epgType)
        {
            bdName = String.Empty;
            epgType = WAPACIEPGType.None;
            Boolean result = false;
            bdTenant = String.Empty;

            //-------------------------------------
            // BD Tenant and type
            //-------------------------------------
            result = GetBDName(apicTenantName, apName, epgName, out bdName, out bdTenant, out epgType);

            return result;
        }

        /// <summary>
        /// Cleanup/Decommission VmmDomain Controller on user delete from Config, Called explicitly
        /// after the cleanup of Controllerr from APIC by the caller of this function 
        /// </summary>
        /// <returns>retrun status of the decommissioning</returns>
        public Boolean DeleteCompCtrlr()
        {
            // Set to true only after the APIC accepts the post; every failure path leaves it
            // false.
            Boolean retVal = false;
            compCtrlr ctrlrReq = new compCtrlr();
            try
            {
                // A status of "deleted" on the controller object is what this post relies on to
                // remove the controller; the other fields identify which one.
                ctrlrReq.status = "deleted";
                ctrlrReq.name = VmmCtrlrName;
                ctrlrReq.domName = Name;
                // The controller DN is built from the domain and controller names; domain "D1" and
                // controller "C1" give "comp/prov-Microsoft/ctrlr-[D1]-C1".
                ctrlrReq.dn = "comp/prov-Microsoft/ctrlr-[" + ctrlrReq.domName + "]-" + ctrlrReq.name;
                ctrlrReq.rootContName = CloudName;
                ctrlrReq.operSt = "online";
                ctrlrReq.vendor = "Microsoft";
                ctrlrReq.scope = "MicrosoftSCVMM";

                Logger.Writeline("Deleteing Ctrlr: {0} Dom: {1} Cloud: {2}", ctrlrReq.name, ctrlrReq.domName, ctrlrReq.rootContName);

                // The SCVMM server query has its own try, so if it fails the delete is still
                // posted, just without host, model, revision and serial fields.
                try
                {
                    ServerConnection sc = Proxy.GetVMMServerInfo();
                    ctrlrReq.hostOrIp = sc.FQDN;
                    ctrlrReq.model = "Microsoft System Center VMM Version:" + sc.ProductVersion;
                    ctrlrReq.rev = sc.ProductVersion;
                    ctrlrReq.ser= sc.ProductID.ToString();
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Dom: {0}, VMM Server info query failed: {1}", Name, ex.ToString());
                }

                try
                {
                    // Hypervisors, VMs, switch nodes and label definitions are sent as empty
                    // arrays rather than left unset.
                    ctrlrReq.hvsLNode = new List<compCtrlrHvsLNode>().ToArray();
                    ctrlrReq.compHv = new List<compCtrlrCompHv>().ToArray();
                    ctrlrReq.compVm = new List<compCtrlrCompVm>().ToArray();
                    ctrlrReq.compLabelDef = new List<compCtrlrCompLabelDef>().ToArray();
                    ApicClient.CompProvUpdate(ctrlrReq);
                    // Runs only after a successful post, clearing the inventory-related fault
                    // state.
                    RaiseOrClearFault_CompInventory(null, null, null);
                    retVal = true;
                }
                catch (HttpResponseException hre)
                {
                    // The HTTP reason phrase becomes the stored fault message; if the response or
                    // phrase is missing, an empty string is passed instead.
                    string reasonString = hre.Response != null && !string.IsNullOrEmpty(hre.Response.ReasonPhrase) ?  hre.Response.ReasonPhrase : "";

                    Logger.Writeline("CompProvUpdate failed with {0} HttpResponseException MSG {1} Response {2} \n Details: {3}", Name, hre.Message, reasonString, hre.ToString());
                    RaiseOrClearFault_PostFailed(reasonString);
                }
                catch (Exception ex)
                {
                    Logger.Writeline("CompProvUpdate failed with {0} : exception MSG {1} \n Details: {2}", Name, ex.Message, ex.ToString());
                    var innerExceptionString = "";
                    // For other exceptions the fault message comes from GetInnerExceptionMsg, so
                    // the innermost cause is the one recorded.
                    string retString = GetInnerExceptionMsg(ex, ref innerExceptionString);
                    RaiseOrClearFault_PostFailed(retString);
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers building the request; a failure there returns false
                // without touching faults.
                Logger.Writeline("DeleteCompCtrlr: Dom: {0} Exception: Msg {1}, Details: \n {2}", Name, ex.Message, ex.ToString());
            }

            return retVal;
        }


        /// <summary>
        /// Sends at most one heartbeat per call, and only when the timing rules below allow it; the
        /// caller supplies a label that is logged and also gates standalone mode.
        /// </summary>
        public void CheckAndSendHBToAPic(string processing)
        {
            // In standalone-VMM-only mode, only the caller passing exactly "ProcessVmmDomHBSend"
            // may send; String.Compare here is case-sensitive, so other callers return at once.
            if (PoliciesController.StandaloneVMMOnly && String.Compare(processing, "ProcessVmmDomHBSend") != 0)
            {
                return;
            }
            //------------------------------------------------------------
            // Do not send HB, if the domain is queued for pending deletion
            //------------------------------------------------------------
            if (PendingCleanup)
            {
                return;
            }
            // Three cases send a heartbeat: none sent yet (start time is MinValue); fewer than
            // three heartbeats counted and a quarter of MAX_HB_GAP has passed; or the full gap has
            // passed. With a 60-second gap, 15 seconds are enough while HBCount is below 3.
            DateTime curTime = DateTime.Now;
            if (CtrlrHBStartTime == DateTime.MinValue || ((HBCount < 3) && (curTime - CtrlrHBStartTime).TotalSeconds >= (MAX_HB_GAP/4)) ||
                    (curTime - CtrlrHBStartTime).TotalSeconds >= MAX_HB_GAP)
            {
                Logger.Writeline("Sending HB {0}: {1}",Name,processing);
                // The timestamp is reset only after updateAgentHealth returns, so if it throws,
                // the next call tries again straight away.
                updateAgentHealth();
                CtrlrHBStartTime = DateTime.Now;
            }
        }
        /// <summary>
        /// Reconciles LACP mode once per MAX_HB_GAP, measured from ReconcileLacpModeStartTime, with
        /// the APIC's setting as the target.
        /// </summary>
        public void CheckAndReconcileLacpMode()
        {
            DateTime curTime = DateTime.Now;
            if ((curTime - ReconcileLacpModeStartTime).TotalSeconds >= MAX_HB_GAP)
            {
                // An exception from this APIC query or from the port-profile query is not caught
                // here, so the start time stays as it was and the check repeats on the next call.
                SCVMMLacpMode apicLacpMode = ApicClient.GetLACPMode(Name, CtlrlrName);
                string PortProfile = uplinkPortProfileName;
                // Starts as the APIC value so that, if the uplink port profile is not found, SCVMM
                // is taken to agree with the APIC.
                SCVMMLacpMode updateLacpModeTo = apicLacpMode;

                NativeUplinkPortProfile nativeUplinkPortProfile;
                nativeUplinkPortProfile = Proxy.GetUplinkPortProfile(PortProfile);
                if (nativeUplinkPortProfile != null)
                {
                    // SCVMM's current mode is derived from the profile's team mode: LACP teaming
                    // means Enable, any other teaming mode means Disable.
                    if (nativeUplinkPortProfile.LBFOTeamMode == NetworkAdapterLBFOTeamMode.Lacp)
                    {
                        updateLacpModeTo = SCVMMLacpMode.Enable;
                    }
                    else
                    {
                        updateLacpModeTo = SCVMMLacpMode.Disable;
                    }
                }
                // The push happens when the APIC differs from the cached mode, or the cache
                // differs from SCVMM; if all three agree, nothing is sent.
                if (((apicLacpMode != LacpModeEnabled) || (LacpModeEnabled != updateLacpModeTo)))
                { 
                    try
                    {
                        Logger.Writeline("vmmDomain {0} : APIC LACPMode returned {1} cached {2}, SCVMM has {3}",Name, apicLacpMode, LacpModeEnabled.ToString(), updateLacpModeTo.ToString());
                        Logger.Writeline("vmmDomain {0} : Updating LACPMode from {1} to {2} on SCVMM", Name, updateLacpModeTo.ToString(), apicLacpMode.ToString());
                        // Rewrites the default uplink port profile with the APIC's mode, so SCVMM
                        // is made to follow the APIC.
                        Proxy.AddDefaultUplinkPortProfile(PortProfile, apicLacpMode);
                    
                        // The cache changes only after SCVMM accepts the update, so a failed push
                        // is retried on the next interval.
                        LacpModeEnabled = apicLacpMode;
                    }
                    catch (Exception ex)
                    {
                        Logger.Writeline("vmmDomain {0} : Updating LACPMode from {1} to {2} failed on SCVMM. Exception MSG: {3}, \n details {4}", Name, updateLacpModeTo, apicLacpMode.ToString(), ex.Message, ex.ToString());
                    }
                }
                    
                // Reset even when the push failed, so the next attempt waits a full MAX_HB_GAP.
                ReconcileLacpModeStartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Applies the dynamic-VLAN-on-vNIC setting to the named logical network at most once per
        /// MAX_HB_GAP.
        /// </summary>
        public void SetLogicalNetworkDyanimicVlanOnVnic(string logicalNetworkName)
        {
            DateTime curTime = DateTime.Now;
            if ((curTime - SetAllowDynamicVlanOnVnicModeStartTime).TotalSeconds >= MAX_HB_GAP)
            {
                try
                {
                    Proxy.SetLogicalNetworkDyanimicVlanOnVnic(logicalNetworkName);
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Unable to Configure Logical Network for Dynamic Vlan On Vnic: Message {0}", ex.Message);
                }
                // Reset whether or not the call succeeded; failures are only logged, and the next
                // try waits a full interval.
                SetAllowDynamicVlanOnVnicModeStartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Fills two caller-owned dictionaries: label definitions keyed by custom property GUID
        /// string, and label values grouped by the owning VM's object ID. It returns false only if
        /// an exception stops the loop.
        /// </summary>
        public Boolean GetVMCustomProperty(string Ctrlrdn, ConcurrentDictionary<string, compCtrlrCompLabelDef> compLabelDefs, ConcurrentDictionary<Guid,List<compCtrlrCompVmCompLabelVal>> VmCustomPropertyValue)
        {
            try
            {
                var queryValues = Proxy.GetCustomPropertyValue();
                // No query result is treated as success with nothing to add, leaving both
                // dictionaries untouched.
                if (queryValues == null)
                {
                    return true;
                }
                // Local per-call set, so each custom property gets at most one label definition
                // built during this call, however many VMs carry it.
                HashSet<Guid> labelDefSet = new HashSet<Guid>();
                foreach (PSObject ret in queryValues)
                {
                    // If an item's base object is not a CustomPropertyValue, this yields null, the
                    // next line throws, and the catch returns false with any entries added so far
                    // still in place.
                    CustomPropertyValue customPropertyValue = ret.BaseObject as CustomPropertyValue;
                    //--------------------------------------------------------------
                    // If this this the first Label val for this property, save LabelDef.
                    //---------------------------------------------------------------
                    if (!labelDefSet.Contains(customPropertyValue.CustomPropertyID))
                    {
                        labelDefSet.Add(customPropertyValue.CustomPropertyID);
                        compCtrlrCompLabelDef compLabelDef = new compCtrlrCompLabelDef();
                        // "deleteNonPresent" is set on both definitions and values, so the APIC is
                        // asked to remove children that are not in this post.
                        compLabelDef.childAction = "deleteNonPresent";
                        compLabelDef.guid = customPropertyValue.CustomPropertyID.ToString();
                        compLabelDef.oid = compLabelDef.guid;
                        // Definition DN is the controller DN plus "/lbldef-" plus the property
                        // GUID; the value's compRsDef below builds the same string to point back
                        // here.
                        compLabelDef.dn = Ctrlrdn + "/lbldef-" + compLabelDef.oid;
                        //SCVMM return some label names and values in double bytes and other special character forms like ??? , encode them to english 
                        compLabelDef.name = Logger.GetEnglishString(customPropertyValue.Name, loggerPrintMode: false, uniqueObjectId: compLabelDef.guid);
                        Logger.Writeline(" CustomProperty lblDef PropertyId/oid {0} Name {1} Value {2} ID {3}", compLabelDef.oid, customPropertyValue.Name,
                            customPropertyValue.Value, customPropertyValue.ID.ToString());
                        // TryAdd leaves an existing entry alone, so a definition stored by an
                        // earlier call is kept.
                        compLabelDefs.TryAdd(compLabelDef.guid, compLabelDef);
                    }

                    List<compCtrlrCompVmCompLabelVal> list;
                    // Gets or creates the VM's value list; a new list is stored before values are
                    // added, so later items for the same VM go to the same list.
                    if (!VmCustomPropertyValue.TryGetValue(customPropertyValue.ObjectID, out list))
                    {
                        list = new List<compCtrlrCompVmCompLabelVal>();
                        VmCustomPropertyValue.TryAdd(customPropertyValue.ObjectID, list);
                    }
                    var compLabelVal = new compCtrlrCompVmCompLabelVal();
                    compLabelVal.childAction = "deleteNonPresent";
                    compLabelVal.guid = customPropertyValue.ID.ToString();
                    compLabelVal.oid = compLabelVal.guid;
                    // Value DN nests under the VM: controller DN + "/vm-" + VM object ID +
                    // "/lblval-" + value ID.
                    compLabelVal.dn = Ctrlrdn + "/vm-" + customPropertyValue.ObjectID.ToString() + "/lblval-" + compLabelVal.oid;
                    compLabelVal.name = Logger.GetEnglishString(customPropertyValue.Name, loggerPrintMode: false, uniqueObjectId: compLabelVal.guid);
                    compLabelVal.value = Logger.GetEnglishString(customPropertyValue.Value, loggerPrintMode: false, uniqueObjectId: compLabelVal.guid);
                    var compRsDef = new compCtrlrCompVmCompLabelValCompRsDef();
                    // Links the value to its definition by the definition's DN, built the same way
                    // as in the definition block above.
                    compRsDef.tDn = Ctrlrdn + "/lbldef-" + customPropertyValue.CustomPropertyID.ToString();
                    compLabelVal.compRsDef = new compCtrlrCompVmCompLabelValCompRsDef[] { compRsDef };
                    list.Add(compLabelVal);
                    Logger.Writeline(" CustomProperty lblVal oid {0} Name {1} Value {2} PropertyId {3} VM_Oid {4}", compLabelVal.oid, customPropertyValue.Name,
                        customPropertyValue.Value, customPropertyValue.CustomPropertyID.ToString(), customPropertyValue.ObjectID.ToString());
                }
            }
            catch (Exception ex5)
            {
                Logger.Writeline("Ctrlr Custom Property Def failed: {0}", ex5.ToString());
                return false;
            }

            return true;
        }

        /// <returns>Formatted mac in xx:xx:xx:xx:xx:xx format</returns>
        public static string GetMacFormatString(string in_mac)
        {
            // Strips any colons, then inserts five colons at positions 2, 5, 8, 11 and 14;
            // "aabbccddeeff" becomes "aa:bb:cc:dd:ee:ff", and "aa:bb:cc:dd:ee:ff" comes back
            // unchanged.
            string mac = in_mac.Replace(":", "");
            int position = 2;
            for (var i = 0; i < 5; i++)
            {
                mac = mac.Insert(position, ":");
                position += 3;
            }
            return mac;
        }

        /// <param name="hashMap">The Hashmap to check for existence of this OID/mac, If not found, then adds it</param>
        /// <param name="faultString">If a duplication is found, build a Stringbuilder for the fault</param>
        /// <param name="zeroMacFault">In case of compNIcs with Zeromacs, build a Stringbuilder for the fault</param>
        /// <param name="hv">This param is optional, passed by caller only to contextualize Log/Faults</param>
        /// <param name="Vm">This param is optional,passed by caller only to contextualize Log/Faults</param>
        /// <returns>true if a duplication is found</returns>
        public static Boolean CheckMoDuplication(object mo, string moType, ConcurrentDictionary<string, byte> hashMap, 
            ref StringBuilder faultString, ref StringBuilder zeroMacFault , 
            compCtrlrCompHv hv = null, compCtrlrCompVm Vm = null)
        {
            // Returns true only when the object's MAC or OID is already in hashMap. A first
            // sighting is recorded and returns false, and a null object or an unknown moType
            // returns false with no change.
            Boolean retCode = false;
            if (mo == null)
            {
                return retCode;
            }
            //-----------------------------------
            // for the faults string to be logged in a meaningful way and built uniquely
            // for each kind of moType
            //-----------------------------------
            string across = String.Empty; ;
            // Each moType fixes which key is checked (MAC for NICs and vNICs, OID otherwise) and
            // the prefix used in logs and fault text. Duplicate scope comes from the hashMap the
            // caller passes, which may be shared across hosts or kept per host or controller.
            switch (moType)
            {
                case "CompHvCompHpNic":
                case "CompHvCompHpNicPerHv":
                    var compHpNic = mo as compCtrlrCompHvCompHpNic;
                    // Only "CompHvCompHpNic" gets the "Across " prefix, so the zero-MAC check
                    // below runs only for "CompHvCompHpNicPerHv"; each zero-MAC host NIC is
                    // reported once per host, not once for every cross-host pass.
                    if (String.Equals(moType, "CompHvCompHpNic", StringComparison.OrdinalIgnoreCase))
                    {
                        across = "Across ";
                    }
                    if (String.IsNullOrEmpty(across) && String.Equals(compHpNic.mac.ToString(), zeroMac, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Writeline("SCVMM Side HV Hosts, Found ZeroMac HVName {0} compHpNic MAC {1} O {2} Descr {3} displayName {4} ",
                            hv != null ? hv.name : "", compHpNic.mac, compHpNic.oid, compHpNic.descr, compHpNic.displayName);
                        zeroMacFault.AppendFormat("CompHpNic: HV Host {0} NIC Name {1} MAC {2} displayName {3}. ",
                            hv != null ? hv.name : "", compHpNic.name, compHpNic.mac, compHpNic.displayName);
                    }
                    // A zero MAC is still checked for duplicates, so two zero-MAC NICs in the same
                    // map count both as zero-MAC and as duplicates.
                    if (hashMap.ContainsKey(compHpNic.mac))
                    {
                        Logger.Writeline("SCVMM Side {0}HV Hosts, Found Duplicate compHpNic MAC {1} O {2} Descr {3} displayName {4} HVName {5}",
                             across, compHpNic.mac, compHpNic.oid, compHpNic.descr, compHpNic.displayName, hv != null ? hv.name : "");
                        faultString.AppendFormat("CompHpNic {0}HV: Host {1} NIC Name {2} MAC {3} displayName {4}. ",
                                        across, hv != null ? hv.name : "", compHpNic.name, compHpNic.mac, compHpNic.displayName);
                        retCode = true;
                    }
                    else
                    {
                        hashMap.TryAdd(compHpNic.mac, 1);
                    }
                    break;
                case "CompMgmtNic":
                case "CompMgmtNicPerCtrlr":
                    var mgmtNic = mo as compCtrlrCompHvCompMgmtNic;
                    // Here the prefix marks the per-controller variant, and the zero-MAC check
                    // runs for both management NIC variants.
                    if (String.Equals(moType, "CompMgmtNicPerCtrlr", StringComparison.OrdinalIgnoreCase))
                    {
                        across = "Across ";
                    }
                    if (String.Equals(mgmtNic.mac.ToString(), zeroMac, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Writeline("SCVMM Side HV Hosts, Found ZeroMac mgmtNic MAC {0} name {1} Ip {2} displayName {3} HVName {4}",
                            mgmtNic.mac, mgmtNic.name, mgmtNic.ip, mgmtNic.displayName, hv != null ? hv.name : "");
                        zeroMacFault.AppendFormat("compMgmtNic: HV Host {0} NIC Name {1} MAC {2} displayName {3}. ",
                            hv != null ? hv.name : "", mgmtNic.name, mgmtNic.mac, mgmtNic.displayName);
                    }
                    if (hashMap.ContainsKey(mgmtNic.mac))
                    {
                        Logger.Writeline("SCVMM Side {0}HV Hosts, Found Duplicate MAC compHpNic MAC {1} name {2} Ip {3} displayName {4} HVName {5}",
                         across, mgmtNic.mac, mgmtNic.name, mgmtNic.ip, mgmtNic.displayName, hv!= null ? hv.name : "");
                        faultString.AppendFormat("compMgmtNic {0}HV: Host {1} NIC Name {2} MAC {3} displayName {4}. ",
                                        across, hv != null ? hv.name : "", mgmtNic.name, mgmtNic.mac, mgmtNic.displayName);
                        retCode = true;
                    }
                    else
                    {
                        hashMap.TryAdd(mgmtNic.mac, 1);
                    }
                    break;
                case "PNicHvsExtPol":
                case "vTepHvsExtPol":
                case "vmNetHvsExtPol":
                    var hvsExtPol = mo as compCtrlrHvsLNodeHvsExtPol;
                    // One OID map can serve all three switch-policy kinds; only the prefix
                    // changes: "VMNetwork " by default, "VTEP " or "Pnic " for the other two
                    // types.
                    across = "VMNetwork ";
                    if (String.Equals(moType, "vTepHvsExtPol", StringComparison.OrdinalIgnoreCase))
                    {
                        across = "VTEP ";
                    }
                    if (String.Equals(moType, "PNicHvsExtPol", StringComparison.OrdinalIgnoreCase))
                    {
                        across = "Pnic ";
                    }

                    if (hashMap.ContainsKey(hvsExtPol.oid))
                    {
                        Logger.Writeline("Skipping SCVMM Duplicate OID {0}hvsExtPol OID {1} N {2} T {3}",
                                    across, hvsExtPol.oid, hvsExtPol.name, hvsExtPol.type);
                        faultString.AppendFormat("{0}hvsExtPol Name {1} OID {2}. ",
                                    across, hvsExtPol.name, hvsExtPol.oid);
                        retCode = true;
                    }
                    else
                    {
                        hashMap.TryAdd(hvsExtPol.oid, 1);
                    }
                    break;
                case "compCtrlrCompHv":
                    var compHv = mo as compCtrlrCompHv;
                    across = "compHv ";
                    // Hypervisors are keyed by OID; a repeat is logged as skipped and added to the
                    // fault text, and the caller uses the true result.
                    if (hashMap.ContainsKey(compHv.oid))
                    {
                        Logger.Writeline("Skipping SCVMM Duplicate OID {0}OID {1} N {2} descr {3}",
                                    across, compHv.oid, compHv.name, compHv.descr);
                        faultString.AppendFormat("{0}Name {1} OID {2}. ",
                                    across, compHv.name, compHv.oid);
                        retCode = true;
                    }
                    else
                    {
                        hashMap.TryAdd(compHv.oid, 1);
                    }
                    break;
                case "compCtrlrCompVm":
                    var compVm = mo as compCtrlrCompVm;
                    across = "compVm ";
                    // VMs are keyed by OID, and the optional hv argument only adds the host name
                    // to the messages.
                    if (hashMap.ContainsKey(compVm.oid))
                    {
                        Logger.Writeline("Skipping SCVMM Duplicate OID {0}HV {1} VM Name {2} OID {3} descr {4}. ",
                                    across, hv != null ? hv.name : "", compVm.name, compVm.oid, compVm.descr);
                        faultString.AppendFormat("{0}HV {1} VM Name {2} OID {3}. ",
                                    across, hv != null ? hv.name : "", compVm.name, compVm.oid);
                        retCode = true;
                    }
                    else
                    {
                        hashMap.TryAdd(compVm.oid, 1);
                    }
                    break;
                case "CompVmCompVNicMac":
                    var compVnicMac = mo as compCtrlrCompVmCompVNic;
                    across = "compVnic ";
                    if (String.IsNullOrEmpty(across) && String.Equals(compVnicMac.mac.ToString(), zeroMac, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Writeline("SCVMM Side Found ZeroMac compVNic MAC {0} guid {1} Descr {2} VMName {3} HVName {4}",
                            compVnicMac.mac, compVnicMac.guid, compVnicMac.descr, Vm != null ? Vm.name : "", hv != null ? hv.name : "");
                        zeroMacFault.AppendFormat("compVNic: HVHost {0} VMName {1} NIC Name {2} MAC {3} guid {4}. ",
                            hv!=null ? hv.name : "", Vm != null ? Vm.name : "", compVnicMac.name, compVnicMac.mac, compVnicMac.guid);
                    }
                    // vNICs are keyed by MAC, so the same MAC on two VMs sharing this map is
                    // reported as a duplicate.
                    if (hashMap.ContainsKey(compVnicMac.mac))
                    {
                        Logger.Writeline("Skipping : SCVMM Side {0}Found Duplicate MAC {1} guid {2} Descr {3} name {4} VmName {5} HVName {6}",
                                    across, compVnicMac.mac, compVnicMac.guid, compVnicMac.descr, compVnicMac.name, Vm!=null ? Vm.name : "", hv != null ? hv.name : "");
                        faultString.AppendFormat("{0}HV {1} VM {2} NIC Name {3} MAC {4} guid {5}. ",
                            across, hv != null ? hv.name : "", Vm != null ? Vm.name : "", compVnicMac.name, compVnicMac.mac, compVnicMac.guid);
                        retCode = true;
                    }
                    else
                    {
                        hashMap.TryAdd(compVnicMac.mac, 1);
                    }
                    break;
                default:
                    break;
            }
            return retCode;
        }
        /// <summary>
        /// Auxiliary function to build and stash and later log the faults stringBuilder, as it sets the vmmDom managed fault
        /// </summary>
        /// <param name="faultString">Pass the string builder to stash the new or cleared faults</param>
        /// <param name="appendS">pass appending this string</param>
        /// <param name="flagCheck">check the flag value before clear/set</param>
        public void SetClearFault(ref StringBuilder faultString, String appendS, ref int oldValue, int flagCheck, Boolean setFlag, Boolean setOrClearFlag = true)
        {
            // Appends appendS only when the bit actually changes: on clear when it is set, on
            // raise when it is not. The builders therefore hold only new transitions. With mask
            // 0b0100, flagCheck 0b0100 and setFlag false, the text is appended and the mask
            // becomes 0.
            if (!setFlag)
            {
                if ((vmmCtrlr_msftConfigIssues & flagCheck) != 0)
                {
                    faultString.Append(appendS);
                }
                // When setOrClearFlag is false, the transition is only reported and the mask stays
                // as it is.
                if (setOrClearFlag == true)
                {
                    vmmCtrlr_msftConfigIssues &= ~(flagCheck);
                }
            }
            else
            {
                if ((vmmCtrlr_msftConfigIssues & flagCheck) == 0)
                {
                    faultString.Append(appendS);
                }
                if (setOrClearFlag == true)
                {
                    vmmCtrlr_msftConfigIssues |= flagCheck;
                }
            }
        }

        /// <summary>
        /// Raises or clears the VmmDomain managed faults after a failed post to APIC
        /// </summary>
        public void RaiseOrClearFault_PostFailed(string responseMsg)
        {
            Logger.Writeline("before msftConfigIssue : {0}, ErrorMsg {1}", vmmCtrlr_msftConfigIssues, vmmCtrlr_msftConfigErrMsg);
            try
            {
                // Two builders keep cleared and raised fault names apart so each group is logged
                // on its own line below.
                StringBuilder faultStringClear = new StringBuilder();
                StringBuilder faultStringRaise = new StringBuilder();
                // Without the AAA VMM certificate rule on the APIC, the certificate fault is
                // raised and the error message is emptied; inventory_failed is neither raised nor
                // cleared on this branch.
                if (!ApicClient.IsAAAVMMCertificateRulePresent())
                {
                    SetClearFault(ref faultStringRaise, "aaacert_invalid ", ref vmmCtrlr_msftConfigIssues, msftConfigIssue_aaacert_invalid, true, true);
                    vmmCtrlr_msftConfigErrMsg = String.Empty;
                }
                else
                {
                    // With the certificate rule present, any certificate fault is cleared and the
                    // failure is put down to inventory posting.
                    SetClearFault(ref faultStringClear, "aaacert_invalid ", ref vmmCtrlr_msftConfigIssues, msftConfigIssue_aaacert_invalid, false, true);   //Cleared
                    //Raise, Log faults data when flag transitions zero and message transitions empty, otherwise do not rewrite this information as its redundant
                    String FaultLogInfo = String.Format("Raising FAULT msftConfigIssue_inventory_failed for vmmDomain {0} Current: msftConfigIssueValue: {1} vmmCtrlr_msftConfigErrMsg {2}, New ErrMsg {3}",
                        Name, vmmCtrlr_msftConfigIssues.ToString(), vmmCtrlr_msftConfigErrMsg, responseMsg);
                    //-------------------------------------------------
                    SetClearFault(ref faultStringRaise, "inventory_failed ", ref vmmCtrlr_msftConfigIssues, msftConfigIssue_inventory_failed, true, true);
                    //-------------------------------------------------
                    if (Set_msftConfigErrMsg(responseMsg))
                    {
                        Logger.Writeline("{0}", FaultLogInfo);
                    }
                    //--------------------------------------------------
                }
                // The error log gets a line only for real transitions; an empty builder means
                // nothing changed in that direction.
                if (!String.IsNullOrEmpty(faultStringClear.ToString()))
                {
                    Logger.ELogWriteline("CLEARED OLD msftConfigIssue Faults: {0}", faultStringClear.ToString());
                }
                if (!String.IsNullOrEmpty(faultStringRaise.ToString()))
                {
                    Logger.ELogWriteline("RAISED NEW msftConfigIssue Faults: {0}, Msg {1}", faultStringRaise.ToString(), vmmCtrlr_msftConfigErrMsg);
                }
            }
            catch (Exception ex)
            {
                Logger.ELogWriteline("Failed Exception MSG: {0}\n {1}", ex.Message, ex.ToString());
            }
            Logger.Writeline("before msftConfigIssue : {0}, ErrorMsg {1}", vmmCtrlr_msftConfigIssues, vmmCtrlr_msftConfigErrMsg);
        }
    }
}
