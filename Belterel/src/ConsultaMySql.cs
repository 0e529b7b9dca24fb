/*
 * Runs a configured SQL statement against a MySQL-compatible server, and the other classes call
 * DIAN web service operations through mesdian.Envio using an X509 certificate. Each worker follows
 * the same path. AtenderTarea reads its settings through its own private Parametro, performs one
 * call, and writes output fields and an Estado onto a Documento built from the request. Each class
 * assigns its log field at the start of AtenderTarea, before any Parametro call. Parametro and the
 * row builders log through that field. Exceptions raised inside the try block of AtenderTarea are
 * caught, reported with ReportarError, and marked EstadoRespuesta.Error.
 */
using eFacturacionColombia_V2.Firma;
using MailKit.Net.Smtp;
using mesdian;
using MySql.Data.MySqlClient;
using MySql.Data.Types;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Belterel
{
    /// <summary>
    /// Consulta un módulo Mysql, Mariadb o cualquier otro compatible
    /// </summary>
    public class ConsultaMySql : IObrero
    {

        /// <summary>
        /// Set from the logger argument on every AtenderTarea call, so Parametro, ArmarRespuesta
        /// and ArmarNormalizado log to the logger of the task currently being served.
        /// </summary>
        private ILog log;
        public string Nombre { get => "mysql";  }

        public string Descripcion  { get => "Se conecta con una base de datos permitiendo hacer modificaciones.";   }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            log.Debug(Nombre, "SOLICITUD", solicitud.ToString());
            try
            {

                // Every setting here is optional. seleccion defaults to "si" (read rows),
                // normalizar defaults to "no", campo-salida defaults to "registro", and cs, sql
                // and archivo-consulta fall back to an empty string.
                string campoparametros = Parametro(false, tarea, "campo-parametros");
                  string cs = Parametro(false, tarea, "cs");
                  string sql = Parametro(false, tarea, "sql");
                  string archivoconsulta = Parametro(false, tarea, "archivo-consulta");
                  string seleccion= Parametro(false, tarea, "seleccion", "si");
                  string normalizado = Parametro(false, tarea, "normalizar", "no");
                  string camposalida = Parametro(false, tarea, "campo-salida", "registro");

                object parametros;
                List<object> valores = new List<object>();
                // The data given to the query-file template is the single request field named by
                // campo-parametros, or the whole request field dictionary when that setting is
                // blank.
                if (campoparametros != "")
                    parametros = solicitud.Campos[campoparametros];
                else
                    parametros = solicitud.Campos.Diccionario;

                string consulta;
                // A non-blank archivo-consulta takes priority over sql. Only the file text is
                // filled from parametros. Inline sql is filled from the task's own request fields,
                // so campo-parametros only affects the file path.
                if (archivoconsulta != "")
                    consulta = Mustache.AplicarSql(System.IO.File.ReadAllText(archivoconsulta), parametros, "@p{0}", valores);
                else
                    consulta = Mustache.AplicarSql(sql, tarea.Solicitud.Campos.Diccionario, "@p{0}", valores);

                log.Debug("SQL", "SQL", consulta);
                // The using block closes the connection whether the statement finishes or throws,
                // before the outer catch records the error.
                using (MySqlConnection conn = new MySqlConnection(cs))
                {
                    conn.Open();
                    MySqlCommand cmd = new MySqlCommand(consulta, conn);
                    // Binds the collected values, in list order, to the names produced by the
                    // "@p{0}" pattern. For example, if valores holds 5 and "abc", the command gets
                    // @p0 = 5 and @p1 = "abc".
                    for (int i = 0; i < valores.Count; i++) cmd.Parameters.AddWithValue("@p" + i, valores[i]);
                    // seleccion is compared case-sensitively, so only exactly "si" reads rows. Any
                    // other value, including "Si", goes through ExecuteNonQuery and returns no
                    // rows. normalizar is lowercased before its comparison.
                    if (seleccion == "si")
                    {
                        MySqlDataReader dr = cmd.ExecuteReader();

                        if (normalizado.ToLower() == "si")
                            ArmarNormalizado(result, solicitud, dr, camposalida);
                        else
                         ArmarRespuesta(result, solicitud, dr);
                    }
                    else
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                log.Debug("RESULTADO", "Ejecucion Comando OLEDB", result.Campos.Serializar());
                result.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                // The message is stored in the "error" field and reported under the name of the
                // step the task came from (tarea.PasoOrigen), not under this worker's Nombre.
                result.Campos["error"] = e.Message;
                result.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                log.Error(Nombre, e);
                result.Estado = EstadoRespuesta.Error;
            }
            // When exactly one row was annexed, that row's document is returned in place of the
            // container, so the caller gets its columns as top-level fields. For example, one row
            // with columns id and nombre yields a document with fields id and nombre. Zero rows,
            // several rows, normalized output and non-queries return the container.
            if (result.Anexos.Count == 1)
                return (IRespuesta)result.Anexos[0];

            return result;
        }


        /// <summary>
        /// Walks the forward-only reader once. For each row it creates a new Documento from the
        /// same request, copies every column into its fields by column name, marks it Completada
        /// and annexes it to result. An empty result set annexes nothing.
        /// </summary>
        private void ArmarRespuesta(IRespuesta result, ISolicitud solicitud, MySqlDataReader dr)
        {
            while (dr.Read())
            {
                Dictionary<string, object> caso = new Dictionary<string, object>();
                log.Info(Nombre, "Obteniendo registro");
                IRespuesta reg = new Documento(solicitud);
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    string col = dr.GetName(i);
                    reg.Campos[col] = dr.GetValue(i);
                }
                reg.Estado = EstadoRespuesta.Completada;
                result.AnexarRespuesta(reg);
            }
        }

        /// <summary>
        /// Puts the list into result under camposalida before reading, so a query with no rows
        /// still leaves an empty list there. Each row becomes a dictionary from column name to
        /// value. Dictionary.Add throws ArgumentException if two columns share a name, and
        /// AtenderTarea turns that into an Error response.
        /// </summary>
        private void ArmarNormalizado(IRespuesta result, ISolicitud solicitud, MySqlDataReader dr, string camposalida)
        {
            List<Dictionary<string, object>> lista = new List<Dictionary<string, object>>();
            result.Campos[camposalida] = lista;
            while (dr.Read())
            {
                Dictionary<string, object> caso = new Dictionary<string, object>();
                log.Info(Nombre, "Obteniendo registro");
                IRespuesta reg = new Documento(solicitud);
                for (int i = 0; i < dr.FieldCount;i++)
                {
                    string col = dr.GetName(i);
                    caso.Add(col, dr.GetValue(i));
                }
                reg.Estado = EstadoRespuesta.Completada;
                lista.Add(caso);
            }
        }

        /// <summary>
        /// Reads a task setting as text. A blank value is replaced by defecto, or throws "Falta el
        /// parámetro ..." when requerido is true. Every call in this class passes false, so blank
        /// settings always fall back to their defaults.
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
            // The sql text is left unexpanded so its placeholders reach Mustache.AplicarSql, which
            // builds the value list bound to the command. Every other setting, including cs and
            // the file path, is expanded with the request fields here.
            if (parametro != "sql") result = Mustache.Aplicar(result, tarea.Solicitud.Campos.Diccionario);
            // The connection string is written to the log as asterisks rather than its value.
            log.Debug(Nombre, parametro, parametro == "cs" ? "****" : result);

            return result;
        }


    }

    /// <summary>
    /// Calls mesdian.Envio.DescargarCorreos with a certificate loaded from ruta-certificado and
    /// clave-certificado, both of which are required. The response's CsvBase64Bytes is stored
    /// unchanged under campo-salida, which defaults to "doc-dian".
    /// </summary>
    class DianDescargarCorreos : IObrero
    {
        private ILog log;
        public string Nombre { get => "dian-descargar-correos"; }

        public string Descripcion { get => "Descarga La lista de correos registrados en la DIAN"; }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            try
            {

                string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string rutacert = Parametro(true, tarea, "ruta-certificado");
                string passcert = Parametro(true, tarea, "clave-certificado");
                string campodoc = Parametro(false, tarea, "campo-salida", "doc-dian");
                string tiempoespera = Parametro(false, tarea, "tiempo-espera", "2000");

                X509Certificate2 cert = new X509Certificate2(rutacert, passcert);
                log.Info("Descargando", "");
                mesdian.vpfe.ExchangeEmailResponse respuesta = mesdian.Envio.DescargarCorreos(url, cert);

                // A null response becomes an Error, with "Respuesta vacía" written both to the
                // error field and to the report.
                if (respuesta != null)
                {
                    log.Debug("RESPUESTA", "Message", respuesta.Message);
                    result.Campos[campodoc] = respuesta.CsvBase64Bytes;
                    result.Estado = EstadoRespuesta.Completada;
                }
                else
                {
                    result.Campos["error"] = "Respuesta vacía";
                    result.ReportarError(Nombre, "Respuesta vacía");
                    result.Estado = EstadoRespuesta.Error;
                }
            }
            catch (Exception e)
            {
                log.Error("DESCARGAR", e);
                result.ReportarError(Nombre, e.Message);
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }



        /// <summary>
        /// Same contract as the other Parametro methods, but every value is expanded with Mustache,
        /// and clave-certificado is the value masked in the log.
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

    /// <summary>
    /// Downloads by trackid through DescargarEventos. The certificate comes from a file when
    /// ruta-certificado is given, otherwise from CertHelper.Find using id-certificado.
    /// </summary>
    class DianDescargarEventos : IObrero
    {
        private ILog log;
        public string Nombre { get => "dian-descargar-eventos"; }

        public string Descripcion { get => "Descarga un lote de eventos asociados a un documento electrónico"; }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta result = new Documento(solicitud);
            try
            {

                string url = Parametro(false, tarea, "url", "https://vpfe-hab.dian.gov.co/WcfDianCustomerServices.svc");
                string idcert = Parametro(false, tarea, "id-certificado");
                // The file settings become required only when id-certificado is blank. For
                // example, with id-certificado blank and no ruta-certificado, Parametro throws
                // "Falta el parámetro ruta-certificado". With an id given, both file settings may
                // be blank.
                bool requeridorc = idcert == "";
                string rutacert = Parametro(requeridorc, tarea, "ruta-certificado");
                string passcert = Parametro(requeridorc, tarea, "clave-certificado");
                string trackid = Parametro(true, tarea, "trackid");
                string campodoc = Parametro(false, tarea, "campo-salida", "doc-dian");
                string tiempoespera = Parametro(false, tarea, "tiempo-espera", "2000");

                X509Certificate2 cert = null;
                // A non-blank path takes priority over id-certificado even when both are set.
                if (rutacert != "")
                    cert = new X509Certificate2(rutacert, passcert);
                else
                    cert = CertHelper.Find(idcert);

                // A failed lookup becomes an exception naming both the path and the id, which the
                // catch below reports as Error.
                if (cert == null)
                    throw new Exception("Certificado no encontrado " + rutacert + " " + idcert);
                log.Info("Descargando", trackid);
                mesdian.vpfe.DianResponse respuesta = mesdian.Envio.DescargarEventos(url, cert, trackid);

                if (respuesta != null)
                {
                    log.Debug("RESPUESTA", "Code", respuesta.StatusCode);
                    log.Debug("RESPUESTA", "StatusDescription", respuesta.StatusDescription);
                    // Only a valid response stores XmlBase64Bytes, read as UTF-8 text, under
                    // campo-salida. An invalid response joins its ErrorMessage entries with
                    // newlines into the error field and the report.
                    if (respuesta.IsValid)
                    {
                        result.Estado = EstadoRespuesta.Completada;
                        result.Campos[campodoc] = System.Text.Encoding.UTF8.GetString(respuesta.XmlBase64Bytes);
                    }
                    else
                    {
                        result.Campos["error"] = string.Join("\n", respuesta.ErrorMessage);
                        result.ReportarError(Nombre, string.Join("\n", respuesta.ErrorMessage));
                        result.Estado = EstadoRespuesta.Error;
                    }
                }
                else
                {
                    result.Campos["error"] = "Respuesta vacía";
                    result.ReportarError(Nombre, "Respuesta vacía");
                    result.Estado = EstadoRespuesta.Error;
                }
            }
            catch (Exception e)
            {
                log.Error("DESCARGAR", e);
                result.ReportarError(Nombre, e.Message);
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }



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

    /// <summary>
    /// Sends the file at ruta-archivo with EnviarNomina, with both certificate settings required.
    /// zipkey and the status message are written in both outcomes. The returned XML is stored only
    /// when the response is valid and the bytes are present. ErrorMessage goes to both "error" and
    /// "error-dian" when the response is invalid.
    /// </summary>
    class DianEnviarNomina : IObrero
    {
        private ILog log;
        public string Nombre { get => "dian-enviar-nomina"; }

        public string Descripcion { get => "Envia Sincronicamente un documento de nómina electrónica al Servicio de Validacion previa de la DIAN"; }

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
                string campo = Parametro(false, tarea, "campo-salida", "respuesta");
                string campodoc = Parametro(false, tarea, "campo-doc", "doc-dian");

                X509Certificate2 cert = new X509Certificate2(rutacert, passcert);
                mesdian.vpfe.DianResponse respuesta = mesdian.Envio.EnviarNomina(url, cert, rutaarchivo);

                if (respuesta.IsValid)
                {
                    result.Campos["zipkey"] = respuesta.XmlDocumentKey;
                    result.Campos[campo] = respuesta.StatusMessage;
                    if (respuesta.XmlBase64Bytes != null)
                        result.Campos[campodoc] = System.Text.Encoding.UTF8.GetString(respuesta.XmlBase64Bytes);
                    result.Estado = EstadoRespuesta.Completada;
                }
                else
                {
                    result.Campos["zipkey"] = respuesta.XmlDocumentKey;
                    result.Campos[campo] = respuesta.StatusMessage;
                    result.Campos["error"] = respuesta.ErrorMessage;
                    result.Campos["error-dian"] = respuesta.ErrorMessage;

                    result.Estado = EstadoRespuesta.Error;
                }

            }
            catch (mesdian.ErrorEnvio e)
            {

                log.Error("ENVIAR NOMINA", e);
                result.Campos["error-dian"] = e.Errores();
                result.Campos["zipkey"] = e.ZipKey;
                result.ReportarError(Nombre, e.Errores());
                result.Estado = EstadoRespuesta.Error;
            }
            catch (Exception e)
            {
                log.Error("ENVIAR NOMINA", e);
                result.ReportarError(Nombre, e.Message);
                result.Campos["error"] = e.Message;
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }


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

    /// <summary>
    /// Same flow and output fields as DianEnviarNomina, except that the file is sent with
    /// EnviarEvento.
    /// </summary>
    class DianEnviarEvento : IObrero
    {
        private ILog log;
        public string Nombre { get => "dian-enviar-evento"; }

        public string Descripcion { get => "Envia Sincronicamente un evento al Servicio de Validacion previa de la DIAN"; }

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
                string campo = Parametro(false, tarea, "campo-salida", "respuesta");
                string campodoc = Parametro(false, tarea, "campo-doc", "doc-dian");

                X509Certificate2 cert = new X509Certificate2(rutacert, passcert);
                mesdian.vpfe.DianResponse respuesta = mesdian.Envio.EnviarEvento(url, cert, rutaarchivo);

                if (respuesta.IsValid)
                {
                    result.Campos["zipkey"] = respuesta.XmlDocumentKey;
                    result.Campos[campo] = respuesta.StatusMessage;
                    if (respuesta.XmlBase64Bytes != null)
                        result.Campos[campodoc] = System.Text.Encoding.UTF8.GetString(respuesta.XmlBase64Bytes);
                    result.Estado = EstadoRespuesta.Completada;
                }
                else
                {
                    result.Campos["zipkey"] = respuesta.XmlDocumentKey;
                    result.Campos[campo] = respuesta.StatusMessage;
                    result.Campos["error"] = respuesta.ErrorMessage;
                    result.Campos["error-dian"] = respuesta.ErrorMessage;

                    result.Estado = EstadoRespuesta.Error;
                }

            }
            catch (mesdian.ErrorEnvio e)
            {

                log.Error("ENVIAR NOMINA", e);
                result.Campos["error-dian"] = e.Errores();
                result.Campos["zipkey"] = e.ZipKey;
                result.ReportarError(Nombre, e.Errores());
                result.Estado = EstadoRespuesta.Error;
            }
            catch (Exception e)
            {
                log.Error("ENVIAR NOMINA", e);
                result.ReportarError(Nombre, e.Message);
                result.Campos["error"] = e.Message;
                result.Estado = EstadoRespuesta.Error;
            }
            return result;
        }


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
