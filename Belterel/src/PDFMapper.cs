/*
 * Extracts named parameters from one page of a PDF using rectangular text regions taken from every
 * position map of an XML definition. Plain fields are read with one region per ParamPos. A field
 * name that is already taken is stored with a numeric suffix, and extraction failures are stored
 * under "error-" keys. Zones then read rows of regions, stepping down the page until the control
 * field comes back empty. Each row is added to a list under the zone name, and the list is merged
 * with any list already in the result. Extracted text is cleaned with a regex and then normalized
 * by type.
 */
using System;
using System.Collections.Generic;
using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.util;
using System.Text.RegularExpressions;
using java.awt;

namespace Belterel
{
	public class PDFMapper
	{		
		MNode node_zones;

		public string Separator { get; set; }

        /// <summary>
        /// The default cleanup removes every character that is not a word character, dot, at sign
        /// or hyphen, including spaces and line breaks.
        /// </summary>
        string cleanupstr = @"[^\w\.@-]";

        public PDFMapper(MDefinition mDefinition, string cleanup = null)
		{
			definition = mDefinition;
            if (cleanup != null) cleanupstr = cleanup;
		}

		/// <summary>
		/// All position maps are read before the zones. node_zones is reloaded on every call, and
		/// the document is closed at the end only if no step throws.
		/// </summary>
		public void GetAllFields(string pdfpath, IDictionary<string, object> result, int pagenum)
		{
			PDDocument doc = PDDocument.load(pdfpath);
			var mappings = definition.AllMappings();
			foreach (MNode node_mapping in mappings)
			{
				GetDefaultFields(node_mapping, doc, result, cleanupstr, pagenum);
			}
			node_zones = definition.GetZones();
			GetAllZones(doc, result, cleanupstr, pagenum);
			doc.close();
		}

		private void GetAllZones(PDDocument doc, IDictionary<string, object> result, string cleanup, int pagenum)
		{
            if (node_zones == null) return;
            foreach (MNode node_zone in node_zones.GetElements())
            {
                var zones = new List<object>();

                // The y position of the first row. Each following row is char-height units lower,
                // 15 by default.
                int current_line = node_zone.GetAttribute("line", 0);
                int lineheight = node_zone.GetAttribute("char-height", 15);
                int max_lines = node_zone.GetAttribute("line-count", 1);

                int first_page_offset = node_zone.GetAttribute("first-page-offset", 0);

                // Page 0 adds first-page-offset, for a first page whose rows start lower down.
                if (pagenum == 0) current_line += first_page_offset;

                string zonename = node_zone.GetAttribute("name", "detalles");

                // Names the param whose emptiness ends the zone. A zone with no control-field
                // attribute looks up the key "0".
                string controlfield = node_zone.GetAttribute("control-field", "0");

                // Reads at most line-count rows and stops at the first row whose control field is
                // blank. That row is not added.
                for (int line = 0; line < max_lines; line++)
                {
                    var fields = new Dictionary<string, object>();
                    GetZoneFields(doc, node_zone, current_line, fields, cleanup, pagenum);
                    var field = fields.ContainsKey(controlfield) ? fields[controlfield].ToString() : "";
                    if (field.Trim() == "")
                    {
                        break;
                    }
                    zones.Add(fields);
                    current_line += lineheight;
                }


                // Rows are appended to an existing list under this zone name. If a non-list value
                // is already there, an error entry is recorded instead.
                if (result.ContainsKey(zonename))
                {
                    var item = result[zonename];
                    if (item is List<object>)
                    {
                        var list = item as List<object>;
                        foreach (var i in zones) list.Add(i);
                    }
                    else
                    {
                        result["error-detalles"] = "Ya existe un elemento de detalles " + zonename;
                    }
                }
                else
                {
                    result[zonename] = zones;
                }

            }
		}

		private void GetDefaultFields(MNode node_mapping, PDDocument doc, IDictionary<string, object> result, string cleanup, int pagenum)
		{
			PDFTextStripperByArea stripper = new PDFTextStripperByArea();
			var params_mapping = node_mapping.GetElements("ParamPos");
			int width = node_mapping.GetAttribute("char-width", 1);
			int height = node_mapping.GetAttribute("char-height", 1);
			// A page-num attribute on the map replaces the page passed in.
			int page = node_mapping.GetAttribute("page-num", pagenum);
			foreach (var paramn in params_mapping)
			{
				int col = paramn.GetAttribute("col", 0);
				int len = paramn.GetAttribute("length", 0) * width;
				int line = paramn.GetAttribute("line", 0);
				int hei = height;
				// Each region is keyed by param name. Only the width is scaled by char-width, so
				// col and line are used as given.
				stripper.addRegion(paramn.GetAttribute("param", "error"), new Rectangle(col, line, len, hei));
			}
			// The page is checked for being too large before a negative value is converted. Too
			// large a page records "error" and skips the map.
			if (page > doc.getDocumentCatalog().getAllPages().size())
			{
                result["error"] = "El número de página solicitado excede el número páginas del documento";
                return;
            }
            // Negative pages count from the end: -1 with 5 pages gives 5 + (-1) + 1 = 5, the last
            // page.
            if (page < 0) page = doc.getDocumentCatalog().getAllPages().size() + page + 1;
			
			stripper.extractRegions((PDPage)doc.getDocumentCatalog().getAllPages().get(page-1));

            foreach (var paramn in params_mapping)
            {
                string paramname = paramn.GetAttribute("param", "error");
                string text;
                string type = paramn.GetAttribute("type", "TEXT");
                string separator = paramn.GetAttribute("separator", ",");

                text = stripper.getTextForRegion(paramname);
                // Cleanup happens before the regex, so patterns must match the text after
                // cleaning.
                text = Regex.Replace(text, cleanup, "");

                string regex = paramn.GetAttribute("regex", "");
                if (regex != "")
                {
                    Match match = Regex.Match(text, regex);
                    if (match.Success) text = match.Value;
                }

                try
                {
                    // A name that is already used gets the first free suffix: "total", then
                    // "total-2", "total-3".
                    if (result.ContainsKey(paramname))
                    {
                        int count = 2;
                        while (result.ContainsKey(paramname + '-' + count.ToString())) count++;
                        result.Add(paramname + '-' + count.ToString(), FixField(text, type, separator));
                    }
                    else result.Add(paramname, FixField(text, type, separator));
                }
                catch (Exception ex)
                {
                    // The error entry is skipped when its key already exists.
                    try
                    {
                        result.Add("error-" + paramname, ex.Message + " (" + text + ")");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
			
		}

        /// <summary>
        /// Opens the PDF only to count its pages, then closes it.
        /// </summary>
        internal int NumeroPaginas(string ruta_entrada)
        {
            PDDocument doc = PDDocument.load(ruta_entrada);
            int count = doc.getNumberOfPages();
            doc.close();
            return count;
        }


        /// <summary>
        /// Fills one row: every ParamPos of the zone is read at the same y position, current_line,
        /// on page pagenum. Unlike GetDefaultFields, a negative page is converted before the range
        /// check.
        /// </summary>
        private void GetZoneFields(PDDocument doc, MNode zone_mapping, int current_line, IDictionary<string, object> result, string cleanup, int pagenum)
		{
			PDFTextStripperByArea stripper = new PDFTextStripperByArea();
			var params_mapping = zone_mapping.GetElements("ParamPos");
			int width = zone_mapping.GetAttribute("char-width", 1);
			int height = zone_mapping.GetAttribute("char-height", 1);
			int page = pagenum;
            if (page < 0) page = doc.getDocumentCatalog().getAllPages().size() + page + 1;
            foreach (var paramn in params_mapping)
			{
				int col = paramn.GetAttribute("col", 0);
				int len = paramn.GetAttribute("length", 0) * width;
				int line = current_line;
				int hei = height;
				stripper.addRegion(paramn.GetAttribute("param", "error"), new Rectangle(col, line, len, hei));
			}
            if (page > doc.getDocumentCatalog().getAllPages().size())
            {
                result.Add("error-pg-" + page.ToString(), "El número de página solicitado excede el número páginas del documento");
                return;
            }

            stripper.extractRegions((PDPage)doc.getDocumentCatalog().getAllPages().get(page-1));
			foreach (var paramn in params_mapping)
			{
				string paramname = paramn.GetAttribute("param", "error");
				string text;
				string type = paramn.GetAttribute("type", "TEXT");
				string separator = paramn.GetAttribute("separator", ",");
				text = stripper.getTextForRegion(paramname);
				text = Regex.Replace(text, cleanup, "");
				try
				{
					// A param name repeated within one row makes Add throw, and that is recorded
					// as an "error-" entry.
					result.Add(paramname, FixField(text, type, separator));
				}
				catch (Exception ex)
				{
					try
					{
						result.Add("error-" + paramname, ex.Message);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		private MDefinition definition;
		/// <summary>
		/// There is no TEXT branch, so TEXT, the default type here, only trims and escapes the
		/// characters &amp;, &lt; and &gt;.
		/// </summary>
		private string FixField(string field, string type, string separator)
		{
			if (type.Equals("NIT")) return RemoveForNit(field);
			else if (type.Equals("NUMBER")) return RemoveForNumber(field, separator);
			else if (type.Equals("DATE")) return FixDate(field);
			else if (type.Equals("TEXTDATE")) return FixTextDate(field.Trim());
			else return XMLEscape(field.Trim());
		}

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
		/// Without a separator, the later of the comma and the dot wins. "1.234,56" gives
		/// "1234.56", "1,234.56" gives "1234.56" and "12,5" gives "12.5". Because callers default
		/// the separator to ",", this branch runs only when an empty separator is given explicitly.
		/// </summary>
		public string RemoveForNumber(string S, string ASeparator)
		{
			string ret = "";
			char sep = ',';
			if (ASeparator.Length > 0)
			{
				sep = ASeparator[0];
			}
			else
			{
				int p1 = S.IndexOf(',');
				int p2 = S.IndexOf('.');
				if (p1 == p2)
				{
					sep = ' ';
				}
				else
					if (p1 > p2)
				{
					sep = ',';
				}
				else
				{
					sep = '.';
				}
			}


			for (int i = 0; i < S.Length; i++)
			{
				if (S[i] >= '0' && S[i] <= '9')
					ret += S[i];
				if (S[i] == sep)
					ret += ".";
			}
			if (ret != "" && S.IndexOf('-') >= 0) ret = "-" + ret;
			if (ret == "") ret = "0";
			return ret;
		}

		public string FixTextDate(string S)
		{
			return S;
		}

		/// <summary>
		/// Unparsable text throws. Callers catch this and store the message under "error-" plus the
		/// param name.
		/// </summary>
		public string FixDate(string S)
		{
			return DateTime.Parse(S).ToString("yyyy-MM-dd");

		}

		private string XMLEscape(string S)
		{
			return S.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

	}
}
