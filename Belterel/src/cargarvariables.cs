/*
 * Loads variables from a file and returns each one as a response field. AtenderTarea reads the
 * path, format and encoding name. It then dispatches on the format, compared case-insensitively,
 * to LeerJson or LeerIni, which both write into the same response. An unknown format, an unknown
 * encoding name or an unreadable file ends the task as Error with the message in "error".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Belterel
{
    class CargarVariables : IObrero
    {
        private ILog log;

        public string Nombre => "cargar-variables";

        public string Descripcion => "Carga un conjunto de variables desde un archivo y los entrega en la respuesta";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string ruta = Parametro(true, tarea, "ruta");
                string formato = Parametro(false, tarea, "formato", "ini");
                string codificacion = Parametro(false, tarea, "codificacion", "UTF-8");

                
                if (formato.ToLower() == "json")
                {
                    LeerJson(ruta, codificacion, respuesta);
                }
                else if (formato.ToLower() == "ini")
                {
                    LeerIni(ruta, codificacion, respuesta);
                }
                else
                {
                    throw new Exception("Formato de archivo no soportado: " + formato);
                }
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                respuesta.Campos["error"] = ex.Message;
                respuesta.ReportarError(tarea.PasoOrigen.Nombre, ex.Message);
                log.Error(Nombre, ex);
                respuesta.Estado = EstadoRespuesta.Error;
            }
            log.Debug(Nombre, "RESPUESTA", respuesta.ToString());
            return respuesta;
        }

        private void LeerJson(string ruta, string codificacion, IRespuesta respuesta)
        {
            // Only the top-level keys of the JSON object become fields; nested values are stored
            // as whatever JsonUtil produced for them.
            string contenido = File.ReadAllText(ruta, Encoding.GetEncoding(codificacion));
            Dictionary<string, object> datos = JsonUtil.Parse<Dictionary<string, object>>(contenido);
            foreach (var campo in datos)
            {
                respuesta.Campos[campo.Key] = campo.Value;
            }
        }

        /// <summary>
        /// Parses INI text line by line without section support. Blank lines are skipped, as are
        /// lines whose first non-blank character is ';', '#' or '['. Keys from different sections
        /// therefore share one namespace, and a later duplicate overwrites an earlier one.
        /// </summary>
        private void LeerIni(string ruta, string codificacion, IRespuesta respuesta)
        {
            IEnumerable<string> lineas = File.ReadLines(ruta, Encoding.GetEncoding(codificacion));
            int numError = 1;
            foreach (string linea in lineas)
            {
                if (linea.TrimStart().Length > 0)
                {
                    string primerChar = linea.TrimStart().Substring(0, 1);
                    if (primerChar != ";" && primerChar != "#" && primerChar != "[")
                    {
                        // The line is split at its first '=', so "url = a=b" gives field "url"
                        // with value "a=b"; both sides are trimmed.
                        int pos = linea.IndexOf('=');
                        if (pos > 0 && pos < linea.Length)
                        {
                            string campo = linea.Substring(0, pos).Trim();
                            string valor = linea.Substring(pos + 1).Trim();
                            respuesta.Campos[campo] = valor;
                        }
                        else
                        {
                            // A line with no '=', or one that starts with it, is kept as
                            // error-ini-1, error-ini-2 and so on in order of appearance, instead
                            // of failing the load.
                            respuesta.Campos["error-ini-" + numError] = linea;
                            numError++;
                            log.Info("Error archivo INI", linea);
                        }
                    }                    
                }
            }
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
