/*
 * Runs document workers of a rule engine and checks their output. Each test registers a rule whose
 * steps are `paso` XML elements, runs it through Motor with alternating name/value arguments, and
 * reads the status and fields of the last response. The helpers build step XML, make blank PDFs
 * with PDFsharp, and open results with PdfPig from raw bytes or base64 text. Fixtures such as
 * maps, stylesheets, schemas and a certificate are written under Motor.Temporal before the rule
 * that reads them runs. The certificate is built once, lazily, with the openssl executable, and
 * both signature rules use it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de PDF, XML y firmas: cada prueba corre una regla sobre archivos que ella misma crea.
    /// </summary>
    public class ObrerosDocumentosTests
    {
        /// <summary>
        /// The step name defaults to the worker name, so two steps of the same worker in one rule
        /// need an explicit name. Parameters are concatenated unescaped, so they must already be
        /// well-formed XML: Paso("xsl", "&lt;a&gt;1&lt;/a&gt;") gives &lt;paso nombre="xsl"
        /// obrero="xsl"&gt;&lt;a&gt;1&lt;/a&gt;&lt;/paso&gt;.
        /// </summary>
        static string Paso(string obrero, string parametros, string nombre = null) =>
            "<paso nombre=\"" + (nombre ?? obrero) + "\" obrero=\"" + obrero + "\">" + parametros + "</paso>";

        /// <summary>
        /// Reads the accumulated error text of the whole response, not the last step's "error"
        /// field; the cast throws InvalidCastException if the response is not a Documento.
        /// </summary>
        static string Errores(IRespuesta r) => ((Documento)r).Errores;

        /// <summary>Un PDF de páginas en blanco hecho con PDFsharp.</summary>
        static string PdfEnBlanco(int paginas)
        {
            // Pages are added with PDFsharp's default size. Each call saves under the same file
            // name, inside whatever directory Motor.Temporal returns.
            var doc = new PdfSharp.Pdf.PdfDocument();
            for (int i = 0; i < paginas; i++) doc.AddPage();
            string ruta = Path.Combine(Motor.Temporal(), "blanco.pdf");
            doc.Save(ruta);
            return ruta;
        }

        /// <summary>
        /// Accepts a byte array, as returned by the "bin" or default output, or any value whose
        /// ToString is base64; anything else makes Convert throw FormatException, so stream output
        /// must be copied to bytes first.
        /// </summary>
        static UglyToad.PdfPig.PdfDocument Leer(object pdf) =>
            UglyToad.PdfPig.PdfDocument.Open(pdf as byte[] ?? Convert.FromBase64String(pdf.ToString()));

        /// <summary>
        /// Reads its PDF from the field "contenido", so each step stamps onto the previous step's
        /// output. The step name joins both coordinates to keep steps apart: x=50, y=300 gives
        /// "t50300" and x=100, y=315 gives "t100315".
        /// </summary>
        static string Escribir(string texto, int x, int y, string extra = "") =>
            Paso("escribir-texto-pdf", "<campo-entrada>contenido</campo-entrada><texto>" + texto + "</texto><x>" + x + "</x><y>" + y + "</y>" + extra, "t" + x + y);

        [Fact]
        public void TextoSelladoEnVariasPaginasSeExtraeConUnMapa()
        {
            string dir = Motor.Temporal();
            File.WriteAllText(Path.Combine(dir, "mapa.xml"),
                "<Definicion><Mappings>" +
                "<PositionMap char-height=\"15\" page-num=\"2\"><ParamPos param=\"nit\" col=\"300\" line=\"190\" length=\"150\" type=\"NIT\"/>" +
                "<ParamPos param=\"cliente\" col=\"50\" line=\"90\" length=\"200\" regex=\"ACME|OTRO\"/>" +
                "<ParamPos param=\"codigo\" col=\"50\" line=\"90\" length=\"200\" regex=\"\\d+\"/></PositionMap>" +
                "<PositionMap char-height=\"15\"><ParamPos param=\"total\" col=\"300\" line=\"90\" length=\"100\" type=\"NUMBER\" separator=\".\"/></PositionMap>" +
                "<PositionMap char-height=\"15\" page-num=\"9\"><ParamPos param=\"nada\" col=\"0\" line=\"0\" length=\"10\"/></PositionMap>" +
                "</Mappings><Zones><Zone name=\"items\" line=\"290\" char-height=\"15\" line-count=\"5\" control-field=\"item\">" +
                "<ParamPos param=\"cantidad\" col=\"50\" length=\"40\" type=\"NUMBER\"/><ParamPos param=\"item\" col=\"100\" length=\"150\"/></Zone></Zones></Definicion>");
            // Stamps a three-page blank PDF: NIT and client on page 2, the total everywhere except
            // page 1, and four item cells with pagina -1; the last text step saves f.pdf.
            // Extraction takes its page and output field from the {{pg}} and {{salida}} run
            // arguments.
            Motor.Regla("doc-pdf-campos",
                Paso("escribir-texto-pdf", "<archivo-entrada>" + PdfEnBlanco(3) + "</archivo-entrada><texto>NIT 900123456-7</texto><x>300</x><y>200</y><pagina>2</pagina>") +
                Escribir("Cliente ACME Ltda", 50, 100, "<pagina>2</pagina>") +
                Escribir("Total 1,234.50", 300, 100, "<excepto>1</excepto>") +
                Escribir("3", 50, 300, "<pagina>-1</pagina>") + Escribir("Tornillos", 100, 300, "<pagina>-1</pagina>") +
                Escribir("12", 50, 315, "<pagina>-1</pagina>") + Escribir("Tuercas", 100, 315, "<pagina>-1</pagina><archivo-salida>" + Path.Combine(dir, "f.pdf") + "</archivo-salida>") +
                Paso("extraer-campos-pdf", "<archivo-definicion>" + Path.Combine(dir, "mapa.xml") + "</archivo-definicion><archivo-entrada>" + Path.Combine(dir, "f.pdf") + "</archivo-entrada><pagina>{{pg}}</pagina><campo-salida>{{salida}}</campo-salida>"));

            // The expected values trace the field types. NIT keeps the digits before the hyphen,
            // so "NIT 900123456-7" becomes "900123456". NUMBER with separator "." drops the comma,
            // so "Total 1,234.50" becomes "1234.50".
            var r = Motor.Ejecutar("doc-pdf-campos", "pg", "-1");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var c = Motor.Ultima(r).Campos;
            Assert.Equal("900123456", c["nit"]);
            Assert.Equal("ACME", c["cliente"]);
            Assert.Equal("ClienteACMELtda", c["codigo"]); // una expresión sin coincidencia deja el texto limpio
            Assert.Equal("1234.50", c["total"]);
            // The unreachable page-9 map does not fail the run: Estado stays Completada and the
            // message lands beside the other fields.
            Assert.Equal("El número de página solicitado excede el número páginas del documento", c["error"]);
            // The zone has five rows but only two come back, because only two rows hold item text.
            // Each row is a dictionary keyed by the zone's parameter names.
            var items = ((List<object>)c["items"]).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(new[] { "3:Tornillos", "12:Tuercas" }, items.Select(i => i["cantidad"] + ":" + i["item"]));

            // Todas las páginas, en un solo campo: lo repetido lleva sufijo y "total" sale en las páginas 2 y 3
            r = Motor.Ejecutar("doc-pdf-campos", "pg", "0", "salida", "campos");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var todo = (IDictionary<string, object>)Motor.Ultima(r).Campos["campos"];
            Assert.Equal(new[] { "0", "1234.50", "1234.50", "900123456" }, new[] { todo["total"], todo["total-2"], todo["total-3"], todo["nit-3"] });
            Assert.Equal(2, ((List<object>)todo["items"]).Count);

            // Una página que el documento no tiene deja la zona vacía y el error de página
            r = Motor.Ejecutar("doc-pdf-campos", "pg", "5");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("El número de página solicitado excede el número páginas del documento", Motor.Ultima(r).Campos["error"]);
            Assert.Empty((List<object>)Motor.Ultima(r).Campos["items"]);
        }

        [Fact]
        public void ExtraerCamposSinMapaOArchivoEsError()
        {
            // The step has no parameters of its own; the input file comes from the run arguments,
            // and the missing map file is what gets reported.
            Motor.Regla("doc-pdf-falta", Paso("extraer-campos-pdf", ""));
            var r = Motor.Ejecutar("doc-pdf-falta", "archivo-entrada", PdfEnBlanco(1));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("Falta el parámetro archivo-definicion", Motor.Ultima(r).Campos["error"]);
            // Both paths point at files that do not exist; only the status is checked, not the
            // message.
            r = Motor.Ejecutar("doc-pdf-falta", "archivo-definicion", "no-existe.xml", "archivo-entrada", "no-existe.pdf");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
        }

        [Fact]
        public void EscribirTextoConFondoEnBase64YSinTextoEsError()
        {
            // The text comes from the run argument "texto", not from the step. The assertions show
            // excepto -1 skips the last page: pages 1 and 2 carry the text and page 3 stays blank.
            // The yellow box is 120 by 14, and the output is base64.
            Motor.Regla("doc-texto",
                Paso("escribir-texto-pdf", "<archivo-entrada>{{pdf}}</archivo-entrada><x>40</x><y>60</y><excepto>-1</excepto>" +
                    "<fondo>#FFFF00</fondo><alto>14</alto><ancho>120</ancho><codificacion-salida>base64</codificacion-salida>"));
            var r = Motor.Ejecutar("doc-texto", "pdf", PdfEnBlanco(3), "texto", "Copia");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // PdfPig returns "" for a page with no text, so the untouched third page compares
            // equal to an empty string.
            using (var pdf = Leer(Motor.Ultima(r).Campos["contenido"]))
                Assert.Equal(new[] { "Copia", "Copia", "" }, pdf.GetPages().Select(p => p.Text));

            // Un fondo sin alto toma el alto de la página
            Motor.Regla("doc-texto-fondo", Paso("escribir-texto-pdf", "<archivo-entrada>{{pdf}}</archivo-entrada><x>40</x><y>60</y><fondo>#FFFF00</fondo>"));
            // Only the background colour is given, with no height or width, and the text must
            // still come out readable on the page.
            r = Motor.Ejecutar("doc-texto-fondo", "pdf", PdfEnBlanco(1), "texto", "Copia");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            using (var pdf = Leer(Motor.Ultima(r).Campos["contenido"]))
                Assert.Equal("Copia", pdf.GetPage(1).Text);

            // With no "texto" argument the step fails and names the missing parameter in the last
            // step's error field.
            r = Motor.Ejecutar("doc-texto", "pdf", PdfEnBlanco(1));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("Falta el parámetro texto", Motor.Ultima(r).Campos["error"]);
        }

        [Fact]
        public void CodigoQrSeEstampaEnUnaPagina()
        {
            // The first step renders the run argument "nit" as a 120 by 120 image and stores its
            // raw bytes ("bin") in field "qr". The second step takes the image from that field and
            // stamps it on page 2 only.
            Motor.Regla("doc-qr",
                Paso("zxing", "<mensaje>{{nit}}</mensaje><codificacion-salida>bin</codificacion-salida><campo-salida>qr</campo-salida><ancho>120</ancho><alto>120</alto>") +
                Paso("escribir-imagen-pdf", "<archivo-entrada>{{pdf}}</archivo-entrada><campo-imagen>qr</campo-imagen><x>400</x><y>40</y><pagina>2</pagina>"));
            var r = Motor.Ejecutar("doc-qr", "pdf", PdfEnBlanco(3), "nit", "900123456");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // The first four bytes are the PNG file signature: 0x89 followed by "PNG".
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ((byte[])Motor.Ultima(r).Campos["qr"]).Take(4));
            // Exactly one image is expected, and only on the second page.
            using (var pdf = Leer(Motor.Ultima(r).Campos["contenido"]))
                Assert.Equal(new[] { 0, 1, 0 }, pdf.GetPages().Select(p => p.GetImages().Count()));

            // En stream, el PDF se puede leer después del paso
            r = Motor.Ejecutar("doc-qr", "pdf", PdfEnBlanco(3), "nit", "900123456", "codificacion-salida", "stream");
            var flujo = new MemoryStream();
            ((Stream)Motor.Ultima(r).Campos["contenido"]).CopyTo(flujo);
            using (var pdf = Leer(flujo.ToArray()))
                Assert.Equal(new[] { 0, 1, 0 }, pdf.GetPages().Select(p => p.GetImages().Count()));

            // Sin imagen en el campo, el archivo de imagen es obligatorio
            Motor.Regla("doc-img-falta", Paso("escribir-imagen-pdf", "<archivo-entrada>{{pdf}}</archivo-entrada><x>1</x><y>1</y>"));
            // There is neither a campo-imagen nor an archivo-imagen, so the error names the file
            // parameter.
            r = Motor.Ejecutar("doc-img-falta", "pdf", PdfEnBlanco(1));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("Falta el parámetro archivo-imagen", Motor.Ultima(r).Campos["error"]);
        }

        [Fact]
        public void ZxingGuardaEnVariosFormatosYExigeMensaje()
        {
            // The image file format comes from the run argument "f", and the output lands
            // base64-encoded in "contenido".
            Motor.Regla("doc-zxing", Paso("zxing", "<formato-archivo>{{f}}</formato-archivo>"));
            // Well-known leading bytes in hex: PNG signature, "BM" for BMP, and the JPEG
            // start-of-image marker FFD8.
            var firmas = new Dictionary<string, string> { { "png", "89504E47" }, { "bmp", "424D" }, { "jpg", "FFD8" } };
            foreach (var f in firmas)
            {
                var r = Motor.Ejecutar("doc-zxing", "mensaje", "hola", "f", f.Key);
                byte[] img = Convert.FromBase64String(Motor.Ultima(r).Campos["contenido"].ToString());
                // BitConverter writes "89-50-4E-47-..."; dropping the dashes lets a plain prefix
                // comparison match the table.
                Assert.StartsWith(f.Value, BitConverter.ToString(img).Replace("-", ""));
            }
            // Otro formato de código de barras
            var code = Motor.Ejecutar("doc-zxing", "mensaje", "900123456", "f", "png", "formato", "CODE_128");
            var leido = new ZXing.BarcodeReader().Decode(new System.Drawing.Bitmap(new MemoryStream(Convert.FromBase64String(Motor.Ultima(code).Campos["contenido"].ToString()))));
            Assert.Equal(ZXing.BarcodeFormat.CODE_128, leido.BarcodeFormat);
            Assert.Equal("900123456", leido.Text);
            // A format is given but no message, and the error is found in the response's
            // accumulated error text.
            var e = Motor.Ejecutar("doc-zxing", "f", "png");
            Assert.Equal(EstadoRespuesta.Error, e.Estado);
            Assert.Contains("Falta el parámetro mensaje", Errores(e));
        }

        [Fact]
        public void HtmlAPdfReparteElTextoEnPaginas()
        {
            // The page takes a style block, a {{cliente}} placeholder inside the markup, and 70
            // paragraphs containing an escaped ampersand, which is enough text to spill onto a
            // second page.
            string html = "<html><head><style>p{color:red}</style></head><body><h1>Factura de {{cliente}}</h1>" +
                string.Concat(Enumerable.Range(1, 70).Select(i => "<p>Linea " + i + " &amp; algo</p>")) + "</body></html>";
            // {{entrada}} resolves to the name of the field that holds the markup. Here that name
            // is "html", so the HTML is read from the field, not from a file.
            Motor.Regla("doc-html", Paso("html-pdf", "<campo-entrada>{{entrada}}</campo-entrada><codificacion-salida>base64</codificacion-salida>"));
            // The expected text shows that {{cliente}} inside the field's content is replaced too,
            // and "&amp;" is written as a single "&".
            var r = Motor.Ejecutar("doc-html", "entrada", "html", "html", html, "cliente", "ACME");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            using (var pdf = Leer(Motor.Ultima(r).Campos["contenido"]))
            {
                Assert.Equal(2, pdf.NumberOfPages);
                // Spaces are stripped so the check does not depend on how PdfPig spaces the
                // extracted words.
                Assert.StartsWith("FacturadeACMELinea1&algo", pdf.GetPage(1).Text.Replace(" ", ""));
                Assert.EndsWith("Linea70&algo", pdf.GetPage(2).Text.Replace(" ", ""));
                // 612 points is 8.5 inches at 72 points per inch.
                Assert.Equal(612, pdf.GetPage(1).Width); // carta
            }
            // With no field to read, the worker needs a file, and the error names archivo-entrada.
            r = Motor.Ejecutar("doc-html");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("Falta el parámetro archivo-entrada", Errores(r));
        }

        [Fact]
        public void SelectHtmlPdfPoneEncabezadoPieYNumeroDePagina()
        {
            string dir = Motor.Temporal();
            // 80 bare div lines with no html or body wrapper, enough for two pages.
            File.WriteAllText(Path.Combine(dir, "d.html"), string.Concat(Enumerable.Range(1, 80).Select(i => "<div>Renglon " + i + "</div>")));
            // Header and footer are escaped inside the step XML so they reach the worker as
            // markup. The pager uses single-brace {page_number} and {total_pages}, which are
            // separate from the rule's {{ }} placeholders.
            Motor.Regla("doc-select", Paso("select-html-pdf", "<archivo-entrada>" + Path.Combine(dir, "d.html") + "</archivo-entrada>" +
                "<archivo-salida>" + Path.Combine(dir, "s.pdf") + "</archivo-salida><encabezado>&lt;b&gt;Empresa {{cliente}}&lt;/b&gt;</encabezado>" +
                "<pie>&lt;i&gt;Confidencial&lt;/i&gt;</pie><alto-pie>30</alto-pie>" +
                "<paginador><texto>Pagina {page_number} de {total_pages}</texto><x>400</x><ubicacion>pie</ubicacion></paginador>"));
            var r = Motor.Ejecutar("doc-select", "cliente", "ACME");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // The PDF written to archivo-salida and the bytes returned in "contenido" must be
            // identical.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "s.pdf")), Motor.Ultima(r).Campos["contenido"]);
            using (var pdf = Leer(Motor.Ultima(r).Campos["contenido"]))
            {
                Assert.Equal(2, pdf.NumberOfPages);
                foreach (var p in pdf.GetPages())
                {
                    string t = p.Text.Replace(" ", "");
                    Assert.StartsWith("Renglon", t); // el cuerpo se escribe antes que el encabezado y el pie
                    // Each page ends with the header, then the footer, then its own number out of
                    // 2; on page 1 that is "Pagina1de2".
                    Assert.EndsWith("EmpresaACMEConfidencialPagina" + p.Number + "de2", t);
                }
            }
        }

        [Fact]
        public void XslTransformaElXmlDeUnCampo()
        {
            // The stylesheet wraps the value of each f:Item in an <i> element.
            // exclude-result-prefixes keeps the urn:fac declaration off the output, so the
            // plain-tag suffix check can match.
            string xsl = Path.Combine(Motor.Temporal(), "items.xsl");
            File.WriteAllText(xsl, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\" xmlns:f=\"urn:fac\" exclude-result-prefixes=\"f\">" +
                "<xsl:template match=\"/\"><items><xsl:for-each select=\"//f:Item\"><i><xsl:value-of select=\".\"/></i></xsl:for-each></items></xsl:template></xsl:stylesheet>");
            Motor.Regla("doc-xsl", Paso("xsl", "<campo-entrada>factura</campo-entrada><archivo-plantilla>{{xsl}}</archivo-plantilla><campo-salida>items</campo-salida>"));
            var r = Motor.Ejecutar("doc-xsl", "xsl", xsl, "factura", "<f:F xmlns:f=\"urn:fac\"><f:Item>Tornillo</f:Item><f:Item>Tuerca</f:Item></f:F>");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // EndsWith leaves room for anything written before the root element.
            Assert.EndsWith("<items><i>Tornillo</i><i>Tuerca</i></items>", Motor.Ultima(r).Campos["items"].ToString());

            // Without the "factura" argument, the error names the field that campo-entrada points
            // to.
            r = Motor.Ejecutar("doc-xsl", "xsl", xsl);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("Falta el parámetro factura", Errores(r));

            // Sin campo de entrada, el XML se lee del archivo
            string xml = Path.Combine(Path.GetDirectoryName(xsl), "f.xml");
            File.WriteAllText(xml, "<f:F xmlns:f=\"urn:fac\"><f:Item>Arandela</f:Item></f:F>");
            // The step has no campo-salida, so the transformed result is read from "contenido".
            Motor.Regla("doc-xsl-archivo", Paso("xsl", "<campo-entrada>{{campo}}</campo-entrada><archivo-plantilla>{{xsl}}</archivo-plantilla>"));
            r = Motor.Ejecutar("doc-xsl-archivo", "xsl", xsl, "archivo", xml);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.EndsWith("<items><i>Arandela</i></items>", Motor.Ultima(r).Campos["contenido"].ToString());
        }

        [Fact]
        public void WsseNonceDaUnResumenVerificable()
        {
            // The password comes only from the run argument "pwd"; the step itself has no
            // parameters.
            Motor.Regla("doc-wsse", Paso("wsse-nonce", ""));
            var c = Motor.Ultima(Motor.Ejecutar("doc-wsse", "pwd", "secreto")).Campos;
            string nonce = c["wsse-nonce"].ToString(), creado = c["wsse-created"].ToString();
            using (var sha = SHA256.Create())
            {
                // These checks pin down the derivation. The nonce is the uppercase hex SHA-256 of
                // the UTF-8 guid, which is 64 characters. The digest is the base64 SHA-256 of
                // nonce, created time and password joined as text, in that order.
                Assert.Equal(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(c["wsse-guid"].ToString()))).Replace("-", ""), nonce);
                Assert.Equal(Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(nonce + creado + "secreto"))), c["wsse-noncepwd-b64"]);
            }
            // The creation time has a four-digit year, seconds with exactly three decimals, and a
            // signed hh:mm offset instead of "Z".
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d{3}[+-]\d\d:\d\d$", creado);
            var r = Motor.Ejecutar("doc-wsse");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("Falta el parámetro pwd", Errores(r));
        }

        /// <summary>
        /// Lazy runs openssl once per test process; both signature rules and the serial-number
        /// check share the resulting file. The openssl executable must be on the PATH.
        /// </summary>
        static readonly Lazy<string> certificado = new Lazy<string>(() =>
        {
            string dir = Motor.Temporal();
            Func<string, string> openssl = args =>
            {
                // Standard error is read to the end before WaitForExit, so a full pipe cannot
                // stall the child; a non-zero exit fails the test with that text.
                var p = Process.Start(new ProcessStartInfo("openssl", args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, err);
                return err;
            };
            // Creates a self-signed RSA 2048 certificate with an unencrypted key (-nodes), valid
            // for two days.
            openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=Belterel-Prueba");
            // Packs the certificate and key into PKCS#12 with the password "clave". The -certpbe,
            // -keypbe and -macalg options set the encryption and MAC algorithms rather than
            // leaving them to openssl's defaults.
            openssl("pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in c.pem -inkey k.pem -out c.p12 -passout pass:clave");
            return Path.Combine(dir, "c.p12");
        });

        /// <summary>
        /// The invoice mixes two namespaces, with the client block in urn:cli. The signature,
        /// signal, BaseX and NVDL tests all reuse it.
        /// </summary>
        const string Factura = "<f:Factura xmlns:f=\"urn:fac\" xmlns:c=\"urn:cli\"><f:Numero>F-1</f:Numero><c:Cliente><c:Nombre>ACME</c:Nombre><c:Nit>900</c:Nit></c:Cliente><f:Total>150.5</f:Total></f:Factura>";

        /// <summary>
        /// Registers "doc-" plus the worker name as a two-step rule: sign the whole document, then
        /// write the check result "si" or "no" into "valida".
        /// </summary>
        static string Firmar(string obrero, string extra = "") => Motor.Regla("doc-" + obrero, Paso(obrero,
            "<ruta-certificado>" + certificado.Value + "</ruta-certificado><clave-certificado>clave</clave-certificado><xpath-salida>/*</xpath-salida>" + extra) +
            Paso("validar-firma", "<campo-salida>valida</campo-salida>"));

        [Fact]
        public void FirmasXmlDSigYXadesSeValidanYUnDocumentoAlteradoNo()
        {
            // The reference and canonicalization come from run arguments and stay empty when a run
            // does not pass them.
            Firmar("xmldsig", "<xpath-entrada>{{ref}}</xpath-entrada><algoritmo-c14n>{{c14n}}</algoritmo-c14n>");
            Firmar("xades-epes", "<politica>https://politica.example/v1.pdf</politica>");
            var firmados = new List<XmlDocument>();
            // Four runs: the whole document with defaults, a reference to Id "n" with exclusive
            // c14n, XAdES-EPES with a policy hash, and inclusive c14n.
            foreach (var r in new[] {
                Motor.Ejecutar("doc-xmldsig", "contenido", Factura),
                Motor.Ejecutar("doc-xmldsig", "contenido", Factura.Replace("<f:Numero>", "<f:Numero Id=\"n\">"), "ref", "#n", "c14n", "http://www.w3.org/2001/10/xml-exc-c14n#"),
                Motor.Ejecutar("doc-xades-epes", "contenido", Factura, "politica-hash", "dMoMvtcG5aIzgYo0tIsSQeVJBDnUnfSOfBpxXrmor0Y="),
                Motor.Ejecutar("doc-xmldsig", "contenido", Factura, "c14n", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315") })
            {
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                Assert.Equal("si", Motor.Ultima(r).Campos["valida"]);
                firmados.Add((XmlDocument)Motor.Ultima(r).Campos["contenido"]);
            }
            // Only the Id-reference signature is checked for a SecurityTokenReference.
            Assert.Contains("SecurityTokenReference", firmados[1].OuterXml);
            string serie = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificado.Value, "clave").SerialNumber;
            // X509SerialNumber is expected in decimal. The "0" prefix keeps a high first hex digit
            // from reading as negative: "80" parses to -128, "080" to 128.
            Assert.Equal(System.Numerics.BigInteger.Parse("0" + serie, System.Globalization.NumberStyles.HexNumber).ToString(), firmados[1].SelectSingleNode("//*[local-name()='X509SerialNumber']").InnerText);
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("x", "http://uri.etsi.org/01903/v1.3.2#");
            // The policy hash passed as a run argument appears unchanged as the second child of
            // SigPolicyHash.
            Assert.Equal("dMoMvtcG5aIzgYo0tIsSQeVJBDnUnfSOfBpxXrmor0Y=", firmados[2].SelectSingleNode("//x:SigPolicyHash/*[2]", ns).InnerText);
            Assert.NotNull(firmados[2].SelectSingleNode("//x:SignedProperties/x:SignedSignatureProperties/x:SigningCertificate", ns));

            // With no exigir, a failed check gives "no" in "contenido" and the run completes; with
            // exigir=si the run ends in Error.
            Motor.Regla("doc-validar", Paso("validar-firma", "<exigir>{{exigir}}</exigir>"));
            foreach (var doc in firmados)
            {
                // F-1 sits inside the Numero element, so the edit touches signed content in every
                // case, including the signature that references only that element.
                string alterado = doc.OuterXml.Replace("F-1", "F-2");
                Assert.Equal("no", Motor.Ultima(Motor.Ejecutar("doc-validar", "contenido", alterado)).Campos["contenido"]);
                Assert.Equal(EstadoRespuesta.Error, Motor.Ejecutar("doc-validar", "contenido", alterado, "exigir", "si").Estado);
            }
            // Changing the policy address must also break the XAdES signature.
            string otraPolitica = firmados[2].OuterXml.Replace("politica.example/v1", "politica.example/v2");
            Assert.Equal("no", Motor.Ultima(Motor.Ejecutar("doc-validar", "contenido", otraPolitica)).Campos["contenido"]);
            // un documento con sangría, firmado con sus espacios, se valida como texto
            var sangrado = new XmlDocument { PreserveWhitespace = true };
            // PreserveWhitespace keeps the indentation as text nodes, and the document is passed
            // as an XmlDocument instead of a string.
            sangrado.LoadXml(Factura.Replace("><", ">\n  <"));
            // The signed form is reserialized and checked as text; the whitespace nodes count
            // toward the digest, so they must survive the round trip.
            string conSangria = ((XmlDocument)Motor.Ultima(Motor.Ejecutar("doc-xmldsig", "contenido", sangrado)).Campos["contenido"]).OuterXml;
            Assert.Equal("si", Motor.Ultima(Motor.Ejecutar("doc-validar", "contenido", conSangria)).Campos["contenido"]);
            // The XAdES-EPES rule refuses to sign without a policy hash.
            var sinPolitica = Motor.Ejecutar("doc-xades-epes", "contenido", Factura);
            Assert.Equal(EstadoRespuesta.Error, sinPolitica.Estado);
            Assert.Contains("Falta el parámetro politica-hash", Errores(sinPolitica));
        }

        [Fact]
        public void ActivarSenalEvaluaLaConsultaConVariablesYContexto()
        {
            // variables-entrada binds the run fields "minimo" and "cliente" as $minimo and
            // $cliente. The query arrives through triple braces; it contains ">" and quotes, and
            // the test expects it to run as written.
            Motor.Regla("doc-senal", Paso("activar-señal", "<variables-entrada>minimo,cliente</variables-entrada><campo-entrada>factura</campo-entrada><señal>alerta</señal>" +
                "<consulta>declare namespace f = \"urn:fac\"; {{{q}}}</consulta>"));
            // "cliente" is passed as XML text and the query walks $cliente/c/n, so the variable is
            // expected to be a node. The total 150.5 is above 100, so the signal is "true".
            var r = Motor.Ejecutar("doc-senal", "factura", Factura, "minimo", "100", "cliente", "<c><n>ACME</n></c>",
                "q", "number(/f:Factura/f:Total) > number($minimo) and $cliente/c/n = 'ACME'");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("true", Motor.Ultima(r).Campos["alerta"]);
            // The declared variables are not passed this time, and the query does not use them. An
            // element result is written out with its namespace declaration.
            r = Motor.Ejecutar("doc-senal", "factura", Factura, "q", "//f:Numero");
            Assert.Equal("<f:Numero xmlns:f=\"urn:fac\">F-1</f:Numero>", Motor.Ultima(r).Campos["alerta"]);

            // A rule with no variables-entrada must also complete.
            Motor.Regla("doc-senal-sin", Paso("activar-señal", "<campo-entrada>factura</campo-entrada><señal>alerta</señal><consulta>count(//*)</consulta>"));
            Assert.Equal(EstadoRespuesta.Completada, Motor.Ejecutar("doc-senal-sin", "factura", Factura).Estado);

            // An unclosed predicate fails the run and leaves a non-empty "__error" field.
            r = Motor.Ejecutar("doc-senal", "factura", Factura, "q", "//f:Numero[");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.NotEqual("", Motor.Ultima(r).Campos["__error"]);
        }

        [Fact]
        public void BaseXConsultaUnCampoOUnArchivo()
        {
            string archivo = Path.Combine(Motor.Temporal(), "f.xml");
            File.WriteAllText(archivo, Factura);
            // Both input placeholders are present and each run fills only one; the query always
            // comes from the run argument "consulta".
            Motor.Regla("doc-basex", Paso("basex", "<campo-entrada>{{campo}}</campo-entrada><archivo-entrada>{{archivo}}</archivo-entrada>" +
                "<campo-salida>resultado</campo-salida>"));
            // "campo" names the field to read, and "factura" holds the XML itself.
            var r = Motor.Ejecutar("doc-basex", "campo", "factura", "factura", Factura, "consulta", "declare namespace c = \"urn:cli\"; //c:Cliente/c:Nombre");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("<c:Nombre xmlns:c=\"urn:cli\">ACME</c:Nombre>", Motor.Ultima(r).Campos["resultado"]);
            // 150.5 times 2 is 301, written without a decimal part.
            r = Motor.Ejecutar("doc-basex", "archivo", archivo, "consulta", "sum(//*[local-name()='Total']) * 2");
            Assert.Equal("301", Motor.Ultima(r).Campos["resultado"]);

            // With an input file but no query, the step fails and the error names consulta.
            r = Motor.Ejecutar("doc-basex", "archivo", archivo);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("Falta el parámetro consulta", Motor.Ultima(r).Campos["error"]);
        }

        [Fact]
        public void NvdlValidaCadaEspacioDeNombresConSuEsquema()
        {
            string dir = Motor.Temporal();
            // This schema allows only Numero followed by Total. The invoice still passes with
            // c:Cliente between them, so each namespace section is checked on its own.
            File.WriteAllText(Path.Combine(dir, "fac.xsd"), "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:fac\" elementFormDefault=\"qualified\">" +
                "<xs:element name=\"Factura\"><xs:complexType><xs:sequence><xs:element name=\"Numero\" type=\"xs:string\"/><xs:element name=\"Total\" type=\"xs:decimal\"/>" +
                "</xs:sequence></xs:complexType></xs:element></xs:schema>");
            // Nit must be an integer, which is what the failing case below breaks.
            File.WriteAllText(Path.Combine(dir, "cli.xsd"), "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:cli\" elementFormDefault=\"qualified\">" +
                "<xs:element name=\"Cliente\"><xs:complexType><xs:sequence><xs:element name=\"Nombre\" type=\"xs:string\"/><xs:element name=\"Nit\" type=\"xs:integer\"/>" +
                "</xs:sequence></xs:complexType></xs:element></xs:schema>");
            // Each child of esquemas is a namespace and a schema path separated by a space. The
            // second path is built from the run argument "dir".
            Motor.Regla("doc-nvdl", Paso("nvdl", "<campo-entrada>factura</campo-entrada><esquemas><f>urn:fac " + Path.Combine(dir, "fac.xsd") + "</f>" +
                "<c>urn:cli {{{dir}}}/cli.xsd</c></esquemas>"));
            var r = Motor.Ejecutar("doc-nvdl", "factura", Factura, "dir", dir);
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("", Motor.Ultima(r).Campos["errores"]);

            // Nit becomes "X9", which breaks cli.xsd, and an element in urn:otro is added, which
            // has no schema.
            r = Motor.Ejecutar("doc-nvdl", "dir", dir, "factura", Factura.Replace(">900<", ">X9<").Replace("<f:Total>", "<o:Nota xmlns:o=\"urn:otro\"/><f:Total>"));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            // Errors are newline-separated, one per failing section, each led by the element's
            // local name; Trim drops any trailing carriage return.
            var errores = Motor.Ultima(r).Campos["errores"].ToString().Split('\n');
            Assert.Equal(2, errores.Length);
            Assert.StartsWith("Cliente: ", errores[0]);
            Assert.Contains("Nit", errores[0]);
            Assert.Equal("Nota: no hay esquema para el espacio de nombres 'urn:otro'", errores[1].Trim());

            // With no esquemas element the step fails before any validation.
            Motor.Regla("doc-nvdl-falta", Paso("nvdl", "<campo-entrada>factura</campo-entrada>"));
            r = Motor.Ejecutar("doc-nvdl-falta", "factura", Factura);
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal("No se especificó el campo esquemas", Motor.Ultima(r).Campos["error"]);
        }
    }
}
