// Stand-in for the APIC controller (the Calranex ACI fabric controller): the REST subset that the project's
// ApicClient sends, served over plain HTTP on 127.0.0.1, on a tree of managed objects kept in memory (MoTree.cs).
//
// Usage:  mono stubs/Apic/bin/Debug/Apic.exe <port> <user> <password> [<seed.xml>]
//   port      TCP port on 127.0.0.1; 0 picks a free one.
//   user, password   the only password login accepted by aaaLogin.
//   seed.xml  MOs loaded at start (default: seed.xml beside Apic.exe). Same format as a POST body: one MO tree
//             (e.g. <polUni dn="uni">...</polUni>) or <imdata> holding several trees; each top MO has a dn, nested
//             MOs have a dn, an rn, or the naming attributes of their class (MoTree.RnFormats).
// When ready it prints "listening on http://127.0.0.1:<port>/" on stdout, then one line per request.
//
// Requests (".xml" replies in XML, ".json" in APIC JSON; "/api/node/..." is the same as "/api/..."):
//   POST /api/aaaLogin.xml  <aaaUser name=".." pwd=".."/> (or JSON {"aaaUser":{"attributes":{...}}})
//        -> <imdata><aaaLogin token=".."/></imdata> + cookie APIC-cookie; wrong credentials -> 401.
//   GET|POST /api/aaaRefresh.xml -> a new token;  POST /api/aaaLogout.xml -> token dropped.
//   Every other request needs the APIC-cookie of a login (403 otherwise), or certificate cookies
//   APIC-Certificate-DN + APIC-Request-Signature naming an aaaUserCert that exists in the tree (the signature is not checked).
//   GET /api/mo/<dn>.xml, GET /api/class/<class>.xml with query-target=self|children|subtree, target-subtree-class=a,b,
//        query-target-filter=eq|ne|wcard|and|or|not(...), rsp-subtree=no|children|full, rsp-subtree-class=a,b,
//        rsp-subtree-include=health.
//   POST /api/mo/<dn>.xml   merge the posted XML tree (status="deleted" removes) -> <imdata totalCount="0"/>; bad XML -> 400.
//   DELETE /api/mo/<dn>.xml removes the MO and its subtree.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ApicStandIn
{
    class Program
    {
        static readonly MoTree Tree = new MoTree();
        static readonly HashSet<string> Tokens = new HashSet<string>();
        static string User, Password;

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Apic.exe <port> <user> <password> [<seed.xml>]");
                return 2;
            }
            int port = int.Parse(args[0]);
            User = args[1];
            Password = args[2];
            string seed = args.Length > 3 ? args[3] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml");
            Tree.Post(XElement.Load(seed), "");
            HttpListener listener = MoTree.Listen(port);

            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                bool json = ctx.Request.Url.AbsolutePath.EndsWith(".json");
                try
                {
                    Handle(ctx, json);
                }
                catch (Exception e)
                {
                    Console.WriteLine("  failed: " + e.Message);
                    try
                    {
                        Reply(ctx, 500, Error("500", e.Message), json);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        static void Handle(HttpListenerContext ctx, bool json)
        {
            HttpListenerRequest req = ctx.Request;
            Console.WriteLine("{0} {1}", req.HttpMethod, req.Url.PathAndQuery);
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            if (path.StartsWith("/api/node/"))
            {
                path = "/api/" + path.Substring("/api/node/".Length);
            }
            path = Regex.Replace(path, @"\.(xml|json)$", "");
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();

            if (path == "/api/aaaLogin" && req.HttpMethod == "POST")
            {
                Login(ctx, body, json);
                return;
            }
            Cookie cookie = req.Cookies["APIC-cookie"];
            string token = cookie == null ? null : cookie.Value;
            if (path == "/api/aaaLogout" && token != null)
            {
                Tokens.Remove(token);
                Reply(ctx, 200, Imdata(), json);
                return;
            }
            if (!(token != null && Tokens.Contains(token)) && !CertificateAccepted(req))
            {
                Reply(ctx, 403, Error("403", "Token was invalid (Error: Token timeout)"), json);
                return;
            }
            if (path == "/api/aaaRefresh")
            {
                GiveToken(ctx, User, json);
                return;
            }

            string dn = null, cls = null;
            if (path.StartsWith("/api/mo/"))
            {
                dn = path.Substring("/api/mo/".Length);
            }
            else if (path.StartsWith("/api/class/"))
            {
                cls = path.Substring("/api/class/".Length);
            }
            else
            {
                Reply(ctx, 400, Error("400", "Request failed, unresolved path " + path), json);
                return;
            }

            if (req.HttpMethod == "GET")
            {
                Func<Mo, bool> filter;
                try
                {
                    filter = Filter.Parse(req.QueryString["query-target-filter"]);
                }
                catch (FormatException e)
                {
                    Reply(ctx, 400, Error("121", e.Message), json);
                    return;
                }
                List<Mo> found = Tree.Select(dn, cls, req.QueryString["query-target"] ?? "self", ClassList(req.QueryString["target-subtree-class"]), filter);
                string rspSubtree = req.QueryString["rsp-subtree"] ?? "no";
                HashSet<string> rspClasses = ClassList(req.QueryString["rsp-subtree-class"]);
                XElement[] items = found.Select(m => Tree.ToXml(m, rspSubtree, rspClasses)).ToArray();
                if ((req.QueryString["rsp-subtree-include"] ?? "").Split(',').Contains("health"))
                {
                    // Each MO's health score as its healthInst child; this fabric raises no faults, so every MO is at 100.
                    foreach (XElement mo in items.SelectMany(i => i.DescendantsAndSelf()).ToList())
                    {
                        mo.Add(new XElement("healthInst", new XAttribute("dn", (string)mo.Attribute("dn") + "/health"),
                            new XAttribute("cur", "100"), new XAttribute("prev", "100"), new XAttribute("maxSev", "cleared")));
                    }
                }
                Reply(ctx, 200, Imdata(items), json);
            }
            else if (req.HttpMethod == "POST" && dn != null)
            {
                XElement posted;
                try
                {
                    posted = XElement.Parse(body);
                }
                catch (Exception e)
                {
                    Reply(ctx, 400, Error("400", "Unable to parse the XML body: " + e.Message), json);
                    return;
                }
                Tree.Post(posted, dn);
                Reply(ctx, 200, Imdata(), json);
            }
            else if (req.HttpMethod == "DELETE" && dn != null)
            {
                Tree.DeleteMo(dn);
                Reply(ctx, 200, Imdata(), json);
            }
            else
            {
                Reply(ctx, 400, Error("400", "Request failed, unsupported method " + req.HttpMethod + " on " + path), json);
            }
        }

        static void Login(HttpListenerContext ctx, string body, bool json)
        {
            string name = null, pwd = null;
            try
            {
                if (json)
                {
                    name = Regex.Match(body, "\"name\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                    pwd = Regex.Match(body, "\"pwd\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
                }
                else
                {
                    XElement user = XElement.Parse(body);
                    name = (string)user.Attribute("name");
                    pwd = (string)user.Attribute("pwd");
                }
            }
            catch (Exception e)
            {
                Reply(ctx, 400, Error("400", "Unable to parse the login body: " + e.Message), json);
                return;
            }
            if (name != User || pwd != Password)
            {
                Reply(ctx, 401, Error("401", "Username or password is incorrect - FAILED local authentication"), json);
                return;
            }
            GiveToken(ctx, name, json);
        }

        static void GiveToken(HttpListenerContext ctx, string userName, bool json)
        {
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            Tokens.Add(token);
            ctx.Response.Headers.Add("Set-Cookie", "APIC-cookie=" + token + "; path=/; HttpOnly");
            Reply(ctx, 200, Imdata(new XElement("aaaLogin",
                new XAttribute("token", token),
                new XAttribute("refreshTimeoutSeconds", "600"),
                new XAttribute("userName", userName),
                new XAttribute("remoteUser", "false"))), json);
        }

        // Certificate-signed request: no login cookie, but APIC-Certificate-DN naming a user certificate in the tree.
        static bool CertificateAccepted(HttpListenerRequest req)
        {
            Cookie certDn = req.Cookies["APIC-Certificate-DN"], signature = req.Cookies["APIC-Request-Signature"];
            return certDn != null && signature != null && signature.Value != "" && Tree.Exists(certDn.Value, "aaaUserCert");
        }

        static HashSet<string> ClassList(string text)
        {
            return String.IsNullOrEmpty(text) ? null : new HashSet<string>(text.Split(',').Select(c => c.Trim()));
        }

        static XElement Imdata(params XElement[] items)
        {
            return new XElement("imdata", new XAttribute("totalCount", items.Length), items);
        }

        static XElement Error(string code, string text)
        {
            return Imdata(new XElement("error", new XAttribute("code", code), new XAttribute("text", text)));
        }

        static void Reply(HttpListenerContext ctx, int status, XElement imdata, bool json)
        {
            Console.WriteLine("  -> {0} ({1} MOs)", status, imdata.Attribute("totalCount").Value);
            byte[] bytes;
            if (json)
            {
                var sb = new StringBuilder();
                sb.Append("{\"totalCount\":\"").Append(imdata.Attribute("totalCount").Value).Append("\",\"imdata\":[");
                sb.Append(String.Join(",", imdata.Elements().Select(Json)));
                sb.Append("]}");
                bytes = Encoding.UTF8.GetBytes(sb.ToString());
                ctx.Response.ContentType = "application/json";
            }
            else
            {
                bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + imdata.ToString(SaveOptions.DisableFormatting));
                ctx.Response.ContentType = "application/xml";
            }
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        // {"<class>":{"attributes":{...},"children":[...]}}
        static string Json(XElement mo)
        {
            string attrs = String.Join(",", mo.Attributes().Select(a => Quote(a.Name.LocalName) + ":" + Quote(a.Value)));
            string children = mo.HasElements ? ",\"children\":[" + String.Join(",", mo.Elements().Select(Json)) + "]" : "";
            return "{" + Quote(mo.Name.LocalName) + ":{\"attributes\":{" + attrs + "}" + children + "}}";
        }

        static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
