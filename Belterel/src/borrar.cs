/*
 * Deletes files named by task parameters. With no ruta, archivo is taken as a single file path.
 * With ruta, archivo is a search pattern matched under that directory, in its top level only, or
 * in all subdirectories when subdirs or recursivo is "si". A failure on one file is logged and the
 * loop moves on, unless abortar is "si"; then it escapes to the outer catch and the response
 * becomes Error, while files removed before that stay removed.
 */
using System;
using System.IO;

namespace Belterel
{
    public class Borrar : IObrero
    {
        private ILog log;
        public  string Nombre => "borrar";

        public string Descripcion => "Borra uno o varios archivos del sistema de archivos";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            try
            {
                string ruta = Parametro(false, tarea, "ruta");
                string archivo = Parametro(true, tarea, "archivo");
                // Flag parameters are later compared exactly against lowercase "si", so values
                // such as "Si" or "yes" leave the option off.
                string subdirs = Parametro(false, tarea, "subdirs", "no");
                string recursivo = Parametro(false, tarea, "recursivo", "no");
                string abortar = Parametro(false, tarea, "abortar", "no");

                // se buscan los archivos especificados en el formato
                if (ruta == "")
                {
                    try
                    {
                        File.Delete(archivo);
                    }
                    catch (Exception ex)
                    {
                        log.Error("BORRAR", ex);
                        if (abortar == "si")
                            throw ex;
                    }
                }
                else
                {
                    // EnumerateFiles yields lazily, so files are deleted while the directory is
                    // still being walked. A missing ruta throws here, outside the per-file try,
                    // and always ends in Error whatever abortar says.
                    foreach (string file in Directory.EnumerateFiles(ruta, archivo, subdirs == "si" || recursivo == "si" ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            log.Error("BORRAR", ex);
                            if (abortar == "si")
                                throw ex;
                        }
                    }
                }
                result.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                result.Campos["error"] = ex.Message;
                result.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }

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
