/*
 * Loads a semicolon-separated CSV table into memory, keyed by its first column. The folder comes
 * from the ruta-tablas app setting and the file name is the table name plus ".csv". The first line
 * supplies the column names, and each later non-blank line becomes one record that maps column
 * names to values.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace Belterel
{
    class TablaMemoria : ITabla
    {
        IDictionary<string, IDictionary<string, string>> registros = new Dictionary<string, IDictionary<string, string>>();

        public IDictionary<string, string> ObtenerRegistro(string llave)
        {
            // A key that is not in the table throws KeyNotFoundException.
            return registros[llave];
        }

        public TablaMemoria(string origen)
        {
            var ruta = ConfigurationManager.AppSettings["ruta-tablas"];
            if (ruta == null)
            {
                // Throwing here also stops Buscador from caching the table.
                throw new ErrorTablas("No se ha especificado la opción de configuración ruta-tablas");
            }
            // Read with the system default encoding, so the files must be saved in that code page.
            using (var reader = new StreamReader($@"{ruta}{Path.DirectorySeparatorChar}{origen}.csv", System.Text.Encoding.Default))
            {
                var encabezados = reader.ReadLine().Split(';');
                var linea = reader.ReadLine();
                while (linea != null)
                {
                    var valores = linea.Split(';');
                    // Blank lines are skipped, but whitespace-only lines count as blank only after
                    // Trim.
                    if (linea.Trim().Length < 1)
                    {
                        linea = reader.ReadLine();
                        continue;
                    }
                    IDictionary<string, string> data = new Dictionary<string, string>();

                    // Values pair up to the shorter of the two rows, so extra values are dropped
                    // and missing trailing columns are left out of the record.
                    for (int j = 0; j < valores.Length && j < encabezados.Length; j++)
                    {
                        data.Add(encabezados[j], valores[j]);
                    }

                    // Keyed by the first value. A repeated key makes Add throw, and the whole
                    // table fails to load.
                    this.registros.Add(valores[0], data);
                    linea = reader.ReadLine();
                }
            }
        }
    }
}
