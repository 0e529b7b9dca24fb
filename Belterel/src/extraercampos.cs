/*
 * Captures fields from a file through a mapping definition, using Builder.CapturarParametros, and
 * returns them in the response. A non-empty result is nested under campo-salida when that is
 * given, or otherwise copied entry by entry into the response's fields. An empty result ends as
 * Error without an "error" field. Exceptions, such as a missing parameter, are caught and end as
 * Error with the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belterel
{
    public class ExtraerCampos : IObrero
    {
        private ILog log;

        public string Nombre => "extraer-campos";

        public string Descripcion => "Extrae los campos de un archivo";


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try
            {
                string mapPDF      = Parametro(true, tarea, "archivo-definicion");
                string archivoPDF  = Parametro(true, tarea, "archivo-entrada");
                string campoSalida = Parametro(false, tarea, "campo-salida");
                log.Info(Nombre, "Captura de parametros " + mapPDF + " de " + archivoPDF);

                // Tomar archivo PDF y archivo de definicion de mapeo para retornar toda la captura de regiones
                Builder builder             = new Builder(log);
                var result                  = builder.CapturarParametros(mapPDF, archivoPDF);
                if (result.Count > 0)
                {
                    if (campoSalida != "")
                    {
                        respuesta.Campos[campoSalida] = result;
                    }
                    else
                    {
                        foreach (KeyValuePair<string, object> r in result)
                            respuesta.Campos[r.Key] = r.Value;
                    }

                    respuesta.Estado = EstadoRespuesta.Completada;

                    // Builds a log line such as "{a=1,b=}": pairs are joined by commas, and a null
                    // value turns into an empty string through ?. and concatenation.
                    string contenido = "{" + string.Join(",", result.Select(kv => kv.Key + "=" + kv.Value?.ToString()).ToArray()) + "}";

                    log.Info("Contenido", contenido);
                }
                else
                {
                    log.Info(Nombre, "No se encontraron resultados en la captura de parárametros.");
                    respuesta.Estado = EstadoRespuesta.Error;
                }
            }
            catch (Exception ex)
            {
                respuesta.Campos["error"] = ex.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            return respuesta;
        }
        /// <summary>
        /// An empty value counts as missing or takes the default, and the result is rendered as a
        /// template against the request's fields before being logged.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    valor = defecto;
                }
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }
    }
}
