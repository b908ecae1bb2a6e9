/*
 * Keeps a cache of virtual servers (VIPs) keyed by address, port and protocol, and brings a BIG-IP
 * device in line with it through the pool and virtual-server interfaces. GetPendingState folds a
 * desired configuration into the cache and only sets statuses. UpdatePendingState later pushes
 * each pending entry to the device and settles or removes it. On some runs it first runs FullSync,
 * which deletes device pools, virtual servers and nodes the cache does not name. The cache is kept
 * only in this object, so FullSync trusts whatever state it holds at that moment.
 */
using Calranex.ACI.Utils.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calranex.ACI.LoadBalancer.DeviceManager.BigIP
{
    public class BigIPDeviceManager : DeviceManager
    {
        /// <summary>
        /// Maps each GetKey value to its cached server; entries leave only after a device removal
        /// succeeds.
        /// </summary>
        Dictionary<string, BigIPVirtualServer> CurrentDeviceVips;
        Pool.LBPoolInterface PoolInterface;
        VirtualServerInterface VSInterface;
        /// <summary>
        /// Counts UpdatePendingState calls so that every tenth call forces a FullSync.
        /// </summary>
        uint RunCount;

        public BigIPDeviceManager(string ip, string usrName, string pass)
            : base(ip, usrName, pass)
        {
            RunCount = 0;
            CurrentDeviceVips = new Dictionary<string, BigIPVirtualServer>();
            PoolInterface = new Pool.LBPoolInterface(ip, usrName, pass);
            VSInterface = new VirtualServerInterface(ip, usrName, pass);
        }

        /// <summary>
        /// Adds the manager prefix to the first argument, which must be a string, and writes it
        /// back into the caller's args array before logging.
        /// </summary>
        public static void Writeline(params object[] args)
        {
            var str = "LBProgrammingF5: " + (string)args[0]; ;
     
            args[0] = str;
            Logger.Writeline(args);
        }

        /// <summary>
        /// Builds the names the device should keep from the cache: each key as a virtual server,
        /// "D_" plus the key as its pool, and the union of all DIPs as nodes. With an empty cache
        /// all three sets are empty.
        /// </summary>
        public void FullSync()
        {
            Writeline("Begin full sync ");
            var pools = new HashSet<string>();
            var vips = new HashSet<string>();
            var members = new HashSet<string>();
            foreach (var t in CurrentDeviceVips)
            {
                pools.Add("D_" + t.Key);
                vips.Add(t.Key);
                members.UnionWith(t.Value.Dips);
            }
            VSInterface.RemoveExtraVirtualServers(vips);
            PoolInterface.RemoveExtraPools(pools);
            PoolInterface.RemoveExtraNodes(members);
            Writeline("Device {0} Full sync is done", ManagementIp);
            // Cleared only after all three removals return, so an exception leaves the flag set
            // for the next run.
            needFullDeviceSync = false;
        }

        public override void UpdatePendingState(object state)
        {
            RunCount++;
            PrintBigIPCache();
            // The base constructor sets needFullDeviceSync, so the first call always syncs; after
            // that it syncs on calls 10, 20, 30 and so on.
            if (needFullDeviceSync || (RunCount % 10 == 0))
                FullSync();
            Writeline("Begin processing pending status");

            // Collects VIP addresses that have any server pending delete, so that updates on the
            // same address wait until those deletes are done.
            var excludeDeleteNames = new HashSet<string>();
            foreach (var server in CurrentDeviceVips.Values)
            { 
                if(server.status == BigIPProgrammingStatus.PENDING_DELETE)
                {
                    if (!excludeDeleteNames.Contains(server.Definition.address))
                        excludeDeleteNames.Add(server.Definition.address);
                }
            }      
            // Iterates over a copy because successful deletes remove entries from the dictionary
            // during the loop.
            foreach (var server in CurrentDeviceVips.Values.ToArray())
            {
                if (server.status == BigIPProgrammingStatus.PENDING_UPDATE)
                {
                    Writeline("Processing {0}", server.Definition.name);
                    if (excludeDeleteNames.Contains(server.Definition.address))
                    {
                        Writeline("Skipping {0} as it's VIP is pending delete");
                        continue;
                    }
                    else
                    {
                        try
                        {
                            // Status becomes COMPLETED only if both device calls succeed; on an
                            // exception it stays PENDING_UPDATE and the entry is retried on the
                            // next call.
                            UpdateVipConfiguration(server);
                            server.status = BigIPProgrammingStatus.COMPLETED;
                            Writeline("Virtual server update {0} completed", server.Definition.name);
                        }
                        catch (Exception e)
                        {
                            Writeline("Virtual server update {0} threw an exception {1}", server.Definition.name, e.Message.ToString());
                        }
                    }
                }
                else if (server.status == BigIPProgrammingStatus.PENDING_DELETE)
                {
                    try
                    {
                        RemoveVipConfiguration(server);
                        // The entry is dropped only after the device removal succeeds; a failure
                        // keeps it PENDING_DELETE for a retry.
                        CurrentDeviceVips.Remove(server.Definition.name);
                        Writeline("Virtual server cleanup {0} completed", server.Definition.name);
                    }
                    catch (Exception e)
                    {
                        Writeline("Virtual server cleanup {0} threw an exception {1}", server.Definition.name, e.Message.ToString());
                    }
                }
            }
        }

        public void PrintBigIPCache()
        {
            Writeline("Printing Cache: ");
            foreach (var server in CurrentDeviceVips.Values)
            {
                Writeline(server.ToString());
            }
        }

        /// <summary>
        /// Entries are only created or marked here, and nothing is sent to the device; the return
        /// value is always null. A new endpoint gets a fresh entry with the desired DIPs, and an
        /// existing one gets its DIPs diffed. Any cached key not produced by this call is marked
        /// for release.
        /// </summary>
        public override object GetPendingState(Dictionary<string, SCVMM.Contracts.LoadbalancerConfig> desiredState)
        {
            var validServers = new HashSet<string>();
            foreach (var lbConfig in desiredState.Values)
            {
               
                    foreach (var srvPort in lbConfig.Endpoints.Values)
                    {
                        var srv_key = GetKey(lbConfig.EpgName, lbConfig.VipAddress, srvPort.Port, srvPort.Protocol);
                        BigIPVirtualServer serverToEdit = null;
                        if (!CurrentDeviceVips.TryGetValue(srv_key, out serverToEdit))
                        {
                            Writeline("VIP +++++ {0} ", srv_key);
                            serverToEdit = new BigIPVirtualServer(lbConfig.EpgName, lbConfig.VipAddress, srvPort.Port, srvPort.Protocol);
                            serverToEdit.OverwriteDips(lbConfig.DipAddresses);
                            CurrentDeviceVips.Add(srv_key, serverToEdit);
                        }
                        else
                        {
                            Writeline("VIP Exists {0} Updating Dips ", srv_key);
                            serverToEdit.DiffDips(lbConfig.DipAddresses);
                        }
                        validServers.Add(srv_key);
                    }                
            }

            // Only the status of each entry changes in this loop, so it is fine to enumerate the
            // keys directly.
            foreach (var srv_key in CurrentDeviceVips.Keys)
            {
                if (!validServers.Contains(srv_key))
                {
                    Writeline("VIP ------ Marking for release {0}", srv_key);
                    CurrentDeviceVips[srv_key].MarkForRelease();
                }
            }
            return null;
        }

        public static string GetKey(string tenantID, string ip, string port, string protocol)
        {
            return "V_" + ip + "_" + port + "_" + protocol.ToLower(); 
        }

        private void UpdateVipConfiguration(BigIPVirtualServer srv)
        {
            Writeline("Updating VIP Configuration {0}", srv.Definition.name);
            // The pool is updated before the virtual server is added, so the pool the binding
            // names already holds the DIPs.
            PoolInterface.UpdateDipPool(srv.DipPoolBinding.default_pool_name, srv.Dips, srv.Definition.port);
            VSInterface.AddVirtualServer(srv.Definition, srv.DipPoolBinding);
        }

        private void RemoveVipConfiguration(BigIPVirtualServer srv)
        {
            Writeline("Removing VIP Configuration {0}", srv.Definition.name);
            // The virtual server is removed before its pool, because the virtual server references
            // the pool.
            VSInterface.RemoveVirtualServer(srv.Definition.name);
            PoolInterface.DeletePool(srv.DipPoolBinding.default_pool_name);
        }
    }
}
