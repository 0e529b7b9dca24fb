/*
 * Integration tests for the network and mail obreros. Each test registers a rule with Motor.Regla,
 * runs it with Motor.Ejecutar, and then checks two things: the IRespuesta state and fields, and
 * what the far end actually received. HTTP, SOAP and mensaje-fcm steps talk to an in-process
 * Escucha or to a short-lived python3 or openssl server. The tcp-send steps talk to a TcpListener.
 * Mail, IMAP and SFTP use servers whose files live under D. Several tests bind the same fixed
 * ports (18640, 18641, 18642, 18647), so they only work while they do not run at the same moment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>Obreros de red y correo: HTTP y TCP los levanta cada prueba (puertos 186xx); SMTP, IMAP y SFTP, .ci/servidores-red.sh.</summary>
    public class ObrerosRedTests
    {
        /// <summary>
        /// Root shared with the external servers: the mail sink's buzon, the Maildir, the sftp
        /// tree, the SSH key and the srv.pem/srv.key server certificate are all read from or
        /// written under it.
        /// </summary>
        const string D = "/tmp/belterel-red";

        /// <summary>Servidor HTTP: guarda cada petición ("METODO url", encabezados, cuerpo) y responde con la función dada.</summary>
        sealed class Escucha : IDisposable
        {
            /// <summary>
            /// Bound only to a loopback prefix, so nothing outside the machine reaches these fake
            /// services.
            /// </summary>
            readonly HttpListener l = new HttpListener();
            /// <summary>
            /// Filled by the listener thread and drained by tests through Siguiente, or only
            /// counted to prove how many calls reached the server.
            /// </summary>
            public readonly BlockingCollection<string> Peticiones = new BlockingCollection<string>();
            /// <summary>
            /// Start runs before the constructor returns, so a rule executed right after creation
            /// finds the port already open; the accept loop then runs on a pool thread.
            /// </summary>
            public Escucha(int puerto, Func<string, Tuple<int, string>> responder)
            {
                l.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                l.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        // Dispose closes the listener, which makes GetContext throw and ends the
                        // loop instead of leaving the task blocked.
                        try { c = l.GetContext(); } catch { return; }
                        // The body is read before anything else so the recorded string holds the
                        // full request.
                        string cuerpo = new StreamReader(c.Request.InputStream).ReadToEnd();
                        // For a GET to /items?id=7 the string starts "GET /items?id=7\n", followed
                        // by the header lines as "Name: value" and then the body, which is why
                        // tests use StartsWith for the request line and EndsWith for the body.
                        string p = c.Request.HttpMethod + " " + c.Request.RawUrl + "\n" + c.Request.Headers + cuerpo;
                        // Recorded before the response is written, so once the client has its
                        // answer the request is already in Peticiones; the Count checks depend on
                        // this order.
                        Peticiones.Add(p);
                        var r = responder(p);
                        c.Response.StatusCode = r.Item1;
                        byte[] b = Encoding.UTF8.GetBytes(r.Item2);
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                });
            }
            /// <summary>
            /// Takes requests in arrival order and waits up to 10 s, failing with a message instead
            /// of hanging when the obrero never called.
            /// </summary>
            public string Siguiente() { string p; Assert.True(Peticiones.TryTake(out p, 10000), "no llegó la petición"); return p; }
            public void Dispose() { l.Close(); }
        }

        /// <summary>
        /// Runs openssl and fails the test on any non-zero exit, so a broken certificate setup
        /// shows up here and not as a confusing TLS error later.
        /// </summary>
        static void Openssl(string args)
        {
            var p = Process.Start(new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardError = true });
            // Standard error is drained before WaitForExit so a full pipe cannot stall the child
            // process.
            p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        /// <summary>Certificado de cliente .p12 en el formato que Mono lee (PBE-SHA1-3DES).</summary>
        static string Certificado()
        {
            // A fresh temporary directory holds the key, the PEM certificate and the .p12. Callers
            // reuse c.pem from the same directory as the CA file for servers that must accept this
            // client.
            string t = Motor.Temporal();
            // Self-signed, valid one day, subject CN=cliente; that CN is what the TLS servers echo
            // back and the tests look for.
            Openssl($"req -x509 -newkey rsa:2048 -nodes -keyout {t}/k.pem -out {t}/c.pem -days 1 -subj /CN=cliente");
            // The export password is "clave", which every test passes as clave-certificado.
            Openssl($"pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in {t}/c.pem -inkey {t}/k.pem -out {t}/c.p12 -passout pass:clave");
            return t + "/c.p12";
        }

        /// <summary>
        /// Shorthand for the (status, body) pair that Escucha responders return.
        /// </summary>
        static Tuple<int, string> R(int estado, string cuerpo) => Tuple.Create(estado, cuerpo);

        /// <summary>Corre la prueba contra un servidor HTTP/1.0 de Python (como python3 -m http.server) que responde a GET y POST
        /// "CN del certificado de cliente" (o "-") y el cuerpo; con tls ("cert key ca.pem") exige un certificado de cliente.</summary>
        static void ConPython(int puerto, string tls, Action prueba)
        {
            // The script takes the port and, optionally, cert, key and CA paths. With tls empty
            // only the port is passed, sys.argv has two entries and the server stays plain HTTP.
            string py = Path.Combine(Motor.Temporal(), "srv.py");
            File.WriteAllText(py, "import http.server as h, ssl, sys\nclass H(h.BaseHTTPRequestHandler):\n" +
                "  def do_GET(s): s.responder(b'')\n  def do_POST(s): s.responder(s.rfile.read(int(s.headers['Content-Length'])))\n  def log_message(s, *a): pass\n" +
                "  def responder(s, b):\n    c = s.connection.getpeercert() if len(sys.argv) > 2 else None\n" +
                "    r = (dict(x[0] for x in c['subject'])['commonName'] if c else '-').encode() + b' ' + b\n" +
                "    s.send_response(200); s.send_header('Content-Length', str(len(r))); s.end_headers(); s.wfile.write(r)\n" +
                "x = h.HTTPServer(('127.0.0.1', int(sys.argv[1])), H)\nif len(sys.argv) > 2:\n" +
                "  c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); c.load_cert_chain(sys.argv[2], sys.argv[3]); c.verify_mode = ssl.CERT_REQUIRED\n" +
                "  c.load_verify_locations(sys.argv[4]); x.socket = c.wrap_socket(x.socket, server_side=True)\nx.serve_forever()\n");
            // Runs until Kill in the finally block; the one-second sleep gives python3 time to
            // bind before the test connects.
            var p = Process.Start(new ProcessStartInfo("python3", $"{py} {puerto} {tls}") { UseShellExecute = false });
            try { Thread.Sleep(1000); prueba(); }
            finally { p.Kill(); }
        }

        /// <summary>Tres veces el mismo obrero contra el servidor HTTP/1.0: cada respuesta se cierra, o la tercera espera una conexión libre.</summary>
        static void TresVeces(string paso, string esperado, params object[] campos)
        {
            // Correr registers "red-http10" again on each pass and every pass must return the same
            // contenido. A plain GET to the Python server yields "- ": no client certificate, then
            // a space, then an empty body.
            for (int i = 0; i < 3; i++)
                Assert.Equal(esperado, Motor.Ultima(Correr("red-http10", paso, campos)).Campos["contenido"]);
        }

        /// <summary>
        /// campos are name/value pairs in turn, for example "id", "7".
        /// </summary>
        static IRespuesta Correr(string regla, string pasos, params object[] campos) { Motor.Regla(regla, pasos); return Motor.Ejecutar(regla, campos); }

        /// <summary>El paso termina en Error y su campo error contiene el texto.</summary>
        static void Falla(string pasos, string texto, params object[] campos)
        {
            // Every call reuses the rule name "red-error", so each new pasos text replaces the
            // previous one.
            var r = Correr("red-error", pasos, campos);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains(texto, Motor.Ultima(r).Campos["error"].ToString());
        }

        // ---------- https / rest ----------

        const string PasosHttp =
            "<paso nombre=\"consultar\" obrero=\"{0}\"><url>http://127.0.0.1:18640/items?id={{{{id}}}}</url>" +
            "<encabezados><X-Prueba>uno {{{{id}}}}</X-Prueba><X-Otro>dos</X-Otro></encabezados><campo-salida>lista</campo-salida></paso>" +
            "<paso nombre=\"crear\" obrero=\"{0}\"><url>http://127.0.0.1:18640/items</url><metodo>POST</metodo>" +
            "<tipo-contenido>application/json</tipo-contenido><cuerpo>{{\"id\":\"{{{{id}}}}\"}}</cuerpo><formato-salida>bin</formato-salida></paso>";

        /// <summary>
        /// Expects the two steps of PasosHttp, run with id 7. The first step's answer is read
        /// through r.Anexos[0] and its campo-salida "lista". The second step uses formato-salida
        /// bin, so its contenido is a byte array holding "creado 7".
        /// </summary>
        static void RevisarHttp(Escucha e, IRespuesta r)
        {
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("lista 7", ((IRespuesta)r.Anexos[0]).Campos["lista"]);
            Assert.Equal("creado 7", Encoding.UTF8.GetString((byte[])Motor.Ultima(r).Campos["contenido"]));
            // Taken in this order because the GET step runs before the POST step.
            string get = e.Siguiente(), post = e.Siguiente();
            Assert.StartsWith("GET /items?id=7", get);
            Assert.Contains("X-Prueba: uno 7", get);
            Assert.Contains("X-Otro: dos", get);
            Assert.StartsWith("POST /items", post);
            Assert.Contains("Content-Type: application/json", post);
            // After string.Format the body is {"id":"{{id}}"}; with id 7 the server sees
            // {"id":"7"} at the end of the request.
            Assert.EndsWith("{\"id\":\"7\"}", post);
        }

        /// <summary>
        /// Routes only on the request line prefix, so /otra falls through to 404 "no existe", the
        /// text Falla looks for in the error field.
        /// </summary>
        static Tuple<int, string> ServicioItems(string p) =>
            p.StartsWith("GET /items") ? R(200, "lista 7") : p.StartsWith("POST /items") ? R(201, "creado 7") : R(404, "no existe");

        [Fact]
        public void HttpsConCertificadoDeClienteGetYPost()
        {
            // t is the certificate's directory, whose c.pem serves as the CA list for servers that
            // require this client.
            string p12 = Certificado(), t = Path.GetDirectoryName(p12);
            using (var e = new Escucha(18640, ServicioItems))
            {
                // The https obrero is first pointed at a plain http URL, with the certificate
                // supplied as run fields rather than inside the step.
                RevisarHttp(e, Correr("red-https", string.Format(PasosHttp, "https"), "id", "7", "ruta-certificado", p12, "clave-certificado", "clave"));
            }
            // un servidor TLS que exige el certificado de cliente y lo muestra en su respuesta
            var tls = Process.Start(new ProcessStartInfo("openssl", $"s_server -accept 18646 -cert {D}/srv.pem -key {D}/srv.key -Verify 1 -CAfile {t}/c.pem -www")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                // Gives s_server time to start listening before the request is made.
                Thread.Sleep(1000);
                // exigir-cert is set to no here; the server presents the certificate from D, not
                // one issued for this client.
                var r = Correr("red-https-tls", "<paso nombre=\"p\" obrero=\"https\"><url>https://127.0.0.1:18646/</url><exigir-cert>no</exigir-cert></paso>", "ruta-certificado", p12, "clave-certificado", "clave");
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                // With -www, s_server answers with a status page that describes the client
                // certificate it received, so both texts only appear if the .p12 was sent.
                Assert.Contains("Client certificate", Motor.Ultima(r).Campos["contenido"].ToString());
                Assert.Contains("CN=cliente", Motor.Ultima(r).Campos["contenido"].ToString());
            }
            finally { tls.Kill(); }
            // The empty tls argument keeps this Python server on plain HTTP; the three runs check
            // that repeated https calls keep working against an HTTP/1.0 server.
            ConPython(18647, "", () => TresVeces("<paso nombre=\"p\" obrero=\"https\"><url>http://127.0.0.1:18647/</url></paso>", "- ", "ruta-certificado", p12, "clave-certificado", "clave"));
            // un POST con cuerpo también lleva el certificado a un servidor que lo exige
            ConPython(18648, $"{D}/srv.pem {D}/srv.key {t}/c.pem", () => Assert.Equal("cliente hola 7", Motor.Ultima(Correr("red-https-post",
                "<paso nombre=\"p\" obrero=\"https\"><url>https://127.0.0.1:18648/</url><metodo>POST</metodo><cuerpo>hola {{id}}</cuerpo><exigir-cert>no</exigir-cert></paso>",
                "id", "7", "ruta-certificado", p12, "clave-certificado", "clave")).Campos["contenido"]));
        }

        [Fact]
        public void RestGetYPostSinCertificado()
        {
            using (var e = new Escucha(18640, ServicioItems))
            {
                // Same two steps and checks as the https test, but without any certificate fields.
                RevisarHttp(e, Correr("red-rest", string.Format(PasosHttp, "rest"), "id", "7"));
            }
            // No campos are passed, so this rest step carries no certificate, and the server still
            // answers "- ".
            ConPython(18647, "", () => TresVeces("<paso nombre=\"p\" obrero=\"rest\"><url>http://127.0.0.1:18647/</url></paso>", "- "));
        }

        [Fact]
        public void HttpErrorExigirOkYCertificadoFaltante()
        {
            using (var e = new Escucha(18640, ServicioItems))
            {
                foreach (var obrero in new[] { "rest", "https" })
                {
                    // For https a new certificate is written into the step itself, because this
                    // Falla call passes no run fields.
                    string cert = obrero == "https" ? "<ruta-certificado>" + Certificado() + "</ruta-certificado><clave-certificado>clave</clave-certificado>" : "";
                    // /otra gets a 404 from ServicioItems, and the error must carry the body "no
                    // existe".
                    Falla($"<paso nombre=\"p\" obrero=\"{obrero}\"><url>http://127.0.0.1:18640/otra</url>{cert}</paso>", "no existe");
                    // The same 404 completes once exigir-ok is no.
                    Assert.Equal(EstadoRespuesta.Completada, Correr("red-http-404", $"<paso nombre=\"p\" obrero=\"{obrero}\"><url>http://127.0.0.1:18640/otra</url><exigir-ok>no</exigir-ok>{cert}</paso>").Estado);
                }
                // https exige un certificado de cliente
                Assert.Equal(EstadoRespuesta.Error, Correr("red-https-sincert", "<paso nombre=\"p\" obrero=\"https\"><url>http://127.0.0.1:18640/items</url></paso>").Estado);
                // Two obreros times two requests each gives 4, so the https run without a
                // certificate ended in Error without reaching the server.
                Assert.Equal(4, e.Peticiones.Count);
            }
        }

        // ---------- soap / soap-wsse ----------

        static Tuple<int, string> ServicioSoap(string p) => p.Contains("<falla/>")
            ? R(500, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault><faultcode>s:Client</faultcode>" +
                "<faultstring>Cliente desconocido</faultstring></s:Fault></s:Body></s:Envelope>")
            : R(200, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><ok>" +
                p.Split(new[] { "<nombre>" }, StringSplitOptions.None).Length + "</ok></s:Body></s:Envelope>");

        /// <summary>
        /// The template text is a plain string, so the section tags reach the file exactly as
        /// written: {{#clientes}} repeats one nombre element per list item, and {{#falla}} adds
        /// &lt;falla/&gt; only when a falla field is set.
        /// </summary>
        static string PlantillaSoap()
        {
            string t = Path.Combine(Motor.Temporal(), "consulta.xml");
            File.WriteAllText(t, "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><Consulta>" +
                "{{#clientes}}<nombre>{{.}}</nombre>{{/clientes}}{{#falla}}<falla/>{{/falla}}</Consulta></s:Body></s:Envelope>");
            return t;
        }

        [Fact]
        public void SoapYSoapWsseEnvianLaPlantillaConVariosClientes()
        {
            // One template file and one certificate serve both steps.
            string plantilla = PlantillaSoap(), p12 = Certificado();
            using (var e = new Escucha(18641, ServicioSoap))
            {
                string pasos =
                    $"<paso nombre=\"a\" obrero=\"soap\"><plantilla>{plantilla}</plantilla><url>http://127.0.0.1:18641/svc</url>" +
                    "<action>urn:Consultar</action><campo-salida>resultado</campo-salida></paso>" +
                    $"<paso nombre=\"b\" obrero=\"soap-wsse\"><plantilla>{plantilla}</plantilla><url>http://127.0.0.1:18641/svc</url>" +
                    $"<action>urn:Consultar</action><ruta-certificado>{p12}</ruta-certificado><clave-certificado>clave</clave-certificado></paso>";
                Motor.Regla("red-soap", pasos);
                // With two names the template emits two nombre elements. ServicioSoap splits on
                // "<nombre>" and gets 3 parts, which is why both steps expect <ok>3</ok>.
                var r = Motor.Ejecutar("red-soap", "clientes", new List<object> { "Ana", "Luis" });
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                Assert.Contains("<ok>3</ok>", ((IRespuesta)r.Anexos[0]).Campos["resultado"].ToString());
                Assert.Contains("<ok>3</ok>", Motor.Ultima(r).Campos["contenido"].ToString());
                // Only the first request, from the plain soap step, is inspected.
                string p = e.Siguiente();
                Assert.Contains("SOAPAction: urn:Consultar", p);
                Assert.Contains("<nombre>Ana</nombre><nombre>Luis</nombre>", p);
                // soap y soap-wsse, tres veces cada uno contra el servidor HTTP/1.0
                Motor.Regla("red-soap-10", pasos.Replace("18641", "18647"));
                // Against the Python server the reply is not a SOAP envelope, so only the
                // Completada state of each run is checked.
                ConPython(18647, "", () => { for (int i = 0; i < 3; i++) Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("red-soap-10", "clientes", new List<object> { "Ana" }).Estado); });
            }
        }

        [Fact]
        public void SoapFallaDaErrorConFaultstringYFaltanParametros()
        {
            // Each test builds its own template and certificate, so nothing is shared with the
            // other SOAP test.
            string plantilla = PlantillaSoap(), p12 = Certificado();
            using (var e = new Escucha(18641, ServicioSoap))
            {
                foreach (string paso in new[] { "<paso nombre=\"p\" obrero=\"soap\">", $"<paso nombre=\"p\" obrero=\"soap-wsse\"><ruta-certificado>{p12}</ruta-certificado><clave-certificado>clave</clave-certificado>" })
                {
                    // Setting falla to "si" adds <falla/> to the request, so ServicioSoap answers
                    // 500 with a fault envelope.
                    var r = Correr("red-soap-falla", paso + $"<plantilla>{plantilla}</plantilla><url>http://127.0.0.1:18641/svc</url></paso>", "falla", "si");
                    Assert.Equal(EstadoRespuesta.Error, r.Estado);
                    // The error field holds only the faultstring text, while contenido keeps the
                    // whole fault body.
                    Assert.Equal("Cliente desconocido", Motor.Ultima(r).Campos["error"]);
                    Assert.Contains("faultstring", Motor.Ultima(r).Campos["contenido"].ToString());
                }
                // No url is given, so the step fails.
                Assert.Equal(EstadoRespuesta.Error, Correr("red-soap-sinurl", $"<paso nombre=\"p\" obrero=\"soap\"><plantilla>{plantilla}</plantilla></paso>").Estado);
                Motor.Regla("red-soapwsse-sincert", $"<paso nombre=\"p\" obrero=\"soap-wsse\"><plantilla>{plantilla}</plantilla><url>http://127.0.0.1:18641/svc</url></paso>");
                // The soap-wsse step without certificate fields must name the certificate in its
                // errors.
                Assert.Contains("certificado", Motor.Ultima(Motor.Ejecutar("red-soapwsse-sincert")).Errores);
                // Only the two fault runs reached the server; the run without url and the run
                // without certificate made no request.
                Assert.Equal(2, e.Peticiones.Count);
            }
        }

        // ---------- mensaje-fcm ----------

        [Fact]
        public void MensajeFcmAVariosDispositivosYAUnTema()
        {
            // Answers 200 only when the request contains key=servidor1, so a missing or wrong
            // server key is visible as a 401.
            using (var e = new Escucha(18642, p => p.Contains("key=servidor1") ? R(200, "{\"success\":2}") : R(401, "clave invalida")))
            {
                // Step a lists two tokens separated by a comma and fills titulo and cuerpo from
                // run fields. Step b targets a topic and stores its answer in campo-salida fcm.
                Motor.Regla("red-fcm",
                    "<paso nombre=\"a\" obrero=\"mensaje-fcm\"><url>http://127.0.0.1:18642/fcm/send</url><clave-servidor>servidor1</clave-servidor>" +
                    "<token>tk1,tk2</token><titulo>Pedido {{pedido}}</titulo><cuerpo>Listo para {{cliente}}</cuerpo></paso>" +
                    "<paso nombre=\"b\" obrero=\"mensaje-fcm\"><url>http://127.0.0.1:18642/fcm/send</url><clave-servidor>servidor1</clave-servidor>" +
                    "<tema>ofertas</tema><titulo>Oferta</titulo><campo-salida>fcm</campo-salida></paso>");
                var r = Motor.Ejecutar("red-fcm", "pedido", "42", "cliente", "Ana");
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                Assert.Equal("{\"success\":2}", ((IRespuesta)r.Anexos[0]).Campos["contenido"]);
                Assert.Equal("{\"success\":2}", Motor.Ultima(r).Campos["fcm"]);
                // Spaces, carriage returns and line feeds are removed from the first request so
                // the checks do not depend on JSON or header spacing; the second request only
                // needs its spaces removed.
                string a = e.Siguiente().Replace(" ", "").Replace("\r", "").Replace("\n", ""), b = e.Siguiente().Replace(" ", "");
                Assert.Contains("Authorization:key=servidor1", a);
                Assert.Contains("\"registration_ids\":[\"tk1\",\"tk2\"]", a);
                // With pedido 42 and cliente Ana the title is "Pedido 42" and the body "Listo para
                // Ana", compared here with their spaces removed.
                Assert.Contains("\"notification\":{\"title\":\"Pedido42\",\"body\":\"ListoparaAna\"}", a);
                Assert.Contains("\"to\":\"/topics/ofertas\"", b);
            }
        }

        [Fact]
        public void MensajeFcmErrores()
        {
            // Every request gets 401, so a step that passes its own checks fails with the server's
            // body.
            using (var e = new Escucha(18642, p => R(401, "clave invalida")))
            {
                const string P = "<paso nombre=\"p\" obrero=\"mensaje-fcm\"><url>http://127.0.0.1:18642/fcm/send</url>";
                // The server key is missing.
                Falla(P + "<token>tk1</token></paso>", "clave-servidor");
                // There is neither a token nor a topic.
                Falla(P + "<clave-servidor>x</clave-servidor></paso>", "token o un tema");
                // Both are present, so the request is sent and the 401 body "clave invalida"
                // becomes the error.
                Falla(P + "<clave-servidor>x</clave-servidor><token>tk1</token></paso>", "clave invalida");
            }
        }

        // ---------- enviar-correo / enviar-correo-seguro ----------

        static string[] Buzon(string marca)
        {
            // Polls the mail sink's folder up to 50 times, 200 ms apart, about 10 s in all.
            // Matching is done by the unique marca so messages from other runs are ignored.
            for (int i = 0; i < 50; i++)
            {
                var m = Directory.GetFiles(D + "/buzon").Select(File.ReadAllText).Where(t => t.Contains(marca)).ToArray();
                if (m.Length > 0) return m;
                Thread.Sleep(200);
            }
            // An empty array on timeout makes the callers' Single fail.
            return new string[0];
        }

        /// <summary>
        /// Only the first line is interpolated, so {{marca}} stays a template tag for the engine.
        /// extra supplies the port, the body and any other settings before the step is closed.
        /// </summary>
        static string PasoCorreo(string obrero, string extra) =>
            $"<paso nombre=\"enviar\" obrero=\"{obrero}\"><servidor>127.0.0.1</servidor><de>belterel@example.com</de>" +
            "<para>ana@example.com,luis@example.com</para><cc>jefe@example.com</cc><asunto>Factura {{marca}}</asunto>" +
            "<adjuntar-campo>xml</adjuntar-campo><tipo-adjunto>text/xml</tipo-adjunto><nombre-adjunto>factura.xml</nombre-adjunto>" + extra + "</paso>";

        [Fact]
        public void EnviarCorreoConPlantillaYAdjuntosAVariosDestinatarios()
        {
            // A fresh GUID in the subject and body lets Buzon find this message among all the
            // others in the sink.
            string t = Motor.Temporal(), marca = Guid.NewGuid().ToString("N");
            File.WriteAllText(t + "/cuerpo.html", "<p>Hola {{cliente}}, factura {{marca}}</p>");
            File.WriteAllText(t + "/a.txt", "anexo uno");
            File.WriteAllText(t + "/b.txt", "anexo dos");
            Motor.Regla("red-correo", PasoCorreo("enviar-correo",
                $"<puerto>18625</puerto><archivo-cuerpo>{t}/cuerpo.html</archivo-cuerpo><adjuntar-archivos>{t}/a.txt,{t}/b.txt,{t}/no.txt</adjuntar-archivos>"));
            var r = Motor.Ejecutar("red-correo", "marca", marca, "cliente", "Ana", "xml", "<f>1</f>");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            string m = Buzon(marca).Single();
            // The X-Para line lists the para addresses first, then the cc address, in the order
            // given.
            Assert.StartsWith("X-Para: ana@example.com,luis@example.com,jefe@example.com", m);
            Assert.Contains("Subject: Factura " + marca, m);
            // The body comes from the template file with cliente filled in. The attachments are
            // the two files plus the xml field, sent under the name factura.xml.
            foreach (string s in new[] { "Hola Ana", "a.txt", "b.txt", "factura.xml" }) Assert.Contains(s, m);
            Assert.DoesNotContain("no.txt", m);
        }

        [Fact]
        public void EnviarCorreoSeguroConStartTlsYClave()
        {
            // Same setup as the plain test, but port 18626 is the sink that requires STARTTLS and
            // login.
            string t = Motor.Temporal(), marca = Guid.NewGuid().ToString("N");
            File.WriteAllText(t + "/a.txt", "anexo uno");
            File.WriteAllText(t + "/b.txt", "anexo dos");
            Motor.Regla("red-correo-seguro", PasoCorreo("enviar-correo-seguro",
                $"<puerto>18626</puerto><ssl>true</ssl><validcert>false</validcert><usuario>belterel@localhost</usuario><clave>clave</clave>" +
                $"<cuerpo>Hola {{{{cliente}}}}</cuerpo><adjuntar-archivos>{t}/a.txt,{t}/b.txt</adjuntar-archivos>"));
            var r = Motor.Ejecutar("red-correo-seguro", "marca", marca, "cliente", "Luis", "xml", "<f>2</f>");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            string m = Buzon(marca).Single();
            Assert.StartsWith("X-Para: ana@example.com,luis@example.com,jefe@example.com", m);
            // ESMTPSA in the Received header marks a session that was both encrypted and
            // authenticated.
            Assert.Contains("with ESMTPSA", m);
            foreach (string s in new[] { "Hola Luis", "a.txt", "b.txt", "factura.xml" }) Assert.Contains(s, m);

            // Sin usuario no se autentica: el sumidero, sin AUTH, recibe el correo.
            string otra = Guid.NewGuid().ToString("N");
            // Registers the same rule name again, now pointing at the plain sink on 18625.
            Motor.Regla("red-correo-seguro", PasoCorreo("enviar-correo-seguro", "<puerto>18625</puerto>"));
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("red-correo-seguro", "marca", otra, "xml", "<f>3</f>").Estado);
            Assert.Single(Buzon(otra));
        }

        [Fact]
        public void CorreoErrores()
        {
            // S points at the authenticating sink on 18626, and M is the minimal sender, recipient
            // and subject.
            const string S = "<servidor>127.0.0.1</servidor><puerto>18626</puerto><ssl>true</ssl><usuario>belterel@localhost</usuario>",
                M = "<de>a@example.com</de><para>b@example.com</para><asunto>x</asunto>";
            var casos = new[]
            {
                Tuple.Create("enviar-correo", "<servidor>127.0.0.1</servidor><puerto>18625</puerto><de>a@example.com</de><asunto>x</asunto>", "'para'"),
                Tuple.Create("enviar-correo", "<servidor>127.0.0.1</servidor><puerto>18625</puerto><adjuntar-campo>xml</adjuntar-campo>" + M, "'tipo-adjunto'"),
                Tuple.Create("enviar-correo-seguro", "<puerto>18626</puerto>" + M, "'servidor'"),
                Tuple.Create("enviar-correo-seguro", S + "<validcert>false</validcert><clave>mala</clave>" + M, "uthentication"),
                // sin validcert=false no se acepta el certificado propio del servidor
                Tuple.Create("enviar-correo-seguro", S + "<clave>clave</clave>" + M, "SSL"),
                // ssl sin usuario: el sumidero no ofrece STARTTLS y el correo no sale en claro
                Tuple.Create("enviar-correo", "<servidor>127.0.0.1</servidor><puerto>18625</puerto><ssl>true</ssl>" + M, "secure"),
            };
            // Falla reuses the rule name "red-error" for every case.
            foreach (var c in casos) Falla($"<paso nombre=\"p\" obrero=\"{c.Item1}\">{c.Item2}</paso>", c.Item3);
        }

        // ---------- imap ----------

        static void Entregar(string asunto, params string[] adjuntos)
        {
            // A multipart/mixed message with boundary XX: a plain text part, then one base64 part
            // per attachment whose content is "dato " plus the file name.
            var m = new StringBuilder($"From: Ana <ana@example.com>\r\nTo: belterel@localhost\r\nSubject: {asunto}\r\nMIME-Version: 1.0\r\n" +
                "Content-Type: multipart/mixed; boundary=\"XX\"\r\n\r\n--XX\r\nContent-Type: text/plain\r\n\r\nVer adjuntos\r\n");
            foreach (string a in adjuntos)
                m.Append($"--XX\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"{a}\"\r\n" +
                    "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes("dato " + a)) + "\r\n");
            m.Append("--XX--\r\n");
            // Written straight into new/ of user belterel's Maildir under D, with a GUID file name
            // so deliveries never collide.
            File.WriteAllText($"{D}/correo/belterel/Maildir/new/{Guid.NewGuid():N}.local", m.ToString());
        }

        [Fact]
        public void ImapTraeLosMensajesFiltradosPorAsuntoConSusAdjuntos()
        {
            string marca = Guid.NewGuid().ToString("N");
            // Two messages carry the marca in their subject, and a third does not, so it must be
            // filtered out.
            Entregar("Factura " + marca + " uno", "f1.pdf", "f1.xml");
            Entregar("Factura " + marca + " dos", "f2.xml");
            Entregar("Otro asunto", "otro.xml");
            // The subject filter is the marca, and the attachment filter is the regex \.xml$,
            // which drops f1.pdf.
            Motor.Regla("red-imap", "<paso nombre=\"leer\" obrero=\"imap\"><servidor>localhost</servidor><puerto>18627</puerto>" +
                "<usuario>belterel@localhost</usuario><clave>clave</clave><archivo>x</archivo><filtro-asunto>{{marca}}</filtro-asunto>" +
                "<filtro-adjuntos>\\.xml$</filtro-adjuntos></paso>");
            var r = Motor.Ejecutar("red-imap", "marca", marca);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // One response per matching attachment. Sorting by subject puts "... dos" before "...
            // uno", so m[0] is f2.xml and m[1] is f1.xml.
            var m = Motor.Ultima(r).Anexos.Cast<IRespuesta>().OrderBy(a => a.Campos["asunto"].ToString()).ToList();
            // Only f1.xml and f2.xml pass both filters, giving two responses.
            Assert.Equal(2, m.Count);
            Assert.Equal("Factura " + marca + " dos", m[0].Campos["asunto"]);
            Assert.Equal("dato f2.xml", Encoding.UTF8.GetString((byte[])m[0].Campos["contenido"]));
            Assert.Equal("dato f1.xml", Encoding.UTF8.GetString((byte[])m[1].Campos["contenido"]));
            Assert.Contains("ana@example.com", m[1].Campos["remitente"].ToString());

            // Varios adjuntos que cumplen el filtro: una respuesta por adjunto, cada una con su nombre y su contenido.
            string otra = Guid.NewGuid().ToString("N");
            // g1.xml and g2.xml match the filter and g3.pdf does not, so two responses are
            // expected, in the order they appear in the message.
            Entregar("Factura " + otra, "g1.xml", "g2.xml", "g3.pdf");
            var g = Motor.Ultima(Motor.Ejecutar("red-imap", "marca", otra)).Anexos.Cast<IRespuesta>();
            Assert.Equal(new[] { "g1.xml=dato g1.xml", "g2.xml=dato g2.xml" }, g.Select(a => a.Campos["archivo"] + "=" + Encoding.UTF8.GetString((byte[])a.Campos["contenido"])));
        }

        [Fact]
        public void ImapErrores()
        {
            // sin usuario, y con una clave errada
            foreach (string datos in new[] { "<clave>clave</clave>", "<usuario>belterel@localhost</usuario><clave>mala</clave>" })
            {
                // archivo and filtro-asunto are present so the run can only fail on the
                // credentials.
                Motor.Regla("red-imap-error", "<paso nombre=\"leer\" obrero=\"imap\"><servidor>localhost</servidor><puerto>18627</puerto>" +
                    "<archivo>x</archivo><filtro-asunto>x</filtro-asunto>" + datos + "</paso>");
                Assert.Equal(EstadoRespuesta.Error, Motor.Ejecutar("red-imap-error").Estado);
            }
        }

        // ---------- tcp-send ----------

        [Fact]
        public void TcpSendEnviaVariosMensajes()
        {
            // Written by the server task and read only after servidor.Wait, so the assertions see
            // every message.
            var recibidos = new List<string>();
            var l = new TcpListener(IPAddress.Loopback, 18643);
            l.Start();
            var servidor = Task.Run(() =>
            {
                // Accepts exactly two connections, one per step. Each gets a single Read of up to
                // 1024 bytes and the reply "ok".
                for (int i = 0; i < 2; i++)
                    using (var c = l.AcceptTcpClient())
                    {
                        var b = new byte[1024];
                        int n = c.GetStream().Read(b, 0, b.Length);
                        recibidos.Add(Encoding.ASCII.GetString(b, 0, n));
                        c.GetStream().Write(Encoding.ASCII.GetBytes("ok"), 0, 2);
                    }
            });
            try
            {
                // Step a builds its body from a template. Step b sets the port through port
                // instead of puerto, and takes its body from the trama field through
                // campo-entrada.
                Motor.Regla("red-tcp", "<paso nombre=\"a\" obrero=\"tcp-send\"><host>127.0.0.1</host><puerto>18643</puerto><cuerpo>pedido {{id}}</cuerpo></paso>" +
                    "<paso nombre=\"b\" obrero=\"tcp-send\"><host>127.0.0.1</host><port>18643</port><campo-entrada>trama</campo-entrada></paso>");
                var r = Motor.Ejecutar("red-tcp", "id", "5", "trama", "STX|5|ETX");
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                // Both connections must have been served within 10 s before the list is compared.
                Assert.True(servidor.Wait(10000));
                // The list follows connection order, matching the order of the steps.
                Assert.Equal(new[] { "pedido 5", "STX|5|ETX" }, recibidos);
            }
            finally { l.Stop(); }
        }

        [Fact]
        public void TcpSendFaltanHostOCuerpoONoHayQuienEscuche()
        {
            // The host is missing.
            Falla("<paso nombre=\"p\" obrero=\"tcp-send\"><puerto>18643</puerto><cuerpo>x</cuerpo></paso>", "Falta el parámetro host");
            // The body is missing.
            Falla("<paso nombre=\"p\" obrero=\"tcp-send\"><host>127.0.0.1</host><puerto>18643</puerto></paso>", "Falta el parámetro cuerpo");
            // nadie escucha en el puerto
            Falla("<paso nombre=\"p\" obrero=\"tcp-send\"><host>127.0.0.1</host><puerto>18649</puerto><cuerpo>x</cuerpo></paso>", "refused");
        }

        // ---------- sftp-download ----------

        const string PasoSftp = "<paso nombre=\"bajar\" obrero=\"sftp-download\"><servidor>127.0.0.1</servidor><puerto>18622</puerto>" +
            "<usuario>belterel</usuario><ruta-llave>" + D + "/llave/llave</ruta-llave>";

        [Fact]
        public void SftpDownloadBajaLosArchivosQueCumplenElFiltro()
        {
            // A unique remote folder under D's sftp tree, which the SFTP server on 18622 exposes,
            // keeps runs from sharing files.
            string remota = D + "/sftp/" + Guid.NewGuid().ToString("N"), local = Motor.Temporal();
            Directory.CreateDirectory(remota);
            foreach (string n in new[] { "a.txt", "b.txt", "c.log" }) File.WriteAllText(Path.Combine(remota, n), "dato " + n);
            // PasoSftp is left open so each use can add its folders and close the step. Here both
            // folders are template tags filled from run fields.
            var r = Correr("red-sftp", PasoSftp + "<carpeta-remota>{{remota}}</carpeta-remota><carpeta>{{local}}</carpeta><filtro>*.txt</filtro></paso>", "remota", remota, "local", local);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // c.log is dropped by *.txt. Each downloaded file has a response whose archivo field
            // is its name.
            Assert.Equal(new[] { "a.txt", "b.txt" }, Motor.Ultima(r).Anexos.Cast<IRespuesta>().Select(a => a.Campos["archivo"].ToString()).OrderBy(n => n));
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(local).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("dato b.txt", File.ReadAllText(Path.Combine(local, "b.txt")));
        }

        [Fact]
        public void SftpDownloadSinArchivosYErrores()
        {
            string remota = D + "/sftp/" + Guid.NewGuid().ToString("N"), local = Motor.Temporal();
            Directory.CreateDirectory(remota);
            // An empty remote folder gives Inoperante instead of Completada or Error.
            Assert.Equal(EstadoRespuesta.Inoperante, Correr("red-sftp-vacia", PasoSftp + $"<carpeta-remota>{remota}</carpeta-remota><carpeta>{local}</carpeta></paso>").Estado);
            // The local folder is missing.
            Falla(PasoSftp + $"<carpeta-remota>{remota}</carpeta-remota></paso>", "Falta el parámetro carpeta");
            // The remote folder does not exist, so the SFTP server's error reaches the error
            // field.
            Falla(PasoSftp + $"<carpeta-remota>{remota}/no</carpeta-remota><carpeta>{local}</carpeta></paso>", "No such file");
            // This step is built without PasoSftp, so it has no ruta-llave, and the error must
            // mention the private key.
            Falla($"<paso nombre=\"bajar\" obrero=\"sftp-download\"><servidor>127.0.0.1</servidor><puerto>18622</puerto><usuario>belterel</usuario><carpeta>{local}</carpeta></paso>", "llave privada");
        }

        // ---------- Campanero ----------

        [Fact]
        public void CampaneroAlertaPorSmsALosDestinosConfigurados()
        {
            // notificacion-medio y notificacion-destino vienen del App.config de las pruebas
            string ini = Path.GetFullPath(Path.Combine("..", "config", "notificar-error.ini"));
            // The config folder may not exist relative to the test directory, so it is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // The SMS URL template carries numero and mensaje tags. Campanero fills them per
            // destination, and the space in the message arrives as %20.
            File.WriteAllText(ini, "cfg-sms=http://127.0.0.1:18644/sms?numero={{numero}}&texto={{mensaje}}\n");
            try
            {
                using (var e = new Escucha(18644, p => R(200, "ok")))
                {
                    // Two destinations are expected. Their requests may come in either order, so
                    // only the request lines are kept and sorted before comparing.
                    Campanero.Alertar("log", "Disco casi lleno", null);
                    var urls = new[] { e.Siguiente(), e.Siguiente() }.Select(p => p.Split('\n')[0]).OrderBy(u => u);
                    Assert.Equal(new[] { "GET /sms?numero=3001112233&texto=Disco%20casi%20lleno", "GET /sms?numero=3004445566&texto=Disco%20casi%20lleno" }, urls);
                }
            }
            finally
            {
                // The ini file is deleted even when an assertion fails, so it does not affect
                // later runs.
                File.Delete(ini);
            }
        }
    }
}
