// Stands in for Nancy.Hosting.Self's NancyHost: serves the application's modules over
// System.Net.HttpListener at the given base addresses. Any failure to bind surfaces from Start as
// HttpListenerException (Mono throws a SocketException for a port that another process holds).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    public class NancyHost : IDisposable
    {
        private readonly HostConfiguration _configuration;
        private readonly Uri[] _baseUris;
        private HttpListener _listener;
        private CancellationTokenSource _stopping;

        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            _configuration = configuration ?? new HostConfiguration();
            _baseUris = baseUris ?? new Uri[0];
        }

        public void Start()
        {
            if (_listener != null)
            {
                return;
            }
            var engine = NancyEngine.Current;
            var listener = new HttpListener();
            foreach (var uri in _baseUris)
            {
                listener.Prefixes.Add(GetPrefix(uri));
            }
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                CloseQuietly(listener);
                if (ex is HttpListenerException)
                {
                    throw;
                }
                var socketException = ex as System.Net.Sockets.SocketException;
                throw new HttpListenerException(socketException != null ? socketException.ErrorCode : 0,
                    "Unable to listen on " + string.Join(", ", _baseUris.Select(u => u.ToString())) + ": " + ex.Message);
            }
            _listener = listener;
            _stopping = new CancellationTokenSource();
            var stopping = _stopping;
            Task.Run(() => Listen(listener, engine, stopping.Token));
        }

        public void Stop()
        {
            var listener = _listener;
            if (listener == null)
            {
                return;
            }
            _listener = null;
            _stopping.Cancel();
            CloseQuietly(listener);
        }

        public void Dispose()
        {
            Stop();
        }

        private string GetPrefix(Uri uri)
        {
            var host = uri.Host;
            if (_configuration.RewriteLocalhost && string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                host = "+";
            }
            var path = uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal) ? uri.AbsolutePath : uri.AbsolutePath + "/";
            return uri.Scheme + "://" + host + ":" + uri.Port + path;
        }

        private async Task Listen(HttpListener listener, NancyEngine engine, CancellationToken stopping)
        {
            while (!stopping.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    if (stopping.IsCancellationRequested || !listener.IsListening)
                    {
                        return;
                    }
                    continue;
                }
                _ = Task.Run(() => Serve(context, engine, stopping));
            }
        }

        private async Task Serve(HttpListenerContext context, NancyEngine engine, CancellationToken stopping)
        {
            Response response;
            try
            {
                var request = ReadRequest(context.Request);
                response = await engine.HandleAsync(request, stopping).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                response = HttpStatusCode.InternalServerError;
            }
            try
            {
                WriteResponse(context.Response, response);
            }
            catch (Exception ex)
            {
                ReportException(ex);
                try
                {
                    context.Response.Abort();
                }
                catch (Exception)
                {
                    // The connection is already gone.
                }
            }
        }

        private Request ReadRequest(HttpListenerRequest listenerRequest)
        {
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                if (listenerRequest.HasEntityBody)
                {
                    listenerRequest.InputStream.CopyTo(buffer);
                }
                body = buffer.ToArray();
            }
            var url = listenerRequest.Url;
            var path = Uri.UnescapeDataString(url.AbsolutePath);
            // The path is given relative to the base address the request came in on.
            var basePath = _baseUris.Select(u => u.AbsolutePath.TrimEnd('/'))
                .Where(p => p.Length > 0 && path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Length)
                .FirstOrDefault();
            if (basePath != null)
            {
                path = path.Substring(basePath.Length);
            }
            return new Request(listenerRequest.HttpMethod, path, url.Query, listenerRequest.ContentType, body);
        }

        private static void WriteResponse(HttpListenerResponse listenerResponse, Response response)
        {
            listenerResponse.StatusCode = (int)response.StatusCode;
            if (response.Headers != null)
            {
                foreach (var header in response.Headers)
                {
                    listenerResponse.AddHeader(header.Key, header.Value);
                }
            }
            if (response.ContentType != null)
            {
                listenerResponse.ContentType = response.ContentType;
            }
            using (var buffer = new MemoryStream())
            {
                if (response.Contents != null)
                {
                    response.Contents(buffer);
                }
                listenerResponse.ContentLength64 = buffer.Length;
                buffer.WriteTo(listenerResponse.OutputStream);
            }
            listenerResponse.Close();
        }

        private void ReportException(Exception ex)
        {
            var callback = _configuration.UnhandledExceptionCallback;
            if (callback == null)
            {
                return;
            }
            try
            {
                callback(ex);
            }
            catch (Exception)
            {
                // A failing callback must not take the request loop down.
            }
        }

        private static void CloseQuietly(HttpListener listener)
        {
            try
            {
                listener.Close();
            }
            catch (Exception)
            {
                // Closing a listener that never started can throw under Mono.
            }
        }
    }
}
