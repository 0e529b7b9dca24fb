// Stand-in for eFacturacionColombia_V2.Firma (DIAN UBL signature library), which no registry serves: an enveloped XML signature with System.Security.Cryptography.Xml (written from DianFirma.cs).
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace eFacturacionColombia_V2.Firma
{
    public enum RolFirmante { Proveedor, Receptor }

    /// <summary>
    /// Firma un documento UBL de la DIAN: la firma (rsa-sha256, referencia al documento entero con la transformación enveloped,
    /// certificado en KeyInfo) va en ext:ExtensionContent de la extensión número numExtension (1 = la primera), que se crea si falta.
    /// </summary>
    public class FirmaElectronica
    {
        const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
        const string NsXades = "http://uri.etsi.org/01903/v1.3.2#";

        public RolFirmante RolFirmante { get; set; }
        public X509Certificate2 Certificado { get; set; }

        public byte[] FirmarFactura(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarNotaCredito(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarNotaDebito(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarEvento(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarDocumentoSoporte(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarNominaIndividual(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarAjusteNominaIndividual(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);
        public byte[] FirmarContenedor(FileInfo archivo, DateTime fecha, int numExtension) => Firmar(archivo, fecha, numExtension);

        byte[] Firmar(FileInfo archivo, DateTime fecha, int numExtension)
        {
            if (Certificado == null || !Certificado.HasPrivateKey)
                throw new InvalidOperationException("El certificado no tiene llave privada");
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(archivo.FullName);
            XmlElement raiz = doc.DocumentElement;

            XmlElement extensiones = Hijo(raiz, "UBLExtensions");
            if (extensiones == null)
                extensiones = (XmlElement)raiz.PrependChild(doc.CreateElement("ext", "UBLExtensions", NsExt));
            XmlNodeList lista = extensiones.GetElementsByTagName("UBLExtension", NsExt);
            while (lista.Count < numExtension)
                extensiones.AppendChild(doc.CreateElement("ext", "UBLExtension", NsExt));
            XmlElement extension = (XmlElement)extensiones.GetElementsByTagName("UBLExtension", NsExt)[Math.Max(numExtension, 1) - 1];
            XmlElement contenido = Hijo(extension, "ExtensionContent") ??
                (XmlElement)extension.AppendChild(doc.CreateElement("ext", "ExtensionContent", NsExt));

            string id = "xmldsig-" + Guid.NewGuid().ToString();
            SignedXml firma = new SignedXml(doc) { SigningKey = Certificado.GetRSAPrivateKey() };
            firma.Signature.Id = id;
            firma.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            firma.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            // The whole document is the only signed reference; the QualifyingProperties added
            // below go in as an unreferenced object, with no SignedProperties, SigningCertificate
            // or policy, whereas the DIAN signing library produces a XAdES-EPES signature that
            // covers them.
            Reference referencia = new Reference("") { Id = id + "-ref0", DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            firma.AddReference(referencia);
            firma.KeyInfo = new KeyInfo();
            firma.KeyInfo.AddClause(new KeyInfoX509Data(Certificado));

            // Propiedades del firmante (hora de firma y rol), como objeto de la firma.
            XmlElement propiedades = doc.CreateElement("xades", "QualifyingProperties", NsXades);
            propiedades.SetAttribute("Target", "#" + id);
            XmlElement hora = doc.CreateElement("xades", "SigningTime", NsXades);
            hora.InnerText = fecha.ToString("yyyy-MM-ddTHH:mm:sszzz");
            XmlElement rol = doc.CreateElement("xades", "ClaimedRole", NsXades);
            rol.InnerText = RolFirmante == RolFirmante.Proveedor ? "supplier" : "third party";
            propiedades.AppendChild(hora);
            propiedades.AppendChild(rol);
            DataObject objeto = new DataObject();
            objeto.Data = propiedades.SelectNodes(".");
            firma.AddObject(objeto);

            firma.ComputeSignature();
            contenido.AppendChild(doc.ImportNode(firma.GetXml(), true));

            using (MemoryStream ms = new MemoryStream())
            {
                using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    doc.Save(w);
                return ms.ToArray();
            }
        }

        static XmlElement Hijo(XmlElement e, string nombre)
        {
            foreach (XmlNode n in e.ChildNodes)
                if (n is XmlElement h && h.LocalName == nombre) return h;
            return null;
        }
    }
}
