/*
 * Runs a Windows service that watches this host's virtual switch and keeps the leaves' record of
 * its VM endpoints in step with it. Start sets up logging, the REST client and the switch helpers,
 * then launches one polling thread. On each pass that thread discovers the switch and VTEP, sends
 * discovery and heartbeats to the leaves, and compares the switch's ports with a cache of last
 * known ports to send endpoint attach and detach messages. On timers it also reconciles the IDEps
 * each leaf holds for this host and resyncs scope containers into the switch filter. All state is
 * static and shared by the service callbacks, the polling thread and GetHealth, and OnStop ends
 * the thread by signalling ShutdownEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.vLeaf.Contracts;
using Calranex.ACI.vLeaf.RestClient;

namespace Calranex.ACI.Opflex.HyperV.Agent
{
    /// <summary>
    /// Every field is static, so the polling thread, OnStop and GetHealth all see the same values
    /// whichever instance is running.
    /// </summary>
    internal class Service : ServiceBase
    {
        /// <summary>
        /// Together with EPG_DN_POSTFIX this wraps the tenant/ap/epg path that IsServicesEpg
        /// builds: segments T, A and E give uni/epp/fv-[uni/tn-T/ap-A/epg-E].
        /// </summary>
        private static string EPG_DN_PREFIX = "uni/epp/fv-[uni/tn-";
        private static string EPG_DN_POSTFIX = "]";
        private static string CtrlrName = string.Empty;
        private static string DomName = string.Empty;
        /// <summary>
        /// Set after an OPnic refresh or a successful leaf discovery, and cleared by
        /// UpdateVmInventory once an inventory send succeeds, so a full inventory goes out again
        /// after either event.
        /// </summary>
        private static bool needODevInvUpdate = false;
        /// <summary>
        /// Raised when discovery clears dpAttrPortList, and lowered by the first later pass that
        /// gets past the heartbeat step; that pass sets needDiscovery so the list is rebuilt from
        /// ports with a non-zero dpAttr. Because it is a field, a pass that fails the heartbeat
        /// leaves it raised for the next pass.
        /// </summary>
        private static bool dpAttrPortListCleared = false;
        /// <summary>
        /// Created in Start before the polling thread runs and set once in OnStop, so OnStop must
        /// not run before Start.
        /// </summary>
        public static ManualResetEvent ShutdownEvent = null;
        /// <summary>
        /// Counts successful discoveries since the last OPnic refresh. A value of zero forces a
        /// refresh on the next successful DiscoverSwitchSettings because 0 modulo any non-zero
        /// number is 0, which is why the failure paths and the polling loop's error handler reset
        /// it.
        /// </summary>
        public static int RefreshOPnicCount = 0;
        /// <summary>
        /// Number of successful discoveries between forced OPnic refreshes, sized to two minutes of
        /// poll sleeps. With a 5000 ms interval it is (60 / 5) * 2 = 24. Both divisions are integer
        /// divisions, and the value is computed once, when the class is first used, from the
        /// interval as it is at that moment.
        /// </summary>
        public static int Max_RefreshOPnicCount = (int)((60 / (Abbreviation.HVAgent_WmiPollInterval / 1000)) * 2);
        /// <summary>
        /// Seconds between IDEp reconciliations, compared against TotalSeconds in ProcessVmEvents;
        /// Scope_SYNC_INTERVAL plays the same role for scope resyncs.
        /// </summary>
        private static double IDEP_SYNC_INTERVAL = 120 ;
        private static double Scope_SYNC_INTERVAL = 60 ;
        /// <summary>
        /// Health snapshot returned by GetHealth and pushed to the REST server after every pass. A
        /// pass that returns replaces it with that pass's status, while a pass that throws keeps
        /// the previous snapshot and records the error on it.
        /// </summary>
        static VLeafAgentStatus LatestStatus;
        public static HypervNvgreUtils PsHelper;
        static HypervNvgreRouting NvgreRouting;
        public static Thread ThreadPoller;
        /// <summary>
        /// The constructor sets Last_IDEP_Sync to now, so the first reconciliation waits
        /// IDEP_SYNC_INTERVAL unless a successful discovery backdates it. Last_Scope_Sync starts as
        /// DateTime.MinValue, so the first pass that reaches the timer checks runs a scope sync.
        /// </summary>
        static DateTime Last_IDEP_Sync;
        static DateTime Last_Scope_Sync;
        /// <summary>
        /// Gateway to the switch filter. It reads opaque switch properties and pushes VLAN, scope,
        /// scope-container and feature settings, and both the instance and the static methods use
        /// it.
        /// </summary>
        static SwitchFilterBroker broker;
        static SwitchUtilities switchUilities;
       
        /// <summary>
        /// Resets the health snapshot and starts the IDEp timer; both are static fields, so every
        /// construction resets them for the whole service.
        /// </summary>
        private Service()
        {
            LatestStatus = new VLeafAgentStatus();
            Last_IDEP_Sync = DateTime.Now;
        }

        static object syncRoot = new object();
        static Service instance;
        public static Service Instance
        {
            get
            {
                return instance;
            }
            
        }
        /// <summary>
        /// Creates the instance under syncRoot on the first call and returns it; the Instance
        /// property returns null until this has run once.
        /// </summary>
        public static Service GetInstance()
        {
            if (instance == null)
            {
                lock (syncRoot)
                {
                    
                    instance = new Service();
                }
               
            }
            return instance;
        }
         
        /// <summary>
        /// Start runs before the base class is notified, so the polling thread is already running
        /// when OnStart returns.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start();
            base.OnStart(args);
        }

        /// <summary>
        /// Shutdown order: the REST listener port is stopped first, then the polling thread is
        /// signalled and given up to 10000 ms to finish its current pass before it is aborted. A
        /// pass that is sleeping or talking to leaves only sees the signal when it gets back to the
        /// loop check.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Writeline("Calling leafTarget Port closed for listening port.");
            RestClient.StopleafTargetPort(80);

            Logger.Writeline("Setting stopped event signalled.");
            ShutdownEvent.Set();

            if (!ThreadPoller.Join(10000))
            { // give the thread 10 seconds to stop
                Logger.Writeline("Thread 10 seconds timeout occurredm calling Abort thread.");
                ThreadPoller.Abort();
            }

            Logger.Writeline("Calling service onStop notification routine.");
            base.OnStop();
            Logger.Writeline(EventLogEntryType.Information, "APIC Hyperv Agent Service Stopped.");
        }

        /// <summary>
        /// Setup order matters. Logger.Init must come before any log write, PsHelper needs its
        /// runspace before HypervNvgreRouting is built on it, and ShutdownEvent must exist before
        /// the thread that loops on it starts. Start returns once the thread is launched, and all
        /// further work happens on ThreadPoller.
        /// </summary>
        public void Start()
        {
            var curAssem = System.Reflection.Assembly.GetExecutingAssembly();
            var assemblyVersion = curAssem.GetName().Version;
            // The version and the last-write time of this assembly only appear in the startup log
            // line.
            var dTime = new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).LastWriteTime;

            Logger.Init(Logger.eLogSource.HyperV, System.Reflection.Assembly.GetExecutingAssembly());

            Logger.Writeline(EventLogEntryType.Information, "Started APIC Hyperv Agent, Version: {0} BuildDate {1}", assemblyVersion.ToString(), dTime.ToString());

            Abbreviation.InitApicVMMAbbreviation("10.0.0.30");

            // Sets TLS 1.2 process-wide for ServicePointManager connections before any REST
            // traffic starts.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            RestClient.SetleafTargetPort(80);
            PsHelper = new HypervNvgreUtils();
            PsHelper.InitRunspace();

            broker = new SwitchFilterBroker();
            switchUilities = new SwitchUtilities();

            NvgreRouting = new HypervNvgreRouting(PsHelper);

            ShutdownEvent = new ManualResetEvent(false);
            ThreadPoller = new Thread(StartWMIPolling);
            ThreadPoller.Start();

           
        }

        /// <summary>
        /// Returns LatestStatus, which the polling thread replaces after every pass that returns
        /// and annotates after a pass that throws.
        /// </summary>
        public static VLeafAgentStatus GetHealth()
        {
            return LatestStatus;
        }
        /// <summary>
        /// Body of the polling thread. The collections declared here persist across passes.
        /// lastKnownPorts maps MAC to the last port state sent to the leaves, opflexScopes maps
        /// scope container DNs to their last synced timestamps, and dpAttrPortList holds the MACs
        /// of ports with a non-zero dpAttr. Each pass builds a fresh status, runs ProcessVmEvents,
        /// reports health, then sleeps.
        /// </summary>
        private void StartWMIPolling()
        {
            Dictionary<string, PortInfo> lastKnownPorts = new Dictionary<string, PortInfo>();
            HashSet<string> lastKnownVms = new HashSet<string>();

            Dictionary<string, string> opflexScopes = new Dictionary<string, string>();

            HashSet<string> dpAttrPortList = new HashSet<string>();

            // WaitOne(0) tests the event without waiting, so a shutdown is noticed at the start of
            // a pass, after the previous sleep has ended.
            while (!ShutdownEvent.WaitOne(0))
            {
                VLeafAgentStatus status = new VLeafAgentStatus();
                Logger.Writeline("<<<< TRACE_LOOP : LOOP START >>>>");

                try
                {
                    // A false result means switch discovery, the controller name or the status
                    // heartbeat failed. Discovery is reset so the next pass rediscovers the
                    // leaves, and LatestStatus still takes this pass's partly filled status.
                    if (ProcessVmEvents(lastKnownPorts, status, lastKnownVms, opflexScopes, dpAttrPortList) == false)
                    {
                        VleafClientManager.ResetDiscovery("StartWMIPolling");
                    }
                    LatestStatus = status;
                }
                catch (Exception ex)
                {
                    // Any exception from the pass also resets discovery. The error is written onto
                    // the previous LatestStatus, because the new status was never assigned, so
                    // health keeps the last good fields together with the error.
                    VleafClientManager.ResetDiscovery("StartWMIPolling on ProcessVMEvents Failed");
                    LatestStatus.LastRecordedError = new VLeafError();
                    LatestStatus.LastRecordedError.ErrorMsg = ex.ToString();
                    LatestStatus.LastRecordedError.ErrorTime = DateTime.Now.ToString();

                    Logger.Writeline("Encountered an Exception Message {0}. \n Details: {1}", ex.Message, ex.ToString());

                    // RefreshOPnicCount is zeroed only when OPnics are already known and the
                    // message matches one of the three switch-lookup errors, compared
                    // case-insensitively. The next successful discovery then refreshes the OPnics.
                    if (VleafClientManager.allOPnics.Count > 0)
                    {
                        // Try To Recover Switch/ APIC loss by Reset RefreshOPnicCount so that OPnics are refreshed.
                        if (String.Compare(ex.Message, Abbreviation.HVAgent_Err_NoAPicSwitch, true) == 0 ||
                            String.Compare(ex.Message, (Abbreviation.HVAgent_Err_NoSwitchWithPrefix + Abbreviation.PREFIX_LogicalSwitch), true) == 0 ||
                            String.Compare(ex.Message, (Abbreviation.HVAgent_Err_MultipleVTEPFound + Abbreviation.PREFIX_LogicalSwitch), true) == 0)
                        {
                            RefreshOPnicCount = 0;
                        }
                    }                    
                }
                try
                {
                    // Health reporting has its own try block, so a failure here is logged and the
                    // loop still sleeps and continues.
                    VleafRestServer.RestServerImp.UpdateHealthStatus(LatestStatus);
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Update health status Encountered an Exception Mesasage {0} \n Details {1} ", ex.Message, ex.ToString());
                }

                Logger.Writeline("<<<< TRACE_LOOP : LOOP END >>>>");

                // Sleeps HVAgent_WmiPollInterval milliseconds, the same value
                // Max_RefreshOPnicCount is derived from.
                Thread.Sleep(Abbreviation.HVAgent_WmiPollInterval);

            }

            Logger.Writeline(EventLogEntryType.Information, "APIC Hyperv Agent Service Stopped.");

        }

        /// <summary>
        /// Fills info from the switch, finds this host's VTEP and the controller settings, and
        /// stores them in status and VleafClientManager. It returns false, and the pass stops, when
        /// the VTEP MAC or a usable IP is missing, or when the controller or domain name is empty;
        /// only the first two cases zero RefreshOPnicCount. On success it may refresh OPnics and
        /// then increments RefreshOPnicCount.
        /// </summary>
        private bool DiscoverSwitchSettings(VLeafAgentStatus status, SwitchInfo info)
        {
            DateTime time1 = DateTime.Now;
            // Timed only for the log. The same info object, including its PortList, is what
            // ProcessVmEvents diffs afterwards.
            switchUilities.GetSwitchPortInfoFromExtension(info);
            DateTime time2 = DateTime.Now;
            TimeSpan diff = time2 - time1;

            Logger.Writeline("****************************************** SWITCH PORT INFO TOOK {0} Seconds",
            diff.TotalSeconds);

            if (String.IsNullOrEmpty(info.InternalPortMac))
            {
                Logger.Writeline("Cannot find the VTEP interface, will try again ...");
                RefreshOPnicCount = 0;
                return false;
            }

            string vnetName = string.Empty;
            string subnetMask = string.Empty;
            string vtepAddress = NetworkingUtilities.GetInterfaceIP(info.InternalPortMac, ref vnetName, ref subnetMask);

            // An address containing 169.254. is an IPv4 link-local address, meaning the interface
            // has no assigned IP yet, so it is treated like no address at all.
            if (String.IsNullOrEmpty(vtepAddress) || vtepAddress.Contains("169.254."))
            {
                Logger.Writeline("Cannot find IP on the VTEP interface, will try again ...");
                RefreshOPnicCount = 0;
                return false;
            }

            status.HostName = VleafRestServer.RestServerImp.GetHostName();

            //
            //  This is the same VTEP as IP VTEP addresses pick by leaf.
            //
            status.VtepAddress = vtepAddress;

            // Compared with the previous pass's status so that the discovery event-log entry is
            // written only when the VTEP address differs.
            if (LatestStatus.VtepAddress != status.VtepAddress)
            {
                Logger.Writeline(EventLogEntryType.Information, " Discovered VTEP address is {0} Macaddress is {1} vTepNetworkName: {2} VtepSubnetMask {3}", vtepAddress, info.InternalPortMac, vnetName, subnetMask);
            }
            // The result of SetVtepInfo is held as vTepUpdated and, together with a
            // case-insensitive comparison of the switch's anycast address against the stored one,
            // decides whether both anycast fields are overwritten below.
            bool vTepUpdated = VleafClientManager.SetVtepInfo(vtepAddress, info.InternalPortMac, vnetName, subnetMask);
            VleafRestServer.RestServerImp.SetLocalIP(vtepAddress);

            SwitchFilterOpaqueData ctlrData = broker.GetSwitchPropertyOpaqueData(info.Name);

            if (String.IsNullOrEmpty(ctlrData.VMMController))
            {
                Logger.Writeline("Controller name is empty!!");
                return false; // Discovery not succesfull if Controller name is empty.
            }

            if (String.IsNullOrEmpty(ctlrData.VMMDomain))
            {
                Logger.Writeline("DomainName is empty!!");
                return false; // Discovery not succesfull if domain name is empty.
            }
            // The language setting is forwarded only when present, so an empty value leaves the
            // logger's earlier setting in place.
            if (!String.IsNullOrEmpty(ctlrData.NonEnglish))
            {
                Logger.SetApicNonEnglishSupport(ctlrData.NonEnglish);
            }
            VleafClientManager.CtrlrName = ctlrData.VMMController;
            if ((vTepUpdated == true) || (String.Compare(ctlrData.AnyCastIP, VleafClientManager.vswitch_LeafAnycastAddr, true) != 0))
            {
                // Update anycast on vtep update or anycast update.
                VleafClientManager.vswitch_LeafAnycastAddr = ctlrData.AnyCastIP;
                VleafClientManager.LeafAnycastAddr = ctlrData.AnyCastIP;
            }
            VleafClientManager.DomainName = ctlrData.VMMDomain;

            Logger.Writeline("CtrlrName:{0}, DomainName:{1}, SCVMM_LeafAnycastAddr:{2}, MPodAnyCastAddr {3}",
                VleafClientManager.CtrlrName, VleafClientManager.DomainName, VleafClientManager.vswitch_LeafAnycastAddr, VleafClientManager.LeafAnycastAddr);

            // OPnics are refreshed when none are known yet or when the counter is a multiple of
            // Max_RefreshOPnicCount. With a Max of 24: a refresh at count 0 leaves it at 0, the
            // increment below makes it 1, counts 1 to 23 skip, and count 24 refreshes, is reset,
            // and becomes 1 again. Every refresh also flags a full inventory send.
            if ((VleafClientManager.allOPnics.Count == 0) || ((RefreshOPnicCount % Max_RefreshOPnicCount) == 0))
            {
                //pass Switch ID to Update all OPnics
                try
                {
                    NetworkingUtilities.RefreshAllOPnics(info, PsHelper);
                }
                catch (Exception exp)
                {
                    // A refresh failure is caught and printed to the console, so discovery still
                    // returns true.
                    Console.WriteLine("\n RefreshAllOPnics() for vswitch name: {0} Failed. Exception: {1} \n", info.Name, exp);
                }
                if (RefreshOPnicCount != 0)
                {
                   RefreshOPnicCount = 0;
                }   
                needODevInvUpdate = true;
            }
            RefreshOPnicCount++;
            return true;
        }
        /// <summary>
        /// Port caches are keyed by MAC address alone. SendEpTransition, the dpAttr sweep and
        /// ReconcileIDEps look ports up by the raw MacAddress and depend on this key.
        /// </summary>
        private static string GetKeyFromPortInfo(PortInfo port)
        {
            return port.MacAddress;
        }

        /// <summary>
        /// Joins MAC and VLAN into one key: MAC 00-15-5D-00-00-01 with VLAN 100 gives
        /// 00-15-5D-00-00-01_vlan-100.
        /// </summary>
        private static string GetKeyFromMacAndVlan_Info(string macAddress, UInt32 vlan)
        {
            return macAddress + "_vlan-" + vlan;
        }

        /// <summary>
        /// One pass of endpoint sync: discover the switch, rediscover the leaves if needed, refresh
        /// controller and anycast, send a heartbeat, check for a switch cleanup, diff current ports
        /// against lastKnownPorts, detach, attach, then run the timed IDEp and scope
        /// reconciliation. It returns false only when switch discovery, the controller name or the
        /// status heartbeat fails. A port whose detach fails stays cached, so the next pass detects
        /// it again.
        /// </summary>
        private bool ProcessVmEvents(Dictionary<string, PortInfo> lastKnownPorts, VLeafAgentStatus status, HashSet<string> lastKnownVms, Dictionary<string, string> opflexScopes, HashSet<string> dpAttrPortList)
        {
            bool needDiscovery = false;

            List<PortInfo> portsToAttach = new List<PortInfo>();
            List<PortInfo> portsToDetach = new List<PortInfo>();
            SwitchInfo switchInfo = new SwitchInfo();

            Logger.Writeline("<<<< TRACE_LOOP : DISCOVER >>>>");

            if (DiscoverSwitchSettings(status, switchInfo) == false)
            {
                return false;
            }

            VleafClientManager.SwitchName = switchInfo.Name;

            // When leaf discovery must be redone and succeeds, every cache is dropped. As a result
            // all current ports count as new and are attached again in this pass.
            if (VleafClientManager.IsDiscoveryDone() == false)
            {
                Logger.Writeline("Need Discovery .... calling SendDiscoverToLeaf() ");

                needDiscovery = VleafClientManager.SendDiscoverToLeaf();

                if (needDiscovery == true) //Update only discovery is succesfull.
                {
                    Logger.Writeline("CLEARING ALL CACHE......RUNNING DATA TRAFIC MAY INERRUPT IN useg IP/MAC Attr Policy..");
                    // On Discovery, clear cache, leaf may be down or leaf addr change ...
                    needODevInvUpdate = true;
                    lastKnownPorts.Clear();
                    opflexScopes.Clear();
                    dpAttrPortList.Clear();
                    dpAttrPortListCleared = true;

                    // Force OpFlex Sync by setting time behind sync interval.
                    Last_IDEP_Sync = DateTime.Now - new TimeSpan(0, 0, (int)(IDEP_SYNC_INTERVAL * 2));
                    // Both timers are backdated by twice their interval, 240 and 120 seconds, so
                    // the elapsed-time checks at the end of this pass both run their
                    // reconciliation.
                    Last_Scope_Sync = DateTime.Now - new TimeSpan(0, 0, (int)(Scope_SYNC_INTERVAL * 2));

                    Logger.Writeline("DPAttr Update: Clear");
                }
            }

            /*
             *  Gather all switch name properties.  Just in case if something is not right, detach and update switch properties.
             */
            SwitchFilterOpaqueData ctlrData = broker.GetSwitchPropertyOpaqueData(switchInfo.Name);

            // The properties are read again after leaf discovery, so a controller name that became
            // empty in between still stops the pass.
            if (String.IsNullOrEmpty(ctlrData.VMMController))
            {
                Logger.Writeline("Controller name is empty!!");
                return false; // Discovery not succesfull if Controller name is empty.
            }
            VleafClientManager.CtrlrName = ctlrData.VMMController;

            // Here only an anycast difference updates the stored addresses; the VTEP-change case
            // is handled in DiscoverSwitchSettings.
            if (String.Compare(ctlrData.AnyCastIP, VleafClientManager.vswitch_LeafAnycastAddr, true) != 0)
            {
                // Update anycast on vtep update or anycast update.
                Logger.Writeline("AnyCast Change Detected: CtrlrName:{0}, new:{1} old {2} used {3}", VleafClientManager.CtrlrName, ctlrData.AnyCastIP, VleafClientManager.vswitch_LeafAnycastAddr, VleafClientManager.LeafAnycastAddr);
                VleafClientManager.vswitch_LeafAnycastAddr = ctlrData.AnyCastIP;
                VleafClientManager.LeafAnycastAddr = ctlrData.AnyCastIP;
            }
            Logger.Writeline("CtrlrName:{0}, LeafAnycastAddr:{1}", VleafClientManager.CtrlrName, VleafClientManager.LeafAnycastAddr);


            Logger.Writeline("***** LAST known Port count is {0}", lastKnownPorts.Keys.Count);



            //
            // Send Current Port Details from Last Know Port List , to all leaf's
            // If any
            // failure send else, respond to anycast addr and return.

            if (VleafClientManager.SendHBToLeafOnHBTimeout(status) == false)
            {
                Logger.Writeline("Failed to send hearbeat to ALL leafs." +
                    "ResetDiscoveryNeeded is {0}", VleafClientManager.ResetDiscoveryNeeded.ToString());
                // The heartbeat carries this pass's status. If it does not reach the leaves, the
                // pass stops before touching any port, the caller resets discovery, and the caches
                // are rebuilt once rediscovery succeeds.
                return false;
            }

            // Uses up the flag set when discovery cleared dpAttrPortList, which may have happened
            // on an earlier pass that failed its heartbeat, so that the port loop below refills
            // the list.
            if (dpAttrPortListCleared == true)
            {
                dpAttrPortListCleared = false;
                needDiscovery = true;
            }
            //
            //  Check if there was a inserted extension event. This means switch was removed and attached.
            //  This is done to automatically clean up stale vlan condition, which can occur
            //  if controller name or domain name changes.  SCVMM won't send port deleted event.

            bool switchCleanEvent = broker.CleanupSwitch(switchInfo.Name);

            // After a cleanup event, every IDEp this host holds on every leaf is detached. Ports
            // already in lastKnownPorts are recreated by the missing-IDEp phase of the next
            // reconciliation, while new ports in this pass take their VLAN from the leaf in the
            // attach loop.
            if (switchCleanEvent == true)
            {
                ClearIDEpsOnAllLeaf();
            }

            VleafClientManager.SendHBToLeafOnHBTimeout(null); // Send HB using cached value, on above update failure.

            Dictionary<string, PortInfo> currentPorts = new Dictionary<string, PortInfo>();
            Dictionary<string, PortInfo> vlansConfigured = new Dictionary<string, PortInfo>(); //for restoring the vlan binding in the VSwitch

            // Ports without a MAC or a VM network name are skipped and never enter currentPorts,
            // so a cached port that loses its network name is treated as gone and detached.
            foreach (var port in switchInfo.PortList.Values)
            {
                if (String.IsNullOrEmpty(port.MacAddress) || String.IsNullOrEmpty(port.VmNetworkName))
                {
                    Logger.Writeline("## Error Cannot add port to lkp empty {0}, {1}", port.MacAddress, port.VmNetworkName);
                    continue;
                }

                var key = GetKeyFromPortInfo(port);
                // A MAC not seen before is queued for attach and cached at once, before the attach
                // is sent.
                if (!lastKnownPorts.ContainsKey(key))
                {
                    portsToAttach.Add(port);

                    lastKnownPorts.Add(key, port);
                    Logger.Writeline("LKP_ADD_Port: {0}: {1}: {2}: {3}: pvlan {4} sVlan  {5} : {6}: {7} dp: {8}",
                                        port.Id, port.MacAddress, port.VmName, port.Vlan, port.PvlanMode,
                                        port.SecondaryVlanId, port.scopeContID, port.VmNetworkName, port.dpAttr);


                }
                // Dictionary.Add throws on a second port with the same MAC, which ends the pass
                // through the polling loop's exception handler.
                currentPorts.Add(key, port);

                // Only a pass that follows a cleared dpAttrPortList re-adds the current ports with
                // a non-zero dpAttr here; otherwise the attach loop and the stale sweep below
                // maintain the list.
                if (needDiscovery == true && port.dpAttr != 0)
                {
                    // allow mismatch properties update to switch on rediscovery.
                    Logger.Writeline("Refreshed dpAttrPortList, adding:{0}", key);
                    dpAttrPortList.Add(key);
                }
            }
            if (needDiscovery == true)
            {
                needDiscovery = false;
            }

            Logger.Writeline("<<<< TRACE_LOOP : DETACH START >>>>");

            //
            // Check For Stale entries and remove them.
            //
            List<string> RemovestaleEntries = new List<string>();
            // A MAC is dropped from dpAttrPortList when its port is gone or now has dpAttr 0.
            // Removal happens in a second loop because a HashSet cannot be changed while it is
            // enumerated. RemovestaleEntries also selects ports whose VLAN is reapplied from the
            // leaf, and it is passed to the reconciliation.
            foreach (string dpPort in dpAttrPortList)
            {
                PortInfo portInfo = null;
                if (!currentPorts.TryGetValue(dpPort, out portInfo))
                {
                    RemovestaleEntries.Add(dpPort);
                    Logger.Writeline("Found Detached dpAttrPort:{0}", dpPort);
                }

                if (portInfo != null && portInfo.dpAttr == 0)
                {
                    RemovestaleEntries.Add(dpPort);
                    Logger.Writeline("Found stale dpAttrPort:{0}", dpPort);
                }
            }
            foreach (string dpPort in RemovestaleEntries)
            {
                dpAttrPortList.Remove(dpPort);
                Logger.Writeline("Removed:{0} from dpAttrPortList", dpPort);
            }


            //
            // Entries needed for NOVLan.
            //
            Dictionary<string, PortInfo> compEpPD = new Dictionary<string, PortInfo>();
            // A VLAN change queues the cached copy for detach with its old VLAN, so the detach
            // matches what the leaf holds. After a successful detach the port leaves the cache,
            // and the next pass attaches it with the new VLAN. Cached ports missing from the
            // switch are queued for detach as well.
            foreach (var knownPort in lastKnownPorts)
            {
                PortInfo port;
                if (currentPorts.TryGetValue(knownPort.Key, out port))
                {
                    if (knownPort.Value.Vlan != port.Vlan)
                    {
                        portsToDetach.Add(knownPort.Value);
                    }
                    // These fields are refreshed in the cache without any message to the leaf; so
                    // are VmNetworkName and VmName below.
                    knownPort.Value.scopeContID = port.scopeContID;
                    knownPort.Value.dpAttr = port.dpAttr;

                    if (knownPort.Value.Vlan != port.Vlan ||
                        knownPort.Value.PvlanMode != port.PvlanMode ||
                        knownPort.Value.SecondaryVlanId != port.SecondaryVlanId)
                    {
                        Logger.Writeline("SCVMM change detected: V {0} {1}, PVlan {2} {3}, sVlan {4} {5}",
                            knownPort.Value.Vlan, port.Vlan, knownPort.Value.PvlanMode, port.PvlanMode,
                                    knownPort.Value.SecondaryVlanId, port.SecondaryVlanId);

                        // The PVLAN mode and secondary VLAN are copied only when the primary VLAN
                        // is unchanged; after a VLAN change the old values stay for the detach.
                        if (knownPort.Value.Vlan == port.Vlan)
                        {
                            knownPort.Value.PvlanMode = port.PvlanMode;
                            knownPort.Value.SecondaryVlanId = port.SecondaryVlanId;
                        }
                    }

                    if (knownPort.Value.VmNetworkName != port.VmNetworkName || knownPort.Value.VmName != port.VmName)
                    {
                        Logger.Writeline("SCVMM change detected: vmNetwork: {0} {1} vmName {2} {3}",
                            knownPort.Value.VmNetworkName, port.VmNetworkName, knownPort.Value.VmName, port.VmName);

                        knownPort.Value.VmNetworkName = port.VmNetworkName;
                        knownPort.Value.VmName = port.VmName;
                    }
                }
                else
                {
                    portsToDetach.Add(knownPort.Value);
                }


                // The leaf's VLAN is pushed to the switch port only for cached ports with VLAN 0
                // or whose MAC the dpAttr sweep just removed. Because the loop runs over the whole
                // cache, this includes ports queued for detach and ports added in this pass.
                if (knownPort.Value.Vlan != 0 && !RemovestaleEntries.Exists(delegate (string staleMac) { return staleMac.Equals(knownPort.Value.MacAddress); }))
                {
                    continue;
                }

                // Each VM network is queried once per pass: compEpPD keeps the answer by network
                // name, so later ports on the same network reuse it. If several leaves are
                // primary, the first one's answer is used for the rest of the pass.
                foreach (var leaf in VleafClientManager.allLeafs.Values)
                {
                    if (leaf.isPrimaryLeaf == false)
                    {
                        continue;
                    }

                    if (compEpPD.TryGetValue(knownPort.Value.VmNetworkName, out var CachedPort))
                    {
                        Logger.Writeline("Update port to compEpPD[Cached] VLAN MAC:{0} VLAN:{1} PVlanMode:{2} SecondaryVlan:{3} knownPortVlan:{4} switchCleanEvent:{5}",
                                                                 knownPort.Value.Name, CachedPort.Vlan, CachedPort.PvlanMode, CachedPort.SecondaryVlanId, knownPort.Value.Vlan, switchCleanEvent);


                        broker.UpdateSwitchPortVlanID(knownPort.Value.MacAddress,
                                            (Int16)CachedPort.Vlan,
                                            (NDIS_SWITCH_PORT_PVLAN_MODE)CachedPort.PvlanMode,
                                            (Int16)CachedPort.SecondaryVlanId);
                    }
                    else
                    {
                        UInt32 PvlanMode;
                        Int16 SecondaryVlan;
                        // QueryCompEpPDVlan returns VLAN 0 and mode 0 when the leaf has no entry
                        // or it cannot be parsed, and those zeros are pushed to the switch as they
                        // are.
                        var vlan = QueryCompEpPDVlan(leaf.LeafAddr, knownPort.Value.VmNetworkName, out PvlanMode, out SecondaryVlan);
                        PortInfo compEpPDInfo = new PortInfo();
                        compEpPDInfo.Vlan = (UInt16)vlan;
                        compEpPDInfo.PvlanMode = PvlanMode;
                        compEpPDInfo.SecondaryVlanId = (UInt16)SecondaryVlan;
                        compEpPD.Add(knownPort.Value.VmNetworkName, compEpPDInfo);
                        Logger.Writeline("Update port to compEpPD VLAN MAC:{0} VLAN:{1} PVlanMode:{2} SecondaryVlan:{3} knownPortVlan:{4} switchCleanEvent:{5}",
                                                                            knownPort.Value.Name, vlan, PvlanMode, SecondaryVlan, knownPort.Value.Vlan, switchCleanEvent);

                        broker.UpdateSwitchPortVlanID(knownPort.Value.MacAddress, (Int16)vlan, (NDIS_SWITCH_PORT_PVLAN_MODE)PvlanMode, SecondaryVlan);
                    }
                }
            }

            // Detaches are sent before attaches. A failed detach leaves the port cached, so it is
            // detected and retried on the next pass.
            foreach (var port in portsToDetach)
            {
                Logger.Writeline(EventLogEntryType.Information, " DETACH: VM port {0} MacAddress {1} Vlan {2} pvlan {3} sVlan {4} VmNetworkName {5}", port.Name, port.MacAddress, port.Vlan, port.PvlanMode, port.SecondaryVlanId, port.VmNetworkName);

                if (SendEpTransition(port, true, dpAttrPortList)) //isDettach is true
                {
                    lastKnownPorts.Remove(GetKeyFromPortInfo(port));
                    Logger.Writeline("LKP_Remove_Port: {0}: {1}: {2}: {3}: pvlan {4} sVlan  {5} : {6}: {7} dp: {8}",
                                        port.Id, port.MacAddress, port.VmName, port.Vlan, port.PvlanMode,
                                        port.SecondaryVlanId, port.scopeContID, port.VmNetworkName, port.dpAttr);
                }
            }

            Logger.Writeline("<<<< TRACE_LOOP : DETEACH_END >>>>");

            Logger.Writeline("<<<< TRACE_LOOP : ATTACH_START >>>>");

            //
            //  The attach processing logic is same as VMM notification of VM port creation.
            //
            foreach (var port in portsToAttach)
            {
                // Only when a switch cleanup happened in this pass does each new port take its
                // VLAN, PVLAN mode and secondary VLAN from a primary leaf before attaching;
                // otherwise it attaches with the values read from the switch.
                foreach (var leaf in VleafClientManager.allLeafs.Values)
                {
                    if (leaf.isPrimaryLeaf == false)
                    {
                        continue;
                    }

                    if (switchCleanEvent == true)
                    {
                        if (compEpPD.TryGetValue(port.VmNetworkName, out var CachedPort))
                        {
                            Logger.Writeline("Update port to compEpPD VLAN MAC:{0} VLAN:{1} PVlanMode:{2} SecondaryVlan:{3} knownPortVlan:{4} switchCleanEvent:{5} dpAttr:{6}",
                                                              port.Name, CachedPort.Vlan, CachedPort.PvlanMode, CachedPort.SecondaryVlanId, port.Vlan, switchCleanEvent, port.dpAttr);


                            broker.UpdateSwitchPortVlanID(port.MacAddress,
                                                (Int16)CachedPort.Vlan,
                                                (NDIS_SWITCH_PORT_PVLAN_MODE)CachedPort.PvlanMode,
                                                (Int16)CachedPort.SecondaryVlanId);
                        }
                        else
                        {
                            UInt32 PvlanMode;
                            Int16 SecondaryVlan;
                            var vlan = QueryCompEpPDVlan(leaf.LeafAddr, port.VmNetworkName, out PvlanMode, out SecondaryVlan);
                            Logger.Writeline("Update port to compEpPD VLAN MAC:{0} VLAN:{1} PVlanMode:{2} SecondaryVlan:{3} knownPortVlan:{4} switchCleanEvent:{5} dpAttr:{6}",
                                                                port.Name, vlan, PvlanMode, SecondaryVlan, port.Vlan, switchCleanEvent, port.dpAttr);
                            port.Vlan = (UInt16)vlan;
                            port.PvlanMode = PvlanMode;
                            port.SecondaryVlanId = (UInt16)SecondaryVlan;
                            // The port object itself is cached here, so later ports on the same
                            // network copy the VLAN values just written into it.
                            compEpPD.Add(port.VmNetworkName, port);
                            broker.UpdateSwitchPortVlanID(port.MacAddress, (Int16)vlan, (NDIS_SWITCH_PORT_PVLAN_MODE)PvlanMode, SecondaryVlan);
                        }
                    }
                }

                // The dpAttr list is brought in line with the port before SendEpTransition, which
                // reads the list to choose the dpAttr it sends.
                if (port.dpAttr != 0 && !dpAttrPortList.Contains(GetKeyFromPortInfo(port)))
                {
                    dpAttrPortList.Add(GetKeyFromPortInfo(port));
                }else if (port.dpAttr == 0 && dpAttrPortList.Contains(GetKeyFromPortInfo(port)))
                {
                    dpAttrPortList.Remove(GetKeyFromPortInfo(port));
                }

                Logger.Writeline(EventLogEntryType.Information, " ATTACH: VM port {0} MacAddress {1} Vlan {2} VmNetworkName {3} dpAttr {4}", port.Name, port.MacAddress, port.Vlan, port.VmNetworkName,port.dpAttr);
                // The result is not checked. The port is already cached, so a failed attach is not
                // retried by the diff and is recreated instead as a missing IDEp during
                // reconciliation.
                SendEpTransition(port, false, dpAttrPortList); // isDetach is false
            }

            // vlansConfigured is a MAC-keyed copy of the cache after detaches and attaches, which
            // reconciliation uses as the set of IDEps each leaf should hold.
            foreach (var lastKnownPort in lastKnownPorts.Values)
            {
                vlansConfigured.Add(lastKnownPort.MacAddress, lastKnownPort);
            }
            Logger.Writeline("<<<< TRACE_LOOP : ATTACH_END >>>>");

            VleafClientManager.SendHBToLeafOnHBTimeout(null); // Send HB using cached value, on above update failure.

            DateTime now = DateTime.Now;
            TimeSpan idepSyncTime = now - Last_IDEP_Sync;
            TimeSpan scopesSyncTime = now - Last_Scope_Sync;

            Logger.Writeline("Time since last idep sync is {0} seconds", idepSyncTime.TotalSeconds);
            // Runs once IDEP_SYNC_INTERVAL seconds have passed, for example after 121 seconds but
            // not after 119. The timestamp is taken after reconciliation finishes, so the next
            // wait starts at the end of what may be a long run.
            if (idepSyncTime.TotalSeconds >= IDEP_SYNC_INTERVAL)
            {
                Logger.Writeline("Need idep sync");
                //
                //  Iterate through all IDEp's and prune unwanted IDEPs.
                //
                ReconcileIDEpsOnAllLeaf(vlansConfigured, lastKnownPorts, opflexScopes, dpAttrPortList, RemovestaleEntries);
                Last_IDEP_Sync = DateTime.Now;
            }
            // Scope sync has its own 60-second timer and runs after IDEp reconciliation, which can
            // add new scopes with timestamp "0"; this sync then replaces that with the leaf's
            // timestamp.
            if (scopesSyncTime.TotalSeconds >= Scope_SYNC_INTERVAL)
            {
                Logger.Writeline("Need scope sync");
                ReconcileOpflexScopesOnLeaf(opflexScopes);
                Last_Scope_Sync = DateTime.Now;
            }

            return true;

        }

        /// <summary>
        /// Builds the VM set from the VM names of the cached ports and reports changes to the leaf.
        /// A full inventory with the delete-non-present flag goes out first when needed. The added
        /// and deleted VMs are then sent, and only on success are they applied to lastKnownVms.
        /// Each successful send clears needODevInvUpdate.
        /// </summary>
        private static void UpdateVmInventory(HashSet<string> lastKnownVms, Dictionary<string, PortInfo> lastKnownPorts)
        {
            List<string> newVms = new List<string>();
            List<string> deletedVms = new List<string>();
            HashSet<string> currentVMs = new HashSet<string>();

            Logger.Writeline("processing VM inventory");
            foreach (var port in lastKnownPorts.Values)
            {
                if (!lastKnownVms.Contains(port.VmName) && !newVms.Contains(port.VmName))
                {
                    Logger.Writeline("New VM detected {0} on port {1}", port.VmName, port.MacAddress);
                    newVms.Add(port.VmName);
                }

                currentVMs.Add(port.VmName);
            }

            foreach (var vm in lastKnownVms)
            {
                if (!currentVMs.Contains(vm) && !deletedVms.Contains(vm))
                {
                    Logger.Writeline("Existing VM deleted {0} port {1}", vm);
                    deletedVms.Add(vm);
                }
            }

            Logger.Writeline("The new VM port count is {0} deletedVM count {1}", newVms.Count, deletedVms.Count);
            // The operators group as (no new VMs and no deleted VMs) or needODevInvUpdate, so when
            // nothing changed the full list is sent on every call.
            if (!newVms.Any() && !deletedVms.Any() || needODevInvUpdate == true) // always send inventory on startup or switch update on app restart 
            {
                Logger.Writeline("SENDING ODEV VM AND PNIC INVENTORY with " +
                    "DeleteNonPresent, lastKnownVms count {0} ", lastKnownVms.Count);

                if (VleafClientManager.SendVmInventoryToLeaf(lastKnownVms.ToList(), deletedVms, true) == true)
                {
                    if (VleafClientManager.bCallUpdateAllOPnics == true)
                    {
                        NetworkingUtilities.UpdateAllOPnics();
                    }
                    needODevInvUpdate = false;
                }
            }

            // This send also runs with two empty lists. lastKnownVms changes only when it
            // succeeds, so unsent changes are found again on the next call.
            if (VleafClientManager.SendVmInventoryToLeaf(newVms, deletedVms, false) == true)
            {
                foreach (var vm in newVms)
                {
                    lastKnownVms.Add(vm);
                }

                foreach (var vm in deletedVms)
                {
                    lastKnownVms.Remove(vm);
                }

                needODevInvUpdate = false;
            }

        }

        /// <summary>
        /// Parses a '|'-separated infra network name, dropping empty segments and ignoring the
        /// first one. With more than three segments, segment 1 is the anycast address and segment 2
        /// the controller. For exactly five segments the domain is segment 3 + "_" + segment 2,
        /// otherwise segment 3: x|A|C|D gives A, C, D, and x|A|C|D|E gives domain D_C. With three
        /// or fewer segments all three outputs stay empty.
        /// </summary>
        private static void GetAnyCastAddressAndCtrlrDn(SwitchInfo info, ref string ctrlr, ref string anycast, ref string dom)
        {
            ctrlr = string.Empty;
            anycast = string.Empty;
            dom = string.Empty;

            if (!string.IsNullOrEmpty(info.InternalPortVmNetwork))
            {
                Logger.Writeline("Infra VMNetwork {0}", info.InternalPortVmNetwork);

                string[] Splitter = { "|" };
                string[] VmNetworkSegement = info.InternalPortVmNetwork.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);


                if (VmNetworkSegement.Length > 3)
                {
                    anycast = VmNetworkSegement[1];
                    ctrlr = VmNetworkSegement[2];

                    if (VmNetworkSegement.Length == 5)  //Support old Infra VMNwName
                    {
                        dom = VmNetworkSegement[3] + "_" + VmNetworkSegement[2];
                    }
                    else
                        dom = VmNetworkSegement[3];
                }
            }
        }

        /// <summary>
        /// A statistics failure for one port is logged and swallowed, so it never propagates to the
        /// caller.
        /// </summary>
        private static void PostStats(PortInfo port)
        {
            try
            {
                SwitchUtilities.GetAndSendPortStatistics(port);
            }
            catch (Exception e)
            {
                Logger.Writeline("Post Statistics for port {0} threw an exception {1}", port.MacAddress, e);
            }
        }

        /// <summary>
        /// Builds the endpoint DN for a VM network name split on ':' and '|'. Three or four
        /// segments give the tenant/ap/epg form from the first three and return false. Any other
        /// count is treated as a services network and returns true. That form reads segments 0, 1,
        /// 4 and 5, so it needs at least six segments; fewer throw IndexOutOfRangeException.
        /// </summary>
        private static bool IsServicesEpg(string vmnetName, out string eppDn)
        {
            bool IsService = false;

            string[] Splitter = { ":", "|" };
            string[] VmNetworkSegement = vmnetName.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);


            if (VmNetworkSegement.Count() == 3)
            {
                //
                // Vlan EPG
                //
                eppDn = EPG_DN_PREFIX + VmNetworkSegement[0] + "/ap-" + VmNetworkSegement[1] + "/epg-" + VmNetworkSegement[2] + EPG_DN_POSTFIX;
            }
            else if (VmNetworkSegement.Count() == 4)
            {
                //
                // VXLan EPG
                //
                eppDn = EPG_DN_PREFIX + VmNetworkSegement[0] + "/ap-" + VmNetworkSegement[1] + "/epg-" + VmNetworkSegement[2] + EPG_DN_POSTFIX;
            }

            else
            {
                //
                // Services EPG
                //
                string TENANT = VmNetworkSegement[0];
                string GRAPH = VmNetworkSegement[1];

                string VRF = VmNetworkSegement[4];
                string BD = VmNetworkSegement[5];

                // Segments T, G, x, y, V, B give
                // uni/epp/fv-[uni/ldev-[uni/tn-T/lDevVip-G]-ctx-[uni/tn-T/ctx-V]-bd-[uni/tn-T/BD-B]].
                eppDn = "uni/epp/fv-[uni/ldev-[uni/tn-" + TENANT + "/lDevVip-" + GRAPH + "]-ctx-[uni/tn-" + TENANT + "/ctx-" + VRF + "]-bd-[uni/tn-" + TENANT + "/BD-" + BD + "]]";

                Logger.Writeline("Services eppDn {0}", eppDn);
                IsService = true;
            }

            return IsService;
        }

        /// <summary>
        /// Sends one attach or detach for a port through VleafClientManager, with this host's VTEP
        /// as an integer and the port's VLAN, PVLAN mode and secondary VLAN. dpAttr is 4 when the
        /// MAC is in dpAttrPortList and 0 otherwise, so callers update the list first.
        /// ProcessVmEvents removes a port from the cache only when a detach returns true.
        /// </summary>
        private static bool SendEpTransition(PortInfo port, bool isDettach, HashSet<string> dpAttrPortList)
        {
            string thisvtepaddr = VleafClientManager.GetVtepAddress();
            int leafVtepIp = RestClient.GetIpAsInt(thisvtepaddr);
            int dpAttr = 0;
            if (dpAttrPortList.Contains(port.MacAddress))
            {
                dpAttr = 4;
            }


            Logger.Writeline("VM port {0} MacAddress {1} Vlan {2} EppDn {3} portId {4}", port.Name,
                port.MacAddress, port.Vlan, port.EpPDn, port.Id);


            return VleafClientManager.SendEpAttachToLeaf(port.VmNetworkName, port.EpPDn, port.MacAddress, (uint)port.Vlan, leafVtepIp, isDettach,
                port.VmName, string.Empty, string.Empty, port.VMNetworkId, dpAttr,port.PvlanMode ,(int)port.SecondaryVlanId);
        }


        /// <summary>
        /// Runs ReconcileIDEps against every leaf, primary or not, one after another; a leaf that
        /// fails and returns false does not stop the others.
        /// </summary>
        public static void ReconcileIDEpsOnAllLeaf(Dictionary<string, PortInfo> aInExpectedIdeps,
            Dictionary<string, PortInfo> lastKnownPorts, Dictionary<string, string> opflexScopes,
            HashSet<string>  dpAttrPortList,List<string> dpAttrPortListCleanup)
        {
            foreach (var leafClient in VleafClientManager.allLeafs.Values)
            {

                Logger.Writeline("<<<< TRACE_LOOP : LEAF_IDEP_SYNC START >>>>");

                Logger.Writeline("Reconcile IDEps with leaf {0}", leafClient.LeafAddr);

                ReconcileIDEps(leafClient, aInExpectedIdeps,lastKnownPorts,opflexScopes, dpAttrPortList, dpAttrPortListCleanup);
                Logger.Writeline("<<<< TRACE_LOOP : LEAF_IDEP_SYNC END >>>>");
            }

        }

        /// <summary>
        /// Scopes are synced only through primary leaves; if several leaves are primary, each one
        /// syncs in turn against the same dictionary.
        /// </summary>
        public static void ReconcileOpflexScopesOnLeaf(Dictionary<string, string> opflexScopes)
        {
            //
            // only reconcile via primary leaf.
            //
            foreach (var leafClient in VleafClientManager.allLeafs.Values)
            {
                if (leafClient.isPrimaryLeaf)
                {
                    Logger.Writeline("<<<< TRACE_LOOP : OPFLEX_SCOPE_SYNC >>>>");
                    SyncOpflexScopes(leafClient, opflexScopes);
                }
            }

        }
        /// <summary>
        /// Detaches every IDEp of this host on every leaf; ProcessVmEvents calls it after a switch
        /// cleanup event.
        /// </summary>
        public static void ClearIDEpsOnAllLeaf()
        {
            foreach (var leafClient in VleafClientManager.allLeafs.Values)
            {
                Logger.Writeline("<<<< TRACE_LOOP : LEAF_IDEP_SYNC START >>>>");
                Logger.Writeline("Clear IDEps with leaf {0}", leafClient.LeafAddr);
                ClearIDEps(leafClient);
                Logger.Writeline("<<<< TRACE_LOOP : LEAF_IDEP_SYNC END >>>>");
            }
        }

        /// <summary>
        /// Each leaf's call overwrites the switch setting, so the last leaf's answer is the one the
        /// switch keeps.
        /// </summary>
        public static void ReconcileCompFeatures()
        {
            foreach (var leafClient in VleafClientManager.allLeafs.Values)
            {
                ReconcileCompFeatures(leafClient);
            }
        }

        /// <summary>
        /// Sets the switch's DFW feature from the leaf's policy containers: 1 if any nwsFwPolDef
        /// entry has mode exactly "enabled" (the match is case-sensitive), otherwise 0. A query
        /// that returns nothing still writes 0, while an exception skips the update and is logged.
        /// </summary>
        public static void ReconcileCompFeatures(RestClient LeafClient)
        {
            int nwsFwPolDef = 0;
            try
            {
                var queryTarget = VleafClientManager.GetCompPolContUrl(LeafClient.LeafAddr);
                var leafVisformation = VleafClientManager.SendRequest(queryTarget, LeafClient.LeafAddr);

                if ((leafVisformation != null) && (leafVisformation.Items != null))
                {
                    foreach (imdataCompPolCont eachPolCont in leafVisformation.Items)
                    {
                        if (eachPolCont.nwsFwPolDef != null)
                        {
                            foreach (imdataCompPolContNwsFwPolDef comppolContnwsFwPolDef in eachPolCont.nwsFwPolDef)
                            {
                                var mode = comppolContnwsFwPolDef.mode;
                                switch (mode)
                                {
                                    case "enabled":
                                        nwsFwPolDef = 1;
                                        break;
                                    default:
                                        break;
                                }
                            }

                        }
                    }
                }
                broker.UpdateSwitchDFWFeature(VleafClientManager.SwitchName, nwsFwPolDef);
            }
            catch (Exception e)
            {
                Logger.Writeline("{0}", e.ToString());
            }
        }

        /// <summary>
        /// Queries every IDEp the leaf holds for this host's FQDN and detaches each one with its
        /// own VLAN values, including IDEps whose VLAN cannot be read, which are sent with VLAN 0.
        /// A failure on one IDEp is logged and the rest continue, and a failure outside that loop
        /// is logged and ends the method.
        /// </summary>
        public static void ClearIDEps(RestClient LeafClient)
        {
            try
            {
                Logger.Writeline("<<<< TRACE_LOOP : IDEP_CLEANUP_BEGIN >>>>");
                var queryTarget = VleafClientManager.GetLeafAllIDEpUrl(LeafClient.LeafAddr, VleafClientManager.GetFQDN());
                var leafVisformation = VleafClientManager.SendRequest(queryTarget, LeafClient.LeafAddr);
                string thisvtepaddr = VleafClientManager.GetVtepAddress();
                int leafVtepIp = RestClient.GetIpAsInt(thisvtepaddr);
                bool ideppruneret;
                if ((leafVisformation != null) && (leafVisformation.Items != null))
                {

                    foreach (imdataOpflexIDEp eachIDep in leafVisformation.Items)
                    {
                        try
                        {
                            UInt16 idepVlan = 0;
                            UInt32 idepPvlanMode = 0;
                            Int16 idepSecondaryVlan = 0;
                            idepVlan = (UInt16)RetrieveVlanFromIdep(eachIDep, out idepPvlanMode, out idepSecondaryVlan);

                            if (idepVlan == 0)
                            {
                                Logger.Writeline("Port idep doesn't have vlan data: {0} {1}", LeafClient.LeafAddr, eachIDep.name);
                            }


                            Logger.Writeline(EventLogEntryType.Information, " DETACH: Pruning IDEp on leaf {0} MAC {1} Vlan {2} pvlan {3} sVlan {4} eppdn {5} on leaf {6}",
                                            LeafClient.LeafAddr, eachIDep.name, idepVlan, eachIDep.encapMode, eachIDep.primaryEncap, eachIDep.eppdn, LeafClient.LeafAddr);

                            ideppruneret = LeafClient.SendEpAttachToLeaf(string.Empty, eachIDep.name, (uint)idepVlan, leafVtepIp, true, string.Empty, string.Empty, string.Empty, string.Empty, 0, idepPvlanMode, idepSecondaryVlan);

                            if (!ideppruneret)
                            {
                                Logger.Writeline(EventLogEntryType.Information, " Failed DETACH: Pruning IDEp on leaf {0} MAC {1} Vlan {2} eppdn {3} on leaf {4}",
                                                LeafClient.LeafAddr, eachIDep.name, idepVlan, eachIDep.eppdn, LeafClient.LeafAddr);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Writeline("Failed to prune mac {0} encap {1} eppdn {2} on leaf {3}, exception MSG: {4}, Details: {5}",
                                                eachIDep.name, eachIDep.encap,
                                                eachIDep.eppdn, LeafClient.LeafAddr, e.Message, e.ToString());
                        }
                    }
                }
                return;
            }
            catch (Exception e)
            {
                Logger.Writeline("Failed to complete IDEp pruning process, Message:{0}", e.Message);
            }

        }

        /*
         * Checks if leaf IDEp matches port info.
         * Ends IDEP, which dont'e exists in port, or have an stale address.
         * 
         */
        public static bool ReconcileIDEps(RestClient LeafClient, Dictionary<string, PortInfo> aInExpectedIdeps, Dictionary<string, PortInfo> lastKnownPorts, Dictionary<string, string> opflexScopes, HashSet<string> dpAttrPortList, List<string> dpAttrPortListCleanup)
        {
            // Works in two phases per leaf. Phase 1 walks the leaf's IDEps for this host and
            // detaches any that are stale, have no readable VLAN, or whose MAC is not in
            // aInExpectedIdeps; the rest are recorded by MAC. Phase 2 walks lastKnownPorts,
            // creates IDEps for ports with no match and compares VLAN, PVLAN, dpAttr and scope for
            // matched ones. A mismatch detaches the leaf's IDEp and removes the port from
            // lastKnownPorts, so the next ProcessVmEvents pass attaches it afresh.
            try
            {
                Logger.Writeline("<<<< TRACE_LOOP : IDEP_SYNC_BEGIN >>>>");
                var queryTarget = VleafClientManager.GetLeafAllIDEpUrl(LeafClient.LeafAddr, VleafClientManager.GetFQDN());
                var leafVisformation = VleafClientManager.SendRequest(queryTarget, LeafClient.LeafAddr);

                Dictionary<string, PortInfo> matchedPorts = new Dictionary<string, PortInfo>();
                Dictionary<string, imdataOpflexIDEp> opflexIDeps = new Dictionary<string, imdataOpflexIDEp>();

                int staleIdeps = 0;
                int missingIdeps = 0;

                string thisvtepaddr = VleafClientManager.GetVtepAddress();
                int leafVtepIp = RestClient.GetIpAsInt(thisvtepaddr);

                if ((leafVisformation != null) && (leafVisformation.Items != null))
                {

                    foreach (imdataOpflexIDEp eachIDep in leafVisformation.Items)
                    {
                        try
                        {
                            bool dropIdep = true;
                            PortInfo port = null;
                            UInt16 idepVlan = 0;
                            bool hasInvalidVLAN = false;

                            UInt32 idepPvlanMode = 0;
                            Int16 idepSecondaryVlan = 0;
                            idepVlan = (UInt16)RetrieveVlanFromIdep(eachIDep, out idepPvlanMode, out idepSecondaryVlan);


                            if (idepVlan == 0)
                            {
                                hasInvalidVLAN = true;
                                Logger.Writeline("Port idep doesn't have vlan data: {0} {1}", LeafClient.LeafAddr, eachIDep.name);
                            }

                            var portkey = eachIDep.name;
                            var message = "Extra IDEp";

                            // The stale flag is compared as lower-cased text, so only a value that
                            // prints as "1" counts. Stale IDEps and IDEps with VLAN 0 are detached
                            // even when their MAC is expected.
                            if (eachIDep.stale.ToString().ToLower().Equals("1") || hasInvalidVLAN == true)
                            {
                                if (hasInvalidVLAN == true)
                                {
                                    // IDEP with invalid VLAN are prunned.
                                    message = "Invalid VLAN IDEp ";
                                }
                                else
                                {
                                    message = "Stale IDEp";
                                }

                                dropIdep = true;
                            }
                            else
                            {
                                // Lookups are made with MAC Address, assuming VLAN Changes with MAC is handled by above condition
                                dropIdep = !aInExpectedIdeps.TryGetValue(portkey, out port);
                            }

                            if (dropIdep == true)
                            {
                                staleIdeps++;

                                Logger.Writeline(EventLogEntryType.Information, " DETACH: Prunning {0} on leaf {1} MAC {2} PVLAN MODE {3} " +
                                    "Vlan {4} SVlan {5} eppdn {6} on leaf {7}",
                                    message, LeafClient.LeafAddr, eachIDep.name, idepPvlanMode, idepVlan, idepSecondaryVlan,
                                                eachIDep.eppdn, LeafClient.LeafAddr);

                                bool ideppruneret = LeafClient.SendEpAttachToLeaf(string.Empty, eachIDep.name, (uint)idepVlan, leafVtepIp, true, string.Empty, string.Empty, string.Empty, string.Empty, 0,idepPvlanMode,idepSecondaryVlan);

                                if (!ideppruneret)
                                {
                                    Logger.Writeline(EventLogEntryType.Information, " Failed DETACH: Prunning of extra idep on leaf {0} MAC {1} Vlan {2} eppdn {3} on leaf {4}",
                                                    LeafClient.LeafAddr, eachIDep.name, idepVlan, eachIDep.eppdn, LeafClient.LeafAddr);
                                }
                            }
                            else
                            {
                                // Add throws if the leaf returns two IDEps with the same MAC. The
                                // per-IDEp catch logs it, and the second IDEp is neither pruned
                                // nor matched.
                                matchedPorts.Add(portkey, port);
                                opflexIDeps.Add(eachIDep.name, eachIDep);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Writeline("Failed to prune mac {0} encap {1} eppdn {2} on leaf {3}, exception MSG: {4}, Details: {5}",
                                                eachIDep.name, eachIDep.encap,
                                                eachIDep.eppdn, LeafClient.LeafAddr, e.Message, e.ToString());
                            //Try again in next loop
                        }
                    }
                }

                Logger.Writeline("<<<< TRACE_LOOP : IDEP_SYNC_PHASE1_COMPLETE >>>>");

                //
                // Phase 2 : MAC Address Only match.
                //           Create Missing IDEPs.
                // 

                foreach (var lkp in lastKnownPorts.ToArray())
                {
                    // The loop runs over a snapshot because a mismatch removes ports from
                    // lastKnownPorts during it. A heartbeat from the cached status gets a chance
                    // to go out before each port, so a long reconciliation does not hold
                    // heartbeats back.
                    VleafClientManager.SendHBToLeafOnHBTimeout(null); // Send HB using cached value, on above update failure.

                    var port = lkp.Value;
                    // These stay 0 unless a matched IDEp is found, so a detach caused only by the
                    // pending-filter check below is sent with VLAN 0.
                    UInt32 lkpIdepPvlanMode = 0;
                    Int16 lkpIdepSecondaryVlan = 0;
                    Int16 lkpIdepVlan = 0;

                    try
                    {
                        var macAddr = port.MacAddress;
                        PortInfo inpPort = null;
                        bool propertiesMisMatch = false;
                        var isExpectedIdepPresent = matchedPorts.TryGetValue(macAddr, out inpPort);

                        if (isExpectedIdepPresent == false)
                        {
                            missingIdeps++;

                            Logger.Writeline(EventLogEntryType.Information, " ATTACH: Missing IDEP on leaf {0}, VM port {1} MacAddress {2} Vlan {3} " +
                                "PVlanMode {4} SecondaryVlan {5} VmNetworkName {6}", 
                                LeafClient.LeafAddr, port.Name, port.MacAddress, port.Vlan, port.PvlanMode, port.SecondaryVlanId, port.VmNetworkName);

                            string specialVMNetworkName = port.VmNetworkName;
                            string[] spliterDomain = { "|" + VleafClientManager.DomainName };
                            string[] VmNetworkSegementByDomain = specialVMNetworkName.Split(spliterDomain, StringSplitOptions.RemoveEmptyEntries);
                            if (!string.IsNullOrEmpty(VmNetworkSegementByDomain[0]))
                            {
                                specialVMNetworkName = VmNetworkSegementByDomain[0];
                            }

                            // Same dpAttr rule as SendEpTransition: 4 for MACs in dpAttrPortList,
                            // 0 otherwise.
                            int dpAttr = 0;
                            if (dpAttrPortList.Contains(port.MacAddress))
                            {
                                dpAttr = 4;
                            }


                            // A failed create is only logged; the port stays cached and is seen as
                            // missing again at the next reconciliation.
                            bool endpointPruneret = LeafClient.SendEpAttachToLeaf(port.VmNetworkName,
                                                                                    port.MacAddress, (uint)port.Vlan,
                                                                                    leafVtepIp, false,
                                                                                    port.VmName, string.Empty,
                                                                                    string.Empty, port.VMNetworkId, dpAttr,
                                                                                    port.PvlanMode, (int)port.SecondaryVlanId);

                            if (!endpointPruneret)
                            {
                                Logger.Writeline(EventLogEntryType.Information, " FAILED ATTACH: Missing IDEP on leaf {0}, VM port {1} MacAddress {2} Vlan {3} VmNetworkName {4}",
                                                LeafClient.LeafAddr, port.Name, port.MacAddress, port.Vlan, port.VmNetworkName);
                            }
                        }
                        else
                        {
                            //
                            // Both Port and ideps ( mac addr ) are present on MO.
                            // Validate the properities, port to ideps ( vlan, scope)
                            // Extact Idep nature here unlike in Phase1
                            //  MacAddress is Key
                            imdataOpflexIDEp expectedIdep = null;

                            if (opflexIDeps.TryGetValue(port.MacAddress, out expectedIdep))
                            {
                                lkpIdepVlan = RetrieveVlanFromIdep(expectedIdep, out lkpIdepPvlanMode, out lkpIdepSecondaryVlan);
                                string scopeDnName = string.Empty;
                                string opflexScopeLastUpdateTs = string.Empty;

                                foreach(var dpPort in dpAttrPortListCleanup)
                                {
                                    Logger.Writeline("PortCleanedUp:{0}",dpPort);
                                }

                                // A cached VLAN of 0, or an IDEp carrying dpAttr "1" for a port
                                // whose dpAttr is now 0, makes the switch port take the leaf's
                                // VLAN again and counts as a mismatch.
                                if ((port.Vlan == 0) || (port.dpAttr == 0 && expectedIdep.dpAttr == "1"))
                                {
                                    UInt32 PvlanMode;
                                    Int16 SecondaryVlan;
                                    var vlan = QueryCompEpPDVlan(LeafClient.LeafAddr, port.VmNetworkName, out PvlanMode, out SecondaryVlan);
                                    Logger.Writeline("Update port to compEpPD VLAN MAC:{0} VLAN:{1} PVlanMode:{2} SecondaryVlan:{3}",
                                                                        expectedIdep.name, vlan, PvlanMode, SecondaryVlan);
                                    broker.UpdateSwitchPortVlanID(expectedIdep.name,
                                                                        (Int16)vlan,
                                                                        (NDIS_SWITCH_PORT_PVLAN_MODE)PvlanMode,
                                                                        SecondaryVlan);

                                    propertiesMisMatch = true;
                                    
                                }
                                else if (port.Vlan != lkpIdepVlan || port.PvlanMode != lkpIdepPvlanMode || port.SecondaryVlanId != lkpIdepSecondaryVlan)
                                {
                                    
                                    // For any other difference in VLAN, PVLAN mode or secondary
                                    // VLAN, ports outside dpAttrPortList adopt the IDEp's values
                                    // on the switch and in the cache, while ports in the list keep
                                    // theirs. Either way the IDEp is detached further down.
                                    Logger.Writeline("PropMismatch: IDEP & Port VLAN: Port: Vlan {0} PVLan {1} SVlan {2}, " +
                                        "IDEP: Vlan {3} PVlan {4} SVlan {5}. Update it", port.Vlan, port.PvlanMode, port.SecondaryVlanId,lkpIdepVlan,lkpIdepPvlanMode,lkpIdepSecondaryVlan);

                                    //Update
                                    if(!dpAttrPortList.Contains(port.MacAddress))
                                    {
                                        broker.UpdateSwitchPortVlanID(expectedIdep.name, (Int16)lkpIdepVlan, (NDIS_SWITCH_PORT_PVLAN_MODE)lkpIdepPvlanMode, lkpIdepSecondaryVlan);

                                        port.Vlan = (UInt16)lkpIdepVlan;
                                        port.PvlanMode = lkpIdepPvlanMode;
                                        port.SecondaryVlanId = (UInt16)lkpIdepSecondaryVlan;
                                    }

                                    propertiesMisMatch = true;
                                }



                                // Scope checks run only against primary leaves. scopeDnName ends
                                // up as the first scope of the last container that lists any,
                                // because the break leaves only the inner loop.
                                if (LeafClient.isPrimaryLeaf)
                                {
                                    //
                                    // scopev1 container have multiple scope in it , in V2 one scope per MAc address.
                                    //
                                    if (expectedIdep.opflexIDEpScopeCont != null)
                                    { 
                                        foreach (var scope in expectedIdep.opflexIDEpScopeCont)
                                        {
                                            if (scope.opflexIDEpScope != null)
                                            {
                                                foreach (var v2Scope in scope.opflexIDEpScope)
                                                {
                                                    scopeDnName = v2Scope.scopeContDn;
                                                    break;
                                                }
                                            }
                                        }

                                        // Triggers when the DN's suffix does not match the port's
                                        // scope ID, for example a DN ending in -42 with
                                        // scopeContID 7, or when the scope is not yet tracked. A
                                        // DN that is empty or lacks "scope" changes nothing. None
                                        // of this sets propertiesMisMatch, so a scope change alone
                                        // sends no detach.
                                        if (!scopeDnName.EndsWith("-" + port.scopeContID) ||
                                            (!opflexScopes.TryGetValue(scopeDnName, out opflexScopeLastUpdateTs)))
                                        {
                                            Logger.Writeline("PropMismatch: IDEP & Port Scope: Port {0}, IDEP {1}. Update it", port.scopeContID, scopeDnName);

                                            ulong scopeID = 0;
                                            if (scopeDnName.Length > 0 && scopeDnName.Contains("scope"))
                                            {
                                                // The ID is the text after the last '-', so a DN
                                                // ending in scope-42 gives 42. ulong.Parse throws on
                                                // a non-numeric suffix, and the per-port catch logs
                                                // it.
                                                scopeID = ulong.Parse(scopeDnName.Substring(scopeDnName.LastIndexOf('-') + 1));

                                                if (!opflexScopes.TryGetValue(scopeDnName, out opflexScopeLastUpdateTs))
                                                {
                                                    Logger.Writeline("ScopeUpdate: Adding new scope for {0}", scopeDnName);
                                                    // A new scope is tracked with timestamp "0" and its
                                                    // container data is pushed to the switch now from
                                                    // the first item returned; the next SyncOpflexScopes
                                                    // compares timestamps and stores the leaf's value.
                                                    opflexScopes.Add(scopeDnName, "0");
                                                    var leafVisformationV2 = VleafClientManager.SendRequest(VleafClientManager.GetLeafIDepOpflexScope(LeafClient.LeafAddr, scopeDnName), LeafClient.LeafAddr);
                                                    if ((leafVisformationV2 != null) && (leafVisformationV2.Items != null))
                                                    {
                                                        foreach (imdataOpflexScopeCont oneScopeContainer in leafVisformationV2.Items)
                                                        {
                                                            broker.UpdateSwitchOpflexScopeContainerData(VleafClientManager.SwitchName, oneScopeContainer);
                                                            break; // just one Item expected
                                                        }
                                                    }
                                                }

                                                broker.UpdateSwitchPortOpflexScopeID(port.MacAddress, scopeID);
                                                port.scopeContID = scopeID;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An IDEp with no scope container while the port still has
                                        // a scope ID removes the scope from the switch port and
                                        // counts as a mismatch; the cached scopeContID itself is
                                        // left as it is.
                                        if (port.scopeContID > 0)
                                        {
                                            Logger.Writeline("PropMismatch: Remove scope for Port {0}", port.MacAddress);
                                            broker.RemoveSwitchPortOpflexScopeID(port.MacAddress, 0);

                                            propertiesMisMatch = true;
                                        }
                                    }

                                }


                            }
                        }

                        //
                        // Check if something has changed in the IDEP, the curret port state in 
                        // Filter, and update the state in local cache.
                        //
                        bool bIsAnyEPBeProcessed = false;
                        // Called once per cached port. When it reports pending filter work, the
                        // port currently in the loop gets the leaf's VLAN again, unless it is in
                        // dpAttrPortList, and is treated as mismatched.
                        broker.ReadPendingVLANPortData(ref bIsAnyEPBeProcessed, dpAttrPortList);
                        if (bIsAnyEPBeProcessed)
                        {
                            Logger.Writeline("PropMismatch: Filter triggered port detach. Detach it {0}", port.MacAddress);

                            if (!dpAttrPortList.Contains(port.MacAddress))
                            {
                                UInt32 PvlanMode;
                                Int16 SecondaryVlan;
                                var vlan1 = QueryCompEpPDVlan(LeafClient.LeafAddr, port.VmNetworkName, out PvlanMode, out SecondaryVlan);
                                Logger.Writeline("Update port to compEpPD VLAN MAC:{0} VLAN:{1} PVlanMode:{2} SecondaryVlan:{3}",
                                                                    port.MacAddress, vlan1, PvlanMode, SecondaryVlan);
                                broker.UpdateSwitchPortVlanID(port.MacAddress,
                                                                    (Int16)vlan1,
                                                                    (NDIS_SWITCH_PORT_PVLAN_MODE)PvlanMode,
                                                                    SecondaryVlan);
                            }

                            propertiesMisMatch = true;
                        }


                        // The leaf's copy is detached using the IDEp's VLAN values. On success the
                        // port is dropped from lastKnownPorts, so the next ProcessVmEvents pass
                        // sees it as new and attaches it with current values; on failure it stays
                        // cached and is compared again at the next reconciliation.
                        if (propertiesMisMatch)
                        {
                            Logger.Writeline(EventLogEntryType.Information, " DETACH: Prunning extra idep on leaf {0} MAC {1} Vlan {2} PVlanMode {3} SecondaryVlan {4} VmNetworkName {5} on leaf {6}",
                                LeafClient.LeafAddr, port.MacAddress, lkpIdepVlan,port.PvlanMode,port.SecondaryVlanId, port.VmNetworkName, LeafClient.LeafAddr);

                            bool ideppruneret = LeafClient.SendEpAttachToLeaf(port.VmNetworkName,
                                                                                port.MacAddress, (uint)lkpIdepVlan,
                                                                                leafVtepIp, true, string.Empty,
                                                                                string.Empty, string.Empty,
                                                                                string.Empty, 0, lkpIdepPvlanMode, lkpIdepSecondaryVlan);

                            if (!ideppruneret)
                            {
                                Logger.Writeline(EventLogEntryType.Information, " Failed DETACH: Prunning of extra idep on " +
                                    "leaf {0} MAC {1} Vlan {2} on leaf {3}",
                                                LeafClient.LeafAddr, port.MacAddress, lkpIdepVlan, LeafClient.LeafAddr);
                            }else
                            { 
                                // else remove deleted ports from ldp to avoid next loop from processing it.
                                lastKnownPorts.Remove(port.MacAddress);
                                Logger.Writeline("LKP_Remove_Port_afterDetach: {0}: {1}: {2}: {3}: pvlan {4} sVlan  {5} : {6}: {7} dp: {8}",
                                           port.Id, port.MacAddress, port.VmName, port.Vlan, port.PvlanMode,
                                           port.SecondaryVlanId, port.scopeContID, port.VmNetworkName, port.dpAttr);

                            }
                            Last_IDEP_Sync = DateTime.Now - new TimeSpan(0, 0, (int)(IDEP_SYNC_INTERVAL * 2));

                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Writeline("Exception in ATTACH: Missing IDEP on leaf {0}, VM port {1} MacAddress {2} Vlan {3} PVLAN {4}: SVlan {5} VmNetworkName {6}",
                                                LeafClient.LeafAddr, port.Name, port.MacAddress, port.Vlan, port.PvlanMode, port.SecondaryVlanId, port.VmNetworkName);
                        Logger.Writeline("Attach: exception MSG: {0}, Details: {1}", e.Message, e.ToString());
                    }

                }
                Logger.Writeline("<<<< TRACE_LOOP : IDEP_SYNC_PHASE2_COMPLETE >>>>");
                Logger.Writeline("On Leaf {0}: Missing IDEP Count {1}, StaleIdep Count {2}",
                                    LeafClient.LeafAddr, missingIdeps, staleIdeps);
            }
            catch (Exception e)
            {
                Logger.Writeline("Failed to reconcile all ideps with leaf {0} for HVName {1} " +
                    "with exception MSG {2} Details {3}", LeafClient.LeafAddr, VleafClientManager.GetFQDN(),
                    e.Message, e.ToString());
                // Only exceptions outside the per-IDEp and per-port handlers reach here, and the
                // remaining phases for this leaf are skipped.
                return false; //On Reconcile any exception Continue to Next leaf
            }
            return true;
        }

        /// <summary>
        /// For each tracked scope, fetches its container from the leaf. When the leaf's item has
        /// the same DN (ignoring case) but a different lastUpdateTs, its data is pushed to the
        /// switch and the stored timestamp is replaced. When the query returns no items, the
        /// container is removed from the switch by the numeric ID after the key's last '-', but the
        /// key stays tracked and is queried again at the next sync.
        /// </summary>
        public static void SyncOpflexScopes(RestClient LeafClient, Dictionary<string, string> opflexScopes)
        {
            Logger.Writeline("<<<< TRACE_LOOP : SCOPE_SYNC_START >>>>");
            // Iterates a snapshot because entries are removed and re-added inside the loop; Remove
            // followed by Add also lets the stored key take the leaf's DN casing.
            foreach (var opflexScope in opflexScopes.ToArray())
            {
                try
                {
                    var queryTarget = VleafClientManager.GetLeafIDepOpflexScope(LeafClient.LeafAddr, opflexScope.Key);
                    var leafVisformation = VleafClientManager.SendRequest(queryTarget, LeafClient.LeafAddr);
                    if ((leafVisformation != null) && (leafVisformation.Items != null))
                    {

                        foreach (imdataOpflexScopeCont visOutput in leafVisformation.Items)
                        {
                            if (string.Equals(visOutput.dn, opflexScope.Key, StringComparison.OrdinalIgnoreCase) && (!string.Equals(visOutput.lastUpdateTs, opflexScope.Value, StringComparison.OrdinalIgnoreCase)))
                            {
                                Logger.Writeline("ScopeUpdate: Sync scope for {0}", opflexScope.Key);
                                broker.UpdateSwitchOpflexScopeContainerData(VleafClientManager.SwitchName, visOutput);

                                opflexScopes.Remove(opflexScope.Key);
                                opflexScopes.Add(visOutput.dn, visOutput.lastUpdateTs);
                            }
                        }
                    }
                    else
                    {
                        broker.RemoveSwitchOpflexScopeConatainerData(VleafClientManager.SwitchName, ulong.Parse(opflexScope.Key.Substring(opflexScope.Key.LastIndexOf('-') + 1)));
                    }
                }
                catch (Exception e)
                {
                    Logger.Writeline("Failed to Sync Opflex IDEP Scopes leaf {0} for HVName {1} with exception MSG {2} Details {3}",
                                    LeafClient.LeafAddr, VleafClientManager.GetFQDN(), e.Message, e.ToString());

                }
            }
            Logger.Writeline("<<<< TRACE_LOOP : SCOPE_SYNC_END >>>>");
        }

        /// <summary>
        /// Reads VLAN values from an IDEp's encap strings, taking the second '-'-separated segment.
        /// For encapMode "private" (any case), primaryEncap gives the VLAN and encap the secondary
        /// VLAN, and the mode is Community: vlan-200 and vlan-201 give 200 and 201. Otherwise encap
        /// alone gives the VLAN, and the mode and secondary VLAN stay 0. Parse errors, including
        /// numbers above 32767, are logged, and whatever was already set is returned.
        /// </summary>
        private static Int16 RetrieveVlanFromIdep(imdataOpflexIDEp idep,out UInt32 PvlanMode, out Int16 SecondaryVlan)
        {
            Int16 vlan = 0;

            string[] Splitter = { "-" };

            PvlanMode = 0;
            SecondaryVlan = 0;

            try
            {
                if (string.Compare(idep.encapMode, "private", true) == 0)
                {
                    string[] primaryEncapArray = idep.primaryEncap.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);
                    vlan = Int16.Parse(primaryEncapArray[1]);

                    string[] encapArray = idep.encap.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);

                    SecondaryVlan = Int16.Parse(encapArray[1]);

                    PvlanMode = (UInt32)NDIS_SWITCH_PORT_PVLAN_MODE.NdisSwitchPortPVlanModeCommunity;
                }
                else
                {
                    string[] encapArray = idep.encap.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);
                    vlan = Int16.Parse(encapArray[1]);
                }
            }
            catch (Exception ex)
            {
                Logger.Writeline("idep: dn {0}, EncapMode: {1}, Encap: {2}, PrimaryEncap: {3}.", idep.dn, idep.encapMode, idep.encap, idep.primaryEncap);
                Logger.Writeline("Exception: Failed to Parse idep vlan for idep DN : {0} \n {1}", idep.dn, ex.ToString());
            }

            return vlan;
        }

        /// <summary>
        /// Asks the leaf for the VM network's compEpPD entry and parses its encap strings by the
        /// same rules as RetrieveVlanFromIdep. VLAN 0 and mode 0 come back when the query fails or
        /// returns nothing, or when the entry cannot be parsed.
        /// </summary>
        private static Int16 QueryCompEpPDVlan(string LeafAddr, string VMNetworkName, out UInt32 PvlanMode, out Int16 SecondaryVlan)
        {
            Int16 vlan = 0;

            string[] Splitter = { "-" };
            PvlanMode = 0;
            SecondaryVlan = 0;

            try
            {
                var queryTarget = VleafClientManager.GetCompEpPDUrl(LeafAddr, VMNetworkName);
                var leafVisformation = VleafClientManager.SendRequest(queryTarget, LeafAddr);

                if ((leafVisformation != null) && (leafVisformation.Items != null))
                {
                    foreach (imdataCompEpPD compEpPD in leafVisformation.Items)
                    {
                        try
                        {
                            if (string.Compare(compEpPD.encapMode, "private", true) == 0)
                            {
                                string[] primaryEncapArray = compEpPD.primaryEncap.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);
                                vlan = Int16.Parse(primaryEncapArray[1]);

                                string[] encapArray = compEpPD.encap.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);

                                SecondaryVlan = Int16.Parse(encapArray[1]);

                                PvlanMode = (UInt32)NDIS_SWITCH_PORT_PVLAN_MODE.NdisSwitchPortPVlanModeCommunity;
                            }
                            else
                            {
                                string[] encapArray = compEpPD.encap.Split(Splitter, StringSplitOptions.RemoveEmptyEntries);
                                vlan = Int16.Parse(encapArray[1]);
                            }
                         }
                        catch (Exception e)
                        {
                            Logger.Writeline("Exception: Failed to Parse compeppd vlan for {0}, Message:{1}.", VMNetworkName, e.Message);
                            Logger.Writeline("Exception: compeppd: dn {0}, EncapMode: {1}, Encap: {2}, PrimaryEncap: {3}.",
                                    compEpPD.dn, compEpPD.encapMode, compEpPD.encap, compEpPD.primaryEncap);
                        }

                        // The break sits outside the inner try, so only the first item is ever
                        // examined, even when it fails to parse.
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("Exception: Failed to get compeppd vlan for {0}, Message:{1}", VMNetworkName, e.Message);
            }

            return vlan;
        }
    }
}
