/*
 * Looks up one field of one record in a named CSV-backed table, loading each table only once and
 * keeping it cached for later searches.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Belterel
{
    public static class Buscador
    {
        /// <summary>
        /// One TablaMemoria per table name for the life of the process. If a load throws, nothing
        /// is cached, so the next call tries again.
        /// </summary>
        static IDictionary<string, ITabla> cache = new Dictionary<string, ITabla>();

        private static IDictionary<string, string> ObtenerRegistro(string nombretabla, string llave)
        {
            ITabla tabla;
            if (!cache.TryGetValue(nombretabla, out tabla))
            {
                tabla = new TablaMemoria(nombretabla);
                cache.Add(nombretabla, tabla);
            }
            return tabla.ObtenerRegistro(llave);
        }

        public static string Buscar(string tabla, string llave, string campo = "")
        {
            var registro = ObtenerRegistro(tabla, llave);
            // With the default campo "", this returns the column whose header is empty. A missing
            // key or column throws KeyNotFoundException.
            return registro[campo];
        }
    }
}
