using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LormeNix.Tests
{
    /// <summary>
    /// A REST endpoint for the tests: an HttpListener on 127.0.0.1 that answers each path with the
    /// function registered for it and records every request it got.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        public delegate string Handler(HttpListenerRequest request, HttpListenerResponse response);

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, Handler> routes = new Dictionary<string, Handler>();

        public TestHttpServer()
        {
            // Binding port 0 makes the OS choose a free port. The probe releases it so
            // HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        /// <summary>Path and query of every request, in arrival order, with the headers asked for.</summary>
        public ConcurrentQueue<HttpListenerRequest> Requests { get; } = new ConcurrentQueue<HttpListenerRequest>();

        public TestHttpServer On(string path, Handler handler)
        {
            // Registering the same path again replaces the earlier handler.
            routes[path] = handler;
            return this;
        }

        public TestHttpServer On(string path, string contentType, string body)
        {
            return On(path, (request, response) => { response.ContentType = contentType; return body; });
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Requests.Enqueue(context.Request);
                Handler handler;
                // Routes match on the path alone, so query strings do not affect which handler
                // runs.
                var body = routes.TryGetValue(context.Request.Url.AbsolutePath, out handler)
                    ? handler(context.Request, context.Response)
                    : null;
                // A null body becomes 404 only if the handler left the status at 200. Any other
                // status it set is kept, with an empty body.
                if (body == null && context.Response.StatusCode == 200)
                    context.Response.StatusCode = 404;
                var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
                // Setting the length before writing sends a fixed-length response rather than a
                // chunked one.
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
