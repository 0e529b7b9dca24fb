// Stand-in for WatsonWebserver (old 1.x/2.x API), which no registry serves: routes over System.Net.HttpListener, written from VigilanteHTTP's calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace WatsonWebserver
{
    /// <summary>HTTP server: static routes, then content routes, then dynamic routes, else the default route.</summary>
    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Func<HttpRequest, HttpResponse> defaultRoute;
        readonly bool debug;
        readonly string prefix;
        readonly List<Tuple<string, string, Func<HttpRequest, HttpResponse>>> staticRoutes = new List<Tuple<string, string, Func<HttpRequest, HttpResponse>>>();
        readonly List<Tuple<string, Regex, Func<HttpRequest, HttpResponse>>> dynamicRoutes = new List<Tuple<string, Regex, Func<HttpRequest, HttpResponse>>>();
        readonly List<Tuple<string, bool>> contentRoutes = new List<Tuple<string, bool>>();

        public Server(string ip, int port, bool ssl, Func<HttpRequest, HttpResponse> defaultRoute, bool debug)
        {
            if (defaultRoute == null) throw new ArgumentNullException(nameof(defaultRoute));
            this.defaultRoute = defaultRoute;
            this.debug = debug;
            string host = (string.IsNullOrEmpty(ip) || ip == "*" || ip == "+") ? "+" : ip;
            prefix = (ssl ? "https://" : "http://") + host + ":" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "WatsonWebserver " + prefix }.Start();
        }

        public void AddStaticRoute(string verb, string path, Func<HttpRequest, HttpResponse> handler)
        {
            lock (staticRoutes) staticRoutes.Add(Tuple.Create(verb.ToUpperInvariant(), TrimSlash(path), handler));
        }

        public void AddDynamicRoute(string verb, Regex path, Func<HttpRequest, HttpResponse> handler)
        {
            lock (dynamicRoutes) dynamicRoutes.Add(Tuple.Create(verb.ToUpperInvariant(), path, handler));
        }

        public void AddContentRoute(string path, bool isDirectory)
        {
            lock (contentRoutes) contentRoutes.Add(Tuple.Create(path, isDirectory));
        }

        public void Dispose()
        {
            try { if (listener.IsListening) listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
        }

        public override string ToString() => prefix;

        static string TrimSlash(string p) => p.Length > 1 ? p.TrimEnd('/') : p;

        void AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; } // listener stopped/disposed
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            HttpResponse resp = null;
            HttpRequest req = null;
            try
            {
                req = new HttpRequest(ctx.Request);
                if (debug) Trace.WriteLine("WatsonWebserver: " + req);
                resp = Route(req)(req);
            }
            catch (Exception e)
            {
                Trace.WriteLine("WatsonWebserver: handler error: " + e);
                resp = new HttpResponse(req, false, 500, null, "text/plain", "Internal Server Error: " + e.Message, true);
            }
            try { resp.WriteTo(ctx.Response); }
            catch (Exception e) { Trace.WriteLine("WatsonWebserver: send error: " + e.Message); }
        }

        Func<HttpRequest, HttpResponse> Route(HttpRequest req)
        {
            string path = TrimSlash(req.RawUrlWithoutQuery);
            lock (staticRoutes)
                foreach (var r in staticRoutes)
                    if (r.Item1 == req.Method && r.Item2 == path) return r.Item3;
            if (req.Method == "GET")
                lock (contentRoutes)
                    foreach (var c in contentRoutes)
                        if (c.Item2 ? req.RawUrlWithoutQuery.StartsWith(c.Item1, StringComparison.Ordinal) : path == TrimSlash(c.Item1))
                            return r => ServeContent(r, c.Item1);
            lock (dynamicRoutes)
                foreach (var d in dynamicRoutes)
                    if (d.Item1 == req.Method && d.Item2.IsMatch(req.RawUrlWithoutQuery)) return d.Item3;
            return defaultRoute;
        }

        /// <summary>Serves ./{url path} from the current directory, never outside the route's folder.</summary>
        static HttpResponse ServeContent(HttpRequest req, string routePath)
        {
            string root = Path.GetFullPath("." + routePath.TrimEnd('/')).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath("." + req.RawUrlWithoutQuery);
            bool inside = file.StartsWith(root, StringComparison.Ordinal) || file == root.TrimEnd(Path.DirectorySeparatorChar);
            if (!inside || !File.Exists(file))
                return new HttpResponse(req, false, 404, null, "text/plain", "Not Found", true);
            return new HttpResponse(req, true, 200, null, MimeTypes.GetFromExtension(Path.GetExtension(file)), File.ReadAllBytes(file), true);
        }
    }

    /// <summary>An incoming request, as Watson exposed it.</summary>
    public class HttpRequest
    {
        /// <summary>Request body; null when there is none.</summary>
        public byte[] Data { get; set; }
        /// <summary>Media type of the Content-Type header, without parameters such as "; charset=utf-8".</summary>
        public string ContentType { get; set; }
        /// <summary>Upper-case verb, e.g. "POST".</summary>
        public string Method { get; set; }
        /// <summary>URL-decoded absolute path.</summary>
        public string RawUrlWithoutQuery { get; set; }
        /// <summary>Query string entries; keys and values are left URL-encoded, as Watson gave them.</summary>
        public Dictionary<string, string> QuerystringEntries { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpRequest() { }

        /// <summary>
        /// Only method, path, headers, content type, query entries and body are filled; Watson's
        /// request also carries connection details such as the client's IP address and port.
        /// </summary>
        internal HttpRequest(HttpListenerRequest r)
        {
            Method = r.HttpMethod.ToUpperInvariant();
            RawUrlWithoutQuery = Uri.UnescapeDataString(r.Url.AbsolutePath);
            foreach (string key in r.Headers.AllKeys) Headers[key] = r.Headers[key];
            if (!string.IsNullOrEmpty(r.ContentType)) ContentType = r.ContentType.Split(';')[0].Trim();

            string raw = r.RawUrl ?? "";
            int q = raw.IndexOf('?');
            if (q >= 0)
                foreach (string pair in raw.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    if (eq < 0) QuerystringEntries[pair] = "";
                    else QuerystringEntries[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                }

            if (r.HasEntityBody)
                using (var ms = new MemoryStream())
                {
                    r.InputStream.CopyTo(ms);
                    if (ms.Length > 0) Data = ms.ToArray();
                }
        }

        public override string ToString() => Method + " " + RawUrlWithoutQuery;
    }

    /// <summary>A response; data is a string (sent as UTF-8), a byte[], or an object (JSON-serialized when rawData is false).</summary>
    public class HttpResponse
    {
        public HttpRequest Request { get; }
        public bool Success { get; }
        public int StatusCode { get; }
        public Dictionary<string, string> Headers { get; }
        public string ContentType { get; }
        public object Data { get; }
        public bool RawData { get; }

        public HttpResponse(HttpRequest req, bool success, int statusCode, Dictionary<string, string> headers, string contentType, object data, bool rawData)
        {
            Request = req; Success = success; StatusCode = statusCode;
            Headers = headers ?? new Dictionary<string, string>();
            ContentType = contentType; Data = data; RawData = rawData;
        }

        internal byte[] Body()
        {
            if (Data == null) return new byte[0];
            if (Data is byte[] b) return b;
            if (Data is string s) return Encoding.UTF8.GetBytes(s);
            return Encoding.UTF8.GetBytes(RawData ? Data.ToString() : new JavaScriptSerializer().Serialize(Data));
        }

        internal void WriteTo(HttpListenerResponse r)
        {
            byte[] body = Body();
            r.StatusCode = StatusCode;
            if (!string.IsNullOrEmpty(ContentType)) r.ContentType = ContentType;
            foreach (var h in Headers)
            {
                if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) r.ContentType = h.Value;
                else r.AddHeader(h.Key, h.Value);
            }
            r.ContentLength64 = body.Length;
            r.OutputStream.Write(body, 0, body.Length);
            r.OutputStream.Close();
        }
    }

    /// <summary>Content types by file extension (with or without the leading dot).</summary>
    public static class MimeTypes
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["html"] = "text/html", ["htm"] = "text/html", ["css"] = "text/css",
            ["js"] = "application/javascript", ["json"] = "application/json", ["txt"] = "text/plain",
            ["xml"] = "application/xml", ["png"] = "image/png", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg",
            ["gif"] = "image/gif", ["svg"] = "image/svg+xml", ["ico"] = "image/x-icon",
            ["pdf"] = "application/pdf", ["zip"] = "application/zip",
        };

        public static string GetFromExtension(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return "application/octet-stream";
            return types.TryGetValue(ext.TrimStart('.'), out string t) ? t : "application/octet-stream";
        }
    }
}
