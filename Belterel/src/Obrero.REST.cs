/*
 * Performs one HTTP request for a task step with HttpWebRequest and stores the response body in an
 * output field, as a string or as a byte array. URL, method, content type, headers, credentials
 * and certificate checking come from the step parameters. The body, given inline or read from a
 * file, is rendered as a template and sent as UTF-8. An HTTP error status becomes an error
 * response, or a completed one when exigir-ok is "no". Missing parameters and failures with no
 * HTTP response propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Belterel
{
    public class ObreroREST : IObrero
    {

        private ILog log;

        public string Descripcion => "Ejecuta una petición REST sin certificado de cliente";

        public string Nombre => "rest";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            // https://en.wikipedia.org/wiki/X.509
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            string encabrespuesta = "";

            // All parameters are resolved before the try block, so a missing url throws straight
            // to the caller instead of producing an error response.
            string url = Parametro(true, tarea, "url");
            string metodo = Parametro(false, tarea, "metodo", "GET");
            string tipo = Parametro(false, tarea, "tipo-contenido");
            string campoentrada = Parametro(false, tarea, "campo-entrada");
            // The body is read raw rather than through Parametro, so it is not rendered here. It
            // is rendered later against the data chosen by campo-entrada.
            string cuerpo = tarea.Campos["cuerpo"].ToString();
            string cuerpoarch = Parametro(false, tarea, "archivo-cuerpo");
            string salida = Parametro(false, tarea, "campo-salida", "contenido");
            string formato = Parametro(false, tarea, "formato-salida", "");
            string exigirok = Parametro(false, tarea, "exigir-ok", "si");
            // Si es inseguro ignora la validación del certificado
            string exigircert = Parametro(false, tarea, "exigir-cert", "si");

            string credenciales = Parametro(false, tarea, "credenciales", "ninguna");

            // Kept as the raw field value and used only when it is a string-to-object dictionary;
            // any other shape adds no headers.
            object encabezados = tarea.Campos["encabezados"];


            try
            {
                // Agregado para windows 7, para las redes donde se exija el protocolo segura TLS 1.2
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // ServicePointManager.SecurityProtocol, set just above, is a static setting, so
                // forcing TLS 1.2 applies to every later request in the process, not only this
                // one.
                HttpWebRequest peticion = (HttpWebRequest)WebRequest.Create(url);

                // Si debe ignorar la inseguridad
                if (exigircert.ToUpper() == "NO")
                    peticion.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((object sender, System.Security.Cryptography.X509Certificates.X509Certificate crt, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) => true);

                // The method string is passed through as given; GET is the default when the
                // parameter is empty.
                peticion.Method = metodo;
                if (tipo != "")
                    peticion.ContentType = tipo;

                // Configurar encabezados

                if (encabezados is IDictionary<string, object>)
                {
                    var encs = (encabezados as IDictionary<string, object>);
                    log.Info("Agregando Encabezados", encs.Count.ToString());
                    foreach (KeyValuePair<string, object> encabezado in encs)
                    {
                        // Header names are used as given, but each value is rendered against the
                        // request fields, so a value like "Bearer {{token}}" takes the request's
                        // token.
                        string svalor = Mustache.Aplicar(encabezado.Value.ToString(), solicitud.Campos.Diccionario);

                        // Only the header name is written to the log.
                        log.Info(encabezado.Key, "(valor oculto)");
                        peticion.Headers.Set(encabezado.Key, svalor);
                    }

                }

                // Compared case-insensitively; any value other than "windows", including the
                // default "ninguna", sends no credentials.
                if (credenciales.ToLower() == "windows")
                {
                    peticion.PreAuthenticate = true;
                    peticion.UseDefaultCredentials = true;
                    peticion.Credentials = CredentialCache.DefaultNetworkCredentials;
                }

                // The file named by archivo-cuerpo is used only when no inline body was given. Its
                // text is then rendered like an inline body.
                if (cuerpo == "" && cuerpoarch != "")
                    cuerpo = File.ReadAllText(cuerpoarch);

                // With no body at all, nothing is written to the request stream, which is the
                // usual case for GET.
                if (cuerpo != "")
                {
                    object datos;
                    // Without campo-entrada the template sees all request fields. Otherwise it
                    // sees only the named field as returned by Tarea.ObtenerCampoParametros.
                    if (campoentrada == "")
                        datos = solicitud.Campos.Diccionario;
                    else
                        datos = tarea.ObtenerCampoParametros(campoentrada);

                    string payload = Mustache.Aplicar(cuerpo, datos);

                    log.Info("PAYLOAD", payload);
                    using (Stream requestStream = peticion.GetRequestStream())
                    {
                        byte[] bytePayload = System.Text.Encoding.UTF8.GetBytes(payload);

                        requestStream.Write(bytePayload, 0, bytePayload.Length);
                    }
                }

                log.Info("Ejecutando peticion", metodo + " - " + url);

                using HttpWebResponse respuesta = (HttpWebResponse)peticion.GetResponse();
                // The status line and headers are only logged on success; they are stored only in
                // the error path below.
                encabrespuesta = respuesta.StatusCode + " - " + respuesta.StatusDescription + "\n" + respuesta.Headers.ToString();

                // Any formato other than "bin", compared case-insensitively, reads the body as
                // text with StreamReader's default UTF-8 decoding.
                if (formato.ToLower() != "bin")
                {
                    StreamReader bufferrespuesta = new StreamReader(respuesta.GetResponseStream());
                    string payloadrespuesta = bufferrespuesta.ReadToEnd();

                    log.Info("Response", encabrespuesta);
                    log.Debug("REST", "Payload", payloadrespuesta);
                    resultado.Campos[salida] = payloadrespuesta;
                }
                else
                {
                    log.Info("REST", "Leyendo buffer " + respuesta.ContentLength.ToString());

                    // In binary mode the whole stream is copied into memory and stored as a byte
                    // array, so the output field holds bytes rather than a string.
                    Stream flujo = respuesta.GetResponseStream();
                    System.IO.MemoryStream buffer = new System.IO.MemoryStream();

                    flujo.CopyTo(buffer);
                    byte[] archivo = buffer.ToArray();

                    resultado.Campos[salida] = archivo;
                    log.Info("REST", "Buffer obtenido " + archivo.Length.ToString());

                }

                resultado.Estado = EstadoRespuesta.Completada;

            }
            catch (WebException x)
            {
                using HttpWebResponse response = x.Response as HttpWebResponse;
                // A WebException without an HTTP response, such as a DNS or connection failure, is
                // rethrown unchanged to the caller.
                if(response == null)
                    throw;

                log.Error("REST", x, "");
                log.Debug("REST", "ERROR", encabrespuesta);
                // The error text joins status code, description, headers and the error body. It is
                // stored in the error field and reported under the step name.
                encabrespuesta = response.StatusCode + response.StatusDescription + "\n" + response.Headers.ToString();
                StreamReader bufferrespuesta = new StreamReader(response.GetResponseStream());
                encabrespuesta += bufferrespuesta.ReadToEnd();
                log.Debug("REST", "ERROR", encabrespuesta);
                // With exigir-ok set to "no", an HTTP error status still counts as completed. The
                // error text is recorded either way, so later steps can inspect it.
                if (exigirok.ToLower() == "no")
                    resultado.Estado = EstadoRespuesta.Completada;
                else
                    resultado.Estado = EstadoRespuesta.Error;
                resultado.Campos["error"] = encabrespuesta;
                resultado.ReportarError(tarea.PasoOrigen.Nombre, encabrespuesta);
                
            }
            catch (Exception e)
            {
                // Any other exception is logged and rethrown, so the caller, not this worker,
                // decides how it becomes a response.
                log.Error("REST", e, "");
                throw;
            }

            return resultado;

        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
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
