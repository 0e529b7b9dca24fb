/*
 * Signs an XML document in place with an enveloped XML signature that carries XAdES-EPES
 * qualifying properties: signing time, certificate digest and issuer, and signature policy.
 * AtenderTarea gathers the document, parameters and certificate. Firmar builds the properties with
 * Propiedades, signs both the content and the SignedProperties, and appends the signature to the
 * destination node. The nested FirmaXades lets the signer find SignedProperties by Id while they
 * exist only inside the signature's Object.
 */
using System;
using System.Numerics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Belterel
{
    class XadesEpes : IObrero
    {
        private ILog log;
        /// <summary>
        /// Namespace URIs for xmldsig and XAdES 1.3.2, plus the SHA-256 identifier written into
        /// every DigestMethod.
        /// </summary>
        const string DS = "http://www.w3.org/2000/09/xmldsig#";
        const string XADES = "http://uri.etsi.org/01903/v1.3.2#";
        const string ALGSHA256 = "http://www.w3.org/2001/04/xmlenc#sha256";

        public string Nombre
        {
            get { return "xades-epes"; }
        }

        public string Descripcion
        {
            get { return "Firma un documento XML con el estándar XAdES-EPES (xmldsig con política de firma)"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);

            try
            {
                string entrada = Parametro(false, tarea, "campo-entrada", "contenido");
                object ent = solicitud.Campos[entrada];
                // Uses the request field when it already holds an XmlDocument, otherwise the task
                // parameters. If neither is an XmlDocument, the cast below throws and the task
                // ends in Error.
                if (!(ent is XmlDocument)) ent = tarea.ObtenerCampoParametros(entrada);
                XmlDocument xml = (XmlDocument)ent;

                string salida = Parametro(false, tarea, "campo-salida", "contenido");
                string rutacertificado = Parametro(false, tarea, "ruta-certificado", ""); // Si no se especifica, se busca en el almacén.
                string serial = Parametro(false, tarea, "serial-certificado", "");
                if (rutacertificado == "" && serial == "") throw new Exception("No se especificó una ruta o un serial para el certificado");
                string clavecertificado = Parametro(false, tarea, "clave-certificado", "");
                string xpathentrada = Parametro(false, tarea, "xpath-entrada", "");
                string xpathsalida = Parametro(false, tarea, "xpath-salida", "/*");
                string politica = Parametro(true, tarea, "politica");
                string politicahash = Parametro(true, tarea, "politica-hash");
                string politicadescripcion = Parametro(false, tarea, "politica-descripcion", "");

                X509Certificate2 cert;
                // A certificate file takes precedence over a serial. The file is opened with
                // clave-certificado and must include the private key used for signing.
                if (rutacertificado != "")
                {
                    log.Info(Nombre, "Usando archivo de certificado " + rutacertificado);
                    cert = new X509Certificate2(rutacertificado, clavecertificado);
                }
                else
                {
                    log.Info(Nombre, "Buscando certificado " + serial);
                    cert = CertHelper.Find(serial);
                    if (cert == null) throw new Exception("El certificado solicitado " + serial + " no se encuentra en el equipo");
                }

                Firmar(xml, cert, xpathentrada, xpathsalida, politica, politicahash, politicadescripcion);
                // The same XmlDocument instance, now containing the signature, is stored in the
                // output field.
                respuesta.Campos[salida] = xml;
                respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                log.Error("XADES", e, "");
                respuesta.Campos["error"] = e.Message;
                respuesta.Estado = EstadoRespuesta.Error;
                respuesta.ReportarError("Firmando", e.Message);
            }

            return respuesta;
        }

        private void Firmar(XmlDocument doc, X509Certificate2 cert, string xref, string xdest, string politica, string politicahash, string descripcion)
        {
            // One id ties the parts together: it becomes the Signature Id and the Target of
            // QualifyingProperties, and with "-signedprops" appended it becomes the Id that the
            // second reference points to.
            string id = "xmldsig-" + Guid.NewGuid().ToString();
            XmlElement propiedades = Propiedades(doc, cert, id, politica, politicahash, descripcion);

            // propiedades.FirstChild is the SignedProperties element, because Propiedades appends
            // it first.
            FirmaXades signedXml = new FirmaXades(doc, (XmlElement)propiedades.FirstChild);
            signedXml.Signature.Id = id;
            signedXml.SigningKey = cert.PrivateKey;
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));

            // With the default empty xpath-entrada the reference URI is "", which in xmldsig means
            // the whole document. The enveloped transform leaves the signature itself out of that
            // digest once it is inserted.
            Reference r = new Reference(xref);
            r.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(r);

            DataObject objeto = new DataObject();
            // SelectNodes(".") wraps the QualifyingProperties element as the node list that the
            // Object holds.
            objeto.Data = propiedades.SelectNodes(".");
            signedXml.AddObject(objeto);

            Reference rp = new Reference("#" + id + "-signedprops");
            rp.Type = "http://uri.etsi.org/01903#SignedProperties";
            // Exclusive canonicalization keeps only the namespaces the SignedProperties fragment
            // actually uses in its digest.
            rp.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(rp);

            // Must run after both references and the object are added. GetXml then returns the
            // complete Signature element.
            signedXml.ComputeSignature();
            XmlNode dest = doc.SelectSingleNode(xdest);
            dest.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
        }

        /// <summary>
        /// QualifyingProperties: hora de la firma, resumen y emisor del certificado, identificador y resumen de la política.
        /// </summary>
        private XmlElement Propiedades(XmlDocument doc, X509Certificate2 cert, string id, string politica, string politicahash, string descripcion)
        {
            XmlElement qp = doc.CreateElement("xades", "QualifyingProperties", XADES);
            qp.SetAttribute("xmlns:xades", XADES);
            qp.SetAttribute("xmlns:ds", DS);
            qp.SetAttribute("Target", "#" + id);
            XmlElement sp = Elemento(qp, XADES, "SignedProperties", null);
            sp.SetAttribute("Id", id + "-signedprops");
            XmlElement ssp = Elemento(sp, XADES, "SignedSignatureProperties", null);
            // Local time with its UTC offset, to milliseconds.
            Elemento(ssp, XADES, "SigningTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"));

            XmlElement certificado = Elemento(Elemento(ssp, XADES, "SigningCertificate", null), XADES, "Cert", null);
            byte[] resumen;
            // The certificate digest is SHA-256 over its raw DER bytes, stored in CertDigest as
            // Base64.
            using (SHA256 sha = System.Security.Cryptography.SHA256.Create()) resumen = sha.ComputeHash(cert.RawData);
            Resumen(Elemento(certificado, XADES, "CertDigest", null), Convert.ToBase64String(resumen));
            XmlElement emisor = Elemento(certificado, XADES, "IssuerSerial", null);
            Elemento(emisor, DS, "X509IssuerName", cert.IssuerName.Name);
            // SerialNumber is hex text. The leading "0" stops BigInteger from reading a high first
            // digit as a sign: "FF" alone parses to -1, while "0FF" parses to 255.
            Elemento(emisor, DS, "X509SerialNumber", BigInteger.Parse("0" + cert.SerialNumber, NumberStyles.HexNumber).ToString());

            XmlElement pid = Elemento(Elemento(ssp, XADES, "SignaturePolicyIdentifier", null), XADES, "SignaturePolicyId", null);
            XmlElement sigpid = Elemento(pid, XADES, "SigPolicyId", null);
            Elemento(sigpid, XADES, "Identifier", politica);
            // Description is written only when given. The policy hash is inserted exactly as
            // provided, with SHA-256 declared as its method.
            if (descripcion != "") Elemento(sigpid, XADES, "Description", descripcion);
            Resumen(Elemento(pid, XADES, "SigPolicyHash", null), politicahash);
            log.Debug(Nombre, "QualifyingProperties", qp.OuterXml);
            return qp;
        }

        private void Resumen(XmlElement padre, string valor)
        {
            Elemento(padre, DS, "DigestMethod", null).SetAttribute("Algorithm", ALGSHA256);
            Elemento(padre, DS, "DigestValue", valor);
        }

        private XmlElement Elemento(XmlElement padre, string ns, string nombre, string texto)
        {
            // Elements in the DS namespace get the ds prefix; every other namespace gets xades.
            XmlElement e = padre.OwnerDocument.CreateElement(ns == DS ? "ds" : "xades", nombre, ns);
            // A null text leaves the element empty so it can serve as a container.
            if (texto != null) e.InnerText = texto;
            padre.AppendChild(e);
            return e;
        }

        /// <summary>Encuentra las SignedProperties dentro del Object de la firma, que aún no está en el documento.</summary>
        private class FirmaXades : SignedXml
        {
            private XmlElement propiedades;
            public FirmaXades(XmlDocument doc, XmlElement propiedades) : base(doc) { this.propiedades = propiedades; }

            /// <summary>
            /// The base lookup searches only the document, where SignedProperties are not yet
            /// present. Matching the stored element first lets the "-signedprops" reference
            /// resolve.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                if (propiedades.GetAttribute("Id") == idValue) return propiedades;
                return base.GetIdElement(document, idValue);
            }
        }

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
            // clave-certificado is masked in the debug log; every other value is logged after
            // expansion.
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : resultado);
            return resultado;
        }
    }
}
