/*
 * Holds one output row as a string array positioned by a static name-to-index map shared by all
 * containers; Init must run first, since the constructor sizes the array from that map.
 */
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.DataContracts;

namespace LormeNix.Parse
{
    public class OutputRowContainer
    {
        private static Dictionary<string, int> _outputRowLookup = null;

        public string[] Row { get; private set; }
        public static void Init(FieldInfo[] outputFields)
        {
            // Keys are the alias, or the name when the alias is null, so field x aliased "a" then
            // unaliased y give a→0, y→1; duplicate keys make ToDictionary throw.
            _outputRowLookup = outputFields.Select((f, i) => new { fi = f, index = i })
                                           .ToDictionary(pair => pair.fi.Alias ?? pair.fi.Name, pair => pair.index);
        }

        public OutputRowContainer()
        {
            this.Row = new string[_outputRowLookup.Count];
        }
        public static OutputRowContainer CreateNew()
        {
            return new OutputRowContainer();
        }

        public string this[string alias] {
            get {
                int index = _outputRowLookup[alias];
                return Row[index];
            }
            set
            {
                int index = _outputRowLookup[alias];
                Row[index] = value;
                HasValues = true;
            }
        }

        /// <summary>
        /// Unlike the indexer, this leaves HasValues unchanged, so a row holding only keys reports
        /// no values.
        /// </summary>
        public void SetKeyValue(string fieldName, string value)
        {
            int index = _outputRowLookup[fieldName];
            Row[index] = value;
        }
        public bool HasValues { get; private set; }
    }
}
