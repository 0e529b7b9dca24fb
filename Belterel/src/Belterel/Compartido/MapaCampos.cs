/*
 * Stores named fields in layers. A map falls back to a parent chain for keys it lacks and to a
 * secondary map for values that are null or empty. A missing field reads as "". Writes always go
 * to the map's own dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belterel
{
    public class MapaCampos
    {
        private Dictionary<string, Object> campos = new Dictionary<string, object>();
        private MapaCampos padre;
        private MapaCampos madre;

        public Object this[string index]
        {
            get
            {
                return GetValue(index);
            }
            set
            {
                campos[index] = value;
            }
        }

        /// <summary>
        /// Checks the own entry first. The parent is tried only if the key is absent, and madre
        /// only if the result so far is null or "". A null still left is traced and returned as "",
        /// so callers never get null. A key stored locally as "" skips the parent but can still be
        /// filled from madre.
        /// </summary>
        public Object GetValue(string index)
        {
            object res;
            bool encontrado = campos.TryGetValue(index, out res);
            if (!encontrado && padre != null)
                res = padre[index];
            if ((res == null || res.ToString() == "") && madre != null)
                res = madre[index];
            if (res == null)
            {
                System.Diagnostics.Trace.TraceWarning("Campo solicitado no existe en MapaCampos: " + index);
                return "";
            }

            return res;
        }

        public MapaCampos(MapaCampos padre)
        {
            this.padre = padre;
            this.madre = null;
        }
        public MapaCampos(MapaCampos padre, MapaCampos madre)
        {
            this.padre = padre;
            this.madre = madre;
        }


        public string Serializar()
        {
            // Only own entries are written, with __archivo's value blanked. Inherited fields are
            // omitted.
            var v = campos.Select(d => String.Format("\"{0}\": \"{1}\"", d.Key, d.Key== "__archivo"? "": d.Value));
            return "{" + string.Join(", \n", v) + "}";
        }

        /// <summary>
        /// Accede a un diccionario de solo lectura del estado actual de los campos
        /// </summary>
        /// <returns>El diccionario</returns>
        public IDictionary<string, object> Diccionario
        {
            get
            {
                return CopiarDiccionario();
            }
        }


        /// <summary>
        /// Accede al diccionario de campos directamente
        /// </summary>
        /// <returns>El diccionario</returns>
        public IDictionary<string, object> DiccionarioInterno
        {
            get
            {
                // Live own dictionary without inherited fields. Changes here change the map,
                // unlike changes to Diccionario's copy.
                return this.campos;
            }
        }


        

        /// <summary>
        /// Crea un nuevo diccionario de solo lectura con el estado actual de los campos
        /// </summary>
        /// <returns>El diccionario</returns>
        private IDictionary<string, object> CopiarDiccionario()
        {
            IDictionary<string, object> c = new Dictionary<string, object>();
            foreach (var k in this.campos)
            {
                c.Add(k);
            }
            // Ancestors merge nearest first and only add absent keys, so a closer value wins even
            // when null or empty.
            MapaCampos p = this.padre;
            while (p != null)
            {
                foreach (var k in p.campos)
                {
                    if (!c.ContainsKey(k.Key))
                    {
                        c.Add(k);
                    }
                }
                p = p.padre;
            }
            // madre's merged view then fills keys that are missing, null or "", the same rule
            // GetValue applies.
            if (madre != null)
                foreach (var k in madre.Diccionario)
                    if (!c.ContainsKey(k.Key) || c[k.Key] == null || c[k.Key].ToString() == "") c[k.Key] = k.Value;

            return c;
        }

        public void CopiarDesde(MapaCampos origen)
        {
            // Copies only origen's own entries, overwriting matching keys. Its parent and madre
            // are not followed.
            foreach(var c in origen.campos)
            {
                campos[c.Key] = c.Value;
            }
        }
       
    }
}
