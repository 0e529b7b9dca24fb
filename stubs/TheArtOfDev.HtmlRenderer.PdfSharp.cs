// Stand-in for TheArtOfDev.HtmlRenderer.PdfSharp (HTML renderer), which no registry serves: lays the HTML's text out on PDFsharp pages, no HTML layout engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace TheArtOfDev.HtmlRenderer.PdfSharp
{
    public static class PdfGenerator
    {
        /// <summary>
        /// Draws only the HTML's text, wrapped in Arial 11 and paged between the margins;
        /// HtmlRenderer lays the HTML out with its CSS, tables and images.
        /// </summary>
        public static PdfDocument GeneratePdf(string html, global::PdfSharp.PageSize tamano, int margen)
        {
            var documento = new PdfDocument();
            var fuente = new XFont("Arial", 11);
            TextoHtml.Componer(documento, global::PdfSharp.PageSizeConverter.ToSize(tamano), margen, margen, margen,
                TextoHtml.Lineas(html, fuente, global::PdfSharp.PageSizeConverter.ToSize(tamano).Width - 2 * margen), fuente);
            return documento;
        }
    }

    /// <summary>El texto de un HTML, partido en líneas que caben en un ancho y repartido en páginas.</summary>
    internal static class TextoHtml
    {
        const RegexOptions Opciones = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        public static List<string> Lineas(string html, XFont fuente, double ancho)
        {
            string texto = Regex.Replace(html ?? "", @"<(script|style|head)\b.*?</\1\s*>", "", Opciones);
            texto = Regex.Replace(texto, @"<br\s*/?>|</?(p|div|h[1-6]|li|ul|ol|tr|table|title|pre|blockquote|section|header|footer)\b[^>]*>", "\n", Opciones);
            texto = Regex.Replace(texto, @"</?t[dh]\b[^>]*>", " ", Opciones);
            texto = WebUtility.HtmlDecode(Regex.Replace(texto, @"<[^>]*>", "", Opciones));
            var medida = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
            var lineas = new List<string>();
            foreach (string parrafo in texto.Split('\n'))
            {
                string linea = "";
                foreach (string palabra in Regex.Split(parrafo.Trim(), @"\s+").Where(p => p != ""))
                {
                    string prueba = linea == "" ? palabra : linea + " " + palabra;
                    if (linea != "" && medida.MeasureString(prueba, fuente).Width > ancho)
                    {
                        lineas.Add(linea);
                        linea = palabra;
                    }
                    else linea = prueba;
                }
                if (linea != "") lineas.Add(linea);
            }
            return lineas;
        }

        /// <summary>Agrega las páginas que hagan falta y escribe las líneas entre los márgenes de arriba y de abajo.</summary>
        public static void Componer(PdfDocument documento, XSize tamano, double margen, double arriba, double abajo, IList<string> lineas, XFont fuente)
        {
            double alto = fuente.GetHeight();
            int porPagina = Math.Max(1, (int)((tamano.Height - arriba - abajo) / alto));
            int i = 0;
            do
            {
                var pagina = documento.AddPage();
                pagina.Width = XUnit.FromPoint(tamano.Width);
                pagina.Height = XUnit.FromPoint(tamano.Height);
                using (var gfx = XGraphics.FromPdfPage(pagina))
                {
                    for (int n = 0; n < porPagina && i < lineas.Count; n++, i++)
                        gfx.DrawString(lineas[i], fuente, XBrushes.Black, margen, arriba + n * alto, XStringFormats.TopLeft);
                }
            } while (i < lineas.Count);
        }
    }
}
