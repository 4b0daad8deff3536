// Stands in for the Unosquare EmbedIO web server (not served here): serves the files of one folder
// over HttpListener, with CORS headers. Sessions and console logging are not needed by the static
// page and do nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Unosquare.Labs.EmbedIO
{
    public enum RoutingStrategy
    {
        Wildcard,
    }

    public class WebServer : IDisposable
    {
        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" }, { ".txt", "text/plain" },
        };

        private readonly HttpListener Listener = new HttpListener();
        private readonly string PrefixPath;
        private string Root;
        private string DefaultDocument;
        private string CorsOrigins;
        private string CorsHeaders;
        private string CorsMethods;

        private WebServer(string prefix)
        {
            Listener.Prefixes.Add(prefix);
            PrefixPath = new Uri(prefix.Replace("://+", "://localhost").Replace("://*", "://localhost")).AbsolutePath;
        }

        public static WebServer CreateWithConsole(string urlPrefix, RoutingStrategy routingStrategy = RoutingStrategy.Wildcard)
        {
            return new WebServer(urlPrefix);
        }

        public WebServer EnableCors(string origins, string headers, string methods)
        {
            CorsOrigins = origins;
            CorsHeaders = headers;
            CorsMethods = methods;
            return this;
        }

        public WebServer WithLocalSession()
        {
            return this;
        }

        /// <summary>
        /// Serves the files under rootPath; a folder request gets defaultDocument. A missing folder
        /// only makes every request answer 404.
        /// </summary>
        public WebServer WithStaticFolderAt(string rootPath, string defaultDocument = "index.html")
        {
            Root = Path.GetFullPath(rootPath);
            DefaultDocument = defaultDocument;
            return this;
        }

        /// <summary>
        /// Starts listening at once (throws HttpListenerException when the prefix cannot be
        /// listened on) and answers requests until the token is cancelled.
        /// </summary>
        public Task RunAsync(CancellationToken ct = default)
        {
            Listener.Start();
            ct.Register(() => Listener.Close());
            return Task.Run(async () =>
            {
                while (!ct.IsCancellationRequested)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await Listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    var ignored = Task.Run(() => Answer(context));
                }
                ct.ThrowIfCancellationRequested();
            });
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                if (CorsOrigins != null)
                {
                    response.AddHeader("Access-Control-Allow-Origin", CorsOrigins);
                    response.AddHeader("Access-Control-Allow-Headers", CorsHeaders);
                    response.AddHeader("Access-Control-Allow-Methods", CorsMethods);
                }
                var file = FindFile(context.Request.Url.AbsolutePath);
                if (file == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                response.ContentType = MimeTypes.TryGetValue(Path.GetExtension(file), out var type) ? type : "application/octet-stream";
                var bytes = File.ReadAllBytes(file);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        /// <summary>
        /// The file for a URL path, or null when it is outside the folder or absent.
        /// </summary>
        private string FindFile(string urlPath)
        {
            if (Root == null || !urlPath.StartsWith(PrefixPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var path = Path.GetFullPath(Path.Combine(Root, Uri.UnescapeDataString(urlPath.Substring(PrefixPath.Length))));
            if (Directory.Exists(path))
            {
                path = Path.Combine(path, DefaultDocument);
            }
            var inside = path.StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            return inside && File.Exists(path) ? path : null;
        }

        public void Dispose()
        {
            ((IDisposable)Listener).Dispose();
        }
    }
}

namespace Unosquare.Labs.EmbedIO.Constants
{
    // The product imports this namespace; nothing in it is used.
    internal static class NamespaceMarker
    {
    }
}
