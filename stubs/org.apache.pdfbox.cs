// Stand-in for PDFBox 1.x (org.apache.pdfbox, java.awt, java.util through IKVM), which no registry serves. Shell: pending.
using System;

namespace java.awt
{
    public class Rectangle
    {
        public Rectangle(int x, int y, int width, int height) { }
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
    public class PDPage { }

    public class PDDocumentCatalog
    {
        public java.util.List getAllPages() => throw new NotSupportedException("sin implementar");
    }

    public class PDDocument
    {
        public static PDDocument load(string ruta) => throw new NotSupportedException("sin implementar");
        public PDDocumentCatalog getDocumentCatalog() => throw new NotSupportedException("sin implementar");
        public int getNumberOfPages() => throw new NotSupportedException("sin implementar");
        public void close() { }
    }
}

namespace org.apache.pdfbox.util
{
    public class PDFTextStripperByArea
    {
        public void addRegion(string nombre, java.awt.Rectangle rect) { }
        public void extractRegions(org.apache.pdfbox.pdmodel.PDPage pagina) => throw new NotSupportedException("sin implementar");
        public string getTextForRegion(string nombre) => throw new NotSupportedException("sin implementar");
    }
}
