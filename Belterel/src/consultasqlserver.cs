/*
 * Runs SQL against SQL Server in one of three modes chosen by seleccion. AtenderTarea stores the
 * connection string in the cs field, which the three query methods read, so it has to run before
 * any of them. It then renders sql with Mustache.AplicarSql using "@p{0}" placeholders, collecting
 * their values as it goes. "NO" runs Ejecutar for statements without rows, "XML" runs ConsultaXml
 * for a statement returning XML, and any other value runs Consultar, which turns each row into a
 * child response. Only Consultar catches exceptions; failures in the other two modes, or while
 * reading parameters, propagate to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Xml;

namespace Belterel
{
    public class ConsultaSqlServer : IObrero
    {
        /// <summary>
        /// Connection string set by AtenderTarea and read by each query method instead of being
        /// passed as an argument.
        /// </summary>
        private string cs;
        private ILog log;

        public string Nombre => "sql-server";

        public string Descripcion => "Ejecuta una consulta SQL a un servidor MS SQL Server.";

        /// <summary>
        /// Reads rows into child responses. The container starts as Inoperante and becomes
        /// Completada once any row is read, so an empty result leaves it Inoperante. A single row
        /// is unwrapped and returned on its own. Errors set Error on the container, with the
        /// message in "error".
        /// </summary>
        public IRespuesta Consultar(ISolicitud solicitud, string sql, Paso paso, List<object> valores)
        {
            log.Info("CONSULTAR", "Procesando consulta de Seleccion");


            IRespuesta respuestas = new Documento(solicitud);
            string campoXml = paso.Campos["campo-xml"].ToString();

            try
            {
                using (SqlConnection conn = new SqlConnection(cs))
                {
                    conn.Open();
                    log.Debug(Nombre, "sql", sql);
                    using (SqlCommand comm = new SqlCommand(sql, conn))
                    {
                        // The names bound here must agree with the "@p{0}" format used in
                        // AtenderTarea: value index 0 is bound as @p0, index 1 as @p1, and so on.
                        for (int i = 0; i < valores.Count; i++) comm.Parameters.AddWithValue("@p" + i, valores[i]);
                        SqlDataReader dr = comm.ExecuteReader();
                        respuestas.Estado = EstadoRespuesta.Inoperante;
                        while (dr.Read())
                        {
                            log.Info(Nombre, "Obteniendo registro");
                            IRespuesta respuesta = new Documento(solicitud);
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                string campo = dr.GetName(i);
                                // los campos xml en values se debe almacenar como XML
                                if (campoXml != "" && campo.ToLower().Contains("xml_"))
                                {
                                    try
                                    {
                                        SqlXml sqlXml    = dr.GetSqlXml(i);
                                        XmlReader reader = sqlXml.CreateReader();
                                        XmlDocument xml  = new XmlDocument();
                                        xml.Load(reader);
                                        respuesta.Campos[campoXml] = xml;
                                    }
                                    catch (Exception ex)
                                    {
                                        log.Error("campo-xml", ex);
                                        respuesta.Campos[campoXml] = dr.GetValue(i);
                                    }
                                }
                                else
                                {
                                    respuesta.Campos[campo] = dr.GetValue(i);
                                }
                                // The column named by the step's fecha parameter, matched ignoring
                                // case, is also copied to "__fecha". GetDateTime throws if that
                                // column is not a date, which fails the whole query.
                                if (campo.Equals(paso.Campos["fecha"].ToString(), StringComparison.OrdinalIgnoreCase)) {
                                    respuesta.Campos["__fecha"] = dr.GetDateTime(i); // copiar la fecha al sistema de metadatos
                                }
                                respuesta.Estado = EstadoRespuesta.Completada;
                            }
                            respuestas.AnexarRespuesta(respuesta);
                            respuestas.Estado = EstadoRespuesta.Completada;
                        }
                        conn.Close();
                        conn.Dispose();
                    }
                }
                if (respuestas.Anexos.Count == 1)
                    return (IRespuesta)respuestas.Anexos[0];
                return respuestas;
            }
            catch (Exception ex)
            {
                log.Error("CONSULTA", ex);
                respuestas.Estado = EstadoRespuesta.Error;
                respuestas.Campos["error"] = ex.Message;
                respuestas.ReportarError(paso.Nombre, ex.Message);
                return respuestas;
            }
        }

        /// <summary>
        /// Runs a statement whose result is read as one XML document and stored under the field
        /// named by campo-xml, which must be present on the task.
        /// </summary>
        public IRespuesta ConsultaXml(ISolicitud solicitud, string sql, Tarea tarea, List<object> valores)
        {
            log.Info("CONSULTAXML", "Procesando consulta XML");
            IRespuesta respuesta = new Documento(solicitud);

            string campoXml = RequerirCampo(tarea, "campo-xml");

            using (SqlConnection conn = new SqlConnection(cs))
            {
                conn.Open();

                log.Debug(Nombre, "Ejecutando SQL", sql);

                using (SqlCommand comm = new SqlCommand(sql, conn))
                {
                    for (int i = 0; i < valores.Count; i++) comm.Parameters.AddWithValue("@p" + i, valores[i]);
                    XmlReader queryXML = comm.ExecuteXmlReader();

                    XmlDocument resultadoConsulta = new XmlDocument();
                    resultadoConsulta.Load(queryXML);

                    respuesta.Campos[campoXml] = resultadoConsulta;

                    respuesta.Estado = EstadoRespuesta.Completada;
                }

                conn.Close();
                conn.Dispose();
            }

            return respuesta;
        }

        /// <summary>
        /// Runs a statement that returns no rows. The response is Completada even when no row
        /// changed. A count of zero or less, such as 0 from an UPDATE that matches nothing, or -1
        /// when SQL Server reports no count, only adds a warning.
        /// </summary>
        public IRespuesta Ejecutar(ISolicitud solicitud, string sql, List<object> valores)
        {
            log.Info("EJECUTAR", "Ejecutando consulta de actualizacion");

            IRespuesta respuesta = new Documento(solicitud);

            using (SqlConnection conn = new SqlConnection(cs))
            {
                conn.Open();

                log.Debug(Nombre, "Ejecutando SQL", sql);

                using (SqlCommand comm = new SqlCommand(sql, conn))
                {
                    for (int i = 0; i < valores.Count; i++) comm.Parameters.AddWithValue("@p" + i, valores[i]);
                    int filas = comm.ExecuteNonQuery();
                    respuesta.Estado = EstadoRespuesta.Completada;
                    if (filas <= 0)
                        respuesta.ReportarAdvertencia(Nombre, "La consulta afectó " + filas + " registros.");
                }
                conn.Close();
                conn.Dispose();
            }

            return respuesta;
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;

            cs = Parametro(true, tarea, "cs");
            List<object> valores = new List<object>();
            string sql = Mustache.AplicarSql(Parametro(true, tarea, "sql"), tarea.Solicitud.Campos.Diccionario, "@p{0}", valores);
            // The mode is compared after upper-casing, so "xml" and "Xml" also select ConsultaXml.
            string seleccion = Parametro(false, tarea, "seleccion", "SI").ToUpper();
            if (seleccion == "NO")
                return Ejecutar(solicitud, sql, valores);
            else if (seleccion == "XML")
                return ConsultaXml(solicitud, sql, tarea, valores);
            else
                return Consultar(solicitud, sql, tarea.PasoOrigen, valores);
        }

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
                {
                    valor = defecto;
                }
            }
            if (parametro != "sql") valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "cs" ? "***" : valor);
            return valor;
        }

        /// <summary>
        /// Renders the named task field with Nustache against the request's fields, and throws with
        /// the task's id when the field is null. Unlike Parametro, it does not reject an empty
        /// value.
        /// </summary>
        private string RequerirCampo(Tarea t, string nombre)
        {
            object valor = t.Campos[nombre];
            if (valor != null)
            {
                return Nustache.Core.Render.StringToString(valor.ToString(), t.Solicitud.Campos.Diccionario);
            }
            else
            {
                string msg = string.Format("No se pudo determinar el valor del elemento '{0}' para la tarea '{1}'", nombre, t.Id);
                log.Info(Nombre, msg);
                throw new Exception(msg);
            }
        }
    }
}
