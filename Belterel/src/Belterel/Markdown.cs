/*
 * Converts Markdown to HTML with CommonMark.CommonMarkConverter and stores the HTML in one
 * response field, contenido by default. The text comes from the texto setting, which is rendered
 * through Mustache first. When texto is empty, the text comes from the request field named by
 * campo-entrada and is used as is. Errors are reported on the response with Estado Error.
 */
using System;

namespace Belterel
{
    internal class Markdown : IObrero
    {
        #region IObrero implementation 

        private ILog log;

        public string Nombre { get { return "markdown"; } }

        public string Descripcion { get { return "Convierte texto Markdown a HTML"; } }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                string campoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                string texto=Parametro(false, tarea, "texto", "");
                if (texto == "")
                {
                    // campo-entrada is read, and required, only when texto is empty.
                    string campoEntrada = Parametro(true, tarea, "campo-entrada", "");

                    texto = solicitud.Campos[campoEntrada].ToString();
                }
                r.Campos[campoSalida] = CommonMark.CommonMarkConverter.Convert(texto);
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("MARKDOWN", ex, "");
                r.ReportarError(Nombre, ex.Message);
                r.Estado = EstadoRespuesta.Error;
            }
            return r;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string p = tarea.Campos[parametro].ToString();
            if (p == "")
            {
                if (requerido)
                    throw new Exception("Falta el parámetro " + parametro);
                p = defecto;
            }
            p = Mustache.Aplicar(p, tarea.Solicitud.Campos.Diccionario);
            // Unlike the other workers, this one logs every setting unmasked.
            log.Debug(Nombre, parametro, p);
            return p;
        }

        #endregion
    }
}
