/*
 * Runs the rule engine end to end against local queue servers. Each test defines rules from XML
 * step strings with Motor.Regla, runs them with Motor.Ejecutar using alternating field name and
 * value arguments, and checks the state and fields of the responses. Sending and receiving are
 * separate rules, so a message one run puts on a queue is read by a later run. Recibir and Resumen
 * reduce each received message to a "label:n-name" string. Queue names carry the per-run Id, and
 * logical queues need their JSON file under config/colas before the rule that names them runs.
 */
using System;
using System.IO;
using Amazon;
using Amazon.SQS;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de colas: Amazon SQS (moto_server), MSMQ (System.Messaging de Mono sobre RabbitMQ), Azure Queue (Azurite),
    /// colas lógicas de configuración y el expediente. Los servidores los inicia .ci/run.
    /// </summary>
    public class ObrerosColasTests
    {
        /// <summary>
        /// Storage emulator shortcut connection string. It is used both to create Azure queues
        /// directly through the storage client and, inside a &lt;cs&gt; element, as a step
        /// parameter.
        /// </summary>
        const string Azure = "UseDevelopmentStorage=true";

        /// <summary>Sufijo único por corrida, para no leer mensajes de corridas anteriores.</summary>
        static readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>Informador fija su carpeta de configuración la primera vez: debe existir antes de cualquier cola lógica.</summary>
        static ObrerosColasTests() => Directory.CreateDirectory(Path.Combine("config", "colas"));

        /// <summary>Regla que toma un mensaje con el paso dado, lo materializa y resume sus campos.</summary>
        static IRespuesta Recibir(string regla, string paso)
        {
            // The rule is redefined under the same name on every call, so the receiving step can
            // change between calls. The summary joins the label field, then contenido.n and
            // contenido.nombre. A message {"n":1,"nombre":"Ana"} with no label gives ":1-Ana".
            Motor.Regla(regla, paso + "<paso nombre=\"leer\" obrero=\"materializar\"/>" +
                "<paso nombre=\"resumir\" obrero=\"definir-variables\"><resumen>{{etiqueta}}:{{contenido.n}}-{{contenido.nombre}}</resumen></paso>");
            // The rule runs with no input fields, so the receiving step gets its queue only from
            // its own parameters or from earlier steps.
            return Motor.Ejecutar(regla);
        }

        /// <summary>
        /// Fails the test unless the whole flow completed, then reads the summary from the response
        /// returned by Motor.Ultima.
        /// </summary>
        static string Resumen(IRespuesta r)
        {
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            return Motor.Ultima(r).Campos["resumen"].ToString();
        }

        /// <summary>Archivo de una cola lógica (`ruta-config` = config, relativa a la carpeta de la prueba).</summary>
        static void ColaLogica(string nombre, string json)
        {
            // The file name is the logical queue name that steps put in <cola>, and the JSON holds
            // that queue's settings.
            File.WriteAllText(Path.Combine("config", "colas", nombre), json);
        }

        [Fact]
        public void SqsEnviaVariosMensajesYOtraReglaLosRecibe()
        {
            string cola = "colas-sqs-" + Id;
            // The queue is created through the SDK before any rule runs. The rule steps only send
            // to and receive from the URL.
            new AmazonSQSClient("prueba", "prueba", RegionEndpoint.USEast1).CreateQueue(cola);
            string url = "http://sqs.us-east-1.localhost:5055/123456789012/" + cola;
            // Shared credentials fragment, pasted into every send and receive step of this test.
            string acceso = "<url>" + url + "</url><access-key>prueba</access-key><secret>prueba</secret>";
            // Step "uno" builds its body from a template filled with the nombre field. Step "dos"
            // sends the raw value of the pedido field through <campo-entrada>.
            Motor.Regla("colas-sqs-enviar",
                "<paso nombre=\"uno\" obrero=\"sqs-enviar\">" + acceso + "<mensaje>{\"n\":1,\"nombre\":\"{{nombre}}\"}</mensaje></paso>" +
                "<paso nombre=\"dos\" obrero=\"sqs-enviar\">" + acceso + "<campo-entrada>pedido</campo-entrada></paso>");
            var r = Motor.Ejecutar("colas-sqs-enviar", "nombre", "Ana", "pedido", "{\"n\":2,\"nombre\":\"Luis\"}");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);

            // With <borrar> set, each read removes the message, so consecutive runs see the
            // messages in send order.
            string tomar = "<paso nombre=\"tomar\" obrero=\"sqs-recibir\">" + acceso + "<borrar>si</borrar></paso>";
            // SQS sets no label, so the summary starts with the colon.
            Assert.Equal(":1-Ana", Resumen(Recibir("colas-sqs-recibir", tomar)));
            Assert.Equal(":2-Luis", Resumen(Recibir("colas-sqs-recibir", tomar)));

            // Cola vacía: Inoperante termina el flujo sin error.
            var vacia = Recibir("colas-sqs-recibir", tomar);
            Assert.Equal(EstadoRespuesta.Inoperante, vacia.Estado);
            // A single attachment shows the flow stopped at the receiving step.
            Assert.Single(vacia.Anexos);
        }

        [Fact]
        public void MsmqEnviaConEtiquetasYOtraReglaLasRecibe()
        {
            // Private queue path on the local machine. The C# escapes give .\private$\colas-msmq-
            // followed by the run Id.
            string cola = ".\\private$\\colas-msmq-" + Id;
            // Only the first step asks for the queue to be created, so step "dos" relies on it
            // already existing.
            Motor.Regla("colas-msmq-enviar",
                "<paso nombre=\"uno\" obrero=\"msmq-enviar\"><cola>" + cola + "</cola><crear-cola>si</crear-cola><etiqueta>alta</etiqueta>" +
                "<mensaje>{\"n\":1,\"nombre\":\"{{nombre}}\"}</mensaje></paso>" +
                "<paso nombre=\"dos\" obrero=\"msmq-enviar\"><cola>" + cola + "</cola><etiqueta>baja</etiqueta>" +
                "<mensaje>{\"n\":2,\"nombre\":\"{{nombre}}\"}</mensaje></paso>");
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("colas-msmq-enviar", "nombre", "Ana").Estado);

            // Recibe justo después de enviar: el Peek espera la entrega de RabbitMQ.
            string tomar = "<paso nombre=\"tomar\" obrero=\"msmq-recibir\"><cola>" + cola + "</cola>" +
                "<campo-etiqueta>etiqueta</campo-etiqueta><campo-id>id</campo-id></paso>";
            var r = Recibir("colas-msmq-recibir", tomar);
            Assert.Equal("alta:1-Ana", Resumen(r));
            // The first attachment is the receiving step's own response, and the id field is
            // filled because of <campo-id>.
            Assert.NotEqual("", ((IRespuesta)r.Anexos[0]).Campos["id"].ToString());
            Assert.Equal("baja:2-Ana", Resumen(Recibir("colas-msmq-recibir", tomar)));

            // Cola vacía: el paso no obtiene mensaje (sin la excepción "No Message Available" de Mono) y el flujo se detiene.
            var vacia = Recibir("colas-msmq-recibir", tomar);
            Assert.Equal(EstadoRespuesta.Error, vacia.Estado);
            Assert.Single(vacia.Anexos);
            Assert.DoesNotContain("No Message Available", vacia.Errores);
            // On an empty queue the receiving step still records an empty contenido field.
            Assert.Equal("", ((IRespuesta)vacia.Anexos[0]).Campos["contenido"]);

            // Dos lectores a la vez: cada uno borra el mensaje que vio; ninguno se pierde ni se lee dos veces.
            for (int i = 0; i < 10; i++) Motor.Ejecutar("colas-msmq-enviar", "nombre", "N" + i);
            var leidos = new System.Collections.Concurrent.ConcurrentBag<string>();
            // Each call reruns the last receive rule. It returns false as soon as a run does not
            // complete, which is how an empty queue shows.
            Func<bool> leer = () => { var x = Motor.Ejecutar("colas-msmq-recibir"); if (x.Estado != EstadoRespuesta.Completada) return false; leidos.Add(Resumen(x)); return true; };
            // Two parallel readers make up to 16 attempts. The loop after them drains whatever is
            // left.
            System.Threading.Tasks.Parallel.For(0, 2, h => { for (int i = 0; i < 8; i++) leer(); });
            while (leer()) { }
            // All 20 summaries are distinct, so no message was read twice. The bag count equal to
            // 20 shows none was lost.
            Assert.Equal(20, new System.Collections.Generic.HashSet<string>(leidos).Count);
            Assert.Equal(20, leidos.Count);
        }

        [Fact]
        public void AzureQsEnviaEnOrdenYOtraReglaRecibe()
        {
            string cola = "colas-azure-" + Id;
            // The queue must exist before sending, because a missing queue makes the send fail, as
            // checked at the end of the test.
            CloudStorageAccount.Parse(Azure).CreateCloudQueueClient().GetQueueReference(cola).CreateIfNotExists();
            string acceso = "<cs>" + Azure + "</cs>";
            // The queue name comes from the destino field, so the same rule later targets a queue
            // that does not exist.
            Motor.Regla("colas-azure-enviar",
                "<paso nombre=\"uno\" obrero=\"azureqs-enviar\"><cola>{{destino}}</cola>" + acceso + "<mensaje>{\"n\":1,\"nombre\":\"{{nombre}}\"}</mensaje></paso>" +
                "<paso nombre=\"dos\" obrero=\"azureqs-enviar\"><cola>{{destino}}</cola>" + acceso + "<mensaje>{\"n\":2,\"nombre\":\"{{nombre}}\"}</mensaje></paso>");
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("colas-azure-enviar", "nombre", "Ana", "destino", cola).Estado);

            string tomar = "<paso nombre=\"tomar\" obrero=\"azureqs-recibir\"><cola>" + cola + "</cola>" + acceso + "<materializar>si</materializar></paso>";
            var r = Recibir("colas-azure-recibir", tomar);
            Assert.Equal(":1-Ana", Resumen(r));
            Assert.Equal("Ana", ((IRespuesta)r.Anexos[0]).Campos["nombre"]); // materializar: los campos del JSON
            Assert.Equal(":2-Ana", Resumen(Recibir("colas-azure-recibir", tomar)));

            // Cola vacía: sin mensaje el paso no se completa.
            var vacia = Recibir("colas-azure-recibir", tomar);
            Assert.Equal(EstadoRespuesta.Error, vacia.Estado);
            Assert.Single(vacia.Anexos);

            // Una cola que no existe: el envío espera la respuesta del servidor y falla.
            var falta = Motor.Ejecutar("colas-azure-enviar", "nombre", "Ana", "destino", "colas-no-existe-" + Id);
            Assert.Equal(EstadoRespuesta.Error, falta.Estado);
            // The server's error text reaches the response's Errores.
            Assert.Contains("queue does not exist", falta.Errores);
        }

        [Fact]
        public void ColaLogicaTomaColaYEtiquetaDeLaConfiguracion()
        {
            string logica = "colas-pedidos-" + Id;
            // The JSON string ".\\\\private$\\\\colas-logica-" becomes .\\ in the JSON and then a
            // single backslash once parsed. The label template uses the prioridad field that each
            // step supplies.
            ColaLogica(logica, "{\"cola\": \".\\\\private$\\\\colas-logica-" + Id + "\", \"crear-cola\": \"si\", \"etiqueta\": \"pedido-{{prioridad}}\"}");
            Motor.Regla("colas-cola-enviar",
                "<paso nombre=\"uno\" obrero=\"cola-enviar\"><cola>" + logica + "</cola><prioridad>alta</prioridad>" +
                "<mensaje>{\"n\":1,\"nombre\":\"{{nombre}}\"}</mensaje></paso>" +
                "<paso nombre=\"dos\" obrero=\"cola-enviar\"><cola>{{destino}}</cola><prioridad>baja</prioridad>" +
                "<mensaje>{\"n\":2,\"nombre\":\"{{nombre}}\"}</mensaje></paso>");
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("colas-cola-enviar", "nombre", "Ana", "destino", logica).Estado);

            string tomar = "<paso nombre=\"tomar\" obrero=\"cola-recibir\"><cola>" + logica + "</cola><campo-etiqueta>etiqueta</campo-etiqueta></paso>";
            // The label "pedido-alta" comes from the configuration template filled with the step's
            // <prioridad>.
            Assert.Equal("pedido-alta:1-Ana", Resumen(Recibir("colas-cola-recibir", tomar)));
            Assert.Equal("pedido-baja:2-Ana", Resumen(Recibir("colas-cola-recibir", tomar)));
            // Both messages are consumed, so a third read on the empty queue ends in Error.
            Assert.Equal(EstadoRespuesta.Error, Recibir("colas-cola-recibir", tomar).Estado);

            // Sin archivo de configuración el nombre lógico se usa tal cual como cola MSMQ.
            string cruda = ".\\private$\\colas-cruda-" + Id;
            // Step "uno" still goes to the logical queue. Only step "dos" goes to the raw MSMQ
            // path, with no configured label.
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("colas-cola-enviar", "nombre", "Eva", "destino", cruda).Estado);
            // An empty label and n=2 show that only step "dos" reached the raw queue.
            Assert.Equal(":2-Eva", Resumen(Recibir("colas-cola-recibir", tomar.Replace(logica, cruda))));

            // La etiqueta toma un campo de la solicitud, y cola-recibir arma el nombre de la cola con los campos, como cola-enviar.
            Motor.Regla("colas-cola-campo", "<paso nombre=\"uno\" obrero=\"cola-enviar\"><cola>{{destino}}</cola><mensaje>{\"n\":3,\"nombre\":\"{{nombre}}\"}</mensaje></paso>");
            // This rule has no <prioridad>, so the label template takes prioridad from the request
            // field "media".
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("colas-cola-campo", "nombre", "Ana", "destino", logica, "prioridad", "media").Estado);
            // A definir-variables step first sets destino, and the receiving step resolves
            // {{destino}} from that field.
            string destino = "<paso nombre=\"d\" obrero=\"definir-variables\"><destino>" + logica + "</destino></paso>" + tomar.Replace(logica, "{{destino}}");
            Assert.Equal("pedido-alta:1-Eva", Resumen(Recibir("colas-cola-recibir", destino))); // el paso "uno" del envío de Eva
            Assert.Equal("pedido-media:3-Ana", Resumen(Recibir("colas-cola-recibir", destino)));
        }

        [Fact]
        public void ExpedienteEnviaUnRegistroPorSolicitudALaColaLogica()
        {
            // lateral is a raw MSMQ path used only by the rule's last step, kept apart from the
            // logical queue that receives the records.
            string logica = "colas-expediente-" + Id, lateral = ".\\private$\\colas-lateral-" + Id;
            ColaLogica(logica, "{\"cola\": \".\\\\private$\\\\colas-expediente-" + Id + "\", \"crear-cola\": \"si\"}");
            // El último paso tiene su propia cola: el registro no debe tomarla.
            Motor.Regla("colas-exp", "<paso nombre=\"saludo\" obrero=\"definir-variables\"><saludo>Hola {{nombre}}</saludo></paso>" +
                "<paso nombre=\"aviso\" obrero=\"msmq-enviar\"><cola>" + lateral + "</cola></paso>", contrato: "<entradas>nombre</entradas>");
            // Called before the Ejecutivo is built from Motor.RutaReglas, so the rule defined just
            // above is among those it processes.
            Motor.Reclutar();
            var ejecutivo = new Ejecutivo(Motor.RutaReglas, "^colas-exp$", "json", logica);
            // This request carries mensaje, so the aviso step can send it.
            Assert.Equal(EstadoRespuesta.Completada, ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "colas-exp", "nombre", "Ana", "mensaje", "hola")).Estado);
            // No mensaje field here, so the aviso step fails and the request ends in Error. A
            // record is still expected on the logical queue.
            Assert.Equal(EstadoRespuesta.Error, ejecutivo.ProcesarSolicitud(new Documento(null, "regla", "colas-exp", "nombre", "Luis")).Estado);

            string tomar = "<paso nombre=\"tomar\" obrero=\"cola-recibir\"><cola>" + logica + "</cola><campo-etiqueta>etiqueta</campo-etiqueta></paso>" +
                "<paso nombre=\"leer\" obrero=\"materializar\"/>" +
                "<paso nombre=\"resumir\" obrero=\"definir-variables\"><resumen>{{etiqueta}} {{contenido.regla}} {{contenido.estadofinal}} " +
                "{{contenido.lastpaso}} {{contenido.errorenpaso}} {{contenido.entrada.nombre}} {{{contenido.errores}}}</resumen></paso>";
            Motor.Regla("colas-exp-leer", tomar);
            // Expected parts are label, rule, final state, last step, step in error (empty, hence
            // the double space), input nombre and errors (empty). The triple braces on errores
            // insert them unescaped.
            Assert.Equal("colas-exp colas-exp Completada aviso  Ana ", Resumen(Motor.Ejecutar("colas-exp-leer")));
            // For the failed request the step in error is aviso, and the errors begin with the
            // step name and the missing-parameter message.
            Assert.StartsWith("colas-exp colas-exp Error aviso aviso Luis aviso: Falta el parámetro mensaje", Resumen(Motor.Ejecutar("colas-exp-leer")));

            // La cola del último paso solo recibió su propio mensaje.
            string lado = "<paso nombre=\"tomar\" obrero=\"msmq-recibir\"><cola>" + lateral + "</cola></paso>";
            Motor.Regla("colas-exp-lateral", lado);
            // Only the message from Ana's run reached the lateral queue. The second read finds it
            // empty.
            Assert.Equal("hola", Motor.Ultima(Motor.Ejecutar("colas-exp-lateral")).Campos["contenido"]);
            Assert.Equal(EstadoRespuesta.Error, Motor.Ejecutar("colas-exp-lateral").Estado);
        }

        [Fact]
        public void ParametroRequeridoVacioEsUnError()
        {
            // Each case lists the worker, the parameters supplied, and the one required parameter
            // left out, which the error message must name.
            var casos = new[] {
                new[] { "sqs-enviar", "<url>http://sqs.us-east-1.localhost:5055/123456789012/x</url><access-key>a</access-key>", "secret" },
                new[] { "sqs-recibir", "", "url" },
                new[] { "msmq-enviar", "<cola>.\\private$\\colas-nada</cola>", "mensaje" },
                new[] { "msmq-recibir", "", "cola" },
                new[] { "azureqs-enviar", "<cola>colas-nada</cola><cs>" + Azure + "</cs>", "mensaje" },
                new[] { "azureqs-recibir", "<cola>colas-nada</cola>", "cs" },
                new[] { "cola-enviar", "<cola>colas-nada</cola>", "mensaje" },
                new[] { "cola-recibir", "", "cola" },
            };
            foreach (var c in casos)
            {
                // The rule name includes the worker, so each case defines its own rule.
                Motor.Regla("colas-falta-" + c[0], "<paso nombre=\"p\" obrero=\"" + c[0] + "\">" + c[1] + "</paso>");
                var r = Motor.Ejecutar("colas-falta-" + c[0]);
                Assert.Equal(EstadoRespuesta.Error, r.Estado);
                Assert.Contains("Falta el parámetro " + c[2], r.Errores);
            }
        }
    }
}
