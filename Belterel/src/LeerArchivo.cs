/*
 * Reads a file's bytes from disk and stores them in one field of a new response, as base64 text,
 * as raw bytes or as decoded text. AtenderTarea gets each setting through Parametro, which reads
 * it from the task and passes it through Mustache.Aplicar with the request's fields. Any failure,
 * including a missing "ruta", becomes an Error response rather than an exception.
 */
using System;
using System.IO;

namespace Belterel
{
	/// <summary>
    /// Lee un archivo y lo guarda en el campo de respuesta.
    /// </summary>
    public class LeerArchivo : IObrero
    {
        private ILog log;

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try {
                // "ruta" is required, so an empty value makes Parametro throw and the catch below
                // reports it.
                string ruta = Parametro(true, tarea, "ruta");
                string codif = Parametro(false, tarea, "codificacion", "UTF-8");
                string formato = Parametro(false, tarea, "formato-salida");
                string campo = Parametro(false, tarea, "campo-salida", "contenido");

                byte[] conten = File.ReadAllBytes(ruta);
                object contenido;
                // The format check ignores case, and the default empty format falls through to the
                // text branch.
                if (formato.ToLower() == "base64")
                {
                    contenido = Convert.ToBase64String(conten);
                }
                else if (formato.ToLower() == "bin")
                {
                    contenido = conten;
                }
                else
                {
                    string cont;
                    // "config" is not an encoding name: in that case the bytes are decoded as
                    // UTF-8 and passed to Mediador.Simplificar. Any other name goes to
                    // Encoding.GetEncoding, which throws for names it does not know.
                    if (codif.ToLower() == "config")
                        cont = Mediador.Simplificar(System.Text.Encoding.UTF8.GetString(conten));
                    else
                        cont = System.Text.Encoding.GetEncoding(codif).GetString(conten);
                    // Elimina el preámbulo en archivos utf8 con preámbulo
                    string strPreambleUTF8 = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.UTF8.GetPreamble());
                    // Decoding UTF-8 keeps a byte-order mark as a leading U+FEFF. When one is
                    // present, it and any zero-width spaces are trimmed from both ends of the
                    // text.
                    if (cont.StartsWith(strPreambleUTF8))
                        cont = cont.Trim('\uFEFF', '\u200B');
                    contenido = cont;
                }
                respuesta.Campos[campo] = contenido;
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

        /// <summary>
        /// An empty task value throws when the parameter is required; otherwise the default is
        /// used. The default is also expanded and logged.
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

        public string Nombre
        {
            get { return "leer-archivo"; }
        }

        public string Descripcion
        {
            get { return "Lee un archivo del disco y lo guarda en un campo de la respuesta"; }
        }
    }
}
