using System.Collections.Generic;
using System.Globalization;
using LormeNix.Common.Utilities;

namespace LormeNix.Parse
{
    /// <summary>
    /// It provides value for specified key if the value not specified.
    /// The value may increase monotonous for example for name foo: 1, 2, 3 ...
    /// </summary>
    public class KeyCache : IKeyCache
    {
        private readonly System.Collections.Generic.Dictionary<string, int> _keys;

        public KeyCache()
        {
            _keys = new Dictionary<string, int>();
        }

        /// <see cref="IKeyCache"/>
        public string Get(string name)
        {
            int counter;

            // A name seen for the first time is handed to GetNew, so the first Get for a name
            // returns "1" and stores it; later Get calls repeat the last issued value.
            if(!_keys.TryGetValue(name, out counter))
            {
                return GetNew(name);
            }

            return counter.ToString(CultureInfo.InvariantCulture);
        }

        /// <see cref="IKeyCache"/>
        public string GetNew(string name)
        {
            int counter = 0;

            _keys.TryGetValue(name, out counter);

            // Counters start at 1: the first name gets "1", the next call for the same name "2",
            // and so on.
            counter++;

            _keys[name] = counter;

            return counter.ToString(CultureInfo.InvariantCulture);
        }

        /// <see cref="IKeyCache"/>
        public void Clear()
        {
            _keys.Clear();
        }
    }
}
