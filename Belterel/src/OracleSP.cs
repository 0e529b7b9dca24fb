/*
 * Calls an Oracle stored procedure and returns both its result rows and its output parameters.
 * Input parameters come from the parametros dictionary, with each value rendered against the
 * request fields. Output parameter names come from a comma-separated list. Each fetched row
 * becomes a child response, and output values are copied into the main response's fields. Any
 * failure is logged and turned into an error response under the step name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Belterel
{
    public class OracleSP : IObrero
    {
        private ILog log;

        public string Nombre { get { return "oracle-sp"; } }
        public string Descripcion { get { return "Llama a un procedimiento almacenado de Oracle con los parámetros del paso y retorna sus parámetros de salida y sus registros"; } }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                string cs = Parametro(true, tarea, "cs");
                string procedimiento = Parametro(true, tarea, "procedimiento");
                string salidas = Parametro(false, tarea, "salidas");
                // Read raw from the task fields; only a string-to-object dictionary adds input
                // parameters.
                object parametros = tarea.Campos["parametros"];
                using (OracleConnection connection = new OracleConnection(cs))
                {
                    connection.Open();
                    OracleGlobalization SessionInfo = connection.GetSessionInfo();
                    // Sets the session's decimal character to '.' and group separator to ',', so
                    // numeric text such as "1234.5" converts consistently regardless of server
                    // locale.
                    SessionInfo.NumericCharacters = ".,";
                    connection.SetSessionInfo(SessionInfo);
                    log.Debug(Nombre, "Llamando procedimiento", procedimiento);
                    using (OracleCommand cmd = new OracleCommand(procedimiento, connection))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        // Every input is bound as Varchar2 in dictionary order. Keys are used as
                        // parameter names, and values are rendered templates.
                        if (parametros is IDictionary<string, object>)
                            foreach (var p in (IDictionary<string, object>)parametros)
                                cmd.Parameters.Add(p.Key, OracleDbType.Varchar2, Mustache.Aplicar(p.Value.ToString(), solicitud.Campos.Diccionario), ParameterDirection.Input);
                        List<OracleParameter> salida = new List<OracleParameter>();
                        // Output parameters are added after all inputs. Each is a Varchar2 of size
                        // 4000, and empty entries such as in "a,,b" are dropped. Example: " total
                        // , estado" creates outputs "total" and "estado".
                        foreach (string nombre in salidas.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            OracleParameter p = cmd.Parameters.Add(nombre.Trim(), OracleDbType.Varchar2, null, ParameterDirection.Output);
                            p.Size = 4000;
                            salida.Add(p);
                        }
                        // Each row becomes its own Documento, with one field per column name and
                        // completed state, attached to the main response through AnexarRespuesta.
                        // A procedure that returns no rows attaches nothing.
                        using (OracleDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                log.Info(Nombre, "Obteniendo registro");
                                IRespuesta registro = new Documento(solicitud);
                                for (int c = 0; c < r.FieldCount; c++)
                                    registro.Campos[r.GetName(c)] = r.GetValue(c);
                                registro.Estado = EstadoRespuesta.Completada;
                                resultado.AnexarRespuesta(registro);
                            }
                        }
                        // Output values are read only after the reader's using block has closed
                        // it. Each value is stored under its parameter name in the main response.
                        foreach (OracleParameter p in salida)
                            resultado.Campos[p.ParameterName] = p.Value;
                    }
                    connection.Close();
                }
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception e)
            {
                log.Error("Ejecutar", e);
                resultado.Campos["error"] = e.Message;
                resultado.Estado = EstadoRespuesta.Error;
                resultado.ReportarError(tarea.PasoOrigen.Nombre, e.Message);
            }
            return resultado;
        }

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
            log.Debug(Nombre, parametro, parametro == "cs" ? "****" : p);
            return p;
        }
    }

}
