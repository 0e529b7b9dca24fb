using System.Collections.Generic;
using System.Xml;

namespace Belterel
{
    /// <summary>
    /// Paso de una regla: el obrero que lo atiende y sus parámetros.
    /// &lt;paso nombre="..." obrero="..." iterar="si" ...&gt;&lt;parametro&gt;valor&lt;/parametro&gt;&lt;/paso&gt;
    /// </summary>
    public class Paso
    {
        public Paso(Regla regla, XmlNode nodo, XmlNamespaceManager nsmgr)
        {
            ReglaOrigen = regla;
            Nombre = Atributo(nodo, "nombre");
            NombreObrero = Atributo(nodo, "obrero");
            // Whether a step is a contingency comes from the element name, not from an attribute.
            EsContingencia = nodo.LocalName == "contingencia";
            // A flag is set only by the exact text "si". A missing attribute reads as "", so it
            // stays false, and so does "Si".
            Iterar = Atributo(nodo, "iterar") == "si";
            Silencioso = Atributo(nodo, "silencioso") == "si";
            Asincrono = Atributo(nodo, "asincrono") == "si";
            Continuar = Atributo(nodo, "continuar") == "si";
            Recuperar = Atributo(nodo, "recuperar") == "si";
            Campos = new MapaCampos(null);
            foreach (XmlNode hijo in nodo.ChildNodes)
            {
                // Text and comment children are skipped. If a child name repeats, the later value
                // overwrites the earlier one.
                if (hijo is XmlElement)
                    Campos[hijo.LocalName] = Valor((XmlElement)hijo);
            }
        }

        private static object Valor(XmlElement elemento)
        {
            // A leaf element gives its text. An element with child elements gives a nested
            // dictionary, and any text mixed in beside them is dropped.
            if (elemento.SelectSingleNode("*") == null)
                return elemento.InnerText;
            IDictionary<string, object> valores = new Dictionary<string, object>();
            foreach (XmlNode hijo in elemento.ChildNodes)
            {
                if (hijo is XmlElement)
                    valores[hijo.LocalName] = Valor((XmlElement)hijo);
            }
            return valores;
        }

        private static string Atributo(XmlNode nodo, string nombre)
        {
            // Attributes is null on non-element nodes. This returns "" rather than null, so
            // callers can compare without checking for null.
            XmlAttribute atributo = nodo.Attributes == null ? null : nodo.Attributes[nombre];
            return atributo == null ? "" : atributo.Value;
        }

        public Regla ReglaOrigen { get; private set; }
        public string Nombre { get; private set; }
        public string NombreObrero { get; protected set; }
        public MapaCampos Campos { get; private set; }
        public Paso Siguiente { get; set; }
        public bool EsContingencia { get; private set; }
        public bool Continuar { get; private set; }
        public bool Recuperar { get; private set; }
        public bool Asincrono { get; private set; }
        public bool Iterar { get; private set; }
        public bool Silencioso { get; private set; }

        /// <summary>
        /// Un paso normal aplica mientras no haya error; una contingencia, sólo tras un error.
        /// </summary>
        public bool Aplica(EstadoRespuesta estado, ISolicitud solicitud)
        {
            if (EsContingencia)
                return estado == EstadoRespuesta.Error;
            return estado != EstadoRespuesta.Error;
        }
    }
}
