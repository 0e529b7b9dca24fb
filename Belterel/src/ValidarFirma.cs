/*
 * Checks an xmldsig signature on a document held in a task field and writes "si" or "no" to an
 * output field. The document is used as it is if it is an XmlDocument; otherwise it is reloaded
 * from an XML node or parsed from text. The signature element is found by XPath and verified with
 * SignedXml, and an invalid signature fails the task only when "exigir" is "si". The class also
 * holds a lookup in the certificate store by serial and a Firmar method that builds an enveloped
 * signature.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Belterel
{
    internal class ValidarFirma : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get { return "validar-firma"; }
        }
        public string Descripcion
        {
            get { return "Valida la Firma de un documento XML con el estándar xmldsig"; }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta respuesta = new Documento(solicitud);
            try
            {
                string campoentrada = Parametro(false, tarea, "campo-entrada", "contenido");
                // The document is read from the task's fields, not the request's, under the name
                // given by campo-entrada.
                object doc = tarea.Campos[campoentrada];
                XmlDocument docxml;
                if (doc is XmlDocument)
                {
                    docxml = (XmlDocument)doc;
                }
                else
                {
                    // PreserveWhitespace keeps the text exactly as it was signed, because changing
                    // whitespace changes the digest. A null XmlResolver stops external resources
                    // from being resolved while loading.
                    docxml = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                    docxml.LoadXml(doc is XmlNode ? ((XmlNode)doc).OuterXml : doc.ToString()); // un nodo XML (no documento) se carga por su OuterXml
                }
                string campo = Parametro(false, tarea, "campo-salida", "contenido");
                // The default XPath picks the last child element of the root, where an enveloped
                // signature is usually appended. If nothing matches, firma is null and LoadXml
                // throws, which ends in an Error response.
                string xpd = Parametro(false, tarea, "xpath-firma", "/*/*[last()]");
                string exigir = Parametro(false, tarea, "exigir", "no");
                bool exito;

                SignedXml signedXml = new SignedXml(docxml);
                // Find signature node and create signed xml object.
                XmlNode firma = docxml.SelectSingleNode(xpd);
                // Load elements from xml
                signedXml.LoadXml(firma as XmlElement);

                // Called with no arguments, CheckSignature verifies the signature with the key
                // taken from the signature's own KeyInfo.
                exito = signedXml.CheckSignature();
                respuesta.Campos[campo] = exito? "si":"no";
                
                // This is an exact match: only "si" turns a failed check into Error. Otherwise the
                // task completes with "no" in the output field.
                if (!exito && exigir=="si")
                    respuesta.Estado = EstadoRespuesta.Error;
                else
                    respuesta.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception err)
            {
                log.Error("VALIDARFIRMA", err);
                respuesta.Estado = EstadoRespuesta.Error;
                // No "error" field is set here, and the error source is a fixed name rather than
                // the step's name.
                respuesta.ReportarError("Validar Firma", err.Message);
            }
            return respuesta;
        }

        private X509Certificate2 BuscarCertificado(string nombrecertificado)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindBySerialNumber, nombrecertificado, true);
            store.Close();
            if (certs.Count < 1)
                throw new Exception("El certificado solicitado " + nombrecertificado + " no se encuentra en el equipo");
            return certs[0];
        }

        /// <summary>
        /// Signs the element referenced by xref with the certificate's private key, where an empty
        /// xref means the whole document. It embeds the certificate in KeyInfo and appends the
        /// signature under the node selected by xdest. The cast throws unless the key is an
        /// RSACryptoServiceProvider.
        /// </summary>
        private void Firmar(XmlDocument doc, X509Certificate2 cert, string xref, string xdest)
        {
            SignedXml signedXml = new SignedXml(doc);

            signedXml.KeyInfo = new KeyInfo();
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.SigningKey = (System.Security.Cryptography.RSACryptoServiceProvider)cert.PrivateKey;

            Reference refe = new Reference(xref);
            // The enveloped transform leaves the signature itself out of the digest, so appending
            // it to the document afterwards keeps it valid.
            refe.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(refe);
            signedXml.ComputeSignature();

            XmlElement xmldsig = signedXml.GetXml();
            XmlNode destino = doc.SelectSingleNode(xdest);
            destino.AppendChild(xmldsig);
        }

        /// <summary>
        /// An empty task value throws when required and otherwise takes the default, then it is
        /// expanded with the request's fields.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string val = tarea.Campos[parametro].ToString();
            if (val == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                val = defecto;
            }
            val = Mustache.Aplicar(val, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, val);
            return val;
        }
    }
}
