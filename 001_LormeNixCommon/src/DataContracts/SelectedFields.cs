/*
 * Describes a selection over a table tree. Each node names its table key, lists the chosen fields
 * with optional user aliases, and holds child nodes for nested tables.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DebuggerDisplay("{TableKey}({NestedTables != null ? NestedTables.Count : 0} tables, {SelectedFieldFullNames.Count} fields)")]
    public class SelectedFieldsInfo
    {
        [DataMember(Name = "tableKey")]
        public string TableKey { get; set; }

        [DataMember(Name = "nestedTables")]
        public IList<SelectedFieldsInfo> NestedTables { get; set; }

        [DataMember(Name = "selectedFieldFullNames")]
        public IList<SelectedFieldInfo> SelectedFieldFullNames { get; set; }

        public SelectedFieldsInfo()
        { }

        public SelectedFieldsInfo(string tableKey, IEnumerable<SelectedFieldInfo> selectedFieldFullNames, IList<SelectedFieldsInfo> nestedTables)
        {
            TableKey = tableKey;
            NestedTables = nestedTables;
            // The field sequence is copied into a new list, so it is enumerated once here, and a
            // null sequence makes ToList throw. nestedTables is stored as passed and may be null.
            SelectedFieldFullNames = selectedFieldFullNames.ToList();
        }
    }

    public class SelectedFieldInfo
    {
        public string FieldName { get; set; }

        /// <summary>
        /// Alias chosen by the user for the field, stored as given, including null.
        /// </summary>
        public string UserAlias { get; set; }

        public SelectedFieldInfo(string fieldName, string userAlias)
        {
            FieldName = fieldName;
            UserAlias = userAlias;
        }
    }
}
