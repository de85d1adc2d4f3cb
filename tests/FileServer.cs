/*
 * Serves byte arrays from Files over HTTP on the loopback address for the download tests, and
 * counts each request per path in Requests. The constructor finds a free port, starts the listener
 * and runs Serve on a background task. Serve answers one request at a time until Dispose closes
 * the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MJGameFrameworkHelper.Tests
{
    /// <summary>An HTTP server on 127.0.0.1 and a free port, serving the files a test puts in it.</summary>
    public sealed class FileServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        public readonly ConcurrentDictionary<string, int> Requests = new ConcurrentDictionary<string, int>();
        public readonly string Url;

        public FileServer()
        {
            // Binding port 0 lets the operating system pick a free port. The probe is then stopped
            // so that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// Returns zero for a path that was never requested.
        /// </summary>
        public int RequestsOf(string path) => Requests.TryGetValue(path, out int n) ? n : 0;

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once Dispose closes the listener, and returning here
                    // ends the serving task.
                    return;
                }
                // Keys in Files and Requests are paths without the leading slash, such as
                // "files/logo.txt".
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                if (Files.TryGetValue(path, out byte[] bytes))
                {
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
                // The count rises only after the response is closed, so a test that sees the new
                // count can rely on that response having been sent.
                Requests.AddOrUpdate(path, 1, (_, n) => n + 1);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
