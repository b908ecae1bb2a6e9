/*
 * Creates and deletes virtual servers on the device through one client whose URL and credentials
 * are set in the constructor, in the same way as the pool interface. AddVirtualServer looks a
 * server up by name and creates it only when the device error says it "was not found".
 * RemoveVirtualServer and RemoveExtraVirtualServers accept that same message on delete, so both
 * can be run again against a partly configured device.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Calranex.ACI.LoadBalancer.DeviceManager.BigIP;

using VirtualServer;

namespace Calranex.ACI.LoadBalancer.DeviceManager.BigIP
{
    public class VirtualServerInterface
    {
        private System.Net.NetworkCredential creds = new System.Net.NetworkCredential();

        private string MgmtIP = "";
        /// <summary>
        /// With this fixed "443", the scheme always resolves to https.
        /// </summary>
        private string MgmtPort = "443";
        private string Username = "";
        private string Password = "";
        private LocalLBVirtualServer VirtualServer = new LocalLBVirtualServer();

        public VirtualServerInterface(string addr, string username, string password)
        {
            MgmtIP = addr;
            Username = username;
            Password = password;

            VirtualServer.Credentials = creds;

            updateConnectionInfo();
        }

        private void updateConnectionInfo()
        {
            string proto_prefix = "https";
            if (MgmtPort.Equals("80") || MgmtPort.Equals("8080"))
            {
                proto_prefix = "http";
            }
            creds.UserName = Username;
            creds.Password = Password;
            VirtualServer.Url = proto_prefix + "://" + MgmtIP + ":" + MgmtPort + "/iControl/iControlPortal.cgi";
            VirtualServer.PreAuthenticate = true;
        }

        /// <summary>
        /// An existing server is left as it is: its destination, pool and profiles are not compared
        /// or updated. A new server gets one profile, "udp" when def.protocol is PROTOCOL_UDP and
        /// "tcp" for any other protocol, in context ALL.
        /// </summary>
        public void AddVirtualServer(CommonVirtualServerDefinition def,LocalLBVirtualServerVirtualServerResource binding)
        {

            bool found = false;
            string[] vs_def_arr = { def.name };

            try
            {
                // The destination result is discarded, because this call only checks that the
                // server exists. found stays false after a creation, so the "already exists" line
                // follows only a successful lookup.
                CommonIPPortDefinition[] dests = VirtualServer.get_destination(vs_def_arr);


                found = true;
            }
            catch(Exception e)
            {
                var msg = "was not found";
                if (e.Message.ToString().ToLower().Contains(msg))
                {
                    //create a virtual server if it is missing

                    BigIPDeviceManager.Writeline("VirtualServer {0} is missing, creating it now", def.name);

                    LocalLBVirtualServerVirtualServerProfile profile = new LocalLBVirtualServerVirtualServerProfile();
                    profile.profile_context = LocalLBProfileContextType.PROFILE_CONTEXT_TYPE_ALL;
                    profile.profile_name = def.protocol == CommonProtocolType.PROTOCOL_UDP ? "udp" : "tcp";

                    // The outer index matches the single definition passed to create, and the
                    // inner array holds that server's profiles.
                    LocalLBVirtualServerVirtualServerProfile[][] profile_list = new LocalLBVirtualServerVirtualServerProfile[][]
                    {
                        new LocalLBVirtualServerVirtualServerProfile[] { profile}
                    };

                    //by default, it will do an ip based virtual server
                    VirtualServer.create(new CommonVirtualServerDefinition[] { def },
                        new string[] { "255.255.255.255" },
                        new LocalLBVirtualServerVirtualServerResource[] { binding },
                        profile_list);
                    BigIPDeviceManager.Writeline("Virtual Server {0} created", def.name);
                }
                else
                {
                    throw e;
                }


            }
            if (found)
            {
                BigIPDeviceManager.Writeline("Virtual Server {0} already exists", def.name);
            }

        }


        /// <summary>
        /// A missing server is logged, the "deleted" line runs anyway, and any other error is
        /// rethrown.
        /// </summary>
        public void RemoveVirtualServer(string name)
        {
            try {
                VirtualServer.delete_virtual_server(new string[] { name });
            }
            catch(Exception e)
            {
                var msg = "was not found";
                if (e.Message.ToString().ToLower().Contains(msg))
                {
                    BigIPDeviceManager.Writeline("Virtual Server {0} is missing",name);
                }
                else
                {
                    throw e;
                }
            }
            BigIPDeviceManager.Writeline("Virtual Server {0} deleted",name);
        }

        /// <summary>
        /// Compares names with "/Common/" removed, but deletes by the full name the device
        /// returned.
        /// </summary>
        public void RemoveExtraVirtualServers(HashSet<string> expectedServers)
        {
            string[] servers = VirtualServer.get_list();

            foreach (string server in servers)
            {
                string name = server.Replace("/Common/", string.Empty);

                if (!expectedServers.Contains(name))
                {
                    BigIPDeviceManager.Writeline("Removing extraneous Virtual Server {0}", server);
                    RemoveVirtualServer(server);
                }
            }
        }

    }
}
