/*
 * Sends a document file through mesdian.Envio and turns the validation reply into response fields.
 * Without testid the file is sent synchronously; with testid it is uploaded as a test, the code
 * waits, then asks for the status by the returned zip key and uses the first reply. A valid reply
 * completes the step, while an invalid one reports its messages under the step's name and sets
 * Estado Error. Either way the document key, status message and returned XML are stored.
 * Exceptions are reported on the response, not rethrown.
 */
using System;

namespace Belterel
{
    internal class DianEnviarSinc : IObrero
    {
        #region IObrero implementation 

        private ILog log;

        public string Nombre { get { return "dian-enviar-sinc"; } }

        public string Descripcion { get { return "Envia un documento electrónico al Servicio de Validacion previa de la DIAN y espera la respuesta"; } }


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                string rutaArchivo = Parametro(true, tarea, "ruta-archivo", "");
                string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string rutaCertificado = Parametro(true, tarea, "ruta-certificado", "");
                string claveCertificado = Parametro(true, tarea, "clave-certificado", "");
                string testId = Parametro(false, tarea, "testid", "");
                string campoSalida = Parametro(false, tarea, "campo-salida", "msg-dian");
                string campoDoc = Parametro(false, tarea, "campo-doc", "doc-dian");
                // The wait in milliseconds between the test upload and the status query.
                string espera = Parametro(false, tarea, "tiempo-espera", "2000");

                System.Security.Cryptography.X509Certificates.X509Certificate2 dianCert = new System.Security.Cryptography.X509Certificates.X509Certificate2(rutaCertificado, claveCertificado);

                mesdian.vpfe.DianResponse rsp = null;
                if (testId == "")
                {
                    log.Info("PRODUCCION", "Enviando " + rutaArchivo);
                    rsp = mesdian.Envio.EnviarSincrono(url, dianCert, rutaArchivo);
                }
                else
                {
                    log.Info("PRUEBAS", "Enviando " + rutaArchivo);

                    mesdian.vpfe.UploadDocumentResponse res = mesdian.Envio.EnviarPrueba(url, dianCert, rutaArchivo, testId);
                    int msespera = 2000;
                    // TryParse sets msespera to 0 when it fails, so the default is restored, and
                    // "abc" gives 2000. A parsed -1 makes Thread.Sleep wait with no limit, and
                    // other negative values throw.
                    if (!int.TryParse(espera, out msespera)) msespera = 2000;
                    System.Threading.Thread.Sleep(msespera);

                    log.Info("PRUEBAS", "Solicitando respuesta " + res.ZipKey);

                    mesdian.vpfe.DianResponse[] rta = mesdian.Envio.ConsultarEstado(url, dianCert, res.ZipKey);
                    // A null or empty status list leaves rsp null, so the result block below is
                    // skipped and the response carries only this error.
                    if (rta != null && rta.Length != 0)
                    {
                        log.Info("PRUEBAS", "Respuesta recibida");
                        rsp = rta[0];
                    }
                    else
                    {
                        log.Info("PRUEBAS", "Respuesta vacía");
                        r.ReportarError(Nombre, "La DIAN no devolvió el estado del envío " + res.ZipKey);
                        r.Estado = EstadoRespuesta.Error;
                    }
                }

                if (rsp != null)
                {
                    if (rsp.IsValid)
                    {
                        log.Info("RESPUESTA", "***** Documento Válido *****");
                        r.Estado = EstadoRespuesta.Completada;
                    }
                    else
                    {
                        log.Info("RESPUESTA", "Documento con errores!");
                        // ErrorMessage is a collection of strings: the raw collection goes to
                        // error-dian, and the lines joined by newlines go to the error report.
                        if (rsp.ErrorMessage != null)
                        {
                            log.Error("VALIDACION", string.Join(Environment.NewLine, rsp.ErrorMessage));
                            r.Campos["error-dian"] = rsp.ErrorMessage;
                            // Validation errors are attributed to the step's name, while the
                            // exceptions below are attributed to this worker's Nombre.
                            r.ReportarError(tarea.PasoOrigen.Nombre, string.Join(Environment.NewLine, rsp.ErrorMessage));
                        }
                        if (rsp.StatusDescription != null)
                        {
                            log.Error("VALIDACION", rsp.StatusDescription);
                            r.ReportarError(tarea.PasoOrigen.Nombre, rsp.StatusDescription);
                        }
                        r.Estado = EstadoRespuesta.Error;
                    }
                    log.Debug("RESPUESTA", "StatusMessage", rsp.StatusMessage);
                    log.Debug("RESPUESTA", "StatusDescription", rsp.StatusDescription);
                    // These fields are written for valid and invalid replies alike; zipkey and
                    // error-dian are fixed names, not settings.
                    r.Campos["zipkey"] = rsp.XmlDocumentKey;
                    r.Campos[campoSalida] = rsp.StatusMessage;
                    if (rsp.XmlBase64Bytes != null)
                        r.Campos[campoDoc] = System.Text.Encoding.UTF8.GetString(rsp.XmlBase64Bytes);
                }
            }
            catch (mesdian.ErrorEnvio ex)
            {
                log.Error("ENVIAR SINC", ex, ex.Errores());
                // Stores the send error's messages and zip key in the same fields that a reply
                // would fill.
                r.Campos["error-dian"] = ex.Errores();
                r.Campos["zipkey"] = ex.ZipKey;
                r.ReportarError(Nombre, ex.Errores());
                r.Estado = EstadoRespuesta.Error;
            }
            catch (Exception ex)
            {
                log.Error("ENVIAR SINC", ex, "");
                r.ReportarError(Nombre, ex.Message);
                r.Campos["error"] = ex.Message;
                r.Estado = EstadoRespuesta.Error;
            }
            return r;
        }

        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string p = tarea.Campos[parametro].ToString();
            if (p == "")
            {
                if (requerido)
                    throw new Exception("Falta el parámetro " + parametro);
                p = defecto;
            }
            p = Mustache.Aplicar(p, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : p);
            return p;
        }

        #endregion
    }
}
