/*
 * Runs an Oracle SQL statement that receives a request field as a CLOB. The statement text is
 * built by Mustache.AplicarSql, which fills a list of bind values. Adjuntar then opens a
 * connection, writes the field's text into a temporary CLOB and binds the values in list order.
 * Failures are logged and reported under the fixed name "CLOB".
 */
using System;
using System.Collections.Generic;
using System.Text;
using Oracle.ManagedDataAccess.Client;

namespace Belterel
{
    class OracleClob : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "oracle-clob";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Llama a una sentencia SQL en Oracle, pasando por parametro un objeto Clob";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            try
            {
                // Names the request field to send as the CLOB, "contenido" by default.
                String entrada = Parametro(false, tarea, "campo-entrada", "contenido");
                String cs = Parametro(true, tarea, "cs");
                List<object> valores = new List<object>();
                // The sql parameter skips plain rendering in Parametro and is handed to AplicarSql
                // instead. AplicarSql turns the template into placeholders in the ":p{0}" format
                // and appends the matching values to valores.
                String sql = Mustache.AplicarSql(Parametro(true, tarea, "sql"), tarea.Solicitud.Campos.Diccionario, ":p{0}", valores, true);
                // Reads the field from solicitud, while the SQL values come from tarea.Solicitud;
                // AtenderTarea in Jefe sets these to the same request before each call.
                this.Adjuntar(cs, sql, solicitud.Campos[entrada], valores);
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("ORACLECLOB", ex, "");
                resultado.Estado = EstadoRespuesta.Error;
                resultado.ReportarError("CLOB", ex.Message);
            }
            return resultado;
        }

        private void Adjuntar(string cs, string sql, Object documento, List<object> valores)
        {
            using (OracleConnection conn = new OracleConnection(cs))
            {
                conn.Open();
                using (OracleCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    String texto;
                    // A byte array is decoded as UTF-8 text. Anything else goes through ToString,
                    // so a missing field throws and becomes an error response.
                    if (documento is byte[])
                        texto = Encoding.UTF8.GetString((byte[])documento);
                    else
                        texto = documento.ToString();
                    log.Debug(Nombre, "Adjuntando clob", texto.Length.ToString());

                    Oracle.ManagedDataAccess.Types.OracleClob c = new Oracle.ManagedDataAccess.Types.OracleClob(conn);
                    c.Write(texto.ToCharArray(), 0, texto.Length);
                    // Parameters are added in valores order. Each null entry is bound to the CLOB,
                    // and every other entry is bound as a Varchar2 input. With ODP.NET's default
                    // BindByName of false, binding is positional, so the names ":1" and ":p" do
                    // not matter and only the order does.
                    foreach (object valor in valores)
                        cmd.Parameters.Add(valor == null ? ":1" : ":p", valor == null ? OracleDbType.Clob : OracleDbType.Varchar2, valor ?? c, System.Data.ParameterDirection.Input);
                    log.Debug(Nombre, "Ejecutando SQL", sql);
                    cmd.ExecuteNonQuery();
                    c.Dispose();
                }
                conn.Close();
            }
        }

        private String Parametro(bool requerido, Tarea tarea, String parametro, String defecto = "")
        {
            String valor = tarea.Campos[parametro].ToString();
            if (valor == "")
            {
                if (requerido)
                {
                    throw new Exception("Falta el parámetro " + parametro);
                }
                valor = defecto;
            }
            // sql is left raw so that AplicarSql can turn its template into bind parameters
            // instead of inlining the values.
            if (parametro != "sql") valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            // The connection string is masked in the debug log.
            log.Debug(Nombre, parametro, parametro == "cs" ? "****" : valor);
            return valor;
        }

    }
}
