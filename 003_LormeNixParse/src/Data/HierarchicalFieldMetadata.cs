/*
 * Describes one field: Name is matched against source column names, Alias keys the output slot in
 * the parser's field lookup, and flags mark key, pagination or internal fields.
 */
using System.Diagnostics;

namespace LormeNix.Parse.Data
{
    [DebuggerDisplay("{Name} ({Alias})")]
    public class HierarchicalFieldMetadata
    {
        public bool IsInternalUsage { get; set; }

        public bool IsPaginationField { get; set; }

        public bool IsKey { get; set; }

        public string FullName { get; set; }

        public string Name { get; set; }

        public string Alias { get; set; }

        public bool XmlIsAttribute { get; internal set; }

        /// <summary>
        /// Alias defaults to the name.
        /// </summary>
        public HierarchicalFieldMetadata(string name) : this(name, name)
        {
        }

        public HierarchicalFieldMetadata(string name, string alias)
        {
            Name = name;
            Alias = alias;
        }
    }
}
