/*
 * Downloads a document's XML through mesdian.Envio.DescargarXml for the given trackid and stores
 * it as text under campo-salida. AtenderTarea resolves settings through Parametro, takes the
 * certificate from a file or from CertHelper.Find by id, calls the service, and sets the response
 * state from the returned Code.
 */
using eFacturacionColombia_V2.Firma;
using MailKit.Net.Smtp;
using mesdian;
using mesdian.vpfe;
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;

namespace Belterel
{
    /// <summary>
    /// Obrero para interactuar con la Dian, descargar un documento enviado o recibido
    /// </summary>
   class DianDescargar : IObrero
   {
        private ILog log;
        public string Nombre { get => "dian-descargar"; }

        public string Descripcion { get => "Descarga un documento enviado o recibido dado el CUFE/CUDE/CUNE"; }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            try
            {

                // Defaults to the vpfe endpoint, unlike the download workers in ConsultaMySql.cs,
                // which default to vpfe-hab.
                string url = Parametro(false, tarea, "url", "https://vpfe.dian.gov.co/WcfDianCustomerServices.svc");
                string idcert = Parametro(false, tarea, "id-certificado");
                bool requeridorc = idcert == "";
                string rutacert = Parametro(requeridorc, tarea, "ruta-certificado");
                string passcert = Parametro(requeridorc, tarea, "clave-certificado");
                string trackid = Parametro(true, tarea, "trackid");
                string campodoc = Parametro(false, tarea, "campo-salida", "doc-dian");
                string tiempoespera = Parametro(false, tarea, "tiempo-espera", "2000");

                X509Certificate2 cert = null;
                if (rutacert != "")
                    cert = new X509Certificate2(rutacert, passcert);
                else
                    cert = CertHelper.Find(idcert);
                
                if (cert == null)
                    throw new Exception("Certificado no encontrado " + rutacert + " " + idcert);
                log.Info("Descargando", trackid);
                EventResponse respuesta = mesdian.Envio.DescargarXml(url, cert, trackid);
                
                if (respuesta != null)
                {
                    log.Debug("RESPUESTA", "Code", respuesta.Code);
                    log.Debug("RESPUESTA", "Message", respuesta.Message);
                    // Only Code "100" counts as success. XmlBytesBase64 is a Base64 string, so it
                    // is decoded to bytes and then read as UTF-8. For example, "PGE+PC9hPg=="
                    // becomes "<a></a>".
                    if (respuesta.Code=="100")
                    {
                        result.Campos[campodoc] = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(respuesta.XmlBytesBase64));
                        result.Estado = EstadoRespuesta.Completada;
                    }
                    else
                    {
                        result.Campos["error"] = respuesta.Message;
                        result.ReportarError(Nombre, respuesta.Message);
                        result.Estado = EstadoRespuesta.Error;
                    }
                }
                else
                {
                    // A null response is reported as "Respuesta vacía" in both the error field and
                    // the report.
                    result.Campos["error"] = "Respuesta vacía";
                    result.ReportarError(Nombre, "Respuesta vacía");
                    result.Estado = EstadoRespuesta.Error;
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged and reported; unlike the non-"100" path, no "error"
                // field is written.
                log.Error("DESCARGAR", e);
                result.ReportarError(Nombre, e.Message);
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }



        /// <summary>
        /// Blank required settings throw, and blank optional ones take their default. Every value
        /// is expanded with the request fields, and the certificate password is masked in the log.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string result = tarea.Campos[parametro].ToString();
            if (result == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                    result = defecto;
            }
            result = Mustache.Aplicar(result, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : result);

            return result;
        }
    }
}
