using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// An HTTP server on a free loopback port that answers each request with the test's handler.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener myListener = new HttpListener();
        public string Url { get; }

        public WebServer(Action<HttpListenerContext> aHandler)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            myListener.Prefixes.Add(Url);
            myListener.Start();
            new Thread(() =>
            {
                while (myListener.IsListening)
                {
                    try
                    {
                        var context = myListener.GetContext();
                        // No connection outlives its request, so none is open when the listener stops.
                        context.Response.KeepAlive = false;
                        aHandler(context);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // A handler that aborts its response, or the listener stopping.
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => myListener.Close();
    }
}
