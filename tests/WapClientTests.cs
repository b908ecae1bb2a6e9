/*
 * Checks that ACIClient turns a successful provider reply into data contracts and an error reply
 * into an HttpRequestException that carries only the message text. StartProvider serves a loopback
 * HttpListener on a background task, answering one path with a JSON list and every other path with
 * a 400 XML error body. The test calls the client against that address and stops the listener in
 * finally, which ends the serving loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Calranex.ACI.WAP.ApiClient;
using Calranex.ACI.WAP.ApiClient.DataContracts;
using Xunit;

namespace Calranex.ACI.Tests
{
    public class WapClientTests
    {
        // A resource provider behind WAP on 127.0.0.1: GetContracts answers a list, every other call
        // fails with the error body Web API writes for an HttpResponseException.
        private static HttpListener StartProvider(out Uri baseUri)
        {
            // Binding port 0 makes the OS choose a free port, read back from LocalEndpoint;
            // stopping the probe releases the port so the HttpListener prefix can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUri = new Uri("http://127.0.0.1:" + port + "/");

            var listener = new HttpListener();
            listener.Prefixes.Add(baseUri.ToString());
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the test's finally calls Stop, and returning
                    // there ends the loop.
                    try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                    // Only this exact path succeeds, so the update and L3Out calls below reach the
                    // error branch.
                    bool ok = ctx.Request.Url.AbsolutePath == "/sub1/services/ACI/GetContracts";
                    byte[] body = Encoding.UTF8.GetBytes(ok
                        ? "[{\"Name\":\"web\",\"Protocol\":\"tcp\"}]"
                        : "<Error><Message>Tenant of subscription sub1 not found</Message></Error>");
                    ctx.Response.StatusCode = ok ? 200 : 400;
                    ctx.Response.ContentType = ok ? "application/json" : "application/xml";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public async Task ErrorReplyBecomesTheExceptionTextAndSuccessPasses()
        {
            Uri baseUri;
            HttpListener provider = StartProvider(out baseUri);
            try
            {
                var client = new ACIClient(baseUri, "token");

                List<ACIContractEntry> contracts = await client.GetContractsList("sub1");
                // Assert.Single fails unless exactly one entry was parsed from the JSON array.
                Assert.Equal("web", Assert.Single(contracts).Name);

                // ValidateResponse (the REST pieces) and CheckErrors (ACIClient.cs) keep only the message.
                var rest = await Assert.ThrowsAsync<HttpRequestException>(() => client.UpdateContractEntry("sub1", contracts[0]));
                Assert.Equal("Tenant of subscription sub1 not found", rest.Message);
                // Both calls must reduce the XML body to just its Message text.
                var legacy = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetL3ExtOuts("sub1"));
                Assert.Equal("Tenant of subscription sub1 not found", legacy.Message);
            }
            finally
            {
                provider.Stop();
            }
        }
    }
}
