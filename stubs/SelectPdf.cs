// Stand-in for SelectPdf (HTML to PDF converter), which no registry serves: lays the HTML's text, header, footer and page-number sections out on PDFsharp pages, no HTML layout engine.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using TheArtOfDev.HtmlRenderer.PdfSharp;

namespace SelectPdf
{
    public enum HtmlToPdfPageFitMode { NoAdjustment, AutoFit }

    public abstract class PdfSection
    {
        internal abstract double Alto(double ancho);
        internal abstract void Dibujar(XGraphics gfx, double x, double y, double ancho, int pagina, int paginas);
    }

    public class PdfHtmlSection : PdfSection
    {
        readonly string html;
        readonly XFont fuente = new XFont("Arial", 10);
        /// <summary>
        /// baseUrl is dropped in this stub, so nothing is resolved against it; SelectPdf uses it to
        /// resolve relative links, images and stylesheets in the section's HTML.
        /// </summary>
        public PdfHtmlSection(string html, string baseUrl) { this.html = html; }
        /// <summary>
        /// Never read in this stub, so the fit mode has no effect; in SelectPdf it decides how the
        /// section's rendered HTML is fitted in height.
        /// </summary>
        public HtmlToPdfPageFitMode AutoFitHeight { get; set; }

        internal override double Alto(double ancho) => TextoHtml.Lineas(html, fuente, ancho).Count * fuente.GetHeight();

        internal override void Dibujar(XGraphics gfx, double x, double y, double ancho, int pagina, int paginas)
        {
            foreach (string linea in TextoHtml.Lineas(html, fuente, ancho))
            {
                gfx.DrawString(linea, fuente, XBrushes.Black, x, y, XStringFormats.TopLeft);
                y += fuente.GetHeight();
            }
        }
    }

    public class PdfTextSection : PdfSection
    {
        readonly float x, y;
        readonly string texto;
        readonly XFont fuente;

        public PdfTextSection(float x, float y, string texto, Font fuente)
        {
            this.x = x; this.y = y; this.texto = texto;
            this.fuente = new XFont(fuente.Name, fuente.SizeInPoints);
        }

        internal override double Alto(double ancho) => y + fuente.GetHeight();

        internal override void Dibujar(XGraphics gfx, double x0, double y0, double ancho, int pagina, int paginas)
        {
            string t = texto.Replace("{page_number}", pagina.ToString()).Replace("{total_pages}", paginas.ToString());
            gfx.DrawString(t, fuente, XBrushes.Black, x0 + x, y0 + y, XStringFormats.TopLeft);
        }
    }

    public class PdfPageSection
    {
        internal readonly List<PdfSection> Secciones = new List<PdfSection>();
        public bool DisplayOnFirstPage { get; set; } = true;
        public bool DisplayOnOddPages { get; set; } = true;
        public bool DisplayOnEvenPages { get; set; } = true;
        public int Height { get; set; }
        public void Add(PdfSection seccion) { Secciones.Add(seccion); }

        internal double Alto(double ancho) => Height > 0 ? Height : Secciones.Select(s => s.Alto(ancho)).DefaultIfEmpty(0).Max();

        internal bool Aplica(int pagina) => pagina == 1 ? DisplayOnFirstPage : pagina % 2 == 1 ? DisplayOnOddPages : DisplayOnEvenPages;
    }

    public class HtmlToPdfOptions
    {
        public bool DisplayHeader { get; set; }
        public bool DisplayFooter { get; set; }
    }

    public class PdfDocument
    {
        readonly global::PdfSharp.Pdf.PdfDocument documento;
        byte[] bytes;
        internal PdfDocument(global::PdfSharp.Pdf.PdfDocument documento) { this.documento = documento; }

        /// <summary>PDFsharp guarda un documento una sola vez: se guarda en memoria y se copian los bytes.</summary>
        byte[] Bytes()
        {
            if (bytes != null) return bytes;
            using (var ms = new MemoryStream()) { documento.Save(ms, false); return bytes = ms.ToArray(); }
        }

        public void Save(string ruta) => File.WriteAllBytes(ruta, Bytes());
        public void Save(Stream salida) => salida.Write(Bytes(), 0, Bytes().Length);
        public void Close() => documento.Close();
    }

    /// <summary>Página A4 con 20 puntos de margen; el encabezado y el pie ocupan su alto dentro de los márgenes.</summary>
    public class HtmlToPdf
    {
        const double Margen = 20;
        public HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();
        public PdfPageSection Header { get; } = new PdfPageSection();
        public PdfPageSection Footer { get; } = new PdfPageSection();

        public PdfDocument ConvertHtmlString(string html)
        {
            var tamano = global::PdfSharp.PageSizeConverter.ToSize(global::PdfSharp.PageSize.A4);
            double ancho = tamano.Width - 2 * Margen;
            double arriba = Options.DisplayHeader ? Header.Alto(ancho) : 0;
            double abajo = Options.DisplayFooter ? Footer.Alto(ancho) : 0;
            var documento = new global::PdfSharp.Pdf.PdfDocument();
            var fuente = new XFont("Arial", 11);
            // The body's HTML is reduced to its text and drawn in Arial 11, wrapped to the width
            // between the margins; SelectPdf renders the HTML with a browser engine, styles and
            // images included.
            TextoHtml.Componer(documento, tamano, Margen, Margen + arriba, Margen + abajo, TextoHtml.Lineas(html, fuente, ancho), fuente);
            int paginas = documento.PageCount;
            for (int i = 0; i < paginas; i++)
            {
                using (var gfx = XGraphics.FromPdfPage(documento.Pages[i]))
                {
                    if (Options.DisplayHeader && Header.Aplica(i + 1))
                        foreach (var s in Header.Secciones) s.Dibujar(gfx, Margen, Margen, ancho, i + 1, paginas);
                    if (Options.DisplayFooter && Footer.Aplica(i + 1))
                        foreach (var s in Footer.Secciones) s.Dibujar(gfx, Margen, tamano.Height - Margen - abajo, ancho, i + 1, paginas);
                }
            }
            return new PdfDocument(documento);
        }
    }
}
