// Stand-in for the APIC controller: its tree of managed objects (MOs), kept in memory by DN.
// POSTed XML trees are merged into it (attributes by DN, children by rn, status="deleted" removes the MO
// and its subtree); queries select MOs by DN or class with the APIC query options the project's ApicClient sends.
// Like the APIC, it keeps one vmmEpPD per EPG attached (fvRsDomAtt) to a VMM domain, its VLAN taken from the
// domain's VLAN pool (vmmDomP/infraRsVlanNs -> fvnsVlanInstP/fvnsEncapBlk), and gives an EPG asking for a public IP
// an address of the services resource pool.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ApicStandIn
{
    class Mo
    {
        public string Class;
        public string Dn;
        public Dictionary<string, string> Attrs = new Dictionary<string, string>();

        public string Get(string attr)
        {
            string value;
            if (attr == "dn")
            {
                return Dn;
            }
            return Attrs.TryGetValue(attr, out value) ? value : "";
        }
    }

    class MoTree
    {
        // rn of a posted child that carries neither dn nor rn, from its class and naming attributes.
        // Other classes: "<class>-<name>", or "<class>" when it has no name.
        static readonly Dictionary<string, string> RnFormats = new Dictionary<string, string>
        {
            { "polUni", "uni" }, { "infraInfra", "infra" }, { "compUni", "comp" }, { "aaaUserEp", "userext" },
            { "fvTenant", "tn-{name}" }, { "fvAp", "ap-{name}" }, { "fvAEPg", "epg-{name}" }, { "fvBD", "BD-{name}" },
            { "fvCtx", "ctx-{name}" }, { "fvSubnet", "subnet-[{ip}]" }, { "fvCepNetCfgPol", "cepNetCfgPol-{name}" },
            { "fvRsBd", "rsbd" }, { "fvRsCtx", "rsctx" }, { "fvRsCons", "rscons-{tnVzBrCPName}" },
            { "fvRsProv", "rsprov-{tnVzBrCPName}" }, { "fvRsConsIf", "rsconsIf-{tnVzCPIfName}" },
            { "fvRsDomAtt", "rsdomAtt-[{tDn}]" }, { "fvRsPathAtt", "rspathAtt-[{tDn}]" },
            { "fvOrchsInfo", "Orchs-{name}" }, { "fvOrchsLBCfg", "LBCfg-{name}" }, { "fvOptedPlanSrvc", "srvc-{name}" },
            { "fvnsAddrInst", "addrinst-{name}" }, { "fvnsUcastAddrBlk", "fromaddr-[{from}]-toaddr-[{to}]" },
            { "fvnsVlanInstP", "vlanns-[{name}]-{allocMode}" }, { "fvnsEncapBlk", "from-[{from}]-to-[{to}]" },
            { "infraRsVlanNs", "rsvlanNs" },
            { "vzBrCP", "brc-{name}" }, { "vzSubj", "subj-{name}" }, { "vzRsSubjFiltAtt", "rssubjFiltAtt-{tnVzFilterName}" },
            { "vzFilter", "flt-{name}" }, { "vzEntry", "e-{name}" }, { "vzCPIf", "cif-{name}" }, { "vzRsIf", "rsif" },
            { "l3extOut", "out-{name}" }, { "l3extInstP", "instP-{name}" }, { "l3extRsEctx", "rsectx" },
            { "vmmProvP", "vmmp-{vendor}" }, { "vmmDomP", "dom-{name}" }, { "vmmCtrlrP", "ctrlr-{name}" },
            { "vmmPlInf", "plInf-[{epgPKey}]" }, { "vmmOrchsProv", "orchs-{name}" }, { "vmmOrchsProvPlan", "plan-{name}" },
            { "vmmOrchsProvPlanLB", "lb-{name}" }, { "vmmOrchsProvPlanFW", "fw-{name}" }, { "vmmOrchsProvPlanSrvc", "srvc-{name}" },
            { "vmmOrchsExtTenant", "exttenant-{guid}" },
            { "compProv", "prov-{name}" }, { "compCtrlr", "ctrlr-[{domName}]-{name}" }, { "compHv", "hv-{oid}" },
            { "compHpNic", "hpnic-{oid}" }, { "compMgmtNic", "mgmtnic-{oid}" }, { "compVm", "vm-{oid}" },
            { "compVNic", "vnic-{mac}" }, { "compIp", "ip-[{addr}]" }, { "compLabelDef", "lbldef-{oid}" },
            { "compLabelVal", "lblval-{oid}" }, { "compRsHv", "rshv" }, { "compRsDlPol", "rsdlPol" },
            { "compRsUlPol", "rsulPol" }, { "compRsMgmtPol", "rsmgmtPol" }, { "compRsDef", "rsdef" },
            { "hvsLNode", "sw-{oid}" }, { "hvsExtPol", "extpol-{oid}" },
            { "aaaUser", "user-{name}" }, { "aaaUserCert", "usercert-{name}" }, { "aaaVMMCertificateRule", "vmmcertrule-{name}" },
            { "vnsParamInst", "param-{name}" }, { "orchsLDevVipCfg", "ldevvipcfg-{nodeType}" }, { "orchsLDevVipAttr", "ldevvipattr-{nodeAttr}" },
            { "vnsSvcPol", "svcPol-C-{ctrct}-G-{graph}-F-{node}" }, { "vnsNATPATReq", "natpatreq-{natRule}" }, { "vnsLBVSvrReq", "lbvsvrreq-{lbName}" },
            { "vnsFolderInst", "FI_C-{ctrctNameOrLbl}-G-{graphNameOrLbl}-F-{nodeNameOrLbl}-N-{key}-{name}" },
        };

        // Like the APIC, an MO reports the properties of its class that were never set, as empty values.
        static readonly Dictionary<string, string[]> EmptyProperties = new Dictionary<string, string[]>
        {
            { "fvCepNetCfgPol", new[] { "startIp", "endIp", "dnsServers", "winsServers", "dnsSuffix", "dnsSearchSuffix" } },
        };

        readonly SortedDictionary<string, Mo> mos = new SortedDictionary<string, Mo>(StringComparer.Ordinal);
        readonly HashSet<string> derivedEpPDs = new HashSet<string>();

        // The stand-ins' HTTP listener on 127.0.0.1 (port 0: a free one), announced on stdout when ready.
        public static System.Net.HttpListener Listen(int port)
        {
            if (port == 0)
            {
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            string prefix = "http://127.0.0.1:" + port + "/";
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            return listener;
        }

        public bool Exists(string dn, string cls)
        {
            Mo mo;
            return mos.TryGetValue(dn, out mo) && mo.Class == cls;
        }

        // DN of the parent: the DN up to its last '/' outside brackets ("dom-[a/b]" is one rn).
        public static string ParentDn(string dn)
        {
            int depth = 0, last = -1;
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '[') depth++;
                else if (dn[i] == ']') depth--;
                else if (dn[i] == '/' && depth == 0) last = i;
            }
            return last < 0 ? "" : dn.Substring(0, last);
        }

        static string Attr(XElement el, string name)
        {
            XAttribute a = el.Attribute(name);
            return a == null ? null : a.Value;
        }

        static string RnOf(XElement el)
        {
            string cls = el.Name.LocalName, format;
            if (RnFormats.TryGetValue(cls, out format))
            {
                return Regex.Replace(format, @"\{(\w+)\}", m => Attr(el, m.Groups[1].Value) ?? "");
            }
            string name = Attr(el, "name");
            return String.IsNullOrEmpty(name) ? cls : cls + "-" + name;
        }

        // Merges a posted document: one MO tree, or <imdata> holding several. A top MO without dn is placed at
        // the DN of the URL (or below it, by its rn); polUni is always "uni".
        public void Post(XElement root, string urlDn)
        {
            IEnumerable<XElement> tops = root.Name.LocalName == "imdata" ? root.Elements() : new[] { root };
            foreach (XElement el in tops.ToList())
            {
                string dn = Attr(el, "dn");
                if (dn == null)
                {
                    string rn = Attr(el, "rn") ?? RnOf(el);
                    if (rn == "uni" || urlDn == "" || urlDn == rn || urlDn.EndsWith("/" + rn))
                    {
                        dn = rn == "uni" ? "uni" : (urlDn == "" ? rn : urlDn);
                    }
                    else
                    {
                        dn = urlDn + "/" + rn;
                    }
                }
                Merge(el, dn);
            }
            ResolveRelations();
            AllocatePublicIps(root);
            DeriveEpPDs();
        }

        // The APIC's own work on a public IP request (an orchsSvcsIp without address under an EPG): the first free address of
        // the services resource pool posted with it (its fvnsUcastAddrBlk ranges) is kept under the EPG's VRF as
        // <ctx>/orchsConfig-orchconfig/orchsSvcsIp-<ap>_<epg>_<address>, and the request is dropped.
        void AllocatePublicIps(XElement root)
        {
            XElement pool = root.DescendantsAndSelf("orchsSvcRsrcPool").FirstOrDefault();
            foreach (Mo request in mos.Values.Where(m => m.Class == "orchsSvcsIp" && m.Get("address") == "").ToList())
            {
                string epgDn = ParentDn(request.Dn);
                mos.Remove(request.Dn);
                if (!Exists(epgDn, "fvAEPg"))
                {
                    continue;
                }
                Mo rsBd = Children(epgDn).FirstOrDefault(m => m.Class == "fvRsBd");
                Mo rsCtx = rsBd == null ? null : Children(rsBd.Get("tDn")).FirstOrDefault(m => m.Class == "fvRsCtx");
                if (rsCtx == null || pool == null)
                {
                    throw new InvalidOperationException("no VRF or services resource pool for a public IP of " + epgDn);
                }
                var used = new HashSet<string>(mos.Values.Where(m => m.Class == "orchsSvcsIp").Select(m => m.Get("address")));
                string address = mos.Values.Where(m => m.Class == "fvnsUcastAddrBlk" && m.Dn.StartsWith(Attr(pool, "dn") + "/"))
                    .SelectMany(b => Addresses(b.Get("from"), b.Get("to"))).FirstOrDefault(a => !used.Contains(a));
                if (address == null)
                {
                    throw new InvalidOperationException("no free public IP address in " + Attr(pool, "dn"));
                }
                string[] rns = epgDn.Split('/');
                string configDn = rsCtx.Get("tDn") + "/orchsConfig-orchconfig", name = rns[2].Substring(3) + "_" + rns[3].Substring(4) + "_" + address;
                mos[configDn] = new Mo { Class = "orchsConfig", Dn = configDn, Attrs = { { "name", "orchconfig" } } };
                mos[configDn + "/orchsSvcsIp-" + name] = new Mo { Class = "orchsSvcsIp", Dn = configDn + "/orchsSvcsIp-" + name, Attrs = { { "name", name }, { "address", address } } };
            }
        }

        static IEnumerable<string> Addresses(string from, string to)
        {
            uint first = ToUInt(from), last = ToUInt(to);
            for (uint a = first; a <= last && a != 0; a++)
            {
                yield return String.Join(".", BitConverter.GetBytes(a).Reverse());
            }
        }

        static uint ToUInt(string ip)
        {
            System.Net.IPAddress parsed;
            return System.Net.IPAddress.TryParse(ip, out parsed) ? BitConverter.ToUInt32(parsed.GetAddressBytes().Reverse().ToArray(), 0) : 0;
        }

        // Like the APIC, a relation that names its target (fvRsBd tnFvBDName ...) gets the target's DN: in its own tenant, else in common;
        // its state is "formed" while the target exists, else "missing-target".
        static readonly Dictionary<string, string[]> NamedRelations = new Dictionary<string, string[]>
        {
            { "fvRsBd", new[] { "tnFvBDName", "BD-" } }, { "fvRsCtx", new[] { "tnFvCtxName", "ctx-" } },
            { "fvRsProv", new[] { "tnVzBrCPName", "brc-" } }, { "fvRsCons", new[] { "tnVzBrCPName", "brc-" } },
            { "fvRsConsIf", new[] { "tnVzCPIfName", "cif-" } }, { "l3extRsEctx", new[] { "tnFvCtxName", "ctx-" } },
        };

        // A BD posted without its VRF relation gets one naming none, which the APIC resolves to common's "default".
        void ResolveRelations()
        {
            foreach (Mo bd in mos.Values.Where(m => m.Class == "fvBD" && !mos.ContainsKey(m.Dn + "/rsctx")).ToList())
            {
                mos[bd.Dn + "/rsctx"] = new Mo { Class = "fvRsCtx", Dn = bd.Dn + "/rsctx", Attrs = { { "tnFvCtxName", "" } } };
            }
            foreach (Mo rs in mos.Values.Where(m => NamedRelations.ContainsKey(m.Class)))
            {
                string[] naming = NamedRelations[rs.Class];
                string name = rs.Get(naming[0]) == "" ? "default" : rs.Get(naming[0]);
                string own = string.Join("/", rs.Dn.Split('/').Take(2)) + "/" + naming[1] + name;
                rs.Attrs["tDn"] = mos.ContainsKey(own) ? own : "uni/tn-common/" + naming[1] + name;
                rs.Attrs["state"] = mos.ContainsKey(rs.Attrs["tDn"]) ? "formed" : "missing-target";
            }
        }

        // A VMM domain's name may be given in brackets: "dom-[x]" is "dom-x" (names that are bracketed by their rn, idep-[mac], stay).
        static string Canonical(string dn)
        {
            return dn == null ? null : Regex.Replace(dn, @"(?<=/dom-)\[([A-Za-z0-9_]+)\](?=/|\]|$)", "$1");
        }

        void Merge(XElement el, string dn)
        {
            dn = Canonical(dn);
            string status = Attr(el, "status") ?? "";
            if (status.Contains("deleted"))
            {
                Delete(dn);
                return;
            }
            Mo mo;
            if (!mos.TryGetValue(dn, out mo))
            {
                mo = new Mo { Dn = dn };
                mos[dn] = mo;
            }
            mo.Class = el.Name.LocalName;
            string[] empty;
            if (EmptyProperties.TryGetValue(mo.Class, out empty))
            {
                foreach (string name in empty.Where(n => !mo.Attrs.ContainsKey(n)))
                {
                    mo.Attrs[name] = "";
                }
            }
            foreach (XAttribute a in el.Attributes())
            {
                string name = a.Name.LocalName;
                if (a.IsNamespaceDeclaration || a.Name.Namespace != XNamespace.None || name == "dn" || name == "rn" || name == "status")
                {
                    continue;
                }
                mo.Attrs[name] = a.Value;
            }
            foreach (XElement child in el.Elements())
            {
                Merge(child, Attr(child, "dn") ?? dn + "/" + (Attr(child, "rn") ?? RnOf(child)));
            }
        }

        // DELETE /api/mo/<dn>
        public void DeleteMo(string dn)
        {
            Delete(dn);
            ResolveRelations();
            DeriveEpPDs();
        }

        void Delete(string dn)
        {
            dn = Canonical(dn);
            foreach (string key in mos.Keys.Where(k => k == dn || k.StartsWith(dn + "/")).ToList())
            {
                mos.Remove(key);
                derivedEpPDs.Remove(key);
            }
        }

        IEnumerable<Mo> Children(string dn)
        {
            return mos.Values.Where(m => ParentDn(m.Dn) == dn);
        }

        // GET /api/mo/<dn> (cls == null) or /api/class/<cls>, then query-target, target-subtree-class, query-target-filter.
        public List<Mo> Select(string dn, string cls, string queryTarget, HashSet<string> targetClasses, Func<Mo, bool> filter)
        {
            dn = Canonical(dn);
            IEnumerable<Mo> bases = cls == null
                ? mos.Values.Where(m => m.Dn == dn)
                : mos.Values.Where(m => m.Class == cls);
            var result = new List<Mo>();
            foreach (Mo b in bases.ToList())
            {
                IEnumerable<Mo> found;
                if (queryTarget == "children")
                {
                    found = Children(b.Dn);
                }
                else if (queryTarget == "subtree")
                {
                    found = new[] { b }.Concat(mos.Values.Where(m => m.Dn.StartsWith(b.Dn + "/")));
                }
                else
                {
                    found = new[] { b };
                }
                if (queryTarget == "children" || queryTarget == "subtree")
                {
                    found = found.Where(m => targetClasses == null || targetClasses.Contains(m.Class));
                }
                result.AddRange(found.Where(m => filter(m) && !result.Contains(m)));
            }
            return result;
        }

        // An MO as the APIC writes it: element named by its class, attributes with dn; with rsp-subtree its children nested.
        public XElement ToXml(Mo mo, string rspSubtree, HashSet<string> rspClasses)
        {
            var x = new XElement(mo.Class, new XAttribute("dn", mo.Dn), mo.Attrs.Select(a => new XAttribute(a.Key, a.Value)));
            if (rspSubtree == "children" || rspSubtree == "full")
            {
                foreach (Mo child in Children(mo.Dn).ToList())
                {
                    XElement cx = ToXml(child, rspSubtree == "full" ? "full" : "no", rspClasses);
                    if (rspClasses == null || rspClasses.Contains(child.Class) || (rspSubtree == "full" && cx.HasElements))
                    {
                        x.Add(cx);
                    }
                }
            }
            return x;
        }

        // The APIC's own work on EPG-to-domain attachments: one vmmEpPD "<domDn>/eppd-[<epgDn>]" per fvRsDomAtt of an
        // fvAEPg naming an existing vmmDomP; encap from fvRsDomAtt.encap, else kept, else the first free VLAN of the pool.
        void DeriveEpPDs()
        {
            var wanted = new HashSet<string>();
            foreach (Mo att in mos.Values.Where(m => m.Class == "fvRsDomAtt").ToList())
            {
                string epgDn = ParentDn(att.Dn), domDn = Canonical(att.Get("tDn"));
                string[] rns = epgDn.Split('/');
                if (rns.Length != 4 || !Exists(epgDn, "fvAEPg") || !Exists(domDn, "vmmDomP"))
                {
                    continue;
                }
                string dn = domDn + "/eppd-[" + epgDn + "]";
                wanted.Add(dn);
                Mo pd;
                if (!mos.TryGetValue(dn, out pd))
                {
                    pd = new Mo { Class = "vmmEpPD", Dn = dn };
                    mos[dn] = pd;
                    derivedEpPDs.Add(dn);
                }
                string encap = att.Get("encap");
                if (encap == "" || encap == "unknown")
                {
                    encap = pd.Get("encap") != "" && pd.Get("encap") != "unknown" ? pd.Get("encap") : FreeVlan(domDn);
                }
                pd.Attrs["name"] = rns[1].Substring(3) + "|" + rns[2].Substring(3) + "|" + rns[3].Substring(4);
                pd.Attrs["epgPKey"] = epgDn;
                pd.Attrs["eppDn"] = "uni/epp/fv-[" + epgDn + "]";
                pd.Attrs["encap"] = encap;
                pd.Attrs["encapMode"] = att.Get("encapMode") == "" ? "auto" : att.Get("encapMode");
                pd.Attrs["primaryEncap"] = att.Get("primaryEncap") == "" ? "unknown" : att.Get("primaryEncap");
                pd.Attrs["customEpgName"] = att.Get("customEpgName");
                pd.Attrs["operDelimiter"] = "|";
                pd.Attrs["pcEnfPref"] = mos[epgDn].Get("pcEnfPref") == "" ? "unenforced" : mos[epgDn].Get("pcEnfPref");
                pd.Attrs["crtrnEnabled"] = mos[epgDn].Get("isAttrBasedEPg") == "yes" ? "yes" : "no";
                pd.Attrs["type"] = "Regular";
            }
            foreach (string dn in derivedEpPDs.Where(d => !wanted.Contains(d)).ToList())
            {
                Delete(dn);
            }
        }

        string FreeVlan(string domDn)
        {
            Mo rsVlanNs = Children(domDn).FirstOrDefault(m => m.Class == "infraRsVlanNs");
            if (rsVlanNs == null)
            {
                return "unknown";
            }
            var used = new HashSet<string>(mos.Values.Where(m => m.Class == "vmmEpPD" && m.Dn.StartsWith(domDn + "/")).Select(m => m.Get("encap")));
            foreach (Mo blk in Children(rsVlanNs.Get("tDn")).Where(m => m.Class == "fvnsEncapBlk"))
            {
                int from, to;
                if (!int.TryParse(blk.Get("from").Replace("vlan-", ""), out from) || !int.TryParse(blk.Get("to").Replace("vlan-", ""), out to))
                {
                    continue;
                }
                for (int vlan = from; vlan <= to; vlan++)
                {
                    if (!used.Contains("vlan-" + vlan))
                    {
                        return "vlan-" + vlan;
                    }
                }
            }
            return "unknown";
        }
    }

    // query-target-filter: eq(cls.attr,"v"), ne(...), wcard(cls.attr,"pattern"), and(...), or(...), not(...).
    // A condition on cls.attr holds only for MOs of class cls.
    class Filter
    {
        readonly string s;
        int pos;

        Filter(string text)
        {
            s = text;
        }

        public static Func<Mo, bool> Parse(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return m => true;
            }
            var f = new Filter(text.Trim());
            Func<Mo, bool> result = f.Expr();
            if (f.pos != f.s.Length)
            {
                throw new FormatException("unexpected text at " + f.pos + " in filter " + text);
            }
            return result;
        }

        Func<Mo, bool> Expr()
        {
            int open = s.IndexOf('(', pos);
            if (open < 0)
            {
                throw new FormatException("expected '(' in filter " + s);
            }
            string op = s.Substring(pos, open - pos).Trim();
            pos = open + 1;
            if (op == "and" || op == "or" || op == "not")
            {
                var parts = new List<Func<Mo, bool>>();
                do
                {
                    parts.Add(Expr());
                    SkipWs();
                }
                while (Next() == ',');
                if (op == "and") return m => parts.All(p => p(m));
                if (op == "or") return m => parts.Any(p => p(m));
                return m => !parts[0](m);
            }
            int comma = s.IndexOf(',', pos);
            if (comma < 0)
            {
                throw new FormatException("expected ',' in filter " + s);
            }
            string[] prop = s.Substring(pos, comma - pos).Trim().Split('.');
            pos = comma + 1;
            SkipWs();
            if (Next() != '"')
            {
                throw new FormatException("expected a quoted value in filter " + s);
            }
            int close = s.IndexOf('"', pos);
            string value = s.Substring(pos, close - pos);
            pos = close + 1;
            SkipWs();
            if (Next() != ')' || prop.Length != 2)
            {
                throw new FormatException("bad condition in filter " + s);
            }
            string cls = prop[0], attr = prop[1];
            switch (op)
            {
                case "eq": return m => m.Class == cls && m.Get(attr) == value;
                case "ne": return m => m.Class == cls && m.Get(attr) != value;
                case "wcard": return m => m.Class == cls && Wcard(m.Get(attr), value);
                // Only eq, ne and wcard conditions under and, or and not are parsed here. The APIC
                // also accepts other filter operators, such as gt, lt, bw or xor, but this stub
                // throws a FormatException for them instead of evaluating them.
                default: throw new FormatException("unknown filter operator " + op);
            }
        }

        static bool Wcard(string text, string pattern)
        {
            if (text.Contains(pattern))
            {
                return true;
            }
            try
            {
                return Regex.IsMatch(text, pattern);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        char Next()
        {
            if (pos >= s.Length)
            {
                throw new FormatException("unexpected end of filter " + s);
            }
            return s[pos++];
        }

        void SkipWs()
        {
            while (pos < s.Length && Char.IsWhiteSpace(s[pos])) pos++;
        }
    }
}
