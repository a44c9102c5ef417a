using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Pulse.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers each request with the handler it is given.
    /// </summary>
    public sealed class LoopbackHttpServer : IDisposable
    {
        private readonly HttpListener _http = new HttpListener();
        private readonly Action<HttpListenerContext> _handle;

        public LoopbackHttpServer(Action<HttpListenerContext> handle)
        {
            _handle = handle;
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            _http.Prefixes.Add(BaseUrl);
            _http.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; private set; }

        public static void Write(HttpListenerResponse response, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    var context = _http.GetContext();
                    _handle(context);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose() { _http.Close(); }
    }
}
