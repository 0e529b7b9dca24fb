using System;
using System.Collections.Generic;
using System.IO;
namespace Belterel
{
	/// <summary>
	/// Reads a sample file line by line and fills a dictionary with the fields that the XML mapping
	/// definition locates.
	/// </summary>
	public class Builder
	{
		#region Private fields

		ILog log;

		#endregion

		#region Public Methods

		/// <summary>
		/// Inicializa una instancia de la clase Builder 
		/// </summary>
		public Builder(ILog log)
		{
			this.log = log;
		}

		/// <summary>
		/// Toma un archivo, carga el mapa de posiciones, y extrae la información
		/// </summary>
		/// <param name="ruta_definicion">fichero de definición de mapeo (xml)</param>
		/// <param name="path_file">archivo de muestra</param>
		/// <returns>Retorna un diccionario con los parámetros que contenía el archivo</returns>
		public Dictionary<string, object> CapturarParametros(string ruta_definicion, string path_file)
		{

			Dictionary<string, object> paramsFile = new Dictionary<string, object>();
			// Declared outside the try so the catch can log the last line read; it is still empty
			// if the failure happens before the first read.
			string line = "";
			try
			{
				MDefinition mDefinition = new MDefinition(ruta_definicion);
				bool useZones = mDefinition.UseZones();

				Mapper mapper = new Mapper(mDefinition, paramsFile, log);
				mapper.Separator = "";

				using (StreamReader reader = new StreamReader(path_file))
				{
					// Each line, numbered from 1, goes in turn through position, zone (only when
					// the definition uses zones), label and regex search, all writing into
					// paramsFile.
					int numLine = 0;
					line = reader.ReadLine();
					while (line != null)
					{
						numLine++;
						//Busqueda segun definición por posición
						mapper.AddFieldsOnLine(numLine, line);

						if (useZones)
						{
							//Búsqueda segun definición de zonas
							mapper.AddFieldsForZones(numLine, line);
						}


						//Búsqueda segun LABELS
						mapper.AddLabelsOnLine(numLine, line);

						//Búsqueda con regex
						mapper.AddRegex(numLine, line);

						line = reader.ReadLine();
					}
				}
				return paramsFile;
			}
			catch (Exception ex)
			{
				log.Error("Builder", ex, line);
				throw ex;
			}
		}
		#endregion

	}

}
