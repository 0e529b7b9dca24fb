// Stand-in for DIAN's validation web service WcfDianCustomerServices (SOAP 1.2, http://wcf.dian.colombia), which cannot be reached from these machines: a local HttpListener endpoint with the operations mesdian.Envio calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace Belterel.Stubs
{
    /// <summary>
    /// Servicio DIAN local: comprueba la firma WS-Security del sobre, descomprime los documentos, los valida
    /// (XML bien formado, con UUID/CUNE y firma XML válida), guarda lo recibido y responde con ello las consultas.
    /// Uso: <c>new ServicioDian("http://127.0.0.1:19010/").Iniciar()</c>; la url de los obreros es ese prefijo.
    /// </summary>
    public class ServicioDian : IDisposable
    {
        const string NsSoap = "http://www.w3.org/2003/05/soap-envelope";
        const string NsWcf = "http://wcf.dian.colombia";
        const string NsWsa = "http://www.w3.org/2005/08/addressing";
        const string NsWsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        const string NsWsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        static readonly XNamespace I = "http://www.w3.org/2001/XMLSchema-instance";
        static readonly XNamespace Arr = "http://schemas.microsoft.com/2003/10/Serialization/Arrays";
        static readonly XNamespace Dr = "http://schemas.datacontract.org/2004/07/DianResponse";

        class Recibido
        {
            public string Operacion, Archivo, ZipKey, Clave, Numero, Referencia, Nit, Software;
            public bool Valido;
            public string[] Errores;
            public byte[] Xml, Acuse;
            public XmlDocument Doc;
        }

        readonly HttpListener oyente = new HttpListener();
        /// <summary>
        /// Received documents live only in this list for the life of the object, so the duplicate
        /// rule (Regla 90) and every status, XML, event, range and e-mail query see only what this
        /// instance received; the DIAN service keeps them across sessions.
        /// </summary>
        readonly List<Recibido> recibidos = new List<Recibido>();
        Thread hilo;

        public ServicioDian(string prefijo) { oyente.Prefixes.Add(prefijo.EndsWith("/") ? prefijo : prefijo + "/"); }

        public ServicioDian Iniciar()
        {
            oyente.Start();
            hilo = new Thread(() =>
            {
                while (oyente.IsListening)
                {
                    try { Atender(oyente.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true };
            hilo.Start();
            return this;
        }

        public void Detener() { try { oyente.Stop(); oyente.Close(); } catch (Exception) { } }
        public void Dispose() => Detener();

        void Atender(HttpListenerContext ctx)
        {
            string operacion = "";
            XElement respuesta;
            int codigo = 200;
            try
            {
                string texto;
                using (StreamReader sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) texto = sr.ReadToEnd();
                XmlDocument sobre = new XmlDocument { PreserveWhitespace = true };
                sobre.LoadXml(texto);
                XmlElement cuerpo = Hijo(Hijo(sobre.DocumentElement, "Body"), null);
                if (cuerpo == null) throw new ErrorServicio("Sobre SOAP sin operación");
                operacion = cuerpo.LocalName;
                ComprobarSeguridad(sobre, operacion);
                Func<string, string> arg = n => Hijo(cuerpo, n)?.InnerText ?? "";
                lock (recibidos)
                    respuesta = new XElement(XName.Get(operacion + "Result", NsWcf), Operar(operacion, arg));
            }
            catch (Exception e)
            {
                codigo = 500;
                respuesta = new XElement(XName.Get("Fault", NsSoap),
                    new XElement(XName.Get("Code", NsSoap), new XElement(XName.Get("Value", NsSoap), e is ErrorServicio ? "s:Sender" : "s:Receiver")),
                    new XElement(XName.Get("Reason", NsSoap), new XElement(XName.Get("Text", NsSoap), new XAttribute(XNamespace.Xml + "lang", "es-CO"), e.Message)));
            }
            XElement cuerpoResp = codigo == 200 ? new XElement(XName.Get(operacion + "Response", NsWcf), respuesta) : respuesta;
            XDocument env = new XDocument(new XElement(XName.Get("Envelope", NsSoap),
                new XAttribute(XNamespace.Xmlns + "s", NsSoap), new XAttribute(XNamespace.Xmlns + "a", NsWsa),
                new XAttribute(XNamespace.Xmlns + "i", I.NamespaceName), new XAttribute(XNamespace.Xmlns + "b", Dr.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "c", Arr.NamespaceName),
                new XElement(XName.Get("Header", NsSoap), new XElement(XName.Get("Action", NsWsa),
                    codigo == 200 ? NsWcf + "/IWcfDianCustomerServices/" + operacion + "Response" : "http://www.w3.org/2005/08/addressing/soap/fault")),
                new XElement(XName.Get("Body", NsSoap), cuerpoResp)));
            byte[] datos = new UTF8Encoding(false).GetBytes(env.ToString(SaveOptions.DisableFormatting));
            ctx.Response.StatusCode = codigo;
            ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
            ctx.Response.ContentLength64 = datos.Length;
            ctx.Response.OutputStream.Write(datos, 0, datos.Length);
            ctx.Response.Close();
        }

        object[] Operar(string operacion, Func<string, string> arg)
        {
            switch (operacion)
            {
                case "SendBillSync":
                case "SendEventUpdateStatus":
                case "SendNominaSync":
                    {
                        Recibido r = Recibir(operacion, arg("fileName"), arg("contentFile"), null).Single();
                        if (r.Errores == null) throw new ErrorServicio("Regla: 90, Rechazo: Documento procesado anteriormente.");
                        return Dian(r);
                    }
                case "SendBillAsync":
                case "SendTestSetAsync":
                    {
                        // The batch is unzipped and validated before the answer is sent, so
                        // GetStatusZip finds the results at once under this fresh GUID; the DIAN
                        // service validates asynchronous batches after answering.
                        string zipKey = Guid.NewGuid().ToString();
                        List<Recibido> docs = Recibir(operacion, arg("fileName"), arg("contentFile"), zipKey);
                        return new object[] {
                            new XAttribute(XNamespace.Xmlns + "u", "http://schemas.datacontract.org/2004/07/UploadDocumentResponse"),
                            new XElement(XName.Get("ErrorMessageList", "http://schemas.datacontract.org/2004/07/UploadDocumentResponse"),
                                docs.Where(d => d.Errores == null).Select(d => new XElement(XName.Get("XmlParamsResponseTrackId", "http://schemas.datacontract.org/2004/07/XmlParamsResponseTrackId"),
                                    new XElement(XName.Get("DocumentKey", "http://schemas.datacontract.org/2004/07/XmlParamsResponseTrackId"), d.Clave),
                                    new XElement(XName.Get("ProcessedMessage", "http://schemas.datacontract.org/2004/07/XmlParamsResponseTrackId"), "Regla: 90, Rechazo: Documento procesado anteriormente."),
                                    new XElement(XName.Get("Success", "http://schemas.datacontract.org/2004/07/XmlParamsResponseTrackId"), "false"),
                                    new XElement(XName.Get("XmlFileName", "http://schemas.datacontract.org/2004/07/XmlParamsResponseTrackId"), d.Archivo)))),
                            new XElement(XName.Get("ZipKey", "http://schemas.datacontract.org/2004/07/UploadDocumentResponse"), zipKey) };
                    }
                case "GetStatusZip":
                    {
                        var docs = recibidos.Where(r => r.ZipKey == arg("trackId") && r.Errores != null).ToList();
                        return docs.Count == 0 ? new object[] { new XElement(Dr + "DianResponse", NoEncontrado(arg("trackId"))) }
                            : docs.Select(d => (object)new XElement(Dr + "DianResponse", Dian(d))).ToArray();
                    }
                case "GetStatus":
                    {
                        Recibido r = Buscar(arg("trackId"));
                        return r == null ? NoEncontrado(arg("trackId")) : Dian(r);
                    }
                case "GetXmlByDocumentKey":
                    {
                        XNamespace er = "http://schemas.datacontract.org/2004/07/EventResponse";
                        Recibido r = Buscar(arg("trackId"));
                        return new object[] { new XAttribute(XNamespace.Xmlns + "e", er.NamespaceName),
                            new XElement(er + "Code", r == null ? "404" : "100"),
                            new XElement(er + "Message", r == null ? "No se encontró el documento con trackId " + arg("trackId") : "Acción completada OK."),
                            r == null ? new XElement(er + "XmlBytesBase64", new XAttribute(I + "nil", "true")) : new XElement(er + "XmlBytesBase64", Convert.ToBase64String(r.Xml)) };
                    }
                case "GetStatusEvent":
                    {
                        var eventos = recibidos.Where(r => r.Referencia == arg("trackId") && r.Valido).ToList();
                        if (eventos.Count == 0) return NoEncontrado(arg("trackId"));
                        string xml = "<Eventos>" + string.Concat(eventos.Select(e => e.Doc.DocumentElement.OuterXml)) + "</Eventos>";
                        return Campos(true, "00", "Procesado Correctamente.", eventos.Count + " evento(s) del documento " + arg("trackId"),
                            arg("trackId"), null, new string[0], Encoding.UTF8.GetBytes(xml));
                    }
                case "GetNumberingRange":
                    // The ranges are built from the InvoiceControl elements of valid invoices this
                    // instance received for that NIT and software, and accountCodeT is never read;
                    // the DIAN service answers from the numbering resolutions it has authorised.
                    return Resoluciones(arg("accountCode"), arg("accountCodeT"), arg("softwareCode"));
                case "GetExchangeEmails":
                    {
                        // The CSV holds only parties carrying an ElectronicMail in documents
                        // received here; the DIAN service returns the reception e-mails registered
                        // by electronic invoicing participants.
                        var filas = new List<string> { "Nit,RazonSocial,CorreoElectronico" };
                        foreach (Recibido r in recibidos.Where(d => d.Valido))
                            foreach (XmlElement parte in r.Doc.SelectNodes("//*[local-name()='AccountingSupplierParty' or local-name()='AccountingCustomerParty' or local-name()='SenderParty' or local-name()='ReceiverParty']"))
                            {
                                string correo = Texto(parte, "ElectronicMail");
                                if (correo == null) continue;
                                string fila = Texto(parte, "CompanyID") + "," + Texto(parte, "RegistrationName") + "," + correo;
                                if (!filas.Contains(fila)) filas.Add(fila);
                            }
                        XNamespace ex = "http://schemas.datacontract.org/2004/07/ExchangeEmailResponse";
                        return new object[] { new XAttribute(XNamespace.Xmlns + "x", ex.NamespaceName),
                            new XElement(ex + "CsvBase64Bytes", Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\r\n", filas) + "\r\n"))),
                            new XElement(ex + "Message", (filas.Count - 1) + " correo(s) registrados"),
                            new XElement(ex + "StatusCode", "0"), new XElement(ex + "Success", "true") };
                    }
                default:
                    throw new ErrorServicio("Operación no soportada: " + operacion);
            }
        }

        /// <summary>Descomprime y valida cada documento; un documento ya aceptado antes queda con Errores = null (rechazado por repetido).</summary>
        List<Recibido> Recibir(string operacion, string archivo, string contenido, string zipKey)
        {
            List<Recibido> docs = new List<Recibido>();
            byte[] zip;
            try { zip = Convert.FromBase64String(contenido); }
            catch (FormatException) { throw new ErrorServicio("contentFile no es base64"); }
            try
            {
                using (ZipArchive za = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    foreach (ZipArchiveEntry entrada in za.Entries.Where(e => e.Length > 0))
                        using (MemoryStream ms = new MemoryStream())
                        {
                            entrada.Open().CopyTo(ms);
                            docs.Add(Validar(operacion, entrada.Name, ms.ToArray(), zipKey));
                        }
            }
            catch (InvalidDataException) { throw new ErrorServicio("El archivo " + archivo + " no es un zip válido"); }
            if (docs.Count == 0) throw new ErrorServicio("El archivo " + archivo + " no contiene documentos");
            foreach (Recibido d in docs)
            {
                if (d.Valido && recibidos.Any(r => r.Valido && r.Clave == d.Clave)) d.Errores = null;
                else recibidos.Add(d);
            }
            return docs;
        }

        Recibido Validar(string operacion, string nombre, byte[] xml, string zipKey)
        {
            Recibido r = new Recibido { Operacion = operacion, Archivo = nombre, Xml = xml, ZipKey = zipKey };
            List<string> errores = new List<string>();
            try
            {
                r.Doc = new XmlDocument { PreserveWhitespace = true };
                using (MemoryStream ms = new MemoryStream(xml)) r.Doc.Load(ms);
                XmlElement raiz = r.Doc.DocumentElement;
                r.Clave = Texto(raiz, "UUID", false) ?? r.Doc.SelectSingleNode("//@CUNE")?.Value;
                r.Numero = Texto(raiz, "ID", false) ?? (r.Doc.SelectSingleNode("//*[@CUNE]/@Numero") ?? r.Doc.SelectSingleNode("//*[local-name()='NumeroSecuenciaXML']/@Numero"))?.Value;
                r.Referencia = r.Doc.SelectSingleNode("//*[local-name()='DocumentReference']/*[local-name()='UUID']")?.InnerText;
                r.Nit = r.Doc.SelectSingleNode("//*[local-name()='AccountingSupplierParty']//*[local-name()='CompanyID']")?.InnerText;
                r.Software = r.Doc.SelectSingleNode("//*[local-name()='SoftwareID']")?.InnerText;
                // Validation here covers only well-formed XML, the presence of a UUID or CUNE, and
                // the XML signature; the DIAN service also checks schemas and business rules,
                // including recomputing the CUFE, CUDE or CUNE, so a document accepted here can
                // still be rejected there.
                if (string.IsNullOrEmpty(r.Clave)) errores.Add("Rechazo: El documento no tiene UUID (CUFE/CUDE) ni CUNE.");
                XmlNodeList firmas = r.Doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (firmas.Count == 0)
                    errores.Add("Rechazo: El documento no está firmado.");
                else
                {
                    SignedXml sx = new SignedXml(r.Doc);
                    sx.LoadXml((XmlElement)firmas[0]);
                    // CheckSignature() takes the key from the signature's own KeyInfo and verifies
                    // only the XML signature, whereas the DIAN service also requires a XAdES-EPES
                    // signature with signed properties and its signing policy.
                    if (!sx.CheckSignature()) errores.Add("Rechazo: La firma del documento no es válida.");
                }
            }
            catch (XmlException e) { r.Doc = null; errores.Add("Rechazo: El documento " + nombre + " no es un XML bien formado: " + e.Message); }
            catch (Exception e) { errores.Add("Rechazo: No se pudo verificar la firma: " + e.Message); }
            r.Errores = errores.ToArray();
            r.Valido = errores.Count == 0;
            if (!r.Valido) r.Referencia = null;
            r.Acuse = Encoding.UTF8.GetBytes(Acuse(r).ToString(SaveOptions.DisableFormatting));
            return r;
        }

        /// <summary>ApplicationResponse de la DIAN sobre el documento: 02 validado, 04 rechazado.</summary>
        static XElement Acuse(Recibido r)
        {
            XNamespace ar = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2";
            XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
            XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
            return new XElement(ar + "ApplicationResponse",
                new XAttribute(XNamespace.Xmlns + "cbc", cbc.NamespaceName), new XAttribute(XNamespace.Xmlns + "cac", cac.NamespaceName),
                new XElement(cbc + "IssueDate", DateTime.Now.ToString("yyyy-MM-dd")),
                new XElement(cbc + "IssueTime", DateTime.Now.ToString("HH:mm:sszzz")),
                new XElement(cac + "SenderParty", new XElement(cac + "PartyTaxScheme", new XElement(cbc + "RegistrationName", "Unidad Especial Dirección de Impuestos y Aduanas Nacionales"))),
                new XElement(cac + "DocumentResponse",
                    new XElement(cac + "Response", new XElement(cbc + "ResponseCode", r.Valido ? "02" : "04"),
                        new XElement(cbc + "Description", r.Valido ? "Documento validado por la DIAN" : "Documento rechazado por la DIAN")),
                    new XElement(cac + "DocumentReference", new XElement(cbc + "ID", r.Numero ?? ""), new XElement(cbc + "UUID", r.Clave ?? "")),
                    r.Errores.Select(e => new XElement(cac + "LineResponse", new XElement(cac + "Response", new XElement(cbc + "Description", e))))));
        }

        Recibido Buscar(string clave) =>
            recibidos.LastOrDefault(r => r.Clave == clave && r.Valido) ?? recibidos.LastOrDefault(r => r.Clave == clave && !string.IsNullOrEmpty(clave));

        object[] Dian(Recibido r) => Campos(r.Valido, r.Valido ? "00" : "99",
            r.Valido ? "Procesado Correctamente." : "Validación contiene errores en campos mandatorios.",
            r.Valido ? "El documento " + r.Numero + ", ha sido autorizado." : "Documento con errores en campos mandatorios.",
            r.Clave, r.Archivo, r.Errores, r.Acuse);

        static object[] NoEncontrado(string trackId) => Campos(false, "66", "TrackId no encontrado", "TrackId " + trackId + " no existe en los registros de la DIAN.",
            null, null, new[] { "TrackId no encontrado: " + trackId }, null);

        static object[] Campos(bool valido, string codigo, string descripcion, string mensaje, string clave, string archivo, string[] errores, byte[] xml) => new object[]
        {
            new XElement(Dr + "ErrorMessage", errores.Select(e => new XElement(Arr + "string", e))),
            new XElement(Dr + "IsValid", valido ? "true" : "false"),
            new XElement(Dr + "StatusCode", codigo),
            new XElement(Dr + "StatusDescription", descripcion),
            new XElement(Dr + "StatusMessage", mensaje),
            xml == null ? new XElement(Dr + "XmlBase64Bytes", new XAttribute(I + "nil", "true")) : new XElement(Dr + "XmlBase64Bytes", Convert.ToBase64String(xml)),
            new XElement(Dr + "XmlBytes", new XAttribute(I + "nil", "true")),
            clave == null ? new XElement(Dr + "XmlDocumentKey", new XAttribute(I + "nil", "true")) : new XElement(Dr + "XmlDocumentKey", clave),
            archivo == null ? new XElement(Dr + "XmlFileName", new XAttribute(I + "nil", "true")) : new XElement(Dr + "XmlFileName", archivo),
        };

        /// <summary>Rangos de numeración (sts:InvoiceControl) de las facturas válidas recibidas del NIT con ese software.</summary>
        object[] Resoluciones(string nit, string nitProveedor, string software)
        {
            XNamespace nr = "http://schemas.datacontract.org/2004/07/NumberRangeResponseList";
            XNamespace n = "http://schemas.datacontract.org/2004/07/NumberRangeResponse";
            var rangos = new Dictionary<string, XElement>();
            foreach (Recibido r in recibidos.Where(d => d.Valido && d.Nit == nit && d.Software == software))
                foreach (XmlElement ctl in r.Doc.SelectNodes("//*[local-name()='InvoiceControl']"))
                {
                    string resolucion = Texto(ctl, "InvoiceAuthorization");
                    if (resolucion == null || rangos.ContainsKey(resolucion)) continue;
                    rangos[resolucion] = new XElement(n + "NumberRangeResponse",
                        new XElement(n + "FromNumber", Texto(ctl, "From")), new XElement(n + "Prefix", Texto(ctl, "Prefix")),
                        new XElement(n + "ResolutionDate", Texto(ctl, "StartDate")), new XElement(n + "ResolutionNumber", resolucion),
                        new XElement(n + "TechnicalKey", new XAttribute(I + "nil", "true")), new XElement(n + "ToNumber", Texto(ctl, "To")),
                        new XElement(n + "ValidDateFrom", Texto(ctl, "StartDate")), new XElement(n + "ValidDateTo", Texto(ctl, "EndDate")));
                }
            return new object[] { new XAttribute(XNamespace.Xmlns + "r", nr.NamespaceName), new XAttribute(XNamespace.Xmlns + "n", n.NamespaceName),
                new XElement(nr + "OperationCode", rangos.Count > 0 ? "100" : "301"),
                new XElement(nr + "OperationDescription", rangos.Count > 0 ? "Acción completada OK." : "No se encontraron rangos de numeración para el NIT " + nit + " y el software " + software),
                new XElement(nr + "ResponseList", rangos.Values) };
        }

        /// <summary>La firma del sobre: BinarySecurityToken, Timestamp vigente, Action de la operación y firma sobre wsa:To.</summary>
        static void ComprobarSeguridad(XmlDocument sobre, string operacion)
        {
            XmlElement cabecera = Hijo(sobre.DocumentElement, "Header");
            XmlElement seguridad = Hijo(cabecera, "Security");
            if (seguridad == null) throw new ErrorServicio("Falta el encabezado WS-Security");
            XmlElement token = Hijo(seguridad, "BinarySecurityToken");
            XmlElement firma = Hijo(seguridad, "Signature");
            XmlElement vence = Hijo(Hijo(seguridad, "Timestamp"), "Expires");
            if (token == null || firma == null || vence == null) throw new ErrorServicio("WS-Security incompleto: se requieren BinarySecurityToken, Timestamp y Signature");
            if (DateTime.Parse(vence.InnerText).ToUniversalTime() < DateTime.UtcNow) throw new ErrorServicio("El Timestamp del mensaje venció");
            string accion = Hijo(cabecera, "Action")?.InnerText ?? "";
            if (accion != NsWcf + "/IWcfDianCustomerServices/" + operacion) throw new ErrorServicio("wsa:Action no corresponde a la operación: " + accion);
            XmlElement para = Hijo(cabecera, "To");
            if (para == null) throw new ErrorServicio("Falta wsa:To");
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(token.InnerText));
            FirmaWsu sx = new FirmaWsu(sobre);
            sx.LoadXml(firma);
            if (!sx.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == "#" + para.GetAttribute("Id", NsWsu)))
                throw new ErrorServicio("La firma no cubre wsa:To");
            if (!sx.CheckSignature(cert, true)) throw new ErrorServicio("La firma del mensaje no es válida");
        }

        class FirmaWsu : SignedXml
        {
            public FirmaWsu(XmlDocument doc) : base(doc) { }
            public override XmlElement GetIdElement(XmlDocument document, string idValue) =>
                base.GetIdElement(document, idValue) ??
                document.SelectNodes("//*[@*[local-name()='Id']]").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id", NsWsu) == idValue);
        }

        class ErrorServicio : Exception { public ErrorServicio(string m) : base(m) { } }

        static XmlElement Hijo(XmlElement e, string nombre) =>
            e?.ChildNodes.OfType<XmlElement>().FirstOrDefault(h => nombre == null || h.LocalName == nombre);

        static string Texto(XmlElement e, string nombre, bool profundo = true)
        {
            XmlElement h = profundo ? e.SelectSingleNode(".//*[local-name()='" + nombre + "']") as XmlElement : Hijo(e, nombre);
            return h?.InnerText;
        }
    }
}
