// Stand-in for BaseX (org.basex, XQuery engine compiled with IKVM), which no registry serves: evaluates the query as an XPath 1.0 expression over the context document with System.Xml.XPath; bound variables become XPath variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace org.basex.core
{
    public class Context { }
}

namespace org.basex.io
{
    public class IO { }

    public class IOContent : IO
    {
        internal readonly string Contenido;
        public IOContent(string contenido) { Contenido = contenido; }
    }
}

namespace org.basex.io.@out
{
    public class ArrayOutput
    {
        readonly string texto;
        internal ArrayOutput(string texto) { this.texto = texto; }
        public override string ToString() => texto;
    }
}

namespace org.basex.io.serial
{
    public class SerializerOptions { }
}

namespace org.basex.query.value
{
    /// <summary>Resultado de XPath: un número, una cadena, un booleano o un conjunto de nodos.</summary>
    public class Value
    {
        internal object Resultado;
        internal Value(object resultado) { Resultado = resultado; }

        /// <summary>
        /// The options are ignored here, whereas BaseX applies the serialization parameters they
        /// hold.
        /// </summary>
        public org.basex.io.@out.ArrayOutput serialize(org.basex.io.serial.SerializerOptions opciones)
        {
            if (Resultado is double d) return new org.basex.io.@out.ArrayOutput(d.ToString("R", CultureInfo.InvariantCulture));
            if (Resultado is bool b) return new org.basex.io.@out.ArrayOutput(b ? "true" : "false");
            if (!(Resultado is XPathNodeIterator nodos)) return new org.basex.io.@out.ArrayOutput(Convert.ToString(Resultado, CultureInfo.InvariantCulture));
            var texto = new StringBuilder();
            var ajustes = new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment };
            bool anteriorAtomico = false;
            foreach (XPathNavigator nodo in nodos.Clone())
            {
                bool atomico = nodo.NodeType == XPathNodeType.Attribute || nodo.NodeType == XPathNodeType.Namespace;
                if (atomico && anteriorAtomico) texto.Append(' ');
                if (atomico) texto.Append(nodo.Value);
                else using (var escritor = XmlWriter.Create(texto, ajustes)) nodo.WriteSubtree(escritor);
                anteriorAtomico = atomico;
            }
            return new org.basex.io.@out.ArrayOutput(texto.ToString());
        }
    }
}

namespace org.basex.query.value.node
{
    /// <summary>Documento XML leído del contenido; falla si no está bien formado.</summary>
    public class DBNode : org.basex.query.value.Value
    {
        internal readonly XPathNavigator Navegador;

        public DBNode(org.basex.io.IO io) : base(null)
        {
            var documento = new XmlDocument { XmlResolver = null };
            documento.LoadXml(((org.basex.io.IOContent)io).Contenido);
            Navegador = documento.CreateNavigator();
            Resultado = Navegador.Select("/");
        }
    }
}

namespace org.basex.query
{
    public class StaticContext
    {
        internal string Base;
        /// <summary>
        /// The URI is only stored: value() never reads it, whereas BaseX resolves relative URIs in
        /// the query against it.
        /// </summary>
        public void baseURI(string uri) { Base = uri; }
    }

    /// <summary>
    /// La consulta es una expresión XPath; del prólogo XQuery se toman "declare namespace p = 'uri';" y
    /// "declare variable $v external [:= ...];" (una variable sin valor ligado queda como cadena vacía).
    /// </summary>
    public class QueryProcessor : IDisposable
    {
        static readonly Regex Prologo = new Regex(@"^\s*declare\s+(namespace\s+([\w.-]+)\s*=\s*[""']([^""']*)[""']|variable\s+\$\s*([\w.-]+)\s+external(\s*:=\s*\(\s*\))?)\s*;");
        readonly string expresion;
        readonly Contexto contexto = new Contexto();
        XPathNavigator documento;

        /// <summary>
        /// The context argument is ignored. Prolog declarations other than the two forms Prologo
        /// matches stay in the expression, and XPathExpression.Compile fails on them, where BaseX
        /// would run them.
        /// </summary>
        public QueryProcessor(string consulta, org.basex.core.Context ctx)
        {
            Match m;
            while ((m = Prologo.Match(consulta)).Success)
            {
                if (m.Groups[2].Success) contexto.AddNamespace(m.Groups[2].Value, m.Groups[3].Value);
                else if (!contexto.Variables.ContainsKey(m.Groups[4].Value)) contexto.Variables[m.Groups[4].Value] = "";
                consulta = consulta.Substring(m.Length);
            }
            expresion = consulta.Trim();
        }

        public StaticContext sc { get; } = new StaticContext();
        public void bind(string nombre, org.basex.query.value.node.DBNode valor) { contexto.Variables[nombre] = valor.Navegador; }
        public void bind(string nombre, string valor) { contexto.Variables[nombre] = valor; }
        /// <summary>
        /// Only a DBNode is accepted; any other value throws InvalidCastException, whereas BaseX
        /// takes any value as the context.
        /// </summary>
        public void context(object valor) { documento = ((org.basex.query.value.node.DBNode)valor).Navegador; }

        public org.basex.query.value.Value value()
        {
            // With no context set, the query runs against an empty document instead of raising
            // BaseX's error for a missing context item.
            var nav = documento ?? new XmlDocument().CreateNavigator();
            var xpath = XPathExpression.Compile(expresion);
            xpath.SetContext(contexto);
            return new org.basex.query.value.Value(nav.Evaluate(xpath));
        }

        public void Dispose() { }

        class Contexto : XsltContext
        {
            public readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
            public Contexto() : base(new NameTable()) { }
            public override bool Whitespace => true;
            public override bool PreserveWhitespace(XPathNavigator node) => true;
            public override int CompareDocument(string baseUri, string nextbaseUri) => 0;
            public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes) => null;

            public override IXsltContextVariable ResolveVariable(string prefix, string name)
            {
                if (!Variables.TryGetValue(name, out object valor)) throw new XPathException("Variable no declarada: $" + name);
                return new Variable(valor);
            }
        }

        class Variable : IXsltContextVariable
        {
            readonly object valor;
            public Variable(object valor) { this.valor = valor; }
            public bool IsLocal => false;
            public bool IsParam => false;
            public XPathResultType VariableType => valor is string ? XPathResultType.String : XPathResultType.NodeSet;
            public object Evaluate(XsltContext xsltContext) => valor is XPathNavigator nav ? (object)nav.Select("/") : valor;
        }
    }
}
