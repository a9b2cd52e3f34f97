/*
 * Describes one table in a query as a tree node: key, qualifiers, name, chosen fields, load
 * settings and child tables under NestedTables. TableName and IncludePrecedingLoad have private
 * setters, so outside code cannot assign them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class QueryBuilderInfo
    {
        public QueryBuilderInfo()
        {
            // The three lists start empty and have private setters, so callers add to them rather
            // than replace them.
            TableQualifiers = new List<string>();
            Fields = new List<QueryField>();
            NestedTables = new List<QueryBuilderInfo>();
        }

        [DataMember(Name = "tableKey")]
        public string TableKey { get; set; }

        [DataMember(Name = "tableQualifiers")]
        public IList<string> TableQualifiers { get; private set; }

        [DataMember(Name = "tableName")]
        public string TableName { get; private set; }

        [DataMember(Name = "fields")]
        public IList<QueryField> Fields { get; private set; }

        [DataMember(Name = "loadProperties")]
        public TableLoadProperties LoadProperties { get; set; }

        [DataMember(Name = "includePrecedingLoad")]
        public bool IncludePrecedingLoad { get; private set; }

        [DataMember(Name = "nestedTables")]
        public IList<QueryBuilderInfo> NestedTables { get; private set; }

        public bool HasNestedTables
        {
            // False both when NestedTables is null, which deserialization can leave since it does
            // not run this constructor, and when it is empty.
            get { return NestedTables != null && NestedTables.Count > 0; }
        }
    }
}
