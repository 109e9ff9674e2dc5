// Stand-in servers: the base every one of them runs on. An HTTP listener bound to 127.0.0.1 only,
// answering each request on a thread-pool thread through Handle.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    public abstract class HttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public int Port { get; private set; }

        /// <summary>The server's base address, http://127.0.0.1:PORT (no trailing slash).</summary>
        public string BaseAddress { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Starts listening on 127.0.0.1:port; port 0 picks a free port.</summary>
        public void Start(int port = 0)
        {
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add(BaseAddress + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        protected abstract void Handle(HttpListenerContext context);

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(context); }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        try { Reply(context, 500, "text/plain", e.Message); } catch (Exception) { }
                    }
                });
            }
        }

        protected static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        protected static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            Reply(context, status, contentType, Encoding.UTF8.GetBytes(body ?? ""));
        }

        protected static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
        {
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
