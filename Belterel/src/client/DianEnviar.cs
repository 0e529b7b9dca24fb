/*
 * Uploads a file to a remote validation service using a certificate loaded from a file and
 * password, and returns the ZipKey from the reply. AtenderTarea reads its settings through
 * Parametro and then picks one of three mesdian.Envio calls. A mesdian.ErrorEnvio is reported with
 * its own error text, which is also stored in "error-dian"; any other exception is reported by
 * message.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Belterel
{
    class DianEnviar : IObrero
    {
        ILog log;
        public string Nombre => "dian-enviar";
        public string Descripcion => "Envia un documento electrónico al Servicio de Validacion previa de la DIAN";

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
                string campoSalida = Parametro(false, tarea, "campo-salida", "zipkey");
                string campoDoc = Parametro(false, tarea, "campo-doc", "doc-dian");
                string lote = Parametro(false, tarea, "lote", "no");
                // Aqui enviar archivo
                X509Certificate2 certificado = new X509Certificate2(rutaCertificado, claveCertificado);
                mesdian.vpfe.UploadDocumentResponse re;
                // lote is compared after ToLower, so "Si" or "SI" also sends a batch. In batch
                // mode testid is ignored.
                if (lote.ToLower()=="si")
                {
                    re = mesdian.Envio.EnviarLote(urlEnvio, certificado, rutaArchivo);
                }
                else
                {
                    // An empty testid sends a normal upload; any other value sends a test upload
                    // carrying that id.
                    if (testId == "")
                        re = mesdian.Envio.Enviar(urlEnvio, certificado, rutaArchivo);
                    else
                        re = mesdian.Envio.EnviarPrueba(urlEnvio, certificado, rutaArchivo, testId);
                }
                // The key is stored under campo-salida, which defaults to "zipkey".
                resp.Campos[campoSalida] = re.ZipKey;

                resp.Estado = EstadoRespuesta.Completada;
            }
            catch (mesdian.ErrorEnvio ee)
            {
                log.Error("ENVIAR PRUEBA", ee, "");
                resp.Campos["error-dian"] = ee.Errores();
                resp.ReportarError(Nombre, ee.Errores());
                resp.Estado = EstadoRespuesta.Error;
            }
            catch (System.Exception exc)
            {
                log.Error("ENVIAR PRUEBA", exc, "");
                resp.ReportarError(Nombre, exc.Message);
                resp.Estado = EstadoRespuesta.Error;
            }

            return resp;
        }


        /// <summary>
        /// The empty check runs before Mustache.Aplicar. clave-certificado is masked in the debug
        /// log.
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
            valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "clave-certificado" ? "****" : valor);
            return valor;
        }
    }
}
