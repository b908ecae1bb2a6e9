// Stand-in for IIS: a plain host program that serves one ASP.NET site folder (Web.config, Global.asax, bin/)
// on 127.0.0.1 through System.Web's own pipeline, so that the site's HttpApplication (Application_Start,
// Application_AuthenticateRequest, modules, Web API routes) runs as under IIS.
// The site runs in an ApplicationHost domain; the HttpListener runs inside that domain and hands every
// request to HttpRuntime.ProcessRequest (ListenerWorkerRequest.cs).
//
// Usage:  mono stubs/AspNetHost/bin/Debug/AspNetHost.exe <port> <site folder>
//   port   TCP port on 127.0.0.1; 0 picks a free one.
//   https  (optional third argument) serve HTTPS, as an IIS https binding: Mono's HttpListener takes the certificate
//          and key from ~/.config/.mono/httplistener/<port>.cer and <port>.pvk (e.g. made with Mono's makecert).
// When ready it prints "listening on http://127.0.0.1:<port>/" on stdout; it runs until it is killed.
// ApplicationHost loads the host type from the site's bin/, so AspNetHost.exe copies itself there.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace AspNetHostStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: AspNetHost.exe <port> <site folder>");
                return 2;
            }
            int port = int.Parse(args[0]);
            string site = Path.GetFullPath(args[1]);
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            string exe = typeof(Program).Assembly.Location;
            string copy = Path.Combine(site, "bin", Path.GetFileName(exe));
            if (!File.Exists(copy) || File.GetLastWriteTimeUtc(copy) != File.GetLastWriteTimeUtc(exe))
            {
                File.Copy(exe, copy, true);
                File.SetLastWriteTimeUtc(copy, File.GetLastWriteTimeUtc(exe));
            }

            var host = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", site);
            string prefix = (args.Length > 2 && args[2] == "https" ? "https" : "http") + "://127.0.0.1:" + port + "/";
            host.Start(prefix);
            Console.WriteLine("listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }

    /// <summary>Lives in the site's domain: listens and hands each request to HttpRuntime.</summary>
    public class SiteHost : MarshalByRefObject
    {
        HttpListener listener;

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Start(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        static void Serve(HttpListenerContext context)
        {
            try
            {
                HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
                context.Response.Close();
            }
        }
    }
}
