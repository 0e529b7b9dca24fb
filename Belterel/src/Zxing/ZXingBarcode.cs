/*
 * Renders a text message as a barcode image and returns it as raw bytes or Base64 in a response
 * field. AtenderTarea reads the symbology, image format, size and output options through Parametro
 * and maps the file extension to a GDI+ ImageFormat. It then calls Generar, which has ZXing.Net
 * produce raw pixels, copies them into a Bitmap and encodes it. Any failure, including a bad size
 * or unknown symbology, is logged and returned as an error response.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Belterel
{
    class ZXingBarcode : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "zxing"; }
        }

        public string Descripcion
        {
            get { return "Genera un código de barras usando ZXing.Net"; }
        }

        /// <summary>
        /// "qr" in any case maps to QR_CODE; other names are parsed case-insensitively against
        /// ZXing.BarcodeFormat, e.g. "code_128" gives CODE_128, and an unknown name throws
        /// ArgumentException. Margin is fixed at 0, so the writer adds no extra border.
        /// </summary>
        private byte[] Generar(string mensaje, int ancho, int alto, ImageFormat fmt, string formato)
        {
            int margen = 0;
            ZXing.BarcodeWriterPixelData barcodeWriter = new ZXing.BarcodeWriterPixelData()
            {
                Format = formato.ToLower() == "qr" ? ZXing.BarcodeFormat.QR_CODE : (ZXing.BarcodeFormat)Enum.Parse(typeof(ZXing.BarcodeFormat), formato, true),
                Options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Height = alto,
                    Width = ancho,
                    Margin = margen,
                }
            };

            var pixelData = barcodeWriter.Write(mensaje);

            // The bitmap uses the dimensions the writer returned, not ancho and alto directly.
            using (var bitmap = new Bitmap(pixelData.Width, pixelData.Height, PixelFormat.Format32bppRgb))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    var bitmapData = bitmap.LockBits(new Rectangle(0, 0, pixelData.Width, pixelData.Height),
                        ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                    try
                    {
                        // A single block copy works because a 32-bit-per-pixel bitmap has a stride
                        // of exactly width times 4 bytes, so its rows are contiguous like the
                        // writer's pixel array.
                        System.Runtime.InteropServices.Marshal.Copy(pixelData.Pixels, 0, bitmapData.Scan0, pixelData.Pixels.Length);
                    }
                    finally
                    {
                        // Releases the lock even if the copy throws, before Save encodes the
                        // bitmap.
                        bitmap.UnlockBits(bitmapData);
                    }
                    bitmap.Save(ms, fmt);
                    return ms.ToArray();
                }

            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string formato = Parametro(false, tarea, "formato", "qr");
                string extensionsalida = Parametro(false, tarea, "formato-archivo", "png");
                string msg = Parametro(true, tarea, "mensaje", "");
                string alto = Parametro(false, tarea, "alto", "250");
                string ancho = Parametro(false, tarea, "ancho", "250");
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                string salida = Parametro(false, tarea, "codificacion-salida", "base64");
                ImageFormat fmt = ImageFormat.Png;
                // Matching uses the lowercased extension; anything else, including "jpeg" or
                // "gif", falls back to PNG.
                switch(extensionsalida.ToLower()) {
                    case "png": fmt = ImageFormat.Png; break;
                    case "bmp": fmt = ImageFormat.Bmp; break;
                    case "jpg": fmt = ImageFormat.Jpeg; break;
                    case "emf": fmt = ImageFormat.Emf; break;
                    case "wmf": fmt = ImageFormat.Wmf; break;
                    case "ico": fmt = ImageFormat.Icon; break;
                    default: fmt = ImageFormat.Png; break;
       
                }

                // int.Parse throws FormatException for a non-numeric alto or ancho, which the
                // catch below reports.
                byte[] r = Generar(msg, int.Parse(ancho), int.Parse(alto), fmt, formato);
                // Only the exact value "bin" stores the raw byte array; any other
                // codificacion-salida stores Base64.
                if (salida == "bin") respuesta.Campos[campo] = r;
                else respuesta.Campos[campo] = Convert.ToBase64String(r);                
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                log.Error("ZXing", e, "");
                respuesta.ReportarError(Nombre, e.Message);
                respuesta.Estado = EstadoRespuesta.Error;
            }

            return respuesta;
        }

        /// <summary>
        /// Same lookup, default and template expansion as the other workers, but every value, the
        /// message included, is logged unmasked.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string resultado = tarea.Campos[parametro].ToString();
            if (resultado == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                resultado = defecto;
            }
            resultado = Mustache.Aplicar(resultado, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, resultado);
            return resultado;
        }
    }
}
