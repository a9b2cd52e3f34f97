/*
 * Describes a table's keys: its name, a metadata scope, an optional primary key, and its
 * relationships to other tables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class TableKeyInfo
    {
        public TableKeyInfo(string tableName)
        {
            TableName = tableName;
            // Scope and relationships start empty rather than null. Relationships has a private
            // setter, so callers add entries, and PrimaryKey stays null until it is set.
            MetadataScope = string.Empty;
            TableRelationships = new List<TableRelationshipInfo>();
        }

        [DataMember(Name = "name")]
        public string TableName { get; private set; }

        [DataMember(Name = "metadataScope")]
        public string MetadataScope { get; set; }

        [DataMember(Name = "primaryKey")]
        public TableKeyReference PrimaryKey { get; set; }

        [DataMember(Name = "tableRelationships")]
        public List<TableRelationshipInfo> TableRelationships { get; private set; }
    }
}
