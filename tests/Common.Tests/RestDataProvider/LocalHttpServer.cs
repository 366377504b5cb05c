using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CyviRel.Tests.Common.RestDataProvider
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 and a free port; the test answers each request through a handler.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        public sealed class Request
        {
            public string Method;
            public string PathAndQuery;
            public string Body;
            public string ContentType;
            public WebHeaderCollection Headers;
        }

        readonly HttpListener listener = new HttpListener();
        readonly Func<Request, (int status, string body, string contentType)> handler;
        public readonly List<Request> Requests = new List<Request>();

        public LocalHttpServer(Func<Request, (int status, string body, string contentType)> handler)
        {
            this.handler = handler;
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            // HttpListener prefixes must end with "/".
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // A background thread does not keep the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url { get; }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    PathAndQuery = context.Request.Url.PathAndQuery,
                    ContentType = context.Request.ContentType,
                    Headers = (WebHeaderCollection)context.Request.Headers,
                    Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd()
                };
                // Requests is filled on the server thread; requests are served one at a time, in
                // arrival order.
                lock (Requests) Requests.Add(request);
                var (status, body, contentType) = handler(request);
                // .NET clients send a NetworkCredential only after this challenge, so basic-auth
                // tests depend on it.
                if (status == 401)
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"test\"");
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.StatusCode = status;
                // Handlers that give no content type answer JSON.
                context.Response.ContentType = contentType ?? "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
