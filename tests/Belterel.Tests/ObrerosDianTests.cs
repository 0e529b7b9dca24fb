/*
 * Drives the DIAN electronic-invoicing workers through Motor rules against a local DIAN service
 * stub, plus a short-lived HTTP listener for replies the stub does not give. A static Lazy creates
 * the temporary folder, a self-signed PKCS#12 certificate and the stub once, and every helper that
 * needs the folder or the certificate goes through Dir, so the first use triggers that setup.
 * Tests build UBL and payroll XML with the string helpers, write and usually sign the files with
 * Archivo, then run rules whose steps read shared fields from Comun. GUID-based ids keep documents
 * new, because the stub rejects a document it has already processed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Belterel.Stubs;
using eFacturacionColombia_V2.Firma;
using Xunit;

namespace Belterel.Tests
{
    /// <summary>
    /// Obreros de facturación electrónica DIAN contra el servicio DIAN local (stubs/WcfDianCustomerServices.cs) en el puerto 19010.
    /// </summary>
    public class ObrerosDianTests
    {
        /// <summary>
        /// Endpoint of the stub started in Preparar; a test points a run elsewhere by passing
        /// another url pair.
        /// </summary>
        const string Url = "http://127.0.0.1:19010/WcfDianCustomerServices.svc";
        /// <summary>
        /// Namespace declarations spliced into root start tags; each ends in a space so the next
        /// attribute or the closing bracket follows cleanly.
        /// </summary>
        const string Ext = "xmlns:ext=\"urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2\" ";
        const string Cbc = "xmlns:cbc=\"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2\" xmlns:cac=\"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2\" ";
        /// <summary>
        /// Setup runs once, on the first use of Dir, by whichever test gets there first.
        /// </summary>
        static readonly Lazy<string> carpeta = new Lazy<string>(Preparar);
        static string Dir => carpeta.Value;
        static string P12 => Path.Combine(Dir, "cert.p12");
        /// <summary>
        /// Keeps the started stub referenced for the life of the test process.
        /// </summary>
        static ServicioDian servicio;

        /// <summary>Certificado autofirmado en .p12 legado (el que Mono lee) y el servicio DIAN local.</summary>
        static string Preparar()
        {
            string dir = Motor.Temporal();
            // Two openssl steps in one bash call: a self-signed RSA 2048 certificate with an
            // unencrypted key, then an export to cert.p12 under the password clave with SHA1-3DES
            // encryption and a SHA-1 MAC; && skips the export if the first step fails.
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"openssl req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -subj /CN=Belterel -days 30 2>/dev/null && " +
                "openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in c.pem -inkey k.pem -out cert.p12 -passout pass:clave\"")
            { WorkingDirectory = dir, UseShellExecute = false });
            // Waits so that cert.p12 exists before any test loads it.
            p.WaitForExit();
            // Starts the stub on the port that Url points to.
            servicio = new ServicioDian("http://127.0.0.1:19010/").Iniciar();
            return dir;
        }

        /// <summary>
        /// Builds the field pairs every DIAN run needs (endpoint, certificate path and password,
        /// working folder, and tiempo-espera 0) and appends the caller's pairs. A name can repeat:
        /// the listener test passes url again and expects the later value to be used.
        /// </summary>
        static object[] Comun(params object[] mas) =>
            new object[] { "url", Url, "ruta-certificado", P12, "clave-certificado", "clave", "dir", Dir, "tiempo-espera", "0" }.Concat(mas).ToArray();

        /// <summary>
        /// Builds only one step's XML; callers join several into a rule body, and cuerpo is
        /// inserted raw.
        /// </summary>
        static string Paso(string nombre, string obrero, string cuerpo) => "<paso nombre=\"" + nombre + "\" obrero=\"" + obrero + "\">" + cuerpo + "</paso>";

        /// <summary>
        /// Lowercase hex of SHA-384 over the ASCII bytes, 96 characters, the same form as the
        /// expected CUFE, CUDE and CUNE values.
        /// </summary>
        static string Sha384(string semilla) =>
            string.Concat(SHA384.Create().ComputeHash(Encoding.ASCII.GetBytes(semilla)).Select(b => b.ToString("x2")));

        /// <summary>
        /// Minimal UBL invoice with one UBLExtension holding the DIAN control block, followed by
        /// the number, the UUID and a supplier with tax id, name and mail. numero and uuid are
        /// spliced in unescaped, so they must be XML-safe.
        /// </summary>
        static string Factura(string numero, string uuid) =>
            "<Invoice xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:Invoice-2\" " + Ext + Cbc + "xmlns:sts=\"dian:gov:co:facturaelectronica:Structures-2-1\">" +
            "<ext:UBLExtensions><ext:UBLExtension><ext:ExtensionContent><sts:DianExtensions><sts:InvoiceControl><sts:InvoiceAuthorization>18760000001</sts:InvoiceAuthorization>" +
            "<sts:AuthorizationPeriod><cbc:StartDate>2026-01-01</cbc:StartDate><cbc:EndDate>2027-12-31</cbc:EndDate></sts:AuthorizationPeriod>" +
            "<sts:AuthorizedInvoices><sts:Prefix>SETP</sts:Prefix><sts:From>1</sts:From><sts:To>5000</sts:To></sts:AuthorizedInvoices></sts:InvoiceControl>" +
            "<sts:SoftwareProvider><sts:ProviderID>900373115</sts:ProviderID><sts:SoftwareID>sw-belterel</sts:SoftwareID></sts:SoftwareProvider></sts:DianExtensions>" +
            "</ext:ExtensionContent></ext:UBLExtension></ext:UBLExtensions><cbc:ID>" + numero + "</cbc:ID><cbc:UUID schemeName=\"CUFE-SHA384\">" + uuid + "</cbc:UUID>" +
            "<cac:AccountingSupplierParty><cac:Party><cac:PartyTaxScheme><cbc:RegistrationName>Belterel SAS</cbc:RegistrationName><cbc:CompanyID>900373115</cbc:CompanyID>" +
            "</cac:PartyTaxScheme><cac:Contact><cbc:ElectronicMail>fe@belterel.co</cbc:ElectronicMail></cac:Contact></cac:Party></cac:AccountingSupplierParty></Invoice>";

        /// <summary>
        /// Event response whose own UUID is cude and whose DocumentReference points at cufe; the ID
        /// takes the first six characters of cude, so a shorter cude makes Substring throw.
        /// </summary>
        static string Evento(string cude, string cufe) =>
            "<ApplicationResponse xmlns=\"urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2\" " + Ext + Cbc + "><ext:UBLExtensions/>" +
            "<cbc:ID>EV-" + cude.Substring(0, 6) + "</cbc:ID><cbc:UUID>" + cude + "</cbc:UUID><cac:DocumentResponse><cac:Response><cbc:ResponseCode>030</cbc:ResponseCode></cac:Response>" +
            "<cac:DocumentReference><cbc:UUID>" + cufe + "</cbc:UUID></cac:DocumentReference></cac:DocumentResponse></ApplicationResponse>";

        /// <summary>
        /// Payroll document with an empty ExtensionContent and its number and CUNE as attributes;
        /// the payroll test expects the zipkey to equal the CUNE.
        /// </summary>
        static string Nomina(string numero, string cune) =>
            "<NominaIndividual xmlns=\"dian:gov:co:facturaelectronica:NominaIndividual\" " + Ext + "><ext:UBLExtensions><ext:UBLExtension><ext:ExtensionContent/></ext:UBLExtension></ext:UBLExtensions>" +
            "<NumeroSecuenciaXML Numero=\"" + numero + "\"/><InformacionGeneral CUNE=\"" + cune + "\"/></NominaIndividual>";

        /// <summary>Escribe el documento y, si se pide, lo firma (para los envíos que no prueban la firma).</summary>
        static string Archivo(string nombre, string xml, bool firmar = true)
        {
            // Subfolders in nombre, such as a GUID folder, are created first.
            string ruta = Path.Combine(Dir, nombre);
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllText(ruta, xml);
            // The plain file is written first because FirmarFactura reads it from disk; the signed
            // bytes then overwrite it, with the certificate reloaded from the .p12 on each call.
            if (firmar)
                File.WriteAllBytes(ruta, new FirmaElectronica { Certificado = new X509Certificate2(P12, "clave") }.FirmarFactura(new FileInfo(ruta), DateTime.Now, 2));
            return ruta;
        }

        /// <summary>
        /// 32 hex characters with no dashes.
        /// </summary>
        static string Unico() => Guid.NewGuid().ToString("N");

        [Fact]
        public void CadenaCufeFirmaEnvioConsultaYDescargaDeDosFacturas()
        {
            // Template whose placeholders a guardar-archivo step fills from the run's numero and
            // the cufe set by the first step.
            File.WriteAllText(Path.Combine(Dir, "factura.plantilla"), Factura("{{numero}}", "{{cufe}}"));
            // Data passes along the seven steps: dian-cufe sets cufe, guardar-archivo renders the
            // template to numero.xml, and dian-firma signs it into contenido as bytes. The second
            // guardar-archivo writes those bytes to numero-f.xml, which is sent synchronously;
            // then the status is queried and the document downloaded by cufe into factura.
            Motor.Regla("dian-cadena",
                Paso("cufe", "dian-cufe", "<numfac>{{numero}}</numfac><fecfac>2026-12-10</fecfac><horfac>10:00:00-05:00</horfac><valfac>100.00</valfac>" +
                    "<valimp1>19.00</valimp1><valtot>119.00</valtot><nitofe>900373115</nitofe><numadq>222222222</numadq><cltec>{{cltec}}</cltec><ambiente>2</ambiente>") +
                Paso("xml", "guardar-archivo", "<plantilla>{{{dir}}}/factura.plantilla</plantilla><ruta>{{{dir}}}/{{numero}}.xml</ruta>") +
                Paso("firmar", "dian-firma", "<ruta-archivo>{{{dir}}}/{{numero}}.xml</ruta-archivo>") +
                Paso("guardar", "guardar-archivo", "<codificacion-contenido>bin</codificacion-contenido><campo>contenido</campo><ruta>{{{dir}}}/{{numero}}-f.xml</ruta>") +
                Paso("enviar", "dian-enviar-sinc", "<ruta-archivo>{{{dir}}}/{{numero}}-f.xml</ruta-archivo>") +
                Paso("estado", "dian-consultar-envio", "<cufe>{{cufe}}</cufe>") +
                Paso("bajar", "dian-descargar", "<trackid>{{cufe}}</trackid><campo-salida>factura</campo-salida>"));
            // One cltec serves both invoices; it is part of the hashed input, so each test run
            // yields CUFEs not seen before.
            string cltec = Unico();
            foreach (string numero in new[] { "SETP1", "SETP2" })
            {
                var r = Motor.Ejecutar("dian-cadena", Comun("numero", numero, "cltec", cltec));
                // Errores is the assertion message, so a failure shows why the chain stopped.
                Assert.True(EstadoRespuesta.Completada == r.Estado, r.Errores);
                // The expected hash input is the number, then the date and time as given, then the
                // amounts with two decimals (100.00, 19.00, 0.00, 0.00, 119.00) with fixed
                // two-digit pieces between them, then both tax ids, cltec and ambiente 2.
                string cufe = Sha384(numero + "2026-12-1010:00:00-05:00100.000119.00040.00030.00119.00900373115222222222" + cltec + "2");
                var c = Motor.Ultima(r).Campos;
                Assert.Equal(cufe, c["cufe"]);
                // The stub's authorization message names the document number.
                Assert.Contains("El documento " + numero + ", ha sido autorizado", c["msg-dian"].ToString());
                Assert.Contains("\"IsValid\":true", c["estado-envio"].ToString());
                Assert.Contains("<cbc:ResponseCode>02</cbc:ResponseCode>", c["doc-dian"].ToString());
                // PreserveWhitespace keeps the exact text the signature digest covers; normalized
                // whitespace could make CheckSignature fail.
                var descargada = new XmlDocument { PreserveWhitespace = true };
                descargada.LoadXml(c["factura"].ToString());
                Assert.Equal(cufe, descargada.DocumentElement["cbc:UUID"].InnerText);
                var sx = new SignedXml(descargada);
                // CheckSignature with no arguments verifies with the key carried in the
                // signature's own KeyInfo.
                sx.LoadXml((XmlElement)descargada.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                Assert.True(sx.CheckSignature());
            }
        }

        [Fact]
        public void CodigosCufeCudeYCuneConParametroFaltante()
        {
            // Three steps in one rule; the last response carries cude, cune and cufe, so fields
            // set by earlier steps stay on it.
            Motor.Regla("dian-codigos",
                Paso("cude", "dian-cude", "<numdoc>NC1</numdoc><fecdoc>2026-12-10</fecdoc><hordoc>08:00:00-05:00</hordoc><valdoc>50</valdoc><valimp1>9.5</valimp1>" +
                    "<valtot>59.5</valtot><nitofe>900373115</nitofe><numadq>222</numadq><swpin>12345</swpin><ambiente>2</ambiente>") +
                Paso("cune", "dian-cune", "<numne>NE1</numne><fecne>2026-12-10</fecne><horne>09:00:00-05:00</horne><valdev>3000000</valdev><valded>240000</valded>" +
                    "<valtolne>2760000</valtolne><nitne>900373115</nitne><docemp>1020304050</docemp><swpin>12345</swpin><ambiente>2</ambiente>") +
                Paso("cufe", "dian-cufe", "<numfac></numfac><fecfac>2026-12-10</fecfac><valfac>1</valfac><valtot>1</valtot><nitofe>9</nitofe><numadq>8</numadq><cltec>k</cltec><ambiente>2</ambiente>"));
            // numfac is empty in the step and filled from this run field; horfac is absent there
            // and falls back to a default time.
            var r = Motor.Ejecutar("dian-codigos", "numfac", "F1");
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var c = Motor.Ultima(r).Campos;
            // Amounts are reformatted before hashing: 50 becomes 50.00, 9.5 becomes 9.50 and 59.5
            // becomes 59.50, with zero taxes as 0.00; swpin sits where cltec sits in the CUFE.
            Assert.Equal(Sha384("NC12026-12-1008:00:00-05:0050.00019.50040.00030.0059.5090037311522212345" + "2"), c["cude"]);
            // Payroll amounts get two decimals as well, so 3000000 is hashed as 3000000.00.
            Assert.Equal(Sha384("NE12026-12-1009:00:00-05:003000000.00240000.002760000.009003731151020304050" + "102" + "12345" + "2"), c["cune"]);
            // With no horfac the hashed time is 00:00:00-05:00, and the value 1 becomes 1.00.
            Assert.Equal(Sha384("F12026-12-1000:00:00-05:001.00010.00040.00030.001.0098k2"), c["cufe"]);

            // Without the field, the empty numfac fails the whole run with a message naming it.
            r = Motor.Ejecutar("dian-codigos");
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("Falta el parámetro numfac", r.Errores);

            // Una fecha que no se puede interpretar es un error, no un código con el año 1.
            foreach (var (obrero, fecha) in new[] { ("dian-cude", "fecdoc"), ("dian-cufe", "fecfac"), ("dian-cune", "fecne") })
            {
                // A one-step rule per worker with its date set to an unparseable word; every other
                // parameter any of the three workers needs comes as a run field, so the date is
                // the only bad input.
                Motor.Regla("dian-fecha-" + obrero, Paso("c", obrero, "<" + fecha + ">mañana</" + fecha + ">"));
                r = Motor.Ejecutar("dian-fecha-" + obrero, "numdoc", "N", "numfac", "N", "numne", "N", "valdoc", "1", "valfac", "1", "valdev", "1", "valtot", "1", "valtolne", "1",
                    "nitofe", "9", "nitne", "9", "numadq", "8", "docemp", "8", "swpin", "1", "cltec", "k", "ambiente", "2");
                Assert.Equal(EstadoRespuesta.Error, r.Estado);
                // The message quotes the parameter name and the raw value.
                Assert.Contains("El parametro " + fecha + " no tiene un formato de fecha correcto: mañana", r.Errores);
            }
        }

        [Fact]
        public void FirmaCadaTipoEnSuExtension()
        {
            Motor.Regla("dian-firmar", Paso("firmar", "dian-firma", "<ruta-archivo>{{{archivo}}}</ruta-archivo>"));
            // The number is the 1-based UBLExtension that should hold the signature: the second
            // for factura, nc, nd, evento and ds, the first for ne, na and ad. Every input is the
            // same Factura body, so the placement follows tipo alone.
            foreach (var (tipo, extension) in new[] { ("factura", 2), ("nc", 2), ("nd", 2), ("evento", 2), ("ds", 2), ("ne", 1), ("na", 1), ("ad", 1) })
            {
                // Written unsigned so that the worker does the signing.
                string ruta = Archivo("firma-" + tipo + ".xml", Factura("F-" + tipo, Unico()), false);
                var r = Motor.Ejecutar("dian-firmar", Comun("archivo", ruta, "tipo", tipo));
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                var doc = new XmlDocument { PreserveWhitespace = true };
                // The worker returns the signed document as UTF-8 bytes in contenido.
                doc.LoadXml(Encoding.UTF8.GetString((byte[])Motor.Ultima(r).Campos["contenido"]));
                var ext = doc.GetElementsByTagName("UBLExtension", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
                // local-name() finds the Signature whatever prefix the signer used.
                var firma = (XmlElement)ext[extension - 1].SelectSingleNode(".//*[local-name()='Signature']");
                Assert.NotNull(firma);
                var sx = new SignedXml(doc);
                sx.LoadXml(firma);
                // tipo is the failure message, so a failing type is named.
                Assert.True(sx.CheckSignature(), tipo);
            }
            // Sin ruta-certificado ni id-certificado
            var e = Motor.Ejecutar("dian-firmar", "archivo", Path.Combine(Dir, "firma-nc.xml"));
            // The run gets no Comun fields, so both certificate parameters are missing.
            Assert.Equal(EstadoRespuesta.Error, e.Estado);
            Assert.Contains("Falta el parámetro ruta-certificado", e.Errores);
        }

        [Fact]
        public void EnviosAsincronosLotePruebaYConsultaPorZipkey()
        {
            // One GUID names the folder and seeds every UUID, keeping this run's documents new to
            // the stub.
            string u = Unico();
            string uno = Archivo(u + "/uno.xml", Factura("A1", "a1" + u));
            // Two documents in a separate folder, later sent as a batch.
            Archivo(u + "-lote/a2.xml", Factura("A2", "a2" + u));
            Archivo(u + "-lote/a3.xml", Factura("A3", "a3" + u));
            string prueba = Archivo(u + "/prueba.xml", Factura("A4", "a4" + u));
            // Send, then query; the query step has no parameters, so the test expects it to use
            // what the send step left.
            Motor.Regla("dian-asinc",
                Paso("enviar", "dian-enviar", "<ruta-archivo>{{{archivo}}}</ruta-archivo>") +
                Paso("estado", "dian-consultar-envio", ""));
            var r = Motor.Ejecutar("dian-asinc", Comun("archivo", uno));
            Assert.True(EstadoRespuesta.Completada == r.Estado, r.Errores);
            // The status mentions this document's UUID.
            Assert.Contains("a1" + u, Motor.Ultima(r).Campos["estado-envio"].ToString());

            // Lote: una respuesta anexa por documento del zip.
            r = Motor.Ejecutar("dian-asinc", Comun("archivo", Path.Combine(Dir, u + "-lote"), "lote", "si"));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            var anexos = Motor.Ultima(r).Anexos.Cast<IRespuesta>().Select(a => a.Campos["estado-envio"].ToString()).ToList();
            Assert.Equal(2, anexos.Count);
            // The anexos come in file order, a2 then a3.
            Assert.Contains("a2" + u, anexos[0]);
            Assert.Contains("a3" + u, anexos[1]);

            // Con testid: SendTestSetAsync; el mismo documento otra vez es rechazado (procesado anteriormente).
            r = Motor.Ejecutar("dian-asinc", Comun("archivo", prueba, "testid", "set-1"));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            r = Motor.Ejecutar("dian-asinc", Comun("archivo", prueba, "testid", "set-1"));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Contains("Documento procesado anteriormente", r.Anexos.Cast<IRespuesta>().First().Campos["error-dian"].ToString());
        }

        [Fact]
        public void EnviosSincronosUnoSincPruebaYDocumentoSinFirmar()
        {
            string u = Unico();
            Motor.Regla("dian-uno", Paso("enviar", "dian-enviar-uno", "<ruta-archivo>{{{archivo}}}</ruta-archivo>"));
            Motor.Regla("dian-sinc", Paso("enviar", "dian-enviar-sinc", "<ruta-archivo>{{{archivo}}}</ruta-archivo>"));
            Motor.Regla("dian-prueba", Paso("enviar", "dian-enviar-prueba", "<ruta-archivo>{{{archivo}}}</ruta-archivo>"));

            // dian-enviar-uno reports the document UUID as zipkey and the stub's reply document in
            // doc-dian.
            var r = Motor.Ejecutar("dian-uno", Comun("archivo", Archivo(u + "/s1.xml", Factura("S1", "s1" + u))));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("s1" + u, Motor.Ultima(r).Campos["zipkey"]);
            Assert.Contains("<cbc:UUID>s1" + u, Motor.Ultima(r).Campos["doc-dian"].ToString());

            // With testid, dian-enviar-sinc goes through the test set and still returns the
            // authorization message.
            r = Motor.Ejecutar("dian-sinc", Comun("archivo", Archivo(u + "/s2.xml", Factura("S2", "s2" + u)), "testid", "set-2"));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Contains("S2, ha sido autorizado", Motor.Ultima(r).Campos["msg-dian"].ToString());

            // dian-enviar-prueba puts the stub's message in respuesta rather than msg-dian.
            r = Motor.Ejecutar("dian-prueba", Comun("archivo", Archivo(u + "/s3.xml", Factura("S3", "s3" + u)), "testid", "set-3"));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            Assert.Equal("s3" + u, Motor.Ultima(r).Campos["zipkey"]);
            Assert.Contains("S3, ha sido autorizado", Motor.Ultima(r).Campos["respuesta"].ToString());

            // Sin testid dian-enviar-prueba no envía; un documento sin firmar vuelve inválido con el motivo.
            r = Motor.Ejecutar("dian-prueba", Comun("archivo", Path.Combine(Dir, u, "s3.xml")));
            Assert.Contains("Falta el parámetro testid", r.Errores);
            // Written unsigned; both sending workers report the stub's reason in error-dian as a
            // string array.
            string sinFirma = Archivo(u + "/s4.xml", Factura("S4", "s4" + u), false);
            foreach (string regla in new[] { "dian-uno", "dian-sinc" })
            {
                r = Motor.Ejecutar(regla, Comun("archivo", sinFirma));
                Assert.Equal(EstadoRespuesta.Error, r.Estado);
                Assert.Contains("no está firmado", string.Join(" ", (string[])Motor.Ultima(r).Campos["error-dian"]));
            }

            // Un estado vacío (la DIAN aún no termina de procesar) es un error, no un estado sin definir.
            var l = new System.Net.HttpListener();
            // A bare listener on another port that answers every request with a SOAP 1.2 envelope.
            l.Prefixes.Add("http://127.0.0.1:19012/");
            l.Start();
            System.Threading.Tasks.Task.Run(() =>
            {
                // The loop ends once Close stops the listener; GetContext then throws, and the
                // catch absorbs that and any failed reply.
                while (l.IsListening)
                    try
                    {
                        var c = l.GetContext();
                        // A body containing wcf:GetStatus> is a status query by CUFE and gets a
                        // fault; the closing > keeps GetStatusZip requests out of that branch. Any
                        // other request gets a send result with zipkey z-u and an empty
                        // GetStatusZipResult.
                        bool porCufe = new StreamReader(c.Request.InputStream).ReadToEnd().Contains("wcf:GetStatus>");
                        byte[] b = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>" + (porCufe ? "<s:Fault><s:Reason><s:Text>No autorizado " + u +
                            "</s:Text></s:Reason></s:Fault>" : "<R><SendTestSetAsyncResult><ZipKey>z-" + u + "</ZipKey></SendTestSetAsyncResult><GetStatusZipResult/></R>") + "</s:Body></s:Envelope>");
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                    catch { }
            });
            // Both workers send to the listener, get the zipkey, then find the zip status empty;
            // the test expects an error naming the zipkey.
            foreach (string regla in new[] { "dian-prueba", "dian-sinc" })
            {
                // The second url pair points the run at the listener.
                r = Motor.Ejecutar(regla, Comun("archivo", Path.Combine(Dir, u, "s3.xml"), "testid", "set-4", "url", "http://127.0.0.1:19012/"));
                Assert.Equal(EstadoRespuesta.Error, Motor.Ultima(r).Estado);
                Assert.Contains("La DIAN no devolvió el estado del envío z-" + u, r.Errores);
            }
            // Una consulta que la DIAN rechaza (SOAP Fault) informa su motivo.
            Motor.Regla("dian-consultar", Paso("estado", "dian-consultar-envio", "<cufe>c-" + u + "</cufe>"));
            // The fault's reason text is reported after the worker's name.
            Assert.Contains("dian-consultar-envio: No autorizado " + u, Motor.Ejecutar("dian-consultar", Comun("url", "http://127.0.0.1:19012/")).Errores);
            // Stops the listener, which ends the background loop.
            l.Close();
        }

        [Fact]
        public void EnviarReProcesadoAnteriormenteYContingencia()
        {
            string u = Unico();
            // A signed document whose UUID dian-enviar-re also receives as a parameter.
            string ruta = Archivo(u + "/r1.xml", Factura("R1", "r1" + u));
            Motor.Regla("dian-re", Paso("enviar", "dian-enviar-re", "<ruta-archivo>{{{archivo}}}</ruta-archivo><uuid>{{uuid}}</uuid>"));
            var r = Motor.Ejecutar("dian-re", Comun("archivo", ruta, "uuid", "r1" + u));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // Otra vez: la DIAN lo rechaza por repetido y el obrero trae la respuesta anterior por el uuid.
            r = Motor.Ejecutar("dian-re", Comun("archivo", ruta, "uuid", "r1" + u));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // The recovered reply carries the same zipkey and authorization message as the first
            // send.
            Assert.Equal("r1" + u, Motor.Ultima(r).Campos["zipkey"]);
            Assert.Contains("R1, ha sido autorizado", Motor.Ultima(r).Campos["msg-dian"].ToString());
            // Con testid, por el set de pruebas.
            r = Motor.Ejecutar("dian-re", Comun("archivo", Archivo(u + "/r2.xml", Factura("R2", "r2" + u)), "testid", "set-r"));
            Assert.Equal(EstadoRespuesta.Completada, r.Estado);
            // Sin servicio: contingencia.
            r = Motor.Ejecutar("dian-re", Comun("archivo", ruta, "url", "http://127.0.0.1:19011/WcfDianCustomerServices.svc"));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
            Assert.Equal(true, Motor.Ultima(r).Campos["contingencia"]);
        }

        [Fact]
        public void EventosNominasYSusDescargas()
        {
            string u = Unico();
            // UUID of the invoice that both events reference and that the downloads use as
            // trackid.
            string cufe = "ev" + u;
            Archivo(u + "/fv.xml", Factura("EV1", cufe));
            // The invoice is sent first so the events have a document to refer to; both downloads
            // run after the two events in the same rule.
            Motor.Regla("dian-eventos",
                Paso("factura", "dian-enviar-uno", "<ruta-archivo>{{{dir}}}/" + u + "/fv.xml</ruta-archivo>") +
                Paso("acuse", "dian-enviar-evento", "<ruta-archivo>{{{dir}}}/" + u + "/e1.xml</ruta-archivo>") +
                Paso("recibo", "dian-enviar-evento", "<ruta-archivo>{{{dir}}}/" + u + "/e2.xml</ruta-archivo>") +
                Paso("eventos", "dian-descargar-eventos", "<trackid>" + cufe + "</trackid><campo-salida>eventos</campo-salida>") +
                Paso("notas", "dian-descargar-notas", "<trackid>" + cufe + "</trackid><campo-salida>notas</campo-salida>"));
            // The event files are written after the rule is defined and before it runs, since the
            // rule only names their paths.
            Archivo(u + "/e1.xml", Evento("e1" + u, cufe));
            Archivo(u + "/e2.xml", Evento("e2" + u, cufe));
            var r = Motor.Ejecutar("dian-eventos", Comun());
            Assert.True(EstadoRespuesta.Completada == r.Estado, r.Errores);
            var c = Motor.Ultima(r).Campos;
            Assert.Contains("<cbc:UUID>e1" + u, c["eventos"].ToString());
            Assert.Contains("<cbc:UUID>e2" + u, c["eventos"].ToString());
            // Both download workers return the same content for this invoice.
            Assert.Equal(c["eventos"], c["notas"]);
            // El mismo evento otra vez es rechazado; un documento sin eventos no se descarga.
            r = Motor.Ejecutar("dian-eventos", Comun());
            // Errores holds the rejection from the repeated send.
            Assert.Contains("Documento procesado anteriormente", r.Errores);
            Motor.Regla("dian-sin-eventos", Paso("eventos", "dian-descargar-eventos", "<trackid>nada" + u + "</trackid>"));
            // A trackid the stub has never seen gives TrackId no encontrado.
            Assert.Contains("TrackId no encontrado", Motor.Ejecutar("dian-sin-eventos", Comun()).Errores);

            Motor.Regla("dian-nomina", Paso("nomina", "dian-enviar-nomina", "<ruta-archivo>{{{archivo}}}</ruta-archivo>"));
            foreach (string n in new[] { "NE1", "NE2" })
            {
                // A signed payroll file whose CUNE joins the number and the GUID.
                string ruta = Archivo(u + "/" + n + ".xml", Nomina(n, n + u));
                r = Motor.Ejecutar("dian-nomina", Comun("archivo", ruta));
                Assert.Equal(EstadoRespuesta.Completada, r.Estado);
                // zipkey is the CUNE, and respuesta carries the number in the authorization
                // message.
                Assert.Equal(n + u, Motor.Ultima(r).Campos["zipkey"]);
                Assert.Contains(n + ", ha sido autorizado", Motor.Ultima(r).Campos["respuesta"].ToString());
            }
            // The unsigned payroll file fails.
            r = Motor.Ejecutar("dian-nomina", Comun("archivo", Archivo(u + "/NE3.xml", Nomina("NE3", "NE3" + u), false)));
            Assert.Equal(EstadoRespuesta.Error, r.Estado);
        }

        [Fact]
        public void ResolucionesYCorreosDeLoRecibido()
        {
            // Sends a document, then queries the resolution by tax id and software id, then
            // downloads mails.
            Motor.Regla("dian-consultas",
                Paso("uno", "dian-enviar-uno", "<ruta-archivo>{{{archivo}}}</ruta-archivo>") +
                Paso("resolucion", "dian-consultar-resolucion", "<nit>900373115</nit><swid>sw-belterel</swid>") +
                Paso("correos", "dian-descargar-correos", ""));
            string u = Unico();
            var r = Motor.Ejecutar("dian-consultas", Comun("archivo", Archivo(u + "/c1.xml", Factura("C1", "c1" + u))));
            Assert.True(EstadoRespuesta.Completada == r.Estado, r.Errores);
            var c = Motor.Ultima(r).Campos;
            // The resolution reply repeats the authorization number and prefix from the invoice's
            // InvoiceControl.
            Assert.Contains("\"ResolutionNumber\":\"18760000001\"", c["resolucion"].ToString());
            Assert.Contains("\"Prefix\":\"SETP\"", c["resolucion"].ToString());
            // By the end doc-dian holds bytes from the mail download, decoded here as UTF-8; they
            // include the supplier's tax id, name and mail joined by commas.
            Assert.Contains("900373115,Belterel SAS,fe@belterel.co", Encoding.UTF8.GetString((byte[])c["doc-dian"]));

            // Without swid the query fails, naming the missing parameter.
            Motor.Regla("dian-resolucion-sin-swid", Paso("resolucion", "dian-consultar-resolucion", "<nit>900373115</nit>"));
            Assert.Contains("Falta el parámetro swid", Motor.Ejecutar("dian-resolucion-sin-swid", Comun()).Errores);
        }
    }
}
