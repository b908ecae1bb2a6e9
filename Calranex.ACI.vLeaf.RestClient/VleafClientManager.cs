/*
 * Keeps the agent's state about the leaf switches in static fields and talks to them over REST.
 * SetVtepInfo records this host's VTEP, and a change clears discovery. SendDiscoverToLeaf then
 * asks the anycast address for the leafs and fills allLeafs. The heartbeat, inventory and endpoint
 * attach calls all send to each leaf in allLeafs, and every body is built around the same
 * opflexODev element describing this host. Heartbeat results per leaf are kept in connections.
 * ResetDiscoveryNeeded is set when discovery fails or no leaf answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Calranex.ACI.vLeaf.Contracts;

namespace Calranex.ACI.vLeaf.RestClient
{
    /// <summary>
    /// The agent's view of its leafs: discovery through the fabric's anycast address (which answers with the leafs
    /// this host is attached to), heartbeats, inventory and endpoint attach/detach sent to all of them, and the
    /// URLs of the leaf objects the agent reads (IDEps of this host, compEpPD, compPolCont, opflexScopeCont).
    /// </summary>
    public static class VleafClientManager
    {
        /// <summary>
        /// These three names are written into every opflexODev element that HostODev builds.
        /// </summary>
        public static string CtrlrName = string.Empty;
        public static string DomainName = string.Empty;
        public static string SwitchName = string.Empty;
        // The infra anycast address of the fabric (setting CALRANEX_LEAF_ANYCAST); the switch's opaque data sets it.
        public static string LeafAnycastAddr = RestClient.Setting("CALRANEX_LEAF_ANYCAST", "10.0.0.30");
        public static string vswitch_LeafAnycastAddr = string.Empty;
        /// <summary>
        /// Keyed by leaf address. The dictionary is replaced on each successful discovery and
        /// emptied by ResetDiscovery.
        /// </summary>
        public static Dictionary<string, RestClient> allLeafs = new Dictionary<string, RestClient>();
        /// <summary>
        /// Each name is sent as an opflexPNic element in every inventory message.
        /// </summary>
        public static List<string> allOPnics = new List<string>();
        public static bool bCallUpdateAllOPnics = false;
        /// <summary>
        /// Set to true when discovery fails or yields no leafs, and when no leaf answered a
        /// heartbeat. Set to false after a discovery or heartbeat round that succeeds.
        /// </summary>
        public static bool ResetDiscoveryNeeded = false;

        static bool discoveryDone = false;
        static string vtepAddress = string.Empty, vtepMac = string.Empty, vtepNetworkName = string.Empty, vtepSubnetMask = string.Empty;
        /// <summary>
        /// MinValue makes the next heartbeat check send at once.
        /// </summary>
        static DateTime lastHbSent = DateTime.MinValue;
        /// <summary>
        /// Heartbeat state per leaf address. It is created lazily by SendHBToLeafOnHBTimeout and
        /// cleared with each discovery.
        /// </summary>
        static readonly Dictionary<string, ILeafConnectionState> connections = new Dictionary<string, ILeafConnectionState>();
        /// <summary>
        /// Read once when the type initializes, so the setting must hold an integer.
        /// </summary>
        static readonly int HbIntervalSeconds = int.Parse(RestClient.Setting("CALRANEX_LEAF_HB_INTERVAL", "10"));

        public static void ResetDiscovery(string reason)
        {
            // Logs only when a discovery had actually completed; the state is cleared in either
            // case.
            if (discoveryDone)
            {
                Logger.Writeline("Reset discovery: {0}", reason);
            }
            discoveryDone = false;
            allLeafs.Clear();
            connections.Clear();
        }

        public static bool IsDiscoveryDone()
        {
            // A discovery whose reply listed no leafs does not count as done.
            return discoveryDone && allLeafs.Count > 0;
        }

        public static string GetFQDN()
        {
            IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
            // Host "h1" with domain "corp.local" gives "h1.corp.local". An empty domain, or one
            // reported as "(none)", gives just "h1".
            return String.IsNullOrEmpty(props.DomainName) || props.DomainName == "(none)" ? props.HostName : props.HostName + "." + props.DomainName;
        }

        public static string GetVtepAddress()
        {
            return vtepAddress;
        }

        /// <summary>Keeps the VTEP of this host; true when it changed (then the leafs are discovered again).</summary>
        public static bool SetVtepInfo(string ip, string mac, string vnetName, string subnetMask)
        {
            // Only a change of IP or MAC forces rediscovery. A new network name or mask is stored
            // without resetting anything.
            bool changed = ip != vtepAddress || mac != vtepMac;
            vtepAddress = ip;
            vtepMac = mac;
            vtepNetworkName = vnetName;
            vtepSubnetMask = subnetMask;
            if (changed)
            {
                ResetDiscovery("VTEP changed to " + ip);
            }
            return changed;
        }

        static XElement HostODev()
        {
            // Null network, mask and naming values are written as empty attributes.
            return new XElement("opflexODev",
                new XAttribute("hostName", GetFQDN()),
                new XAttribute("ip", vtepAddress),
                new XAttribute("mac", vtepMac),
                new XAttribute("vnetName", vtepNetworkName ?? ""),
                new XAttribute("mask", vtepSubnetMask ?? ""),
                new XAttribute("domName", DomainName ?? ""),
                new XAttribute("ctrlrName", CtrlrName ?? ""),
                new XAttribute("switchName", SwitchName ?? ""));
        }

        /// <summary>
        /// Sends this host's discovery to the anycast address; the reply names the leafs (opflexLeaf addr, role).
        /// </summary>
        public static bool SendDiscoverToLeaf()
        {
            // Falls back to the setting, and then to its default, when LeafAnycastAddr has been
            // emptied.
            string anycast = String.IsNullOrEmpty(LeafAnycastAddr) ? RestClient.Setting("CALRANEX_LEAF_ANYCAST", "10.0.0.30") : LeafAnycastAddr;
            try
            {
                XElement reply = XElement.Parse(RestClient.Send("POST", RestClient.LeafUrl(anycast, "/api/opflexp/discover.xml"), HostODev()));
                // The old leaf list is cleared only after the reply has been parsed. A failed
                // request or bad XML therefore leaves the previous leafs in place.
                allLeafs.Clear();
                connections.Clear();
                foreach (XElement leaf in reply.Elements("opflexLeaf"))
                {
                    string addr = (string)leaf.Attribute("addr");
                    // Any role other than "secondary", including a missing role, passes true. A
                    // repeated address keeps only its last entry.
                    allLeafs[addr] = new RestClient(addr, (string)leaf.Attribute("role") != "secondary");
                    Logger.Writeline("Discovered leaf {0} role {1}", addr, (string)leaf.Attribute("role"));
                }
                discoveryDone = allLeafs.Count > 0;
                ResetDiscoveryNeeded = !discoveryDone;
                // Resetting the timestamp makes the next heartbeat call send to the new leafs
                // immediately.
                lastHbSent = DateTime.MinValue;
                return discoveryDone;
            }
            catch (Exception e)
            {
                Logger.Writeline("Discovery through anycast {0} failed: {1}", anycast, e.Message);
                ResetDiscoveryNeeded = true;
                return false;
            }
        }

        /// <summary>
        /// Sends the heartbeat to every leaf when the heartbeat interval (setting CALRANEX_LEAF_HB_INTERVAL, seconds) is
        /// over, and fills the status, if given, with the connection to each leaf. False when no leaf answered the last one.
        /// </summary>
        public static bool SendHBToLeafOnHBTimeout(VLeafAgentStatus status)
        {
            if (allLeafs.Count == 0)
            {
                ResetDiscoveryNeeded = true;
                return false;
            }
            // With a 10-second interval, a call 7 seconds after the last round sends nothing. It
            // then reports on the states stored from the last round.
            if ((DateTime.Now - lastHbSent).TotalSeconds >= HbIntervalSeconds)
            {
                foreach (RestClient leaf in allLeafs.Values)
                {
                    ILeafConnectionState state;
                    if (!connections.TryGetValue(leaf.LeafAddr, out state))
                    {
                        // A leaf seen for the first time starts as UNKNOWN until its first
                        // heartbeat result.
                        connections[leaf.LeafAddr] = state = new ILeafConnectionState { ILeafAddress = leaf.LeafAddr, ILeafName = leaf.LeafAddr, State = ConnectionState.UNKNOWN };
                    }
                    try
                    {
                        RestClient.Send("POST", RestClient.LeafUrl(leaf.LeafAddr, "/api/opflexp/hb.xml"), HostODev());
                        state.State = ConnectionState.CONNECTED;
                        state.LastSuccessfulHB = DateTime.Now.ToString();
                    }
                    catch (Exception e)
                    {
                        state.State = ConnectionState.DISCONNECTED;
                        Logger.Writeline("Heartbeat to leaf {0} failed: {1}", leaf.LeafAddr, e.Message);
                    }
                }
                lastHbSent = DateTime.Now;
            }
            // One connected leaf is enough for success. Leafs that have never been heartbeated
            // stay UNKNOWN and do not count.
            bool ok = connections.Values.Any(c => c.State == ConnectionState.CONNECTED);
            ResetDiscoveryNeeded = !ok;
            if (status != null)
            {
                status.Connections = connections.Values.ToList();
            }
            return ok;
        }

        /// <summary>Sends the VMs of this host (new, deleted; or all, dropping the others) to every leaf.</summary>
        public static bool SendVmInventoryToLeaf(List<string> vms, List<string> deletedVms, bool deleteNonPresent)
        {
            XElement odev = HostODev();
            // With deleteNonPresent, the leaf is told to drop VMs of this host that are not
            // listed.
            odev.Add(new XAttribute("deleteNonPresent", deleteNonPresent ? "yes" : "no"));
            odev.Add(vms.Select(vm => new XElement("opflexVm", new XAttribute("name", vm))));
            odev.Add(deletedVms.Select(vm => new XElement("opflexVm", new XAttribute("name", vm), new XAttribute("status", "deleted"))));
            odev.Add(allOPnics.Select(nic => new XElement("opflexPNic", new XAttribute("name", nic))));
            // Starts as false when there are no leafs, so an empty leaf list reports failure. A
            // failure on one leaf does not stop sending to the others.
            bool ok = allLeafs.Count > 0;
            foreach (RestClient leaf in allLeafs.Values)
            {
                try
                {
                    RestClient.Send("POST", RestClient.LeafUrl(leaf.LeafAddr, "/api/opflexp/inventory.xml"), odev);
                }
                catch (Exception e)
                {
                    Logger.Writeline("Inventory to leaf {0} failed: {1}", leaf.LeafAddr, e.Message);
                    ok = false;
                }
            }
            return ok;
        }

        /// <summary>Attaches or detaches the VM port on every leaf; true when every leaf took it.</summary>
        public static bool SendEpAttachToLeaf(string vmNetworkName, string eppDn, string mac, uint vlan, int vtepIp, bool isDetach, string vmName,
            string vmId, string vmNicId, string vmNetworkId, int dpAttr, uint pvlanMode, int secondaryVlan)
        {
            bool ok = allLeafs.Count > 0;
            // Iterates over a copy of the leaf values, and the non-short-circuit &= still calls
            // every leaf after one has failed.
            foreach (RestClient leaf in allLeafs.Values.ToList())
            {
                ok &= leaf.SendEpAttachToLeaf(vmNetworkName, mac, vlan, vtepIp, isDetach, vmName, vmId, vmNicId, vmNetworkId, dpAttr, pvlanMode, secondaryVlan, eppDn);
            }
            return ok;
        }

        public static string GetLeafAllIDEpUrl(string leafAddr, string fqdn)
        {
            // Selects the opflexIDEp objects whose containerName equals this host's FQDN, with
            // each object's full subtree.
            return RestClient.LeafUrl(leafAddr, "/api/class/opflexIDEp.xml?query-target-filter=eq(opflexIDEp.containerName,\"" + fqdn + "\")&rsp-subtree=full");
        }

        public static string GetCompEpPDUrl(string leafAddr, string vmNetworkName)
        {
            return RestClient.LeafUrl(leafAddr, "/api/class/compEpPD.xml?query-target-filter=eq(compEpPD.name,\"" + vmNetworkName + "\")");
        }

        public static string GetCompPolContUrl(string leafAddr)
        {
            // Returns the policy containers together with only their nwsFwPolDef children.
            return RestClient.LeafUrl(leafAddr, "/api/class/compPolCont.xml?rsp-subtree=children&rsp-subtree-class=nwsFwPolDef");
        }

        public static string GetLeafIDepOpflexScope(string leafAddr, string scopeDn)
        {
            // The scope DN is inserted into the path unchanged.
            return RestClient.LeafUrl(leafAddr, "/api/mo/" + scopeDn + ".xml");
        }

        /// <summary>GET of a leaf URL, its imdata read.</summary>
        public static imdata SendRequest(string url, string leafAddr)
        {
            // Sends a GET to the given URL and parses the reply's imdata.
            return RestClient.ReadImdata(RestClient.Send("GET", url, null));
        }
    }
}
