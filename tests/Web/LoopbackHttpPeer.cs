/*
 * Serves fixed text over HTTP on the loopback address so tests can point configured URLs at it.
 * The constructor picks a free port, starts the listener and hands the accept loop to a pool
 * thread. Each request's URL is queued before it is answered. Dispose stops the listener, which
 * ends that loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SyreTra.Tests.Web
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that answers each path with a fixed text and records the
    /// requested URLs.
    /// </summary>
    internal sealed class LoopbackHttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<string, string> _answer;
        public readonly ConcurrentQueue<Uri> Requests = new ConcurrentQueue<Uri>();
        public readonly string BaseUrl;

        public LoopbackHttpPeer(Func<string, string> answer)
        {
            _answer = answer;
            // Binding to port 0 lets the OS choose a free port; the probe is stopped at once so
            // HttpListener can take the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(() => Serve());
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose stops the listener, and returning here is how the
                // serving thread ends.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                // Queued before answering, so a request that gets a 404 is still recorded.
                Requests.Enqueue(context.Request.Url);
                string text = _answer(context.Request.Url.AbsolutePath);
                byte[] body = Encoding.UTF8.GetBytes(text ?? "");
                // A null answer means an unknown path: 404 with an empty body, which lets tests
                // simulate a missing resource.
                context.Response.StatusCode = text == null ? 404 : 200;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
