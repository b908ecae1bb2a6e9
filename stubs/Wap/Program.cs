// Stand-in for Windows Azure Pack (the WAP service side): the sign-in sites that hand out bearer tokens, the admin and
// tenant management API (subscriptions, resource-provider registration), and the forwarding of calls for a registered
// resource provider. Plain: one HTTPS port on 127.0.0.1 serves all of them, users and subscriptions come from a seed
// file, tokens are random strings kept in memory.
//
// Usage:  dotnet stubs/Wap/bin/Debug/Wap.dll <port> <seed.xml> <certificate.pem> [<name> <url> <user> <password>]
//   port             TCP port on 127.0.0.1; 0 picks a free one.
//   seed.xml         users and subscriptions (see stubs/Wap/seed.xml).
//   certificate.pem  where the server certificate (self-signed, for 127.0.0.1 and localhost) is written; its key is
//                    kept in <certificate.pem>.pfx and reused on the next start. Clients trust it through the system
//                    trust store or SSL_CERT_FILE.
//   name url user password   registers the resource provider <name> at <url> (e.g. ACI http://127.0.0.1:18310 user pwd):
//                    admin endpoint <url>/admin, tenant endpoint <url>, notifications <url>/admin, usage <url>/usage,
//                    Basic authentication with user and password. A registered provider is sent the subscriptions
//                    whose plan offers its service (POST <notifications>/subscriptions, JSON, with the plan's quota),
//                    so start the provider first.
// When ready it prints "listening on https://127.0.0.1:<port>/" on stdout, then one line per request.
//
// Requests:
//   POST /wstrust/issue/usernamemixed    WS-Trust Issue with a UsernameToken of a seed tenant -> tenant token.
//   POST /wstrust/issue/windowstransport WS-Trust Issue, the Windows user as Basic "DOMAIN\user:password" (a 401
//                                        challenge asks for it) of the seed admin -> admin token.
//   Every other request needs "Authorization: Bearer <token>" (401 otherwise).
//   Admin token:  GET subscriptions[?planId=p]; POST resourceproviders; GET|PUT resourceproviders/<name>/<instanceId>;
//                 POST resourceproviderverification; any verb services/<name>/<path> -> <admin endpoint>/<path>.
//   Tenant token: GET subscriptions (those of the signed-in user); GET subscriptions/<id>;
//                 any verb <subscriptionId>/services/<name>/<path> -> <tenant endpoint>/subscriptions/<subscriptionId>/<path>
//                 for a subscription of the signed-in user.
//   Management API bodies are XML in namespace http://schemas.microsoft.com/windowsazure; forwarded calls keep
//   their body, content type and query, and come back as the resource provider answered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace WapStandIn
{
    class Principal
    {
        public string Name;
        public bool IsAdmin;
    }

    class Program
    {
        static readonly XNamespace Wa = "http://schemas.microsoft.com/windowsazure";
        static readonly XNamespace Trust = "http://docs.oasis-open.org/ws-sx/ws-trust/200512";
        static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly HttpClient Http = new HttpClient();
        static readonly ConcurrentDictionary<string, Principal> Tokens = new ConcurrentDictionary<string, Principal>();
        static readonly ConcurrentDictionary<string, XElement> Providers = new ConcurrentDictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        static XElement Seed;

        static int Main(string[] args)
        {
            if (args.Length != 3 && args.Length != 7)
            {
                Console.Error.WriteLine("usage: Wap.dll <port> <seed.xml> <certificate.pem> [<name> <url> <user> <password>]");
                return 2;
            }

            Seed = XElement.Load(args[1]);
            if (args.Length == 7)
            {
                string url = args[4].TrimEnd('/');
                Register(new XElement(Wa + "ResourceProvider",
                    new XElement(Wa + "Name", args[3]), new XElement(Wa + "DisplayName", args[3]), new XElement(Wa + "Enabled", true),
                    Endpoint("AdminEndpoint", url + "/admin", args[5], args[6]), Endpoint("TenantEndpoint", url, args[5], args[6]),
                    Endpoint("UsageEndpoint", url + "/usage", args[5], args[6]), Endpoint("NotificationEndpoint", url + "/admin", args[5], args[6])));
            }

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            X509Certificate2 certificate = Certificate(args[2]);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(args[0]), l => l.UseHttps(certificate)));
            WebApplication app = builder.Build();
            app.Run(Handle);
            app.StartAsync().Wait();
            string address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            Console.WriteLine("listening on " + address.TrimEnd('/') + "/");
            app.WaitForShutdown();
            return 0;
        }

        static XElement Endpoint(string name, string address, string user, string password)
        {
            return new XElement(Wa + name, new XElement(Wa + "ForwardingAddress", address + "/"), new XElement(Wa + "AuthenticationMode", "Basic"),
                new XElement(Wa + "AuthenticationUsername", user), new XElement(Wa + "AuthenticationPassword", password));
        }

        /// <summary>Registers a resource provider and, as WAP does for the subscriptions of plans that offer its service,
        /// sends it each such subscription with the plan's quota settings (POST <notification endpoint>/subscriptions).</summary>
        static void Register(XElement provider)
        {
            string name = (string)provider.Element(Wa + "Name");
            if (string.IsNullOrEmpty((string)provider.Element(Wa + "InstanceId")))
            {
                // registered without an instance: the single instance, whose id is the empty GUID
                provider.Elements(Wa + "InstanceId").Remove();
                (provider.Element(Wa + "DisplayName") ?? provider.Element(Wa + "Name")).AddAfterSelf(new XElement(Wa + "InstanceId", Guid.Empty));
            }
            Providers[name] = provider;
            XElement endpoint = provider.Element(Wa + "NotificationEndpoint");
            foreach (XElement subscription in Seed.Elements("subscription"))
            {
                XElement service = Seed.Elements("plan").Where(p => (string)p.Attribute("id") == (string)subscription.Attribute("plan"))
                    .Elements("service").FirstOrDefault(v => string.Equals((string)v.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
                if (service == null || endpoint == null)
                {
                    continue;
                }

                string json = JsonSerializer.Serialize(new
                {
                    SubscriptionId = (string)subscription.Attribute("id"), SubscriptionName = (string)subscription.Attribute("name"),
                    State = "Active", LifecycleState = "Provisioned", AdminId = (string)subscription.Attribute("owner"),
                    QuotaSettings = service.Elements("quota").Select(q => new { Key = (string)q.Attribute("key"), Value = (string)q.Attribute("value") }).ToList(),
                });
                var request = new HttpRequestMessage(HttpMethod.Post, Target(endpoint, "subscriptions")) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                using (HttpResponseMessage response = Send(request, endpoint).Result)
                {
                    Console.WriteLine("notified " + name + " of subscription " + (string)subscription.Attribute("id") + " -> " + (int)response.StatusCode);
                }
            }
        }

        /// <summary>The server certificate: the one kept beside the PEM file, or a new self-signed one for 127.0.0.1 and localhost.</summary>
        static X509Certificate2 Certificate(string pem)
        {
            string pfx = pem + ".pfx";
            if (!File.Exists(pfx))
            {
                using (RSA key = RSA.Create(2048))
                {
                    var request = new CertificateRequest("CN=127.0.0.1, O=Windows Azure Pack stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    var names = new SubjectAlternativeNameBuilder();
                    names.AddIpAddress(IPAddress.Loopback);
                    names.AddDnsName("localhost");
                    request.CertificateExtensions.Add(names.Build());
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    {
                        File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
                    }
                }
            }

            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
            File.WriteAllText(pem, certificate.ExportCertificatePem() + "\n");
            return certificate;
        }

        static async Task Handle(HttpContext ctx)
        {
            string raw = ctx.Features.Get<IHttpRequestFeature>().RawTarget;
            int q = raw.IndexOf('?');
            string path = (q < 0 ? raw : raw.Substring(0, q)).Trim('/');
            string query = q < 0 ? "" : raw.Substring(q);
            string[] parts = path.Split('/');
            try
            {
                if (path == "wstrust/issue/usernamemixed" || path == "wstrust/issue/windowstransport")
                {
                    await Issue(ctx, path.EndsWith("windowstransport"));
                }
                else
                {
                    string auth = ctx.Request.Headers["Authorization"].ToString();
                    Principal who;
                    if (!auth.StartsWith("Bearer ") || !Tokens.TryGetValue(auth.Substring(7).Trim(), out who))
                    {
                        await Error(ctx, 401, "AuthenticationFailed", "A valid bearer token is required.");
                    }
                    else if (who.IsAdmin)
                    {
                        await Admin(ctx, parts, query);
                    }
                    else
                    {
                        await Tenant(ctx, who, parts, query);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("  failed: " + e);
                if (!ctx.Response.HasStarted)
                {
                    await Error(ctx, 500, "InternalError", e.Message);
                }
            }

            Console.WriteLine(ctx.Request.Method + " " + raw + " -> " + ctx.Response.StatusCode);
        }

        /// <summary>The sign-in sites: a WS-Trust Issue request answered with a bearer token of a seed user.</summary>
        static async Task Issue(HttpContext ctx, bool windows)
        {
            XElement envelope = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            string user, password;
            if (windows)
            {
                string auth = ctx.Request.Headers["Authorization"].ToString();
                if (!auth.StartsWith("Basic "))
                {
                    ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"Windows Azure Pack\"";
                    ctx.Response.StatusCode = 401;
                    return;
                }

                string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(new[] { ':' }, 2);
                user = pair[0];
                password = pair.Length > 1 ? pair[1] : "";
            }
            else
            {
                XElement token = envelope.Descendants(Wsse + "UsernameToken").FirstOrDefault();
                user = token == null ? null : (string)token.Element(Wsse + "Username");
                password = token == null ? null : (string)token.Element(Wsse + "Password");
            }

            XElement account = Seed.Elements(windows ? "admin" : "tenant").FirstOrDefault(a =>
                string.Equals(windows ? (string)a.Attribute("domain") + "\\" + (string)a.Attribute("user") : (string)a.Attribute("user"), user, StringComparison.OrdinalIgnoreCase)
                && (string)a.Attribute("password") == password);
            ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
            if (account == null)
            {
                ctx.Response.StatusCode = 500;
                await ctx.Response.WriteAsync(new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender")),
                    new XElement(Soap + "Reason", new XElement(Soap + "Text", "The user name or password is incorrect."))))).ToString());
                return;
            }

            // An issued token stays valid until the process exits, while a token from the Windows
            // Azure Pack sign-in sites carries an expiry time after which the APIs reject it.
            string issued = Guid.NewGuid().ToString("N");
            Tokens[issued] = new Principal { Name = (string)account.Attribute("user"), IsAdmin = windows };
            // The response labels the token as a JWT, but its content is only the base64 of the
            // random token string, not a signed JSON Web Token as the Windows Azure Pack sign-in
            // sites issue.
            await ctx.Response.WriteAsync(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Trust + "RequestSecurityTokenResponseCollection", new XElement(Trust + "RequestSecurityTokenResponse",
                    new XElement(Trust + "TokenType", "urn:ietf:params:oauth:token-type:jwt"),
                    new XElement(Trust + "RequestedSecurityToken", new XElement(Wsse + "BinarySecurityToken",
                        new XAttribute("ValueType", "urn:ietf:params:oauth:token-type:jwt"),
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(issued)))))))).ToString());
        }

        static async Task Admin(HttpContext ctx, string[] parts, string query)
        {
            string method = ctx.Request.Method;
            if (parts[0] == "subscriptions" && parts.Length == 1 && method == "GET")
            {
                string plan = ctx.Request.Query["planId"];
                // The root name DataContractSerializer gives QueryResult<Subscription> in the windowsazure namespace.
                await Xml(ctx, 200, new XElement(Wa + "QueryResultOfSubscriptionV8bMqAjG", new XElement(Wa + "items",
                    Seed.Elements("subscription").Where(s => plan == null || (string)s.Attribute("plan") == plan).Select(Subscription))));
            }
            else if (parts[0] == "resourceproviders" && parts.Length == 1 && method == "POST")
            {
                XElement provider = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                Register(provider);
                await Xml(ctx, 201, provider);
            }
            else if (parts[0] == "resourceproviders" && parts.Length == 3 && (method == "GET" || method == "PUT"))
            {
                XElement provider;
                if (!Providers.TryGetValue(parts[1], out provider))
                {
                    await Error(ctx, 404, "ResourceProviderNotFound", "Resource provider " + parts[1] + " is not registered.");
                    return;
                }

                if (method == "PUT")
                {
                    provider = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                    Register(provider);
                }

                await Xml(ctx, 200, provider);
            }
            else if (parts[0] == "resourceproviderverification" && method == "POST")
            {
                XElement verification = XElement.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
                XElement provider = verification.Element(Wa + "ResourceProvider");
                bool failed = false;
                foreach (XElement test in verification.Descendants(Wa + "Test"))
                {
                    string[] testPath = new Uri((string)test.Element(Wa + "TestUri")).AbsolutePath.Trim('/').Split('/');
                    int at = Array.IndexOf(testPath, "services");
                    string rest = string.Join("/", testPath.Skip(at + 2));
                    bool admin = (bool?)test.Element(Wa + "IsAdmin") ?? false;
                    XElement endpoint = provider.Element(Wa + (admin ? "AdminEndpoint" : "TenantEndpoint"));
                    using (HttpResponseMessage response = await Send(new HttpRequestMessage(HttpMethod.Get, Target(endpoint, admin ? rest : "subscriptions/" + testPath[0] + "/" + rest)), endpoint))
                    {
                        failed |= !response.IsSuccessStatusCode;
                    }
                }

                await Xml(ctx, 200, new XElement(Wa + "ResourceProviderVerificationResult", new XElement(Wa + "HasFailures", failed)));
            }
            else if (parts[0] == "services" && parts.Length > 1)
            {
                await Forward(ctx, parts[1], "AdminEndpoint", string.Join("/", parts.Skip(2)) + query);
            }
            else
            {
                await Error(ctx, 404, "NotFound", "No admin API at /" + string.Join("/", parts) + " for " + method + ".");
            }
        }

        static async Task Tenant(HttpContext ctx, Principal who, string[] parts, string query)
        {
            IEnumerable<XElement> own = Seed.Elements("subscription").Where(s => string.Equals((string)s.Attribute("owner"), who.Name, StringComparison.OrdinalIgnoreCase));
            if (parts[0] == "subscriptions" && parts.Length == 1 && ctx.Request.Method == "GET")
            {
                await Xml(ctx, 200, new XElement(Wa + "Subscriptions", own.Select(Subscription)));
                return;
            }

            string id = parts[0] == "subscriptions" && parts.Length == 2 ? parts[1] : parts[0];
            XElement subscription = own.FirstOrDefault(s => string.Equals((string)s.Attribute("id"), id, StringComparison.OrdinalIgnoreCase));
            if (subscription == null)
            {
                await Error(ctx, 404, "SubscriptionNotFound", "Subscription " + id + " was not found for " + who.Name + ".");
            }
            else if (parts[0] == "subscriptions" && ctx.Request.Method == "GET")
            {
                await Xml(ctx, 200, Subscription(subscription));
            }
            else if (parts.Length > 2 && parts[1] == "services")
            {
                await Forward(ctx, parts[2], "TenantEndpoint", "subscriptions/" + id + "/" + string.Join("/", parts.Skip(3)) + query);
            }
            else
            {
                await Error(ctx, 404, "NotFound", "No tenant API at /" + string.Join("/", parts) + ".");
            }
        }

        static XElement Subscription(XElement s)
        {
            return new XElement(Wa + "Subscription",
                new XElement(Wa + "SubscriptionID", (string)s.Attribute("id")), new XElement(Wa + "SubscriptionName", (string)s.Attribute("name")),
                new XElement(Wa + "AccountAdminLiveEmailId", (string)s.Attribute("owner")), new XElement(Wa + "State", "Active"),
                new XElement(Wa + "PlanId", (string)s.Attribute("plan")));
        }

        static Uri Target(XElement endpoint, string pathAndQuery)
        {
            return new Uri(((string)endpoint.Element(Wa + "ForwardingAddress")).TrimEnd('/') + "/" + pathAndQuery);
        }

        static Task<HttpResponseMessage> Send(HttpRequestMessage request, XElement endpoint)
        {
            if ((string)endpoint.Element(Wa + "AuthenticationMode") == "Basic")
            {
                string pair = (string)endpoint.Element(Wa + "AuthenticationUsername") + ":" + (string)endpoint.Element(Wa + "AuthenticationPassword");
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
            }

            return Http.SendAsync(request);
        }

        /// <summary>A call for a registered resource provider, sent on to its endpoint with the credentials it was registered with.</summary>
        static async Task Forward(HttpContext ctx, string name, string endpointName, string pathAndQuery)
        {
            XElement provider;
            if (!Providers.TryGetValue(name, out provider))
            {
                await Error(ctx, 404, "ResourceProviderNotFound", "Resource provider " + name + " is not registered.");
                return;
            }

            XElement endpoint = provider.Element(Wa + endpointName);
            var request = new HttpRequestMessage(new HttpMethod(ctx.Request.Method), Target(endpoint, pathAndQuery));
            if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.ContainsKey("Transfer-Encoding"))
            {
                var body = new MemoryStream();
                await ctx.Request.Body.CopyToAsync(body);
                request.Content = new ByteArrayContent(body.ToArray());
                if (ctx.Request.ContentType != null)
                {
                    request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ctx.Request.ContentType);
                }
            }

            foreach (string accept in ctx.Request.Headers["Accept"])
            {
                request.Headers.TryAddWithoutValidation("Accept", accept);
            }

            using (HttpResponseMessage response = await Send(request, endpoint))
            {
                ctx.Response.StatusCode = (int)response.StatusCode;
                if (response.Content.Headers.ContentType != null)
                {
                    ctx.Response.ContentType = response.Content.Headers.ContentType.ToString();
                }

                if (response.StatusCode != HttpStatusCode.NoContent && response.StatusCode != HttpStatusCode.NotModified)
                {
                    await response.Content.CopyToAsync(ctx.Response.Body);
                }
            }
        }

        static Task Xml(HttpContext ctx, int status, XElement body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/xml; charset=utf-8";
            return ctx.Response.WriteAsync(body.ToString(SaveOptions.DisableFormatting));
        }

        static Task Error(HttpContext ctx, int status, string code, string message)
        {
            return Xml(ctx, status, new XElement(Wa + "Error", new XElement(Wa + "Code", code), new XElement(Wa + "Message", message)));
        }
    }
}
