/*
 * Turns a request field into a string in a new response. An XmlDocument becomes its InnerXml, a
 * string is copied as it is, and any other value is serialized with JsonUtil. Parameters come
 * through Parametro with Mustache expansion, and errors are logged and rethrown rather than
 * returned as an Error response.
 */
using System;
using System.Xml;

namespace Belterel
{
    internal class Serializar : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "serializar"; }
        }
        public string Descripcion
        {
            get { return "Convierte en cadena un campo tipo objeto"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try {
                string res = "";

                // Because the parameter is required, an empty value throws before the "contenido"
                // default could apply.
                string campoentrada = Parametro(true, tarea, "campo-entrada", "contenido");
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                string formato = Parametro(false, tarea, "formato", "text/json");
                log.Debug("Serializar", "Salida", res);
                object cont = solicitud.Campos[campoentrada];
                // These are exact type checks, so a subclass of XmlDocument goes to the JSON
                // branch. A null field value makes GetType throw, which is logged and rethrown.
                if (cont.GetType().Equals(typeof(XmlDocument)))
                {
                    res = ((XmlDocument)cont).InnerXml;
                }
                else if (cont.GetType().Equals(typeof(string)))
                {
                    res = cont.ToString();
                }
                else
                {
                    res = JsonUtil.Serialize(cont);
                }
                respuesta.Campos[campo] = res;
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception err) {
                log.Error("SERIALIZAR", err);
                throw err;
            }
            return respuesta;
        }

        /// <summary>
        /// An empty task value throws when required and otherwise takes the default, then it is
        /// expanded with the request's fields.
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
