// Stand-in for TheArtOfDev.HtmlRenderer.PdfSharp (HTML renderer), which no registry serves. Shell: pending.
using System;

namespace TheArtOfDev.HtmlRenderer.PdfSharp
{
    public static class PdfGenerator
    {
        public static global::PdfSharp.Pdf.PdfDocument GeneratePdf(string html, global::PdfSharp.PageSize tamano, int margen) => throw new NotSupportedException("sin implementar");
    }
}
