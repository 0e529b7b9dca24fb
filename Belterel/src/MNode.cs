using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Belterel
{
	/// <summary>
	/// Clase de abstracción para trabajar con los XElements en el lector de zonas
	/// </summary>
	public class MNode
	{
		/// <summary>
		/// El XElement que contiene la información de construcción del MNode
		/// </summary>
		public XElement Node { get; set; }
		/// <summary>
		/// Attribute name to value, filled once at construction; later changes to Node are not
		/// reflected here.
		/// </summary>
		public Dictionary<string, string> Attributes { get; set; }

		/// <summary>
		/// Devuelve un string con el valor del texto del nodo
		/// </summary>
		public string Value => Node?.Value;

		/// <summary>
		/// Crea en isntancia de la clase MNode, basándose en el elemento entregado como argumento
		/// </summary>
		/// <param name="element">Elemento XML sobre el cual se desea crear una nueva instancia de MNode</param>
		public MNode(XElement element)
		{
			Node = element;
			Attributes = GetAttributes();
		}

		/// <summary>
		/// Crea la intancia con base en una expresión XPath sobre un documento XML
		/// </summary>
		/// <param name="document">Docuemntp XML</param>
		/// <param name="expression">Expresión xpath de localización del nodo</param>
		public MNode(XDocument document, string expression)
		{
			// XPathSelectElement returns null when nothing matches; Node is then null, Attributes
			// empty and Value null, while both GetElements overloads need a non-null Node.
			Node = document.XPathSelectElement(expression);
			Attributes = GetAttributes();
		}

		/// <summary>
		/// Devuelve la lista de nodos hijos de este nodo, en forma de MNode
		/// </summary>
		/// <returns>Lista de nodos del documento</returns>
		public List<MNode> GetElements()
		{
			var elements = new List<MNode>();
			if (Node.HasElements)
				Node.Elements().ToList().ForEach(e => elements.Add(new MNode(e)));
			return elements;
		}

		/// <summary>
		/// Devuelve la lista de los nodos hijos de este nodo,
		/// que cumplen con un xpath spspecificado en la variable "expresion"
		/// </summary>
		/// <param name="expression">Expresión Xpath para seleccionar el conjunto de nodos</param>
		/// <returns>Lista de nodos del documento</returns>
		public List<MNode> GetElements(string expression)
		{
			var elements = new List<MNode>();
			// The expression is evaluated relative to this node; a node without child elements
			// returns an empty list without evaluating it.
			if (Node.HasElements)
				Node.XPathSelectElements(expression).ToList().ForEach(e => elements.Add(new MNode(e)));
			return elements;
		}

		/// <summary>
		/// Toma los attributos de este nodo
		/// </summary>
		/// <returns>Atributos de este nodo en un diccionario</returns>
		private Dictionary<string, string> GetAttributes()
		{
			var Attrs = new Dictionary<string, string>();
			if (Node != null && Node.HasAttributes)
				Node.Attributes().ToList().ForEach(a => Attrs.Add(a.Name.ToString(), a.Value));
			return Attrs;
		}

		/// <summary>
		/// Devuelve el valor de un atributo del nodo, un deafult value si el atributo no existe
		/// </summary>
		/// <param name="attrName">Nombre del atributo a buscar</param>
		/// <param name="defaultValue">Valor por defecto si el atributo-nombre no existe</param>
		/// <returns>El valor del atributo-nombre o el defaultValue si no existe</returns>
		public string GetAttribute(string attrName, string defaultValue)
		{
			// Lookup is case-sensitive on the full attribute name.
			if (Attributes.ContainsKey(attrName))
			{
				return Attributes[attrName];
			}
			else
			{
				return defaultValue;
			}
		}

        /// <summary>
        /// Devuelve el valor numérico de un atributo del nodo, un deafult value si el atributo no existe
        /// </summary>
        /// <param name="attrName">Nombre del atributo a buscar</param>
        /// <param name="defaultValue">Valor por defecto si el atributo-nombre no existe</param>
        /// <returns>El valor del atributo-nombre o el defaultValue si no existe</returns>
        public int GetAttribute(string attrName, int defaultValue)
        {
            if (Attributes.ContainsKey(attrName))
            {
                // int.Parse throws when the attribute is present but not a whole number within
                // Int32 range; the default applies only when the attribute is absent.
                return int.Parse(Attributes[attrName]);
            }
            else
            {
                return defaultValue;
            }
        }
    }
}
