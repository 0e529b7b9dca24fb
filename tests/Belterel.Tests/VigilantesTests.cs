/*
 * Runs each watcher type the way the program does. Supervisar writes rules as .rx files into a
 * fresh folder, starts a Supervisor over it, runs the test body, and always stops the supervisor
 * afterwards. Rules usually end with the Guardar steps, so a test waits with Esperar for the
 * output file and compares its text. Conversar acts as a TCP client, and Log reads a watcher's log
 * file for the day. Several tests switch Supervisor.Ejecutando off and on to check that a watcher
 * resumes. The queue tests need MSMQ, the local Azure Storage emulator and an SQS-compatible
 * service running on this machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Amazon;
using Amazon.SQS;
using Amazon.SQS.Model;
using Belterel.Vigilantes;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Cada vigilante como lo pone a trabajar el programa: reglas en una carpeta, Supervisor, el evento y el resultado de la regla.
    /// </summary>
    public class VigilantesTests
    {
        /// <summary>
        /// Base address for the HTTP tests; it must match the port that the loaded configuration
        /// gives the HTTP watcher.
        /// </summary>
        const string Http = "http://127.0.0.1:8791";

        /// <summary>Escribe las reglas (nombre, evento, pasos) en una carpeta nueva y corre un Supervisor sobre ella.</summary>
        static void Supervisar(Action<Supervisor> accion, params string[] reglas)
        {
            Motor.Reclutar();
            Assert.NotNull(Motor.RutaReglas); // también recarga los appSettings (http-port 8791, ruta-log, ruta-config) si el dominio los perdió
            string carpeta = Motor.Temporal();
            // reglas holds triples of rule name, inner evento XML and inner secuencia XML, and
            // each triple becomes one namespaced .rx file. An empty evento is used for rules the
            // tests call directly through Ejecutivo.ProcesarSolicitud.
            for (int i = 0; i < reglas.Length; i += 3)
                File.WriteAllText(Path.Combine(carpeta, reglas[i] + ".rx"), "<regla xmlns=\"http://esquemas.example/schema/belterel.xsd\"><evento>" +
                    reglas[i + 1] + "</evento><secuencia>" + reglas[i + 2] + "</secuencia></regla>");
            var supervisor = new Supervisor(carpeta);
            supervisor.Iniciar();
            // The finally stops the supervisor even when an assertion throws, so its watchers do
            // not keep running into the next test.
            try { accion(supervisor); }
            finally { supervisor.Detener(); }
        }

        /// <summary>Pasos que guardan el texto (plantilla sobre los campos de la solicitud) en el archivo.</summary>
        static string Guardar(string archivo, string texto) =>
            "<paso nombre=\"texto\" obrero=\"definir-variables\"><texto>" + texto + "</texto></paso>" +
            "<paso nombre=\"guardar\" obrero=\"guardar-archivo\"><campo>texto</campo><ruta>" + archivo + "</ruta></paso>";

        /// <summary>
        /// Polls every 100 ms for up to the given seconds; the default of 20 gives 200 tries. A
        /// read that throws IOException while the writer still holds the file is retried. A leading
        /// BOM is removed, and null means the file never appeared.
        /// </summary>
        static string Esperar(string archivo, int segundos = 20)
        {
            for (int i = 0; i < segundos * 10; i++, Thread.Sleep(100))
                try { if (File.Exists(archivo)) return File.ReadAllText(archivo).TrimStart('\uFEFF'); } catch (IOException) { }
            return null;
        }

        /// <summary>
        /// Reads the named log from the folder for today's date in yyyyMMdd form, under log in the
        /// working directory.
        /// </summary>
        static string Log(string nombre) => File.ReadAllText(Path.Combine("log", DateTime.Now.ToString("yyyyMMdd"), nombre + ".log"));

        /// <summary>
        /// Connects with up to 50 attempts 100 ms apart, writes envio, and writes resto after a
        /// pause if one is given. It then reads one byte at a time until the text holds lineas
        /// newlines or the server closes. For lineas 1 it stops right after the first newline,
        /// because Split then yields 2 parts.
        /// </summary>
        static string Conversar(int puerto, string envio, int lineas = 1, string resto = null)
        {
            var cliente = new TcpClient();
            for (int i = 0; i < 50 && !cliente.Connected; i++) // el vigilante abre el puerto en su propio hilo
                try { cliente.Connect("127.0.0.1", puerto); } catch (SocketException) { Thread.Sleep(100); }
            using (cliente)
            {
                var flujo = cliente.GetStream();
                flujo.ReadTimeout = 20000;
                byte[] datos = Encoding.UTF8.GetBytes(envio);
                flujo.Write(datos, 0, datos.Length);
                if (resto != null) { Thread.Sleep(200); datos = Encoding.UTF8.GetBytes(resto); flujo.Write(datos, 0, datos.Length); } // un mensaje en dos segmentos
                var leido = new MemoryStream();
                byte[] b = new byte[1];
                while (Encoding.UTF8.GetString(leido.ToArray()).Split('\n').Length <= lineas && flujo.Read(b, 0, 1) > 0) leido.WriteByte(b[0]);
                return Encoding.UTF8.GetString(leido.ToArray());
            }
        }

        [Fact]
        public void InicioCorreLaReglaUnaVezAlIniciar()
        {
            string salida = Path.Combine(Motor.Temporal(), "inicio.txt");
            Supervisar(s =>
            {
                // The first step writes the word inicio followed by the rule name, which shows the
                // rule ran with its own name in the regla field.
                Assert.Equal("inicio vigilantes-inicio", Esperar(salida));
                Assert.Equal("vigilantes-inicio", Esperar(salida + ".c1"));
                // The half-second pause gives the second contingency time to run before the check
                // that it did not.
                Thread.Sleep(500);
                Assert.False(File.Exists(salida + ".c2")); // una contingencia sin continuar termina el flujo
                // Info must carry an entry that begins with the watcher type and an opening
                // parenthesis.
                Assert.Contains("inicio (", s.Info);
            }, "vigilantes-inicio", "<tipo>inicio</tipo>", Guardar(salida, "inicio {{regla}}") +
               "<paso nombre=\"falla\" obrero=\"leer-archivo\"><ruta>/no/existe</ruta></paso>" +
               "<contingencia nombre=\"c1\" obrero=\"guardar-archivo\"><campo>regla</campo><ruta>" + salida + ".c1</ruta></contingencia>" +
               "<contingencia nombre=\"c2\" obrero=\"guardar-archivo\"><campo>regla</campo><ruta>" + salida + ".c2</ruta></contingencia>");
        }

        [Fact]
        public void RelojCorreLaReglaCadaIntervalo()
        {
            string carpeta = Motor.Temporal();
            Supervisar(s =>
            {
                // Each run saves a file named by the current time to the millisecond, so the file
                // count equals the run count. The stopwatch starts only after the first file, so
                // it measures a single interval.
                for (int i = 0; i < 100 && Directory.GetFiles(carpeta).Length < 1; i++) Thread.Sleep(50);
                var reloj = Stopwatch.StartNew();
                for (int i = 0; i < 200 && Directory.GetFiles(carpeta).Length < 2; i++) Thread.Sleep(50);
                Assert.Equal(2, Directory.GetFiles(carpeta).Length);
                // With a 3-second interval, the second file must appear between 2.5 and 6 seconds
                // after the first, which allows for timer and polling slack.
                Assert.InRange(reloj.Elapsed.TotalSeconds, 2.5, 6);
                Thread.Sleep(200);
                // Switching Ejecutando off and on restarts the watchers. The reloj watcher then
                // runs its rule again at once, and the third file must show this within two
                // seconds.
                s.Ejecutando = false;
                s.Ejecutando = true; // vuelve a correr la regla al iniciar
                for (int i = 0; i < 40 && Directory.GetFiles(carpeta).Length < 3; i++) Thread.Sleep(50);
                Assert.Equal(3, Directory.GetFiles(carpeta).Length);
            }, "vigilantes-reloj", "<tipo>reloj</tipo><intervalo>3</intervalo>",
               Guardar(Path.Combine(carpeta, "{{format-date __fechaactual format=\"HHmmssfff\"}}.txt"), "reloj"));
        }

        /// <summary>
        /// Bajo el anfitrión de pruebas Assembly.GetEntryAssembly() es null y VigilanteCarpeta la usa: la carpeta se vigila desde el programa,
        /// copiado a una carpeta propia con su .config (reglas, log y puerto propios) y sus dependencias tomadas de su bin por MONO_PATH.
        /// </summary>
        [Fact]
        public void CarpetaCorreLaReglaPorCadaArchivoYSigueConRutasErradas()
        {
            // The program's build output, five levels up from the test binaries; it is both the
            // source copied below and the MONO_PATH.
            string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "Belterel.Vigilantes", "bin", "Debug", "net48"));
            string programa = Motor.Temporal(), reglas = Path.Combine(programa, "reglas"), vigilada = Path.Combine(programa, "vigilada"), salidas = Motor.Temporal();
            File.Copy(Path.Combine(bin, "Belterel.Vigilantes.exe"), Path.Combine(programa, "Belterel.Vigilantes.exe"));
            var config = XDocument.Load(Path.Combine(bin, "Belterel.Vigilantes.exe.config"));
            // Rewrites appSettings entries: ruta-reglas, http-port and nivel-log get the test's
            // values, and every other key keeps its own. The copied program thus uses its own
            // rules folder and a port apart from the other tests.
            foreach (var add in config.Descendants("add").Where(a => a.Attribute("key") != null))
                add.SetAttributeValue("value", new Dictionary<string, string> { ["ruta-reglas"] = reglas, ["http-port"] = "18312", ["nivel-log"] = "todo" }
                    .TryGetValue(add.Attribute("key").Value, out string valor) ? valor : add.Attribute("value").Value);
            config.Save(Path.Combine(programa, "Belterel.Vigilantes.exe.config"));
            Directory.CreateDirectory(reglas);
            Directory.CreateDirectory(vigilada);
            // viejo.txt exists before start, so only procesar-existentes makes the rule run for
            // it. otro.csv and later nuevo.csv do not match the *.txt filter.
            File.WriteAllText(Path.Combine(vigilada, "viejo.txt"), "v");
            File.WriteAllText(Path.Combine(vigilada, "otro.csv"), "o");
            // Three rules: a valid folder watcher, one without ruta, and one pointing at a folder
            // that does not exist. The last two must only log their error while the first keeps
            // working.
            foreach (var regla in new[] {
                new[] { "carpeta", "<ruta>vigilada</ruta><filtro>*.txt</filtro><procesar-existentes>si</procesar-existentes>", Guardar(Path.Combine(salidas, "{{__nombrearchivo}}"), "{{__archivo}}") },
                new[] { "carpeta-sin-ruta", "", Guardar(Path.Combine(salidas, "x"), "x") },
                new[] { "carpeta-inexistente", "<ruta>no-existe</ruta>", Guardar(Path.Combine(salidas, "y"), "y") } })
                File.WriteAllText(Path.Combine(reglas, "vigilantes-" + regla[0] + ".rx"), "<regla xmlns=\"http://esquemas.example/schema/belterel.xsd\"><evento><tipo>carpeta</tipo>" +
                    regla[1] + "</evento><secuencia>" + regla[2] + "</secuencia></regla>");
            var inicio = new ProcessStartInfo("mono", "Belterel.Vigilantes.exe") { WorkingDirectory = programa, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            // MONO_PATH lets the copied executable load its dependencies from the build folder
            // without copying them.
            inicio.EnvironmentVariables["MONO_PATH"] = bin;
            using (var proceso = Process.Start(inicio))
                try
                {
                    Assert.Equal(Path.Combine(vigilada, "viejo.txt"), Esperar(Path.Combine(salidas, "viejo.txt")));
                    File.WriteAllText(Path.Combine(vigilada, "nuevo.txt"), "n");
                    File.WriteAllText(Path.Combine(vigilada, "nuevo.csv"), "n");
                    Assert.Equal(Path.Combine(vigilada, "nuevo.txt"), Esperar(Path.Combine(salidas, "nuevo.txt")));
                    Thread.Sleep(500);
                    // The sorted names must be exactly the two .txt files: nothing from the .csv
                    // files, and neither x nor y from the broken rules.
                    Assert.Equal(new[] { "nuevo.txt", "viejo.txt" }, Directory.GetFiles(salidas).Select(Path.GetFileName).OrderBy(x => x));
                    proceso.StandardInput.Close();
                    proceso.WaitForExit(20000);
                }
                finally { if (!proceso.HasExited) proceso.Kill(); }
            // FileLog escribe en vigilante-carpeta<n>.log cuando otro vigilante tiene abierto el archivo
            string log = string.Concat(Directory.GetFiles(Path.Combine(programa, "log", DateTime.Now.ToString("yyyyMMdd")), "vigilante-carpeta*.log").Select(File.ReadAllText));
            Assert.Contains("No se indicó el parámetro 'ruta'", log);
            // The missing folder is reported as an absolute path under the program folder, which
            // shows that a relative ruta is resolved against the working directory.
            Assert.Contains("No existe la carpeta vigilada " + Path.Combine(programa, "no-existe"), log);
        }

        [Fact]
        public void LogsCreadosALaVezQuedanCadaUnoEnSuArchivoDelDia()
        {
            // Forty loggers are created and written in parallel; the loop below checks that each
            // one's line is in its own file.
            System.Threading.Tasks.Parallel.For(0, 40, i => LoggerFactory.Nuevo("paralelo-" + i).Info("prueba", "log " + i));
            for (int i = 0; i < 40; i++)
                Assert.Contains("prueba: log " + i, Log("paralelo-" + i));
        }

        [Fact]
        public void TcpRecibeLoQueEnviaTcpSendYRespondeEnElSocket()
        {
            string salida = Path.Combine(Motor.Temporal(), "tcp.txt");
            Supervisar(s =>
            {
                // The watcher replies on the same socket with the campo-resultado field, here
                // texto, followed by CRLF, and Conversar stops after that first line.
                Assert.Equal("recibido directo\r\n", Conversar(18310, "directo"));
                // The message arrives in two writes 200 ms apart and must still be handled as one,
                // giving a single reply.
                Assert.Equal("recibido hola Ana\r\n", Conversar(18310, "hola ", 1, "Ana"));
                // Non-ASCII text checks that the bytes are read and answered as UTF-8.
                Assert.Equal("recibido año 5 €\r\n", Conversar(18310, "año 5 €"));
                // Runs the sender rule directly; its tcp-send step reaches the same watcher, which
                // saves the file that Esperar then reads.
                s.Ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "vigilantes-tcp-enviar", "nombre", "Ana"));
                Assert.Equal("recibido hola Ana", Esperar(salida));
                // The rule without puerto must fail while loading and leave the missing-key
                // message in the tcp log, while the other tcp rule keeps serving.
                Assert.Contains("Cargar: The given key 'puerto' was not present", Log("tcp"));
            }, "vigilantes-tcp", "<tipo>tcp</tipo><ip>127.0.0.1</ip><puerto>18310</puerto><campo-resultado>texto</campo-resultado>",
               Guardar(salida, "recibido {{{contenido}}}"),
               "vigilantes-tcp-enviar", "", "<paso nombre=\"enviar\" obrero=\"tcp-send\"><host>127.0.0.1</host><puerto>18310</puerto><cuerpo>hola {{nombre}}</cuerpo></paso>",
               "vigilantes-tcp-sin-puerto", "<tipo>tcp</tipo><ip>127.0.0.1</ip>", "");
        }

        [Fact]
        public void TcpXmlRespondeCadaDocumentoDeLaConexion()
        {
            Supervisar(s =>
            {
                // Several XML documents in one write each get their own reply line, in order; the
                // count passed to Conversar is the number of documents.
                Assert.Equal("xml <a><b>1</b></a>\r\nxml <c>2</c>\r\n", Conversar(18311, "<a><b>1</b></a><c>2</c>", 2));
                Assert.Equal("xml <d>3</d>\r\n", Conversar(18311, "<d>3</d>"));
                // Nested elements with the outer element's name, attributes, and a self-closing
                // element must not end a document early. Replies come back reserialized, so <e/>
                // returns as <e />.
                Assert.Equal("xml <a><a>x</a></a>\r\nxml <a><a id=\"1\" /></a>\r\nxml <e />\r\n", Conversar(18311, "<a><a>x</a></a><a><a id=\"1\" /></a><e/>", 3));
                // Namespace prefixes and their declarations must survive into the reply.
                Assert.Equal("xml <p id=\"1\">1</p>\r\nxml <f:F xmlns:f=\"http://x/y\">2</f:F>\r\n",
                    Conversar(18311, "<p id=\"1\">1</p><f:F xmlns:f=\"http://x/y\">2</f:F>", 2));
                s.Ejecutando = false;
                // While Ejecutando is false the listener port is closed, so a connection attempt
                // must be refused.
                Assert.Throws<SocketException>(() => new TcpClient().Connect("127.0.0.1", 18311));
                s.Ejecutando = true;
                Assert.Equal("xml <n>año</n>\r\n", Conversar(18311, "<n>año</n>"));
            }, "vigilantes-tcp-xml", "<tipo>tcp-xml</tipo><ip>127.0.0.1</ip><puerto>18311</puerto><campo-resultado>respuesta</campo-resultado>",
               "<paso nombre=\"responder\" obrero=\"definir-variables\"><respuesta>xml {{{contenido}}}</respuesta></paso>",
               "vigilantes-tcp-xml-sin-puerto", "<tipo>tcp-xml</tipo><ip>127.0.0.1</ip>", "");
        }

        /// <summary>
        /// Sender step shared by the two queue tests. It runs with cola, etiqueta and mensaje
        /// fields in the request and creates the queue when needed.
        /// </summary>
        const string EnviarMsmq = "<paso nombre=\"enviar\" obrero=\"msmq-enviar\"><crear-cola>si</crear-cola></paso>";

        [Fact]
        public void MsmqCorreLaReglaConCadaMensajeYLoRetira()
        {
            // A fresh private queue name for each run keeps messages from earlier runs out of the
            // test.
            string cola = @".\private$\vigilantes-" + Guid.NewGuid().ToString("N"), salida = Path.Combine(Motor.Temporal(), "msmq.txt");
            Supervisar(s =>
            {
                // With materializar set, the JSON a field of the second message becomes a template
                // field. The first message is not JSON and must leave a parse error in the msmq
                // log.
                s.Ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "vigilantes-msmq-enviar", "cola", cola, "etiqueta", "e1", "mensaje", "no es json"));
                s.Ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "vigilantes-msmq-enviar", "cola", cola, "etiqueta", "e2", "mensaje", "{\"a\":\"uno\"}"));
                Assert.Equal("e2 uno {\"a\":\"uno\"}", Esperar(salida));
                Assert.Contains("respuesta: Invalid JSON string", Log("msmq"));
                Thread.Sleep(500); // el vigilante espera en Peek
                // Restarts the watcher while it waits; the loops below check that messages sent
                // after the restart still reach the rule.
                s.Ejecutando = false;
                s.Ejecutando = true;
                s.Ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "vigilantes-msmq-enviar", "cola", cola, "etiqueta", "e3", "mensaje", "{\"a\":\"tres\"}"));
                // Esperar returns the file as soon as it exists, so the loop retries until the new
                // content replaces the earlier one.
                for (int i = 0; i < 100 && Esperar(salida) != "e3 tres {\"a\":\"tres\"}"; i++) Thread.Sleep(100);
                Assert.Equal("e3 tres {\"a\":\"tres\"}", Esperar(salida));
                s.Ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "vigilantes-msmq-enviar", "cola", cola, "etiqueta", "e4", "mensaje", "{\"a\":\"cuatro\"}"));
                for (int i = 0; i < 100 && Esperar(salida) != "e4 cuatro {\"a\":\"cuatro\"}"; i++) Thread.Sleep(100);
                Assert.Equal("e4 cuatro {\"a\":\"cuatro\"}", Esperar(salida)); // un solo hilo: ningún mensaje se retira sin correr la regla
            }, "vigilantes-msmq", "<tipo>msmq</tipo><cola>" + cola + "</cola><materializar>si</materializar>",
               Guardar(salida, "{{etiqueta}} {{a}} {{{contenido}}}"),
               "vigilantes-msmq-enviar", "", EnviarMsmq);
        }

        [Fact]
        public void ColaTomaLaColaDeSuConfiguracion()
        {
            // The cola watcher takes a configuration name. The file config/colas/<name> holds JSON
            // with the real queue path, backslashes escaped, and a campo-mensaje entry naming the
            // field that receives the body.
            string nombre = "vigilantes-" + Guid.NewGuid().ToString("N"), cola = @".\private$\" + nombre, salida = Path.Combine(Motor.Temporal(), "cola.txt");
            Directory.CreateDirectory(Path.Combine("config", "colas"));
            File.WriteAllText(Path.Combine("config", "colas", nombre), "{\"cola\": \"" + cola.Replace(@"\", @"\\") + "\", \"campo-mensaje\": \"cuerpo\"}");
            Supervisar(s =>
            {
                s.Ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "vigilantes-cola-enviar", "cola", cola, "etiqueta", "e", "mensaje", "hola"));
                Assert.Equal("e hola", Esperar(salida));
            }, "vigilantes-cola", "<tipo>cola</tipo><cola>" + nombre + "</cola>", Guardar(salida, "{{etiqueta}} {{cuerpo}}"),
               "vigilantes-cola-enviar", "", EnviarMsmq);
        }

        [Fact]
        public void AzureQsCorreLaReglaYBorraElMensaje()
        {
            // The queue lives on the local storage emulator. EncodeMessage false sends the text
            // without Base64 encoding, so the watcher receives it as written.
            string nombre = "vigilantes-" + Guid.NewGuid().ToString("N").Substring(0, 12), salida = Path.Combine(Motor.Temporal(), "azure.txt");
            var cola = CloudStorageAccount.Parse("UseDevelopmentStorage=true").CreateCloudQueueClient().GetQueueReference(nombre);
            cola.CreateIfNotExists();
            cola.EncodeMessage = false;
            cola.AddMessage(new CloudQueueMessage("no es json"));
            cola.AddMessage(new CloudQueueMessage("{\"a\":\"dos\"}"));
            Supervisar(s =>
            {
                // Both messages are queued before the supervisor starts; the output holds the a
                // field and the raw content of the JSON message.
                Assert.Equal("dos {\"a\":\"dos\"}", Esperar(salida));
                Thread.Sleep(500);
                cola.FetchAttributes();
                // An approximate count of zero shows that both messages left the queue, including
                // the one that failed to parse.
                Assert.Equal(0, cola.ApproximateMessageCount);
                Assert.Contains("respuesta: Invalid JSON string", Log("azureqs"));
                s.Ejecutando = false;
                s.Ejecutando = true;
                cola.AddMessage(new CloudQueueMessage("{\"a\":\"tres\"}"));
                for (int i = 0; i < 100 && Esperar(salida) != "tres {\"a\":\"tres\"}"; i++) Thread.Sleep(100);
                Assert.Equal("tres {\"a\":\"tres\"}", Esperar(salida));
            }, "vigilantes-azure", "<tipo>azure-qs</tipo><cs>UseDevelopmentStorage=true</cs><cola>" + nombre + "</cola><materializar>si</materializar>",
               Guardar(salida, "{{a}} {{{contenido}}}"));
            // Removes the emulator queue once the supervisor has stopped.
            cola.Delete();
        }

        [Fact]
        public void AmazonSqsCorreLaReglaYBorraSegunBorrar()
        {
            var sqs = new AmazonSQSClient("x", "y", RegionEndpoint.USEast1);
            string nombre = "vigilantes-" + Guid.NewGuid().ToString("N"), salidas = Motor.Temporal();
            // Creates two queues and builds their URLs in the form the rules use; one message goes
            // into each before the supervisor starts.
            string[] urls = new[] { nombre + "-a", nombre + "-b" }.Select(q => { sqs.CreateQueue(q); return "http://sqs.us-east-1.localhost:5055/123456789012/" + q; }).ToArray();
            foreach (string url in urls) sqs.SendMessage(url, "hola");
            // Counts messages that have been received but not deleted, which stay invisible after
            // being read.
            int EnVuelo(string url) => sqs.GetQueueAttributes(url, new[] { "All" }.ToList()).ApproximateNumberOfMessagesNotVisible;
            Supervisar(s =>
            {
                Assert.Equal("a hola", Esperar(Path.Combine(salidas, "a.txt")));
                Assert.Equal("b hola", Esperar(Path.Combine(salidas, "b.txt")));
                Thread.Sleep(1000);
                // Queue a uses the default and its message is gone. Queue b has borrar set to no,
                // so its message stays in flight.
                Assert.Equal(0, EnVuelo(urls[0]));
                Assert.Equal(1, EnVuelo(urls[1]));
                // The third rule points at a queue that does not exist; its failure must be logged
                // while the other two keep working.
                Assert.Contains("SQS: One or more errors occurred. (The specified queue does not exist.)", Log("sqs"));
            }, "vigilantes-sqs-a", "<tipo>amazon-sqs</tipo><url>" + urls[0] + "</url><access-key>x</access-key><secret>y</secret>",
               Guardar(Path.Combine(salidas, "a.txt"), "a {{contenido}}"),
               "vigilantes-sqs-b", "<tipo>amazon-sqs</tipo><url>" + urls[1] + "</url><access-key>x</access-key><secret>y</secret><borrar>no</borrar>",
               Guardar(Path.Combine(salidas, "b.txt"), "b {{contenido}}"),
               "vigilantes-sqs-sin-cola", "<tipo>amazon-sqs</tipo><url>" + urls[0] + "-no</url><access-key>x</access-key><secret>y</secret>", "");
        }

        [Fact]
        public void HttpAtiendeHelloEstadoRaizYRutasSinDueno()
        {
            Supervisar(s =>
            {
                // Redirects are not followed, so the root response can be checked as a redirect
                // along with its Location.
                using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    Assert.Equal("Hola Belterel!", http.GetStringAsync(Http + "/hello/").Result);
                    // Both the status path and an unknown path must answer 200 with a JSON body
                    // containing a command key.
                    foreach (string ruta in new[] { "/estado/", "/no/existe" })
                    {
                        var estado = http.GetAsync(Http + ruta).Result;
                        Assert.Equal(HttpStatusCode.OK, estado.StatusCode);
                        Assert.Contains("\"command\":", estado.Content.ReadAsStringAsync().Result);
                    }
                    var raiz = http.GetAsync(Http + "/").Result;
                    Assert.Equal(HttpStatusCode.Redirect, raiz.StatusCode);
                    Assert.Equal("/public/index.html", raiz.Headers.Location.OriginalString);
                }
            });
        }

        [Fact]
        public void HttpSirvePaginasPublicasYContenido()
        {
            string nombre = "vigilantes-" + Guid.NewGuid().ToString("N");
            // Pages are written under content in the working directory, and both the public and
            // content routes serve files from there.
            Directory.CreateDirectory("content");
            File.WriteAllText(Path.Combine("content", nombre + ".htm"), "<p>Hola {{nombre}}</p>");
            File.WriteAllText(Path.Combine("content", nombre + ".txt"), "texto {{nombre}}");
            Supervisar(s =>
            {
                using (var http = new HttpClient())
                {
                    // .htm files are rendered as templates with the query fields; .txt files are
                    // sent unchanged through either route.
                    Assert.Equal("<p>Hola Ana Maria</p>", http.GetStringAsync(Http + "/public/" + nombre + ".htm?nombre=Ana%20Maria").Result);
                    Assert.Equal("texto {{nombre}}", http.GetStringAsync(Http + "/public/" + nombre + ".txt?nombre=Ana").Result);
                    Assert.Equal("texto {{nombre}}", http.GetStringAsync(Http + "/content/" + nombre + ".txt").Result);
                    // Missing files return 404 on both routes.
                    foreach (string ruta in new[] { "/public/falta.htm", "/content/falta.txt" })
                        Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(Http + ruta).Result.StatusCode);
                }
            });
        }

        [Fact]
        public void HttpLogDevuelveLaHistoriaDelDia()
        {
            // A unique rule name lets the test find its own entry in a log that may hold entries
            // from other tests.
            string regla = "vigilantes-historia-" + Guid.NewGuid().ToString("N");
            Supervisar(s =>
            {
                using (var http = new HttpClient())
                {
                    string historia = "";
                    // Polls the log route up to 100 times, 100 ms apart, because the inicio rule
                    // may not have run yet when Iniciar returns.
                    for (int i = 0; i < 100 && !historia.Contains(regla); i++, Thread.Sleep(100)) historia = http.GetStringAsync(Http + "/log/").Result;
                    Assert.StartsWith("[", historia);
                    // The history is a JSON array whose entries hold the request as a query-style
                    // string, regla=<name> followed by an ampersand.
                    Assert.Contains("\"regla=" + regla + "&\"", historia);
                }
            }, regla, "<tipo>inicio</tipo>", "<paso nombre=\"saludar\" obrero=\"definir-variables\"><saludo>Hola</saludo></paso>");
        }
    }
}
