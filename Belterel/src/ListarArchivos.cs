/*
 * Lists the files in a folder that match a pattern and attaches one sub-response per file, each
 * holding only the file name in a chosen field. Folder, filter and field come through Parametro,
 * which reads task fields and expands them with Mustache.Aplicar against the request's fields.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Xml.Serialization;
using eLog = System.Diagnostics.EventLog;

namespace Belterel
{
    /// <summary>
    /// Crea una tarea por cada uno de los archivos de una carpeta
    /// </summary>
    internal class ListarArchivos : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "listar-archivos"; }
        }
        public string Descripcion
        {
            get { return "Crea una tarea por cada uno de los archivos en una carpeta"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try {
                // "carpeta" can be empty only because "ruta" is tried next; when both are empty,
                // Parametro throws for "ruta".
                string carpeta = Parametro(false, tarea, "carpeta");
                if (carpeta == "")
                    carpeta = Parametro(true, tarea, "ruta");
                string filtro = Parametro(false, tarea, "filtro", "*.*");
                string campo = Parametro(false, tarea, "campo-salida", "archivo");
                // The state stays Inoperante unless the loop runs at least once. An empty folder,
                // or a filter that matches nothing, therefore returns Inoperante with no
                // sub-responses.
                respuesta.Estado = EstadoRespuesta.Inoperante;
                // EnumerateFiles yields files lazily. A missing folder throws here, and the outer
                // catch turns that into an Error response.
                foreach (string arch in Directory.EnumerateFiles(carpeta, filtro))
                {
                    try
                    {
                        log.Info("Procesando archivo: ", arch);
                        IRespuesta subres = new Documento(solicitud);
                        // Path.GetFileName drops the folder, so a file at carpeta/a.txt is stored
                        // as "a.txt".
                        subres.Campos[campo] = Path.GetFileName(arch);
                        respuesta.AnexarRespuesta(subres);
                    }
                    catch (Exception err)
                    {
                        // A failure on one file is only logged, and the loop goes on to the next
                        // file.
                        log.Error("Procesando archivo " + arch, err);
                    }
                    respuesta.Estado = EstadoRespuesta.Completada;
                }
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
        /// An empty task value throws when the parameter is required and otherwise takes the
        /// default; the result is expanded with the request's fields.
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
