/*
 * Converts HTML to PDF with SelectPdf's HtmlToPdf and returns it in a field, a file, or both. It
 * can add HTML header and footer sections and a page-number text. The HTML comes from a request
 * field or, when "campo-entrada" is empty, from a file, and is expanded with Mustache against the
 * task request's fields. All header, footer and page-number settings are applied to the converter
 * before ConvertHtmlString runs. Any failure, including a non-numeric height, position or font
 * size, ends in an Error state on the returned document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SelectPdf;

namespace Belterel
{
    class SelectHtmlPdf : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "select-html-pdf";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Genera un documento PDF a partir de HTML usando Select.HtmlPdf";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                string html;
                string entrada = Parametro(false, tarea, "campo-entrada");
                if (entrada == "")
                {
                    string archivoentrada = Parametro(true, tarea, "archivo-entrada");
                    html = System.IO.File.ReadAllText(archivoentrada);
                }
                else
                {
                    html = solicitud.Campos[entrada].ToString();
                }
                String salida = Parametro(false, tarea, "campo-salida", "contenido");
                String codificacion = Parametro(false, tarea, "codificacion-salida", "");
                String archivosalida = Parametro(false, tarea, "archivo-salida", "");
                String htmlParsed = Mustache.Aplicar(html, tarea.Solicitud.Campos.Diccionario);
                log.Debug(Nombre, "html", htmlParsed);
                // Header and footer are HTML strings; an empty one leaves that section off.
                String encabezado = Parametro(false, tarea, "encabezado", "");
                String heightencabezado = Parametro(false, tarea, "alto-encabezado", "0");
                String footer = Parametro(false, tarea, "pie", "");
                String heightfooter = Parametro(false, tarea, "alto-pie", "0");
                HtmlToPdf converter = new HtmlToPdf();
                if (encabezado.Length > 0)
                {
                    converter.Options.DisplayHeader = true;
                    // Shown on the first, odd and even pages, which means every page.
                    converter.Header.DisplayOnFirstPage = true;
                    converter.Header.DisplayOnOddPages = true;
                    converter.Header.DisplayOnEvenPages = true;

                    // add some html content to header
                    PdfHtmlSection headerHtml = new PdfHtmlSection(encabezado, string.Empty);
                    // The default height "0" lets the section fit its content. Any other value
                    // must parse as an integer and sets a fixed header height; a non-numeric value
                    // throws FormatException.
                    if (heightencabezado == "0") headerHtml.AutoFitHeight = HtmlToPdfPageFitMode.AutoFit; else converter.Header.Height = Convert.ToInt32(heightencabezado);
                    converter.Header.Add(headerHtml);
                }
                if (footer.Length > 0)
                {
                    converter.Options.DisplayFooter = true;
                    converter.Footer.DisplayOnFirstPage = true;
                    converter.Footer.DisplayOnOddPages = true;
                    converter.Footer.DisplayOnEvenPages = true;

                    // add some html content to footer
                    PdfHtmlSection footerHtml = new PdfHtmlSection(footer, string.Empty);
                    // Same rule as the header: "0" auto-fits, anything else must be an integer
                    // footer height.
                    if (heightfooter == "0") footerHtml.AutoFitHeight = HtmlToPdfPageFitMode.AutoFit; else converter.Footer.Height = Convert.ToInt32(heightfooter);
                    converter.Footer.Add(footerHtml);
                }
                // Optional map of page-number options. Each missing key falls back to a default:
                // text "{page_number} / {total_pages}", position 10,10, Arial at size 10, placed
                // in the header.
                Object paginador = tarea.Campos["paginador"];
                if (paginador != null && paginador is IDictionary<string, Object>)
                {
                    IDictionary<string, Object> paginadorOpciones = paginador as IDictionary<string, Object>;
                    String texto = paginadorOpciones.ContainsKey("texto") ? paginadorOpciones["texto"].ToString() : "{page_number} / {total_pages}";
                    String x = paginadorOpciones.ContainsKey("x") ? paginadorOpciones["x"].ToString() : "10";
                    String y = paginadorOpciones.ContainsKey("y") ? paginadorOpciones["y"].ToString() : "10";
                    String fuente = paginadorOpciones.ContainsKey("fuente") ? paginadorOpciones["fuente"].ToString() : "Arial";
                    String tamaño = paginadorOpciones.ContainsKey("tamaño") ? paginadorOpciones["tamaño"].ToString() : "10";
                    String ubicacion = paginadorOpciones.ContainsKey("ubicacion") ? paginadorOpciones["ubicacion"].ToString() : "encabezado";
                    // The braces in the text are SelectPdf page variables, filled in on each page.
                    // The x, y and size values must parse as integers.
                    PdfTextSection text = new PdfTextSection(Convert.ToInt32(x), Convert.ToInt32(y), texto, new Font(fuente, Convert.ToInt32(tamaño)));
                    // Only "pie", in any letter case, places the text in the footer; any other
                    // value places it in the header.
                    if (ubicacion.ToLower() == "pie") converter.Footer.Add(text); else converter.Header.Add(text);
                }
                PdfDocument doc = converter.ConvertHtmlString(htmlParsed);
                try
                {
                    if (archivosalida != "")
                    {
                        log.Info(Nombre, "Guardando en " + archivosalida);
                        doc.Save(archivosalida);
                    }
                    if (salida != "")
                    {
                        using (MemoryStream memorystream = new MemoryStream())
                        {
                            // Saves to memory even after a file save, so the field and the file
                            // carry the same document.
                            doc.Save(memorystream);
                            // With "base64" the field holds a string; any other value stores the
                            // raw byte array.
                            if (codificacion == "base64") resultado.Campos[salida] = Convert.ToBase64String(memorystream.ToArray()); else resultado.Campos[salida] = memorystream.ToArray();
                        }
                    }
                }
                finally
                {
                    // Closed on every path, even when saving fails.
                    doc.Close();
                }
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("SelectHtmlPdf", ex, "");
                resultado.ReportarError(Nombre, ex.Message);
                resultado.Estado = EstadoRespuesta.Error;
            }
            return resultado;
        }

        /// <summary>
        /// An empty value throws when required and takes the default otherwise, then the result is
        /// expanded with Mustache against the task request's fields.
        /// </summary>
        private String Parametro(bool requerido, Tarea tarea, String parametro, String defecto = "")
        {
            String valor = tarea.Campos[parametro].ToString();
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
