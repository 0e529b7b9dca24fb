/*
 * Signs an XML file with a certificate and returns the signed bytes. AtenderTarea gets the
 * certificate either from a file and password or through CertHelper.Find with an id. It builds a
 * FirmaElectronica in the Proveedor role and calls the signing method that matches tipo, passing
 * the current local time as the issue date. Unlike DianCude and the sending workers, a failure is
 * logged and rethrown rather than turned into an Error response.
 */
using eFacturacionColombia_V2.Firma;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Belterel
{
    class DianFirma : IObrero
    {
        ILog log;
        public string Nombre => "dian-firma";
        public string Descripcion => "Firma un documento electrónico para enviar a la DIAN";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                string tipo = Parametro(false, tarea, "tipo", "factura");
                string IdCertificado = Parametro(false, tarea, "id-certificado", "");
                // When id-certificado is empty, ruta-certificado and clave-certificado become
                // required; with an id they are optional.
                bool IdVacio = IdCertificado == "";
                string rutaCertificado = Parametro(IdVacio, tarea, "ruta-certificado", "");
                string claveCertificado = Parametro(IdVacio, tarea, "clave-certificado", "");
                string rutaArchivo = Parametro(true, tarea, "ruta-archivo");
                string campoSalida = Parametro(false, tarea, "campo-salida", "contenido");
                X509Certificate2 certificado;
                // A certificate path wins over an id when both are set. A null certificate becomes
                // an exception naming both values.
                if (rutaCertificado != "")
                    certificado = new X509Certificate2(rutaCertificado, claveCertificado);
                else
                    certificado = CertHelper.Find(IdCertificado);
                if (certificado == null)
                    throw new Exception("Certificado no encontrado "+rutaCertificado+" "+IdCertificado);

                log.Info(Nombre, "Creando firma");
                FirmaElectronica firma = new FirmaElectronica()
                {
                    RolFirmante = RolFirmante.Proveedor,
                    Certificado = certificado,
                };

                // The issue time comes from the machine clock in local time at the moment of
                // signing.
                DateTime fechaExpedicion = DateTime.Now;
                FileInfo archivoFacturaXml = new FileInfo(rutaArchivo);

                log.Info(Nombre, "Firmando");
                byte[] archivoFirmado;
                // tipo is matched after ToLower. Any unlisted value, including the default
                // "factura", signs as an invoice. The last argument differs between cases and is
                // passed through as written.
                switch (tipo.ToLower())
                {
                    case "nc":
                        archivoFirmado = firma.FirmarNotaCredito(archivoFacturaXml, fechaExpedicion, 2);
                        break;
                    case "nd":
                        archivoFirmado = firma.FirmarNotaDebito(archivoFacturaXml, fechaExpedicion, 2);
                        break;
                    case "evento":
                        archivoFirmado = firma.FirmarEvento(archivoFacturaXml, fechaExpedicion, 2);
                        break;
                    case "ds":
                        archivoFirmado = firma.FirmarDocumentoSoporte(archivoFacturaXml, fechaExpedicion, 2);
                        break;
                    case "ne":
                        archivoFirmado = firma.FirmarNominaIndividual(archivoFacturaXml, fechaExpedicion, 1);
                        break;
                    case "na":
                        archivoFirmado = firma.FirmarAjusteNominaIndividual(archivoFacturaXml, fechaExpedicion, 1);
                        break;
                    case "ad":
                        archivoFirmado = firma.FirmarContenedor(archivoFacturaXml, fechaExpedicion, 1);
                        break;
                    default:
                        archivoFirmado = firma.FirmarFactura(archivoFacturaXml, fechaExpedicion, 2);
                        break;
                }
                // The signed content is stored as a byte array, not as text.
                resp.Campos[campoSalida] = archivoFirmado;
                log.Info(Nombre, "Firmado");
                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception exc)
            {
                log.Error("firma", exc, "");
                // The caller receives the exception itself, not a response with Error state.
                throw exc;
            }
            return resp;
        }


        /// <summary>
        /// The value is read as text, checked for emptiness, defaulted, then passed through
        /// Mustache.Aplicar. clave-certificado is masked in the debug log.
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
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : valor);
            return valor;
        }
    }
}
