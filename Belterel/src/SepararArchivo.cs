/*
 * Splits a text file into parts at each line that matches a regular expression and attaches one
 * sub-response per non-empty part, holding that part's lines joined by newlines. AtenderTarea
 * streams the file line by line and collects lines into the current part. Anexar flushes a part at
 * each separator and once at end of file. The response stays Inoperante until a first part is
 * attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Belterel
{
    /// <summary>
    /// Crea una tarea por cada una de las partes de un archivo de texto, separadas por las líneas que cumplen una expresión
    /// </summary>
    internal class SepararArchivo : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "separar-archivo"; }
        }
        public string Descripcion
        {
            get { return "Crea una tarea por cada una de las partes de un archivo de texto, separadas por las líneas que cumplen una expresión regular"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try {
                string ruta = Parametro(true, tarea, "ruta");
                string separador = Parametro(true, tarea, "separador");
                // Any value other than "si", compared after ToLower, drops separator lines from
                // the output.
                string incluir = Parametro(false, tarea, "incluir-separador", "si").ToLower();
                string codif = Parametro(false, tarea, "codificacion", "UTF-8");
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                respuesta.Estado = EstadoRespuesta.Inoperante;
                // The pattern is not anchored, so it matches anywhere in a line unless the
                // expression itself uses ^ or $.
                Regex regex = new Regex(separador);
                List<string> parte = new List<string>();
                foreach (string linea in File.ReadLines(ruta, System.Text.Encoding.GetEncoding(codif)))
                {
                    // Traced with separator "^--$" and lines A, --, B, --: with "si" the parts are
                    // [A], [--, B], [--]; with any other value they are [A], [B], and the trailing
                    // empty part is dropped.
                    if (regex.IsMatch(linea))
                    {
                        Anexar(respuesta, solicitud, parte, campo);
                        parte = new List<string>();
                        if (incluir == "si")
                            parte.Add(linea);
                    }
                    else
                        parte.Add(linea);
                }
                // Flushes the lines after the last separator. Without this call the final part
                // would be lost.
                Anexar(respuesta, solicitud, parte, campo);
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

        private void Anexar(IRespuesta respuesta, ISolicitud solicitud, List<string> parte, string campo)
        {
            // Empty parts produce no sub-response, for example a leading separator without
            // inclusion or two adjacent separators.
            if (parte.Count == 0) return;
            // Numbers the part as one more than the sub-responses already attached, so only
            // non-empty parts are counted.
            log.Info("Parte", (respuesta.Anexos.Count + 1) + ": " + parte.Count + " líneas");
            IRespuesta subres = new Documento(solicitud);
            subres.Campos[campo] = string.Join(Environment.NewLine, parte);
            respuesta.AnexarRespuesta(subres);
            respuesta.Estado = EstadoRespuesta.Completada;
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
