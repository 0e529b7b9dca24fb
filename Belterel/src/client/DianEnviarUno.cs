/*
 * Sends one file synchronously to the validation service and copies the reply into the response.
 * After loading the certificate from a file, it calls mesdian.Envio.EnviarSincrono and branches on
 * IsValid. Both branches store the document key under the fixed field "zipkey" and the status
 * message under campo-salida. Only the valid branch sets Completada, and a thrown ErrorEnvio or
 * other exception also ends in the Error state.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Belterel
{
    class DianEnviarUno : IObrero
    {
        ILog log;
        public string Nombre => "dian-enviar-uno";
        public string Descripcion => "Envia Sincronicamente un documento electrónico al Servicio de Validacion previa de la DIAN";

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resp = new Documento(solicitud);
            try
            {
                string rutaArchivo = Parametro(true, tarea, "ruta-archivo");
                string urlEnvio = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string rutaCertificado = Parametro(true, tarea, "ruta-certificado");
                string claveCertificado = Parametro(true, tarea, "clave-certificado");
                string testId = Parametro(false, tarea, "testid", "");
                string campoRespuesta = Parametro(false, tarea, "campo-salida", "respuesta");
                string campoDoc = Parametro(false, tarea, "campo-doc", "doc-dian");

                // Aqui enviar archivo
                X509Certificate2 certificado = new X509Certificate2(rutaCertificado, claveCertificado);

                mesdian.vpfe.DianResponse response = mesdian.Envio.EnviarSincrono(urlEnvio, certificado, rutaArchivo);

                // If document bytes come back, they are stored as UTF-8 text under campo-doc,
                // which defaults to "doc-dian".
                if (response.IsValid)
                {
                    resp.Campos["zipkey"] = response.XmlDocumentKey;
                    resp.Campos[campoRespuesta] = response.StatusMessage;
                    if (response.XmlBase64Bytes!=null)
                        resp.Campos[campoDoc] = Encoding.UTF8.GetString(response.XmlBase64Bytes);

                    resp.Estado = EstadoRespuesta.Completada;
                }
                else
                {
                    // On rejection, ErrorMessage is written to both "error" and "error-dian".
                    // ReportarError is not called in this branch, unlike in the catch blocks.
                    resp.Campos["zipkey"] = response.XmlDocumentKey;
                    resp.Campos[campoRespuesta] = response.StatusMessage;
                    resp.Campos["error"] = response.ErrorMessage;
                    resp.Campos["error-dian"] = response.ErrorMessage;
                    resp.Estado = EstadoRespuesta.Error;
                }

            }
            catch (mesdian.ErrorEnvio ee)
            {
                log.Error("ENVIAR DIAN", ee, "");
                resp.Campos["error-dian"] = ee.Errores();
                // The key is copied even on a send error, so the response still carries it.
                resp.Campos["zipkey"] = ee.ZipKey;
               resp.ReportarError(Nombre, ee.Errores());
                resp.Estado = EstadoRespuesta.Error;
            }
            catch (System.Exception exc)
            {
                log.Error("ENVIAR DIAN", exc, "");
                resp.ReportarError(Nombre, exc.Message);
                // The general catch is the only place that fills "error" from an exception
                // message.
                resp.Campos["error"] = exc.Message;
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }


        /// <summary>
        /// Empty required fields throw before templating, and the certificate password is masked in
        /// the debug log.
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
