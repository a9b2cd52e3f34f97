using System.Collections.Generic;

namespace LormeNix.Rest.Utils
{
    /// <summary>
    /// General-purpose two key to one value dictionary. Can be used as substitute for Dictionary&lt;K1, Dictionary&lt;K2, V&gt;&gt;.
    /// </summary>
    /// <typeparam name="K1">The type of the first dictionary key. It must not be null</typeparam>
    /// <typeparam name="K2">The type of the second dictionary key. It must not be null</typeparam>
    /// <typeparam name="V">The type of the dictionary values</typeparam>
    public class MultiDictionary <K1, K2, V>
    {
        /// <summary>
        /// This is the storage object that maps K1 to Dictionary&lt;K2,V&gt;. It must be a Dictionary&lt;K1,Dictionary&lt;K2,V&gt;&gt; 
        /// and not an actual MultiDictionary
        /// </summary>
        private readonly Dictionary<K1, Dictionary<K2, V>> dict = new Dictionary<K1, Dictionary<K2, V>>();

        /// <summary>
        /// The indexer that will be used to access data in this object, like an actual dictionary
        /// </summary>
        /// <param name="key1">The first key</param>
        /// <param name="key2">The second key</param>
        /// <returns>Value if present or default</returns>
        public V this[K1 key1, K2 key2]
        {
            // A read of a missing pair returns default(V) and creates no inner dictionary.
            get
            {
                V value;
                Dictionary<K2, V> innerDict;
                if (dict.TryGetValue(key1, out innerDict) && innerDict.TryGetValue(key2, out value))
                    return value;
                return default(V);
            }
            set
            {
                // The first write for a key1 creates its inner dictionary. Later writes overwrite
                // an existing key2. Entries are never removed.
                if (!dict.ContainsKey(key1))
                    dict[key1] = new Dictionary<K2, V>();
                dict[key1][key2] = value;
            }
        }
    }
}
