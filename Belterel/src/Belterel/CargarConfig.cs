/*
 * Loads key/value settings from a file into the response fields so later steps can read them.
 * AtenderTarea resolves the path, format and text encoding through Parametro, picks LeerJson or
 * LeerIni by format, and marks the response completed. Any failure is caught and returned as a
 * response in error state with an "error" field, not thrown; this includes an unsupported format
 * or an unreadable file. Both readers pass the file text through Mediador.Simplificar before
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Belterel
{
    class CargarConfig : IObrero
    {

        private ILog log;

        public string Nombre => "cargar-config";

        public string Descripcion => "Carga un conjunto de variables desde un archivo de configuracion encriptado";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)  
        {
            this.log = logger;

            IRespuesta r = new Documento(solicitud);

            try
            {
                string ruta = Parametro(true, tarea, "ruta");
                // Format defaults to json and is compared case-insensitively, so "JSON" and "Ini"
                // both match. Anything else throws and ends in the error branch.
                string formato = Parametro(false, tarea, "formato", "json");
                // The encoding name is passed to Encoding.GetEncoding, so an unknown name throws
                // there and the task ends in error.
                string codificacion = Parametro(false, tarea, "codificacion", "UTF-8");
                if (formato.ToLower() == "json")
                {
                    this.LeerJson(ruta, codificacion, r);
                }
                else if (formato.ToLower() == "ini")
                {
                    this.LeerIni(ruta, codificacion, r);
                } else
                {
                    throw new Exception("Formato de archivo no soportado: " + formato);  
                }
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                r.Campos["error"] = e.Message;
                r.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                log.Error(Nombre, e, "");
                r.Estado = EstadoRespuesta.Error;
            }
            log.Debug(Nombre, "RESPUESTA", r.ToString());
            return r;
        }

        /// <summary>
        /// Each top-level key of the parsed JSON object becomes a response field holding its parsed
        /// value.
        /// </summary>
        private void LeerJson(string ruta, string codificacion, IRespuesta respuesta)
        {
            string texto = System.IO.File.ReadAllText(ruta, Encoding.GetEncoding(codificacion));
            string contenido = Mediador.Simplificar(texto);
            Dictionary<string, object> valores = JsonUtil.Parse<Dictionary<string, object>>(contenido);
            foreach (var entry in valores)
            {
                respuesta.Campos[entry.Key] = entry.Value; 
            }
        }

        /// <summary>
        /// Skips lines whose first non-blank character is ';' or '#' (comments) or '[' (section
        /// headers). Sections are ignored, so keys from every section land in one flat set of
        /// fields, written in file order.
        /// </summary>
        private void LeerIni(string ruta, string codificacion, IRespuesta respuesta)
        {
            string texto = System.IO.File.ReadAllText(ruta, Encoding.GetEncoding(codificacion));
            string contenido = Mediador.Simplificar(texto);
            using (System.IO.StringReader reader = new System.IO.StringReader(contenido))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string recortada = line.TrimStart();
                    string primero = recortada.Length > 0 ? recortada.Substring(0, 1) : "";
                    if (primero != ";" && primero != "#" && primero != "[")
                    {
                        // The split is at the first '=', so "cs=a=b" gives key "cs" and value
                        // "a=b". A line with no '=', or one starting with '=', is skipped. Values
                        // stay strings.
                        int pos = line.IndexOf('=');
                        if (pos > 0)
                        {
                            string clave = line.Substring(0, pos).Trim();
                            string valor = line.Substring(pos + 1).Trim();
                            respuesta.Campos[clave] = valor;
                        }
                    }
                }
            }


        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            // Empty values take the default unless required, then are templated with the request's
            // fields before use.
            string r = tarea.Campos[parametro].ToString();
            if (r == "") 
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else 
                {
                    r = defecto;
                }
            }
            r = Mustache.Aplicar(r, tarea.Solicitud.Campos.Diccionario);
            log.Debug(this.Nombre, parametro, r);
            return r;
        }
    }
}
