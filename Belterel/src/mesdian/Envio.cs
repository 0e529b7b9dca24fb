/*
 * Calls the DIAN customer web service and maps its replies onto the plain classes of mesdian.vpfe.
 * Each public method hands an operation name and name/value arguments to Invocar, which builds and
 * signs the envelope through Sobre, posts it and returns the operation's Result element, or null
 * when that element is nil or missing. LeerCarga, LeerDian or an inline reader then copies child
 * values through Hijo, Hijos and Texto, which match by local name, so reply prefixes do not
 * matter. Files travel as base64 zips made by Comprimir and named by NombreZip. Service faults and
 * rejected uploads throw ErrorEnvio, while transport failures become TimeoutException,
 * ProtocolException or EndpointNotFoundException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using mesdian.vpfe;

namespace mesdian
{
    /// <summary>
    /// Cliente del servicio web de validación previa de la DIAN (WcfDianCustomerServices, SOAP 1.2):
    /// el archivo va comprimido en zip y en base64, el sobre lleva WS-Addressing y WS-Security
    /// (BinarySecurityToken X.509, Timestamp y firma rsa-sha256 sobre wsa:To con exc-c14n).
    /// </summary>
    public static class Envio
    {
        /// <summary>
        /// Namespaces and token URIs written into every envelope by Sobre; NsWsu also qualifies the
        /// Id attribute that FirmaWsu looks up.
        /// </summary>
        const string NsSoap = "http://www.w3.org/2003/05/soap-envelope";
        const string NsWcf = "http://wcf.dian.colombia";
        const string NsWsa = "http://www.w3.org/2005/08/addressing";
        const string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        const string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
        const string Base64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

        /// <summary>
        /// Enviar and EnviarLote build the same call, and Comprimir decides from the path whether a
        /// file, a folder or a ready zip is sent. The arguments after the operation name go into
        /// the body as name/value pairs, in this order.
        /// </summary>
        public static UploadDocumentResponse Enviar(string url, X509Certificate2 cert, string ruta) =>
            LeerCarga(Invocar(url, cert, "SendBillAsync", "fileName", NombreZip(ruta), "contentFile", Comprimir(ruta)));

        /// <summary>Envía un lote: una carpeta (todos sus archivos en un zip) o un zip ya armado.</summary>
        public static UploadDocumentResponse EnviarLote(string url, X509Certificate2 cert, string ruta) =>
            LeerCarga(Invocar(url, cert, "SendBillAsync", "fileName", NombreZip(ruta), "contentFile", Comprimir(ruta)));

        public static UploadDocumentResponse EnviarPrueba(string url, X509Certificate2 cert, string ruta, string testId) =>
            LeerCarga(Invocar(url, cert, "SendTestSetAsync", "fileName", NombreZip(ruta), "contentFile", Comprimir(ruta), "testSetId", testId));

        public static DianResponse EnviarSincrono(string url, X509Certificate2 cert, string ruta) =>
            LeerDian(Invocar(url, cert, "SendBillSync", "fileName", NombreZip(ruta), "contentFile", Comprimir(ruta)));

        /// <summary>
        /// Events and payroll send only contentFile, with no fileName element.
        /// </summary>
        public static DianResponse EnviarEvento(string url, X509Certificate2 cert, string ruta) =>
            LeerDian(Invocar(url, cert, "SendEventUpdateStatus", "contentFile", Comprimir(ruta)));

        public static DianResponse EnviarNomina(string url, X509Certificate2 cert, string ruta) =>
            LeerDian(Invocar(url, cert, "SendNominaSync", "contentFile", Comprimir(ruta)));

        public static DianResponse DescargarEventos(string url, X509Certificate2 cert, string trackId) =>
            LeerDian(Invocar(url, cert, "GetStatusEvent", "trackId", trackId));

        /// <summary>
        /// Each child of the Result element becomes one DianResponse. A nil or missing Result gives
        /// an empty array, because Hijos treats null as having no children.
        /// </summary>
        public static DianResponse[] ConsultarEstado(string url, X509Certificate2 cert, string zipKey) =>
            Hijos(Invocar(url, cert, "GetStatusZip", "trackId", zipKey)).Select(LeerDian).ToArray();

        public static DianResponse[] ConsultarEstadoCufe(string url, X509Certificate2 cert, string cufe)
        {
            DianResponse r = LeerDian(Invocar(url, cert, "GetStatus", "trackId", cufe));
            // Wrapping the single answer keeps the same array shape as ConsultarEstado, which is
            // empty when the Result is nil.
            return r == null ? new DianResponse[0] : new[] { r };
        }

        public static NumberRangeResponseList ConsultarResoluciones(string url, X509Certificate2 cert, string nit, string nitProveedor, string softwareId)
        {
            XmlElement e = Invocar(url, cert, "GetNumberingRange", "accountCode", nit, "accountCodeT", nitProveedor, "softwareCode", softwareId);
            // A nil Result gives null. A FromNumber or ToNumber that is missing or nil reads as 0,
            // while non-numeric text makes long.Parse throw; a missing ResponseList gives an empty
            // array.
            if (e == null) return null;
            return new NumberRangeResponseList
            {
                OperationCode = Texto(e, "OperationCode"),
                OperationDescription = Texto(e, "OperationDescription"),
                ResponseList = Hijos(Hijo(e, "ResponseList")).Select(n => new NumberRangeResponse
                {
                    ResolutionNumber = Texto(n, "ResolutionNumber"),
                    ResolutionDate = Texto(n, "ResolutionDate"),
                    Prefix = Texto(n, "Prefix"),
                    FromNumber = long.Parse(Texto(n, "FromNumber") ?? "0"),
                    ToNumber = long.Parse(Texto(n, "ToNumber") ?? "0"),
                    ValidDateFrom = Texto(n, "ValidDateFrom"),
                    ValidDateTo = Texto(n, "ValidDateTo"),
                    TechnicalKey = Texto(n, "TechnicalKey"),
                }).ToArray()
            };
        }

        public static EventResponse DescargarXml(string url, X509Certificate2 cert, string trackId)
        {
            XmlElement e = Invocar(url, cert, "GetXmlByDocumentKey", "trackId", trackId);
            if (e == null) return null;
            // XmlBytesBase64 is kept here as base64 text, whereas LeerDian and DescargarCorreos
            // decode their byte fields.
            return new EventResponse { Code = Texto(e, "Code"), Message = Texto(e, "Message"), XmlBytesBase64 = Texto(e, "XmlBytesBase64") };
        }

        public static ExchangeEmailResponse DescargarCorreos(string url, X509Certificate2 cert)
        {
            XmlElement e = Invocar(url, cert, "GetExchangeEmails");
            if (e == null) return null;
            // Success is true only for the exact text "true". An absent or empty CsvBase64Bytes
            // gives null.
            return new ExchangeEmailResponse
            {
                Message = Texto(e, "Message"),
                StatusCode = Texto(e, "StatusCode"),
                Success = Texto(e, "Success") == "true",
                CsvBase64Bytes = Bytes(Texto(e, "CsvBase64Bytes")),
            };
        }

        // ---------------------------------------------------------------- transporte

        /// <summary>Arma el sobre firmado, lo envía y devuelve el elemento Result de la operación (null si viene nil).</summary>
        static XmlElement Invocar(string url, X509Certificate2 cert, string operacion, params string[] argumentos)
        {
            // The same action string goes into wsa:Action and, as SOAP 1.2 expects, into the
            // action parameter of the Content-Type; GetStatus, for example, gives NsWcf followed
            // by /IWcfDianCustomerServices/GetStatus.
            string accion = NsWcf + "/IWcfDianCustomerServices/" + operacion;
            XmlDocument sobre = Sobre(url, cert, accion, operacion, argumentos);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/soap+xml; charset=utf-8; action=\"" + accion + "\"";
            // UTF-8 without a byte order mark, so the body starts directly with the envelope.
            byte[] cuerpo = new UTF8Encoding(false).GetBytes(sobre.OuterXml);
            string respuesta;
            // The catch filters are tried in order: first a reply that has a body, then a timeout,
            // then any other WebException, treated as an unreachable endpoint. An exception thrown
            // inside one catch is not caught by the catches after it.
            try
            {
                using (Stream s = req.GetRequestStream())
                    s.Write(cuerpo, 0, cuerpo.Length);
                using (WebResponse wr = req.GetResponse())
                using (StreamReader sr = new StreamReader(wr.GetResponseStream(), Encoding.UTF8))
                    respuesta = sr.ReadToEnd();
            }
            catch (WebException we) when (we.Response != null)
            {
                // An HTTP error status that still carries a body, as a SOAP fault usually does, is
                // read like a normal reply so that the fault check below can report it. A body
                // with no Envelope becomes ProtocolException.
                using (StreamReader sr = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                    respuesta = sr.ReadToEnd();
                if (respuesta.IndexOf("Envelope", StringComparison.Ordinal) < 0)
                    throw new System.ServiceModel.ProtocolException(we.Message + " " + respuesta, we);
            }
            catch (WebException we) when (we.Status == WebExceptionStatus.Timeout)
            {
                throw new TimeoutException("La DIAN no respondió a tiempo: " + url, we);
            }
            catch (WebException we)
            {
                throw new System.ServiceModel.EndpointNotFoundException("No se pudo conectar con " + url + ": " + we.Message, we);
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respuesta);
            // Body, Fault and Result are matched by local name only. A reply with no Body, or a
            // Body with no child, yields a null Result rather than an error.
            XmlElement body = Hijo(doc.DocumentElement, "Body");
            XmlElement fault = Hijo(body, "Fault");
            // A SOAP fault throws ErrorEnvio with the Reason text, or with the whole fault text
            // when Reason is absent.
            if (fault != null)
                throw new ErrorEnvio((Hijo(fault, "Reason")?.InnerText ?? fault.InnerText).Trim());
            // The first child of Body is the operation's response wrapper. Its child named after
            // the operation plus "Result", such as GetStatusResult, is what the callers read.
            XmlElement resultado = Hijo(Hijos(body).FirstOrDefault(), operacion + "Result");
            return resultado == null || resultado.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") == "true" ? null : resultado;
        }

        static XmlDocument Sobre(string url, X509Certificate2 cert, string accion, string operacion, string[] argumentos)
        {
            // Fresh ids on each call tie the signature reference to wsa:To and the
            // SecurityTokenReference to the BinarySecurityToken.
            string idTo = "id-" + Guid.NewGuid().ToString("N");
            string idToken = "X509-" + Guid.NewGuid().ToString("N");
            DateTime ahora = DateTime.UtcNow;
            StringBuilder args = new StringBuilder();
            // Arguments come as name/value pairs: ("trackId", "abc") becomes
            // <wcf:trackId>abc</wcf:trackId>. Values are XML-escaped and a null value becomes an
            // empty element; names are inserted as given, and an odd last argument is dropped.
            for (int i = 0; i + 1 < argumentos.Length; i += 2)
                args.Append("<wcf:" + argumentos[i] + ">" + SecurityElement.Escape(argumentos[i + 1] ?? "") + "</wcf:" + argumentos[i] + ">");

            // The Timestamp is valid for five minutes from now, written in UTC.
            string xml =
                "<soap:Envelope xmlns:soap=\"" + NsSoap + "\" xmlns:wcf=\"" + NsWcf + "\">" +
                "<soap:Header xmlns:wsa=\"" + NsWsa + "\">" +
                "<wsse:Security soap:mustUnderstand=\"true\" xmlns:wsse=\"" + NsWsse + "\" xmlns:wsu=\"" + NsWsu + "\">" +
                "<wsu:Timestamp wsu:Id=\"TS-" + Guid.NewGuid().ToString("N") + "\">" +
                "<wsu:Created>" + ahora.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</wsu:Created>" +
                "<wsu:Expires>" + ahora.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "</wsu:Expires></wsu:Timestamp>" +
                "<wsse:BinarySecurityToken EncodingType=\"" + Base64Binary + "\" ValueType=\"" + X509v3 + "\" wsu:Id=\"" + idToken + "\">" +
                Convert.ToBase64String(cert.RawData) + "</wsse:BinarySecurityToken>" +
                "</wsse:Security>" +
                "<wsa:Action>" + accion + "</wsa:Action>" +
                "<wsa:To wsu:Id=\"" + idTo + "\" xmlns:wsu=\"" + NsWsu + "\">" + SecurityElement.Escape(url) + "</wsa:To>" +
                "</soap:Header>" +
                "<soap:Body><wcf:" + operacion + ">" + args + "</wcf:" + operacion + "></soap:Body></soap:Envelope>";
            // Preserving whitespace keeps exactly the loaded text between signing and the OuterXml
            // that Invocar sends.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);

            // The certificate must hold an RSA private key; otherwise GetRSAPrivateKey gives null
            // and the signature cannot be computed.
            FirmaWsu firma = new FirmaWsu(doc) { SigningKey = cert.GetRSAPrivateKey() };
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            firma.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            // The reference points at wsa:To through its wsu:Id, which only the override in
            // FirmaWsu can resolve. The digest is taken over the exclusive canonical form.
            Reference referencia = new Reference("#" + idTo) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            referencia.AddTransform(new XmlDsigExcC14NTransform());
            firma.AddReference(referencia);

            // KeyInfo refers by id to the BinarySecurityToken already in the header, instead of
            // embedding the certificate again.
            XmlElement str = doc.CreateElement("wsse", "SecurityTokenReference", NsWsse);
            XmlElement refToken = doc.CreateElement("wsse", "Reference", NsWsse);
            refToken.SetAttribute("URI", "#" + idToken);
            refToken.SetAttribute("ValueType", X509v3);
            str.AppendChild(refToken);
            firma.KeyInfo = new KeyInfo();
            firma.KeyInfo.AddClause(new KeyInfoNode(str));
            firma.ComputeSignature();

            // The Signature element is added to wsse:Security only after signing. Because the
            // signed wsa:To lies outside that element, appending it leaves the digest valid.
            XmlElement security = (XmlElement)doc.GetElementsByTagName("Security", NsWsse)[0];
            security.AppendChild(doc.ImportNode(firma.GetXml(), true));
            return doc;
        }

        /// <summary>SignedXml que además encuentra los elementos por wsu:Id.</summary>
        class FirmaWsu : SignedXml
        {
            public FirmaWsu(XmlDocument doc) : base(doc) { }

            /// <summary>
            /// The base lookup only finds unqualified Id attributes. The fallback scans every
            /// element that has an attribute with local name Id and takes the first whose wsu:Id
            /// matches.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
                base.GetIdElement(document, idValue) ??
                document.SelectNodes("//*[@*[local-name()='Id']]").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id", NsWsu) == idValue);
        }

        /// <summary>
        /// Trailing slashes are trimmed, so a folder "lote/" gives "lote.zip" and "fv001.xml" gives
        /// "fv001.zip".
        /// </summary>
        static string NombreZip(string ruta) => Path.GetFileNameWithoutExtension(ruta.TrimEnd('/', '\\')) + ".zip";

        /// <summary>Zip en base64 del archivo, o de todos los archivos de una carpeta; un .zip va tal cual.</summary>
        static string Comprimir(string ruta)
        {
            // A path ending in .zip that is not a folder is sent unchanged, with no new zip around
            // it.
            if (!Directory.Exists(ruta) && Path.GetExtension(ruta).ToLower() == ".zip")
                return Convert.ToBase64String(File.ReadAllBytes(ruta));
            // Only the folder's top-level files are taken, sorted by path, and each entry is named
            // by its file name alone.
            string[] archivos = Directory.Exists(ruta) ? Directory.GetFiles(ruta).OrderBy(a => a).ToArray() : new[] { ruta };
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing
                // is what writes the zip's central directory, so ToArray must come after this
                // using ends.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (string archivo in archivos)
                        using (Stream s = zip.CreateEntry(Path.GetFileName(archivo)).Open())
                        {
                            byte[] datos = File.ReadAllBytes(archivo);
                            s.Write(datos, 0, datos.Length);
                        }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        // ---------------------------------------------------------------- lectura de respuestas

        static UploadDocumentResponse LeerCarga(XmlElement e)
        {
            if (e == null) return null;
            // Every item of ErrorMessageList is listed as "file: message", accepted ones included.
            XmlElement[] items = Hijos(Hijo(e, "ErrorMessageList")).ToArray();
            UploadDocumentResponse r = new UploadDocumentResponse
            {
                ZipKey = Texto(e, "ZipKey"),
                ErrorMessageList = items.Select(i => Texto(i, "XmlFileName") + ": " + Texto(i, "ProcessedMessage")).ToArray(),
            };
            // Any item whose Success is "false" aborts with ErrorEnvio carrying the ZipKey and the
            // built response, so a normal return means nothing was rejected.
            string[] rechazos = items.Where(i => Texto(i, "Success") == "false").Select(i => Texto(i, "XmlFileName") + ": " + Texto(i, "ProcessedMessage")).ToArray();
            if (rechazos.Length > 0)
                throw new ErrorEnvio(string.Join(Environment.NewLine, rechazos)) { ZipKey = r.ZipKey, Respuesta = r };
            return r;
        }

        static DianResponse LeerDian(XmlElement e)
        {
            if (e == null) return null;
            // ErrorMessage is null when the element is missing or nil. Otherwise it holds the
            // inner text of each child, and an empty element gives an empty array.
            XmlElement errores = Hijo(e, "ErrorMessage");
            return new DianResponse
            {
                IsValid = Texto(e, "IsValid") == "true",
                StatusCode = Texto(e, "StatusCode"),
                StatusDescription = Texto(e, "StatusDescription"),
                StatusMessage = Texto(e, "StatusMessage"),
                XmlDocumentKey = Texto(e, "XmlDocumentKey"),
                XmlFileName = Texto(e, "XmlFileName"),
                ErrorMessage = errores == null || Nulo(errores) ? null : Hijos(errores).Select(x => x.InnerText).ToArray(),
                XmlBase64Bytes = Bytes(Texto(e, "XmlBase64Bytes")),
                XmlBytes = Bytes(Texto(e, "XmlBytes")),
            };
        }

        static bool Nulo(XmlElement e) => e.GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") == "true";

        static System.Collections.Generic.IEnumerable<XmlElement> Hijos(XmlElement e) =>
            e == null ? Enumerable.Empty<XmlElement>() : e.ChildNodes.OfType<XmlElement>();

        static XmlElement Hijo(XmlElement e, string nombre) => Hijos(e).FirstOrDefault(h => h.LocalName == nombre);

        static string Texto(XmlElement e, string nombre)
        {
            // An absent or nil element gives null, while a present but empty one gives an empty
            // string.
            XmlElement h = Hijo(e, nombre);
            return h == null || Nulo(h) ? null : h.InnerText;
        }

        /// <summary>
        /// Null or empty text gives null; text that is not valid base64 makes FromBase64String
        /// throw FormatException.
        /// </summary>
        static byte[] Bytes(string b64) => string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
    }

    /// <summary>Rechazo de la DIAN: un fallo SOAP del servicio o documentos rechazados en una carga.</summary>
    public class ErrorEnvio : Exception
    {
        public ErrorEnvio(string mensaje) : base(mensaje) { }
        /// <summary>
        /// ZipKey and Respuesta are set only for rejections found by LeerCarga; a SOAP fault leaves
        /// them null.
        /// </summary>
        public string ZipKey { get; set; }
        public UploadDocumentResponse Respuesta { get; set; }
        public string Errores() => Message;
    }
}

namespace mesdian.vpfe
{
    /// <summary>
    /// Plain data filled by LeerDian. Fields that are absent or nil in the reply stay null, and
    /// IsValid stays false.
    /// </summary>
    public class DianResponse
    {
        public bool IsValid { get; set; }
        public string StatusCode { get; set; }
        public string StatusDescription { get; set; }
        public string StatusMessage { get; set; }
        public string XmlDocumentKey { get; set; }
        public string XmlFileName { get; set; }
        public string[] ErrorMessage { get; set; }
        public byte[] XmlBase64Bytes { get; set; }
        public byte[] XmlBytes { get; set; }
    }

    public class UploadDocumentResponse
    {
        public string ZipKey { get; set; }
        public string[] ErrorMessageList { get; set; }
    }

    public class EventResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string XmlBytesBase64 { get; set; }
    }

    public class ExchangeEmailResponse
    {
        public string Message { get; set; }
        public string StatusCode { get; set; }
        public bool Success { get; set; }
        public byte[] CsvBase64Bytes { get; set; }
    }

    public class NumberRangeResponseList
    {
        public string OperationCode { get; set; }
        public string OperationDescription { get; set; }
        public NumberRangeResponse[] ResponseList { get; set; }
    }

    public class NumberRangeResponse
    {
        public string ResolutionNumber { get; set; }
        public string ResolutionDate { get; set; }
        public string Prefix { get; set; }
        /// <summary>
        /// FromNumber and ToNumber are 0 when the reply leaves them out.
        /// </summary>
        public long FromNumber { get; set; }
        public long ToNumber { get; set; }
        public string ValidDateFrom { get; set; }
        public string ValidDateTo { get; set; }
        public string TechnicalKey { get; set; }
    }
}
