// Stand-in for BaseX (org.basex, XQuery engine compiled with IKVM), which no registry serves. Shell: pending.
using System;

namespace org.basex.core
{
    public class Context { }
}

namespace org.basex.io
{
    public class IO { }
    public class IOContent : IO
    {
        public IOContent(string contenido) { }
    }
}

namespace org.basex.io.@out
{
    public class ArrayOutput { }
}

namespace org.basex.io.serial
{
    public class SerializerOptions { }
}

namespace org.basex.query.value
{
    public class Value
    {
        public org.basex.io.@out.ArrayOutput serialize(org.basex.io.serial.SerializerOptions opciones) => throw new NotSupportedException("sin implementar");
    }
}

namespace org.basex.query.value.node
{
    public class DBNode : org.basex.query.value.Value
    {
        public DBNode(org.basex.io.IO io) { }
    }
}

namespace org.basex.query
{
    public class StaticContext
    {
        public void baseURI(string uri) { }
    }

    public class QueryProcessor : IDisposable
    {
        public QueryProcessor(string consulta, org.basex.core.Context ctx) { }
        public StaticContext sc { get; } = new StaticContext();
        public void bind(string nombre, org.basex.query.value.node.DBNode valor) { }
        public void bind(string nombre, string valor) { }
        public void context(object valor) { }
        public org.basex.query.value.Value value() => throw new NotSupportedException("sin implementar");
        public void Dispose() { }
    }
}
