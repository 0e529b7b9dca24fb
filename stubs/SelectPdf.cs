// Stand-in for SelectPdf (HTML to PDF converter), which no registry serves. Shell: pending.
using System;
using System.Drawing;
using System.IO;

namespace SelectPdf
{
    public enum HtmlToPdfPageFitMode { NoAdjustment, AutoFit }

    public abstract class PdfSection { }

    public class PdfHtmlSection : PdfSection
    {
        public PdfHtmlSection(string html, string baseUrl) { }
        public HtmlToPdfPageFitMode AutoFitHeight { get; set; }
    }

    public class PdfTextSection : PdfSection
    {
        public PdfTextSection(float x, float y, string texto, Font fuente) { }
    }

    public class PdfPageSection
    {
        public bool DisplayOnFirstPage { get; set; }
        public bool DisplayOnOddPages { get; set; }
        public bool DisplayOnEvenPages { get; set; }
        public int Height { get; set; }
        public void Add(PdfSection seccion) { }
    }

    public class HtmlToPdfOptions
    {
        public bool DisplayHeader { get; set; }
        public bool DisplayFooter { get; set; }
    }

    public class PdfDocument
    {
        public void Save(string ruta) => throw new NotSupportedException("sin implementar");
        public void Save(Stream salida) => throw new NotSupportedException("sin implementar");
        public void Close() { }
    }

    public class HtmlToPdf
    {
        public HtmlToPdfOptions Options { get; } = new HtmlToPdfOptions();
        public PdfPageSection Header { get; } = new PdfPageSection();
        public PdfPageSection Footer { get; } = new PdfPageSection();
        public PdfDocument ConvertHtmlString(string html) => throw new NotSupportedException("sin implementar");
    }
}
