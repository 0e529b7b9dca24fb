/*
 * Pulls named parameters out of a plain text file, one line at a time, using the default position
 * map of an XML definition. For each line, the caller runs position lookups, zone lookups when
 * zones exist, label lookups and regex lookups, in that order. Every match is normalized by its
 * type and written into a shared dictionary, so a later match for the same key overwrites an
 * earlier one. Zones turn consecutive lines into a list of item dictionaries and mark themselves
 * finished directly on the definition's XML nodes. The Separator property also carries state from
 * one call to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Text.RegularExpressions;

namespace Belterel
{
	public class Mapper
	{
		#region public methods

		/// <summary>
		/// Holds the separator of the most recent positional element. Label, regex and zone lookups
		/// reuse whatever value it was last given.
		/// </summary>
		public string Separator { get; set; }

		/// <summary>
		/// Inicializa una instancia de la clase Mapper 
		/// </summary>
		public Mapper(MDefinition mDefinition, Dictionary<string, object> paramsFile, ILog log)
		{
			this.log = log;
			node_mapping = mDefinition.DefaultMapping();
			node_zones = mDefinition.GetZones();
			this.paramsFile = paramsFile;
		}

		/// <summary>
		/// Procesa una linea del archivo plano, intentando mapear campos por posición
		/// </summary>
		public void AddFieldsOnLine(int lineNum, string line)
		{
			// Only ParamPos entries whose line attribute equals this line number apply here.
			var elements = node_mapping.GetElements($@"ParamPos[@line='{lineNum}']");
			foreach (var element in elements)
			{
				try
				{
					int col = element.GetAttribute("col", 0);
					int len = element.GetAttribute("length", 0);
					string type = element.GetAttribute("type", "");
					// Overwritten on every positional element, so later non-positional lookups
					// inherit the last value.
					Separator = element.GetAttribute("separator", "");
					string paramKey = element.GetAttribute("param", "UNDEFINED");
					string field = GetField(line, col, len);
					if (field != "")
					{
						// An empty field leaves any earlier value for this key untouched.
						paramsFile[paramKey] = FixField(field, type, Separator);
					}
				}
				catch (Exception ex)
				{
					// A failing element is logged and skipped. The other elements on the line are
					// still processed.
					log.Error("Mapper", ex, line);
				}
			}

		}

        /// <summary>
        /// Busca parámetros en las linea de archivo
        /// </summary>
        public void AddRegex(int lineNum, string line)
        {
            // Regex elements ignore the line number and are tested against every line, so the last
            // line that matches wins.
            var elements = node_mapping.GetElements($@"ParamPos[@regex]");
            foreach (var element in elements)
            {
                try
                {
                    string regex = element.GetAttribute("regex", "");
                    string type = element.GetAttribute("type", "");
                    string paramKey = element.GetAttribute("param", "UNDEFINED");
                    // The pattern is compiled again for every line. An invalid pattern throws and
                    // is swallowed by the catch below.
                    Regex r = new Regex(regex);
                    var match = r.Match(line);
                    if (match.Success)
                    {
                        var field = match.Value;
                        if (field != "")
                        {
                            paramsFile[paramKey] = FixField(field, type, Separator);
                        }
                    }
                }
                catch
                {

                }
            }

        }

        /// <summary>
        /// Busca parámetros en las linea del archivo, según una etiqueta establecida en la definición
        /// </summary>
        public void AddLabelsOnLine(int lineNum, string line)
        {
            var elements = node_mapping.GetElements($@"ParamPos[@label]");
            foreach (var element in elements)
            {
                try
                {
                    int col = element.GetAttribute("col", 0);
                    int len = element.GetAttribute("length", 0);
                    string label = element.GetAttribute("label", "");
                    string type = element.GetAttribute("type", "");
                    string paramKey = element.GetAttribute("param", "UNDEFINED");

                    // An element with no label attribute gets "" and so matches every line.
                    if (line.StartsWith(label))
                    {
                        string field = GetField(line, col, len);
                        if (field != "")
                        {
                            paramsFile[paramKey] = FixField(field, type, Separator);
                        }
                    }

                }
                catch
                {

                }
            }
        }


        /// <summary>
        /// Dada una línea, una posición y una longitud, toma la cadena de caracteres que correspondería al parámetro
        /// </summary>
        public string GetField(string line, int col, int len)
		{
			// Columns are 1-based. For the line "ABCDEFGH", col 3 with len 4 gives "CDEF". Col 6
			// with len 5 runs past the end and gives "FGH". Col 0 makes Substring throw.
			string field = "";
			// When col is at or beyond the line length, the result is "", which callers treat as
			// "not found".
			if (col < line.Length)
			{
				if (col + len <= line.Length)
				{
					field = line.Substring(col - 1, len).Trim();
				}
				else
					field = line.Substring(col - 1).Trim();
			}
			return field;
		}
		#endregion

		#region Private fields


		MNode node_mapping;

		MNode node_zones;

		Dictionary<string, object> paramsFile;

		ILog log;

		#endregion

		#region private methods

		private string FixField(string field, string type, string separator)
		{
			// An empty or unknown type only trims and escapes the characters &, < and >.
			if (type.Equals("NIT")) return RemoveForNit(field);
			else if (type.Equals("NUMBER")) return RemoveForNumber(field, separator);
			else if (type.Equals("TEXT")) return RemoveForText(field);
			else if (type.Equals("DATE")) return FixDate(field);
			else if (type.Equals("TEXTDATE")) return FixTextDate(field.Trim());
			else return XMLEscape(field.Trim());
		}

		/// <summary>
		/// Keeps the digits before the first hyphen, so "900.123.456-7" becomes "900123456".
		/// </summary>
		public string RemoveForNit(string S)
		{
			string ret = "";
			for (int i = 0; i < S.Length; i++)
			{
				if (S[i] == '-')
				{
					break;
				}

				if (S[i] >= '0' && S[i] <= '9')
					ret += S[i];

			}
			return ret;
		}

		/// <summary>
		/// Keeps only printable ASCII characters, from space to tilde.
		/// </summary>
		public string RemoveForText(string text)
		{
			string texto = text.Trim();
			string txt = "";
			for (int i = 0; i < texto.Length; i++)
			{
				if (texto[i] >= ' ' && texto[i] <= '~')
					txt += texto[i];
			}
			return txt;
		}

		/// <summary>
		/// When no separator is given, the decimal mark is guessed. For "1.234,56", the comma comes
		/// after the dot, so it gives "1234.56". For "1,234.56", it gives "1234.56". For "12,5",
		/// with no dot, it gives "12.5". A hyphen anywhere adds a leading minus, and a value with
		/// no digits gives "0".
		/// </summary>
		public string RemoveForNumber(string S, string ASeparator)
		{
			string ret = "";
			char sep;
			if (ASeparator.Length > 0)
			{
				sep = ASeparator[0];
			}
			else
			{
				int p1 = S.IndexOf(',');
				int p2 = S.IndexOf('.');
				if (p1 == p2)
					sep = ' ';
				else
					if (p2 <= 0 || p1 > p2)
					sep = ',';
				else
					sep = '.';
			}


			for (int i = 0; i < S.Length; i++)
			{
				if (S[i] >= '0' && S[i] <= '9')
					ret += S[i];
				if (S[i] == sep)
					ret += ".";
			}
			if (ret != "" && S.IndexOf('-') >= 0) ret = "-" + ret;
			if (ret == "")
				ret = "0";
			return ret;
		}

		public string FixTextDate(string S)
		{
			return S;
		}

		/// <summary>
		/// Parsing uses the current culture. Unparsable text becomes DateTime.MinValue, which
		/// formats as "0001-01-01".
		/// </summary>
		public string FixDate(string S)
		{
			try
			{
				DateTime d = DateTime.Parse(S);
				return d.ToString("yyyy-MM-dd");
			}
			catch
			{
				DateTime d = DateTime.MinValue;
				return d.ToString("yyyy-MM-dd");
			}
		}

		private string XMLEscape(string S)
		{
			return S.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		/// <summary>
		/// Toma una linea y verifica con los límites de las zonas definidas, si en una linea cae algún campo, lo captura y lo agrega a la zona correspondiente.
		/// </summary>
		/// <param name="lineNum">número de la linea</param>
		/// <param name="line">cadena de la linea</param>
		public void AddFieldsForZones(int lineNum, string line)
		{
			// XPath compares begin numerically, so every zone that starts at or before this line
			// is examined.
			var zones = node_zones.GetElements($"Zone[@begin <='{lineNum}']");
			string zoneName;
			string endCondition;
			string endOnBlank;
			string endOnEmpty;
			foreach (var zone in zones)
			{
				// A zone without a name attribute throws here, and the exception reaches Builder,
				// which logs and rethrows it.
				zoneName = zone.Attributes["name"];
				if (null != zoneName && zoneName.Equals("split"))
				{
                    continue;
				}
                
				// Each MNode is rebuilt from the XML on every call, so the "done" flag set below
				// is visible on the next line.
				int currentItemBegin = zone.GetAttribute("begin", 1);
				endCondition = zone.Attributes.ContainsKey("end") ? zone.Attributes["end"] : null;
				endOnBlank = zone.Attributes.ContainsKey("end-on-blank") ? zone.Attributes["end-on-blank"] : null;
				endOnEmpty = zone.Attributes.ContainsKey("end-on-empty") ? zone.Attributes["end-on-empty"] : null;
				if (!zone.Attributes.ContainsKey("done") && (null == endCondition || lineNum <= 0))
				{
					// If its the last Item inside the zone we are scanning
					// and we have to stop to prevent other filled values
					if ((line.Trim().Equals("") && null != endOnBlank)
						|| (null != endOnEmpty && GetFieldOnLine(endOnEmpty, line).Equals("")))
					{
						zone.Node.SetAttributeValue("done", true);
						paramsFile[zoneName + "-count"] = (lineNum - currentItemBegin).ToString();
					}
					else
					{
						// Ordinal item inside the zone we are scanning
						int itemNum = lineNum - currentItemBegin + 1;
						ProcessActiveZone(itemNum, zoneName, line);
					}
				}
			}
		}

		/// <summary>
		/// Realiza el mapea un campo cuando lo encuentra en la zona de trabajo.
		/// </summary>
		/// <param name="itemNum">Item numero - en la zona</param>
		/// <param name="zone">Nombre de la zona de trabajo</param>
		/// <param name="line">Linea de trabajo</param>
		private void ProcessActiveZone(int itemNum, string zone, string line)
		{
			// Each item line becomes one dictionary holding every ParamPos tagged with this zone.
			// Empty fields are kept as well.
			var mappingElements = node_mapping.GetElements($"ParamPos[@zone='{zone}']");
			Dictionary<string, object> itemFields = new Dictionary<string, object>();
			foreach (var element in mappingElements)
			{
				int col = element.GetAttribute("col", 1);
				int len = element.GetAttribute("length", 0);
				string type = element.GetAttribute("type", "");
				string paramKey = element.GetAttribute("param", "");
				string field = GetField(line, col, len);
				itemFields[paramKey] = FixField(field, type, Separator);
			}
			List<object> itemZones;
			// Update or create the Items List.
			if (paramsFile.Keys.Contains(zone))
			{
				// Assumes that any existing value under the zone name is the list created here.
				itemZones = (List<object>)paramsFile[zone];
			}
			else
			{
				itemZones = new List<object>();
			}
			itemZones.Add(itemFields);
			paramsFile[zone] = itemZones;
		}

		/// <summary>
		/// Returns the raw field of the first ParamPos with this param name, without type fixing,
		/// or "" when there is none. AddFieldsForZones uses it to detect the end of a zone.
		/// </summary>
		private object GetFieldOnLine(string fieldname, string line)
		{
			var mappingElements = node_mapping.GetElements($"ParamPos[@param='{fieldname}']");
			var mappingElement = mappingElements.Count > 0 ? mappingElements.First() : null;
			if (null != mappingElement)
			{
				int col = mappingElement.GetAttribute("col", 1);
				int len = mappingElement.GetAttribute("length", 0);
				string type = mappingElement.GetAttribute("type", "");
				return GetField(line, col, len);
			}
			return "";
		}

		#endregion

	}

}
