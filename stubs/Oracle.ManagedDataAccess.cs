// Stand-in for Oracle.ManagedDataAccess (Oracle's managed client for .NET Framework, not served for net48): the members the
// project calls, handed on to MySql.Data, so the connection string names a MySQL / MariaDB server. BLOB is byte[], CLOB is string.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Only these three of the Oracle client's type names exist here; Preparar maps them to
    /// LongBlob, LongText and VarChar.
    /// </summary>
    public enum OracleDbType { Blob, Clob, Varchar2 }

    public class OracleGlobalization
    {
        public string NumericCharacters { get; set; }
    }

    public class OracleConnection : IDisposable
    {
        internal readonly MySqlConnection Conexion;
        OracleGlobalization sesion = new OracleGlobalization();

        public OracleConnection(string cs) { Conexion = new MySqlConnection(cs); }
        public void Open() => Conexion.Open();
        public void Close() => Conexion.Close();
        public void Dispose() => Conexion.Dispose();
        public OracleCommand CreateCommand() => new OracleCommand("", this);
        // La globalización de la sesión queda la del servidor: se guarda sin aplicarla.
        public OracleGlobalization GetSessionInfo() => sesion;
        public void SetSessionInfo(OracleGlobalization g) { sesion = g; }
    }

    public class OracleParameter
    {
        public string ParameterName { get; set; }
        public OracleDbType OracleDbType { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; }
        public int Size { get; set; }
    }

    public class OracleParameterCollection
    {
        internal readonly List<OracleParameter> Lista = new List<OracleParameter>();

        public OracleParameter Add(string nombre, OracleDbType tipo, object valor, ParameterDirection direccion)
        {
            var p = new OracleParameter { ParameterName = nombre, OracleDbType = tipo, Value = valor, Direction = direccion };
            Lista.Add(p);
            return p;
        }
    }

    public class OracleCommand : IDisposable
    {
        readonly OracleConnection conexion;

        public OracleCommand(string sql, OracleConnection conn) { CommandText = sql; conexion = conn; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

        public int ExecuteNonQuery()
        {
            using (MySqlCommand cmd = Preparar())
            {
                int filas = cmd.ExecuteNonQuery();
                Devolver(cmd);
                return filas;
            }
        }

        public OracleDataReader ExecuteReader()
        {
            MySqlCommand cmd = Preparar();
            return new OracleDataReader(cmd.ExecuteReader(), () => Devolver(cmd));
        }

        /// <summary>
        /// Dispose does nothing here, unlike the Oracle client, whose command releases its
        /// resources on Dispose.
        /// </summary>
        public void Dispose() { }

        // Oracle enlaza por posición: el marcador :nombre número i del texto toma el parámetro i, que pasa a MySQL como @pi.
        // En un procedimiento almacenado los parámetros van por nombre.
        MySqlCommand Preparar()
        {
            bool procedimiento = CommandType == CommandType.StoredProcedure;
            var cmd = new MySqlCommand(procedimiento ? CommandText : Marcadores(CommandText), conexion.Conexion) { CommandType = CommandType };
            for (int i = 0; i < Parameters.Lista.Count; i++)
            {
                OracleParameter p = Parameters.Lista[i];
                var mp = new MySqlParameter(procedimiento ? p.ParameterName.TrimStart(':') : "@p" + i,
                    p.OracleDbType == OracleDbType.Blob ? MySqlDbType.LongBlob : p.OracleDbType == OracleDbType.Clob ? MySqlDbType.LongText : MySqlDbType.VarChar);
                mp.Direction = p.Direction;
                mp.Value = p.Value is Types.OracleBlob b ? b.Value : p.Value is Types.OracleClob c ? c.Value : p.Value ?? DBNull.Value;
                if (p.Size > 0) mp.Size = p.Size;
                cmd.Parameters.Add(mp);
            }
            return cmd;
        }

        void Devolver(MySqlCommand cmd)
        {
            for (int i = 0; i < Parameters.Lista.Count; i++)
                if (Parameters.Lista[i].Direction != ParameterDirection.Input)
                    Parameters.Lista[i].Value = cmd.Parameters[i].Value;
        }

        static string Marcadores(string sql)
        {
            var texto = new StringBuilder();
            int n = 0;
            bool comilla = false;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '\'') comilla = !comilla;
                if (!comilla && sql[i] == ':' && i + 1 < sql.Length && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_'))
                {
                    while (i + 1 < sql.Length && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_')) i++;
                    texto.Append("@p").Append(n++);
                }
                else
                    texto.Append(sql[i]);
            }
            return texto.ToString();
        }
    }

    public class OracleDataReader : IDisposable
    {
        readonly MySqlDataReader lector;
        readonly Action alCerrar;

        internal OracleDataReader(MySqlDataReader lector, Action alCerrar) { this.lector = lector; this.alCerrar = alCerrar; }
        public bool Read() => lector.Read();
        public int FieldCount => lector.FieldCount;
        public string GetName(int i) => lector.GetName(i);
        public object GetValue(int i) => lector.GetValue(i);
        public string GetString(int i) => lector.GetString(i);
        public DateTime GetDateTime(int i) => lector.GetDateTime(i);
        public Types.OracleBlob GetOracleBlob(int i) => new Types.OracleBlob((byte[])lector.GetValue(i));

        // Los parámetros de salida de MySQL llegan al cerrar el lector.
        public void Close()
        {
            if (lector.IsClosed) return;
            lector.Close();
            alCerrar();
        }

        public void Dispose() => Close();
    }
}

namespace Oracle.ManagedDataAccess.Types
{
    public class OracleBlob : IDisposable
    {
        readonly MemoryStream datos = new MemoryStream();

        /// <summary>
        /// Both arguments are ignored and the bytes stay in memory until bound, whereas the Oracle
        /// client creates a temporary LOB on the server through the connection.
        /// </summary>
        public OracleBlob(Client.OracleConnection conn, bool cache) { }
        internal OracleBlob(byte[] valor) { datos.Write(valor, 0, valor.Length); }
        public void Write(byte[] buffer, int offset, int count) => datos.Write(buffer, offset, count);
        public byte[] Value => datos.ToArray();
        /// <summary>
        /// This is empty here; the Oracle client frees the temporary LOB on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class OracleClob : IDisposable
    {
        readonly StringBuilder datos = new StringBuilder();

        /// <summary>
        /// The connection is ignored, as in OracleBlob: text collects in memory rather than in a
        /// temporary LOB on the server.
        /// </summary>
        public OracleClob(Client.OracleConnection conn) { }
        public void Write(char[] buffer, int offset, int count) => datos.Append(buffer, offset, count);
        public string Value => datos.ToString();
        public void Dispose() { }
    }
}
