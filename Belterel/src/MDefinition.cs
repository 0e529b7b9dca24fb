using System.Xml.Linq;
using System.Collections.Generic;
using System.Xml.XPath;
namespace Belterel
{
	/// <summary>
	/// Modela un mapa de definición de campos en un formulario plano
	/// </summary>
	public class MDefinition
	{
		/// <summary>
		/// Toma el XDocument de mapeo
		/// </summary>
		public XDocument Document { get; }

		/// <summary>
		/// Crea una instancia DeLa clase MDefinition, de un documento xml en disco
		/// </summary>
		/// <param name="path">Ruta al archivo xml de mapeo</param>
		public MDefinition(string path)
		{
			Document = XDocument.Load(path);
		}

		/// <summary>
		/// Toma el mapeo indicado en el elemento DefaultMap, o el primer mapa de posición si no existe
		/// </summary>
		public MNode DefaultMapping()
		{
			string xpath_to_defaultmap = "/*/DefaultMap";
			MNode default_map = new MNode(Document, xpath_to_defaultmap);
			string xpath_expression;
			// When DefaultMap exists its text names the PositionMap to use; otherwise the first
			// PositionMap in document order is taken, since XPath positions start at 1.
			if (default_map.Node != null)
				xpath_expression = $"/*/Mappings/PositionMap[@name='{default_map.Value}']";
			else
				xpath_expression = "/*/Mappings/PositionMap[1]";
			MNode node_mapping = new MNode(Document, xpath_expression);
			return node_mapping;
		}

		/// <summary>
		/// Toma todos los mapas de posición definidos
		/// </summary>
		public IList<MNode> AllMappings()
		{
			string xpath_mappings = "/*/Mappings";
			MNode mappings = new MNode(Document, xpath_mappings);
			return mappings.GetElements("PositionMap");
		}

		/// <summary>
		/// Si existen zonas de definición, devuelve el elemento Zones
		/// </summary>
		/// <returns>El elemento Zones</returns>
		public MNode GetZones()
		{
			string xpath_to_zones = "/*/Zones";
			MNode defined_zones = new MNode(Document, xpath_to_zones);
			// Null is returned both when Zones is absent and when it has no child elements, so
			// callers can treat null as "no zones".
			if (defined_zones.Node != null)
				return defined_zones.Node.HasElements ? defined_zones : null;
			else return null;
		}


		/// <summary>
		/// Chequea si hay zonas definidas
		/// </summary>
		public bool UseZones()
		{
			string xpath_to_zones = "/*/Zones";
			MNode defined_zones = new MNode(Document, xpath_to_zones);
			// Same rule as GetZones: true only when Zones exists and has child elements.
			if (defined_zones.Node != null)
				return defined_zones.Node.HasElements;
			else return false;
		}

		/// <summary>
		/// Recupera la codificación que se encuentra en los parámetros opcionales de la definición 
		/// </summary>
		public string GetEncoding()
		{
			string xpath_expr = "/*/Options/Option[@name='encoding']";
			var node = new MNode(Document, xpath_expr);
			// Null when the matched option has no value attribute.
			return node.Attributes.ContainsKey("value") ? node.Attributes["value"] : null;
		}

		/// <summary>
		/// Recupera el separador que se encuentra en los parámetros opcionales de la definición 
		/// </summary>
		public string GetDecimalSeparator()
		{
			string xpath_expr = "/*/Options/Option[@name='decimal-separator']";
			var node = new MNode(Document, xpath_expr);
			return node.Attributes.ContainsKey("value") ? node.Attributes["value"] : null;
		}
	}
}
