using System;

namespace Belterel
{
    /// <summary>
    /// Moves a single file when "ruta" is blank. Otherwise it moves every file in "ruta" that
    /// matches the "archivo" pattern into the folder "destino".
    /// </summary>
    public class Mover : IObrero
    {
        ILog log;
        public string Nombre => "mover";

        public string Descripcion => "Mueve uno o varios archivos del sistema de archivos";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;

            IRespuesta resultado = new Documento(solicitud);

            try
            {
                string ruta = Parametro(false, tarea, "ruta", "");
                string archivo = Parametro(true, tarea, "archivo", "");
                string destino = Parametro(true, tarea, "destino");
                string abortar = Parametro(false, tarea, "abortar", "no");
                string reemplazar = Parametro(false, tarea, "reemplazar", "no");
                

                // Without ruta, archivo and destino are both full file paths.
                if (ruta == "")
                {
                    try
                    {

                        // File.Move throws if the target exists, so "reemplazar" = "si" deletes
                        // the target first.
                        if (reemplazar.ToLower() == "si" && System.IO.File.Exists(destino))
                            System.IO.File.Delete(destino);
                        System.IO.File.Move(archivo, destino);
                        
                    }
                    catch (Exception e)
                    {
                        log.Error("MOVER", e, "");
                        // Failures are only logged unless "abortar" is exactly lowercase "si".
                        // Only then do they reach the outer catch and turn the task into Error;
                        // otherwise the task still ends Completada.
                        if (abortar == "si") throw e;
                    }
                }
                else
                {
                    // archivo is a search pattern, e.g. "*.xml". Each file keeps its own name
                    // under destino, so destino must be a folder here.
                    foreach (var archfuente in System.IO.Directory.GetFiles(ruta, archivo))
                    {
                        try
                        {
                            log.Info("MOVIENDO", archfuente + " => " + destino + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(archfuente));
                            
                            if (reemplazar.ToLower() == "si" && System.IO.File.Exists(destino + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(archfuente)))
                                System.IO.File.Delete(destino + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(archfuente));

                            System.IO.File.Move(archfuente, destino + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(archfuente));
                            
                        }
                        catch (Exception e)
                        {
                            log.Error("MOVER", e, "");
                            // Aborting stops the loop, and files already moved stay where they
                            // were moved.
                            if (abortar == "si") throw e;
                        }

                    }
                }

                resultado.Estado = EstadoRespuesta.Completada;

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
