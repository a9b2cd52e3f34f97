/*
 * Two-level dictionary addressed by a pair of keys, with inner dictionaries created as needed.
 */
using System.Collections.Generic;

namespace LormeNix.Parse.Data
{
    public class MultiDictionary<K1, K2, V>
    {
        public V this[K1 key1, K2 key2]
        {
            get
            {
                V result;
                if (dict.TryGetValue(key1, out var innerDict) && innerDict.TryGetValue(key2, out result))
                {
                    return result;
                }
                // A missing pair returns default(V) instead of throwing, for example null for
                // string or 0 for int.
                return default(V);
            }
            set
            {
                if (!dict.ContainsKey(key1))
                {
                    // The inner dictionary is created on the first write for a new outer key.
                    dict[key1] = new Dictionary<K2, V>();
                }
                dict[key1][key2] = value;
            }
        }

        private readonly Dictionary<K1, Dictionary<K2, V>> dict = new Dictionary<K1, Dictionary<K2, V>>();
    }
}
