/*
 * Stamps a text string onto pages of an existing PDF and returns the modified document. CrearObj
 * opens the input from a file or from a task field in one of several encodings. AtenderTarea then
 * walks every page and lets AplicaPagina decide whether each page is included. On each included
 * page it optionally fills a background rectangle, draws the text and releases the page's
 * graphics. The result is saved to a file or placed in an output field as bytes, Base64 text, a
 * rewound stream or the document object itself. Any failure, including an unparsable coordinate or
 * size, yields an Error response with the message.
 */
using PdfSharp.Drawing.Layout;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.IO;


namespace Belterel
{
    class EscribirTextoPdf : IObrero
    {
        private ILog log;

        public string Nombre => "escribir-texto-pdf";

        public string Descripcion => "Escribe un mensaje de texto en un documento PDF";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;

            IRespuesta resultado = new Documento(solicitud);

            try
            {   
                string campoentrada = Parametro(false, tarea, "campo-entrada");
                string archivoentrada = Parametro(false, tarea, "archivo-entrada" );
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                string codificacion = Parametro(false, tarea, "codificacion-salida", "bin");
                string archivo = Parametro(false, tarea, "archivo-salida");
                string texto = Parametro(true, tarea, "texto");
                string solopagina = Parametro(false, tarea, "pagina");
                string excepto = Parametro(false, tarea, "excepto");
                // x and y are required and parsed as integers on every included page, so a
                // non-integer value throws and fails the whole task. When ancho and alto are
                // empty, they fall back to the page width and height.
                string posx = Parametro(true, tarea, "x");
                string posy = Parametro(true, tarea, "y");
                string anchotexto = Parametro(false, tarea, "ancho");
                string altotexto = Parametro(false, tarea, "alto" );
                string fuente = Parametro(false, tarea, "fuente", "Arial");
                string tamanofuente = Parametro(false, tarea, "tamaño", "12" );
                string fondo = Parametro(false, tarea, "fondo");

                PdfSharp.Pdf.PdfDocument salida = CrearObj(tarea);

                for(int pagactual = 0; pagactual < salida.Pages.Count; pagactual++)
                {
                    var page = salida.Pages[pagactual];
                    // Page indices are zero-based here, while pagina and excepto count from one,
                    // or from the end when negative.
                    if (!AplicaPagina(pagactual, salida.Pages.Count, solopagina, excepto))
                        continue;

                    // Get an XGraphics object for drawing
                    PdfSharp.Drawing.XGraphics gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                    
                    // Dibujar el fondo del texto
                    if (fondo != "")
                    {
                        PdfSharp.Drawing.XBrush brush;
                        try
                        {
                            PdfSharp.Drawing.XColor color;
                            // A value starting with # is hexadecimal. Six digits get an opaque
                            // alpha added, so #FF0000 becomes 0xFFFF0000. Eight digits are taken
                            // as ARGB unchanged. Any other value must name an XKnownColor member,
                            // matched case-sensitively by Enum.Parse.
                            if (fondo.Substring(0, 1) == "#")
                            {
                                int coloresrgb = int.Parse(fondo.Substring(1), System.Globalization.NumberStyles.HexNumber) | (fondo.Length == 7 ? unchecked((int)0xFF000000) : 0);
                                color = PdfSharp.Drawing.XColor.FromArgb(coloresrgb);
                            }
                            else
                            {
                                color = PdfSharp.Drawing.XColor.FromKnownColor(
                                (PdfSharp.Drawing.XKnownColor)System.Enum.Parse(typeof(PdfSharp.Drawing.XKnownColor), fondo));
                            }
                            brush = new PdfSharp.Drawing.XSolidBrush(color);
                        }
                        catch (System.Exception)
                        {
                            // An unrecognised color is logged and replaced by white rather than
                            // failing the task.
                            log.Error("Fondo", "No se puede identificar el color de fondo: " + fondo);
                            brush = PdfSharp.Drawing.XBrushes.White;
                        }

                        // The rectangle starts at x and extends upward from y by alto. With y 700
                        // and alto 20 it spans 680 to 700 vertically. Without alto it covers a
                        // full page height above y, and without ancho it spans the page width.
                        gfx.DrawRectangle(brush,
                            new XRect(int.Parse(posx), int.Parse(posy) - (altotexto=="" ? page.Height : int.Parse(altotexto)), (anchotexto=="" ? page.Width : int.Parse(anchotexto)), (altotexto=="" ? page.Height : int.Parse(altotexto))) );
                    }

                    XFont font = new XFont(fuente, double.Parse(tamanofuente), XFontStyleEx.Regular);

                    // The text box starts at x, y with zero height and the default string format.
                    // Its width is ancho or the page width.
                    gfx.DrawString(texto, font, PdfSharp.Drawing.XBrushes.Black,
                        new XRect(int.Parse(posx), int.Parse(posy), (anchotexto == "" ? page.Width : int.Parse(anchotexto)), 0), XStringFormats.Default);

                    gfx.Dispose();
                    
                }

                // A non-empty archivo-salida writes the file and leaves the output field unset.
                // Otherwise codificacion-salida picks the form stored in the field.
                if (archivo != "")
                {
                    salida.Save(archivo);
                }
                else
                {
                    switch (codificacion)
                    {
                        case "base64":
                            using (MemoryStream memstream = new MemoryStream())
                            {
                                salida.Save(memstream, true);
                                resultado.Campos[campo] = System.Convert.ToBase64String(memstream.ToArray());
                            }
                            break;
                        case "stream":
                            // This stream is left open and rewound to position zero so a later
                            // step can read it from the start. It is not disposed here.
                            MemoryStream memstreamsalida = new MemoryStream();
                            salida.Save(memstreamsalida, false);
                            memstreamsalida.Position = 0;
                            resultado.Campos[campo] = memstreamsalida;
                            break;
                        case "object":
                            resultado.Campos[campo] = salida;
                            break;
                        default:
                            using (MemoryStream memstream = new MemoryStream())
                            {
                                salida.Save(memstream, true);
                                resultado.Campos[campo] = memstream.ToArray();
                            }
                            break;
                    }
                }

                
                resultado.Estado = EstadoRespuesta.Completada;

            }
            catch (Exception e)
            {
                resultado.Campos["error"] = e.Message;
                log.Error(Nombre, e, "");
                resultado.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                resultado.Estado = EstadoRespuesta.Error;
                
            }

            return resultado;
        }

        /// <summary>
        /// Chooses pages by one-based number or, for negative values, from the end: pagina 2
        /// selects index 1, and -1 selects index totalpag-1, the last page. pagina takes
        /// precedence. When pagina is empty, excepto excludes one page the same way, and a missing
        /// or non-numeric excepto includes every page. A non-numeric pagina leaves i at 0, which
        /// matches no page.
        /// </summary>
        bool AplicaPagina(int pagactual, int totalpag, string pagina, string excepto)
        {
            if (pagina != "")
            {
                int i = 0;
                int.TryParse(pagina, out i);
                if (i < 0)
                    return (pagactual == (totalpag + i));
                else
                    return ((pagactual + 1) == i);
            }else
            {
                int i = 0;
                if (!int.TryParse(excepto, out i))
                    return true;

                if (i < 0)
                    return pagactual != (totalpag + i);
                else
                    return (pagactual+1) != i;
            }
        }


        /// <summary>
        /// Builds the document to edit, opened in Modify mode. archivo-entrada wins when set.
        /// Otherwise the raw value of the field named by campo-entrada is read from the task fields
        /// and interpreted by codificacion-entrada. It may be Base64 text, a stream or an already
        /// opened PdfDocument, and by default it is a byte array. In the object form, the same
        /// instance is drawn on and returned.
        /// </summary>
        private PdfSharp.Pdf.PdfDocument CrearObj(Tarea tarea)
        {
            string campoentrada = Parametro(false, tarea, "campo-entrada");
            string archivoentrada = Parametro(false, tarea, "archivo-entrada");
            string codificacion = Parametro(false, tarea, "codificacion-entrada", "bin");
            
            PdfSharp.Pdf.PdfDocument salida = null;

            if (archivoentrada != "")
            {
                salida = PdfSharp.Pdf.IO.PdfReader.Open(archivoentrada, PdfDocumentOpenMode.Modify);
            }
            else
            {
                switch (codificacion)
                {
                    case "base64":
                        byte[] bytesb64 = System.Convert.FromBase64String(tarea.Campos[campoentrada].ToString());
                        salida = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytesb64), PdfDocumentOpenMode.Modify);
                        break;
                    case "stream":
                        System.IO.Stream stream = tarea.Campos[campoentrada] as System.IO.Stream;
                        salida = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
                        break;
                    case "object":
                        salida = tarea.Campos[campoentrada] as PdfSharp.Pdf.PdfDocument;
                        break;
                    default:
                        var bytes = (byte[])tarea.Campos[campoentrada];
                        salida = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
                        break;
                }
            }

            return salida;
        }

        /// <summary>
        /// Shared lookup: empty values become the default or throw for required names, then are
        /// expanded against the request fields. log must already have been set by AtenderTarea.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "" )
        {
            string resultado = tarea.Campos[parametro].ToString();
            if (resultado == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    resultado = defecto;
                }
            }
            resultado = Mustache.Aplicar(resultado, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, resultado);
            return resultado;
        }

    }
    
}
