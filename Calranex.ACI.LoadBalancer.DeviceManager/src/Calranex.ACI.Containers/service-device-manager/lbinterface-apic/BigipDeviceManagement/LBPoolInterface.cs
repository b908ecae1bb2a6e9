/*
 * Keeps pools on the device in step with a desired set of member addresses, using three iControl
 * client objects for pools, pool members and node addresses. All three share one credential object
 * and one portal URL, both set up in the constructor. UpdateDipPool checks whether a pool exists
 * and creates it when the device reports it missing. It then adds absent addresses and removes
 * unwanted ones together with their node addresses. DeletePool, RemoveExtraPools and
 * RemoveExtraNodes delete objects outside expected sets, treat a "was not found" error message as
 * already done and rethrow any other error, so repeated runs end in the same state.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Calranex.ACI.LoadBalancer.DeviceManager.BigIP;
using Pool;
using PoolMember;
using NodeAddress;

namespace Pool
{
    public class LBPoolInterface
    {
        /// <summary>
        /// One credential instance is handed to all three clients, and updateConnectionInfo fills
        /// in its user name and password after that assignment.
        /// </summary>
        private System.Net.NetworkCredential creds = new System.Net.NetworkCredential();

        private string MgmtIP = "";
        private string MgmtPort = "443";
        private string Username = "";
        private string Password = "";
        private LocalLBPool Pool = new LocalLBPool();
        private PoolMember.LocalLBPoolMember PoolMember = new PoolMember.LocalLBPoolMember();
        private NodeAddress.LocalLBNodeAddress NodeAddress = new NodeAddress.LocalLBNodeAddress();

        /// <summary>
        /// addr is placed between "://" and ":443" as it is, so it has to be a bare host name or IP
        /// address with no scheme or port.
        /// </summary>
        public LBPoolInterface(string addr, string username, string password)
        {
            MgmtIP = addr;
            Username = username;
            Password = password;

            Pool.Credentials = creds;
            PoolMember.Credentials = creds;
            NodeAddress.Credentials = creds;

            // Builds the URL and fills the credentials before any device call, since no public
            // method sets them later.
            updateConnectionInfo();
        }

        /// <summary>
        /// Builds one URL for all three clients and points each of them at that same portal
        /// endpoint.
        /// </summary>
        private void updateConnectionInfo()
        {
            string proto_prefix = "https";
            if (MgmtPort.Equals("80") || MgmtPort.Equals("8080"))
            {
                proto_prefix = "http";
            }
            creds.UserName = Username;
            creds.Password = Password;
            Pool.Url = proto_prefix + "://" + MgmtIP + ":" + MgmtPort + "/iControl/iControlPortal.cgi";
            Pool.PreAuthenticate = true;

            PoolMember.Url = Pool.Url;
            PoolMember.PreAuthenticate = true;

            NodeAddress.Url = Pool.Url;
            NodeAddress.PreAuthenticate = true;
        }

        public void UpdateDipPool(string name, HashSet<string> dips, long port)
        {
            BigIPDeviceManager.Writeline("Updating DIP Pool {0}", name);
            string[] pool_names = { name };

            try
            {
                // The lb method result is discarded, because this call only checks that the pool
                // exists. The error text is lower-cased, so the match ignores case.
                LocalLBLBMethod[] lb_methods = Pool.get_lb_method(pool_names);
            }
            catch(Exception e)
            {
                var msg = "was not found";
                if (e.Message.ToString().ToLower().Contains(msg))
                {
                    BigIPDeviceManager.Writeline("DIP Pool {0} is missing, creating it now", name);
                    // The new pool uses round robin and has no members, so the loop below adds
                    // every desired address.
                    createPool(name);
                }
                else
                {
                    throw e;
                }

            }


            var currentDips = new HashSet<string>();


            CommonIPPortDefinition[][] members = Pool.get_member(pool_names);
            foreach (var port_member_arr in members)
            {
                foreach (CommonIPPortDefinition member in port_member_arr)
                {
                    BigIPDeviceManager.Writeline("DIP Pool {0} existing Member {1}", name, member.address);
                    // An empty address is logged but not collected, so it is never removed.
                    if (!String.IsNullOrEmpty(member.address))
                    {
                        currentDips.Add(member.address);
                    }
                }
            }

            foreach (string dip in dips)
            {
                if (!currentDips.Contains(dip))
                {
                    BigIPDeviceManager.Writeline("Adding member DIP Pool {0} member {1}", name, dip);
                    AddMember(name, dip, port);
                }
            }

            foreach (string dip in currentDips)
            {
                if (!dips.Contains(dip))
                {
                    BigIPDeviceManager.Writeline("removing member DIP Pool {0} member {1}", name, dip);
                    // Removal passes the requested port, not the port read back from the device.
                    RemoveMember(name, dip, port);
                    // Node deletion runs right after member removal. RemoveNode leaves in place a
                    // node the device still reports as referenced.
                    RemoveNode(dip);
                }
            }
        }


        /// <summary>
        /// Deletes one node address. A missing node counts as removed, a node the device reports as
        /// "is referenced by" something is skipped, and any other error propagates.
        /// </summary>
        private void RemoveNode(string addr)
        {
            BigIPDeviceManager.Writeline("Removing Node Address {0}", addr);
            try
            {
                NodeAddress.delete_node_address(new string[] { addr });
                BigIPDeviceManager.Writeline("Removed Node Address {0}", addr);
            }
            catch(Exception e)
            {
                var noaddr = "was not found";
                var ref_string = "is referenced by";

                var exmsg = e.Message.ToString().ToLower();
                if (exmsg.Contains(noaddr))
                {
                    BigIPDeviceManager.Writeline("Node {0} is missing", addr);
                    BigIPDeviceManager.Writeline("Removed Node Address {0}", addr);
                }else if (exmsg.Contains(ref_string))
                {
                    BigIPDeviceManager.Writeline("Node {0} is in use, skipping removal", addr);
                }
                else
                {
                    throw e;
                }

            }
        }

        /// <summary>
        /// Deletes each device node that is not in desiredNodes. Names are compared exactly as
        /// get_list returns them, with no "/Common/" stripping, and a null list does nothing.
        /// </summary>
        public void RemoveExtraNodes(HashSet<string> desiredNodes)
        {
            string[] currentNodes = NodeAddress.get_list();
            if (currentNodes != null)
            {
                foreach (string node in currentNodes)
                {
                    if (!desiredNodes.Contains(node))
                    {
                        RemoveNode(node);
                    }
                }
            }
        }

        /// <summary>
        /// The arrays are parallel, so lb_methods[0] applies to pool_names[0]. The empty member
        /// array creates the pool with no members, and any error here propagates to UpdateDipPool.
        /// </summary>
        private void createPool(string name)
        {
            string[] pool_names = { name };
            LocalLBLBMethod[] lb_methods = { LocalLBLBMethod.LB_METHOD_ROUND_ROBIN };
            Pool.create(pool_names, lb_methods, new CommonIPPortDefinition[0][]);
        }

        /// <summary>
        /// Empties the pool first: it removes each member using that member's own port, then that
        /// member's node, and only then deletes the pool. A pool that is already gone at the delete
        /// step is logged, not thrown.
        /// </summary>
        public void DeletePool(string name)
        {
            BigIPDeviceManager.Writeline("Delete DIP Pool {0}, remove the members first", name);
            CommonIPPortDefinition[][] members = Pool.get_member(new string[] { name });
            foreach (CommonIPPortDefinition[] port_member_arr in members)
            {
                foreach (CommonIPPortDefinition member in port_member_arr)
                {
                    BigIPDeviceManager.Writeline("Delete member IP {0} Port{1}", member.address, member.port);
                    RemoveMember(name, member.address, member.port);
                    RemoveNode(member.address);
                }
            }

            try
            {
                Pool.delete_pool(new string[] { name });
            }
            catch (Exception e)
            {
                string msg = "was not found";
                if (e.Message.ToString().ToLower().Contains(msg))
                {
                    BigIPDeviceManager.Writeline("DIP Pool {0} is missing", name);
                }
                else
                {
                    throw e;
                }
            }
            BigIPDeviceManager.Writeline("DIP Pool {0} removed", name);
        }

        /// <summary>
        /// Strips every "/Common/" before comparing, so "/Common/web" is checked as "web", but the
        /// full device name is passed to DeletePool.
        /// </summary>
        public void RemoveExtraPools(HashSet<String> expectedPools)
        {
            String[] existingPools = Pool.get_list();

            foreach (String pool in existingPools)
            {
                String pname = pool.Replace("/Common/", String.Empty);
                if (!expectedPools.Contains(pname))
                {
                    BigIPDeviceManager.Writeline("Removing extraneous DIP POOL {0}", pool);
                    DeletePool(pool);
                }
            }

        }

        /// <summary>
        /// pool_member[0] is the member list for the first pool in the name array, so each call
        /// adds one member to one pool.
        /// </summary>
        private void AddMember(string poolName, string ip, long port)
        {
            CommonIPPortDefinition[][] pool_member = new CommonIPPortDefinition[1][];
            pool_member[0] = new CommonIPPortDefinition[] {
                new CommonIPPortDefinition {address=ip,port=port},
            };

            Pool.add_member(new string[] { poolName }, pool_member);

            BigIPDeviceManager.Writeline("Added Pool member");
        }

        /// <summary>
        /// Builds the same one-pool, one-member shape as AddMember. A missing member is only
        /// logged, and the final log line runs in both cases.
        /// </summary>
        private void RemoveMember(string poolName, string ip, long port)
        {
            try
            {

                CommonIPPortDefinition[][] pool_member = new CommonIPPortDefinition[1][];
                pool_member[0] = new CommonIPPortDefinition[] {
                new CommonIPPortDefinition {address=ip,port=port},
            };
                Pool.remove_member(new string[] { poolName }, pool_member);
            }
            catch (Exception e)
            {
                string msg = "was not found";
                if (e.Message.ToString().ToLower().Contains(msg))
                {
                    BigIPDeviceManager.Writeline("DIP Pool member {0} is missing",ip+":"+port);
                }
                else
                {
                    throw e;
                }

            }

            BigIPDeviceManager.Writeline("Removed Pool member");
        }

        private void getAllPoolInfo()
        {
            string[] pool_list = Pool.get_list();
            getPoolInfo(pool_list);
        }

        /// <summary>
        /// The three get_* results are parallel to pool_list, so index i in the loop below refers
        /// to the same pool in each array. Every member's address and port are printed first, then
        /// one summary line per pool.
        /// </summary>
        private void getPoolInfo(string[] pool_list)
        {
            LocalLBLBMethod[] my_lb_methods = Pool.get_lb_method(pool_list);
            long[] my_minimum_act_mem = Pool.get_minimum_active_member(pool_list);
            long[] my_active_member = Pool.get_active_member_count(pool_list);
            CommonIPPortDefinition[][] members = Pool.get_member(pool_list);
            foreach (CommonIPPortDefinition[] port_member_arr in members)
            {
                foreach (CommonIPPortDefinition member in port_member_arr)
                {
                    Console.WriteLine(member.address);
                    Console.WriteLine(member.port);
                }
            }
            for(int i = 0; i < pool_list.Length; i++)
            {
                Console.Write("POOL  " + pool_list[i] + "  ");
                Console.Write("LB_METHOD " + my_lb_methods[i] + " ");
                Console.WriteLine("MIN/CUR ACTIVE MEMBERS: " + my_minimum_act_mem[i] + "/" +
                    my_active_member[i]);
              
            }
        }
    }


}
