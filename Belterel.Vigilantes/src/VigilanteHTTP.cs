/*
 * Runs an embedded WatsonWebserver HTTP server that exposes process status, the day's log, rule
 * execution and static or templated files. Iniciar builds the server in IniciarWatson from
 * application settings and registers the routes. Requests to /ejecutar/ gather query and form
 * parameters and pass them with the body to WebHelper.AtenderPeticion. /public/ and /local/ serve
 * files from configured folders, rendering HTML through Mustache. Detener disposes the server so a
 * later Iniciar starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Xml.Schema;
using WatsonWebserver;
using Belterel.Util;
using System.Text;
using System.Linq;

namespace Belterel.Vigilantes
{
    class VigilanteHTTP : IVigilante
    {
        Ejecutivo ejecutivo;
        ILog Log;
        string ruta;
        Server httpsrv;
        string rutalog;
        int port;
        string ip;
        EstadoVigilante estado;

        /// <summary>
        /// Starts in Detenido; the server exists only after Iniciar. It builds its own Ejecutivo
        /// from the rules path with no filter.
        /// </summary>
        public VigilanteHTTP(string rutareglas)
        {
            estado = EstadoVigilante.Detenido;
            Log = LoggerFactory.Nuevo("http");
            ruta = rutareglas;
            ejecutivo = new Ejecutivo(rutareglas, "", "", "");
            Log.Info("http", "Vigilante creado para " + ruta);
        }

        HttpResponse GetHelloRoute(HttpRequest req)
        {
            Trace.WriteLine(req.ToString());
            return new HttpResponse(req, true, 200, null,
                "text/plain", "Hola Belterel!", true);
        }

        HttpResponse GetRoot(HttpRequest req)
        {
            Trace.WriteLine(req.ToString());
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The root path redirects (302) to the public index page.
            headers["Location"] = "/public/index.html";
            return new HttpResponse(req, true, 302, headers,
                "text/plain", "Inicio", true);
        }


        HttpResponse GetStatusRoute(HttpRequest req)
        {
            Trace.WriteLine(req.ToString());
            Dictionary<string, string> data = new Dictionary<string, string>();
            data["command"] = System.Environment.CommandLine;
            data["dir"] = Directory.GetCurrentDirectory();
            data["user"] = System.Environment.UserName;
            data["interactive"] = Environment.UserInteractive.ToString();
            data["machine"] = System.Environment.MachineName;
            data["64bits"] = Environment.Is64BitProcess.ToString();


            return new HttpResponse(req, true, 200, null,
                "text/json", data, false);

        }

        HttpResponse GetLogRoute(HttpRequest req)
        {
            string res = null;
            try
            {
                Trace.WriteLine(req.ToString());
                Stream s = new MemoryStream();
                // The file read is <ruta-log>/<today formatted with tipo-log, default
                // yyyyMMdd>/historia.log. Every entry between DateTime.MinValue and MaxValue, with
                // an empty filter, is written as JSON into the memory stream.
                LogReader Lector = new LogReader(Path.Combine(this.rutalog, DateTime.Now.ToString(ConfigurationManager.AppSettings["tipo-log"] ?? "yyyyMMdd"), "historia.log"));
                Lector.Consultar("", DateTime.MinValue, DateTime.MaxValue, "text/json", s);
                // Rewind after writing so the reader starts at the first byte.
                s.Position = 0;
                using (var reader = new StreamReader(s, Encoding.UTF8))
                {
                    res = reader.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // On failure the message is serialized as a JSON string, so the body is still JSON
                // and the status stays 200.
                res = new JavaScriptSerializer().Serialize(e.Message);

            }
            return new HttpResponse(req, true, 200, null,
                    "text/json; charset=utf-8", res, true);
        }

        HttpResponse RequestReceived(HttpRequest req)
        {
            Log.Info("http request", req.ToString());
            // Parameters go into a NameValueCollection for the handler, and the raw body is passed
            // as UTF-8 text, empty when there is none.
            NameValueCollection doc = new NameValueCollection();
            CopiarParametros(req, doc);
            string contenido;

            if (req.Data == null)
                contenido = "";
            else
                contenido = System.Text.Encoding.UTF8.GetString(req.Data);
            string str = WebHelper.AtenderPeticion(doc, contenido, req.ContentType);

            string ContentType = "application/json";
            // The "f" parameter overrides the response content type, e.g. ?f=text/html; otherwise
            // JSON is assumed.
            if (doc["f"] != null)
                ContentType = doc["f"];

            HttpResponse res = new HttpResponse(req, true, 200, null,
                    ContentType, str, true);
            Log.Info("http request", "OK");
            return res;
        }

        /// <summary>
        /// Query values are copied first and urlencoded POST fields afterwards, so a form field
        /// replaces a query value with the same name. A pair without '=' is skipped.
        /// </summary>
        void CopiarParametros(HttpRequest req, NameValueCollection doc)
        {
            foreach (var q in req.QuerystringEntries)
            {
                doc[q.Key] = FixValues(q.Value);
            }
            if (req.Method == "POST")
            {
                string data = req.Data == null ? "" : System.Text.Encoding.UTF8.GetString(req.Data);
                if (req.ContentType == "application/x-www-form-urlencoded")
                {
                    string[] pairs = data.Split('&');
                    foreach (var pair in pairs)
                    {
                        string[] keyvalue = pair.Split('=');
                        if (keyvalue.Length > 1)
                            doc[keyvalue[0]] = FixValues(keyvalue[1]);
                    }
                }

            }

        }
        /// <summary>
        /// Form encoding writes spaces as '+', so '+' becomes a space before percent-decoding:
        /// a+b%21 turns into "a b!".
        /// </summary>
        private string FixValues (string s) {
            return System.Uri.UnescapeDataString(s.Replace ('+',' '));
        }

        void CopiarParametros(HttpRequest req, IDocumento doc)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            foreach (var h in req.Headers)
            {
                headers[h.Key] = h.Value;
            }
            if (headers.Count > 0)
                doc.Campos["__encabezados"] = headers;

            foreach (var q in req.QuerystringEntries)
            {
                doc.Campos[q.Key] = q.Value;
            }
            if (req.Method == "POST")
            {
                string data = req.Data == null ? "" : System.Text.Encoding.UTF8.GetString(req.Data);
                doc.Campos["contenido"] = data;
                if (req.ContentType == "text/json" || req.ContentType == "application/json")
                {
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    var res = ser.Deserialize<Dictionary<string, object>>(data);

                    foreach (var kv in res)
                    {
                        doc.Campos[kv.Key] = kv.Value;
                    }
                }
                if (req.ContentType == "application/x-www-form-urlencoded")
                {
                    string[] pairs = data.Split('&');
                    foreach (var pair in pairs)
                    {
                        string[] keyvalue = pair.Split('=');
                        if (keyvalue.Length > 1)
                            doc.Campos[keyvalue[0]] = System.Uri.UnescapeDataString(keyvalue[1]);
                    }
                }

            }

        }

        HttpResponse GetPublic(HttpRequest req)
        {
            string virtualpath = "/public/";
            // Defaults to ./content when http-folder is not set; relative folders resolve against
            // the working directory.
            string basepath = ConfigurationManager.AppSettings["http-folder"];
            if (basepath == null)
                basepath = "./content";

            return GetContent(req, virtualpath, basepath);
        }


        HttpResponse GetLocal(HttpRequest req)
        {
            string virtualpath = "/local/";
            string basepath = ConfigurationManager.AppSettings["http-local-folder"];
            if (basepath == null)
                basepath = @"../local";

            return GetContent(req, virtualpath, basepath);
        }


        HttpResponse GetContent(HttpRequest req, string virtual_path, string base_path)
        {
            Log.Debug("http request", req.ToString(), "");
            NameValueCollection doc = new NameValueCollection();
            CopiarParametros(req, doc);
            // Maps the URL onto disk by swapping the virtual prefix for the base folder:
            // /public/css/site.css with base ./content becomes ./content/css/site.css.
            string path = req.RawUrlWithoutQuery.Replace(virtual_path, base_path + "/");

            // Besides existing, the file must resolve inside the base folder, so paths that climb
            // out with .. get 404 just like missing files.
            if (!File.Exists(path) || !DentroDeCarpeta(path, base_path))
            {
                return Send404Response(req);
            }
            else
            {
                string contentType = GetContentType(path);
                Log.Info("http request", "Sirviendo " + contentType + " " + path);

                // Any path containing .htm (so .html too) is read as text and filled with the
                // request parameters through Mustache; other files are sent as raw bytes.
                if (path.Contains(".htm"))
                {
                    /*
                     * Damos vuelta en html a los parámetros
                    */

                    string htm = File.ReadAllText(path);
                    string htmo = Mustache.Aplicar(htm, doc);

                    return new HttpResponse(req, true, 200, null,
                        contentType, htmo, true);
                }
                else
                {
                    byte[] data = File.ReadAllBytes(path);

                    return new HttpResponse(req, true, 200, null,
                        contentType, data, true);
                }
            }

        }

        bool DentroDeCarpeta(string path, string base_path)
        {
            try
            {
                // The base becomes a full path ending in exactly one separator, so a sibling such
                // as content2 does not pass as inside content. The comparison ignores case, and
                // any path error counts as outside.
                string basecompleta = Path.GetFullPath(base_path).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(basecompleta, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        string GetContentType(string path)
        {
            if (String.IsNullOrEmpty(path)) return "application/octet-stream";
            // The extension runs from the last period, so site.css gives .css for the MIME lookup;
            // with no period the type is octet-stream.
            int lastPeriod = path.LastIndexOf(".");
            if (lastPeriod >= 0)
            {
                return MimeTypes.GetFromExtension(path.Substring(lastPeriod));
            }
            return "application/octet-stream";

        }


        HttpResponse Send404Response(HttpRequest req)
        {
            return new HttpResponse(req, false, 404, null,
                "text/plain", "Not Found", true);
        }


        public void IniciarWatson()
        {
            string httpport;
            try
            {
                // A missing http-port yields null, which fails TryParse below and falls back to
                // 8777, as does any non-numeric value.
                httpport = ConfigurationManager.AppSettings["http-port"];
            }
            catch (Exception)
            {
                httpport = "8777";
            }
            try
            {
                // Defaults to loopback, so the server listens only locally unless http-ip is set.
                ip = ConfigurationManager.AppSettings["http-ip"];
                if (ip == null)
                    ip = "127.0.0.1";
            }
            catch (Exception)
            {
                ip = "127.0.0.1";

            }
            rutalog = ConfigurationManager.AppSettings["ruta-log"];

            if (!Int32.TryParse(httpport, out port))
                port = 8777;
            Log.Info("http", "Creando servidor para " + ip + ":" + port);

            // GetStatusRoute is the default handler, so requests matching none of the routes below
            // receive the status data. /ejecutar/ accepts GET, POST and PUT, and /public/ and
            // /local/ match by regular expression.
            httpsrv = new Server(ip, port, false, GetStatusRoute, true);
            httpsrv.AddStaticRoute("get", "/hello/", GetHelloRoute);
            httpsrv.AddStaticRoute("get", "/log/", GetLogRoute);
            httpsrv.AddStaticRoute("get", "/estado/", GetStatusRoute);

            httpsrv.AddStaticRoute("get", "/ejecutar/", RequestReceived);
            httpsrv.AddStaticRoute("post", "/ejecutar/", RequestReceived);
            httpsrv.AddStaticRoute("put", "/ejecutar/", RequestReceived);
            httpsrv.AddContentRoute("/content/", true);
            httpsrv.AddStaticRoute("get", "/", GetRoot);
            httpsrv.AddDynamicRoute("get", new System.Text.RegularExpressions.Regex(@"/public/.+$"), GetPublic);
            httpsrv.AddDynamicRoute("get", new System.Text.RegularExpressions.Regex(@"/local/.+$"), GetLocal);

            Log.Info("http", "Servidor HTTP iniciado: " + httpsrv.ToString());
        }

        public void Iniciar()
        {
            Log.Info("http", "Creando servidor http");
            try
            {
                IniciarWatson();
                Log.Info("http", "Servidor creado!");
                estado = EstadoVigilante.Esperando;
            }
            catch (Exception e)
            {
                Log.Error("http", e, "");
                estado = EstadoVigilante.Error;
            }

        }

        /// <summary>
        /// Does the same as Detener.
        /// </summary>
        public void Finalizar()
        {
            if (httpsrv != null)
            {
                httpsrv.Dispose();
                httpsrv = null;
            }
            estado = EstadoVigilante.Detenido;
        }
        public void Detener()
        {
            // Disposing and clearing the reference makes a repeated call harmless and lets Iniciar
            // build a fresh server.
            if (httpsrv != null)
            {
                httpsrv.Dispose();
                httpsrv = null;
            }
            estado = EstadoVigilante.Detenido;
        }

        /// <summary>
        /// Empty: this watcher takes no rule variables, since Supervisor creates it directly from
        /// the rules path.
        /// </summary>
        public void Cargar(Ejecutivo ejecutivo, IDictionary<string, string> variables, string nombreregla)
        {
        }
        public string Nombre => "http";
        public string Descripcion => "Servidor HTTP";
        public EstadoVigilante Estado => estado;
        bool habilitado;
        /// <summary>
        /// Only a stored flag; setting it neither starts nor stops the server.
        /// </summary>
        public bool Habilitado { get =>habilitado; set=>habilitado=value; }
        /// <summary>
        /// Before Iniciar, ip is null and port is 0.
        /// </summary>
        public string Info => "http://" + ip + ":" + port;
    }
}
