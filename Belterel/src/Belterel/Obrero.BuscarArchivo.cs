/*
 * Checks whether a file exists, either at an exact path or as the first match of a pattern in one
 * folder. It then turns the outcome into a response state according to the exigir mode.
 * AtenderTarea stores the logger in the log field before reading any parameter, because Parametro
 * logs through it. Every parameter passes through Parametro, which expands templates against the
 * request fields. Any exception becomes an Error response carrying the message.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Belterel
{
    class BuscarArchivo : IObrero
    {
        ILog log;
        public string Nombre => "buscar-archivo";

        public string Descripcion => "Busca un archivo en una carpeta";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;

            IRespuesta resultado = new Documento(solicitud);

            try
            {
                string ruta = Parametro(true, tarea, "ruta");
                string filtro = Parametro(false, tarea, "filtro", "");
                string exigir = Parametro(false, tarea, "exigir", "no").ToLower();
                string campo = Parametro(false, tarea, "campo-salida", "archivo");

                bool existearchivo;
                string archivo = "";
                if (filtro == "")
                {
                    archivo = ruta;
                    existearchivo = System.IO.File.Exists(ruta);
                }else
                {
                    // With a filter, ruta must be a directory. Only its top level is searched and
                    // the first entry returned is kept, so several matches still yield a single
                    // path.
                    var archivos = System.IO.Directory.GetFiles(ruta, filtro, System.IO.SearchOption.TopDirectoryOnly);
                    existearchivo = archivos.Length > 0;
                    archivo = existearchivo ? archivos[0] : "" ;
                }

                // exigir selects the state. si gives Completada when the file is found and Error
                // when it is missing. evitar inverts this. Any other value gives Completada when
                // found and Inoperante when missing. The path is written to the output field only
                // when a file was found.
                if (existearchivo)
                {
                    log.Info("Buscar", "Archivo encontrado");
                    resultado.Campos[campo] = archivo;
                    if (exigir == "evitar")
                        resultado.Estado = EstadoRespuesta.Error;
                    else 
                        resultado.Estado = EstadoRespuesta.Completada;
                }else
                {
                    log.Info("Buscar", "Archivo inexistente");
                    if (exigir == "si")
                        resultado.Estado = EstadoRespuesta.Error;
                    else if (exigir == "evitar" )
                        resultado.Estado = EstadoRespuesta.Completada;
                    else
                        resultado.Estado = EstadoRespuesta.Inoperante;
                }
            }
            catch (Exception e)
            {
                resultado.Campos["error"] = e.Message;
                resultado.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                log.Error(Nombre, e, "");
                resultado.Estado = EstadoRespuesta.Error;
            }

            return resultado;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // Reads the raw task field. An empty value makes a required parameter throw, or falls
            // back to the default. The default then goes through the same template expansion as a
            // supplied value.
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
