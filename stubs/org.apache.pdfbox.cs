// Stand-in for PDFBox 1.x (org.apache.pdfbox, java.awt, java.util through IKVM), which no registry serves: text by region handed on to PdfPig.
using System;
using System.Collections.Generic;
using System.Text;
using UglyToad.PdfPig.Content;

namespace java.awt
{
    /// <summary>Rectángulo con origen arriba a la izquierda, como en Java.</summary>
    public class Rectangle
    {
        internal int x, y, width, height;

        public Rectangle(int x, int y, int width, int height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        internal bool contains(double px, double py) => px >= x && px < x + width && py >= y && py < y + height;
    }
}

namespace java.util
{
    public interface List
    {
        int size();
        object get(int indice);
    }
}

namespace org.apache.pdfbox.pdmodel
{
    public class PDPage
    {
        internal Page Pagina;
        internal PDPage(Page pagina) { Pagina = pagina; }
    }

    class ListaPaginas : java.util.List
    {
        readonly UglyToad.PdfPig.PdfDocument documento;
        public ListaPaginas(UglyToad.PdfPig.PdfDocument documento) { this.documento = documento; }
        public int size() => documento.NumberOfPages;
        public object get(int indice) => new PDPage(documento.GetPage(indice + 1));
    }

    public class PDDocumentCatalog
    {
        readonly UglyToad.PdfPig.PdfDocument documento;
        internal PDDocumentCatalog(UglyToad.PdfPig.PdfDocument documento) { this.documento = documento; }
        public java.util.List getAllPages() => new ListaPaginas(documento);
    }

    public class PDDocument
    {
        readonly UglyToad.PdfPig.PdfDocument documento;
        PDDocument(UglyToad.PdfPig.PdfDocument documento) { this.documento = documento; }

        public static PDDocument load(string ruta) => new PDDocument(UglyToad.PdfPig.PdfDocument.Open(ruta));
        public PDDocumentCatalog getDocumentCatalog() => new PDDocumentCatalog(documento);
        public int getNumberOfPages() => documento.NumberOfPages;
        public void close() => documento.Dispose();
    }
}

namespace org.apache.pdfbox.util
{
    /// <summary>
    /// Texto de las regiones de una página: las letras cuyo origen (sobre la línea base) cae en el rectángulo,
    /// con la y de PDFBox medida desde arriba (la de PdfPig se mide desde abajo), en el orden del contenido.
    /// </summary>
    public class PDFTextStripperByArea
    {
        readonly Dictionary<string, java.awt.Rectangle> regiones = new Dictionary<string, java.awt.Rectangle>();
        readonly Dictionary<string, string> textos = new Dictionary<string, string>();

        public void addRegion(string nombre, java.awt.Rectangle rect) { regiones[nombre] = rect; }

        public void extractRegions(org.apache.pdfbox.pdmodel.PDPage pagina)
        {
            textos.Clear();
            var pag = pagina.Pagina;
            foreach (var region in regiones)
            {
                var texto = new StringBuilder();
                double? lineaBase = null;
                foreach (var letra in pag.Letters)
                {
                    double x = letra.Location.X, y = pag.Height - letra.Location.Y;
                    if (!region.Value.contains(x, y)) continue;
                    if (lineaBase != null && Math.Abs(lineaBase.Value - y) > 0.5) texto.Append('\n');
                    lineaBase = y;
                    texto.Append(letra.Value);
                }
                textos[region.Key] = texto.ToString();
            }
        }

        public string getTextForRegion(string nombre) => textos.TryGetValue(nombre, out string texto) ? texto : "";
    }
}
