/*
 * Sends a push notification through Firebase Cloud Messaging as a JSON POST and stores the raw
 * reply body in an output field. Every parameter passes through Parametro, which renders it
 * against the request fields. A server key is required, and at least one of token or tema must be
 * non-empty. Any exception, including a missing parameter, ends in an error response whose text
 * carries the HTTP error body when one came back.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Belterel
{
    public class MensajeFCM : IObrero
    {

        private ILog log;

        public string Descripcion => "Envía una notificación push por Firebase Cloud Messaging a un dispositivo o a un tema";

        public string Nombre => "mensaje-fcm";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                string url = Parametro(false, tarea, "url", "https://fcm.googleapis.com/fcm/send");
                string clave = Parametro(true, tarea, "clave-servidor");
                string token = Parametro(false, tarea, "token");
                string tema = Parametro(false, tarea, "tema");
                // Checked after rendering, so a token or topic template that renders to an empty
                // string also fails here.
                if (token == "" && tema == "") throw new Exception("No se especificó un token o un tema para el mensaje");
                string titulo = Parametro(false, tarea, "titulo");
                string cuerpo = Parametro(false, tarea, "cuerpo");
                string salida = Parametro(false, tarea, "campo-salida", "contenido");

                var mensaje = new JObject();
                // Two or more comma-separated tokens go to registration_ids. Otherwise the message
                // goes to "to", using the token, or "/topics/" plus tema when the token is empty,
                // so a token wins over tema when both are set. Example: "a,b" gives
                // registration_ids ["a","b"], while an empty token with tema "news" gives to
                // "/topics/news".
                string[] tokens = token.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 1)
                    mensaje["registration_ids"] = new JArray(tokens);
                else
                    mensaje["to"] = token != "" ? token : "/topics/" + tema;
                mensaje["notification"] = new JObject { ["title"] = titulo, ["body"] = cuerpo };

                HttpWebRequest peticion = (HttpWebRequest)WebRequest.Create(url);
                peticion.Method = "POST";
                peticion.ContentType = "application/json";
                // The server key travels in the Authorization header behind the "key=" prefix.
                peticion.Headers.Set("Authorization", "key=" + clave);
                byte[] datos = System.Text.Encoding.UTF8.GetBytes(mensaje.ToString());
                using (Stream flujo = peticion.GetRequestStream())
                    flujo.Write(datos, 0, datos.Length);

                // Counts devices from the split token list, so a single token logs "1
                // dispositivos".
                log.Info("FCM", "Enviando a " + (token != "" ? tokens.Length + " dispositivos" : "el tema " + tema));
                using (var respuesta = (HttpWebResponse)peticion.GetResponse())
                using (var lector = new StreamReader(respuesta.GetResponseStream()))
                    resultado.Campos[salida] = lector.ReadToEnd();
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                string err = e.Message;
                // A WebException carrying an HTTP response, such as a 4xx or 5xx status, has its
                // body read and appended to the message on a new line. Other failures keep only
                // the exception message.
                var http = (e as WebException)?.Response as HttpWebResponse;
                if (http != null)
                    using (var lector = new StreamReader(http.GetResponseStream()))
                        err += Environment.NewLine + lector.ReadToEnd();
                resultado.Campos["error"] = err;
                resultado.ReportarError(tarea.PasoOrigen.Nombre, err);
                log.Error(Nombre, e, "");
                resultado.Estado = EstadoRespuesta.Error;
            }
            return resultado;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string resultado = tarea.Campos[parametro].ToString();
            if (resultado == "")
            {
                if (requerido)
                    throw new Exception("Falta el parámetro " + parametro);
                resultado = defecto;
            }
            resultado = Mustache.Aplicar(resultado, tarea.Solicitud.Campos.Diccionario);
            // The server key is masked in the debug log, and every other value is logged as
            // rendered.
            log.Debug(Nombre, parametro, parametro == "clave-servidor" ? "****" : resultado);
            return resultado;
        }

    }
}
