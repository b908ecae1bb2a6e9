/*
 * Reads the APIC addresses and credentials from the registry, builds XML API query paths, sends
 * them over HTTP(S) and reads the replies as imdata or raw XML. Queries and writes pass through
 * Send, which tries the address that answered last and then the others. Send calls SendTo, which
 * signs each request when a certificate subject name is set in the registry. Otherwise SendTo
 * reuses a per-address session cookie and logs in again on 401 or 403. Request does the HTTP
 * exchange and rewrites APIC error replies into WebExceptions that carry the APIC error text. The
 * session table, the current address and the loaded certificate are shared state, changed only
 * under one lock that is never held during an HTTP exchange. Post turns APIC error replies to
 * writes into HttpResponseException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Http;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Calranex.ACI.SCVMM.Contracts;
using Calranex.ACI.Utils.Logger;
using Microsoft.Win32;

namespace Calranex.ACI.Apic.RestClient
{
    /// <summary>
    /// REST client of the APIC (XML API). The APIC addresses and the credentials are read from the registry
    /// values that AdminSettingsController writes. Password mode logs in with aaaLogin and keeps the session
    /// cookie per address; certificate mode signs every request with the certificate named in the registry.
    /// A request goes to the address that answered last, then to the next ones until one answers.
    /// </summary>
    public static class ApicClient
    {
        /// <summary>
        /// Registry.GetValue takes the full key path including the hive name, so these keys are
        /// passed to it as they stand.
        /// </summary>
        public const string ApicRegConnKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Calranex\Apic\Connection";
        /// <summary>
        /// Both address values are lists split on ';' or ','. For example "a; b,c" yields "a", "b"
        /// and "c".
        /// </summary>
        public const string ApicRegAddresses = "ApicAddresses";
        public const string SCVMMRegAddresses = "ScvmmAddresses";
        public const string ApicMaxPSWaitTimeoutInSec = "MaxPSWaitTimeoutInSec";
        public const string ApicNonEnglishSupport = "NonEnglishSupport";
        /// <summary>
        /// GetApicCredentials reads the machine key first and falls back to the current-user key.
        /// </summary>
        public const string ApicRegCredsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Calranex\Apic\Credentials";
        public const string ApicRegCredsKey_v1_1 = @"HKEY_CURRENT_USER\SOFTWARE\Calranex\Apic\Credentials";
        public const string ApicRegUsername = "Username";
        public const string ApicRegPassword = "Password";
        /// <summary>
        /// Optional entropy bytes passed to ProtectedData.Unprotect together with the encrypted
        /// Password bytes.
        /// </summary>
        public const string ApicRegEntropy = "Entropy";
        /// <summary>
        /// When this value is non-empty, SendTo signs every request with the matching certificate
        /// instead of logging in with the user name and password.
        /// </summary>
        public const string ApicRegCertname = "CertificateSubjectName";

        /// <summary>
        /// Name of the cookie that holds the session token. Login adds this cookie itself when the
        /// login reply did not set it.
        /// </summary>
        const string SessionCookie = "APIC-cookie";
        /// <summary>
        /// Appending a domain name gives the domain dn. For example "D1" gives
        /// "uni/vmmp-Microsoft/dom-D1".
        /// </summary>
        const string MsftDomPrefix = "uni/vmmp-Microsoft/dom-";
        /// <summary>
        /// HttpWebRequest timeout in milliseconds for each attempt. With three addresses that all
        /// time out, Send can wait about 90 seconds before it throws.
        /// </summary>
        const int RequestTimeoutMs = 30000;
        static readonly string[] AddressSeparators = new string[] { ";", "," };
        /// <summary>
        /// One serializer for imdata replies, shared by Query and ChildrenOf instead of being built
        /// on every call.
        /// </summary>
        static readonly XmlSerializer imdataSerializer = new XmlSerializer(typeof(imdata));
        /// <summary>
        /// Guards sessions, currentAddress and certificate. It is held only while these fields are
        /// read or written, never across an HTTP request.
        /// </summary>
        static readonly object sessionLock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so "APIC1" and "apic1" share one session. Login fills
        /// this table and ResetCookies empties it.
        /// </summary>
        static Dictionary<string, CookieContainer> sessions = new Dictionary<string, CookieContainer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Address that answered the last successful request; Send tries it first. When it is null,
        /// Send keeps the registry order.
        /// </summary>
        static string currentAddress;
        /// <summary>
        /// Loaded lazily by SendTo from the subject name in the registry. It is kept until
        /// ResetCert clears it.
        /// </summary>
        static X509Certificate2 certificate;

        #region registry

        /// <summary>
        /// Returns null when the key or the value is missing. The cast throws InvalidCastException
        /// when the value is stored with a non-string type.
        /// </summary>
        public static string GetApicAddressesInRegistry()
        {
            return (string)Registry.GetValue(ApicRegConnKey, ApicRegAddresses, null);
        }

        public static string GetApicCertificateSubjectNameInRegistry()
        {
            return (string)Registry.GetValue(ApicRegCredsKey, ApicRegCertname, null);
        }

        /// <summary>
        /// Appends to the caller's list instead of replacing it. The result tells whether the list
        /// holds any entry afterwards, which includes entries the caller put there before.
        /// </summary>
        public static bool GetSCVMMAddressesInRegistry(List<string> addresses)
        {
            string value = (string)Registry.GetValue(ApicRegConnKey, SCVMMRegAddresses, null);
            // A missing value and an empty value both end here with false, and the list is left
            // untouched.
            if (string.IsNullOrEmpty(value))
            {
                Logger.Writeline("No SCVMM addresses in registry {0}\\{1}", ApicRegConnKey, SCVMMRegAddresses);
                return false;
            }
            // Entries are trimmed and empty pieces are dropped. A value made only of separators,
            // such as ";;", adds nothing.
            addresses.AddRange(value.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()));
            return addresses.Count > 0;
        }

        /// <summary>User name and password as AdminSettingsController stores them (password under ProtectedData with its entropy).</summary>
        public static void GetApicCredentials(out string username, out string password)
        {
            // Both outputs start as null. When neither key has a user name the caller gets null
            // for both, and Login then sends empty attributes.
            username = null;
            password = null;
            // The first key with a non-empty user name wins, even when the other key also holds
            // one.
            foreach (string key in new string[] { ApicRegCredsKey, ApicRegCredsKey_v1_1 })
            {
                username = (string)Registry.GetValue(key, ApicRegUsername, null);
                if (string.IsNullOrEmpty(username))
                {
                    continue;
                }
                // Unprotect with CurrentUser scope only decrypts data that was protected under the
                // same Windows account. The decrypted bytes are read as UTF-8 text.
                byte[] entropy = (byte[])Registry.GetValue(key, ApicRegEntropy, null);
                byte[] cryptPassword = (byte[])Registry.GetValue(key, ApicRegPassword, null);
                password = Encoding.UTF8.GetString(ProtectedData.Unprotect(cryptPassword, entropy, DataProtectionScope.CurrentUser));
                // Returning here keeps the second key from being read once the first key supplied
                // credentials.
                return;
            }
        }

        /// <summary>
        /// Splits the value the same way as the other address list. An empty result throws instead
        /// of returning an empty list, so Send always has at least one address to try.
        /// </summary>
        static List<string> GetApicAddresses()
        {
            string value = GetApicAddressesInRegistry() ?? "";
            List<string> addresses = value.Split(AddressSeparators, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList();
            if (addresses.Count == 0)
            {
                throw new WebException(string.Format("No APIC address in registry {0}\\{1}", ApicRegConnKey, ApicRegAddresses));
            }
            return addresses;
        }

        #endregion

        #region connection

        /// <summary>Logs in to one APIC with a user and password; the session cookie is kept for that address.</summary>
        public static void Login(string address, string username, string password)
        {
            // The login uses a fresh container, so a failed login leaves any stored session for
            // this address untouched. The new container is stored only after the login succeeds.
            CookieContainer session = new CookieContainer();
            // XElement escapes the attribute values, and null values become empty strings. The
            // body looks like <aaaUser name="..." pwd="..."/>.
            XElement aaaUser = new XElement("aaaUser", new XAttribute("name", username ?? ""), new XAttribute("pwd", password ?? ""));
            // Passing the container lets cookies set by the reply land in it. A rejected login
            // throws from Request with the APIC error text.
            string reply = Request(address, "POST", "/api/aaaLogin.xml", aaaUser.ToString(SaveOptions.DisableFormatting), session, null);
            // The cookie is checked and added on the base URL, so it accompanies every later path
            // on that host.
            Uri uri = new Uri(BaseUrl(address));
            if (session.GetCookies(uri)[SessionCookie] == null)
            {
                // Fallback when no cookie was set: the token attribute of the aaaLogin element
                // under the reply root. A reply that is not XML throws XmlException here.
                XElement login = XElement.Parse(reply).Element("aaaLogin");
                string token = login == null ? null : (string)login.Attribute("token");
                if (string.IsNullOrEmpty(token))
                {
                    throw new WebException(string.Format("APIC {0} answered the login without a session token", address));
                }
                session.Add(uri, new Cookie(SessionCookie, token));
            }
            lock (sessionLock)
            {
                // Replaces any earlier session stored for the same address.
                sessions[address] = session;
            }
            Logger.Writeline("ApicClient: logged in to APIC {0} as {1}", address, username);
        }

        /// <summary>Checks that an APIC accepts requests signed with the certificate of this subject name.</summary>
        public static void TestCertLogin(string address, string certSubject)
        {
            // One signed GET of topSystem, sent without a session and without going through Send.
            // The certificate found here is not stored, so SendTo still loads its own from the
            // registry.
            Request(address, "GET", "/api/class/topSystem.xml", null, null, FindCertificate(certSubject));
            Logger.Writeline("ApicClient: APIC {0} accepts certificate {1}", address, certSubject);
        }

        /// <summary>Drops the certificate in use; the next request loads the one named in the registry.</summary>
        public static void ResetCert()
        {
            lock (sessionLock)
            {
                certificate = null;
            }
        }

        /// <summary>Drops the session cookies; with newClient the address that answered last is forgotten too.</summary>
        public static void ResetCookies(bool newClient)
        {
            lock (sessionLock)
            {
                // After this call, the next request to each address logs in again in SendTo.
                sessions.Clear();
                if (newClient)
                {
                    // With newClient set, Send goes back to the registry order.
                    currentAddress = null;
                }
            }
        }

        static string BaseUrl(string address)
        {
            return (address.Contains("://") ? address : "https://" + address).TrimEnd('/');
        }

        /// <summary>
        /// Searches the Personal store of the current user first, then the local machine. The first
        /// certificate that matches the subject name and has a private key is returned.
        /// </summary>
        static X509Certificate2 FindCertificate(string subject)
        {
            foreach (StoreLocation location in new StoreLocation[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    // validOnly is false, so certificates are matched without checking their chain
                    // or validity period.
                    X509Certificate2 cert = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false)
                        .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
                    if (cert != null)
                    {
                        return cert;
                    }
                }
                finally
                {
                    // The store is closed whether the search returns, throws or finds nothing.
                    store.Close();
                }
            }
            // This is a WebException with a non-protocol status, so Send logs it and tries the
            // next address before throwing it.
            throw new WebException(string.Format("No certificate with a private key for subject {0}", subject));
        }

        /// <summary>Sends a request to the APIC addresses in turn until one answers.</summary>
        static string Send(string method, string path, string body)
        {
            // Addresses are read from the registry on every call, so a changed address list takes
            // effect on the next request.
            List<string> addresses = GetApicAddresses();
            lock (sessionLock)
            {
                // Remove returns false when the remembered address is no longer configured, and
                // the registry order then stays. For example, registry "a;b;c" with current "b"
                // gives the order b, a, c.
                if (currentAddress != null && addresses.Remove(currentAddress))
                {
                    addresses.Insert(0, currentAddress);
                }
            }
            // Never null when the throw below is reached. The list is never empty, and every
            // attempt that does not return either sets this value or propagates its own exception.
            WebException lastError = null;
            foreach (string address in addresses)
            {
                try
                {
                    string reply = SendTo(address, method, path, body);
                    lock (sessionLock)
                    {
                        // Only an address that returned a reply becomes the current address.
                        currentAddress = address;
                    }
                    return reply;
                }
                catch (WebException ex) when (ex.Status != WebExceptionStatus.ProtocolError)
                {
                    // Only failures without an HTTP status reach this point, such as connection
                    // errors, timeouts or a missing certificate, and they move on to the next
                    // address. A ProtocolError means the APIC answered with an error status, so it
                    // propagates at once. Other exception types also propagate.
                    Logger.Writeline("ApicClient: APIC {0} did not answer {1} {2}: {3}", address, method, path, ex.Message);
                    lastError = ex;
                }
            }
            // Thrown when every address failed without an HTTP status. The caller sees the failure
            // of the last address tried.
            throw lastError;
        }

        static string SendTo(string address, string method, string path, string body)
        {
            // Read on every request. A non-empty subject name puts every address into certificate
            // mode, and session cookies are then ignored.
            string certSubject = GetApicCertificateSubjectNameInRegistry();
            if (!string.IsNullOrEmpty(certSubject))
            {
                X509Certificate2 cert;
                lock (sessionLock)
                {
                    // The first request loads the certificate, and later requests reuse it until
                    // ResetCert. The local copy keeps this request on the same certificate even if
                    // ResetCert runs meanwhile.
                    cert = certificate = certificate ?? FindCertificate(certSubject);
                }
                return Request(address, method, path, body, null, cert);
            }
            CookieContainer session;
            lock (sessionLock)
            {
                // session stays null when this address has not logged in yet or ResetCookies
                // cleared the table.
                sessions.TryGetValue(address, out session);
            }
            if (session != null)
            {
                try
                {
                    return Request(address, method, path, body, session, null);
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse r &&
                    (r.StatusCode == HttpStatusCode.Unauthorized || r.StatusCode == HttpStatusCode.Forbidden))
                {
                    // A 401 or 403 on a session request is taken as an expired session, and
                    // control falls through to a fresh login and one retry. Request keeps the
                    // original Response on its rethrow, so the status test here still works. Other
                    // errors propagate.
                    Logger.Writeline("ApicClient: session with APIC {0} expired, logging in again", address);
                }
            }
            string username;
            string password;
            // Credentials are read from the registry for each login, so changed credentials are
            // picked up without a restart.
            GetApicCredentials(out username, out password);
            Login(address, username, password);
            lock (sessionLock)
            {
                // Reads back the container that Login has just stored for this address.
                session = sessions[address];
            }
            // Single retry after the login. If it fails again, the error propagates to Send.
            return Request(address, method, path, body, session, null);
        }

        /// <summary>One HTTP request; an APIC error reply is raised as a WebException carrying the APIC error text.</summary>
        static string Request(string address, string method, string path, string body, CookieContainer session, X509Certificate2 cert)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl(address) + path);
            request.Method = method;
            request.Timeout = RequestTimeoutMs;
            // A throwaway container when there is no session, so SignRequest always has a
            // container to add its cookies to.
            request.CookieContainer = session ?? new CookieContainer();
            if (cert != null)
            {
                // The signed payload is the method, the path with its query string and the body,
                // joined with nothing between them. For example a GET gives
                // "GET/api/class/topSystem.xml". Signing comes first because request headers,
                // cookies included, cannot change once the request stream is opened.
                SignRequest(request, method + path + (body ?? ""), cert);
            }
            if (body != null)
            {
                // ContentLength must be the byte count, not the character count. For example "é"
                // is one character but two UTF-8 bytes.
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/xml";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            try
            {
                // GetResponse throws WebException for error statuses, so only successful replies
                // are read here.
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Only failures that carry a response, meaning an HTTP error status, are
                // rewritten. Failures without a response pass through unchanged.
                string text;
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                {
                    text = reader.ReadToEnd();
                }
                try
                {
                    // When the body parses and its root has an error element, that element's text
                    // attribute replaces the body. A body that is not XML leaves the raw text in
                    // place, because the XmlException is ignored.
                    XElement error = XElement.Parse(text).Element("error");
                    text = error != null ? (string)error.Attribute("text") : text;
                }
                catch (XmlException)
                {
                }
                // The new exception keeps the inner exception, the status and the response, so the
                // ProtocolError filter in Send and the status check in SendTo still work. Its
                // message reads like "APIC apic1 POST /api/mo/uni.xml: <error text>".
                throw new WebException(string.Format("APIC {0} {1} {2}: {3}", address, method, path, text), ex, ex.Status, ex.Response);
            }
        }

        /// <summary>APIC signature-based authentication: the request is signed with the certificate's private key.</summary>
        static void SignRequest(HttpWebRequest request, string payload, X509Certificate2 cert)
        {
            string signature;
            // RSA signature with PKCS#1 v1.5 padding over the SHA-256 hash of the UTF-8 payload,
            // Base64-encoded for use as a cookie value. The using block disposes the key object.
            using (RSA key = cert.GetRSAPrivateKey())
            {
                signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            Uri uri = request.RequestUri;
            // The signature and its metadata travel as four cookies scoped to the request URI.
            request.CookieContainer.Add(uri, new Cookie("APIC-Request-Signature", signature));
            request.CookieContainer.Add(uri, new Cookie("APIC-Certificate-Algorithm", "v1.0"));
            request.CookieContainer.Add(uri, new Cookie("APIC-Certificate-Fingerprint", "fingerprint"));
            // Built from the certificate's simple name. For example, simple name "agent1" gives
            // "uni/userext/user-admin/usercert-agent1", the same prefix that
            // AddAAAVMMCertificateRule uses for certDn.
            request.CookieContainer.Add(uri, new Cookie("APIC-Certificate-DN", "uni/userext/user-admin/usercert-" + cert.GetNameInfo(X509NameType.SimpleName, false)));
        }

        #endregion

        #region serialization and queries

        /// <summary>XML of a model object as posted to the APIC: no declaration, no namespaces.</summary>
        public static string Serialize<T>(T obj)
        {
            // The empty prefix and namespace pair stops XmlSerializer from writing the xmlns:xsi
            // and xmlns:xsd attributes on the root.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                // The runtime type is serialized rather than T. A null obj throws
                // NullReferenceException here.
                new XmlSerializer(obj.GetType()).Serialize(writer, obj, ns);
            }
            return sb.ToString();
        }

        public static object DeserializeFromStream(Stream stream, Type type)
        {
            // Uses DataContractSerializer, unlike the XmlSerializer that reads the APIC replies.
            return new DataContractSerializer(type).ReadObject(stream);
        }

        static imdata Query(string path)
        {
            // Goes through Send, with its address failover and authentication, then reads the
            // whole reply as imdata. Callers treat Items being null as an empty result.
            string reply = Send("GET", path, null);
            using (StringReader reader = new StringReader(reply))
            {
                return (imdata)imdataSerializer.Deserialize(reader);
            }
        }

        static XElement QueryXml(string path)
        {
            // The raw reply, for callers that read element names or attributes directly instead of
            // imdata members.
            return XElement.Parse(Send("GET", path, null));
        }

        static string MoPath(string dn, params string[] options)
        {
            // The dn is inserted without escaping, so brackets such as vlanns-[x] are sent as they
            // are. For example MoPath("uni/tn-T1", "query-target=children") gives
            // "/api/mo/uni/tn-T1.xml?query-target=children".
            return "/api/mo/" + dn + ".xml" + Options(options);
        }

        static string ClassPath(string cls, params string[] options)
        {
            return "/api/class/" + cls + ".xml" + Options(options);
        }

        static string Options(string[] options)
        {
            // Options are joined with '&' after one '?'. No options add nothing.
            return options.Length == 0 ? "" : "?" + string.Join("&", options);
        }

        static string Children(string classes)
        {
            // Children and Subtree choose which objects come back: direct children or the whole
            // subtree, limited to the comma-separated classes. RspChildren keeps the returned
            // objects and attaches their children of the given classes.
            return "query-target=children&target-subtree-class=" + classes;
        }

        static string Subtree(string classes)
        {
            return "query-target=subtree&target-subtree-class=" + classes;
        }

        static string RspChildren(string classes)
        {
            return "rsp-subtree=children&rsp-subtree-class=" + classes;
        }

        // The APIC adds each MO's healthInst child (its health score, cur) only when asked for it.
        const string Health = "rsp-subtree-include=health";

        static string Filter(string filter)
        {
            // Only the whole expression is escaped. For example Filter(Eq("fvTenant", "name",
            // "T1")) escapes eq(fvTenant.name,"T1") with EscapeDataString.
            return "query-target-filter=" + Uri.EscapeDataString(filter);
        }

        static string Eq(string cls, string attr, string value)
        {
            // Exact comparison. The value goes between double quotes without escaping.
            return string.Format("eq({0}.{1},\"{2}\")", cls, attr, value);
        }

        static string Wcard(string cls, string attr, string value)
        {
            // Used in this file with a dn prefix or dn part as the value, such as MsftDomPrefix or
            // "tn-T1/ctx-V1".
            return string.Format("wcard({0}.{1},\"{2}\")", cls, attr, value);
        }

        static string TenantDn(string tenant)
        {
            return "uni/tn-" + tenant;
        }

        static string EpgDn(string tenant, string ap, string epg)
        {
            // For example ("T1", "AP1", "E1") gives "uni/tn-T1/ap-AP1/epg-E1".
            return TenantDn(tenant) + "/ap-" + ap + "/epg-" + epg;
        }

        static imdata Join(IEnumerable<imdata> parts)
        {
            // Concatenates the Items of several replies and skips replies whose Items is null.
            // When nothing remains, Items is null, the same as an empty single reply.
            object[] items = parts.Where(p => p.Items != null).SelectMany(p => p.Items).ToArray();
            return new imdata { Items = items.Length == 0 ? null : items };
        }

        /// <summary>Elements of one class that are direct children of the MOs in a reply, read as imdata.</summary>
        static imdata ChildrenOf(XElement reply, string childClass)
        {
            // Wraps the matching children of every top-level element in a new imdata root, so the
            // shared serializer reads them as one reply.
            XElement list = new XElement("imdata", reply.Elements().SelectMany(e => e.Elements(childClass)));
            using (XmlReader reader = list.CreateReader())
            {
                return (imdata)imdataSerializer.Deserialize(reader);
            }
        }

        public static uint GetVlanFromEncap(string encap)
        {
            uint vlan;
            // "vlan-100" gives 100. Null, "vlan-" and any other prefix such as "vxlan-5" give 0,
            // which callers read as not set.
            if (!string.IsNullOrEmpty(encap) && encap.StartsWith("vlan-") && uint.TryParse(encap.Substring(5), out vlan))
            {
                return vlan;
            }
            return 0;
        }

        public static imdata ClassQuery(string cls, string filter)
        {
            // The filter is a raw expression such as the output of Eq or Wcard. Filter escapes it.
            return Query(ClassPath(cls, Filter(filter)));
        }

        public static imdata DnQuery(string dn)
        {
            return Query(MoPath(dn));
        }

        public static imdata GetApicMoByDn(string dn)
        {
            // Sends the same request as DnQuery.
            return Query(MoPath(dn));
        }

        public static imdata GetChildren(string dn)
        {
            // Returns all direct children of the dn, whatever their class.
            return Query(MoPath(dn, "query-target=children"));
        }

        #endregion

        #region fabric and VMM domain

        /// <summary>Controllers of the Microsoft VMM domains; null when the APIC could not be read.</summary>
        public static imdata GetApicvmmCtrlrP()
        {
            try
            {
                // Any exception, including a missing address list, is logged and turned into null,
                // so callers must tell null apart from an empty result.
                return Query(ClassPath("vmmCtrlrP", Filter(Wcard("vmmCtrlrP", "dn", MsftDomPrefix))));
            }
            catch (Exception ex)
            {
                Logger.Writeline("ApicClient: vmmCtrlrP query failed: {0}", ex.Message);
                return null;
            }
        }

        public static imdata GetInfraSubnetMo()
        {
            return Query(ClassPath("infraWiNode"));
        }

        public static imdata GetApicFirmwareVersion()
        {
            return Query(ClassPath("firmwareCtrlrRunning"));
        }

        public static imdata GetLeafsFromApic()
        {
            // Keeps only topSystem objects whose role equals "leaf".
            return Query(ClassPath("topSystem", Filter(Eq("topSystem", "role", "leaf"))));
        }

        /// <summary>Infra VLAN: encap of the infra EPG relation of the default attachable entity profile; 0 when not set.</summary>
        public static uint GetApicInfraVlan()
        {
            XElement reply = QueryXml(ClassPath("infraRsFuncToEpg"));
            // Reads every infraRsFuncToEpg relation in the reply and returns the first encap that
            // parses as a non-zero VLAN. FirstOrDefault gives 0 when no relation has one.
            return reply.Elements("infraRsFuncToEpg").Select(e => GetVlanFromEncap((string)e.Attribute("encap"))).FirstOrDefault(v => v != 0);
        }

        /// <summary>LACP mode of the domain's port-channel policy (the controller's own one first).</summary>
        public static SCVMMLacpMode GetLACPMode(string vmmDom, string ctrlr)
        {
            XElement reply = QueryXml(MoPath(MsftDomPrefix + vmmDom, Subtree("lacpLagPol,lacpLagPolDef")));
            // OrderBy is stable, so a policy whose dn contains "/ctrlr-<ctrlr>/" comes first and
            // the rest keep the reply order. For example, ctrlr "C1" ranks
            // ".../dom-D1/ctrlr-C1/..." first.
            XElement pol = reply.Elements().OrderBy(e => ((string)e.Attribute("dn") ?? "").Contains("/ctrlr-" + ctrlr + "/") ? 0 : 1).FirstOrDefault();
            string mode = pol == null ? null : (string)pol.Attribute("mode");
            // Only "active" and "passive" count as enabled. A missing policy, a missing mode or
            // any other mode gives DISABLED.
            return (mode == "active" || mode == "passive") ? SCVMMLacpMode.ENABLED : SCVMMLacpMode.DISABLED;
        }

        public static bool IsAAAVMMCertificateRulePresent()
        {
            imdata rules = Query(ClassPath("aaaVMMCertificateRule"));
            // False when the reply has no Items or an empty Items array.
            return rules.Items != null && rules.Items.Length > 0;
        }

        /// <summary>Adds the rule letting the APIC accept the certificates of the VMM agents.</summary>
        public static void AddAAAVMMCertificateRule()
        {
            XElement rule = new XElement("aaaVMMCertificateRule", new XAttribute("name", "MicrosoftSCVMM"),
                new XAttribute("descr", "Certificates of the Microsoft SCVMM agents"));
            string certSubject = GetApicCertificateSubjectNameInRegistry();
            // certDn is added only in certificate mode and uses the subject name from the
            // registry, not the certificate's simple name as SignRequest does.
            if (!string.IsNullOrEmpty(certSubject))
            {
                rule.Add(new XAttribute("certDn", "uni/userext/user-admin/usercert-" + certSubject));
            }
            Post("uni/userext", rule.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>Heartbeat and configuration issues of the SCVMM (or Azure Pack) controller of a VMM domain.</summary>
        public static void UpdateCtrlrHealth(string vmmDom, string rootContName, string hostOrIp, string ctrlr, string mode,
            uint hbCount, int msftConfigIssues, string msftConfigErrMsg)
        {
            // For example vmmDom "D1" and ctrlr "C1" give "comp/prov-Microsoft/ctrlr-[D1]-C1", the
            // same dn form that GetAllCompVmFromApic queries.
            string dn = "comp/prov-Microsoft/ctrlr-[" + vmmDom + "]-" + ctrlr;
            // Nullable strings are replaced with empty strings, except mode. A null mode makes the
            // XAttribute constructor throw ArgumentNullException.
            XElement ctrlrHealth = new XElement("compCtrlr",
                new XAttribute("dn", dn), new XAttribute("domName", vmmDom), new XAttribute("name", ctrlr),
                new XAttribute("rootContName", rootContName ?? ""), new XAttribute("hostOrIp", hostOrIp ?? ""),
                new XAttribute("vendor", "Microsoft"), new XAttribute("msftConfigIssues", msftConfigIssues),
                new XAttribute("msftConfigErrMsg", msftConfigErrMsg ?? ""),
                new XElement("vmmAgtStatus", new XAttribute("mode", mode), new XAttribute("hbCount", hbCount)));
            Post(dn, ctrlrHealth.ToString(SaveOptions.DisableFormatting));
        }

        public static imdata GetEncapBlksFromApic(string vlanNs)
        {
            // Direct fvnsEncapBlk children of the dynamic pool. For example vlanNs "P1" gives
            // "uni/infra/vlanns-[P1]-dynamic".
            return Query(MoPath("uni/infra/vlanns-[" + vlanNs + "]-dynamic", Children("fvnsEncapBlk")));
        }

        /// <summary>Adds (or with a delete status removes) a VLAN block of the domain's dynamic VLAN pool.</summary>
        public static void UpdateVlanNs(string vlanNs, string from, string to, string status)
        {
            // Accepts both "100" and "vlan-100". Both become "vlan-100".
            string encapFrom = from.StartsWith("vlan-") ? from : "vlan-" + from;
            string encapTo = to.StartsWith("vlan-") ? to : "vlan-" + to;
            // A status containing "del" in any case, such as "deleted" or "Delete", removes the
            // block. Anything else, null included, creates or modifies it.
            bool delete = !string.IsNullOrEmpty(status) && status.IndexOf("del", StringComparison.OrdinalIgnoreCase) >= 0;
            // The pool is posted with allocMode dynamic, matching the "-dynamic" suffix of the dn
            // it is posted to.
            XElement pool = new XElement("fvnsVlanInstP", new XAttribute("name", vlanNs), new XAttribute("allocMode", "dynamic"),
                new XElement("fvnsEncapBlk", new XAttribute("from", encapFrom), new XAttribute("to", encapTo),
                    new XAttribute("status", delete ? "deleted" : "created,modified")));
            Post("uni/infra/vlanns-[" + vlanNs + "]-dynamic", pool.ToString(SaveOptions.DisableFormatting));
        }

        public static imdata GetApicEpgs(string vmmDom)
        {
            // Every vmmEpPD anywhere under the domain.
            return Query(MoPath(MsftDomPrefix + vmmDom, Subtree("vmmEpPD")));
        }

        public static imdata GetApicVmmEpPDByTenant(string vmmDom, string tenant)
        {
            // The trailing slash keeps tenant "T1" from matching dns under "uni/tn-T10/" as a
            // substring.
            return Query(MoPath(MsftDomPrefix + vmmDom, Subtree("vmmEpPD"), Filter(Wcard("vmmEpPD", "epgPKey", TenantDn(tenant) + "/"))));
        }

        public static imdata GetApicServiceEpgChildren(string vmmEpPDdn)
        {
            // vmmSvcVM children of the EPG, each with its vmmVNicPD children attached.
            return Query(MoPath(vmmEpPDdn, Children("vmmSvcVM"), RspChildren("vmmVNicPD")));
        }

        /// <summary>Policy instances of a controller; null when the APIC could not be read.</summary>
        public static imdata GetVmmPlInfForvmmdom(string vmmDom, string ctrlr)
        {
            try
            {
                // Fails soft like GetApicvmmCtrlrP: any exception is logged and null is returned.
                return Query(MoPath(MsftDomPrefix + vmmDom + "/ctrlr-" + ctrlr, Children("vmmPlInf")));
            }
            catch (Exception ex)
            {
                Logger.Writeline("ApicClient: vmmPlInf query for {0}/{1} failed: {2}", vmmDom, ctrlr, ex.Message);
                return null;
            }
        }

        public static imdata GetAllCompVmFromApic(string vmmDom, string vmmCtrlr)
        {
            // compVm children of the controller, each with its compVNic children attached.
            return Query(MoPath("comp/prov-Microsoft/ctrlr-[" + vmmDom + "]-" + vmmCtrlr, Children("compVm"), RspChildren("compVNic")));
        }

        #endregion

        #region tenants, plans and networks

        public static imdata GetApicTenants()
        {
            // Each tenant comes back with its vmmOrchsExtTenant children, which
            // GetApicTenantByGuid reads.
            return Query(ClassPath("fvTenant", RspChildren("vmmOrchsExtTenant")));
        }

        public static imdata GetApicTenantByName(string tenant)
        {
            return Query(ClassPath("fvTenant", Filter(Eq("fvTenant", "name", tenant)), RspChildren("vmmOrchsExtTenant")));
        }

        /// <summary>Tenants mapped to a subscription: those whose vmmOrchsExtTenant carries its GUID.</summary>
        public static imdata GetApicTenantByGuid(string guid)
        {
            // Fetches all tenants and filters them locally, comparing GUIDs case-insensitively.
            // Items is null when no tenant matches. The Cast throws if the reply holds elements of
            // another type.
            imdata tenants = GetApicTenants();
            object[] items = (tenants.Items ?? new object[0]).Cast<imdataFvTenant>()
                .Where(t => t.vmmOrchsExtTenant != null && t.vmmOrchsExtTenant.Any(e => string.Equals(e.guid, guid, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
            return new imdata { Items = items.Length == 0 ? null : items };
        }

        public static bool CheckApicTenantContextExists(string tenant, string ctx)
        {
            // True when the context dn returned anything.
            return GetTenantSingleCtxFromApic(tenant, ctx).Items != null;
        }

        public static imdata GetApicSubnets()
        {
            return Query(ClassPath("fvSubnet"));
        }

        public static imdata GetApicSubnetsfvCepNetCfgPol()
        {
            return Query(ClassPath("fvCepNetCfgPol"));
        }

        public static imdata GetApicTenantAllSubnets(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvSubnet")));
        }

        /// <summary>Bridge domains of a tenant with their subnets and context relation.</summary>
        public static imdata GetApicTenantSubnets(string tenant)
        {
            // Direct fvBD children, each with its fvSubnet and fvRsCtx children and its health
            // child.
            return Query(MoPath(TenantDn(tenant), Children("fvBD"), RspChildren("fvSubnet,fvRsCtx"), Health));
        }

        public static imdata GetTenantSubnetbyDnFromApic(string dn)
        {
            return Query(MoPath(dn));
        }

        public static imdata GetTenantEpgsFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvAEPg")));
        }

        public static imdata GetTenantEpgsDetailsFromApic(string tenant)
        {
            // Every EPG, each with its full subtree narrowed to fvSubnet and fvCepNetCfgPol
            // objects, plus health.
            return Query(MoPath(TenantDn(tenant), Subtree("fvAEPg"), "rsp-subtree=full&rsp-subtree-class=fvSubnet,fvCepNetCfgPol", Health));
        }

        public static imdata GetTenantBDsFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Children("fvBD")));
        }

        public static imdata GetTenantBDbyDnFromApic(string dn)
        {
            return Query(MoPath(dn, RspChildren("fvRsCtx,fvSubnet"), Health));
        }

        public static imdata GetTenantCtxsFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Children("fvCtx"), Health));
        }

        public static imdata GetTenantSingleCtxFromApic(string tenant, string ctx)
        {
            // For example ("T1", "V1") gives "uni/tn-T1/ctx-V1".
            return Query(MoPath(TenantDn(tenant) + "/ctx-" + ctx));
        }

        public static imdata GetTenantCtxbyDnFromApic(string dn)
        {
            return Query(MoPath(dn, Health));
        }

        public static imdata GetApicTenantRsCtx(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvRsCtx")));
        }

        public static imdata GetTenantRsBdFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvRsBd")));
        }

        public static imdata GetTenantRsBdFromApic(string tenant, string ap, string epg)
        {
            // Overload that narrows the query to one EPG's fvRsBd.
            return Query(MoPath(EpgDn(tenant, ap, epg), Children("fvRsBd")));
        }

        public static imdata GetEpgBD(string tenant, string ap, string epg)
        {
            return GetTenantRsBdFromApic(tenant, ap, epg);
        }

        public static imdata GetEpgCtx(string tenant, string bd)
        {
            // The bridge-domain dn uses "BD-". For example ("T1", "B1") gives "uni/tn-T1/BD-B1".
            return GetCtxDn(TenantDn(tenant) + "/BD-" + bd);
        }

        public static imdata GetCtxDn(string bdDn)
        {
            return Query(MoPath(bdDn, Children("fvRsCtx")));
        }

        public static imdata GetTenantEndpointsFromApic(string tenant)
        {
            // Every fvCEp under the tenant with its fvIp children.
            return Query(MoPath(TenantDn(tenant), Subtree("fvCEp"), RspChildren("fvIp")));
        }

        public static imdata GetApicL3ExtOuts(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Children("l3extOut")));
        }

        public static imdata GetApicL3ExtRsEctx(string tenant, string l3ExtOut)
        {
            // The L3Out dn uses "out-". For example ("T1", "O1") gives "uni/tn-T1/out-O1".
            return Query(MoPath(TenantDn(tenant) + "/out-" + l3ExtOut, Children("l3extRsEctx")));
        }

        public static imdata GetVmmProvPlans()
        {
            return Query(ClassPath("vmmOrchsProvPlan"));
        }

        public static imdata GetApicPlanByID(string planId)
        {
            // The plan ID is matched against the name attribute.
            return Query(ClassPath("vmmOrchsProvPlan", Filter(Eq("vmmOrchsProvPlan", "name", planId))));
        }

        public static imdata GetPlanLBDeviceInfo(string planDn)
        {
            return Query(MoPath(planDn, Children("vmmOrchsProvPlanLB")));
        }

        public static imdata GetApicLBDevices()
        {
            return Query(ClassPath("vmmOrchsProvPlanLB"));
        }

        public static imdata GetVmmLBDeviceInfo(string vmmDom)
        {
            return Query(MoPath(MsftDomPrefix + vmmDom, Subtree("vmmOrchsProvPlanLB")));
        }

        public static imdata GetOrchsInfo(string dn)
        {
            return Query(MoPath(dn));
        }

        public static imdata GetOrchsInfoByPlan(string planId)
        {
            // Here the plan ID is matched against the plan attribute, not name.
            return Query(ClassPath("fvOrchsInfo", Filter(Eq("fvOrchsInfo", "plan", planId))));
        }

        public static imdata GetApicTenantOrchsInfo(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvOrchsInfo")));
        }

        /// <summary>Load-balancer configuration under an EPG (or under its orchestration info).</summary>
        public static imdata GetLBEpgConfig(string dn)
        {
            return Query(MoPath(dn, Subtree("fvOrchsLBCfg")));
        }

        /// <summary>Endpoints of the domain's EPGs that have a load-balancer configuration.</summary>
        public static imdata GetLoadbalancedEps(string vmmDom)
        {
            // Each configuration's dn is cut before "/Orchs-" to get its EPG dn. For example
            // "uni/tn-T1/ap-A/epg-E1/Orchs-..." gives "uni/tn-T1/ap-A/epg-E1". A dn without that
            // marker gives "", which matches no EPG.
            imdata lbCfgs = Query(ClassPath("fvOrchsLBCfg"));
            HashSet<string> lbEpgs = new HashSet<string>((lbCfgs.Items ?? new object[0]).Cast<imdataFvOrchsLBCfg>()
                .Select(c => c.dn.Substring(0, Math.Max(0, c.dn.IndexOf("/Orchs-", StringComparison.OrdinalIgnoreCase)))));
            imdata epPDs = GetApicEpgs(vmmDom);
            // epgPKey values of the domain's EPGs are kept only when they have a configuration.
            // Distinct makes each EPG get queried once.
            IEnumerable<string> epgs = (epPDs.Items ?? new object[0]).Cast<imdataVmmEpPD>().Select(p => p.epgPKey).Where(lbEpgs.Contains).Distinct();
            // One children query per EPG. ToList runs all of them before Join merges the replies.
            return Join(epgs.Select(epg => Query(MoPath(epg, Children("fvCEp")))).ToList());
        }

        #endregion

        #region contracts and services

        public static imdata GetApicDevicePackage(string lDevVipDn)
        {
            return Query(MoPath(lDevVipDn, Children("vnsRsMDevAtt")));
        }

        public static imdata GetLDevsFromApic()
        {
            return Query(ClassPath("vnsLDevVip"));
        }

        public static imdata GetLDevCMgmtFromApic(string lDevVipDn)
        {
            return Query(MoPath(lDevVipDn, Subtree("vnsCMgmt")));
        }

        public static imdata GetServicesResourcePools()
        {
            return Query(ClassPath("orchsSvcRsrcPool"));
        }

        public static imdata GetResourcePool(string name)
        {
            return Query(ClassPath("orchsSvcRsrcPool", Filter(Eq("orchsSvcRsrcPool", "name", name))));
        }

        public static imdata GetSvcAllocs(string tenant, string vrf)
        {
            // Matches allocations whose dn contains the tenant and VRF part. For example ("T1",
            // "V1") gives "tn-T1/ctx-V1".
            return Query(ClassPath("orchsSvcAlloc", Filter(Wcard("orchsSvcAlloc", "dn", "tn-" + tenant + "/ctx-" + vrf))));
        }

        public static imdata GetEpgExtNetInfo(string tenant, string ap, string epg)
        {
            return Query(MoPath(EpgDn(tenant, ap, epg), Children("orchsLDevVipCfg,orchsSvcsIp"), RspChildren("orchsLDevVipAttr")));
        }

        public static imdata GetPublicIPByName(string tenant, string vrfDn)
        {
            // vrfDn may be a full dn starting with "uni/" or a bare VRF name. A bare name "V1" in
            // tenant "T1" becomes "uni/tn-T1/ctx-V1".
            string dn = vrfDn.StartsWith("uni/") ? vrfDn : TenantDn(tenant) + "/ctx-" + vrfDn;
            return Query(MoPath(dn, Subtree("orchsSvcsIp")));
        }

        public static imdata GetPublicIPByName(string tenant, string vrfDn, string internalName)
        {
            string dn = vrfDn.StartsWith("uni/") ? vrfDn : TenantDn(tenant) + "/ctx-" + vrfDn;
            return Query(MoPath(dn, Subtree("orchsSvcsIp"), Filter(Eq("orchsSvcsIp", "name", internalName))));
        }

        /// <summary>ADC function profile of the service graph chosen for a tenant VRF: "lb" a one-node graph, "nat_lb" a two-node one.</summary>
        public static imdata GetFpFrofile(string tenant, string vrf, string mode)
        {
            // Walks allocations of the VRF, then the pool of each, then the graph references under
            // the pool, then the abstract nodes of each graph. Graphs with one node for "lb" or
            // two for "nat_lb" add the function-profile relations of their nodes named "ADC". Any
            // other mode adds nothing.
            imdata allocs = GetSvcAllocs(tenant, vrf);
            List<imdata> profiles = new List<imdata>();
            foreach (imdataOrchsSvcAlloc alloc in allocs.Items ?? new object[0])
            {
                // The pool dn is the allocation dn cut before "/alloc-". For example
                // "…/pool-X/alloc-1" gives "…/pool-X".
                string poolDn = alloc.dn.Substring(0, Math.Max(0, alloc.dn.IndexOf("/alloc-")));
                imdata graphRefs = ClassQuery("orchsRsAbsGraphRef", Wcard("orchsRsAbsGraphRef", "dn", poolDn));
                foreach (imdataOrchsRsAbsGraphRef graphRef in graphRefs.Items ?? new object[0])
                {
                    imdata nodes = Query(MoPath(graphRef.tDn, Children("vnsAbsNode")));
                    int count = nodes.Items == null ? 0 : nodes.Items.Length;
                    if ((mode == "lb" && count == 1) || (mode == "nat_lb" && count == 2))
                    {
                        // nodes.Items is non-null here because the count is at least one. Each ADC
                        // node costs one more query.
                        profiles.AddRange(nodes.Items.Cast<imdataVnsAbsNode>().Where(n => n.name == "ADC")
                            .Select(n => Query(MoPath(n.dn, Children("vnsRsNodeToAbsFuncProf")))));
                    }
                }
            }
            // Items is null when no graph matched.
            return Join(profiles);
        }

        public static imdata GetLBMethods(string funcProfDn)
        {
            // Every vnsAbsParam under the function profile.
            return Query(MoPath(funcProfDn, Subtree("vnsAbsParam")));
        }

        public static imdata GetApicFilterEntriesInTenant(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("vzEntry")));
        }

        public static imdata GetApicEntriesFromFilter(string tenant, string filter)
        {
            return Query(MoPath(TenantDn(tenant) + "/flt-" + filter, Children("vzEntry")));
        }

        public static imdata GetProvContractsFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvRsProv")));
        }

        public static imdata GetConsContractsFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvRsConsIf")));
        }

        public static imdata GetLocalConsContractsFromApic(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvRsCons")));
        }

        public static imdata GetApicTenantContractsWithConsProv(string tenant)
        {
            // Direct contracts of the tenant, each with its consumer and provider relations
            // attached.
            return Query(MoPath(TenantDn(tenant), Children("vzBrCP"), RspChildren("vzRtCons,vzRtProv")));
        }

        public static imdata GetApicTenantPlanSrvces(string tenant)
        {
            return Query(MoPath(TenantDn(tenant), Subtree("fvOptedPlanSrvc")));
        }

        public static imdata GetApicPlanProviderSrvcs()
        {
            return Query(ClassPath("fvOptedPlanSrvc"));
        }

        public static imdata GetApicSharedSrvcConsumers(string brcDn)
        {
            // Consumers whose srvcDn equals the contract dn.
            return Query(ClassPath("fvOptedPlanSrvc", Filter(Eq("fvOptedPlanSrvc", "srvcDn", brcDn))));
        }

        public static imdata GetApicSharedSrvcConsumersPlan(string brcDn)
        {
            // Plan services whose ctrctDn equals the contract dn.
            return Query(ClassPath("vmmOrchsProvPlanSrvc", Filter(Eq("vmmOrchsProvPlanSrvc", "ctrctDn", brcDn))));
        }

        /// <summary>Contracts an EPG provides (relations targeting the EPG).</summary>
        public static imdata GetAllEpgContractsFromApic(string tenant, string ap, string epg)
        {
            return Query(ClassPath("vzRtProv", Filter(Eq("vzRtProv", "tDn", EpgDn(tenant, ap, epg)))));
        }

        public static imdata GetEpgContractDetailsFromApic(string brcDn)
        {
            // Graph containers and interface relations anywhere under the contract.
            return Query(MoPath(brcDn, Subtree("vzGraphCont,vzRtIf")));
        }

        public static imdata GetEpgContractGraphsDetailsFromApic(string brcDn)
        {
            return Query(MoPath(brcDn, Subtree("vzGraphCont")));
        }

        public static imdata GetContractServiceGraphInfoFromApic(string graphContDn)
        {
            return Query(MoPath(graphContDn, Subtree("vzGraphDef")));
        }

        public static imdata GetContractServiceGraphNodeInfoFromApic(string graphDn)
        {
            return Query(MoPath(graphDn, Children("vnsAbsNode")));
        }

        public static imdata GetContractConsumerFromRtIfFromApic(string cpIfDn)
        {
            return Query(MoPath(cpIfDn, Children("vzRtConsIf")));
        }

        public static imdata GetNatPatRules(string tenant, string ap, string epg)
        {
            return Query(MoPath(EpgDn(tenant, ap, epg), Children("vnsNATPATReq")));
        }

        public static imdata GetNatPatRuleByName(string tenant, string ap, string epg, string rule)
        {
            // natRule must equal the rule name exactly.
            return Query(MoPath(EpgDn(tenant, ap, epg), Children("vnsNATPATReq"), Filter(Eq("vnsNATPATReq", "natRule", rule))));
        }

        /// <summary>The static NAT rules (folders "static", one per rule) of the EPG's service policy of one contract, graph and node.</summary>
        public static imdata GetPatRuleCount(string tenant, string ap, string epg, string contract, string graph, string node)
        {
            // The four conditions are combined in one and(...) before escaping, so only folders
            // that match key, contract, graph and node together come back. Callers count the
            // Items.
            return Query(MoPath(EpgDn(tenant, ap, epg), Subtree("vnsFolderInst"), Filter("and(" + Eq("vnsFolderInst", "key", "static") + "," +
                Eq("vnsFolderInst", "ctrctNameOrLbl", contract) + "," + Eq("vnsFolderInst", "graphNameOrLbl", graph) + "," + Eq("vnsFolderInst", "nodeNameOrLbl", node) + ")")));
        }

        /// <summary>The EPG's static NAT rules: the folders "static" of its service policies, with their folders and parameters.</summary>
        public static imdata GetNATPATRulesNormalized(string epgDn)
        {
            // rsp-subtree=full returns each matching folder with its whole subtree.
            return Query(MoPath(epgDn, Subtree("vnsFolderInst"), Filter(Eq("vnsFolderInst", "key", "static")), "rsp-subtree=full"));
        }

        /// <summary>The EPG's LB virtual servers: the folders "service" of its service policies, with their vip folders.</summary>
        public static imdata GetLBVirtualServersNormalized(string epgDn)
        {
            return Query(MoPath(epgDn, Subtree("vnsFolderInst"), Filter(Eq("vnsFolderInst", "key", "service")), "rsp-subtree=full"));
        }

        public static imdata GetLBVirtualServers(string epgDn)
        {
            // Direct vnsLBVSvrReq children of an EPG given by dn.
            return Query(MoPath(epgDn, Children("vnsLBVSvrReq")));
        }

        public static imdata GetLBVirtualServers(string tenant, string ap, string epg)
        {
            return GetLBVirtualServers(EpgDn(tenant, ap, epg));
        }

        public static imdata GetLBVirtualServerByName(string tenant, string ap, string epg, string name)
        {
            // lbName must equal the name exactly.
            return Query(MoPath(EpgDn(tenant, ap, epg), Children("vnsLBVSvrReq"), Filter(Eq("vnsLBVSvrReq", "lbName", name))));
        }

        #endregion

        #region writes

        /// <summary>Posts a policy tree (fvTenant, polUni, fvSubnet ...): to its dn when it has one, else under uni.</summary>
        public static void PolUpdate<T>(T mo)
        {
            // Posts to /api/mo/<dn>.xml when the object has a non-empty dn property, else to
            // /api/mo/uni.xml.
            Post(DnOf(mo) ?? "uni", Serialize(mo));
        }

        public static void PolUpdateStr(string xml)
        {
            // The XML is posted as given, without serialization.
            Post("uni", xml);
        }

        /// <summary>Posts the compute inventory of a controller (compCtrlr) to comp/prov-Microsoft.</summary>
        public static void CompProvUpdate<T>(T mo)
        {
            Post(DnOf(mo) ?? "comp/prov-Microsoft", Serialize(mo));
        }

        /// <summary>Connects (true) or disconnects (false) EPGs to the external network: their orchsLDevVipCfg.</summary>
        public static void EpgtoExtNetUpdate(polUni mo, bool delDeviceConfig)
        {
            // delDeviceConfig is passed to ServiceUpdate as its add flag.
            ServiceUpdate(mo, delDeviceConfig, "orchsLDevVipCfg");
        }

        public static void NatPatRuleUpdate<T>(T mo, bool add)
        {
            ServiceUpdate(mo, add, "vnsNATPATReq");
        }

        public static void LBVirtualServerUpdate<T>(T mo, bool add)
        {
            ServiceUpdate(mo, add, "vnsLBVSvrReq");
        }

        public static void LBRNatUpdate<T>(T mo, bool add)
        {
            ServiceUpdate(mo, add, "vnsLBRNatReq");
        }

        /// <summary>
        /// With add, each EPG of the tree asks the APIC for a public IP (an orchsSvcsIp without address) from the services
        /// resource pool posted with it; else the public IPs named in the tree are deleted.
        /// </summary>
        public static void PublicIPUpdate<T>(T mo, bool add)
        {
            if (!add)
            {
                // Deletion goes through ServiceUpdate: orchsSvcsIp elements in the tree are marked
                // deleted, or, when there are none, the EPGs' public IPs are looked up and
                // deleted.
                ServiceUpdate(mo, add, "orchsSvcsIp");
                return;
            }
            // Serializing and parsing the tree again lets an empty orchsSvcsIp child be appended
            // to every fvAEPg at any depth.
            XElement tree = XElement.Parse(Serialize(mo));
            foreach (XElement epg in tree.Descendants("fvAEPg"))
            {
                epg.Add(new XElement("orchsSvcsIp"));
            }
            Post(DnOf(mo) ?? "uni", tree.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>Removes every service request (external network, NAT, load balancer, public IP) of the tenants posted.</summary>
        public static void DelAllTenantServicestUpdate(polUni mo)
        {
            // Does nothing when the tree holds no tenants.
            foreach (polUniFvTenant tenant in mo.fvTenant ?? new polUniFvTenant[0])
            {
                // Falls back to the dn built from the name, for example "uni/tn-T1".
                string tenantDn = tenant.dn ?? TenantDn(tenant.name);
                // One subtree query per tenant covers the five request classes. vnsSvcPol objects
                // are deleted too.
                XElement requests = QueryXml(MoPath(tenantDn, Subtree("orchsLDevVipCfg,vnsNATPATReq,vnsLBVSvrReq,vnsLBRNatReq,vnsSvcPol")));
                foreach (XElement request in requests.Elements())
                {
                    // Each object is deleted with its own POST, using the element name as its
                    // class. The first failed delete throws and skips the rest.
                    DeleteByDn(request.Name.LocalName, (string)request.Attribute("dn"));
                }
            }
        }

        /// <summary>
        /// Service requests: with add the tree is posted as it is; else the requests of that class named in the tree are
        /// deleted, or when it names none, all those under the EPGs of the tree.
        /// </summary>
        static void ServiceUpdate<T>(T mo, bool add, string requestClass)
        {
            // The object is serialized and parsed so that status attributes can be set on its
            // elements.
            XElement tree = XElement.Parse(Serialize(mo));
            if (!add)
            {
                // DescendantsAndSelf also matches the root, so a bare request object can be
                // deleted.
                List<XElement> requests = tree.DescendantsAndSelf(requestClass).ToList();
                requests.ForEach(r => r.SetAttributeValue("status", "deleted"));
                // When the tree names no request of this class, the EPGs in the tree are searched
                // and every request found is deleted with its own POST.
                if (requests.Count == 0)
                {
                    foreach (XElement epg in tree.DescendantsAndSelf("fvAEPg"))
                    {
                        // Each EPG dn comes from the names in the tree, not from a dn attribute.
                        XElement reply = QueryXml(MoPath(DnInTree(epg), Subtree(requestClass)));
                        foreach (XElement request in reply.Elements(requestClass))
                        {
                            DeleteByDn(requestClass, (string)request.Attribute("dn"));
                        }
                    }
                }
            }
            // The tree is posted in both cases. When deleting, the requests named in it carry
            // status deleted.
            Post(DnOf(mo) ?? "uni", tree.ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>dn of an fvAEPg element of a posted tree, from the names of its tenant and application profile.</summary>
        static string DnInTree(XElement epg)
        {
            // Takes the names from the parent and grandparent elements, so it relies on fvTenant,
            // then application profile, then fvAEPg nesting. An EPG element without a grandparent
            // throws NullReferenceException.
            XElement ap = epg.Parent;
            XElement tenant = ap.Parent;
            return EpgDn((string)tenant.Attribute("name"), (string)ap.Attribute("name"), (string)epg.Attribute("name"));
        }

        static void DeleteByDn(string cls, string dn)
        {
            // Posts an element such as <vnsNATPATReq dn="..." status="deleted"/> to that same dn.
            Post(dn, new XElement(cls, new XAttribute("dn", dn), new XAttribute("status", "deleted")).ToString(SaveOptions.DisableFormatting));
        }

        static string DnOf(object mo)
        {
            // Looks up a public property named exactly "dn" on the runtime type. An empty value is
            // treated as missing so that callers fall back to their default dn.
            System.Reflection.PropertyInfo dn = mo.GetType().GetProperty("dn");
            string value = dn == null ? null : dn.GetValue(mo) as string;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>POST of XML to an MO; an APIC error reply is raised as HttpResponseException with the APIC error text.</summary>
        static void Post(string dn, string xml)
        {
            try
            {
                // The reply body is discarded.
                Send("POST", MoPath(dn), xml);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse response)
            {
                // Only failures that carry an HTTP response are converted. Transport failures
                // after every address was tried come out as WebException unchanged.
                Logger.Writeline("ApicClient: POST to {0} failed: {1}", dn, ex.Message);
                // ReasonPhrase rejects line breaks, so CR and LF in the APIC text become spaces.
                // The posted XML goes back as the content so callers can see what was rejected.
                HttpResponseMessage message = new HttpResponseMessage(response.StatusCode)
                {
                    ReasonPhrase = ex.Message.Replace('\r', ' ').Replace('\n', ' '),
                    Content = new StringContent(xml)
                };
                throw new HttpResponseException(message);
            }
        }

        #endregion
    }
}

// Namespaces imported by first-commit files that use none of their types.
namespace Calranex.ACI.APIC.RestClient.Args.ConnectionArgs
{
    /// <summary>
    /// An empty type makes this namespace exist in the assembly, so using directives that name it
    /// compile.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}

namespace Calranex.ACI.APIC.RestClient.RestResources
{
    /// <summary>
    /// Same role as the marker above, for the RestResources namespace.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
