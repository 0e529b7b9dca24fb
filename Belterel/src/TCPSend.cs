/*
 * Sends a text message to a TCP endpoint and reads one reply. AtenderTarea resolves host, port and
 * message from the task parameters, which are rendered as templates against the request fields,
 * and passes them to EnviarMensaje. Any failure becomes an error response instead of an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Belterel
{
    class TCPSend : IObrero
    {
        ILog log;
        public string Nombre
        {
            get { return "tcp-send"; }
        }

        public string Descripcion
        {
            get { return "Envia un mensaje a través de un puerto TCP"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            var ok_return = new Documento(solicitud);
            try
            {
                // 1) hacer un monton de variables a partir de parametros
                string host = Parametro(true, tarea, "host");
                string cfgPort = Parametro(false, tarea, "puerto");
                // "port" wins. When it is empty, the already rendered "puerto" value is used as
                // the default, and Parametro renders it once more.
                string port = Parametro(false, tarea, "port", cfgPort);
                string campo_entrada = Parametro(false, tarea, "campo-entrada");
                string mensaje;
                // Without campo-entrada, the message must come from the required "cuerpo"
                // parameter. Otherwise it is read from that request field.
                if (campo_entrada == "")
                    mensaje = Parametro(true, tarea, "cuerpo");
                else
                    mensaje = solicitud.Campos[campo_entrada].ToString();
                string response = EnviarMensaje(host, port, mensaje);
                // 3) devolver el resultado
                ok_return.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                //reportar el error y volver
                ok_return.Campos["error"] = ex.Message;
                // Errors are reported on the response (the "error" field, the step report and the
                // Error state) rather than rethrown, so the rule receives a failed response.
                ok_return.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex, "");
                ok_return.Estado = EstadoRespuesta.Error;
            }
            return ok_return;
        }

        private string EnviarMensaje(string host, string port, string msg)
        {
            byte[] bytesReceived = new byte[8192];
            // IPAddress.Parse accepts only a literal IPv4 or IPv6 address, so a host name throws
            // FormatException. A non-numeric port makes int.Parse throw as well.
            IPAddress ipAddress = IPAddress.Parse(host);
            IPEndPoint remoteEP = new IPEndPoint(ipAddress, int.Parse(port));

            using Socket sender = new Socket(ipAddress.AddressFamily,
                                       SocketType.Stream, ProtocolType.Tcp);
            string stringRecibido = "";
            try
            {
                sender.Connect(remoteEP);

                log.Info("Socket created to {0}", sender.RemoteEndPoint.ToString());

                // The message is encoded as ASCII, so characters outside ASCII are sent as '?'.
                byte[] messageSent = System.Text.Encoding.ASCII.GetBytes(msg);
                int byteSent = sender.Send(messageSent);

                // A single Receive returns whatever has arrived, up to 8192 bytes. It blocks until
                // the peer sends data or closes.
                int bytesRecv = sender.Receive(bytesReceived);
                stringRecibido = Encoding.ASCII.GetString(bytesReceived);

                sender.Shutdown(SocketShutdown.Both);
                sender.Close();
            }
            catch (Exception ex)
            {
                log.Error(Nombre, ex, "");
                // The failure is logged here and rethrown, so AtenderTarea still builds the error
                // response.
                throw;
            }
            return stringRecibido;
        }

        /// <summary>
        /// Sacar un parametro de configuracion - 
        /// si es requerido, lanza una excepcion
        /// </summary>
        /// <param name="requerido"></param>
        /// <param name="tarea"></param>
        /// <param name="parametro"></param>
        /// <param name="defecto"></param>
        /// <returns></returns>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // An empty value throws when the parameter is required, and otherwise takes defecto.
            // The chosen value, default included, is then rendered against the request fields.
            string value = tarea.Campos[parametro].ToString();
            if (value == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                value = defecto;
            }
            value = Mustache.Aplicar(value, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, value);
            return value;
        }
    }
}
