/*
 * Sends a document to a DIAN test set with EnviarPrueba, sleeps for a fixed time, then asks for
 * the submission's status by its ZipKey and maps the first status onto the response. The status
 * query happens exactly once, so a status not yet available after the wait leaves the task in
 * Error. Both certificate settings and testid are required. ErrorEnvio keeps its Errores() text
 * and ZipKey, while other exceptions fill only the error field.
 */
using MailKit.Net.Smtp;
using mesdian;
using mesdian.vpfe;
using vpfe = mesdian.vpfe;
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;

namespace Belterel
{
    class DianEnviarPrueba : IObrero
    {
        private ILog log;
        public string Nombre { get => "dian-enviar-prueba"; }

        public string Descripcion { get => "Envia Sincronicamente un documento electrónico al Servicio de Habilitacion de la DIAN"; }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            try
            {


                string rutaarchivo = Parametro(true, tarea, "ruta-archivo");
                string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string rutacert = Parametro(true, tarea, "ruta-certificado");
                string passcert = Parametro(true, tarea, "clave-certificado");
                string testid = Parametro(true, tarea, "testid");
                string campo = Parametro(false, tarea, "campo-salida", "respuesta");
                string campodoc = Parametro(false, tarea, "campo-doc", "doc-dian");
                // Milliseconds to wait between the upload and the status query.
                string tiempoespera = Parametro(false, tarea, "tiempo-espera", "2000");

                vpfe.DianResponse respuestaDian = null;
                X509Certificate2 cert = new X509Certificate2(rutacert, passcert);
                log.Info("PRUEBAS", "Enviando "+rutaarchivo);
                UploadDocumentResponse respupl = Envio.EnviarPrueba(url,cert , rutaarchivo,  testid);
                int espera = 2000;
                // int.TryParse writes 0 to espera when parsing fails, so the reset restores 2000.
                // For example, "500" waits half a second and "abc" waits two seconds.
                if (!int.TryParse(tiempoespera, out espera)) espera = 2000;
                Thread.Sleep(espera);
                log.Info("PRUEBAS", "Solicitando respuesta "+respupl.ZipKey);
                // Only the first entry of the returned status array is used.
                vpfe.DianResponse[] statuses = Envio.ConsultarEstado(url, cert, respupl.ZipKey);
                if (statuses != null && statuses.Length > 0)
                {
                    log.Info("PRUEBAS", "Respuesta recibida");
                    respuestaDian = statuses[0];
                }
                else
                {
                    // With no status, respuestaDian stays null, so the block below is skipped and
                    // no zipkey or message fields are written.
                    log.Info("PRUEBAS", "Respuesta vacía");
                    result.ReportarError(Nombre, "La DIAN no devolvió el estado del envío " + respupl.ZipKey);
                    result.Estado = EstadoRespuesta.Error;
                }
                if (respuestaDian != null)
                {
                    result.Campos["zipkey"] = respuestaDian.XmlDocumentKey;
                    result.Campos[campo] = respuestaDian.StatusMessage;
                    if (respuestaDian.XmlBase64Bytes != null)
                        result.Campos[campodoc] = System.Text.Encoding.UTF8.GetString(respuestaDian.XmlBase64Bytes);
                    // error-dian is written only when the response is invalid and carries
                    // messages. The final state follows IsValid alone.
                    if (!respuestaDian.IsValid && respuestaDian.ErrorMessage != null)
                    {
                        result.Campos["error-dian"] = respuestaDian.ErrorMessage;
                        result.ReportarError(Nombre, string.Join(Environment.NewLine, respuestaDian.ErrorMessage));
                    }
                    result.Estado = respuestaDian.IsValid ? EstadoRespuesta.Completada : EstadoRespuesta.Error;
                }
            }
            catch (mesdian.ErrorEnvio e)
            {

                log.Error("ENVIAR DIAN", e);
                result.Campos["error-dian"] = e.Errores();
                result.Campos["zipkey"] = e.ZipKey;
                result.ReportarError(Nombre, e.Errores());
                result.Estado = EstadoRespuesta.Error;
            }
            catch (Exception e)
            {
                log.Error("ENVIAR DIAN", e);
                result.ReportarError(Nombre, e.Message);
                result.Campos["error"] = e.Message;
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }


        /// <summary>
        /// Blank required settings throw, and blank optional ones take their default. Values are
        /// expanded with the request fields, and the certificate password is masked in the log.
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
