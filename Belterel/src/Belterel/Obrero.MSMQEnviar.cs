/*
 * Sends one text message to the MSMQ queue named by cola, optionally creating the queue first and
 * attaching a label. Unlike the workers that return an Error response, this one logs and rethrows
 * any exception to the caller, including a missing parameter. A returned response is therefore
 * always Completada.
 */
using System;
using System.Messaging;


namespace Belterel
{
    class MSMQEnviar : IObrero
    {

        
        private ILog log;

        public string Nombre => "msmq-enviar";

        public string Descripcion => "Envia un mensaje a una cola MSMQ";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);

            try
            {

                string nombrecola = Parametro(true, tarea, "cola");
                string mensaje = Parametro(true, tarea, "mensaje");
                string etiqueta = Parametro(false, tarea, "etiqueta");
                string crearsi = Parametro(false, tarea, "crear-cola", "no");

                System.Messaging.MessageQueue myQueue = null;

                // Creation happens only when crear-cola is si and the queue does not exist.
                // Otherwise the queue is opened by name.
                if (crearsi.ToLower() == "si")
                {
                    if (!System.Messaging.MessageQueue.Exists(nombrecola))
                    {
                        log.Info(Nombre, "Creando la cola " + nombrecola);
                        myQueue = MessageQueue.Create(nombrecola);
                    }
                    else
                    {
                        myQueue = new MessageQueue(nombrecola);
                    }
                }
                else
                {
                    myQueue = new MessageQueue(nombrecola);
                }


                log.Info(Nombre, "Enviando mensaje.");
                // The body goes through the queue's default XML formatter, which MSMQRecibir reads
                // back with an XmlMessageFormatter for strings.
                if (etiqueta!="")
                    myQueue.Send(mensaje.ToString(), etiqueta);
                else
                    myQueue.Send(mensaje);
                log.Info(Nombre, "Mensaje enviado.");
                resultado.Estado = EstadoRespuesta.Completada;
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
            // Empty values fall back to the default or throw for required names. The result is
            // then template-expanded with the request fields and logged.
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
