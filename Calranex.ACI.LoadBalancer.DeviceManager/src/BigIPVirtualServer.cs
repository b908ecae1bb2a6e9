/*
 * Holds one cached virtual server: its device definition, its binding to a pool named "D_" plus
 * its key, and the set of DIP addresses. A status field tracks whether the entry still has to be
 * pushed to the device or removed from it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Calranex.ACI.LoadBalancer.DeviceManager.BigIP
{
    public class BigIPVirtualServer
    {
        public string TenantID { get; set; }
        public VirtualServer.CommonVirtualServerDefinition Definition { get; set; }
        public VirtualServer.LocalLBVirtualServerVirtualServerResource DipPoolBinding { get; set; }
        public HashSet<string> Dips { get; set; }
        public BigIPProgrammingStatus status { get; set; }

        public BigIPVirtualServer(string tenantID, string vipAddress, string port, string protocol)
        {
            TenantID = tenantID;
            Dips = new HashSet<string>();
            Definition = new VirtualServer.CommonVirtualServerDefinition();
            Definition.address = vipAddress;
            // Throws if the port text is not a valid number.
            Definition.port = long.Parse(port);
            // The protocol check ignores case, and any value other than "tcp" becomes UDP.
            if (protocol.ToLower() == "tcp")
            {
                Definition.protocol = VirtualServer.CommonProtocolType.PROTOCOL_TCP;
            }
            else
            {
                Definition.protocol = VirtualServer.CommonProtocolType.PROTOCOL_UDP;
            }
            // The name matches the cache key, so FullSync's "D_" plus key matches
            // default_pool_name.
            Definition.name = BigIPDeviceManager.GetKey(TenantID, vipAddress, port, protocol);
            DipPoolBinding = new VirtualServer.LocalLBVirtualServerVirtualServerResource();
            DipPoolBinding.default_pool_name = "D_" + Definition.name;
            DipPoolBinding.type = VirtualServer.LocalLBVirtualServerVirtualServerType.RESOURCE_TYPE_POOL;
        }

        public void MarkForRelease() 
        {
            status = BigIPProgrammingStatus.PENDING_DELETE;
        }

        public void OverwriteDips(HashSet<string> dips)
        {
            // Copies the set, so later changes to the caller's set do not reach this entry.
            Dips = new HashSet<string>(dips);
            status = BigIPProgrammingStatus.PENDING_UPDATE;
        }

        /// <summary>
        /// Edits Dips in place toward the desired set, first removing stale addresses and then
        /// adding new ones. Status becomes PENDING_UPDATE only if something changed; otherwise it
        /// keeps its previous value.
        /// </summary>
        public void DiffDips(HashSet<string> desiredAddresses)
        {
            // Loops over a copy because Dips is changed inside the loop.
            foreach (var addr in Dips.ToArray())
            {
                if (!desiredAddresses.Contains(addr))
                {
                    BigIPDeviceManager.Writeline("DIP ----- {0} ", addr);
                    Dips.Remove(addr);
                    status = BigIPProgrammingStatus.PENDING_UPDATE;
                }
            }
            foreach (var addr in desiredAddresses)
            {
                if (!Dips.Contains(addr))
                {
                    BigIPDeviceManager.Writeline("DIP +++++ {0} ", addr);
                    Dips.Add(addr);
                    status = BigIPProgrammingStatus.PENDING_UPDATE;
                }
            }
        }

        public override string ToString()
        {
            var str = "STATUS: " + status.ToString() + " VIP KEY: " + BigIPDeviceManager.GetKey(TenantID, Definition.address, Definition.port.ToString(), Definition.protocol.ToString());
            str += " DIPS: ";
            foreach (var dip in Dips)
            {
                str += dip + ";";
            }
            return str;
        }
    }
}
