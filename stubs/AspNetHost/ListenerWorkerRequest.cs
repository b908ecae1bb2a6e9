// Part of the IIS stand-in (stubs/AspNetHost): one HttpListener request as System.Web's HttpWorkerRequest.
// The response is collected and sent when System.Web ends the request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace AspNetHostStandIn
{
    class ListenerWorkerRequest : SimpleWorkerRequest
    {
        readonly HttpListenerContext context;
        readonly Stream body;
        readonly MemoryStream output = new MemoryStream();
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        int status = 200;
        string statusText = "OK";
        bool ended;

        public ListenerWorkerRequest(HttpListenerContext context)
            : base(Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
        {
            this.context = context;
            body = context.Request.InputStream;
        }

        public override string GetHttpVerbName() { return context.Request.HttpMethod; }
        public override string GetHttpVersion() { return "HTTP/" + context.Request.ProtocolVersion; }
        public override string GetRawUrl() { return context.Request.RawUrl; }
        public override string GetUriPath() { return Uri.UnescapeDataString(context.Request.Url.AbsolutePath); }
        public override string GetRemoteAddress() { return context.Request.RemoteEndPoint.Address.ToString(); }
        public override int GetRemotePort() { return context.Request.RemoteEndPoint.Port; }
        public override string GetLocalAddress() { return context.Request.LocalEndPoint.Address.ToString(); }
        public override int GetLocalPort() { return context.Request.LocalEndPoint.Port; }
        public override string GetServerName() { return context.Request.Url.Host; }
        public override bool IsSecure() { return context.Request.IsSecureConnection; }

        public override string GetKnownRequestHeader(int index)
        {
            return context.Request.Headers[GetKnownRequestHeaderName(index)];
        }

        public override string GetUnknownRequestHeader(string name)
        {
            return context.Request.Headers[name];
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return context.Request.Headers.AllKeys.Where(k => GetKnownRequestHeaderIndex(k) < 0)
                .Select(k => new[] { k, context.Request.Headers[k] }).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return null; }
        public override bool IsEntireEntityBodyIsPreloaded() { return false; }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            return body.Read(buffer, 0, size);
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            status = statusCode;
            statusText = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            output.Write(data, 0, length);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream f = File.OpenRead(filename))
            {
                f.Seek(offset, SeekOrigin.Begin);
                byte[] data = new byte[length < 0 ? f.Length - offset : length];
                SendResponseFromMemory(data, f.Read(data, 0, data.Length));
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            // Sending from a file handle always throws here, whereas the worker request IIS
            // provides writes the bytes read from that handle.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Does nothing, so no bytes reach the client before EndOfRequest; under IIS a flush sends
        /// the buffered response at once.
        /// </summary>
        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            if (ended)
            {
                return;
            }
            ended = true;
            HttpListenerResponse response = context.Response;
            try
            {
                response.StatusCode = status;
                response.StatusDescription = statusText;
                foreach (var header in headers)
                {
                    switch (header.Key.ToLowerInvariant())
                    {
                        case "content-length":
                        case "transfer-encoding":
                        case "connection":
                        case "keep-alive":
                        case "server":
                        case "date":
                            break;
                        default:
                            response.Headers.Add(header.Key, header.Value);
                            break;
                    }
                }
                response.ContentLength64 = output.Length;
                output.WriteTo(response.OutputStream);
            }
            finally
            {
                response.Close();
            }
        }
    }
}
