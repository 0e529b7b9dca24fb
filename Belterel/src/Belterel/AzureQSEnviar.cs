/*
 * Sends one text message to an Azure Storage queue as a task step. AtenderTarea reads the queue
 * name, connection string and message through Parametro, which takes each value from the task's
 * fields and templates it with the request's fields. It then adds the message and marks the
 * response completed. Failures are logged and rethrown, not returned as an error response.
 */
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.Queue;
using System.Web.Script.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Belterel
{
    class AzureQSEnviar : IObrero
    {

        private ILog log;

        public string Nombre => "azureqs-enviar";

        public string Descripcion => "Envia un mensaje a una cola Azure Queue Service";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            this.log = logger;

            IRespuesta r = new Documento(solicitud);

            try
            {
                // All three parameters are required, so an empty value stops the task with a
                // missing-parameter exception before any connection is made.
                string cola = Parametro(true, tarea, "cola", "");
                string AzureStorageAccountConn = Parametro(true, tarea, "cs", "");
                string mensaje = Parametro(true, tarea, "mensaje", "");
                CloudStorageAccount storageAccount = CloudStorageAccount.Parse(AzureStorageAccountConn);

                //Create the queue client.
                CloudQueueClient queueClient = storageAccount.CreateCloudQueueClient();

                //Retrieve a reference to a queue.
                CloudQueue queue = queueClient.GetQueueReference(cola);
                // With EncodeMessage off and the message flagged as not Base64, the queue stores
                // the text exactly as given rather than Base64-encoded.
                queue.EncodeMessage = false;
                //Insert a message into the queue.
                log.Info(Nombre, "Enviando mensaje.");
                // GetQueueReference does not create the queue, so adding to a queue that does not
                // exist fails with a storage exception.
                queue.AddMessage(new CloudQueueMessage(mensaje.ToString(), false));
                log.Info(Nombre, "Mensaje enviado.");
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error( "AzureQS Enviar", ex, "");
                throw ex;
            }
            return r;
        }
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string r = tarea.Campos[parametro].ToString();
            // An empty field takes the default unless it is required. The result then goes through
            // Mustache templating with the request's fields, and the connection string is masked
            // in the debug log.
            if (r == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    r = defecto;
                }
            }
            r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, parametro == "cs" ? "********" : r);
            return r;
        }
    }
}
