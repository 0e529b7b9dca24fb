/*
 * Signs an XML document held in a request field with an X.509 certificate and returns the signed
 * document. AtenderTarea reads every setting through Parametro and loads the certificate from a
 * file or from the LocalMachine personal store by serial number. It then applies either a basic
 * signature or an extended one that also adds a WS-Security token reference with issuer and serial
 * and can set the canonicalization method. Both signing paths change the given XmlDocument in
 * place by appending the Signature element at an XPath target.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Xml.Xsl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Belterel
{
    class XmlDSig : IObrero
    {
        private ILog log;
        #region IObrero Members

        public string Nombre
        {
            get { return "xmldsig"; }
        }

        public string Descripcion
        {
            get { return "Firma un documento XML con el estándar xmldsig";  }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);

            // These lines run before the try block, so an exception here reaches the caller
            // instead of becoming an error response.
            string entrada = Parametro(false,tarea, "campo-entrada", "contenido");
            object ent = solicitud.Campos[entrada];
            // The request field is used when it already holds an XmlDocument; otherwise the value
            // from ObtenerCampoParametros is cast below, and a non-XmlDocument value raises
            // InvalidCastException.
            if (!ent.GetType().Equals(typeof(XmlDocument))) ent = tarea.ObtenerCampoParametros(entrada);
            XmlDocument xml = (XmlDocument)ent;

            string salida = Parametro(false, tarea, "campo-salida", "contenido");
            string rutacertificado = Parametro(false, tarea, "ruta-certificado", ""); // Si no se especifica, se busca en el keystore.
            string serial = Parametro(false, tarea, "serial-certificado", "");
            // At least one certificate source is required; when both are given the file path is
            // used. This check also runs outside the try block.
            if (rutacertificado == "" && serial == "") throw new Exception("No se especificó una ruta o un serial para el certificado");
            string clavecertificado = Parametro(false, tarea, "clave-certificado", "");
            string xpathentrada = Parametro(false, tarea, "xpath-entrada", "");
            string xpathsalida = Parametro(false, tarea, "xpath-salida", "");
            string c14nalg = Parametro(false, tarea, "algoritmo-c14n", "");
            string prefijos = Parametro(false, tarea, "prefijos-c14n", "");
            string adjuntarcert = Parametro(false, tarea, "adjuntar-cert", "si");
            string tipofirma = Parametro(false, tarea, "tipo", "");
            // Without an explicit tipo, choosing a canonicalization algorithm implies the extended
            // signature; any tipo other than "basica" also leads to FirmarExt.
            if (tipofirma == "")  {
                tipofirma = c14nalg == "" ? "basica" : "extendida";
            }

            try
            {
                X509Certificate2 cert;
                if (rutacertificado!="")
                {
                    log.Info(Nombre, "Usando archivo de certificado " + rutacertificado);
                    cert = new X509Certificate2(rutacertificado, clavecertificado);
                } else
                {
                    log.Info(Nombre, "Buscando certificado en LocalMachine " + serial); 
                    cert = BuscarCertificado(serial);
                }
                if (tipofirma == "basica") FirmarBasico(xml, cert,xpathentrada,xpathsalida);
                else FirmarExt(xml, cert, xpathentrada, xpathsalida, c14nalg, prefijos, adjuntarcert == "si");
                // The same XmlDocument instance, now signed, is stored, so when it came from the
                // request field that field also holds the signed document.
                respuesta.Campos[salida] = xml;
                respuesta.Estado = EstadoRespuesta.Completada;
            } catch (Exception e) 
            {
                log.Error("XMLDSIG", e, "");
                respuesta.Estado = EstadoRespuesta.Error;
                respuesta.ReportarError("Firmando",e.Message);
            }

            return respuesta;
        }
        #endregion

        /// <summary>
        /// Searches LocalMachine\My by serial number with validOnly set to true, so certificates
        /// that fail chain validation are ignored. The first match is returned, and the store is
        /// closed before returning.
        /// </summary>
        private X509Certificate2 BuscarCertificado(string nombrecertificado)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection cs = store.Certificates.Find(X509FindType.FindBySerialNumber, nombrecertificado, true);
            store.Close();
            if (cs.Count < 1) throw new Exception("El certificado solicitado " + nombrecertificado + " no se encuentra en el equipo");
            return cs[0];
        }

        /// <summary>
        /// Builds a KeyInfo with an optional X509Data clause plus a wsse:SecurityTokenReference
        /// carrying the issuer name and decimal serial. It optionally sets the canonicalization
        /// method and prefixes, adds one reference, then computes the signature and appends it at
        /// xdest.
        /// </summary>
        private void FirmarExt(XmlDocument doc, X509Certificate2 cert, string xref, string xdest, string c14nalg, string prefijos, bool adjcert)
        {
            log.Info("FirmarExt", "Aplicando firma extendida");
            SignedXml signedXml = new SignedXml(doc);
            signedXml.KeyInfo = new KeyInfo();

            // adjcert controls only this clause; the SecurityTokenReference below is added either
            // way.
            if (adjcert)
            {
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            }

            XmlElement sectoken = doc.CreateElement("wsse", "SecurityTokenReference", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            XmlElement dsdata = doc.CreateElement("ds", "X509Data", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement dsissuer = doc.CreateElement("ds", "X509IssuerSerial", "http://www.w3.org/2000/09/xmldsig#");
            XmlElement dsname = doc.CreateElement("ds", "X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            dsname.InnerText = cert.IssuerName.Name; 
            log.Debug("Firmar", "X509IssuerName", dsname.InnerText);
            XmlElement dsserial = doc.CreateElement("ds", "X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            try
            {
                // The leading 0 keeps BigInteger's hex parse positive: "FF" alone parses as -1,
                // while "0FF" gives 255, the decimal serial written into X509SerialNumber.
                dsserial.InnerText = System.Numerics.BigInteger.Parse("0" + cert.SerialNumber, System.Globalization.NumberStyles.HexNumber).ToString();
            } catch (Exception) { // No era hexadecimal
                dsserial.InnerText = cert.SerialNumber;
            }
            log.Debug("Firmar", "X509SerialNumber", dsserial.InnerText);
            sectoken.AppendChild(dsdata);
            dsdata.AppendChild(dsissuer);
            dsissuer.AppendChild(dsname);
            dsissuer.AppendChild(dsserial);

            KeyInfoNode node = new KeyInfoNode(sectoken);
            signedXml.KeyInfo.AddClause(node);

            signedXml.SigningKey = cert.PrivateKey;
            // Setting CanonicalizationMethod makes SignedInfo use that algorithm; the inclusive
            // prefixes are applied only when it resolves to the exclusive C14N transform.
            if (c14nalg != "")
            {
                signedXml.SignedInfo.CanonicalizationMethod = c14nalg;
                XmlDsigExcC14NTransform tx = signedXml.SignedInfo.CanonicalizationMethodObject as XmlDsigExcC14NTransform;
                if (tx != null) tx.InclusiveNamespacesPrefixList = prefijos;
            }
            // xref is used as the Reference URI; an empty string refers to the whole document.
            Reference r = new Reference(xref);
            // With the exclusive C14N identifier the reference gets only that transform. Every
            // other value, including none, uses the enveloped-signature transform, which leaves
            // the Signature element out of the digest.
            if (c14nalg == "http://www.w3.org/2001/10/xml-exc-c14n#")
            {
                XmlDsigExcC14NTransform etx = new XmlDsigExcC14NTransform();
                if (prefijos != "") etx.InclusiveNamespacesPrefixList = prefijos;
                r.AddTransform(etx);
            } else r.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(r);

            // Calculate the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement sig = signedXml.GetXml();
            // The signature is appended only after it is computed. If nothing matches xdest, dest
            // is null and AppendChild throws, which AtenderTarea records as an error response.
            XmlNode dest = doc.SelectSingleNode(xdest);
            dest.AppendChild(sig);
        }

        /// <summary>
        /// Same flow as FirmarExt but without the token reference or canonicalization options: the
        /// certificate is always attached and the default canonicalization is used.
        /// </summary>
        private void FirmarBasico(XmlDocument doc, X509Certificate2 cert, string xref, string xdest)
        {
            log.Info("FirmarBasico", "Aplicando firma basica");
            SignedXml signedXml = new SignedXml(doc);
            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.SigningKey = cert.PrivateKey;
            Reference r = new Reference(xref);
            r.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(r);

            // Calculate the signature.
            signedXml.ComputeSignature();

            // Get the XML representation of the signature and save
            // it to an XmlElement object.
            XmlElement sig = signedXml.GetXml();
            XmlNode dest = doc.SelectSingleNode(xdest);
            dest.AppendChild(sig);
        }


        /// <summary>
        /// Same lookup, default and template expansion as elsewhere, with clave-certificado masked
        /// in the debug log.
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
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : resultado);
            return resultado;
        }
    }
}
