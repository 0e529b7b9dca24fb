/*
 * Renders HTML into a Letter-size PDF with HtmlRenderer for PdfSharp and returns it in a field, a
 * file, or both. The HTML comes from a request field or, when "campo-entrada" is empty, from a
 * file named by "archivo-entrada". Before rendering, it is expanded with Mustache against the task
 * request's fields. Every failure, including an unreadable input file, ends in an Error state on
 * the returned document.
 */
using System;
using System.IO;
using System.Linq;
using PdfSharp;
using PdfSharp.Pdf;
using TheArtOfDev.HtmlRenderer.PdfSharp;

namespace Belterel
{
    class HtmlPdf : IObrero
    {
        private ILog log;

        public string Nombre {
            get
            {
                return "html-pdf";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Genera un documento PDF a partir de HTML usando PdfSharp";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                String html;
                String entrada = Parametro(false, tarea, "campo-entrada");
                // An empty "campo-entrada" makes "archivo-entrada" required.
                if (entrada == "")
                {
                    String archivoentrada = Parametro(true, tarea, "archivo-entrada");
                    html = System.IO.File.ReadAllText(archivoentrada);
                }
                else
                {
                    html = solicitud.Campos[entrada].ToString();
                }
                String salida = Parametro(false, tarea, "campo-salida", "contenido");
                String codificacion = Parametro(false, tarea, "codificacion-salida", "");
                String archivosalida = Parametro(false, tarea, "archivo-salida", "");
                // The HTML body does not go through Parametro, so it is templated here.
                String htmlParsed = Mustache.Aplicar(html, tarea.Solicitud.Campos.Diccionario);
                log.Debug(Nombre, "html", htmlParsed);
                // Letter page size with a margin of 20 on each side.
                PdfDocument doc = TheArtOfDev.HtmlRenderer.PdfSharp.PdfGenerator.GeneratePdf(htmlParsed, PdfSharp.PageSize.Letter, 20);
                try
                {
                    if (archivosalida != "")
                    {
                        log.Info(Nombre, "Guardando en " + archivosalida);
                        doc.Save(archivosalida);
                    }
                    // "campo-salida" defaults to "contenido", so this field is filled unless the
                    // setting expands to empty.
                    if (salida != "")
                    {
                        using (MemoryStream memorystream = new MemoryStream())
                        {
                            if (archivosalida != "") using (FileStream guardado = File.OpenRead(archivosalida)) guardado.CopyTo(memorystream); else doc.Save(memorystream); // PDFsharp 6 guarda un documento una sola vez
                            // With "base64" the field holds a string; any other value stores the
                            // raw byte array.
                            if (codificacion == "base64") resultado.Campos[salida] = Convert.ToBase64String(memorystream.ToArray()); else resultado.Campos[salida] = memorystream.ToArray();
                        }
                    }
                }
                finally
                {
                    // Runs even when saving fails, so the document is closed on every path.
                    doc.Close();
                }
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("HTMLPDF", ex, "");
                resultado.ReportarError(Nombre, ex.Message);
                resultado.Estado = EstadoRespuesta.Error;
            }
            return resultado;
        }

        /// <summary>
        /// An empty value throws when required and takes the default otherwise, then it is expanded
        /// with Mustache. Needs log to be set by AtenderTarea first.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                valor = defecto;
            }
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }

    }
}
