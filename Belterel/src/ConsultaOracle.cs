/*
 * Runs SQL against Oracle for a task. AtenderTarea resolves the connection string and SQL from the
 * task, collects templated values as bind parameters, then calls Ejecutar for a non-query or
 * Consultar for a reader. Results are Documento instances chained to the incoming request. Query
 * rows become attached documents, and the configured columns map to __archivo (Base64 BLOB),
 * __nombre, __extension and __fecha. AtenderTarea sets cs and log and the other methods read them,
 * so it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nustache.Core;
using Oracle.ManagedDataAccess.Client;

namespace Belterel
{
    public class ConsultaOracle: IObrero
    {
        [ThreadStatic] string cs;
        [ThreadStatic] ILog log;

        public string Nombre { get { return "oracle"; } }
        public string Descripcion { get { return "Ejecuta una consulta SQL a un servidor Oracle. Soporta extracción de BLOBS en Base64"; } }

        /// <summary>
        /// The result becomes Completada once the command returns. A count of zero or less adds a
        /// warning, not an error.
        /// </summary>
        public IRespuesta Ejecutar(ISolicitud solicitud, string sql, List<object> valores)
        {
            IRespuesta resultado = new Documento(solicitud);
            using (OracleConnection connection = new OracleConnection(cs))
            {
                connection.Open();
                OracleGlobalization SessionInfo = connection.GetSessionInfo();
                // Oracle's numeric characters: '.' is the decimal separator and ',' the group
                // separator for this session.
                SessionInfo.NumericCharacters = ".,";
                connection.SetSessionInfo(SessionInfo);
                log.Debug(Nombre, "Ejecutando SQL", sql);
                using (OracleCommand cmd = new OracleCommand(sql, connection))
                {
                    // Each collected value is bound as a Varchar2 input named :p0, :p1, ... in
                    // list order, the same ":p{0}" format that AtenderTarea passes to AplicarSql.
                    for (int i = 0; i < valores.Count; i++) cmd.Parameters.Add(":p" + i, OracleDbType.Varchar2, valores[i], System.Data.ParameterDirection.Input);
                    int registrosAfectados = cmd.ExecuteNonQuery();
                    resultado.Estado = EstadoRespuesta.Completada;
                    if (registrosAfectados <= 0)
                        resultado.ReportarAdvertencia(Nombre, "La consulta afectó " + registrosAfectados + " registros.");
                }
                connection.Close();
                connection.Dispose();
            }
            return resultado;
        }


        public IRespuesta Consultar(ISolicitud solicitud, string sql, Paso paso, List<object> valores)
        {
            IRespuesta resultado = new Documento(solicitud);
            using (OracleConnection connection = new OracleConnection(cs))
            {
                connection.Open();
                OracleGlobalization SessionInfo = connection.GetSessionInfo();
                SessionInfo.NumericCharacters = ".,";
                connection.SetSessionInfo(SessionInfo);
               log.Debug(Nombre, "sql", sql);
                using (OracleCommand cmd = new OracleCommand(sql,connection))
                {
                    for (int i = 0; i < valores.Count; i++) cmd.Parameters.Add(":p" + i, OracleDbType.Varchar2, valores[i], System.Data.ParameterDirection.Input);
                    OracleDataReader r = cmd.ExecuteReader();
                    // A step with "abortar-vacia" set to "no" (any case) starts Completada.
                    // Anything else starts Inoperante, and reading any row then sets Completada.
                    if(paso.Campos["abortar-vacia"].ToString().ToLower() == "no")
                        resultado.Estado = EstadoRespuesta.Completada;
                    else
                        resultado.Estado = EstadoRespuesta.Inoperante;
                    while (r.Read())
                    {
                        log.Info(Nombre, "Obteniendo registro");
                        // Each row is its own document over the request's fields, so fields the
                        // row does not set read through to the request.
                        IRespuesta registro = new Documento(solicitud);
                        for (int c = 0; c < r.FieldCount; c++)
                        {
                            string col = r.GetName(c);
                            try
                            {
                                // Quotes are stripped from column names that start with one. An
                                // exception in a column is logged and skips only that column.
                                if (col.Substring(0,1) == "'")
                                    col = col.Replace("'","");
                                // The column named by the step's "archivo" field
                                // (case-insensitive) is stored as Base64 in __archivo instead of
                                // under its own name.
                                if (col.Equals(paso.Campos["archivo"].ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    Oracle.ManagedDataAccess.Types.OracleBlob b = r.GetOracleBlob(c);
                                    registro.Campos["__archivo"] = Convert.ToBase64String(b.Value);
                                }
                                else
                                {
                                    registro.Campos[col] = r.GetValue(c);
                                }
                                // The "nombrearchivo" column is also copied to __nombre, and its
                                // extension goes to __extension, for example "acta.pdf" gives
                                // ".pdf".
                                if (col.Equals(paso.Campos["nombrearchivo"].ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    registro.Campos["__nombre"] = r.GetString(c);
                                    registro.Campos["__extension"] = Path.GetExtension(r.GetString(c));
                                }
                                if (col.Equals(paso.Campos["fecha"].ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    registro.Campos["__fecha"] = r.GetDateTime(c);
                                }
                                registro.Estado = EstadoRespuesta.Completada;
                            }
                            catch (Exception e)
                            {

                                log.Error("Leyendo Campo", e, col);
                            }
                        }
                        resultado.AnexarRespuesta(registro);
                        resultado.Estado = EstadoRespuesta.Completada;
                    }
                    connection.Close();
                    connection.Dispose();
                }

            }
            // With no rows a warning is always added. The result becomes Error with an error entry
            // only when "error-vacia" is "si".
            if (resultado.Anexos.Count == 0)
            {
                resultado.ReportarAdvertencia(Nombre, "La consulta no retornó ningún registro.");
                log.Info("Consultar", "La consulta no retornó ningún registro");
                if (paso.Campos["error-vacia"].ToString().ToLower() == "si")
                {
                    resultado.Estado = EstadoRespuesta.Error;
                    resultado.ReportarError(paso.Nombre, "La consulta no retornó ningún registro");
                }
            }
            // A single row is returned as its own document. Zero or several rows return the
            // wrapper with the rows attached.
            if (resultado.Anexos.Count == 1)
                return (IRespuesta)resultado.Anexos[0];
            return resultado;
        }

        /// <summary>
        /// Any exception, such as a missing cs or a failed query, becomes an Error document with
        /// the message reported under the step name.
        /// </summary>
        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            try
            {
                cs = Parametro(true, tarea, "cs");

                string isql = RequerirCampo(tarea, "sql");

                List<object> valores = new List<object>();
                // valores starts empty and is passed to AplicarSql. Ejecutar and Consultar then
                // bind its contents by position.
                string sql = Mustache.AplicarSql(isql, solicitud.Campos.Diccionario, ":p{0}", valores);
                // "seleccion" equal to "NO" in any case selects the non-query path. Any other
                // value runs a reader.
                if(tarea.Campos["seleccion"].ToString().ToUpper() == "NO")
                    return Ejecutar(solicitud, sql, valores);
                else
                    return Consultar(solicitud,sql, tarea.PasoOrigen, valores);
            }
            catch (Exception e)
            {
                log.Error("Ejecutar", e);
                var resultado = new Documento(solicitud);
                resultado.Estado = EstadoRespuesta.Error;
                resultado.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
                return resultado;
            }
        }

        /// <summary>
        /// Logs and returns the field's text. A null value throws with the field name and task id,
        /// which AtenderTarea catches.
        /// </summary>
        private string RequerirCampo(Tarea t, string nombre)
        {
            object v = t.Campos[nombre];
            if (v != null)
            {
                string result = v.ToString();
                log.Info(nombre, result);
                return result;
            }
            else
            {
                string msj = string.Format("No se pudo determinar el valor del elemento '{0}' para la tarea '{1}'", nombre, t.Id);
                log.Info(Nombre, msj);
                throw new Exception(msj);
            }
        }





        /// <summary>
        /// An empty value throws when required and otherwise takes defecto. The result is then
        /// rendered over the task request's fields, so a connection string can embed request
        /// values.
        /// </summary>
        private string Parametro(bool requerido, Tarea tarea, string parametro, string defecto = "")
        {
            string p = tarea.Campos[parametro].ToString();
            if (p == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                else
                {
                    p = defecto;
                }
            }
            p = Mustache.Aplicar(p, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, p);
            return p;
        }


        
    }

}
