/*
 * Returns the history-log entries that contain a text within an inclusive date range, as JSON or
 * as raw lines, in one response field. AtenderTarea builds the default log path from configuration
 * and parses the date bounds. LogReader then writes into a memory stream, which is decoded as
 * UTF-8. Any failure, including an unparsable date, sets the Error state.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using Belterel.Util;

namespace Belterel
{
    /// <summary>
    /// Extrae de historia.log las ejecuciones que contienen un texto en un rango de fechas
    /// </summary>
    public class ExtraerLog : IObrero
    {
        private ILog log;

        public string Nombre => "extraer-log";

        public string Descripcion => "Extrae del historial (historia.log) las ejecuciones que contienen un texto dentro de un rango de fechas";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string rutalog = ConfigurationManager.AppSettings["ruta-log"] ?? "log";
                string tipolog = ConfigurationManager.AppSettings["tipo-log"] ?? "yyyyMMdd";
                // The default path is the configured log folder ("log" if unset), then a subfolder
                // named by the current date in the tipo-log format (yyyyMMdd unless configured),
                // then historia.log.
                string ruta = Parametro(false, tarea, "ruta", Path.Combine(rutalog, DateTime.Now.ToString(tipolog), "historia.log"));
                string filtro = Parametro(false, tarea, "filtro", "");
                string desde = Parametro(false, tarea, "desde", "");
                string hasta = Parametro(false, tarea, "hasta", "");
                string formato = Parametro(false, tarea, "formato", "text/json");
                string campo = Parametro(false, tarea, "campo-salida", "contenido");

                using (var salida = new MemoryStream())
                {
                    // An empty bound means unbounded, because MinValue and MaxValue admit every
                    // dated line. DateTime.Parse uses the current culture, so day and month order
                    // follows the machine settings.
                    new LogReader(ruta).Consultar(filtro,
                        desde == "" ? DateTime.MinValue : DateTime.Parse(desde),
                        hasta == "" ? DateTime.MaxValue : DateTime.Parse(hasta),
                        formato, salida);
                    // LogReader writes UTF-8, so decoding with the same encoding restores the
                    // text.
                    respuesta.Campos[campo] = Encoding.UTF8.GetString(salida.ToArray());
                }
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
