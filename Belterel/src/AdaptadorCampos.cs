/*
 * Exposes a field map through the standard string-to-object dictionary interface, so code that
 * expects an IDictionary can read and write fields. Only the indexer works: reads go to the map's
 * GetValue and writes go to the map's own indexer. Every other member, including Count, Keys,
 * enumeration, ContainsKey and TryGetValue, throws NotSupportedException. Callers must therefore
 * use plain key access and must not enumerate, test or count the adapter.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Belterel
{
    class AdaptadorCampos : IDictionary<string, object>
    {
        /// <summary>
        /// Wrapped map that every indexer read and write goes to; it is set once in the
        /// constructor.
        /// </summary>
        MapaCampos mapa;

        public AdaptadorCampos(MapaCampos mapa)
        {
            this.mapa = mapa;
        }
        /// <summary>
        /// Reads call GetValue rather than the map's indexer, so lookup rules for a missing key are
        /// those of MapaCampos, not of this adapter.
        /// </summary>
        public object this[string key] { get => mapa.GetValue(key); set => mapa[key]=value; }

        public int Count => throw new NotSupportedException();

        public bool IsReadOnly => throw new NotSupportedException();

        public ICollection<string> Keys => throw new NotSupportedException();

        public ICollection<object> Values => throw new NotSupportedException();

        public void Add(KeyValuePair<string, object> item)
        {
            throw new NotSupportedException();
        }

        public void Add(string key, object value)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            throw new NotSupportedException();
        }

        public bool ContainsKey(string key)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            throw new NotSupportedException();
        }

        public bool Remove(string key)
        {
            throw new NotSupportedException();
        }

        public bool TryGetValue(string key, out object value)
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }
    }
}
