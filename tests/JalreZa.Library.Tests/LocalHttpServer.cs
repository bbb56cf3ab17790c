/*
 * Hosts an HttpListener on a loopback port so tests can give code that fetches web addresses fixed
 * content to read. The constructor picks a free port, starts listening and launches ServeAsync on
 * the thread pool. ServeAsync answers requests one at a time from the paths registered by Add
 * until Dispose stops the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace JalreZa.Library.Tests
{
    /// <summary>
    /// Serves fixed responses by path on a free port of 127.0.0.1; any other path is 404 with an HTML page.
    /// </summary>
    internal sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Responses keyed by path without the leading slash; Add overwrites a path that is already
        /// there.
        /// </summary>
        private readonly Dictionary<string, (byte[] Body, string ContentType, string Disposition)> _files = new();

        public LocalHttpServer()
        {
            // A TcpListener on port 0 lets the system pick a free port, which is read and released
            // again for the HttpListener to use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string BaseAddress { get; }

        public string Add(string path, string body, string contentType = "text/plain", string disposition = null)
        {
            // The body is stored as UTF-8 bytes; the returned full address is what a test passes
            // on.
            _files[path] = (Encoding.UTF8.GetBytes(body), contentType, disposition);
            return BaseAddress + path;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                HttpListenerResponse response = context.Response;
                if (_files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var file))
                {
                    response.ContentType = file.ContentType;
                    if (file.Disposition != null)
                        response.AddHeader("Content-Disposition", file.Disposition);
                    response.ContentLength64 = file.Body.Length;
                    // A HEAD request gets the headers and length but no body.
                    if (context.Request.HttpMethod != "HEAD")
                        await response.OutputStream.WriteAsync(file.Body);
                }
                else
                {
                    response.StatusCode = 404;
                    await response.OutputStream.WriteAsync("<html>404 Not Found</html>"u8.ToArray());
                }
                // Close sends the response so the loop can take the next request.
                response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
