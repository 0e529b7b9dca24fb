// Stand-in for Oracle.ManagedDataAccess (Oracle client), which no registry serves for net48. Shell: pending.
using System;
using System.Data;

namespace Oracle.ManagedDataAccess.Client
{
    public enum OracleDbType { Blob, Clob, Varchar2, Int32, Decimal, Date, RefCursor }

    public class OracleGlobalization
    {
        public string NumericCharacters { get; set; }
    }

    public class OracleConnection : IDisposable
    {
        static System.Exception P() => new System.NotSupportedException("sin implementar");
        public OracleConnection(string cs) { }
        public void Open() => throw P();
        public void Close() { }
        public void Dispose() { }
        public OracleCommand CreateCommand() => new OracleCommand("", this);
        public OracleGlobalization GetSessionInfo() => new OracleGlobalization();
        public void SetSessionInfo(OracleGlobalization g) { }
    }

    public class OracleParameterCollection
    {
        public object Add(string nombre, OracleDbType tipo, object valor, ParameterDirection direccion) => null;
    }

    public class OracleCommand : IDisposable
    {
        static System.Exception P() => new System.NotSupportedException("sin implementar");
        public OracleCommand(string sql, OracleConnection conn) { CommandText = sql; }
        public string CommandText { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();
        public int ExecuteNonQuery() => throw P();
        public OracleDataReader ExecuteReader() => throw P();
        public void Dispose() { }
    }

    public class OracleDataReader
    {
        static System.Exception P() => new System.NotSupportedException("sin implementar");
        public bool Read() => throw P();
        public int FieldCount => throw P();
        public string GetName(int i) => throw P();
        public object GetValue(int i) => throw P();
        public string GetString(int i) => throw P();
        public DateTime GetDateTime(int i) => throw P();
        public Types.OracleBlob GetOracleBlob(int i) => throw P();
    }
}

namespace Oracle.ManagedDataAccess.Types
{
    public class OracleBlob
    {
        public OracleBlob(Client.OracleConnection conn, bool cache) { }
        public void Write(byte[] buffer, int offset, int count) { }
        public byte[] Value => new byte[0];
    }
}
