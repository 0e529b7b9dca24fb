/*
 * Takes the next message from an MSMQ queue by peeking with a one-second wait. It copies the body,
 * and optionally the label and id, into response fields. When borrar is si, the default, it then
 * removes that exact message by id. An empty queue is not an error: the response comes back
 * without fields and without its state being set here. Other exceptions are logged and rethrown.
 */
using System;
using System.Messaging;


namespace Belterel
{
    class MSMQRecibir : IObrero
    {


        private ILog log;

        public string Nombre => "msmq-recibir";

        public string Descripcion => "Obtiene el siguiente mensaje disponible en una cola MSMQ";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);

            try
            {

                string nombrecola = Parametro(true, tarea, "cola");
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                string eliminar = Parametro(false, tarea, "borrar", "si").ToLower();

                string campoetiqueta = Parametro(false, tarea, "campo-etiqueta");
                string campoidmensaje = Parametro(false, tarea, "campo-id");

                System.Messaging.MessageQueue myQueue;
                myQueue = new MessageQueue(nombrecola);
                // The body is deserialized as a string through the XML formatter, matching the
                // default formatter used when a string is sent.
                myQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(String) });

                log.Info(Nombre, "Recibiendo mensaje.");

                System.Messaging.Message msg = null;
                try
                {
                    // Peeking leaves the message on the queue, so borrar set to no reads it
                    // without consuming it. A timeout or the no-message error maps to null.
                    msg = myQueue.Peek(TimeSpan.FromSeconds(1));
                }
                catch (MessageQueueException mqe) when (mqe.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout || mqe.Message == "No Message Available")
                {
                    msg = null;
                }
                
                if (msg != null)
                {
                    log.Info(Nombre, "Mensaje recibido.");
                    resultado.Campos[campo] = msg.Body.ToString();
                    log.Debug(Nombre, "Body", msg.Body.ToString());

                    log.Debug(Nombre, "Label", msg.Label );
                    if (campoetiqueta != "") resultado.Campos[campoetiqueta] = msg.Label;

                    log.Debug(Nombre, "ID", msg.Id);
                    if (campoidmensaje != "") resultado.Campos[campoidmensaje] = msg.Id;

                    // Receiving by the peeked id removes exactly the message that was read, even
                    // if the head of the queue changed meanwhile. ReceiveById throws if that
                    // message is already gone.
                    if (eliminar == "si") myQueue.ReceiveById(msg.Id, TimeSpan.FromSeconds(1));
                    resultado.Estado = EstadoRespuesta.Completada;
                }


            }
            catch (Exception e)
            {
                log.Error("MSMQ Enviar", e, "");
                throw (e);
            }

            return resultado;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // Shared lookup: empty values take the default or throw for required names, then are
            // expanded against the request fields and logged.
            string resultado = tarea.Campos[parametro].ToString();
            if (resultado == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    resultado = defecto;
                }
            }
            resultado = Mustache.Aplicar(resultado, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, resultado);
            return resultado;
        }

    }

    
}
