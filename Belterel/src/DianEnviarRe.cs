/*
 * Sends a signed document to the DIAN, either to production or to a test set, and turns the
 * outcome into response fields. AtenderTarea calls EnviarReal when testid is blank and
 * EnviarPrueba otherwise. EnviarReal retries timeouts and gathers transport failures into an
 * ErrorContingencia. When the DIAN answers that the document was already processed, EnviarReal
 * falls back to BuscarEnvioAnterior. Each failure kind reaches its own catch in AtenderTarea:
 * ErrorEnvio fills error-dian and zipkey, ErrorContingencia sets the contingencia flag, and
 * anything else is only reported.
 */
using MailKit.Net.Smtp;
using mesdian;
using mesdian.vpfe;
using vpfe = mesdian.vpfe;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Threading;

namespace Belterel
{
    /// <summary>
    /// Exception that accumulates failed send attempts, each keyed by the local time it was
    /// recorded. Message lists them all, and InnerException points at the most recently registered
    /// one.
    /// </summary>
    public class ErrorContingencia : Exception
    {
        Dictionary<DateTime,Exception> exceptions = new Dictionary<DateTime, Exception>();

        public void RegistrarFallo(Exception e)
        {
            exceptions.Add(DateTime.Now,e);
            SetInnerException(e);
        }

        private void SetInnerException(Exception exception)
        {
            // Exception has no public setter for InnerException, so the private _innerException
            // field of System.Exception is written through reflection.
            typeof(Exception).GetField("_innerException",System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(this, exception);
        }

        /// <summary>
        /// Example: after three timeouts, the first line says three attempts were made, followed by
        /// one line per failure in the form "[time] message".
        /// </summary>
        public override string Message
        {
            get
            {

                StringBuilder str = new StringBuilder();
                str.AppendLine("Fallo al enviar el documento. Se realizaron " + exceptions.Count.ToString() + " intentos.");
                foreach (DateTime dt in exceptions.Keys)
                {
                    Exception e = exceptions[dt];
                    str.AppendLine("[" + dt.ToString() + "] " + e.Message);
                }
                return str.ToString();
            }
        }
    }

    class DianEnviarRe : IObrero
    {
        private ILog log;
        public string Nombre { get => "dian-enviar-re"; }

        public string Descripcion { get => "Envia un documento electrónico al Servicio de Validacion previa de la DIAN, espera la respuesta y descarga el acuse si estaba procesado anteriormente"; }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            try
            {


                string rutaarchivo = Parametro(true, tarea, "ruta-archivo");
                string url = Parametro(false, tarea, "url", "https://vpfe.dian.gov.co/WcfDianCustomerServices.svc");
                string idcert = Parametro(false, tarea,"id-certificado");
                bool requeridorc = idcert == "";
                string rutacert = Parametro(requeridorc, tarea, "ruta-certificado");
                string passcert = Parametro(requeridorc, tarea, "clave-certificado");
                // testid and uuid are optional. testid selects the test path, and uuid is used
                // only to look up an earlier submission when the DIAN reports the document as
                // already processed.
                string testid = Parametro(false, tarea, "testid");
                string uuid = Parametro(false, tarea, "uuid");
                string campo = Parametro(false, tarea, "campo-salida", "msg-dian");
                string campodoc = Parametro(false, tarea, "campo-doc", "doc-dian");
                string tiempoespera = Parametro(false, tarea, "tiempo-espera", "2000");

                X509Certificate2 cert = null;
                if (rutacert != "")
                    cert = new X509Certificate2(rutacert, passcert);
                else
                    cert = CertHelper.Find(idcert);
                if (cert == null)
                    throw new Exception("Certificado no encontrado " + rutacert + " " + idcert);
                
                vpfe.DianResponse respuestaDian = null;
                


                // A blank testid means a production send, and any other value means a test-set
                // send.
                if (testid == "")
                {
                    respuestaDian = EnviarReal(rutaarchivo, url, uuid, cert);
                }
                else
                {
                    respuestaDian = EnviarPrueba(rutaarchivo, url, testid, tiempoespera, cert);
                }


                
                // A null response comes only from the test path when no status was returned. In
                // that case no fields are written and Estado is not assigned here.
                if (respuestaDian != null)
                {
                    if (respuestaDian.IsValid)
                    {
                        log.Info("RESPUESTA", "***** Documento Válido *****");
                        result.Estado = EstadoRespuesta.Completada;
                    }
                    else
                    {
                        log.Info("RESPUESTA", "Documento con errores!");
                        // ErrorMessage and StatusDescription are each reported when non-null,
                        // under the name of the originating step rather than this worker's name.
                        if (respuestaDian.ErrorMessage != null)
                        {
                            log.Error("VALIDACION",string.Join(Environment.NewLine, respuestaDian.ErrorMessage));
                            result.Campos["error-dian"] = respuestaDian.ErrorMessage;
                            result.ReportarError(tarea.PasoOrigen.Nombre, string.Join(Environment.NewLine, respuestaDian.ErrorMessage));
                        }
                        if (respuestaDian.StatusDescription != null)
                        {
                            log.Error("VALIDACION", respuestaDian.StatusDescription);
                            result.ReportarError(tarea.PasoOrigen.Nombre, respuestaDian.StatusDescription);
                        }
                        result.Estado = EstadoRespuesta.Error;
                    }
                    
                    log.Debug("RESPUESTA", "StatusMessage", respuestaDian.StatusMessage);
                    log.Debug("RESPUESTA", "StatusDescription", respuestaDian.StatusDescription);

                    // zipkey, the status message and the returned XML are written for both valid
                    // and invalid responses.
                    result.Campos["zipkey"] = respuestaDian.XmlDocumentKey;
                    result.Campos[campo] = respuestaDian.StatusMessage;
                    if (respuestaDian.XmlBase64Bytes != null)
                        result.Campos[campodoc] = System.Text.Encoding.UTF8.GetString(respuestaDian.XmlBase64Bytes);
                }




            }
            catch (mesdian.ErrorEnvio e)
            {

                log.Error("ENVIAR RE", e, e.Errores());
                result.Campos["error-dian"] = e.Errores();
                result.Campos["zipkey"] = e.ZipKey;
                result.ReportarError(Nombre, e.Errores());
                result.Estado = EstadoRespuesta.Error;
            }
            catch (ErrorContingencia e)
            {

                log.Error("INICIO CONTINGENCIA", e);
                result.ReportarError(Nombre, e.Message);
                // Flags the response so later steps can tell a transport failure apart from a
                // rejection by the DIAN.
                result.Campos["contingencia"] = true;
                result.Estado = EstadoRespuesta.Error;
            }
            catch (Exception e)
            {
                log.Error("ENVIAR RE", e);
                result.ReportarError(Nombre, e.Message);
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }

        /// <summary>
        /// Sends through EnviarSincrono and returns the DIAN response, or the earlier response when
        /// the document was already processed. Transport failures leave as ErrorContingencia. Other
        /// ErrorEnvio cases are rethrown.
        /// </summary>
        private vpfe.DianResponse EnviarReal(string rutaarchivo, string url, string uuid, X509Certificate2 cert)
        {
            vpfe.DianResponse respuestaDian = null;
            log.Info("PRODUCCION", "Enviando " + rutaarchivo);
            try
            {
                // System.ServiceModel.ProtocolException -> No hay conexión a internet.
                // System.ServiceModel.Security.MessageSecurityException -> Firma inválida, pasa cuando un XML se manda dos veces.
                // System.TimeoutException -> La DIAN tiene problemas.
                ErrorContingencia errores = new ErrorContingencia();
                // Trace: three timeouts in a row take reintentos from 3 to 2, 1 and 0, with a
                // 15-second sleep after each timeout including the last, so ErrorContingencia is
                // thrown after three attempts and 45 seconds of waiting.
                int reintentos = 3;
                while (reintentos > 0)
                {
                    try
                    {
                        respuestaDian = Envio.EnviarSincrono(url, cert, rutaarchivo);
                        // Setting reintentos to -1 both ends the loop and skips the throw check
                        // below.
                        reintentos = -1;
                    }
                    catch (System.TimeoutException ex)
                    {
                        reintentos--;
                        errores.RegistrarFallo(ex);
                        Thread.Sleep(15000);
                    }
                    catch (Exception ex) when (ex is System.ServiceModel.ServerTooBusyException || ex is System.ServiceModel.Security.MessageSecurityException || ex is System.ServiceModel.CommunicationException || ex is System.ServiceModel.ProtocolException)
                    {
                        errores.RegistrarFallo(ex);
                        reintentos = 0;
                    }
                    if (reintentos == 0)
                    {
                        // ErrorContingencia derives directly from Exception, not from ErrorEnvio,
                        // so it passes the catch below and reaches AtenderTarea.
                        throw errores;
                    }
                }

            }
            catch (mesdian.ErrorEnvio e)
            {
                log.Info("REINTENTO", "Fallo al enviar: " + e.Message);
                // A rejection because the document was already processed triggers a lookup of the
                // earlier result by uuid. Any other rejection is passed on to AtenderTarea.
                if (e.Message.Contains("Documento procesado anteriormente") || e.Message.Contains("Regla: 90"))
                {
                    // Busco el documento anterior indicado. Si no hay respuesta, devuelvo
                    // la excepción inicial de "Documento procesado anteriormente"
                    respuestaDian = BuscarEnvioAnterior(url, uuid, cert, e);

                }
                else
                {
                    log.Info("REINTENTO", "Documento rechazado");
                    throw e;
                }
            }
            return respuestaDian;
        }

        /// <summary>
        /// Queries ConsultarEstadoCufe with uuid and returns the first response. An empty answer
        /// throws the original error_anterior, so the caller sees the same ErrorEnvio as if no
        /// lookup had been tried.
        /// </summary>
        private vpfe.DianResponse BuscarEnvioAnterior(string url, string uuid, X509Certificate2 cert, ErrorEnvio error_anterior)
        {
            log.Info("REINTENTO", "Documento recibido anteriormente, buscando uuid " + uuid);
            vpfe.DianResponse respuestaDian;
            try
            {
                vpfe.DianResponse[] vpfes = Envio.ConsultarEstadoCufe(url, cert, uuid);
                if (vpfes != null && vpfes.Length > 0)
                {
                    log.Info("REINTENTO", "Respuesta previa recibida");
                    respuestaDian = vpfes[0];
                }
                else
                {
                    log.Info("REINTENTO", "Respuesta vacía");
                    // This throw is caught by the catch just below, which logs it and throws it
                    // again unchanged as the exception object.
                    throw error_anterior;
                }

            }
            catch (Exception secondException)
            {
                log.Error("REINTENTANDO", secondException, "ConsultarEstadoCufe falló");
                throw secondException;
            }

            return respuestaDian;
        }

        /// <summary>
        /// Test-set send: upload with testid, sleep, then query the status by ZipKey. Returns null
        /// when no status comes back.
        /// </summary>
        private vpfe.DianResponse EnviarPrueba(string rutaarchivo, string url, string testid, string tiempoespera, X509Certificate2 cert)
        {
            vpfe.DianResponse respuestaDian = null;
            log.Info("PRUEBAS", "Enviando " + rutaarchivo);
            UploadDocumentResponse respupl = Envio.EnviarPrueba(url, cert, rutaarchivo, testid);
            int espera = 2000;
            // int.TryParse leaves espera at 0 when tiempo-espera does not parse, so "abc" queries
            // immediately while "3000" waits three seconds.
            int.TryParse(tiempoespera, out espera);
            Thread.Sleep(espera);
            log.Info("PRUEBAS", "Solicitando respuesta " + respupl.ZipKey);
            vpfe.DianResponse[] statuses = Envio.ConsultarEstado(url, cert, respupl.ZipKey);
            if (statuses != null && statuses.Length > 0)
            {
                log.Info("PRUEBAS", "Respuesta recibida");
                respuestaDian = statuses[0];
            }
            else
            {
                log.Info("PRUEBAS", "Respuesta vacía");
            }

            return respuestaDian;
        }

        /// <summary>
        /// Blank required settings throw, and blank optional ones take their default. Every value
        /// is expanded with the request fields, and clave-certificado is logged as asterisks.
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
