/*
 * Queries the status of a submission through mesdian.Envio with a client certificate loaded from a
 * file. The query goes by zipkey, by cufe, or by both, in which case the cufe result replaces the
 * zipkey one. Each response is serialized to JSON, and its XML bytes, when present, are decoded as
 * UTF-8 text. A single response is stored on the main response, while several become attached
 * child responses. Failures are not rethrown but reported on the returned response with Estado
 * Error.
 */
using System;
using System.Text;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Belterel
{
    internal class DianConsultarEnvio : IObrero
    {
        #region IObrero implementation 

        private ILog log;

        public string Nombre { get { return "dian-consultar-envio"; } }

        public string Descripcion { get { return "Consulta el Estado de un envio al Servicio de Validacion previa de la DIAN"; } }


        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string rutaCertificado = Parametro(true, tarea, "ruta-certificado", "");
                string claveCertificado = Parametro(true, tarea, "clave-certificado", "");
                string zipkey = Parametro(false, tarea, "zipkey", "");
                string cufe = Parametro(false, tarea, "cufe", "");
                string campoDoc = Parametro(false, tarea, "campo-doc", "doc-dian");
                string campoSalida = Parametro(false, tarea, "campo-salida", "estado-envio");

                // Loads the certificate and its key from the file at rutaCertificado, unlocked
                // with claveCertificado.
                X509Certificate2 dianCert = new X509Certificate2(rutaCertificado, claveCertificado);

                mesdian.vpfe.DianResponse[] dres = null;

                if (zipkey != "") {
                    dres = mesdian.Envio.ConsultarEstado(url, dianCert, zipkey);
                }

                // When both keys are set, this second query overwrites the first result.
                if (cufe != "")
                {
                    dres = mesdian.Envio.ConsultarEstadoCufe(url, dianCert, cufe);
                }
                // With neither key given, dres stays null; the exception is caught below and
                // reported on the response.
                if (dres == null) throw new Exception("Falta el parámetro zipkey o cufe");
                var jsonSerialiser = new JavaScriptSerializer();

                
                // With one response the whole one-element array is serialized, so campoSalida
                // holds a JSON array rather than an object.
                if(dres.Length == 1)
                {
                    var resultadoJSON = jsonSerialiser.Serialize(dres);
                    r.Campos[campoSalida] = resultadoJSON;
                    if (dres[0].XmlBase64Bytes != null)
                        r.Campos[campoDoc] = System.Text.Encoding.UTF8.GetString(dres[0].XmlBase64Bytes);
                }
                else
                {
                    // With zero or several responses, each child Documento gets one object's JSON
                    // and document; with zero the step completes with no children.
                    foreach (var dr in dres)
                    {
                        var resultado = jsonSerialiser.Serialize(dr);
                        IRespuesta rr = new Documento(solicitud);
                        rr.Campos[campoSalida] = resultado;
                        if (dr.XmlBase64Bytes != null)
                            rr.Campos[campoDoc] = System.Text.Encoding.UTF8.GetString(dr.XmlBase64Bytes);
                        r.AnexarRespuesta(rr);

                    }
                }

                r.Estado = EstadoRespuesta.Completada;
            }
            catch (mesdian.ErrorEnvio ex)
            {
                // Service errors carry their own message list through Errores(), and this catch
                // must come before the general one.
                log.Error("CONSULTAR ESTADO", ex, "");
                r.ReportarError(Nombre, ex.Errores());
                r.Estado = EstadoRespuesta.Error;
            }
            catch (Exception ex)
            {
                log.Error("CONSULTAR ESTADO", ex, "");
                r.ReportarError(Nombre, ex.Message);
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
            // Required settings that are missing throw here, inside AtenderTarea's try, and so end
            // up reported on the response; the certificate password is masked in the log.
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : p);
            return p;
        }

        #endregion
    }
}
