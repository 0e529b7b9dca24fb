/*
 * Runs one SQL statement in Oracle with a request field bound as a BLOB input parameter.
 * AtenderTarea reads the connection string and SQL, and Mustache.AplicarSql rewrites the SQL using
 * ":p{0}" placeholders and the values list. Adjuntar then opens a connection, writes the content
 * into a temporary BLOB, binds one parameter per list entry and executes the statement. Settings
 * are read before the try block, so a missing "cs" or "sql" throws out of AtenderTarea. Database
 * failures instead become an Error state.
 */
using System;
using System.Collections.Generic;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;

namespace Belterel
{
    class OracleBlob : IObrero
    {
        private ILog log;

        public string Nombre
        {
            get
            {
                return "oracle-blob";
            }
        }

        public string Descripcion
        {
            get
            {
                return "Llama a una sentencia SQL en Oracle, pasando por parametro un objeto Blob";
            }
        }

        public IRespuesta AtenderTarea(Tarea tarea, ISolicitud solicitud, ILog logger)
        {
            log = logger;
            IRespuesta resultado = new Documento(solicitud);
            String entrada = Parametro(false, tarea, "campo-entrada", "contenido");
            String cs = Parametro(true, tarea, "cs");
            // Handed to Mustache.AplicarSql and then read by Adjuntar, which binds one parameter
            // per entry in list order.
            List<object> valores = new List<object>();
            String sql = Mustache.AplicarSql(Parametro(true, tarea, "sql"), tarea.Solicitud.Campos.Diccionario, ":p{0}", valores, true);
            String salida = Parametro(false, tarea, "campo-salida", "contenido");
            try
            {
                this.Adjuntar(cs, sql, solicitud.Campos[entrada], valores);
                resultado.Estado = EstadoRespuesta.Completada;
            }
            catch (Exception ex)
            {
                log.Error("ORACLEBLOB", ex, "");
                resultado.Estado = EstadoRespuesta.Error;
                resultado.ReportarError("BLOB", ex.Message);
            }
            return resultado;
        }
        /// <summary>
        /// Copies the string's in-memory UTF-16 code units, two bytes per char, with no text
        /// encoding: "AB" becomes 4 bytes.
        /// </summary>
        private static byte[] GetBytes(string str)
        {
            byte[] bytes = new byte[str.Length * sizeof(char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }
        private String Adjuntar(string cs, string sql, Object documento, List<object> valores)
        {
            // Open Oracle database connection
            using (OracleConnection conn =
                   new OracleConnection(cs))
            {
                conn.Open();

                // Create the OracleCommand object
                using (OracleCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    
                    log.Debug(Nombre, "", "Adjuntando blob");

                    byte[] foliototalbytes;
                    // Any content that is not a string is cast to byte[]. Other types throw
                    // InvalidCastException, and null fails when its length is read.
                    if (documento is String)
                    {
                        foliototalbytes = GetBytes((string)documento);
                        log.Debug(Nombre, "Adjuntando string", (string)documento);
                    }
                    else
                    {
                        foliototalbytes = (byte[])documento;
                        log.Debug(Nombre, "Adjuntando bytes", foliototalbytes.Length.ToString());
                    }


                    // A temporary BLOB tied to this connection. It is filled before the command
                    // runs and disposed after the command completes.
                    Oracle.ManagedDataAccess.Types.OracleBlob b = new Oracle.ManagedDataAccess.Types.OracleBlob(conn, false);
                    b.Write(foliototalbytes, 0, foliototalbytes.Length);
                    // One input parameter per list entry, in order: a null entry binds the BLOB,
                    // and any other value binds as Varchar2. ODP.NET binds by position by default,
                    // so the names given here do not select placeholders.
                    foreach (object valor in valores)
                        cmd.Parameters.Add(valor == null ? ":1" : ":p", valor == null ? OracleDbType.Blob : OracleDbType.Varchar2, valor ?? b, System.Data.ParameterDirection.Input);
                    log.Debug(Nombre, "Ejecutando SQL", sql);
                    cmd.ExecuteNonQuery();
                    b.Dispose();
                }
                // Close the database connection
                conn.Close();
                conn.Dispose();
            }
            return "";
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
            // The SQL is left raw because AtenderTarea templates it with Mustache.AplicarSql. The
            // connection string is masked in the debug log.
            if (parametro != "sql") valor = Mustache.Aplicar(valor, tarea.Solicitud.Campos.Diccionario);
            log.Debug(Nombre, parametro, parametro == "cs" ? "****" : valor);
            return valor;
        }

    }
}
