using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Cliver;
using Nustache.Core;

namespace Belterel
{
    public static class Mustache
    {
		[ThreadStatic]
        static object initial_data;

        public static void LookupHelper(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
		{
            var tabla = options != null && options.ContainsKey("t") ? options["t"] : null;
            if (tabla == null) tabla = arguments[0];
            var campo = options != null && options.ContainsKey("i") ? options["i"] : null;
            if (campo == null) campo = arguments[1];
            var clave = options != null && options.ContainsKey("c") ? options["c"] : null;
            if (clave == null) clave = arguments[2];
            context.Write(Buscador.Buscar(tabla.ToString(), campo.ToString(), clave.ToString()));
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
                context.Write(arguments[0].ToString());
            }
        }

        static void DianDV(RenderContext context, IList<object> arguments, IDictionary<string, object> options, RenderBlock fn, RenderBlock inverse)
        {
            if (arguments != null && arguments.Count > 0 && arguments[0] != null)
            {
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
                var esca = orig.Replace("'", "''");
                context.Write(esca);
            }
        }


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
        }

        public static string Aplicar(string template, object data)
        {
            RegisterHelpers();
            initial_data = data;
            var result = Nustache.Core.Render.StringToString(template, data);
			return result;
        }
    }
}
