/*
 * Locates the shared configuration folder and merges JSON or INI settings into variable
 * dictionaries. The base folder is resolved once and then cached in static fields: it comes from
 * the ruta-config app setting or a fixed network path, or from a relative "..\config\" when that
 * folder does not exist. AdaptarConfig loads a flow's JSON file with CargarConfig, expands each
 * value with Mustache against the current variables and writes the results, recording a short
 * trace under __config_log. CargarGlobales reads global.ini into the static Globales dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Collections;

namespace Belterel
{
	public class Informador
	{
		/// <summary>
		/// Once iniciado is set, carpeta_base is never recomputed for the life of the process.
		/// </summary>
		private static bool iniciado = false;
		private static string carpeta_base = "";

		public static Dictionary<string, object> Globales = new Dictionary<string, object>();

		private static string EncontrarServidor()
		{

			string ruta = "";
			// La carpeta de configuraciones de flujo
			// Buscar en la configuración 
			ruta = System.Configuration.ConfigurationManager.AppSettings["ruta-config"];

			if (ruta == null)
			{
				ruta = @"\\belterel\config";
			}
			// The existence check applies both to the configured path and to the built-in default.
			if (Directory.Exists(ruta))
			{
				return ruta;
			}
			else
			{
				return @"..\config\";
			}

		}

		/// <summary>
		/// Encuentra y devuelve la carpeta de configuración del flujo
		/// </summary>
		/// <param name="carpeta"></param>
		/// <returns></returns>
		public static string CarpetaConfiguracion(string carpeta)
		{
			if (!iniciado)
			{
				carpeta_base = EncontrarServidor();
				iniciado = true;
			}
			
			// For example, base "\\belterel\config" and carpeta "flujo1" give
			// "\\belterel\config\flujo1" with Windows separators.
			return carpeta_base + Path.DirectorySeparatorChar + carpeta;
		}

		public static string ArchivoConfiguracion(string carpeta, string archivo)
		{
			string scarpeta = CarpetaConfiguracion(carpeta);
			return scarpeta + Path.DirectorySeparatorChar + archivo;
		}

		public static void AdaptarVariables(IDictionary<string, string> variables, IDictionary<string, object> config)
		{
			foreach (KeyValuePair<string, object> entry in config)
			{
				// Values are expanded in config order into the same dictionary, so a later entry
				// can use one written earlier; each value is turned into text with ToString.
				string nuevo = Mustache.Aplicar(entry.Value.ToString(), variables);
				variables[entry.Key] = nuevo;
			}
		}

		public static void AdaptarVariables(IDictionary<string, object> variables, IDictionary<string, object> config)
		{
			foreach (KeyValuePair<string, object> entry in config)
			{
				string nuevo = Mustache.Aplicar(entry.Value.ToString(), variables);
				variables[entry.Key] = nuevo;
			}
		}

		public static void AdaptarVariables(IDictionary<string, object> variables, IDictionary<string, object> config, IDictionary<string, object> salida)
		{
			foreach (KeyValuePair<string, object> entry in config)
			{
				string nuevo = Mustache.Aplicar(entry.Value.ToString(), variables);
				// Results go into salida while expansion reads only variables, so entries cannot
				// refer to each other unless salida is the same dictionary.
				salida[entry.Key] = nuevo;
			}
		}



		public static bool AdaptarConfig(IDictionary<string, string> variables, string carpeta, string archivo)
		{
			StringBuilder sb = new StringBuilder();
			string ruta_config = ArchivoConfiguracion(carpeta, archivo);
			sb.AppendLine("Buscando carpeta " + ruta_config);

			if (!File.Exists(ruta_config))
			{
				sb.AppendLine("No se encontró la carpeta");
				// Add is used rather than the indexer, so the dictionary must not already contain
				// __config_log, or an ArgumentException is thrown.
				variables.Add("__config_log", sb.ToString());
				return false;
			}
			try
			{
				// Read, JSON or Mustache errors are caught, recorded in the trace and reported as
				// false.
				Dictionary<string, object> nuevas_var = CargarConfig(ruta_config);
				sb.AppendLine("Cargando " + nuevas_var.Count + " variables");
				AdaptarVariables(variables, nuevas_var);
				variables.Add("__config_log", sb.ToString());
				return true;
			}
			catch (Exception ex)
			{
				sb.AppendLine("Error al cargar " + ex.Message);
				variables.Add("__config_log", sb.ToString());
				return false;
			}
		}

		public static bool AdaptarConfig(IDictionary<string, object> variables, string carpeta, string archivo)
		{
			StringBuilder sb = new StringBuilder();

			string ruta_config = ArchivoConfiguracion(carpeta, archivo);
			sb.AppendLine("Buscando carpeta " + ruta_config);

			if (!File.Exists(ruta_config))
			{
				sb.AppendLine("No se encontró la carpeta");
				variables.Add("__config_log", sb.ToString());
				return false;
			}
			try
			{
				Dictionary<string, object> nuevas_var = CargarConfig(ruta_config);
				sb.AppendLine("Cargando " + nuevas_var.Count + " variables");
				AdaptarVariables(variables, nuevas_var);
				variables.Add("__config_log", sb.ToString());
				return true;
			}
			catch (Exception ex)
			{
				sb.AppendLine("Error al cargar " + ex.Message);
				variables.Add("__config_log", sb.ToString());
				return false;
			}
		}
		public static bool AdaptarConfig(IDictionary<string, object> variables,IDictionary<string, object> salida, string carpeta, string archivo)
		{
			StringBuilder sb = new StringBuilder();

			string ruta_config = ArchivoConfiguracion(carpeta, archivo);
			sb.AppendLine("Buscando carpeta " + ruta_config);

			if (!File.Exists(ruta_config))
			{
				sb.AppendLine("No se encontró la carpeta");
				variables.Add("__config_log", sb.ToString());
				return false;
			}
			try
			{
				Dictionary<string, object> nuevas_var = CargarConfig(ruta_config);
				sb.AppendLine("Cargando " + nuevas_var.Count + " variables");
				// The expanded values go to salida; variables receives only the __config_log
				// trace.
				AdaptarVariables(variables, nuevas_var, salida);
				variables.Add("__config_log", sb.ToString());
				return true;
			}
			catch (Exception ex)
			{
				sb.AppendLine("Error al cargar " + ex.Message);
				variables.Add("__config_log", sb.ToString());
				return false;
			}
		}
		public static Dictionary<string, object> CargarConfig(string ruta_config)
		{
			// The whole file is read as UTF-8 and must hold a JSON object, which is parsed into a
			// dictionary.
			string datos = File.ReadAllText(ruta_config, Encoding.UTF8);
			Dictionary<string, object> resultado = JsonUtil.Parse<Dictionary<string, object>>(datos);
			return resultado;
		}


		/// <summary>
		/// Skips blank lines, lines starting with ';' or '#', and section headers, so keys from all
		/// sections share one dictionary and later keys overwrite earlier ones; a line is split at
		/// its first '=', so "url = a=b" gives key "url" and value "a=b".
		/// </summary>
		private static void LeerIni(string ruta, Dictionary<string, object> dest)
		{
			// Parse the file.
			string sr = File.ReadAllText(ruta);
			using (StringReader reader = new StringReader(sr))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					if (line.Trim() == "") continue;
					string primero = line.TrimStart().Substring(0, 1);
					if (primero != ";" && primero != "#" && primero != "[")
					{
						// find  the equal sign
						int i = line.IndexOf('=');
						// A line with no '=', or one that starts with '=', is ignored.
						if (i > 0)
						{
							string param = line.Substring(0, i).Trim();
							string valor = line.Substring(i + 1).Trim();
							dest[param] = valor;
						}
					}
				}

			}
		}

		public static void CargarGlobales()
		{
			// The file name is passed as the folder, so global.ini must sit directly in the base
			// configuration folder.
			string archivo = CarpetaConfiguracion("global.ini");
			LeerIni(archivo, Globales);
		}


	}
}
