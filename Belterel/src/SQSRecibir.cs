/*
 * Reads the next message from an Amazon SQS queue into a request field, optionally deleting it
 * from the queue. The client is built from the given keys and a region taken from the queue URL.
 * An empty queue marks the response Inoperante, not Error. Exceptions fill the "error" field, are
 * reported under the originating step's name and set the Error state.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Amazon.SQS;

namespace Belterel
{
    class SQSRecibir : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "sqs-recibir";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Obtiene el siguiente mensaje en una cola Amazon SQS";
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
                // Only "si", in any letter case, deletes the message after reading.
                String borrar = Parametro(false, tarea, "borrar", "no");
                String salida = Parametro(false, tarea, "campo-salida", "contenido");
                string mensaje = this.RecibirMensaje(url, accesskey, secret, borrar.ToLower() == "si");

                if (mensaje != null)
                {
                    resultado.Campos[salida] = mensaje;
                    resultado.Estado = EstadoRespuesta.Completada;
                }
                else {
                    // An empty queue leaves the output field unset.
                    resultado.Estado = EstadoRespuesta.Inoperante;
                }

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

        private string RecibirMensaje(String url, String accesskey, String secret, bool borrar)
        {
            using var client = new AmazonSQSClient(accesskey, secret, getRegionFromSQSURL(url));
            var request = new Amazon.SQS.Model.ReceiveMessageRequest();
            request.QueueUrl = url;
            // A receive request with default settings asks for at most one message, so only the
            // first one is used.
            var response = client.ReceiveMessage(request);
            if (response.Messages.Count > 0)
            {
                // Without deletion, the message stays in the queue and becomes visible to
                // receivers again after its visibility timeout, so the next run can read it again.
                if (borrar) client.DeleteMessage(url, response.Messages[0].ReceiptHandle);
                return response.Messages[0].Body;
            }
            else
            {
                return null;
            }
            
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
            // "secret" is masked in the debug log.
            log.Debug(Nombre, parametro, parametro == "secret" ? "****" : valor);
            return valor;
        }

    }
}
