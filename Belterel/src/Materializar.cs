/*
 * Turns text into an object and stores it in an output field of a new response: XML becomes an
 * XmlDocument, and anything else becomes whatever JsonUtil.Parse returns. The text comes from the
 * "texto" parameter or, when that is empty, from a request field. Failures are logged and rethrown
 * instead of producing an Error response.
 */
using System;
using System.Xml;

namespace Belterel
{
    internal class Materializar : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "materializar"; }
        }
        public string Descripcion
        {
            get { return "Convierte una cadena en un objeto"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string texto = Parametro(false, tarea, "texto");
                string campoentrada = Parametro(false, tarea, "campo-entrada", "contenido");
                // Literal text takes priority. The request field named by campo-entrada (default
                // "contenido") is read only when "texto" is empty.
                if (texto == "")
                    texto = solicitud.Campos[campoentrada].ToString();
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                string formato = Parametro(false, tarea, "formato", "text/json");
                // The exception carries the input field's name even when the text was expected to
                // come from "texto".
                if (texto == "")
                {
                    throw new ArgumentNullException(campoentrada);
                }
                // This is an exact, case-sensitive match: "text/xml" loads XML, and any other
                // value, including "TEXT/XML", is parsed as JSON.
                if (formato == "text/xml")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(texto);
                    respuesta.Campos[campo] = doc;
                    log.Debug("Materializar", "salida", doc.ToString());
                    log.Debug("Materializar", "contenido", doc.OuterXml);
                }
                else
                {
                    object res = JsonUtil.Parse(texto);
                    respuesta.Campos[campo] = res;
                    log.Debug("Materializar", "salida", res.ToString());
                    log.Debug("Materializar", "contenido", JsonUtil.Serialize(res));
                }
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception err) {
                log.Error("Materializar", err);
                // The caller receives the exception, and the response built above is dropped.
                throw err;
            }
            return respuesta;
        }

        /// <summary>
        /// An empty task value throws when the parameter is required and otherwise takes the
        /// default, then it is expanded and logged.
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
