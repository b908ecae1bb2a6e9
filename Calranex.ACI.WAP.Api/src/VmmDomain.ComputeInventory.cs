/*
 * Collects a snapshot of the VMM server's compute inventory and posts it through
 * ApicClient.CompProvUpdate as a single compCtrlr tree. The tree holds the controller, one logical
 * switch node with its extension policies (the uplink port profile, the infra VTEP network and
 * each tenant VM network), every host with its physical and management NICs, every VM with its
 * vNICs and IPs, and the custom-property label definitions. Host groups are first flattened
 * breadth-first, then walked by nested Parallel.ForEach loops over groups, hosts and VMs, which
 * fill concurrent collections. Any failing worker clears the shared bCompleteInventory flag
 * through Interlocked, and the post is skipped when it is clear. Three StringBuilders are shared
 * with every CheckMoDuplication call and are handed to RaiseOrClearFault_CompInventory after a
 * successful post.
 */
using Calranex.ACI.Apic.RestClient;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.vLeaf.Contracts;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.Contracts;
using Microsoft.SystemCenter.VirtualMachineManager;
using Microsoft.VirtualManager.Remoting;
using Microsoft.VirtualManager.Utils;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        /// <summary>
        /// Returns nothing and lets no exception out: each failure is logged and, depending on the
        /// stage, reported through SyncComputeInventoryAbort or RaiseOrClearFault_PostFailed. Early
        /// returns from an abort skip the final stage call and the duration log at the end.
        /// </summary>
        public void SyncComputeInventory()
        {
            // Passed by reference to the CheckMoDuplication calls for extension policies, hosts
            // and VMs, and handed to RaiseOrClearFault_CompInventory only after the post returns
            // normally.
            StringBuilder invalidInventoryObjct = new StringBuilder();
            // Passed by reference to the CheckMoDuplication calls for host physical NICs,
            // management NICs and VM vNICs.
            StringBuilder duplicateMacInventory = new StringBuilder();
            // Passed to every CheckMoDuplication call, whatever the object kind, so it can gather
            // entries from all stages.
            StringBuilder zeroMacInventory = new StringBuilder();
            // Used as the start time in every SyncComputeInventoryAbort call and for the total
            // duration logged at the end.
            DateTime InventoryStartTime = System.DateTime.Now;
            compCtrlr ctrlr = new compCtrlr();
            // Cleared at the start of each run; nothing later in this method sets it again.
            ReconcileResyncNeeded = false;
            // An int rather than a bool so parallel workers can clear it with
            // Interlocked.CompareExchange; 1 means everything was collected, 0 means some stage
            // failed and the post is skipped.
            int bCompleteInventory = 1;

            try
            {
                // Marked completed before any work is done; the object is only sent when the whole
                // run succeeds, so a failed run never carries this status.
                ctrlr.lastInventorySt = "completed";
                var time = System.DateTime.Now;
                // The "s" format gives the sortable yyyy-MM-ddTHH:mm:ss pattern in local time with
                // no offset.
                ctrlr.lastInventoryTS = String.Format("{0:s}", time);
                ctrlr.status = "modified"; //compCtrlr has no 'created --- in 3.2 Compute provisioning Interface 
                // Delete all rn that are not sent in the inventory dump from VMM
                ctrlr.childAction = "deleteNonPresent";
                ctrlr.name = VmmCtrlrName;
                ctrlr.domName = Name;
                // Every other dn in the tree is built on this prefix. For example, domain D1 and
                // controller C1 give comp/prov-Microsoft/ctrlr-[D1]-C1, and a host under it gets
                // that value plus /hv-<host guid>.
                ctrlr.dn = "comp/prov-Microsoft/ctrlr-[" + ctrlr.domName + "]-" + ctrlr.name;
                ctrlr.rootContName = CloudName;
                ctrlr.scope = "MicrosoftSCVMM";
                ctrlr.operSt = "online";
                ctrlr.vendor = "Microsoft";
                Logger.Writeline("Ctrlr: {0} Dom: {1} Cloud: {2}", ctrlr.name, ctrlr.domName, ctrlr.rootContName);

                //adding controller version, scvmm agent will send controller version as SCVMM server version
                try
                {
                    // Must succeed before anything else runs, because without it the controller
                    // version fields cannot be filled.
                    Microsoft.SystemCenter.VirtualMachineManager.Remoting.ServerConnection vmmServerInfo = Proxy.GetVMMServerInfo();
                    // hostOrIp gets the stamp id rather than a host name or address.
                    ctrlr.hostOrIp = VmmStampId;
                    ctrlr.model = "Microsoft System Center VMM Version:" + vmmServerInfo.ProductVersion;
                    ctrlr.rev = vmmServerInfo.ProductVersion;
                    ctrlr.ser = vmmServerInfo.ProductID.ToString();
                    ctrlr.apiVer = vmmServerInfo.ProductVersion;
                }
                catch (Exception e)
                {
                    Logger.Writeline("VMM Server info query failed: {0}", e.ToString());
                    // Aborts the whole sync. The return exits the method, so nothing is posted and
                    // the final stage call and duration log are not reached.
                    SyncComputeInventoryAbort("SyncCompInventory: SCVMMVersion Failed", ctrlr.name, ctrlr.domName, ctrlr.rootContName, InventoryStartTime);
                    return;
                }
                // Tags this point with a stage label; the same call is repeated throughout the
                // long loops below.
                CheckAndSendHBToAPic("SyncCompInventory: SCVMMVersion");
                // operational data 
                compCtrlrHvsLNode lnode = new compCtrlrHvsLNode();
                // The single logical switch node whose children are all the extension policies
                // collected below.
                lnode.childAction = "deleteNonPresent";
                lnode.oid = LogicalSwitchName;
                // Target prefix for every relation in the tree. Uplink NIC relations, management
                // NIC relations and VM vNIC relations all point to hvlNodedn + "/extpol-" +
                // <policy oid>.
                string hvlNodedn = ctrlr.dn + "/sw-" + lnode.oid;

                // Set (LACP Mode The APIC Config / logical switch setting -  only for bond mode config)
                if (LacpModeEnabled == SCVMMLacpMode.Active)
                {
                    lnode.lacpEnable = "yes";
                    lnode.lacpMode = "active";
                }
                else
                {
                    lnode.lacpEnable = "no";
                }

                // Keep track of the names used for hvsExtPols
                ConcurrentDictionary<string, byte> extPolNames = new ConcurrentDictionary<string, byte>();

                // Filled in a fixed order: the uplink profile first, then the VTEP network, then
                // each tenant VM network.
                List<compCtrlrHvsLNodeHvsExtPol> vtepExtPols = new List<compCtrlrHvsLNodeHvsExtPol>();
                // Update UplinkPortProfile
                compCtrlrHvsLNodeHvsExtPol uplinkHvExtPol = new compCtrlrHvsLNodeHvsExtPol();
                // Stays null when the uplink profile has no GUID; the physical NIC loop checks it
                // and then creates no uplink relation.
                string uplinkHvextPoldn = null;
                uplinkHvExtPol.childAction = "deleteNonPresent";
                // LEGACY CHANGE - modified logic to append vmmDomainName instead of cloudName
                if (LegacyWAPDomain)
                {
                    uplinkHvExtPol.name = "apicUplinkPortProfile_" + LegacyWAPSwitchSuffix;
                }
                else
                {
                    uplinkHvExtPol.name = "apicUplinkPortProfile_" + ctrlr.domName;
                }
                // The profile is looked up in VMM by name, and its id becomes the policy oid; an
                // empty result means the profile was not found.
                uplinkHvExtPol.oid = Proxy.GetUplinkPortProfileId(uplinkHvExtPol.name);
                uplinkHvExtPol.type = "pnic";
                uplinkHvExtPol.OperSt = "applied";

                if (!string.IsNullOrEmpty(uplinkHvExtPol.oid))
                {
                    // For example, the switch dn plus /extpol-<profile id>. Physical NICs whose
                    // uplink port profile set carries this name point here.
                    uplinkHvextPoldn = hvlNodedn + "/extpol-" + uplinkHvExtPol.oid;
                    if (false == CheckMoDuplication(uplinkHvExtPol, "PNicHvsExtPol", extPolNames, ref invalidInventoryObjct, ref zeroMacInventory, null, null))
                    {
                        vtepExtPols.Add(uplinkHvExtPol);
                    }
                }
                else
                {
                    Logger.Writeline("Skipping UplinkPortProfile ExtPol {0} missing GUID", uplinkHvExtPol.name);
                }

                // Policy for the infra VM network that host management NICs are tied to. Its oid
                // and name come from the InfraVmOid and InfraVmNetworkName fields.
                compCtrlrHvsLNodeHvsExtPol hvVtepExtPol = new compCtrlrHvsLNodeHvsExtPol();
                hvVtepExtPol.childAction = "deleteNonPresent";
                hvVtepExtPol.oid = InfraVmOid;
                hvVtepExtPol.name = InfraVmNetworkName;
                hvVtepExtPol.type = "vnic";
                hvVtepExtPol.OperSt = "applied";

                // A VLAN id of 0 means no encapsulation is set. Otherwise both ends of the range
                // are the same tag, e.g. 120 gives vlan-120 to vlan-120.
                if (InfraVmNetworkVlanId != 0)
                {
                    try
                    {
                        var vlan = "vlan-" + InfraVmNetworkVlanId.ToString();
                        hvVtepExtPol.startEncap = vlan;
                        hvVtepExtPol.endEncap = vlan;
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline("Failed to set vlan entry, Exception Message: {0} ", e.Message);
                    }
                }

                // Skipped without an oid. Management NIC relations are still built from the same
                // oid further down.
                if (!string.IsNullOrEmpty(hvVtepExtPol.oid))
                {
                    if (false == CheckMoDuplication(hvVtepExtPol, "vTepHvsExtPol", extPolNames, ref invalidInventoryObjct, ref zeroMacInventory, null, null))
                    {
                        vtepExtPols.Add(hvVtepExtPol);
                    }
                }
                else
                {
                    Logger.Writeline("Skipping VTEP ExtPol due to missing GUID: {0} ", hvVtepExtPol.name);
                }

                // Adds one policy for each VM network of each current tenant, with
                // CheckAndSendHBToAPic called once per network.
                foreach (ApicTenant tenant in CurrentTenants.Values)
                {
                    foreach (KeyValuePair<string, SCVMMVmNetworkConfig> vmNetworkKeyPair in tenant.VmNetworks)
                    {
                        CheckAndSendHBToAPic("SyncCompInventory: ExtPol");
                        string vmName = vmNetworkKeyPair.Key.ToString();
                        // For a service EPG with its own VM network name, that name replaces the
                        // dictionary key as the source of the policy name.
                        if (vmNetworkKeyPair.Value.IsServiceEpg && vmNetworkKeyPair.Value.ServiceEpg != null && !String.IsNullOrEmpty(vmNetworkKeyPair.Value.ServiceEpg.VMNetworkName))
                        {
                            vmName = vmNetworkKeyPair.Value.ServiceEpg.VMNetworkName;
                        }
                        // Networks with no GUID or flagged as a duplicate name are skipped,
                        // because the GUID becomes the policy oid and the relation target.
                        if (string.IsNullOrEmpty(vmNetworkKeyPair.Value.GUID))
                        {
                            Logger.Writeline("Skipping: hvsExtPol for epgName {0}, due to missing GUID.", vmName);
                            continue;
                        }

                        if (vmNetworkKeyPair.Value.isDuplicateName == true)
                        {
                            Logger.Writeline("Skipping: hvsExtPol for epgName {0}, due to Duplicate Name", vmName);
                            continue;
                        }

                        compCtrlrHvsLNodeHvsExtPol ep = new compCtrlrHvsLNodeHvsExtPol();
                        ep.childAction = "deleteNonPresent";
                        // Builds the separators used to strip the domain suffix from the VM
                        // network name. Each delimiter is followed by the domain Name. With no
                        // delimiter set for the network, every entry of
                        // Abbreviation.CUSTOM_EPG_DELIM_LIST is tried.
                        var epgDelimiter = vmNetworkKeyPair.Value.epgDelimiter;
                        List<string> epgNameSplitNameHolder = new List<string>();
                        var epgDelimiters = new string[] { epgDelimiter };
                        if (String.IsNullOrEmpty(epgDelimiter))
                        {
                            epgDelimiters = Abbreviation.CUSTOM_EPG_DELIM_LIST;
                        }
                        foreach (var i in epgDelimiters)
                        {
                            var delim = i + Name;
                            epgNameSplitNameHolder.Add(delim);
                        }
                        // The first non-empty token is the policy name. For example, delimiter "|"
                        // and domain D1 give the separator "|D1", so "t1|ap1|epg1|D1" becomes
                        // "t1|ap1|epg1". A name without the separator is kept whole.
                        string[] tokens = vmName.Split(epgNameSplitNameHolder.ToArray(), StringSplitOptions.RemoveEmptyEntries);
                        if (!String.IsNullOrEmpty(tokens[0]))
                        {                            
                            ep.name = tokens[0];
                        }
                        else
                        {
                            ep.name = vmName;
                        }
                        
                        ep.OperSt = "applied";
                        // The VM network GUID is the oid, so a vNIC's relation to
                        // hvlNodedn/extpol-<VMNetwork ID> lands on this policy when the two ids
                        // agree.
                        ep.oid = vmNetworkKeyPair.Value.GUID; // VM Network Object ID

                        if (string.IsNullOrEmpty(ep.oid))
                        {
                            Logger.Writeline("Skipping: hvsExtPol {0}, due to missing GUID", ep.name);
                            continue;
                        }

                        string encap_id = string.Empty;
                        // A missing EncapId becomes "0", so a typed network without an id still
                        // gets an encap such as vlan-0.
                        if (String.IsNullOrEmpty(vmNetworkKeyPair.Value.EncapId))
                        {
                            encap_id = "0";
                        }
                        else
                        {
                            encap_id = vmNetworkKeyPair.Value.EncapId.ToString();
                        }
                        string encap_type = string.Empty;
                        // Only VXLAN and VLAN produce a prefix. For any other type encap_type
                        // stays empty and the policy gets no encap range.
                        switch (vmNetworkKeyPair.Value.EncapType)
                        {
                            case SCVMMEncapType.VXLAN:
                                {
                                    encap_type = "vxlan";
                                }
                                break;
                            case SCVMMEncapType.VLAN:
                                {
                                    encap_type = "vlan";
                                }
                                break;
                        }
                        if (!String.IsNullOrEmpty(encap_type))
                        {
                            // For example, VXLAN with id 5001 gives startEncap and endEncap both
                            // equal to vxlan-5001.
                            ep.startEncap = encap_type + "-" + encap_id;
                            ep.endEncap = ep.startEncap;
                        }

                        // Only networks with a custom EPG name get corrEpPD, built from the
                        // tenant, application profile, EPG name and delimiter. An empty result
                        // leaves the field unset and is only logged.
                        if (!string.IsNullOrEmpty(vmNetworkKeyPair.Value.customEpgName))
                        {
                            var vmName1 = ApicTenant.GetVmNetworkName(vmNetworkKeyPair.Value.Tenant, vmNetworkKeyPair.Value.ApName, vmNetworkKeyPair.Value.EpgName, vmNetworkKeyPair.Value.epgDelimiter);
                            if (!string.IsNullOrEmpty(vmName1))
                            {
                                ep.corrEpPD = vmName1;
                            }
                            else
                            {
                                Logger.Writeline("Unable to generate epgPKey/corrEpPD due to incomplete VMNetwork Object");
                            }
                        }

                        // Same shared duplicate set as the uplink and VTEP policies; only policies
                        // for which the check returns false are added.
                        if (false == CheckMoDuplication(ep, "vmNetHvsExtPol", extPolNames, ref invalidInventoryObjct, ref zeroMacInventory, null, null))
                        {
                            vtepExtPols.Add(ep);
                        }
                    }
                }

                // All collected policies hang under the one logical switch node, which is the
                // controller's only hvsLNode.
                lnode.hvsExtPol = vtepExtPols.ToArray();

                ctrlr.hvsLNode = new compCtrlrHvsLNode[] { lnode };

                // ---------- M O     T R E E     C R E A T I O N ----------
                // Wait for host information
                ConcurrentBag<compCtrlrCompHv> hvarr = new ConcurrentBag<compCtrlrCompHv>();
                ConcurrentBag<compCtrlrCompVm> vms = new ConcurrentBag<compCtrlrCompVm>();
                // Keyed by string and filled by GetVMCustomProperty; its values become the
                // controller's label definitions after the loops finish.
                ConcurrentDictionary<string, compCtrlrCompLabelDef> compLabelDef = new ConcurrentDictionary<string, compCtrlrCompLabelDef>();
                try
                {
                    // Set to true just above, so GetVMCustomProperty runs once per call, before
                    // any VM is processed.
                    bool IsCustomPropertyNameUpdated = true;
                    // Keyed by VM id and filled with each VM's label values by
                    // GetVMCustomProperty; each VM worker only reads it.
                    ConcurrentDictionary<System.Guid, List<compCtrlrCompVmCompLabelVal>> VmCustomPropertyValue = new ConcurrentDictionary<System.Guid, List<compCtrlrCompVmCompLabelVal>>();

                    // Only host groups belonging to this cloud are walked.
                    List<HostGroup> hostGroups = Proxy.GetHostGroups(CloudName);
                    CheckAndSendHBToAPic("SyncCompInventory: GetHostGroups");
                    // Breadth-first walk that flattens each returned group and all its descendants
                    // into allHgs. For example, A with children B and C, where B has child D,
                    // yields A, B, C, D.
                    Queue<HostGroup> Hgqueue = new Queue<HostGroup>();
                    List<HostGroup> allHgs = new List<HostGroup>();
                    foreach (var hg in hostGroups)
                    {
                        Hgqueue.Enqueue(hg);
                        while (Hgqueue.Count > 0)
                        {
                            HostGroup hgn = Hgqueue.Dequeue();
                            allHgs.Add(hgn);
                            foreach (HostGroup hgchild in hgn.ChildGroups)
                            {
                                Hgqueue.Enqueue(hgchild);
                            }
                        }
                    }

                    // Controller-wide duplicate sets shared by all host workers: host oids,
                    // physical NICs and management NICs. The per-host sets are created inside the
                    // host worker.
                    ConcurrentDictionary<string, byte> compHvOidRn = new ConcurrentDictionary<string, byte>();
                    ConcurrentDictionary<string, byte> compHpNicMacRnPerCtrlr = new ConcurrentDictionary<string, byte>();
                    ConcurrentDictionary<string, byte> compHvCompMgmtNicPerCtrlr = new ConcurrentDictionary<string, byte>();
                    // Filled once from a single query of all host adapters, so each host worker
                    // filters this map instead of querying VMM per host.
                    ConcurrentDictionary<System.Guid, HostNetworkAdapter> AllHostsPNics = new ConcurrentDictionary<Guid, HostNetworkAdapter>();

                    //For getting custom property values and names , as it requires connected Port check and Port host mapping , which can be done 
                    // we need to upload the custom property definitions that we get here into APIC, because VMs will be referring to the 
                    // definitions in APIC, custom property Definitions are per controller
                    if (IsCustomPropertyNameUpdated == true)
                    {
                        // Must run before the host loop, because VMs look up their label values in
                        // VmCustomPropertyValue and refer to definitions sent in the same post.
                        GetVMCustomProperty(ctrlr.dn, compLabelDef, VmCustomPropertyValue);
                        IsCustomPropertyNameUpdated = false;
                    }
                    Collection<PSObject> PSHostNics = Proxy.GetAllHostNetworkAdapters();
                    foreach(PSObject hostNic in PSHostNics)
                    {
                        HostNetworkAdapter nic = hostNic.BaseObject as HostNetworkAdapter;
                        // Keyed by adapter id; TryAdd keeps the first adapter when the same id
                        // appears twice.
                        AllHostsPNics.TryAdd(nic.ID, nic);
                    }
                    // One worker per host group. Each group's exceptions are caught inside its own
                    // worker, so a failure clears the completion flag without stopping the other
                    // groups.
                    Parallel.ForEach(allHgs, hg =>
                    {
                        if (VmmDomain.DETAILED_COMP_LOGGING)
                        {
                            Logger.Writeline("Host Group: {0}", hg.Name);
                        }
                        try
                        {
                            Collection<PSObject> hosts = new Collection<PSObject>();
                            hosts = Proxy.GetHosts(hg);
                            CheckAndSendHBToAPic("SyncCompInventory: GetHosts");
                            if (VmmDomain.DETAILED_COMP_LOGGING)
                            {
                                Logger.Writeline("Host Count: {0} in HostGroup: {1}", hosts.Count, hg.Name);
                            }
                            // One worker per host. Its NIC lists and counters are local, and only
                            // the finished host and VMs go into the shared bags.
                            Parallel.ForEach(hosts, hostObj =>
                            {
                                List<HostNetworkAdapter> hostAdapters = new List<HostNetworkAdapter>();
                                List<compCtrlrCompHvCompHpNic> compHpNicList = new List<compCtrlrCompHvCompHpNic>();
                                List<compCtrlrCompHvCompMgmtNic> compMgmtNicList = new List<compCtrlrCompHvCompMgmtNic>();
                                // Number the host's kept NICs 1, 2, 3 and so on; these numbers
                                // become the NIC names and oids.
                                ushort hostPnicCount = 0;
                                ushort hostVnicCount = 0;
                                Host host = hostObj.BaseObject as Host;
                                if (VmmDomain.DETAILED_COMP_LOGGING)
                                {
                                    Logger.Writeline(" Host {0}", host.Name);
                                }
                                // Declare vmHost in concrete terms
                                compCtrlrCompHv vmHost = new compCtrlrCompHv();
                                vmHost.childAction = "deleteNonPresent";
                                vmHost.guid = host.ID.ToString();
                                vmHost.name = Logger.GetEnglishString(host.Name, false, vmHost.guid);
                                vmHost.oid = vmHost.guid;
                                // The host guid is both oid and dn suffix, e.g. <controller
                                // dn>/hv-<guid>. VMs point back to this dn.
                                vmHost.dn = ctrlr.dn + "/hv-" + vmHost.oid;
                                vmHost.os = Logger.GetEnglishString(host.OperatingSystem.ToString().Trim(), false, "");
                                vmHost.descr = "OS Version: " + vmHost.os + " HG: " + Logger.GetEnglishString(hg.Name, false, hg.ID.ToString());
                                OverallState state = host.OverallState;
                                // Responding, InMaintenance and MaintenanceRequired map to their
                                // own states; every other state reports "unknown".
                                switch (state)
                                {
                                    case OverallState.Responding:
                                        vmHost.state = "poweredOn";
                                        break;
                                    case OverallState.InMaintenance:
                                        vmHost.state = "maintenance";
                                        break;
                                    case OverallState.MaintenanceRequired:
                                        vmHost.state = "maintReq";
                                        break;
                                    default:
                                        vmHost.state = "unknown";
                                        break;
                                }

                                // Host Network Adapters
                                try
                                {
                                    // Per-host duplicate set, checked alongside the
                                    // controller-wide set, so a MAC repeated on one host is
                                    // checked in both.
                                    ConcurrentDictionary<string, byte> compHpNicHash = new ConcurrentDictionary<string, byte>();
                                    ParallelQuery<KeyValuePair<System.Guid, HostNetworkAdapter>> hnPar = AllHostsPNics.AsParallel();
                                    // Keeps the adapters whose VMHost text equals this host's name
                                    // and orders them by adapter name, so numbering is stable
                                    // across runs. For example, NIC2 and NIC1 become 2 and 1.
                                    var filteredAndSortedParallel = from hostNic in hnPar
                                                                    where hostNic.Value.VMHost.ToString() == vmHost.name
                                                                    orderby hostNic.Value.Name
                                                                    select new { hostNic };

                                    // Enumerating with foreach keeps the orderby order of the
                                    // parallel query, so the counters follow the sorted names.
                                    foreach (var par in filteredAndSortedParallel)
                                    {
                                        HostNetworkAdapter hnic = par.hostNic.Value;
                                        compCtrlrCompHvCompHpNic hmnic = new compCtrlrCompHvCompHpNic();
                                        hostAdapters.Add(hnic);
                                        if (VmmDomain.DETAILED_COMP_LOGGING)
                                        {
                                            Logger.Writeline("  HostNic {0}: {1}", hnic.Name, hnic.ConnectionName);
                                        }
                                        hmnic.childAction = "deleteNonPresent";
                                        hmnic.guid = hnic.ID.ToString();
                                        hmnic.descr = "Adapter:" + Logger.GetEnglishString(hnic.Name, false, hmnic.guid);
                                        hmnic.duplexMode = "Auto";
                                        hmnic.displayName = Logger.GetEnglishString(hnic.ConnectionName, false, hmnic.guid);
                                        // The name and oid are the next sequence number, e.g. the
                                        // first adapter gets dn <host dn>/hpnic-1.
                                        hmnic.name = (hostPnicCount + 1).ToString();
                                        hmnic.oid = hmnic.name;
                                        hmnic.dn = vmHost.dn + "/hpnic-" + hmnic.oid;
                                        try
                                        {
                                            // MaxBandwidth is written with a unit, e.g. 10000
                                            // gives "10000 Mb". A failure leaves linkSpeed unset
                                            // and is only logged.
                                            hmnic.linkSpeed = hnic.MaxBandwidth.ToString() + " Mb"; // in Mb
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Writeline("Failed to set link speed, Exception Message: {0} ", e.Message);
                                        }
                                        // Five colons mean the address is already in
                                        // aa:bb:cc:dd:ee:ff form and is used as is. Any other
                                        // form, such as hyphen-separated with no colons, goes
                                        // through GetMacFormatString.
                                        int cnt = 0;
                                        foreach (char c in hnic.PhysicalAddress)
                                        {
                                            if (c == ':')
                                            {
                                                cnt++;
                                            }
                                        }
                                        if (cnt == 5)
                                        {
                                            hmnic.mac = hnic.PhysicalAddress.ToString();
                                        }
                                        else
                                        {
                                            hmnic.mac = GetMacFormatString(hnic.PhysicalAddress.ToString());
                                        }

                                        if (VmmDomain.DETAILED_COMP_LOGGING)
                                        {
                                            Logger.Writeline("  HostNic {0}: {1}: {2}", hnic.Name, hnic.ConnectionName, hnic.UplinkPortProfileSet);
                                        }
                                        // For Uplink Port profile extPol, connect Only the 
                                        // pnic's belonging to Switch
                                        // with a connection to APIC defined extpol instance: 
                                        // apicUplinkPortProfile_<controller-name>
                                        if ((null != hnic.UplinkPortProfileSet) && String.Equals(hnic.UplinkPortProfileSet.Name, uplinkHvExtPol.name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(uplinkHvextPoldn))
                                        {
                                            compCtrlrCompHvCompHpNicCompRsUlPol ulrpol = new compCtrlrCompHvCompHpNicCompRsUlPol();
                                            ulrpol.childAction = "deleteNonPresent";
                                            ulrpol.tDn = uplinkHvextPoldn;
                                            hmnic.compRsUlPol = new compCtrlrCompHvCompHpNicCompRsUlPol[] { ulrpol };
                                        }
                                        HostNetworkAdapterState cState = hnic.ConnectionState;
                                        // Only ConnectionState 0 counts as up; every other value
                                        // is reported as down.
                                        if (cState == 0)    // 0 client defined == Physical Pnic UP state
                                        {
                                            hmnic.operSt = "up";
                                        }
                                        else    //schema mandates an enum 'up'/'down' or 'proto-up'
                                        {
                                            hmnic.operSt = "down";
                                        }
                                        // Incremented after naming, so the next adapter gets the
                                        // next number.
                                        hostPnicCount++;
                                        compHpNicList.Add(hmnic);

                                        // Both checks run after the NIC is already in
                                        // compHpNicList and their results are not used, so the NIC
                                        // stays in the tree either way.
                                        CheckMoDuplication(hmnic, "CompHvCompHpNic", compHpNicMacRnPerCtrlr, ref duplicateMacInventory, ref zeroMacInventory, vmHost, null);
                                        CheckMoDuplication(hmnic, "CompHvCompHpNicPerHv", compHpNicHash, ref duplicateMacInventory, ref zeroMacInventory, vmHost, null);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Writeline("Host Nic info query failed: {0}", e.ToString());
                                    // Reports the abort and clears the flag only if it is still 1.
                                    // The return leaves only this host's worker, so other hosts go
                                    // on, but this host and its VMs are never added.
                                    SyncComputeInventoryAbort("SyncCompInventory: Host Nic Get Failed", ctrlr.name, ctrlr.domName, ctrlr.rootContName, InventoryStartTime);
                                    Interlocked.CompareExchange(ref bCompleteInventory, 0, 1);
                                    return;
                                }

                                // The uplink count is the number of adapters matched to this host.
                                vmHost.countUplink = hostPnicCount.ToString();
                                vmHost.compHpNic = compHpNicList.ToArray();
                                try
                                {
                                    CheckAndSendHBToAPic("SCVMMVersion");
                                    ConcurrentDictionary<string, byte> compMgmtNicHash = new ConcurrentDictionary<string, byte>();

                                    // Returns the host's own virtual adapters, not the VMs'
                                    // adapters.
                                    Collection<PSObject> hostVnicsPo = Proxy.GetHostVirtualNetworkAdapters(host);  // Collects the HostExt Virtual Network Adapters not the vm Virtual Network Adapters
                                    foreach (PSObject psObj in hostVnicsPo)
                                    {
                                        compCtrlrCompHvCompMgmtNic hmnic = new compCtrlrCompHvCompMgmtNic();
                                        var hostVNic = psObj.BaseObject as VirtualNetworkAdapter;

                                        //Avoid the Host Nic enrties which does have the MacAddress information
                                        //if the Host Nic is on infraVlanNetwork then ignore it as well (0.0.0.0) should be skipped
                                        //in both the cases .. cannot give an empty entity, which will cause faultwinstance for APIC to attempt fault in upstream MO 
                                        if (VmmDomain.DETAILED_COMP_LOGGING)
                                        {
                                            Logger.Writeline("  HostVNic {0}: MAC: {1} VMNetwork: {2}, InfraVmNetworkName {3}", hostVNic.Name, hostVNic.MACAddress, hostVNic.VirtualNetwork, InfraVmNetworkName);
                                        }
                                        CheckAndSendHBToAPic("SyncCompInventory: hostNic");
                                        // Every adapter gets the next number, but only adapters on
                                        // the infra VM network are kept and only they advance the
                                        // counter. The kept ones are numbered 1, 2 and so on
                                        // without gaps.
                                        hmnic.name = (hostVnicCount + 1).ToString();
                                        hmnic.childAction = "deleteNonPresent";
                                        hmnic.displayName = Logger.GetEnglishString(hostVNic.Name, false, hostVNic.ID.ToString());

                                        // Port State
                                        if (hostVNic.Enabled)
                                        {
                                            hmnic.operSt = "up";
                                            
                                        }
                                        else
                                        {
                                            hmnic.operSt = "down";
                                        }

                                        // Port MAC
                                        int cnt = 0;
                                        foreach (char c in hostVNic.MACAddress)
                                        {
                                            if (c == ':')
                                            {
                                                cnt++;
                                            }
                                        }
                                        if (cnt == 5)
                                        {
                                            hmnic.mac = hostVNic.MACAddress.ToString();
                                        }
                                        else
                                        {
                                            hmnic.mac = GetMacFormatString(hostVNic.MACAddress.ToString());
                                        }
                                        //**** START of OLD COMP MGMT NIC CODE ---- Segregate MGMT and VTEP vnics from the HOST NICs
                                        //Port IP address
                                        if (hostVNic.VMNetwork.Name == InfraVmNetworkName) // i.e it points to an infra vNic! NOTE: infraVmNetworkName can be different, incorporartes sync-ups!
                                        {
                                            try
                                            {
                                                // Each IPv4 address overwrites the previous one, so
                                                // the last listed address is the one kept.
                                                if (hostVNic.IPv4Addresses.Count() > 0)
                                                {
                                                    foreach (var ip in hostVNic.IPv4Addresses)
                                                    {
                                                        if (VmmDomain.DETAILED_COMP_LOGGING)
                                                        {
                                                            Logger.Writeline("compMgmtNic:VNIC IP Address: {0}", ip.ToString());
                                                        }
                                                        try
                                                        {
                                                            hmnic.ip = ip.ToString();
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            Logger.Writeline("Unable to read VNIC:mgmtNic IP Address: {0}", e.ToString());
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Workaround approach to get the IP address - connect to physical nic and get its 
                                                    // IP address configured using ACI/OVS virtual switch
                                                    HostNetworkAdapter physicalNic = hostAdapters.Find(x => x.MacAddress.Equals(hostVNic.MACAddress));
                                                    if (physicalNic.IPAddresses.Count() > 0)
                                                    {
                                                        foreach (IPAddress ip in physicalNic.IPAddresses)
                                                        {
                                                            if (VmmDomain.DETAILED_COMP_LOGGING)
                                                            {
                                                                Logger.Writeline("compMgmtNic:HPNIC IP Address: {0}", ip.ToString());
                                                            }
                                                            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                            {
                                                                try
                                                                {
                                                                    hmnic.ip = ip.ToString();
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    Logger.Writeline("Unable to read HPNIC:mgmtNic IP Address: {0}", e.ToString());
                                                                }
                                                            }
                                                        }
                                                    }

                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Writeline("Unable to find mgmtNic IP Address: {0}", e.ToString());
                                            }

                                            compCtrlrCompHvCompMgmtNicCompRsMgmtPol rsMgmtPol = new compCtrlrCompHvCompMgmtNicCompRsMgmtPol();
                                            // Ties the management NIC to the VTEP extension policy
                                            // built earlier, using the same hvlNodedn + "/extpol-"
                                            // + oid form.
                                            rsMgmtPol.tDn = hvlNodedn + "/extpol-" + hvVtepExtPol.oid;
                                            hmnic.compRsMgmtPol = new compCtrlrCompHvCompMgmtNicCompRsMgmtPol[] { rsMgmtPol };
                                            // Checked per host and across the controller. Both
                                            // results are not used, so the NIC is added either
                                            // way.
                                            CheckMoDuplication(hmnic, "CompMgmtNic", compMgmtNicHash, ref duplicateMacInventory, ref zeroMacInventory, vmHost, null);
                                            CheckMoDuplication(hmnic, "CompMgmtNicPerCtrlr", compHvCompMgmtNicPerCtrlr, ref duplicateMacInventory, ref zeroMacInventory, vmHost, null);
                                            compMgmtNicList.Add(hmnic);
                                            hostVnicCount++;
                                            if (VmmDomain.DETAILED_COMP_LOGGING)
                                            {
                                                Logger.Writeline("Added Host VNic: {0}", hmnic.name);
                                            }
                                        }
                                        //**** END of OLD MGMT NIC code *****
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.Writeline("Host VNic info query failed: {0}", e.ToString());
                                    // Same abort pattern as the physical NIC stage; this host and
                                    // its VMs are left out of the post.
                                    SyncComputeInventoryAbort("SyncCompInventory: Host VNic Failed", ctrlr.name, ctrlr.domName, ctrlr.rootContName, InventoryStartTime);
                                    Interlocked.CompareExchange(ref bCompleteInventory, 0, 1);
                                    return;
                                }

                                vmHost.compMgmtNic = compMgmtNicList.ToArray();

                                // The host is added only when its oid passes the controller-wide
                                // check. The VM loop below runs whether or not the host was added.
                                if (false == CheckMoDuplication(vmHost, "compCtrlrCompHv", compHvOidRn, ref invalidInventoryObjct, ref zeroMacInventory, vmHost, null))
                                {
                                    hvarr.Add(vmHost);
                                }

                                //Virtual Machines
                                ConcurrentDictionary<string, byte> compCtrlrCompVmHash = new ConcurrentDictionary<string, byte>();
                                // One worker per VM on this host; each builds its own vNIC list
                                // and adds the finished VM to the shared bag.
                                Parallel.ForEach(host.VMs, vm =>
                                {
                                    try
                                    {
                                        if (VmmDomain.DETAILED_COMP_LOGGING)
                                        {
                                            Logger.Writeline(" VM: {0}", vm.Name);
                                        }
                                        CheckAndSendHBToAPic("SyncCompInventory: VM");
                                        compCtrlrCompVm ThisVm = new compCtrlrCompVm();
                                        ThisVm.childAction = "deleteNonPresent";
                                        ThisVm.guid = vm.ID.ToString();
                                        ThisVm.oid = ThisVm.guid;
                                        // The VM guid is both oid and dn suffix, e.g. <controller
                                        // dn>/vm-<guid>.
                                        ThisVm.dn = ctrlr.dn + "/vm-" + ThisVm.oid;
                                        ThisVm.name = Logger.GetEnglishString(vm.Name, false, ThisVm.guid);
                                        string VmDescrPath = vm.HostGroupPath.ToString();
                                        // The HostGroupPath is Not getting updated when the VMName is updated , so updating it manually
                                        // See MSVMM release note expected behavior (https://technet.microsoft.com/en-us/library/gg610621.aspx)
                                        try
                                        {
                                            // When the converted name differs from the raw VM
                                            // name, every occurrence of the raw name in the
                                            // host-group path is replaced, so the description
                                            // matches the reported name. A failure keeps the raw
                                            // path.
                                            if (String.Compare(ThisVm.name, vm.Name, false) != 0)
                                            {
                                                VmDescrPath = vm.HostGroupPath.Replace(vm.Name, ThisVm.name);
                                                Logger.Writeline(" VM {0} VM.desc : OLD {1} New {2}", ThisVm.name, vm.HostGroupPath, VmDescrPath);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Writeline("For CompVM.Descr = HGPath {0} Conversion Failed: {1}", VmDescrPath, e.ToString());
                                        }
                                        ThisVm.descr = "HG: " + Logger.GetEnglishString(VmDescrPath, false, "");
                                        if (VmmDomain.DETAILED_COMP_LOGGING)
                                        {
                                            Logger.Writeline(" VM {0} HG {1} SS {2}", vm.Name, VmDescrPath, vm.SelfServiceUserRole);
                                        }
                                        // The self-service role is appended to the description
                                        // only when it has a non-empty text form.
                                        if (vm.SelfServiceUserRole != null && !String.IsNullOrEmpty(vm.SelfServiceUserRole.ToString()))
                                        {
                                            ThisVm.descr = ThisVm.descr + " SS: " + Logger.GetEnglishString(vm.SelfServiceUserRole.ToString(), false, "");
                                        }
                                        // With VM additions the OS name fills both os and cfgdOs.
                                        // Without them os is empty and only cfgdOs is set. With no
                                        // OS object both stay unset.
                                        if (vm.OperatingSystem != null)
                                        {
                                            if (vm.HasVMAdditions)
                                            {
                                                ThisVm.os = Logger.GetEnglishString(vm.OperatingSystem.Name, false, "");
                                                ThisVm.cfgdOs = ThisVm.os;
                                            }
                                            else
                                            {
                                                ThisVm.os = String.Empty;
                                                ThisVm.cfgdOs = Logger.GetEnglishString(vm.OperatingSystem.Name, false, "");
                                            }
                                        }
                                        VMComputerSystemState vmState = vm.Status;
                                        // PowerOff, Running and Saved map to their own states;
                                        // every other state reports "unknown".
                                        switch (vmState)
                                        {
                                            case VMComputerSystemState.PowerOff:
                                                ThisVm.state = "poweredOff";
                                                break;
                                            case VMComputerSystemState.Running:
                                                ThisVm.state = "poweredOn";
                                                break;
                                            case VMComputerSystemState.Saved:
                                                ThisVm.state = "suspended";
                                                break;
                                            default:
                                                ThisVm.state = "unknown";
                                                break;
                                        }
                                        compCtrlrCompVmCompRsHv vmRsHv = new compCtrlrCompVmCompRsHv();
                                        vmRsHv.tDn = vmHost.dn;
                                        // Links the VM to its host's dn even when that host was
                                        // rejected as a duplicate above.
                                        ThisVm.compRsHv = new compCtrlrCompVmCompRsHv[] { vmRsHv };


                                        List<compCtrlrCompVmCompLabelVal> CustomPropertyValuePair;
                                        // VMs with no entry from GetVMCustomProperty get no label
                                        // values.
                                        if (true == VmCustomPropertyValue.TryGetValue(vm.ID, out CustomPropertyValuePair))
                                        {
                                            ThisVm.compLabelVal = CustomPropertyValuePair.ToArray();
                                        }
                                        //MAC Address(VM level)
                                        //IP Address(VM level)
                                        //MAC Address(virtual NIC level)
                                        //IP Address(virtual NIC level)
                                        //Operational State(virtual NIC level)
                                        //VM Attached to Virtual Network(virtual NIC level)

                                        // Virtual Network Adapters
                                        List<compCtrlrCompVmCompVNic> nicList = new List<compCtrlrCompVmCompVNic>();
                                        // Created per VM, so vNIC duplicates are only checked
                                        // within the same VM.
                                        ConcurrentDictionary<string, byte> vnicHash = new ConcurrentDictionary<string, byte>();

                                        foreach (var vnic in vm.VirtualNetworkAdapters)
                                        {
                                            try
                                            {
                                                CheckAndSendHBToAPic("SyncCompInventory: VMNic");

                                                // Adapters with no MAC, or with the zeroMac value
                                                // (compared case-insensitively), are left out before
                                                // anything is built.
                                                if (string.IsNullOrEmpty(vnic.MACAddress))
                                                {
                                                    Logger.Writeline("  VMNic MAC Empty - Skipped!!");
                                                    continue;
                                                }

                                                if (string.Equals(vnic.MACAddress.ToString(), zeroMac, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    Logger.Writeline("  VMNic: {0} - Skipped!!", vnic.MACAddress.ToString());
                                                    continue;
                                                }

                                                if (VmmDomain.DETAILED_COMP_LOGGING)
                                                {
                                                    Logger.Writeline("  VMNic: {0}", vnic.MACAddress.ToString());

                                                }

                                                compCtrlrCompVmCompVNic vmnic = new compCtrlrCompVmCompVNic();
                                                vmnic.childAction = "deleteNonPresent";
                                                vmnic.mac = vnic.MACAddress.ToString();

                                                // SlotId counts from zero, so slot 0 is named
                                                // "Network Adapter 1".
                                                int Slot = vnic.SlotId + 1;
                                                vmnic.name = "Network Adapter " + Slot;
                                                vmnic.guid = vnic.ID.ToString();

                                                // The unconnected T2 containers may actually bind to NULL if you do not expressly assert a connection
                                                // to some switch entity?
                                                if (!string.IsNullOrEmpty(vnic.VirtualNetwork))
                                                {
                                                    // A connected adapter is up only while its VM is
                                                    // Running.
                                                    if (vm.Status == VMComputerSystemState.Running)
                                                    {
                                                        vmnic.operSt = "up";
                                                    }
                                                    else
                                                    {
                                                        vmnic.operSt = "down";
                                                    }
                                                    // Set IPv4 and IPv6 Address in compIp Objects
                                                    // Build Object compCtrlrCompVmCompVNicCompIp for each v4/v6 ip addr
                                                    if (vnic.IPv4Addresses.Count > 0)
                                                    {
                                                        vmnic.ip = vnic.IPv4Addresses[0].ToString();
                                                        List<compCtrlrCompVmCompVNicCompIp> compIpObj = new List<compCtrlrCompVmCompVNicCompIp>();

                                                        foreach (var ipv4 in vnic.IPv4Addresses)
                                                        {
                                                            compCtrlrCompVmCompVNicCompIp ip = new compCtrlrCompVmCompVNicCompIp();
                                                            ip.addr = ipv4.ToString();
                                                            ip.childAction = "deleteNonPresent";
                                                            compIpObj.Add(ip);
                                                        }

                                                        foreach (var ipv6 in vnic.IPv6Addresses)
                                                        {
                                                            compCtrlrCompVmCompVNicCompIp ip = new compCtrlrCompVmCompVNicCompIp();
                                                            ip.addr = ipv6.ToString();
                                                            ip.childAction = "deleteNonPresent";
                                                            compIpObj.Add(ip);
                                                        }

                                                        vmnic.compIp = compIpObj.ToArray();
                                                    }

                                                    // Only adapters on the configured logical switch
                                                    // (case-insensitive name match) get a relation to an
                                                    // extension policy.
                                                    if (string.Equals(vnic.VirtualNetwork, LogicalSwitchName, StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        string vmnidn = string.Empty;
                                                        try
                                                        {
                                                            // Note : VMNetwork type is compCtrlrHvsLNodeHvsExtPol instance, Points from vmnic to MO instances in GeneratedMOs.mo .. 
                                                            // compCtrlrHvsLNodeHvsExtPol[] ValueLabelList = new compCtrlrHvsLNodeHvsExtPol[LabelAndValueList.Count()] represents the APIC definitions
                                                            // vnmnic->vmnetwork yields extpol for the compVmNicHvsExtPol against the vmnetwork id remember 
                                                            vmnidn = vnic.VMNetwork.ID.ToString();
                                                            if (VmmDomain.DETAILED_COMP_LOGGING)
                                                            {
                                                                Logger.Writeline("   VMNic Network : {0} {1}", vnic.VMNetwork.Name, vmnidn);
                                                            }
                                                            compCtrlrCompVmCompVNicCompRsDlPol vmnicrsdlpol = new compCtrlrCompVmCompVNicCompRsDlPol();
                                                            // For example, a vNIC on VM network id X points to
                                                            // <switch dn>/extpol-X, matching the dn form of the
                                                            // tenant VM network policies built earlier.
                                                            vmnicrsdlpol.tDn = hvlNodedn + "/extpol-" + vmnidn;     // Get vmnic's VMNetwork ID
                                                            vmnic.compRsDlPol = new compCtrlrCompVmCompVNicCompRsDlPol[] { vmnicrsdlpol };
                                                        }
                                                        catch
                                                        {
                                                            Logger.Writeline("No VMNetwork ID Found");
                                                        }
                                                    }
                                                }

                                                // Added only when the per-VM check returns false.
                                                if (false == CheckMoDuplication(vmnic, "CompVmCompVNicMac", vnicHash, ref duplicateMacInventory, ref zeroMacInventory, vmHost, ThisVm))
                                                {
                                                    nicList.Add(vmnic);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Writeline("VMNic Object creation failed: {0}", e.ToString());
                                                // Aborts this VM only. The return leaves the VM
                                                // worker, so this VM is not added while other VMs
                                                // and hosts continue, and the completion flag is
                                                // cleared.
                                                SyncComputeInventoryAbort("SyncCompInventory: VMNic creation Failed", ctrlr.name, ctrlr.domName, ctrlr.rootContName, InventoryStartTime);
                                                Interlocked.CompareExchange(ref bCompleteInventory, 0, 1);
                                                return;
                                            }
                                        }
                                        ThisVm.compVNic = nicList.ToArray();

                                        // The VM is added only when the per-host check returns
                                        // false.
                                        if (false == CheckMoDuplication(ThisVm, "compCtrlrCompVm", compCtrlrCompVmHash, ref invalidInventoryObjct, ref zeroMacInventory, vmHost, null))
                                        {
                                            vms.Add(ThisVm);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Writeline("VM Object creation failed: {0}", e.ToString());
                                        // Same as the vNIC failure path: the VM is dropped and the
                                        // flag is cleared.
                                        SyncComputeInventoryAbort("SyncCompInventory: VM creation Failed", ctrlr.name, ctrlr.domName, ctrlr.rootContName, InventoryStartTime);
                                        Interlocked.CompareExchange(ref bCompleteInventory, 0, 1);
                                        return;
                                    }
                                });
                            });
                        }
                        catch (Exception e)
                        {
                            Logger.Writeline("Host info query failed: {0}", e.ToString());
                            SyncComputeInventoryAbort("SyncCompInventory: Host query Failed", ctrlr.name, ctrlr.domName, ctrlr.rootContName, InventoryStartTime);
                            // No return is needed here because the group worker ends after the
                            // catch; clearing the flag is enough to block the post.
                            Interlocked.CompareExchange(ref bCompleteInventory, 0, 1);
                        }
                    }
                    );

                    // Runs after every Parallel.ForEach has returned, so the bags are complete;
                    // their order in the arrays is not defined.
                    ctrlr.compHv = hvarr.ToArray();
                    ctrlr.compVm = vms.ToArray();
                    List<compCtrlrCompLabelDef> CompLabelDefs = new List<compCtrlrCompLabelDef>();
                    // Only the dictionary values are sent, so each key contributes exactly one
                    // label definition.
                    foreach (KeyValuePair<string, compCtrlrCompLabelDef> def in compLabelDef)
                    {
                        CompLabelDefs.Add(def.Value);
                    }
                    ctrlr.compLabelDef = CompLabelDefs.ToArray();

                }
                catch (Exception e)
                {
                    Logger.Writeline("Host Groups info query failed: {0}", e.ToString());
                    // Any exception escaping the host-group stage, including ones from the
                    // parallel loops, clears the flag directly, so nothing is posted.
                    bCompleteInventory = 0;
                }
                Logger.Writeline("bCompleteInventory: {0}", bCompleteInventory);
                // The whole tree, including the controller and policies built before the host
                // stage, is posted only when every stage succeeded.
                if (bCompleteInventory == 1)
                {
                    // >>>>> call APIC REST
                    try
                    {
                        CheckAndSendHBToAPic("SyncCompInventory: SendingToApic");
                        // Sends the full tree in one call. With deleteNonPresent set on most
                        // objects, a missing child means removal rather than no change.
                        ApicClient.CompProvUpdate<compCtrlr>(ctrlr);
                        // Runs only after CompProvUpdate returns normally, so invalid or duplicate
                        // reports never travel with a failed post.
                        RaiseOrClearFault_CompInventory(invalidInventoryObjct.ToString(), duplicateMacInventory.ToString(), zeroMacInventory.ToString());
                    }
                    catch (System.Web.Http.HttpResponseException hre)
                    {
                        // Uses the HTTP reason phrase when a response is present, otherwise an
                        // empty string, as the post-failure fault text.
                        string response = (hre.Response != null && !string.IsNullOrEmpty(hre.Response.ReasonPhrase)) ? hre.Response.ReasonPhrase : "";
                        Logger.Writeline("CompProvUpdate failed with {0} HttpResponseException MSG {1} Response {2} \n Details: {3}", Name, hre.Message, response, hre.ToString());
                        RaiseOrClearFault_PostFailed(response);
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline("CompProvUpdate failed with : exception MSG {0} \n Details: {1}", e.Message, e.ToString());
                        string ApicResponse = string.Empty;
                        // For other exceptions the fault text comes from GetInnerExceptionMsg
                        // instead of the outer message.
                        string Response = GetInnerExceptionMsg(e, ref ApicResponse);
                        RaiseOrClearFault_PostFailed(Response);
                    }
                }
                else
                {
                    // Nothing is sent and no fault is raised or cleared, so faults from earlier
                    // runs stay as they were.
                    Logger.Writeline("Host and VM inventory not collected. Skip sending to APIC");
                }
            }
            catch (Exception e)
            {
                // The outer catch only logs, so failures outside the inner handlers neither post
                // nor raise a fault.
                Logger.Writeline("SyncComputeInventory: {0}", e.ToString());
            }
            CheckAndSendHBToAPic("SyncCompInventory");
            // TimeSpan.Hours is 0 to 23, so whole days are dropped. For example, 1 minute 5.2
            // seconds logs as 0:1:5:200.
            TimeSpan duration = (System.DateTime.Now - InventoryStartTime);
            Logger.Writeline("SyncComputeInventory took (hh:mm:ss:ms) {0}:{1}:{2}:{3} for Ctrlr: {4} Dom: {5} Cloud: {6}", duration.Hours, duration.Minutes, duration.Seconds, duration.Milliseconds, ctrlr.name, ctrlr.domName, ctrlr.rootContName);
        }
    }
}
