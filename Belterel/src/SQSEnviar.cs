/*
 * Sends one message to an Amazon SQS queue. The body is the text of a request field or, when
 * "campo-entrada" is empty, the required "mensaje" setting. The client is built from the given
 * access key, the secret and a region taken from the queue URL. Failures are stored in the "error"
 * field, reported under the originating step's name, and leave an Error state.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Amazon.SQS;

namespace Belterel
{
    class SQSEnviar : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "sqs-enviar";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Envía un Mensaje a una cola Amazon SQS";
            }
        }

        public static Amazon.RegionEndpoint ConvertToRegionEndpoint(string regionName)
        {
            return Amazon.RegionEndpoint.GetBySystemName(regionName);
        }

        private Amazon.RegionEndpoint getRegionFromSQSURL(string url)
        {
            try
            {
                var s = url.Split('.')[1];
                return ConvertToRegionEndpoint(s);
            }
            catch (Exception e)
            {
                throw new Exception("No se puede obtener la region de la URL " + url, e);
            }

        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                String url = Parametro(true, tarea, "url");
                String accesskey = Parametro(true, tarea, "access-key");
                String secret = Parametro(true, tarea, "secret");
                String entrada = Parametro(false, tarea, "campo-entrada");
                string mensaje;
                if (entrada == "") mensaje = Parametro(true, tarea, "mensaje");
                else mensaje = solicitud.Campos[entrada].ToString();

                this.EnviarMensaje(url, accesskey, secret, mensaje);
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                resultado.Campos["error"] = ex.Message;
                resultado.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex, "");
                resultado.Estado = EstadoRespuesta.Error;
            }
            return resultado;
        }

        private void EnviarMensaje(String url, String accesskey, String secret, String mensaje)
        {
            // Creates a new client per message and disposes it when the method ends. The response
            // is not inspected, so success only means the call did not throw.
            using var client = new AmazonSQSClient(accesskey, secret, getRegionFromSQSURL(url));
            var sendMessageRequest = new Amazon.SQS.Model.SendMessageRequest();
            sendMessageRequest.QueueUrl = url;
            sendMessageRequest.MessageBody = mensaje;
            var sendMessageResponse = client.SendMessage(sendMessageRequest);

        }

        private String Parametro(bool requerido, Tarea tarea, String parametro, String defecto = "")
        {
            String valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                valor = defecto;
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            // The "secret" value is masked in the debug log; every other setting is logged as
            // expanded.
            log.Debug(Nombre, parametro, parametro == "secret" ? "****" : valor);
            return valor;
        }

    }
}
