/*
 * Zips files from a folder in one of three modes: all files matching a filter, a comma list of
 * named files, or numbered batches that each get their own zip. Parameters come through Parametro
 * and are rendered against the request fields. Any failure becomes an Error response.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Belterel
{
    /// <summary>
    /// Esta clase podría representar un objeto obrero, su función es encapsular un conjunto de archivos en un archivo zip
    /// </summary>
    internal class Comprimir : IObrero
    {
        ILog log;

        public String Nombre
        {
            get { return "comprimir"; }
        }

        public String Descripcion
        {
            get { return "Comprime un conjunto de archivos en un archivo ZIP"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            var ok_return = new Documento(solicitud);
            try
            {
                string ruta = Parametro(true, tarea, "ruta");
                string filtro = Parametro(false, tarea, "filtro", "*.*");
                string destino = Parametro(true, tarea, "destino");
                string rutas_relativas = Parametro(false, tarea, "rutas-relativas", "si");
                string campo_salida = Parametro(false, tarea, "campo-salida", "destino");
                string archivos_especificos = Parametro(false, tarea, "archivos-especificos");
                // A non-numeric lote makes int.Parse throw, which ends in the Error response. A
                // value of 0 or less disables batching.
                int lote = int.Parse(Parametro(false, tarea, "lote", "0"));

                // The folder is listed even when archivos-especificos is given, so ruta must exist
                // in every mode.
                string[] archivos = Directory.GetFiles(ruta, filtro);
                if (lote > 0)
                {
                    // The raw destino template is read again because the value rendered by
                    // Parametro was fixed before nro-lote existed. Each batch renders the template
                    // with its own number.
                    destino = tarea.Campos["destino"].ToString();
                    // Float division rounds the batch count up. For example, 10 files with lote 4
                    // give 2.5, so i runs 0, 1, 2 and the batches hold 4, 4 and 2 files.
                    for (int i = 0; i < (float)archivos.Length / (float)lote; i++)
                    {
                        var lote_archivos = archivos.Skip(i * lote).Take(lote).ToArray();
                        //macroreemplazos
                        tarea.Solicitud.Campos["nro-lote"] = i + 1;
                        // nro-lote counts from 1 and stays in the request fields after the loop.
                        // If destino does not use it, every batch targets the same zip and only
                        // the last one remains.
                        var nombre_paquete = Mustache.Aplicar(destino, tarea.Solicitud.Campos.Diccionario);
                        var nombre_comprimido = EmpaquetarArchivo(nombre_paquete, lote_archivos);
                        var actuales = new Documento(solicitud);
                        actuales.Campos[campo_salida] = nombre_comprimido;
                        // Each batch becomes a child response holding its zip name, not a field on
                        // ok_return.
                        ok_return.AnexarRespuesta(actuales);
                    }
                }
                else
                {
                    if (!archivos_especificos.Equals("")) //se ingres archivos para comprimir
                    {
                        var files = new System.Collections.Generic.List<string>();
                        // Names are split on commas without trimming, so "a.txt, b.txt" yields "
                        // b.txt". Only the exact value "si" joins each name to ruta; any other
                        // value uses the names as given.
                        var lista_archivos = archivos_especificos.Split(',');
                        foreach (var x in lista_archivos)
                        {
                            if (rutas_relativas == "si")
                                files.Add(ruta + System.IO.Path.DirectorySeparatorChar + x);
                            else
                                files.Add(x);
                        }
                        //Lista de archivos ingresados para comprimir
                        log.Info("archivos - especificos", "Agregando archivos " + archivos_especificos + " para comprimir");
                        ok_return.Campos[campo_salida] = EmpaquetarArchivo(destino, files.ToArray());
                    }
                    else
                    {
                        ok_return.Campos[campo_salida] = EmpaquetarArchivo(destino, archivos);
                    }
                }
                ok_return.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("COMPRIMIR", ex, "");
                ok_return.ReportarError(Nombre, ex.Message);
                ok_return.Estado = EstadoRespuesta.Error;
            }
            return ok_return;
        }

        /// <summary>
        /// Esta es una función general que encapsula algunos archivos en un zip
        /// </summary>
        /// <param name="rutazip">archivo zip de salida</param>
        /// <param name="archivos">lista de archivos que se van a encapsular</param>
        /// <returns></returns>
        public static string EmpaquetarArchivo(string rutazip, string[] archivos)
        {
            // Any existing zip at the target path is deleted first, so ZipArchiveMode.Create
            // starts from an empty file.
            File.Delete(rutazip);
            using (ZipArchive za = ZipFile.Open(rutazip, ZipArchiveMode.Create))
            {
                // The zip itself is skipped when it sits in the folder being packed and matches
                // the filter. Entries keep only the file name, dropping folder paths.
                foreach (string archivo in archivos)
                    if (Path.GetFullPath(archivo) != Path.GetFullPath(rutazip))
                        za.CreateEntryFromFile(archivo, Path.GetFileName(archivo));
                za.Dispose();
            }
            // Only the zip's file name is returned, without its folder.
            return Path.GetFileName(rutazip);
        }

        /// <summary>
        /// Sacar un parametro de configuracion - 
        /// si es requerido, lanza una excepcion
        /// </summary>
        /// <param name="requerido"></param>
        /// <param name="tarea"></param>
        /// <param name="parametro"></param>
        /// <param name="defecto"></param>
        /// <returns></returns>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // An empty value throws when the parameter is required, and otherwise takes defecto.
            // Either way the result is rendered as a template against the request fields, so
            // defaults may contain tags too.
            string value = tarea.Campos[parametro].ToString();
            if (value == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                value = defecto;
            }
            value = Mustache.Aplicar(value, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, value);
            return value;
        }
    }
}
