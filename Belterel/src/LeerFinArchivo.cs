/*
 * Reads the tail of a text file for a task step and stores it in one response field. AtenderTarea
 * resolves its parameters through Parametro, reads the whole file in the chosen encoding and joins
 * the kept lines with newlines. Any failure, such as a missing path, an unknown encoding name or a
 * non-numeric line count, is caught and turned into an error response.
 */
using System;
using System.IO;
using System.Linq;

namespace Belterel
{
	/// <summary>
    /// Lee las últimas líneas de un archivo y las guarda en el campo de respuesta.
    /// </summary>
    public class LeerFinArchivo : IObrero
    {
        private ILog log;

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try {
                string ruta = Parametro(true, tarea, "ruta");
                string codif = Parametro(false, tarea, "codificacion", "UTF-8");
                int lineas = int.Parse(Parametro(false, tarea, "lineas", "10"));
                string campo = Parametro(false, tarea, "campo-salida", "contenido");

                string[] todas = File.ReadAllLines(ruta, System.Text.Encoding.GetEncoding(codif));
                // The skip count is the file length minus the requested lines, floored at zero. A
                // 25-line file with lineas 10 skips 15 and keeps 10, a 4-line file keeps all 4,
                // and a count of 0 or below yields an empty string.
                string[] fin = todas.Skip(Math.Max(0, todas.Length - lineas)).ToArray();
                respuesta.Campos[campo] = string.Join(Environment.NewLine, fin);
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
        /// An empty value throws when required and otherwise takes the default. The chosen value,
        /// default included, is then rendered against the current request's fields before being
        /// logged and returned.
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
            get { return "leer-fin-archivo"; }
        }

        public string Descripcion
        {
            get { return "Lee las últimas líneas de un archivo de texto y las guarda en un campo de la respuesta"; }
        }
    }
}
