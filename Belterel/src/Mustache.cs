/*
 * Renders Nustache templates with extra helpers that are registered on each call when absent.
 * Aplicar renders text directly. AplicarSql first rewrites plain value tags into sql-valor calls
 * and renders; it then walks the result, turning each recorded value into a provider placeholder
 * plus an entry in a parameter list, and treats quoted literals and comments specially.
 * Thread-static fields carry the current data and the captured values from those entry points to
 * the helpers during one render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Cliver;
using Nustache.Core;

namespace Belterel
{
    public static class Mustache
    {
		/// <summary>
		/// Thread-static, so concurrent renders on different threads keep separate data.
		/// EjecutarRegla reads it to pass the request fields along.
		/// </summary>
		[ThreadStatic]
        static object initial_data;
        /// <summary>
        /// Set only while an AplicarSql call runs on this thread. SQLValor appends into it, so
        /// sql-valor depends on that call being in progress.
        /// </summary>
        [ThreadStatic]
        static List<object> valores_sql;
        /// <summary>
        /// Control char written in place of each captured value. AplicarSql treats every occurrence
        /// in the rendered text as a value slot, so template text must not contain it.
        /// </summary>
        const char MarcaSql = '\u0001';
        /// <summary>
        /// Group 1 is the tag name and group 2 any arguments. The rule for the name's first char
        /// keeps section, inverted, closing, comment, partial and delimiter tags ({{#x}}, {{^x}},
        /// {{/x}}, {{!x}}, {{&gt;x}}, {{=x}}) from matching, while {{&amp;x}} and triple braces
        /// still match.
        /// </summary>
        static readonly Regex EtiquetaSql = new Regex(@"\{\{\{?\s*&?\s*([^\s{}#^/!>=&][^\s{}]*)([^{}]*?)\}?\}\}");

        public static void LookupHelper(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
		{
            // The named options t, i and c win over positional arguments 0, 1 and 2. A value
            // missing from both throws. Whatever Buscador.Buscar returns for the three strings is
            // written.
            var tabla = options != null && options.ContainsKey("t") ? options["t"] : null;
            if (tabla == null) tabla = arguments[0];
            var llave = options != null && options.ContainsKey("i") ? options["i"] : null;
            if (llave == null) llave = arguments[1];
            var campo = options != null && options.ContainsKey("c") ? options["c"] : null;
            if (campo == null) campo = arguments[2];
            context.Write(Buscador.Buscar(tabla.ToString(), llave.ToString(), campo.ToString()));
        }

        /// <summary>
        /// Formatear una fecha
        /// </summary>
        /// <param name="arguments0">FECHA - cualquier fecha, si no es fecha, se intentará convertirla</param>
        /// <param name="format">FORMATO - cadena de formato</param>
        static void FormatDateTime(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            if (arguments != null && arguments.Count > 0)
            {
                DateTime date = DateTime.Now;
                string cadena = "";
                // With a null first argument the current time is formatted. A value that is not a
                // DateTime is parsed with the day before the month.
                if (arguments[0] != null)
                {
                    cadena = arguments[0].ToString();
					if (arguments[0] is DateTime)
						date = (DateTime)arguments[0];
					else
                        DateTimeRoutines.TryParseDateOrTime(cadena, DateTimeRoutines.DateTimeFormat.UK_DATE, out date);
                }
                string format = "";
                if (options != null && options.ContainsKey("format"))
                    format = options["format"] as string;

                try
				{
					if (format != "")
						context.Write(date.ToString(format));
					else
						context.Write(date.ToString());
                }
                catch (Exception ex)
                {
                    throw new FormatException(ex.Message + " - Valor: " + cadena + " Formato: " + format);
                }
			}
		}

        /// <summary>
        /// Formatear un numero
        /// </summary>
        /// <param name="arguments0">NUMERO - cualquier numero, si no es numero, se intentará convertirlo</param>
        /// <param name="format">FORMATO - cadena de formato</param>
        static void FormatNumber(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            try
            {
                if (arguments != null && arguments.Count > 0 && arguments[0] != null)
                {
                    decimal numero;
                    // Known numeric types convert directly. Anything else is parsed from its text
                    // with invariant culture, so "1234.5" uses a dot decimal separator. The
                    // default "N" format adds group separators and two decimals for the current
                    // culture, e.g. "1,234.50" under en-US.
                    if (arguments[0] is decimal)
                        numero = (decimal)arguments[0];
                    else if (arguments[0] is float)
                        numero = Convert.ToDecimal((float)arguments[0]);
                    else if (arguments[0] is double)
                        numero = Convert.ToDecimal((double)arguments[0]);
                    else if (arguments[0] is int)
                        numero = Convert.ToDecimal((int)arguments[0]);
                    else
                        numero = Convert.ToDecimal(arguments[0].ToString(), CultureInfo.InvariantCulture);

                    if (options != null && options.ContainsKey("format"))
                        context.Write(numero.ToString(options["format"] as string));
                    else
                        context.Write(numero.ToString("N"));
                }
            }
            catch (Exception)
            {
                // A conversion or format failure writes the argument unchanged instead of breaking
                // the render.
                context.Write(arguments[0].ToString());
            }
        }

        static void DianDV(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            if (arguments != null && arguments.Count > 0 && arguments[0] != null)
            {
                // Weights apply from the rightmost digit, so at most 15 digits fit. Any char other
                // than a digit left after stripping dots, commas and spaces makes the conversion
                // throw.
                int[] vpesos = { 3, 7, 13, 17, 19, 23, 29, 37, 41, 43, 47, 53, 59, 67, 71 };
                string vnum = arguments[0].ToString().Replace(".", "").Replace(",", "").Replace(" ", "");
                int vlen = vnum.Length;     //Se halla la longitud del numero recibido
                int vacu = 0;            //acumulador
                for (short i = 0; i < vlen; i++)
                {
                    int vdigito = Convert.ToInt16((vnum[vlen - 1 - i]).ToString());
                    vacu += vdigito * vpesos[i];
                }
                int vmod = vacu % 11;

                // Example "12": 2·3 + 1·7 = 13, and 13 % 11 = 2. Since 2 is above 1, 11 − 2 = 9 is
                // written. Remainders 0 and 1 are written as they are.
                int vmoddv = (vmod > 1) ? (11 - vmod) : vmod;
                context.Write(vmoddv.ToString());
            }
        }

        /// <summary>
        /// Leer un archivo JSON
        /// </summary>
        /// <param name="arguments0">ARCHIVO - donde leer el JSON</param>
        static void JsonFile(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            try
            {
                if (arguments != null && arguments.Count > 0 && arguments[0] != null)
                {
                    // Block helper: the block body renders with the parsed file as its context. On
                    // any failure the error message is written and the body renders against the
                    // raw arguments instead.
                    var archivo = arguments[0].ToString();
                    var filestring = File.ReadAllText(archivo);
                    var diccionario = JsonUtil.Parse<Dictionary<string, object>>(filestring);
                    fn(diccionario);
                }
            }
            catch (Exception ex)
            {
                context.Write(ex.Message);
                fn(arguments);
            }
        }

        /// <summary>
        /// Leer un archivo de registro ( clave = valor )
        /// </summary>
        /// <param name="arguments0">ARCHIVO - donde leer el formato</param>
        static void IniFile(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            try
            {
                if (arguments != null && arguments.Count > 0 && arguments[0] != null)
                {
                    var archivo = arguments[0].ToString();
                    // ReadIni returns an empty dictionary for a missing file, so that case renders
                    // the block with no values rather than reaching the catch.
                    var diccionario = IniUtil.ReadIni(archivo);
                    fn(diccionario);
                }
            }
            catch (Exception ex)
            {
                context.Write(ex.Message);
                fn(arguments);
            }
        }

        /// <summary>
        /// Invocar una regla con parámetros
        /// </summary>
        /// <param name="options">Cualquier argumento que necesite la regla, incluido el nombre de la regla</param>
        static void EjecutarRegla(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            try
            {
                if (options != null && options.Count > 0)
                {
                    // Named options, including the rule name, become the request arguments. When
                    // the render data is a NameValueCollection its keys are added too, and a key
                    // already among the options makes Add throw, which lands in the catch.
                    Dictionary<string, object> argumentos = new Dictionary<string, object>(options);
                    if (initial_data is System.Collections.Specialized.NameValueCollection)
                    {
                        var nmv = (System.Collections.Specialized.NameValueCollection)initial_data;
                        foreach (var key in nmv.AllKeys)
                            argumentos.Add(key, nmv.Get(key));
                    }
                    var newdata = WebHelper.EjecutarSolicitud(argumentos);
                    fn(newdata);
                }
            }
            catch (Exception ex)
            {
                context.Write(ex.Message);
                fn(arguments);
            }
        }

        static void SQLEscape(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            if (arguments != null && arguments.Count > 0 && arguments[0] != null)
            {
                var orig = arguments[0].ToString();
                // Doubles single quotes for use inside a SQL literal: O'Brien becomes O''Brien.
                // AplicarSql rewrites sql-quote tags to sql-valor, so this helper runs only under
                // Aplicar.
                var esca = orig.Replace("'", "''");
                context.Write(esca);
            }
        }

        /// <summary>
        /// Un valor de una plantilla SQL (AplicarSql): escribe la marca y guarda el valor, que llega a la base como parámetro
        /// </summary>
        static void SQLValor(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            // Values are appended in render order, so the n-th mark in the output matches the n-th
            // entry. A call with no arguments records null.
            valores_sql.Add(arguments != null && arguments.Count > 0 ? arguments[0] : null);
            context.Write(MarcaSql.ToString());
        }


        /// <summary>
        /// Nustache's helper registry is static. The Contains checks let every render call this and
        /// keep any helper already registered under the same name.
        /// </summary>
        static void RegisterHelpers()
        {
            // hlookup tabla index clave
            if (!Helpers.Contains("buscar"))
                Helpers.Register("buscar", new Helper(LookupHelper));
            if (!Helpers.Contains("lookup"))
                Helpers.Register("lookup", new Helper(LookupHelper));
            if (!Helpers.Contains("format-date"))
                Helpers.Register("format-date", new Helper(FormatDateTime));
            if (!Helpers.Contains("format-time"))
                Helpers.Register("format-time", new Helper(FormatDateTime));
            if (!Helpers.Contains("format-number"))
                Helpers.Register("format-number", new Helper(FormatNumber));
            if (!Helpers.Contains("dian-dv"))
                Helpers.Register("dian-dv", new Helper(DianDV));
            if (!Helpers.Contains("json-file"))
                Helpers.Register("json-file", new Helper(JsonFile));
            if (!Helpers.Contains("ini-file"))
                Helpers.Register("ini-file", new Helper(IniFile));
            if (!Helpers.Contains("belterel"))
                Helpers.Register("belterel", new Helper(EjecutarRegla));
            if (!Helpers.Contains("sql-quote"))
                Helpers.Register("sql-quote", new Helper(SQLEscape));
            if (!Helpers.Contains("sql-valor"))
                Helpers.Register("sql-valor", new Helper(SQLValor));
        }

        public static string Aplicar(string template, object data)
        {
            RegisterHelpers();
            // Stored before rendering so helpers such as belterel can read it during this render.
            initial_data = data;
            var result = Nustache.Core.Render.StringToString(template, data);
			return result;
        }

        /// <summary>
        /// Aplicar una plantilla SQL: cada {{campo}}, {{{campo}}} o {{sql-quote campo}} queda como un marcador del proveedor
        /// (marcador con su número: "@p{0}", "?", ":p{0}") y su valor va a valores, en el orden del texto. Un literal '...' o "..."
        /// que lleva campos (también N'...') queda entero como un marcador, con su texto como valor; en un comentario -- o /* */ el campo no va.
        /// Con propios, cada marcador :nombre que la plantilla ya trae (el :1 de oracle-blob y oracle-clob) toma su lugar en valores con null.
        /// </summary>
        public static string AplicarSql(string template, object data, string marcador, List<object> valores, bool propios = false)
        {
            RegisterHelpers();
            initial_data = data;
            // The previous list is saved and restored in finally. An AplicarSql started during
            // another one's render on the same thread therefore gets its own list, and the outer
            // list is back in place afterwards, even after an exception.
            var anteriores = valores_sql;
            var campos = valores_sql = new List<object>();
            string texto;
            try
            {
                // Example: "WHERE id = {{id}}" becomes "WHERE id = {{sql-valor id}}", which
                // renders to "WHERE id = " plus one mark, with campos holding the id value.
                texto = Nustache.Core.Render.StringToString(EtiquetaSql.Replace(template, MarcarValor), data);
            }
            finally { valores_sql = anteriores; }
            var sql = new StringBuilder();
            // k indexes the next unconsumed entry of campos. Every mark advances it once, whether
            // the mark becomes a placeholder, joins a literal or is dropped in a comment, so later
            // values stay aligned.
            int k = 0;
            for (int i = 0; i < texto.Length; i++)
            {
                // sig is the following char, or a space past the end, so the lookahead tests never
                // index out of range.
                char c = texto[i], sig = i + 1 < texto.Length ? texto[i + 1] : ' ';
                if (c == '\'' || c == '"')
                {
                    var literal = new StringBuilder();
                    bool conValor = false;
                    int fin = i + 1;
                    // The scan stops at the first quote that is not followed by another. A doubled
                    // quote is kept once and both chars are skipped. Each mark inside adds its
                    // value's text, with null giving "".
                    for (; fin < texto.Length && (texto[fin] != c || (fin + 1 < texto.Length && texto[fin + 1] == c)); fin++)
                        if (texto[fin] == c) literal.Append(texto[fin++]);
                        else if (texto[fin] == MarcaSql) { literal.Append(Convert.ToString(campos[k++])); conValor = true; }
                        else literal.Append(texto[fin]);
                    if (conValor && fin < texto.Length && i > 0 && (texto[i - 1] == 'N' || texto[i - 1] == 'n') && (i == 1 || !char.IsLetterOrDigit(texto[i - 2]) && texto[i - 2] != '_')) sql.Length--; // N'...'
                    // Example: 'Sr. {{nombre}}' with nombre "Ana" and marcador "@p{0}" becomes @p0
                    // and adds "Sr. Ana" to valores. Literals without marks, and unterminated
                    // ones, are copied verbatim.
                    if (conValor && fin < texto.Length) { sql.Append(string.Format(marcador, valores.Count)); valores.Add(literal.ToString()); }
                    else sql.Append(texto, i, Math.Min(fin + 1, texto.Length) - i);
                    i = fin;
                }
                else if ((c == '-' && sig == '-') || (c == '/' && sig == '*'))
                {
                    int fin = c == '-' ? texto.IndexOf('\n', i) : texto.IndexOf("*/", i + 2) + 1;
                    for (fin = fin <= 0 ? texto.Length - 1 : fin; i <= fin; i++)
                        if (texto[i] == MarcaSql) k++; else sql.Append(texto[i]);
                    // The inner loop leaves i one past fin. Stepping back lets the outer increment
                    // land on the next unread char.
                    i--;
                }
                else if (c == MarcaSql) { sql.Append(string.Format(marcador, valores.Count)); valores.Add(campos[k++] ?? DBNull.Value); }
                else
                {
                    // With propios, a :name already in the template reserves its own slot with
                    // null, so generated placeholders number after it. For example, ":1 ... {{x}}"
                    // with ":p{0}" gives ":1 ... :p1".
                    if (propios && c == ':' && (char.IsLetterOrDigit(sig) || sig == '_')) valores.Add(null);
                    sql.Append(c);
                }
            }
            return sql.ToString();
        }

        static string MarcarValor(Match m)
        {
            // Examples: {{campo}} and {{sql-quote campo}} both become {{sql-valor campo}}.
            // {{format-date f}}, {{else}} and a bare registered helper name stay as written.
            string nombre = m.Groups[1].Value, resto = m.Groups[2].Value.Trim();
            if (nombre == "sql-quote" && resto != "") return "{{sql-valor " + resto + "}}";
            return resto != "" || nombre == "else" || Helpers.Contains(nombre) ? m.Value : "{{sql-valor " + nombre + "}}";
        }
    }
}
