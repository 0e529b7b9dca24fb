/*
 * Draws an image onto one page or on every page of a PDF, then returns or saves the result.
 * AtenderTarea reads the output and image settings, gets the PDF from CrearObj, and draws on it in
 * place with InsertarImagen. It then either saves to archivo-salida or stores the document in
 * campo-salida in the form chosen by codificacion-salida. Any exception, bad coordinates included,
 * ends in an Error response with the message in "error". InsertarImagenCopia instead copies the
 * pages into a new document.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Belterel
{
    class EscribirImagenPdf : IObrero
    {
        ILog log;
        public string Nombre => "escribir-imagen-pdf";
        public string Descripcion => "Escribe una imagen sobre una pagina de un documento PDF";


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                string campoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                string codificacionSalida = Parametro(false, tarea, "codificacion-salida", "bin");
                string archivoSalida = Parametro(false, tarea, "archivo-salida", "");

                string campoimagen = Parametro(false, tarea, "campo-imagen", "");
                byte[] imagen = null;
                if (campoimagen != "")
                {
                    // The image is read from the task's fields. A value that is not a byte array
                    // gives null, which makes archivo-imagen required just below.
                    imagen = tarea.Campos[campoimagen] as byte[];
                    if (imagen!=null)
                        log.Info("Tamaño imagen", imagen.Length.ToString());
                }

                string archivoimagen = Parametro(imagen==null, tarea, "archivo-imagen", "");

                // An empty pagina means every page. Otherwise it must equal the 1-based page
                // number as text, so "2" hits the second page but "02" matches none.
                string pagina = Parametro(false, tarea, "pagina", "");
                string x = Parametro(true, tarea, "x", "");
                string y = Parametro(true, tarea, "y", "");
                // An ancho or alto of "0" makes InsertarImagen draw the image at its own size.
                string ancho = Parametro(false, tarea, "ancho", "0");
                string alto = Parametro(false, tarea, "alto", "0");
                
                PdfDocument PDFDoc = CrearObj(tarea);
                PdfDocument PDFNewDoc = InsertarImagen(PDFDoc, imagen, archivoimagen, pagina, x, y, ancho, alto);
                // When archivo-salida is set, the file is the only output and campo-salida stays
                // unset.
                if (archivoSalida!="")
                {
                    log.Info("Guardando en archivo", archivoSalida);
                    PDFNewDoc.Save(archivoSalida);
                }
                else
                {
                    switch (codificacionSalida)
                    {
                        case "base64":
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // Save with true closes the stream, so the bytes are taken
                                // afterwards with ToArray, which still works on a closed
                                // MemoryStream.
                                PDFNewDoc.Save(ms, true);
                                resp.Campos[campoSalida] = Convert.ToBase64String(ms.ToArray());
                            }
                            break;
                        case "stream":
                            using (MemoryStream ms = new MemoryStream())
                            {
                                PDFNewDoc.Save(ms, true);
                                // A fresh MemoryStream over the saved bytes is handed out, because
                                // ms is closed by Save and disposed by the using block.
                                resp.Campos[campoSalida] = new MemoryStream(ms.ToArray());
                            }
                            break;
                        case "object":
                            // The live document object is stored without being saved.
                            resp.Campos[campoSalida] = PDFNewDoc;
                            break;
                        default:
                            using (MemoryStream ms = new MemoryStream())
                            {
                                PDFNewDoc.Save(ms, true);
                                resp.Campos[campoSalida] = ms.ToArray();
                            }
                            break;
                    }

                }
                resp.Estado = EstadoRespuesta.Completada;

            }
            catch (System.Exception exc)
            {
                resp.Campos["error"] = exc.Message;
                // The error is reported under the originating step's name, not under this worker's
                // Nombre.
                resp.ReportarError(tarea.PasoOrigen.Nombre, exc.Message);
                log.Error(Nombre, exc, "");
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }

        /// <summary>
        /// archivo-entrada takes precedence. Otherwise codificacion-entrada decides how
        /// campo-entrada is read: base64 text, a Stream, a PdfDocument object, or by default a byte
        /// array. Every path except "object" opens in Modify mode, so pages can be drawn on in
        /// place. "object" yields null when the field holds another type, and the default case
        /// throws when the field is not a byte array.
        /// </summary>
        private PdfDocument CrearObj(Tarea tarea)
        {
            string campoentrada = Parametro(false, tarea, "campo-entrada", "");
            string archivoentrada = Parametro(false, tarea, "archivo-entrada", "");
            string codificacionentrada = Parametro(false, tarea, "codificacion-entrada", "");
            PdfDocument resultado = null;

            if (archivoentrada != "")
            {
                resultado = PdfReader.Open(archivoentrada, PdfDocumentOpenMode.Modify);
            }
            else
            {
                switch (codificacionentrada)
                {
                    case "base64":
                        byte[] bytes = Convert.FromBase64String(tarea.Campos[campoentrada].ToString());
                        resultado = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
                        break;
                    case "stream":
                        Stream s = tarea.Campos[campoentrada] as Stream;
                        resultado = PdfReader.Open(s, PdfDocumentOpenMode.Modify);
                        break;
                    case "object":
                        resultado = tarea.Campos[campoentrada] as PdfDocument;
                        break;
                    default:
                        byte[] b = (byte[])tarea.Campos[campoentrada];
                        resultado = PdfReader.Open(new MemoryStream(b), PdfDocumentOpenMode.Modify);
                        break;
                }
            }
            return resultado;
        }

        private PdfDocument InsertarImagen(PdfDocument PDFNewDoc, byte[] imagen, string archivoimagen, string pagina,
                                          string x, string y, string ancho, string alto)
        {

            // Each matching page gets an XGraphics in Append mode, so the image is drawn over the
            // existing content. The image is loaded again for every matching page, and a non-empty
            // archivoimagen wins over the bytes.
            for (int i = 0; i < PDFNewDoc.Pages.Count; i++)
            {
                PdfSharp.Pdf.PdfPage page = PDFNewDoc.Pages[i];
                if (pagina == "" || (i + 1).ToString() == pagina)
                {
                    XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);

                    XImage xImage;
                    if (archivoimagen == "")
                        xImage = PdfSharp.Drawing.XImage.FromStream(BinToStream(imagen));
                    else
                        xImage = XImage.FromFile(archivoimagen);
                    // Int32.Parse means decimals or empty text throw a FormatException. If either
                    // size is "0", the image keeps its natural size.
                    if (ancho == "0" || alto == "0")
                        gfx.DrawImage(xImage, Int32.Parse(x), Int32.Parse(y));
                    else
                        gfx.DrawImage(xImage, Int32.Parse(x), Int32.Parse(y), Int32.Parse(ancho), Int32.Parse(alto));
                    gfx.Dispose();
                    log.Info("Insertar imagen", "Insertando en pagina " + (i + 1).ToString());
                }
            }
            return PDFNewDoc;
        }

        private Stream BinToStream(byte[] obj)
        {
            return new MemoryStream(obj);
        }

        /// <summary>
        /// Builds a new document from imported pages, taken from bytes when doc is not null and
        /// from the file otherwise, and draws on the matching pages. It always uses the four-number
        /// DrawImage, so ancho and alto must both parse as integers.
        /// </summary>
        private PdfDocument InsertarImagenCopia(string archivoentrada, byte[] doc, byte[] imagen, string archivoimagen, string pagina,
                                         string x, string y, string ancho, string alto)
        {
            PdfDocument PDFDoc;

            if (doc == null)
            {
                PDFDoc = PdfReader.Open(archivoentrada, PdfDocumentOpenMode.Import);
            }
            else
            {
                PDFDoc = PdfReader.Open(new MemoryStream(doc), PdfDocumentOpenMode.Import);
            }
            PdfDocument PDFNewDoc = new PdfDocument();
            for (int i = 0; i < PDFDoc.Pages.Count; i++)
            {
                PdfSharp.Pdf.PdfPage page = PDFNewDoc.AddPage(PDFDoc.Pages[i]);
                if (pagina == "" || (i + 1).ToString() == pagina)
                {
                    XGraphics gfx = XGraphics.FromPdfPage(page);

                    XImage xImage;
                    if (archivoimagen == "")
                        xImage = PdfSharp.Drawing.XImage.FromStream(BinToStream(imagen));
                    else
                        xImage = XImage.FromFile(archivoimagen);
                    gfx.DrawImage(xImage, Int32.Parse(x), Int32.Parse(y), Int32.Parse(ancho), Int32.Parse(alto));

                }
            }
            return PDFNewDoc;
        }




        /// <summary>
        /// Reads a task field, throws when a required one is empty, otherwise applies the default,
        /// and then passes the value through Mustache.Aplicar. Nothing is masked in the debug log.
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
                else
                    valor = defecto;
            }
            valor  = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, valor);
            return valor;
        }
    }
}
