// STAND-IN helper for the local replacements of remote web services (SOAP echo endpoint, SAML
// sign-in stand-in, account services, DrariDor service): an HttpListener on http://127.0.0.1:PORT/ (0 = a free port)
// that hands each request to the replacement and turns its errors into a 500 answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BackEnd.Stubs
{
    public abstract class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port + "/";

        protected LocalHttpServer(int port)
        {
            if (port == 0)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        /// <summary>Answers the request (called on one thread per request).</summary>
        protected abstract void Handle(HttpListenerContext context);

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(context); }
                    catch (Exception ex) { try { Answer(context, 500, "text/plain; charset=utf-8", ex.Message); } catch (Exception) { } }
                });
            }
        }

        protected static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                request.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        protected static void Answer(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
