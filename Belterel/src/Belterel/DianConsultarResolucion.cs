/*
 * Fetches the numbering resolutions for a nit through mesdian.Envio.ConsultarResoluciones,
 * authenticating with a certificate file and its password. The whole result is serialized as JSON
 * into one response field. Any failure, including a missing required setting, is logged and
 * reported on the response with Estado Error instead of being rethrown.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace Belterel
{
    internal class DianConsultarResolucion : IObrero
    {
        #region IObrero implementation 

        private ILog log;

        public string Nombre { get { return "dian-consultar-resolucion"; } }

        public string Descripcion { get { return "Consulta las resoluciones de facturacion en el WS de la DIAN"; } }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta r = new Documento(solicitud);
            try
            {
                string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string rutaCertificado = Parametro(true, tarea, "ruta-certificado", "");
                string claveCertificado = Parametro(true, tarea, "clave-certificado", "");
                string nit = Parametro(true, tarea, "nit", "");
                string swid = Parametro(true, tarea, "swid", "");
                string campoSalida = Parametro(false, tarea, "campo-salida", "resolucion");

                X509Certificate2 dianCert = new X509Certificate2(rutaCertificado, claveCertificado);
                // The same nit value fills two arguments of the query.
                mesdian.vpfe.NumberRangeResponseList res = mesdian.Envio.ConsultarResoluciones(url, dianCert, nit, nit, swid);

                var jsonSerialiser = new JavaScriptSerializer();
                var resultadoJSON = jsonSerialiser.Serialize(res);

                r.Campos[campoSalida] = resultadoJSON;
                r.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("CONSULTAR RES", ex, "");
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
            // The certificate password is masked in the debug log, while every other setting is
            // logged as rendered.
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : p);
            return p;
        }

        #endregion
    }
}
