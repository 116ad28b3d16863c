/*
 * Runs a local HTTP server for tests. A background thread takes each request from an HttpListener,
 * records its method, path, body and Cookie header in Requests, and then writes back whatever the
 * handler returns as UTF-8. Dispose closes the listener, which makes the blocked GetContext throw
 * and ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tor2.Tests
{
    /// <summary>
    /// HTTP-сервер теста на 127.0.0.1: отвечает тем, что вернёт handler, и запоминает запросы.
    /// </summary>
    public class TestServer : IDisposable
    {
        /// <summary>
        /// One recorded request; Cookie is empty when the request has no such header.
        /// </summary>
        public class Seen
        {
            public string Method;
            public string Path;
            public string Body;
            public string Cookie;
        }

        public readonly string Url;
        public readonly List<Seen> Requests = new List<Seen>();
        readonly HttpListener listener = new HttpListener();
        readonly Func<HttpListenerRequest, HttpListenerResponse, string> handler;

        public TestServer(Func<HttpListenerRequest, HttpListenerResponse, string> handler)
        {
            this.handler = handler;
            // The port comes from FreePort, so another process could still take it before Start.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and that ends the loop.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }

                Seen seen = new Seen
                {
                    Method = context.Request.HttpMethod,
                    Path = context.Request.Url.AbsolutePath,
                    Body = new StreamReader(context.Request.InputStream).ReadToEnd(),
                    Cookie = context.Request.Headers["Cookie"] ?? ""
                };
                // The request is recorded before its response is sent, so once a client has seen
                // its answer, the request is already in the list.
                lock (Requests)
                    Requests.Add(seen);
                // The handler runs before any body bytes are written, so status codes and headers
                // it sets still take effect.
                byte[] answer = Encoding.UTF8.GetBytes(handler(context.Request, context.Response));
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Порт, на котором никто не слушает.
        /// </summary>
        public static int FreePort()
        {
            // Port 0 lets the system choose a free port; stopping right away releases it, so
            // nothing is listening on it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
