/*
 * Keeps an in-memory cache of load-balancer settings per endpoint group for one VMM domain,
 * rebuilds it from APIC, and hands it to a load-balancer device manager. A background worker runs
 * ProcessPendingState, which calls ProcessPendingConfig. That method creates the device manager on
 * first use from APIC device info, then reconciles VIPs, queued EPGs and DIP sets from APIC, logs
 * the cache and programs the device. Other threads queue EPG DNs through AddToNewEpgLBConfig, and
 * each reconcile pass drains that queue first. The lock guards only that queue, and EPGs whose
 * update fails are queued again for the next pass.
 */
using System;
using Calranex.ACI.LoadBalancer.DeviceManager;
using Calranex.ACI.LoadBalancer.DeviceManager.Netscaler;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Calranex.ACI.WAP.Api.Controllers;

using Calranex.ACI.WAP.Contracts;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;
using System.Web.Http;

using System.Linq;

using Calranex.ACI.Apic.RestClient;

using System.ComponentModel;
using System.Threading;

namespace Calranex.ACI.WAP.Api
{
    public class LBManager
    {
        /// <summary>
        /// Keyed by EPG DN in the GetEpgKey form. It is replaced wholesale when APIC reports no
        /// load-balanced endpoints, and it is passed whole to the device manager.
        /// </summary>
        Dictionary<string, LoadbalancerConfig> CurrentLBConfigs;

        private object lbmLock = new object();

        private string vmmDomName;

        /// <summary>
        /// Created lazily and kept across passes; while it is null, no reconcile or programming
        /// happens.
        /// </summary>
        private DeviceManager deviceMgr;

        /// <summary>
        /// EPG DNs waiting for a full config fetch from APIC. Being a set, repeated requests for
        /// one EPG collapse into a single fetch.
        /// </summary>
        private HashSet<string> newEpgsToUpdate;

        public LBManager(string dom)
        {
            vmmDomName = dom;
            CurrentLBConfigs = new Dictionary<string, LoadbalancerConfig>();
            newEpgsToUpdate = new HashSet<string>();
        }

        /// <summary>
        /// For example, tn "t1", ap "a1" and epg "web" give "uni/tn-t1/ap-a1/epg-web". Cache
        /// lookups only work if this matches the DNs derived from APIC endpoints.
        /// </summary>
        public static string GetEpgKey(string tn, string ap, string epg)
        {
            return "uni/" + "tn-" + tn + "/ap-" + ap + "/epg-" + epg;
        }

        /// <summary>
        /// BackgroundWorker DoWork handler whose argument must be an LBManager. Exceptions are
        /// logged here so the worker completes, and Result returns the same manager to the
        /// completion handler.
        /// </summary>
        public static void ProcessPendingState(object sender, DoWorkEventArgs e)
        {
            LBManager lbm = e.Argument as LBManager;

            try
            {
                lbm.ProcessPendingConfig();
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed at LBManager root {0}", ex);
            }

            e.Result = lbm;
        }

        /// <summary>
        /// May be called from any thread; the lock keeps adds from racing with the drain in
        /// GetAndClearNewEpgLBConfigDns.
        /// </summary>
        public void AddToNewEpgLBConfig(string epgDn)
        {
            lock (lbmLock)
            {
                if (!newEpgsToUpdate.Contains(epgDn))
                {
                    newEpgsToUpdate.Add(epgDn);
                }
            }
        }

        /// <summary>
        /// Copies and clears the queue in one locked step, so a DN added concurrently lands in
        /// either this batch or the next and is never lost.
        /// </summary>
        void GetAndClearNewEpgLBConfigDns(List<string> epgDns)
        {
            lock (lbmLock)
            {
                foreach (string dn in newEpgsToUpdate.ToArray())
                {
                    epgDns.Add(dn);
                }
                newEpgsToUpdate.Clear();
            }
        }

        private void ProcessPendingConfig()
        {
            try
            {
                if (deviceMgr == null)
                {
                    var devInfo = ApicClient.GetVmmLBDeviceInfo(vmmDomName);

                    if (devInfo.Items != null)
                    {
                        // If several LB entries carry a management IP, the loop keeps the last
                        // one.
                        foreach (imdataVmmOrchsProvPlanLB lb in devInfo.Items)
                        {
                            if (!String.IsNullOrEmpty(lb.devMgmtIp))
                            {
                                deviceMgr = new NetscalerDeviceMgr(lb.devMgmtIp, "nsroot", "<password>");
                            }
                        }
                    }
                }

                // With no device there is nothing to program, so both reconcile and programming
                // are skipped.
                if (deviceMgr == null)
                {
                    Logger.Writeline("No LB devices in Cloud {0}", vmmDomName);
                    return;
                }

                Logger.Writeline("Reconcile LB Status from APIC");
                ReconcileFromApic();
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to reconcile DIPs with APIC {0}", ex);

                // If the failure happened before a device existed, stop. Otherwise the existing
                // cache is still logged and programmed.
                if (deviceMgr == null)
                {
                    return;
                }
            }

            try
            {
                Logger.Writeline("Logging cache");
                LogCache();

                Logger.Writeline("Program pending LB Device Configuration");
                ProgramPendingConfig();
            }
            catch (Exception ex)
            {
                Logger.Writeline("Failed to Program LB config on device {0}", ex);
            }

        }

        /// <summary>
        /// VIPs are filled only for entries cached before this pass. EPGs added by the second step
        /// get their VIP on a later pass.
        /// </summary>
        void ReconcileFromApic()
        {
            UpdateEpgsVips();

            //Get all loadbalanced CEps
            //Get LB config for the EPG and update the config

            ReconcileFromApicLBEpgAndDips();

        }

        void UpdateEpgsVips()
        {
            HashSet<string> epgDns = new HashSet<string>();
            // Collects EPGs whose VIP fails isValidVip; the set keeps one APIC query per EPG.
            foreach(LoadbalancerConfig l in CurrentLBConfigs.Values)
            {
                if (!l.isValidVip())
                {
                    epgDns.Add(l.EpgName);
                }
            }

            foreach(string epgDn in epgDns)
            {
                Logger.Writeline("EPG {0} is missing a VIP", epgDn);

                // The orchestration-info object sits under the EPG as "Orchs-" plus the EPG's RN
                // from Utils.GetEpgRnFromDn.
                string orchsInfoDn = epgDn + "/" + "Orchs-" + Utils.GetEpgRnFromDn(epgDn);
                var orchsInfo = ApicClient.GetOrchsInfo(orchsInfoDn);

                if (orchsInfo.Items == null)
                {
                    Logger.Writeline("EPG {0} still does not have a VIP", epgDn);
                    continue;
                }

                // If several items carry a VIP, the last one assigned wins.
                foreach (imdataFvOrchsInfo oi in orchsInfo.Items)
                {
                    if (!String.IsNullOrEmpty(oi.vip)
                        && CurrentLBConfigs.ContainsKey(epgDn))
                    {
                        CurrentLBConfigs[epgDn].VipAddress = oi.vip;
                        Logger.Writeline("VIP {0} Allocated for epg {1}", oi.vip, epgDn);
                    }
                }
            }
        }

        void ReconcileFromApicLBEpgAndDips()
        {
            // Step one: fetch full configs for queued EPGs. Any EPG that throws is queued again
            // rather than dropped.
            List<string> newEpgDns = new List<string>();
            GetAndClearNewEpgLBConfigDns(newEpgDns);
            foreach (string epgDn in newEpgDns)
            {
                try
                {
                    UpdateEpgLBConfigFromApic(epgDn);
                } catch (Exception ex)
                {
                    Logger.Writeline("Failed to update epg LB cfg {0}, adding back to list {1}", 
                        epgDn, ex);
                    AddToNewEpgLBConfig(epgDn);
                }

            }

            // Maps each EPG DN to the distinct IPs of its load-balanced client endpoints, as
            // reported by APIC.
            Dictionary<string, HashSet<string>> fromApicEpgIps = new Dictionary<string, HashSet<string>>();
            var linkedInEps = ApicClient.GetLoadbalancedEps(vmmDomName);
            if (linkedInEps.Items == null)
            {
                Logger.Writeline("No loadbalanced VMs in vmm dom {0}", vmmDomName);
                // No load-balanced endpoints clears the whole cache, including entries added from
                // the queue moments earlier.
                CurrentLBConfigs = new Dictionary<string, LoadbalancerConfig>();
                return;
            }

            foreach (imdataFvCEp cep in linkedInEps.Items)
            {
                try
                {
                    // A failure on one CEp skips only that endpoint. Its EPG may then be missing
                    // from the map and be pruned below.
                    string epgDn = Utils.GetEpgDnFromCEpDn(cep.dn);
                    if (fromApicEpgIps.ContainsKey(epgDn))
                    {
                        if (!fromApicEpgIps[epgDn].Contains(cep.ip))
                        {
                            fromApicEpgIps[epgDn].Add(cep.ip);
                        }
                    }
                    else
                    {
                        Logger.Writeline("Fetched from APIC new EPG {0} with LBsettings", epgDn);
                        fromApicEpgIps.Add(epgDn, new HashSet<string> { cep.ip });
                    }
                }
                catch (Exception ex)
                {
                    Logger.Writeline("For CEp {0} LBC exception in processing cep {1}", cep.dn, ex);
                }
            }

            //check LBConfigs by looking up from APIC
            foreach (KeyValuePair<string, HashSet<string>> epgIp in fromApicEpgIps)
            {
                Logger.Writeline("Processing LBConfig for EPG {0}", epgIp.Key);

                try
                {
                    LoadbalancerConfig loadbalancerCfg = null;
                    if (CurrentLBConfigs.TryGetValue(epgIp.Key, out loadbalancerCfg))
                    {
                        // The APIC IP set replaces the cached DIPs outright rather than merging
                        // with them.
                        loadbalancerCfg.DipAddresses = epgIp.Value;
                    }
                    else
                    {
                        Logger.Writeline("EPG {0} is missing in LBManager cache, updating ...", epgIp.Key);
                        // This branch creates the entry but does not set its DipAddresses. They
                        // are filled by the branch above on the next pass.
                        UpdateEpgLBConfigFromApic(epgIp.Key);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Writeline("Failed to reconcile LB DIPs for epg {0} with exception {1}", epgIp.Key, ex);
                }

            }

            // ToArray snapshots the keys so entries can be removed while looping. Entries for EPGs
            // with no load-balanced endpoints are dropped.
            foreach (string key in CurrentLBConfigs.Keys.ToArray())
            {
                if (!fromApicEpgIps.ContainsKey(key))
                {
                    CurrentLBConfigs.Remove(key);
                    Logger.Writeline("Removed the LB config {0} from cache", key);
                }
            }

        }

        /// <summary>
        /// Each LB config object from APIC is merged into the cache through UpdateLBConfig.
        /// Afterwards, cached endpoints with no matching APIC object are pruned; if APIC returns
        /// nothing, the whole EPG entry goes.
        /// </summary>
        void UpdateEpgLBConfigFromApic(string epgDn)
        {
            var epgConfig = ApicClient.GetLBEpgConfig(epgDn);
            if (epgConfig.Items == null)
            {
                Logger.Writeline("Loadbalancer config not found for epg {0}, remove from cache", epgDn);
                CurrentLBConfigs.Remove(epgDn);
                return;
            }

            HashSet<string> lbcfgDns = new HashSet<string>();

            foreach (imdataFvOrchsLBCfg lbCfg in epgConfig.Items)
            {
                string tn, ap, epg, lbn;
                // Splits the config DN into tenant, application profile, EPG and LB name. The
                // cache key is rebuilt from those parts.
                Utils.ParseLBConfigDn(lbCfg.dn, out tn, out ap, out epg, out lbn);

                var inputConfig = new LBConfiguration
                {
                    subscriptionId = tn,
                    ApName = ap,
                    EpgName = epg,
                    Name = lbn,
                    Port = lbCfg.port,
                    Protocol = lbCfg.prot,
                    Monitor = lbCfg.mntr
                };

                // The pruning below finds the entry only if the key rebuilt from the parsed parts
                // equals epgDn.
                string key = UpdateLBConfig(inputConfig);
                lbcfgDns.Add(key);
            }

            //Remove extra LBC in cache
            LoadbalancerConfig lbConfig = null;
            if (CurrentLBConfigs.TryGetValue(epgDn, out lbConfig))
            {
                // Endpoint keys have the form protocol_port, so Protocol "tcp" with Port 80 gives
                // "tcp_80". Any such key not seen in this fetch is removed.
                foreach (string key in lbConfig.Endpoints.Keys.ToArray())
                {
                    if (!lbcfgDns.Contains(key))
                    {
                        lbConfig.Endpoints.Remove(key);
                        Logger.Writeline("Removed extra LBC {0} from epg {1}", key, epgDn);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the EPG entry if missing, then sets the endpoint for this protocol and port. A
        /// second config with the same protocol and port overwrites the first. Returns the endpoint
        /// key.
        /// </summary>
        string UpdateLBConfig(LBConfiguration inputConfig)
        {
            Logger.Writeline("Adding LBconfiguration {0}", inputConfig.ToString());

            LoadbalancerConfig lbConfig = null;
            bool bExist = false;
            string epgKey = GetEpgKey(inputConfig.subscriptionId, inputConfig.ApName, inputConfig.EpgName);
            if (!CurrentLBConfigs.TryGetValue(epgKey, out lbConfig))
            {
                lbConfig = new LoadbalancerConfig();
                lbConfig.EpgName = epgKey;
                lbConfig.EpgRn = inputConfig.EpgName;
            }
            else
            {
                bExist = true;
            }

            var loadbalancedEp = new LoadbalancedEndpoint();
            loadbalancedEp.Port = inputConfig.Port;
            loadbalancedEp.Protocol = inputConfig.Protocol;
            loadbalancedEp.Monitor = inputConfig.Monitor;
            loadbalancedEp.Name = inputConfig.Name;

            string key = inputConfig.Protocol + "_" + inputConfig.Port;
            lbConfig.Endpoints[key] = loadbalancedEp;
            // Every update marks the whole EPG Pending, even when the values are unchanged.
            lbConfig.Status = SCVMMConfigState.Pending;

            if (!bExist)
            {
                // A new entry is stored only after its first endpoint is set, so a cached entry
                // always has at least one endpoint at creation.
                CurrentLBConfigs[epgKey] = lbConfig;
            }

            Logger.Writeline("Added LoadbalancerConfig {0}", inputConfig.ToString());

            return key;
        }

        /// <summary>
        /// Programming takes two steps. The device manager first derives an opaque context from the
        /// entire cache, then applies that same context.
        /// </summary>
        private void ProgramPendingConfig()
        {
            object context = null;

            context = deviceMgr.GetPendingState(CurrentLBConfigs);
            deviceMgr.UpdatePendingState(context);

            Logger.Writeline("Completed programming pending LB state");
        }

        /// <summary>
        /// Writes one log line per cached EPG using LoadbalancerConfig.ToString.
        /// </summary>
        void LogCache()
        {
            foreach (LoadbalancerConfig cfg in CurrentLBConfigs.Values)
            {
                Logger.Writeline(cfg.ToString());
            }
        }

    }
}
