/*
 * Filters a tab-separated log file by date range and text, then writes the matches to a stream as
 * UTF-8: either a JSON array of column-named records or the original lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Belterel.Util
{
    /// <summary>
    /// Consulta el archivo historia.log que escribe el ejecutivo (columnas separadas por tabulador)
    /// </summary>
    public class LogReader
    {
        /// <summary>
        /// Names for the first eight tab-separated columns, in file order.
        /// </summary>
        static readonly string[] columnas = { "fecha", "semilla", "estado", "regla", "obrero", "tarea", "paso", "detalle" };
        string ruta;

        public LogReader(string ruta)
        {
            this.ruta = ruta;
        }

        public void Consultar(string filtro, DateTime desde, DateTime hasta, string formato, Stream salida)
        {
            var lineas = new List<string>();
            var registros = new List<Dictionary<string, string>>();
            foreach (string linea in File.ReadAllLines(ruta))
            {
                string[] valores = linea.Split('\t');
                DateTime fecha;
                // Lines whose first column does not parse as a date are skipped. Both ends of the
                // range are inclusive.
                if (!DateTime.TryParse(valores[0], out fecha) || fecha < desde || fecha > hasta)
                    continue;
                // The text filter is a case-insensitive substring test over the whole line, across
                // all columns.
                if (!string.IsNullOrEmpty(filtro) && linea.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                var registro = new Dictionary<string, string>();
                // Columns beyond the eighth are dropped, and a shorter line simply lacks the later
                // keys.
                for (int i = 0; i < valores.Length && i < columnas.Length; i++)
                    registro[columnas[i]] = valores[i];
                registros.Add(registro);
                lineas.Add(linea);
            }
            // Any formato other than "text/json" yields the matched lines joined by newlines.
            string texto = formato == "text/json" ? JsonUtil.Serialize(registros) : string.Join(Environment.NewLine, lineas);
            byte[] datos = Encoding.UTF8.GetBytes(texto);
            // The stream is neither rewound nor closed; the caller owns it.
            salida.Write(datos, 0, datos.Length);
        }
    }
}
