/*
 * Keeps an in-memory cache of the device's virtual servers, backend services and their bindings,
 * keyed by strings built from IP, port and lowercased protocol, and uses it to move the device
 * toward a desired load balancer configuration. GetPendingState walks the desired configs and
 * records a key for every VIP, DIP and binding they imply. It queues for adding the objects the
 * cache lacks, and queues for removal the cache entries that no config produced.
 * UpdatePendingState then logs into the device over HTTPS, refills the cache from the device when
 * a full sync is flagged, and applies that diff through UpdateDevice. Removals run bindings,
 * services, then virtual servers, and additions run services, virtual servers, then bindings. The
 * cache changes only when a device call succeeds or fails with nitro error code 273.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils;
using Calranex.ACI.Utils.Logger;

using System;
using System.Collections.Generic;
using System.Linq;
using com.citrix.netscaler.nitro.resource.config.lb;
using com.citrix.netscaler.nitro.resource.config.basic;
using com.citrix.netscaler.nitro.service;
using com.citrix.netscaler.nitro.resource.stat.lb;
using System.Net.Sockets;
using com.citrix.netscaler.nitro.util;
using com.citrix.netscaler.nitro.exception;

namespace Calranex.ACI.LoadBalancer.DeviceManager.Netscaler
{
    /// <summary>
    /// The three dictionaries are this class's record of what the device holds between calls.
    /// SyncDeviceState and successful adds fill them, and successful deletes empty them.
    /// </summary>
    public class NetscalerDeviceMgr : DeviceManager
    {        
        // Key = VIP_PORT_PROTOCOL
        // Stored when a VIP gets added
        private Dictionary<string, lbvserver> CurrentDeviceVips;

        // Key = DIP_PORT_PROTOCOL
        // Stored when a DIP gets added
        private Dictionary<string, service> CurrentDeviceDips;

        // Key = VIP_PORT_PROTOCOL_DIP_PORT_PROTOCOL
        // Stored when a Binding gets added
        private Dictionary<string, lbvserver_service_binding>  CurrentDeviceBindings;

        /// <summary>
        /// The caches start empty, so until a sync fills them GetPendingState treats every desired
        /// object as missing and finds nothing stale to remove.
        /// </summary>
        public NetscalerDeviceMgr(string ip, string usrName, string pass)
            : base(ip, usrName, pass)
        {
            this.CurrentDeviceVips = new Dictionary<string, lbvserver>();
            this.CurrentDeviceDips = new Dictionary<string, service>();
            this.CurrentDeviceBindings = new Dictionary<string, lbvserver_service_binding>();        
        }

        /// <summary>
        /// The state argument must be the NetscalerConfiguration that GetPendingState returns.
        /// </summary>
        public override void UpdatePendingState(object state)
        {
            NetscalerConfiguration cfg = state as NetscalerConfiguration;
            Logger.Writeline("UpdatependingState for LB");
            // When there is nothing to apply and no full sync is flagged, the method returns
            // without logging into the device at all.
            if (cfg.IsEmpty() && !needFullDeviceSync)
            {
                Logger.Writeline("No pending config or deviceSync need, all good");
                return;
            }
            Logger.Writeline("Pending state to be processed \n {0}", cfg.ToString());

            // We have changes to be made to the device.
            // Login to the netscaler mgmt
            nitro_service session = new nitro_service(this.ManagementIp, "https");
            try
            {
                session.login(username, password);                
              
                
                // The sync refills the caches before UpdateDevice runs. The flag is cleared only
                // after SyncDeviceState returns, so a sync that throws is tried again on the next
                // call.
                if (needFullDeviceSync)
                {
                    SyncDeviceState(session);
                    needFullDeviceSync = false;
                }
                UpdateDevice(cfg, session);
            }
            catch (System.Exception e)
            {
                // An exception from login, sync or update is logged and swallowed here, so the
                // caller sees no failure. Most per-object failures never reach this point because
                // UpdateDevice catches them itself.
                Logger.Writeline("Updatedevice failed with exception {0}", e);
            }
            finally
            {
                session.logout();
            }
        }

        /// <summary>
        /// For netscaler, enumerate desiredState, compare with the cached state of current device and return diffs
        /// </summary>
        /// <param name="desiredState">This will be the LBConfig object</param>
        /// <returns></returns>
        public override object GetPendingState(Dictionary<string, LoadbalancerConfig> desiredState)
        {
            // Adds are decided per object against the cache. Removals are decided only after every
            // config has been walked, so an object shared by several configs is kept if any of
            // them names it.
            NetscalerConfiguration diff = new NetscalerConfiguration();
            
            HashSet<string> allVipKeys = new HashSet<string>();
            HashSet<string> allDipKeys = new HashSet<string>();
            HashSet<string> allBindingKeys = new HashSet<string>();

            foreach (LoadbalancerConfig lbcfg in desiredState.Values)
            {
                // A config without a valid VIP adds no keys to the sets. Any device objects that
                // came from it therefore land in the removal lists below.
                if (!lbcfg.isValidVip())
                {
                    Logger.Writeline("Skipping LBConfig {0} as it has no VIP yet", lbcfg.VipAddress);
                    continue;
                }
                GetPendingStateToAdd(lbcfg, diff, allVipKeys, allDipKeys, allBindingKeys);
            }

            /*
             * Whatever is left in the current device state that is not in desiredState, needs to be cleaned up
             * */
           

            foreach (string key in CurrentDeviceVips.Keys)
            {
                if (!allVipKeys.Contains(key))
                {
                    diff.vipsToRemove.Add(key);
                }
            }

            foreach (string key in CurrentDeviceDips.Keys)
            {
                if (!allDipKeys.Contains(key))
                {
                    diff.dipsToRemove.Add(key);
                }
            }

            foreach (KeyValuePair<string, lbvserver_service_binding> kv in CurrentDeviceBindings)
            {
                if (!allBindingKeys.Contains(kv.Key))
                {
                    // Each binding to remove keeps its cached object as well as its key, because
                    // UpdateDevice deletes a binding by passing the object rather than a name.
                    diff.bindingsToRemove.Add(kv.Key, kv.Value);
                }
            }
            return diff;
        }


        private void GetPendingStateToAdd(LoadbalancerConfig desiredState, NetscalerConfiguration diff, 
            HashSet<string> allVipKeys, HashSet<string> allDipKeys, HashSet<string> allBindingKeys)
        {
            foreach (LoadbalancedEndpoint endpoint in desiredState.Endpoints.Values)
            {
                string vipKey = GetKey(desiredState.VipAddress, endpoint.Port, endpoint.Protocol);
                // A VIP key that is already in the set means another endpoint or config produced
                // the same address, port and protocol. The repeat is only logged.
                if (allVipKeys.Contains(vipKey))
                {
                    Logger.Writeline("SEADRAGON VIP!!!!!! on VIP {0} ", vipKey);
                }
                else
                {
                    allVipKeys.Add(vipKey);
                }

                // Presence in the cache is the sole test for whether this VIP must be created.
                if (!CurrentDeviceVips.ContainsKey(vipKey))
                {
                    diff.vipsToAdd.Add(GetLbvServer(desiredState.VipAddress, endpoint.Port, endpoint.Protocol));
                }

                foreach (string dip in desiredState.DipAddresses)
                {
                    string dipKey = GetKey(dip, endpoint.Port, endpoint.Protocol);
                    if (allDipKeys.Contains(dipKey))
                    {
                        Logger.Writeline("SEADRAGON!!!!!! on DIP {0} VIP {1} ", dipKey, vipKey);
                    }
                    else
                    {
                        allDipKeys.Add(dipKey);
                    }

                    // The second check stops a DIP that several VIPs share on the same port and
                    // protocol from being queued twice in one diff.
                    if (!CurrentDeviceDips.ContainsKey(dipKey) && !diff.dipsToAdd.Any(d => d.name == dipKey))
                    {
                        diff.dipsToAdd.Add(GetDipServer(dip, endpoint.Port, endpoint.Protocol));
                    }


                    string binding = GetBindingKey(desiredState.VipAddress, dip, endpoint.Port, endpoint.Protocol);
                    if (!CurrentDeviceBindings.ContainsKey(binding))
                    {
                        diff.bindingsToAdd.Add(GetBinding(desiredState.VipAddress, dip, endpoint.Port, endpoint.Protocol));
                    }

                    if (allBindingKeys.Contains(binding))
                    {
                        Logger.Writeline("SEADRAGON!!! for binding key {0}", binding);
                    }
                    else
                    {
                        allBindingKeys.Add(binding);
                    }
                }
            }
        }
       
        /// <summary>
        /// Builds the vserver from vip, port and server protocol
        /// </summary>
        /// <param name="vip"></param>
        /// <param name="port"></param>
        /// <param name="protocol"></param>
        /// <returns></returns>
        private static lbvserver GetLbvServer(string vip, string port, string protocol)
        {
            lbvserver lb = new lbvserver();
            // The vserver name is the VIP key itself. Names read back from the device by
            // SyncDeviceState therefore match the keys GetPendingState builds.
            lb.name = NetscalerDeviceMgr.GetKey(vip, port, protocol);
            lb.ipv46 = vip;
            // Convert.ToUInt16 throws for a port that is not numeric or is above 65535, and
            // GetPendingState has no handler around this call.
            lb.port = Convert.ToUInt16(port);
            // The service type keeps the protocol's original case, while the name uses the
            // lowercased form.
            lb.servicetype = protocol;
            lb.lbmethod = "ROUNDROBIN";
            return lb;
        }

        /// <summary>
        /// Builds the dip server from IP, port and protocol.
        /// </summary>
        /// <param name="dip"></param>
        /// <param name="port"></param>
        /// <param name="protocol"></param>
        /// <returns></returns>
        private static service GetDipServer(string dip, string port, string protocol)
        {
            service dipServer = new service();
            // As with VIPs, the service name is the DIP key, so one service object serves every
            // VIP that binds the same IP, port and protocol.
            dipServer.name = NetscalerDeviceMgr.GetKey(dip, port, protocol);
            dipServer.ip = dip;
            dipServer.port = Convert.ToUInt16(port);
            dipServer.servicetype = protocol;
            dipServer.healthmonitor = "NO"; // We are not going to check health of servers
            return dipServer;
        }

        private static lbvserver_service_binding GetBinding(string vip, string dip, string port, string protocol)
        {
            lbvserver_service_binding b = new lbvserver_service_binding();
            // A binding carries only two names, the vserver name and the service name. Both are
            // rebuilt with GetKey so they match the objects that GetLbvServer and GetDipServer
            // create.
            b.name = NetscalerDeviceMgr.GetKey(vip, port, protocol);
            b.servicename = NetscalerDeviceMgr.GetKey(dip, port, protocol);
            return b;
        }

        private static string GetBindingKey(string vip, string dip, string port, string protocol)
        {
            // The result is the vserver name and the service name joined by an underscore.
            // SyncDeviceState and UpdateDevice build the same form from binding.name and
            // binding.servicename.
            return NetscalerDeviceMgr.GetKey(vip, port, protocol) + "_" + NetscalerDeviceMgr.GetKey(dip, port, protocol);
        }

        private static string GetKey(string ip, string port, string protocol)
        {
            return ip + "_" + port + "_" + protocol.ToLower();
        }

        /// <summary>
        /// Get the current listing of objects on the device and use it for Diffing
        /// </summary>
        /// <param name="session"></param>
        private void SyncDeviceState(nitro_service session)
        {
            // Reads every vserver on the device and then each vserver's service bindings. A null
            // array from either call is skipped.
            lbvserver[] vservers = lbvserver.get(session);
            if (vservers != null)
            {
                foreach (lbvserver vserver in vservers)
                {
                    // Entries are written through the indexer, so syncing over a filled cache does
                    // not throw on duplicates. Cached entries that are no longer on the device are
                    // not removed.
                    CurrentDeviceVips[vserver.name] = vserver;
                    lbvserver_service_binding[] bindings = lbvserver_service_binding.get(session, vserver.name);
                    if (bindings != null)
                    {
                        foreach (var binding in bindings)
                        {
                            string key = binding.name + "_" + binding.servicename;
                            CurrentDeviceBindings[key] = binding;
                        }
                    }
                }
            }
            
            // Services are read on their own rather than through bindings, so unbound services are
            // cached too and can be queued for removal.
            service[] services = service.get(session);
            if (services != null)
            {
                foreach (service srvr in services)
                {                    
                    CurrentDeviceDips[srvr.name] = srvr;
                }
            }
            LogCurrentDeviceState();
        }

        /// <summary>
        /// Just output the present Cached state of the device
        /// </summary>
        private void LogCurrentDeviceState()
        {
            Logger.Writeline("Logging current device State ");
            foreach (string vip in CurrentDeviceVips.Keys)
            {
                Logger.Writeline("Device has Vip {0}", vip);
            }

            foreach (string dip in CurrentDeviceDips.Keys)
            {
                Logger.Writeline("Device has Dip {0}", dip);
            }

            foreach (string binding in CurrentDeviceBindings.Keys)
            {
                Logger.Writeline("Device has Binding {0}", binding);
            }
        }

        /// <summary>
        /// Each object gets its own try block, so a failure is logged and the loop moves on to the
        /// next object. The cache changes only for objects the device accepted or answered with
        /// code 273.
        /// </summary>
        private void UpdateDevice(NetscalerConfiguration config, nitro_service session)
        {
            
            // Delete them in this order
            // Clean up the stale state on the device
            foreach (KeyValuePair<string, lbvserver_service_binding> kv in config.bindingsToRemove.ToArray())
            {                
                // Bindings go first, so no binding that refers to a service or vserver is still
                // present when that service or vserver is deleted.
                try
                {
                    lbvserver_service_binding.delete(session, kv.Value);
                    // The cache entry is dropped only after the device delete returns. A failed
                    // delete leaves the entry cached, so the next diff queues it again.
                    CurrentDeviceBindings.Remove(kv.Key);
                    Logger.Writeline("Removed from cache {0}", kv.Key);
                }
                catch (Exception e)
                {
                    Logger.Writeline("Device Removal {0} failed {1}", kv.Key, e);
                }
            }
            foreach (string dip in config.dipsToRemove)
            {
                try
                {                    
                    // Services are deleted by name, and the name is the DIP key.
                    service.delete(session, dip);
                    CurrentDeviceDips.Remove(dip);
                    Logger.Writeline("Removed from cache {0}", dip);
                }
                catch (Exception e)
                {
                    Logger.Writeline("Device Removal {0} failed {1}", dip, e);
                }
            }

            foreach (string vip in config.vipsToRemove)
            {                
                try
                {                   
                    lbvserver.delete(session, vip);
                    CurrentDeviceVips.Remove(vip);
                    Logger.Writeline("Removed from cache {0}", vip);
                }
                catch (Exception e)
                {
                    // A device error is logged by its error code only, while any other exception
                    // is logged in full.
                    nitro_exception me = e as nitro_exception;
                    if (me != null)
                    {
                        Logger.Writeline("Device Removal {0} failed with error code {1}", vip, me.getErrorCode());
                    }
                    else
                    {
                        Logger.Writeline("Device Removal {0} failed {1}", vip, e);
                    }
                }
            }
            
            

            // Add them in this order
            // Add new state to device

            
            foreach (service dip in config.dipsToAdd)
            {                
                try
                {
                    // A DIP that the same diff also removes is skipped, so a name that appears in
                    // both lists ends up deleted rather than re-created.
                    if (config.dipsToRemove.Contains(dip.name))
                    {
                        Logger.Writeline("Skipping add for DIP {0}", dip.name);
                        continue;
                    }
                    service.add(session, dip);
                    // The cached object is the one built locally by GetDipServer, not a fresh read
                    // from the device.
                    CurrentDeviceDips.Add(dip.name, dip);
                }
                catch (Exception e)
                {
                    nitro_exception me = e as nitro_exception;
                    if (me != null)
                    {
                        Logger.Writeline("Device ADD {0} failed with error code {1}", dip.name, me.getErrorCode());

                        // If the object exists on the device for some odd reason that we didnt detect, cache it
                        if (me.getErrorCode() == 273)
                        {
                            CurrentDeviceDips.Add(dip.name, dip);
                        }
                    }
                    else
                    {
                        Logger.Writeline("Device ADD {0} failed {1}", dip.name, e);
                    }
                }
            }

            foreach (lbvserver vip in config.vipsToAdd)
            {               
                try
                {
                    // The same rule as for DIPs applies: a name that is also queued for removal is
                    // not re-created.
                    if (config.vipsToRemove.Contains(vip.name))
                    {
                        Logger.Writeline("Skipping add for VIP {0}", vip.name);
                        continue;
                    }
                    lbvserver.add(session, vip);
                    CurrentDeviceVips.Add(vip.name, vip);
                }
                catch (Exception e)
                {
                    nitro_exception me = e as nitro_exception;
                    if (me != null)
                    {
                        Logger.Writeline("Device ADD {0} failed with error code {1}", vip.name, me.getErrorCode());

                        // If the object exists on the device for some odd reason that we didnt detect, cache it
                        if (me.getErrorCode() == 273)
                        {
                            CurrentDeviceVips[vip.name] = vip;
                        }
                    }
                    else
                    {
                        Logger.Writeline("Device ADD {0} failed {1}", vip.name, e);
                    }
                }
                Logger.Writeline("Logging device State after update");
            }


            foreach (lbvserver_service_binding b in config.bindingsToAdd)
            {
                // The key is built the same way as in SyncDeviceState, so bindings read from the
                // device and bindings added here share one cache key.
                string key = b.name + "_" + b.servicename;
                try
                {
                    // A binding is skipped when its vserver or service is removed in this pass, or
                    // when the same key is being unbound. The add then never refers to an object
                    // that was just deleted.
                    if (config.vipsToRemove.Contains(b.name) || config.dipsToRemove.Contains(b.servicename) || config.bindingsToRemove.ContainsKey(key))
                    {
                        Logger.Writeline("Skipping add for Binding {0}", b.name);
                        continue;
                    } 
                    lbvserver_service_binding.add(session, b);
                    CurrentDeviceBindings.Add(key, b);
                }
                catch (Exception e)
                {
                    nitro_exception me = e as nitro_exception;
                    if (me != null)
                    {
                        Logger.Writeline("Device ADD {0} failed with error code {1}", key, me.getErrorCode());

                        // If the object exists on the device for some odd reason that we didnt detect, cache it
                        if (me.getErrorCode() == 273)
                        {
                            CurrentDeviceBindings[key] = b;
                        }
                    }
                    else
                    {
                        Logger.Writeline("Device ADD {0} failed {1}", key, e);
                    }
                }
            }

        }
    }

}
