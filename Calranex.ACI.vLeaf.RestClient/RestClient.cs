using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;

namespace Calranex.ACI.vLeaf.RestClient
{
    /// <summary>
    /// One leaf switch (opflex proxy) the Hyper-V agent talks to over its REST API (XML, APIC style):
    /// endpoint (IDEp) attach/detach of this host's VM ports, and the queries of <see cref="VleafClientManager"/>.
    /// </summary>
    public class RestClient
    {
        public string LeafAddr;
        public bool isPrimaryLeaf;

        /// <summary>
        /// Shared by every RestClient; SetleafTargetPort changes it for all leafs at once.
        /// </summary>
        static int leafTargetPort = 80;
        /// <summary>
        /// One serializer is reused for all replies because building an XmlSerializer is costly.
        /// </summary>
        static readonly XmlSerializer imdataSerializer = new XmlSerializer(typeof(imdata));

        public RestClient(string leafAddr, bool primary)
        {
            LeafAddr = leafAddr;
            isPrimaryLeaf = primary;
        }

        // A setting: the environment variable, else the appSetting of the same name, else the default.
        internal static string Setting(string name, string defaultValue)
        {
            // The environment variable wins over appSettings, and an empty value counts as unset.
            string value = Environment.GetEnvironmentVariable(name);
            if (String.IsNullOrEmpty(value))
            {
                value = ConfigurationManager.AppSettings[name];
            }
            return String.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>The leaf's REST port: the setting CALRANEX_LEAF_PORT, else the port given.</summary>
        public static void SetleafTargetPort(int port)
        {
            // A setting that is not an integer makes int.Parse throw FormatException; the port
            // argument is only the fallback.
            leafTargetPort = int.Parse(Setting("CALRANEX_LEAF_PORT", port.ToString()));
            Logger.Writeline("Leaf target port is {0}", leafTargetPort);
        }

        /// <summary>Closes the kept-alive connections to the leafs on that port.</summary>
        public static void StopleafTargetPort(int port)
        {
            foreach (var leaf in VleafClientManager.allLeafs.Values)
            {
                // Service points are keyed by scheme, host and port, and LeafUrl uses the current
                // leafTargetPort, so this reaches the connections on that port.
                ServicePointManager.FindServicePoint(new Uri(LeafUrl(leaf.LeafAddr, "/"))).CloseConnectionGroup(string.Empty);
            }
            Logger.Writeline("Leaf target port {0} closed", leafTargetPort);
        }

        /// <summary>The IPv4 address as the int the leaf takes (the address bytes in network order).</summary>
        public static int GetIpAsInt(string ip)
        {
            IPAddress address;
            // Null, empty or unparsable input gives 0.
            if (String.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out address))
            {
                return 0;
            }
            return BitConverter.ToInt32(address.GetAddressBytes(), 0);
        }

        internal static string LeafUrl(string leafAddr, string path)
        {
            return "http://" + leafAddr + ":" + leafTargetPort + path;
        }

        // One request to a leaf; the reply's body, or a WebException for a failed request.
        internal static string Send(string method, string url, XElement body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // Milliseconds: 10 s for the whole exchange.
            request.Timeout = 10000;
            request.ContentType = "application/xml";
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
                // ContentLength must be set before GetRequestStream opens the body.
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            // GetResponse throws WebException for error status codes too, so callers see every
            // failure as an exception.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        internal static imdata ReadImdata(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (imdata)imdataSerializer.Deserialize(reader);
            }
        }

        // DN of this host's IDEp for a VM port on the leaf.
        internal static string IDEpDn(string mac)
        {
            // The host FQDN and the MAC sit in brackets. The same DN is both the URL path and the
            // dn attribute.
            return "opflexp/hv-[" + VleafClientManager.GetFQDN() + "]/idep-[" + mac + "]";
        }

        /// <summary>
        /// Attaches (or with isDetach, detaches) the VM port with that MAC as an IDEp of this host on the leaf:
        /// its VM network, VLAN (private VLAN: primary and secondary), VTEP and VM.
        /// </summary>
        public bool SendEpAttachToLeaf(string vmNetworkName, string mac, uint vlan, int vtepIp, bool isDetach, string vmName,
            string vmId, string vmNicId, string vmNetworkId, int dpAttr, uint pvlanMode, int secondaryVlan, string eppDn = "")
        {
            string dn = IDEpDn(mac);
            var idep = new XElement("opflexIDEp", new XAttribute("dn", dn));
            // A detach sends only the dn and status="deleted"; the other arguments are ignored.
            if (isDetach)
            {
                idep.Add(new XAttribute("status", "deleted"));
            }
            else
            {
                // Any nonzero pvlanMode selects private VLAN. For example, vlan 100 with secondary
                // 101 gives encap "vlan-101" and primaryEncap "vlan-100"; regular mode gives
                // "vlan-100" and "unknown".
                bool privateVlan = pvlanMode != 0;
                // Null strings become "", so every attribute is always present.
                idep.Add(new XAttribute("name", mac),
                    new XAttribute("containerName", VleafClientManager.GetFQDN()),
                    new XAttribute("vmmDomain", VleafClientManager.DomainName ?? ""),
                    new XAttribute("vmmCtrlr", VleafClientManager.CtrlrName ?? ""),
                    new XAttribute("epgPKey", vmNetworkName ?? ""),
                    new XAttribute("vmNetworkId", vmNetworkId ?? ""),
                    new XAttribute("eppdn", eppDn ?? ""),
                    new XAttribute("encap", "vlan-" + (privateVlan ? secondaryVlan : vlan)),
                    new XAttribute("encapMode", privateVlan ? "private" : "regular"),
                    new XAttribute("primaryEncap", privateVlan ? "vlan-" + vlan : "unknown"),
                    new XAttribute("vtep", vtepIp),
                    new XAttribute("vmName", vmName ?? ""),
                    new XAttribute("dpAttr", dpAttr));
            }
            // Any failure is logged and returned as false; nothing is thrown to the caller.
            try
            {
                Send("POST", LeafUrl(LeafAddr, "/api/mo/" + dn + ".xml"), idep);
                Logger.Writeline("IDEp {0} {1} on leaf {2} VLAN {3} VmNetwork {4}", isDetach ? "detached" : "attached", mac, LeafAddr, vlan, vmNetworkName);
                return true;
            }
            catch (Exception e)
            {
                Logger.Writeline("IDEp {0} of {1} failed on leaf {2}: {3}", isDetach ? "detach" : "attach", mac, LeafAddr, e.Message);
                return false;
            }
        }
    }
}
