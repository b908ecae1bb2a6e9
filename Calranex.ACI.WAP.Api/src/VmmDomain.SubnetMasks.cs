/*
 * Holds shared settings for the VMM domain class and two helpers that read "address/prefix"
 * strings. GetSubnetIpFromGatewayIp turns a gateway address with a prefix into the network address
 * with the same prefix, and passes the gateway part back through its out parameter.
 * usableSubnetMask rejects prefixes that leave two or fewer addresses. Both helpers split on "/",
 * parse the prefix and the address the same way, log and bail out on bad input, and catch any
 * exception instead of letting it propagate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calranex.ACI.Utils.Logger;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Calranex.ACI.WAP.Api
{
    public partial class VmmDomain
    {
        // Constants
        public static string ApicDomainsRegistryRoot = @"HKEY_LOCAL_MACHINE\Software\Calranex\Apic\Domains";
        /// <summary>
        /// Same path as ApicDomainsRegistryRoot without the HKEY_LOCAL_MACHINE hive name, which is
        /// the form needed when opening a subkey under an already opened hive key.
        /// </summary>
        public static string ApicServiceDomainsRegistryRoot = @"Software\Calranex\Apic\Domains";
        public static string VMNetworkRegistryKeyName = "VMNetwork_ID";
        public static string zeroMac = "00:00:00:00:00:00";

        public static bool DEBUG_TENANT_MAPPING = false;
        public static bool DETAILED_COMP_LOGGING = false;


        // Size of any remote error message : it should include empty space/utf not supported at the end as well.
        public static int Remote_ErrMsg_MaxSize = 255;

        public static int RescanVmmPlInfCount = 0;
        public static int RescanIsCloudExist = 0;
        /// <summary>
        /// Evaluates to 18.
        /// </summary>
        public static int MAX_RESCAN_COUNT = (0x6 * 3);
        /// <summary>
        /// 0x78 is 120.
        /// </summary>
        private static uint MAX_HB_GAP = 0x78;
        /// <summary>
        /// Created signaled, so the first wait returns at once; after releasing one waiter it
        /// resets itself.
        /// </summary>
        static AutoResetEvent autoReset = new AutoResetEvent(true);
        private static string VLAN_NS_PREFIX = "VL_";

        public static string GetSubnetIpFromGatewayIp(string ip, out string gw)
        {
            // Cleared first so that gw is defined on every return; a string that doesn't split
            // into exactly two parts returns empty with gw still empty.
            gw = string.Empty;
            string subnetIp = ip;
            try
            {
                var info = ip.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                if (info.Length != 2)
                    return string.Empty;
                var ipAddr = info[0];
                // Set before the prefix and address are checked, so gw keeps the address part even
                // when the original string comes back unchanged.
                gw = ipAddr;
                var mask = info[1];
                int subnetMask = 0;
                if (int.TryParse(mask, out subnetMask) == false)
                {
                    Logger.Writeline("Failed To Convert SubnetMask {0} to int value, returning old value {1}", mask, ip);
                    return ip;
                }
                IPAddress addr = null;
                if (IPAddress.TryParse(ipAddr, out addr) == false)
                {
                    Logger.Writeline("Failed To Convert ipAddr {0} to Network value, returning old value {1}", ipAddr, ip);
                    return ip;
                }

                switch (addr.AddressFamily)
                {
                    case AddressFamily.InterNetwork:
                        // On a little-endian host, Address holds the first octet in the lowest
                        // byte; HostToNetworkOrder moves it to the most significant byte so that
                        // shifts clear the host bits.
                        uint nAddr = (uint)IPAddress.HostToNetworkOrder((int)addr.Address);
                        int shiftBits = 32 - subnetMask;
                        uint shiftedAddr = (uint)((int)nAddr >> shiftBits);
                        shiftedAddr = shiftedAddr << shiftBits;
                        subnetIp = IPAddress.Parse(shiftedAddr.ToString()).ToString();
                        subnetIp = subnetIp + "/" + mask;
                        break;
                    case AddressFamily.InterNetworkV6:
                        Logger.Writeline("IPv6 address gateway {0}, Subnet: {1}", ipAddr, ip);
                        // IPv6 prefixes are not masked.
                        subnetIp = ip;
                        break;
                    default:
                        Logger.Writeline("Failed To Detect IP address Type {0}, ipAddr {1}, returning old value {2}", addr.AddressFamily.ToString(), ipAddr, ip);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Writeline("UpdateIpWithProperSubnetMask Failed with Exception: {0}, Details: \n {1}.", e.Message, e.ToString());
                // A null ip throws at Split and lands here, so the method returns null.
                subnetIp = ip;
            }
            return subnetIp;
        }

        public static bool usableSubnetMask(string ip)
        {
            bool rc = true;
            try
            {
                var info = ip.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                // Malformed strings, unparseable parts, unknown address families and exceptions
                // all yield false.
                if (info.Length != 2)
                    return false;
                var ipAddr = info[0];
                var mask = info[1];
                int subnetMask = 0;
                if (int.TryParse(mask, out subnetMask) == false)
                {
                    Logger.Writeline("Failed To Convert SubnetMask {0} to int value, returning old value {1}", mask, ip);
                    return false;
                }
                IPAddress addr = null;
                if (IPAddress.TryParse(ipAddr, out addr) == false)
                {
                    Logger.Writeline("Failed To Convert ipAddr {0} to Network value, returning old value {1}", ipAddr, ip);
                    return false;
                }
                switch (addr.AddressFamily)
                {
                    // Every other IPv4 prefix passes, including values above 32, because the range
                    // isn't checked.
                    case AddressFamily.InterNetwork:
                        // if subnet is /31 then we should not add it. 
                        if (subnetMask == 31 || subnetMask == 32)
                            rc = false;
                        break;
                    case AddressFamily.InterNetworkV6:
                        // /127 holds two addresses and /128 holds one.
                        if (subnetMask == 127 || subnetMask == 128)
                            rc = false;
                        break;
                    default:
                        Logger.Writeline("Failed To Detect IP address Type {0}, ipAddr {1}, returning old value {2}", addr.AddressFamily.ToString(), ipAddr, ip);
                        rc = false;
                        break;
                }

            }
            catch (Exception e)
            {
                Logger.Writeline("UpdateIpWithProperSubnetMask Failed with Exception: {0}, Details: \n {1}.", e.Message, e.ToString());
                rc = false;
            }
            return rc;

        }

    }

}
