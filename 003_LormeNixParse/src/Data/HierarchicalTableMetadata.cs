/*
 * Describes a table within a tree of tables: its fields, its nested child tables, a link back to
 * its parent and the names of its generated key fields.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LormeNix.Common.Utilities;

namespace LormeNix.Parse.Data
{
    [DebuggerDisplay("{Name} ({Fields.Count} fields, {NestedTables.Count} tables)")]
    public class HierarchicalTableMetadata
    {
        public bool IsInternalUsage { get; set; }
        
        public string Name { get; set; }
        
        public string Alias { get; set; }

        public List<HierarchicalFieldMetadata> Fields { get; set; }

        public List<HierarchicalTableMetadata> NestedTables { get; set; }

        public HierarchicalTableMetadata Parent { get; set; }
        
        /// <summary>
        /// PkFieldName and FkFieldName name generated key fields: CsvStreamParser leaves them out
        /// of CSV mapping and KeyUtils fills them.
        /// </summary>
        public string PkFieldName { get; set; }

        public string FkFieldName { get; set; }

        internal bool XmlHasContent { get; set; }

        public string XmlContentFieldName { get; set; }

        public string XmlContentFieldAlias { get; set; }

        public bool JsonWrap { get; set; }

        internal bool JsonArrayContainsSimpleItems { get; set; }

        public string JsonArrayItemFieldName { get; set; }

        public string JsonArrayItemFieldAlias { get; set; }

        internal bool JsonIsArray { get; set; }

        public bool HasSourceOptions { get; set; }
        
        /// <summary>
        /// Rebuilt on each access from Expand over NestedTables, so every read returns a fresh
        /// array.
        /// </summary>
        public HierarchicalTableMetadata[] AllTables => this.Expand(t => t.NestedTables).ToArray();

        public HierarchicalTableMetadata(string tableName) : this(tableName, tableName)
        {
        }

        public HierarchicalTableMetadata(string tableName, string alias)
        {
            Name = tableName;
            Alias = alias;
            // Both lists start empty rather than null, so the debugger display counts and the
            // ForEach in SetParent work on a new instance.
            Fields = new List<HierarchicalFieldMetadata>();
            NestedTables = new List<HierarchicalTableMetadata>();
        }

        /// <summary>
        /// Adding a table to NestedTables does not set its Parent; call this on the root after
        /// building the tree, so that KeyUtils can read each child's parent key name.
        /// </summary>
        public void SetParent()
        {
            this.TreeForeach(t => t.NestedTables, t => t.NestedTables.ForEach(nt => nt.Parent = t));
        }
    }
}
