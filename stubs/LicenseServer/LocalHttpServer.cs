// Stand-in base for the licence server, the store and the update server: an HttpListener on the
// loopback address and a free port, answering each request on a background thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LicenseServer
{
    public abstract class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        protected LocalHttpServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = "http://" + IPAddress.Loopback + ":" + port + "/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>The address to put in the service's environment variable, ending in '/'.</summary>
        public string BaseAddress { get; }

        /// <summary>Every request received, as "METHOD /path?query", with its body if it had one.</summary>
        public List<string> Requests { get; } = new List<string>();

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>The status and text to answer a request with.</summary>
        protected abstract (int Status, string Text) Answer(string method, string path, string query, string body);

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    HttpListenerRequest request = context.Request;
                    string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (Requests) Requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery + (body.Length > 0 ? " " + body : ""));
                    var (status, text) = Answer(request.HttpMethod, request.Url.AbsolutePath, request.Url.Query, body);
                    Reply(context, status, text);
                }
                catch (Exception ex) { try { Reply(context, 500, ex.Message); } catch (Exception) { } }
            }
        }

        private static void Reply(HttpListenerContext context, int status, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = text.StartsWith("{") || text.StartsWith("[") ? "application/json" : "text/plain; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
