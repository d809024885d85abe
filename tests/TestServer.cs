/*
 * Picks a free loopback port and listens on it with HttpListener. A background thread passes each
 * request to the handler, then closes the response. Dispose closes the listener, so GetContext
 * throws and the thread ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ipswDownloader.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 for one test; each request goes to the handler.
    /// </summary>
    class TestServer : IDisposable
    {
        readonly HttpListener m_Listener = new HttpListener();

        public TestServer(Action<HttpListenerContext> handler)
        {
            // Port 0 lets the system pick a free port. The probe is stopped so HttpListener can
            // bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // This is the only way out of the loop, reached once Dispose has closed the
                    // listener.
                    try { context = m_Listener.GetContext(); }
                    catch (Exception) { return; }
                    // Handler exceptions are swallowed, so one failing request does not stop the
                    // loop.
                    try { handler(context); context.Response.Close(); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; private set; }

        /// <summary>
        /// Answers with data, or with its rest from the offset a "bytes=N-" Range names.
        /// </summary>
        public static void Serve(HttpListenerContext context, byte[] data)
        {
            string range = context.Request.Headers["Range"];
            // "bytes=" is 6 characters, so "bytes=1024-" gives "1024-", then 1024, and the reply
            // is a 206 of data.Length − 1024 bytes.
            int from = range == null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
            if (range != null)
                context.Response.StatusCode = 206;
            context.Response.ContentLength64 = data.Length - from;
            context.Response.OutputStream.Write(data, from, data.Length - from);
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
