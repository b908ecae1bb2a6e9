// Stand-in for a leaf switch of the Calranex ACI fabric as the Hyper-V agent reaches it: its opflex REST endpoint, plain
// HTTP on 127.0.0.1, answering for the fabric's anycast address too. It keeps what it is sent in a tree of managed objects
// (stubs/Apic/MoTree.cs), seeded from a file.
//
// Usage:  mono stubs/VLeaf/bin/Debug/VLeaf.exe <port> [<seed.xml>]
//   port      TCP port on 127.0.0.1; 0 picks a free one.
//   seed.xml  MOs loaded at start (default: seed.xml beside VLeaf.exe), e.g. compEpPD, opflexScopeCont.
// When ready it prints "listening on http://127.0.0.1:<port>/" on stdout, then one line per request.
//
// Requests (XML):
//   POST /api/opflexp/discover.xml <opflexODev hostName=".." ip=".." .../> -> kept as opflexp/odev-[<hostName>];
//        replies <imdata><opflexLeaf addr="127.0.0.1" role="primary"/></imdata>: this leaf.
//   POST /api/opflexp/hb.xml <opflexODev hostName=".."/> -> the host's lastHb set; unknown host -> 400.
//   POST /api/opflexp/inventory.xml <opflexODev hostName=".."><opflexVm name=".."/>...</opflexODev> -> kept under the odev.
//   POST /api/mo/<dn>.xml  merge of the posted tree (status="deleted" removes); an opflexIDEp gets stale="0" if not set.
//   GET /api/mo/<dn>.xml, GET /api/class/<class>.xml with query-target-filter and rsp-subtree, as the APIC stand-in.
//   DELETE /api/mo/<dn>.xml removes the MO and its subtree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ApicStandIn;

namespace VLeafStandIn
{
    class Program
    {
        static readonly MoTree Tree = new MoTree();

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: VLeaf.exe <port> [<seed.xml>]");
                return 2;
            }
            int port = int.Parse(args[0]);
            string seed = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml");
            Tree.Post(XElement.Load(seed), "");
            HttpListener listener = MoTree.Listen(port);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    lock (Tree)
                    {
                        Handle(ctx);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("  failed: " + e.Message);
                    try
                    {
                        Reply(ctx, 500, Imdata(Error(e.Message)));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            Console.WriteLine("{0} {1}", req.HttpMethod, req.Url.PathAndQuery);
            string path = Regex.Replace(Uri.UnescapeDataString(req.Url.AbsolutePath), @"\.xml$", "");
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            XElement posted = req.HttpMethod == "POST" ? XElement.Parse(body) : null;

            if (path.StartsWith("/api/opflexp/") && posted != null)
            {
                string host = (string)posted.Attribute("hostName");
                string odevDn = "opflexp/odev-[" + host + "]";
                if (path == "/api/opflexp/discover")
                {
                    posted.SetAttributeValue("dn", odevDn);
                    posted.SetAttributeValue("discovered", DateTime.Now.ToString("o"));
                    Tree.Post(posted, "");
                    Reply(ctx, 200, Imdata(new XElement("opflexLeaf", new XAttribute("addr", req.Url.Host), new XAttribute("role", "primary"))));
                    return;
                }
                if (!Tree.Exists(odevDn, "opflexODev"))
                {
                    Reply(ctx, 400, Imdata(Error("host " + host + " has not been discovered")));
                    return;
                }
                if (path == "/api/opflexp/hb")
                {
                    Tree.Post(new XElement("opflexODev", new XAttribute("dn", odevDn), new XAttribute("lastHb", DateTime.Now.ToString("o"))), "");
                }
                else if (path == "/api/opflexp/inventory")
                {
                    posted.SetAttributeValue("dn", odevDn);
                    Tree.Post(posted, "");
                }
                else
                {
                    Reply(ctx, 400, Imdata(Error("unresolved path " + path)));
                    return;
                }
                Reply(ctx, 200, Imdata());
                return;
            }

            string dn = path.StartsWith("/api/mo/") ? path.Substring("/api/mo/".Length) : null;
            string cls = path.StartsWith("/api/class/") ? path.Substring("/api/class/".Length) : null;
            if (req.HttpMethod == "GET" && (dn != null || cls != null))
            {
                List<Mo> found = Tree.Select(dn, cls, req.QueryString["query-target"] ?? "self", null, Filter.Parse(req.QueryString["query-target-filter"]));
                string rspSubtree = req.QueryString["rsp-subtree"] ?? "no";
                string classes = req.QueryString["rsp-subtree-class"];
                HashSet<string> rspClasses = String.IsNullOrEmpty(classes) ? null : new HashSet<string>(classes.Split(','));
                Reply(ctx, 200, Imdata(found.Select(m => Tree.ToXml(m, rspSubtree, rspClasses)).ToArray()));
            }
            else if (req.HttpMethod == "POST" && dn != null)
            {
                Tree.Post(posted, dn);
                foreach (Mo idep in Tree.Select(null, "opflexIDEp", "self", null, m => m.Get("stale") == ""))
                {
                    idep.Attrs["stale"] = "0";
                }
                Reply(ctx, 200, Imdata());
            }
            else if (req.HttpMethod == "DELETE" && dn != null)
            {
                Tree.DeleteMo(dn);
                Reply(ctx, 200, Imdata());
            }
            else
            {
                Reply(ctx, 400, Imdata(Error("unsupported " + req.HttpMethod + " on " + path)));
            }
        }

        static XElement Error(string text)
        {
            return new XElement("error", new XAttribute("text", text));
        }

        static XElement Imdata(params XElement[] items)
        {
            return new XElement("imdata", new XAttribute("totalCount", items.Length), items);
        }

        static void Reply(HttpListenerContext ctx, int status, XElement imdata)
        {
            Console.WriteLine("  -> {0} ({1} MOs)", status, imdata.Attribute("totalCount").Value);
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + imdata.ToString(SaveOptions.DisableFormatting));
            ctx.Response.ContentType = "application/xml";
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }
    }
}
