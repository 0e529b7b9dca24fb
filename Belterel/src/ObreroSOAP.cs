/*
 * Calls a SOAP service for a task step. AtenderTarea reads a template file, renders it with
 * Nustache against the request fields, and posts it as XML through LlamarMetodo. The reply body,
 * or the HTTP error body, is stored in an output field either way. A 200 status marks the response
 * completed. Any other status becomes an error whose message comes from ObtenerDescripcion.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Nustache.Core;

namespace Belterel
{
    internal class ObreroSOAP : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "soap"; }
        }

        public string Descripcion
        {
            get { return "Ejecuta una petición SOAP"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            IRespuesta respuesta = new Documento(solicitud);
            log = logger;
            try
            {
                string res;
                // The plantilla parameter is a file path. Its contents, not the parameter itself,
                // form the SOAP envelope.
                string plantilla = Parametro(true, tarea, "plantilla");
                log.Info("Plantilla", plantilla);
                string modelo = File.ReadAllText(plantilla);

                HttpStatusCode st;
                string url = Parametro(true, tarea, "url");
                log.Info("url", url);
                // action and campo-salida are read from the step's own fields rather than through
                // Tarea.Campos, so they get no fallback to request fields and no template
                // rendering.
                string metodo = tarea.PasoOrigen.Campos["action"].ToString();
                log.Info("action", metodo);
                string salida = tarea.PasoOrigen.Campos["campo-salida"].ToString();
                if (salida == "") salida = "contenido";
                log.Info("campo salida", salida);
                res = LlamarMetodo(url, metodo, modelo, solicitud.Campos, out st);
                // The body is stored even when the call failed, so the raw fault envelope stays
                // available beside the error field.
                respuesta.Campos[salida] = res;
                // Only an exact 200 counts as success. Any other status taken from an error
                // response leads to the fault lookup.
                if (st == HttpStatusCode.OK)
                {
                    respuesta.Estado = EstadoRespuesta.Completada;
                }
                else
                {
                    string mensaje = ObtenerDescripcion(res);
                    respuesta.Campos["error"] = mensaje;
                    respuesta.ReportarError(tarea.PasoOrigen.Nombre, mensaje);
                    respuesta.Estado = EstadoRespuesta.Error;
                }
            }
            catch (Exception err) {
                log.Error(Nombre, err, tarea.Id);
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, err.Message);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }

        /// <summary>
        /// Takes the text of the first element named faultstring in no namespace. If the XML has
        /// none, it returns a fixed generic message. If the body is not XML, it returns the parser
        /// message followed by the raw body.
        /// </summary>
        private string ObtenerDescripcion(string respuesta)
        {
            try
            {
                XmlDocument resp = new XmlDocument();
                resp.LoadXml(respuesta);
                XmlNode err = resp.SelectSingleNode("//faultstring");
                if (err != null)
                    return err.InnerText;
                return "Error al llamar el servicio Web";
            }
            catch (Exception err)
            {
                return err.Message + " "+ respuesta;
            }
        }

        /// <summary>
        /// Posts the rendered envelope and returns the reply body, setting status from the
        /// response. An HTTP error response is read the same way, with its status, so callers see
        /// status and body instead of an exception. Failures with no response are rethrown.
        /// </summary>
        public string LlamarMetodo(string url, string metodo, string plantilla, MapaCampos campos, out HttpStatusCode status)
        {
            string salida = "";
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Nustache renders the template against the request fields' dictionary, the same
                // data Parametro uses for parameter values.
                string parametros = Render.StringToString(plantilla, campos.Diccionario, null);

                log.Debug("SOAP", "Request", parametros);
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);

                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                // The action parameter is sent verbatim as the SOAPAction header.
                request.Headers["SOAPAction"] = metodo;

                using (Stream stream = request.GetRequestStream())
                {
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(parametros);
                    stream.Write(data, 0, data.Length);
                }
                using var response = (HttpWebResponse)request.GetResponse();
                log.Debug("SOAP", "Status", response.StatusDescription);
                log.Debug("SOAP", "Response Headers", response.Headers.ToString());
                var respuesta = new StreamReader(response.GetResponseStream());
                salida = respuesta.ReadToEnd();
                log.Debug("SOAP", "Response Body", salida);

                status = response.StatusCode;
            }
            catch (WebException err)
            {
                using HttpWebResponse errw = err.Response as HttpWebResponse;
                // A WebException with no HTTP response leaves status unassigned, so it must be
                // rethrown rather than returned.
                if (errw == null) throw;
                log.Error("SOAP", err);
                log.Debug("SOAP", "ERROR", salida);
                StreamReader sr = new StreamReader(errw.GetResponseStream());
                salida += sr.ReadToEnd();

                // The status comes from the error response, such as 500 for a SOAP fault, which
                // makes AtenderTarea take the fault branch.
                status = errw.StatusCode;
                log.Debug("SOAP", "ERROR", salida);

            }
            catch (Exception err) {
                log.Error("SOAP", err);
                throw err;
            }
            return salida;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string val = tarea.Campos[parametro].ToString();
            if (val == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                val = defecto;
            }
            val = Mustache.Aplicar(val, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, val);
            return val;
        }
    }
}
