/*
 * Writes request data to a file: either all request fields serialized together, or one field as
 * JSON or as decoded base64 bytes. Parameters come through Parametro, which expands them with
 * Mustache.Aplicar against the request's fields. The output path is checked by
 * GuardarArchivo.EnSuCarpeta against the raw task template. One "codificacion" value chooses both
 * base64 decoding and the text encoding, and failures become an Error response with an "error"
 * field.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Xml.Schema;
using Nustache;
using Nustache.Core;

namespace Belterel
{
    /// <summary>
    /// Guarda las variables de la solicitud en un archivo.
    /// </summary>
    public class GuardarVariables : Belterel.IObrero
    {
        private ILog log;
        public string Nombre
        {
            get { return "guardar-variables"; }
        }

        public string Descripcion
        {
            get { return "Guarda un archivo json con las variables solicitadas"; }
        }

        public IRespuesta  AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try {
                string campo = Parametro(false, tarea, "campo"); //Cuando se envía en esta opción se omite campos y se devuelve este en su lugar.
                // The raw task value is passed as the template so that EnSuCarpeta can find the
                // literal folder before the first "{{". The second argument is the expanded,
                // required path.
                string ruta = GuardarArchivo.EnSuCarpeta(tarea.Campos["ruta"].ToString(), Parametro(true, tarea, "ruta"));
                string codificacion = Parametro(false, tarea, "codificacion", "");
                string cont;
                if (campo == "")
                {
                    cont = solicitud.Campos.Serializar();
                } else {
                    // In base64 mode the field's text is decoded to bytes further below; in any
                    // other mode the field is serialized with JsonUtil.
                    cont = codificacion == "base64" ? solicitud.Campos[campo].ToString() : JsonUtil.Serialize( solicitud.Campos[campo]);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
                if (codificacion == "base64")
                {
                    // Invalid base64 throws a FormatException, which becomes an Error response.
                    File.WriteAllBytes(ruta, Convert.FromBase64String(cont));
                }
                else
                {
                    // Any value other than "ascii", "ansi" or "utf-16" (ignoring case), including
                    // the empty default, writes UTF-8.
                    System.Text.Encoding encoding = System.Text.Encoding.UTF8;
                    if (codificacion.ToLower() == "ascii")
                        encoding = System.Text.Encoding.ASCII;
                    if (codificacion.ToLower() == "ansi")
                        encoding = System.Text.Encoding.Default;
                    if (codificacion.ToLower() == "utf-16")
                        encoding = System.Text.Encoding.Unicode;
                    File.WriteAllText(ruta, cont, encoding);
                }
                log.Info(Nombre, "Exitoso!");
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception err)
            {
                respuesta.Campos["error"] = err.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, err.Message);
                log.Error(Nombre, err);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }

        /// <summary>
        /// Non-blank strings starting with '&lt;' are parsed as XML, and those starting with '{' or
        /// '[' as JSON. A stored XmlDocument yields its root element, and anything else is returned
        /// unchanged.
        /// </summary>
        private object ObtenerCampoParametros(ISolicitud solicitud, string campoparams)
        {
            object original = solicitud.Campos[campoparams];
            if (original.GetType().Equals(typeof(string)) && original.ToString().Trim() != "")
            {
                string ss = original.ToString().TrimStart().Substring(0, 1);
                if (ss == "<")
                {
                    System.Xml.XmlDocument d = new System.Xml.XmlDocument();
                    d.LoadXml(original.ToString());
                    return d;
                }
                if (ss == "{" || ss == "[")
                {
                    return JsonUtil.Parse(original.ToString());
                }
            }
            if (original.GetType().Equals(typeof(System.Xml.XmlDocument)))
            {
                return ((System.Xml.XmlDocument)original).DocumentElement;
            }
            else
                return original;
        }

        /// <summary>
        /// An empty task value throws when required and otherwise takes the default. The result is
        /// expanded with the request's fields and logged at debug level.
        /// </summary>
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
