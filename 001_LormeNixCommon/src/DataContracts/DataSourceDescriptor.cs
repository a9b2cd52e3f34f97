/*
 * Describes one data source for serialization: schema, id, table name, connection reference,
 * select text, and two lists of field names, all taken as given by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class DataSourceDescriptor
    {
        public DataSourceDescriptor(string schemaName, string id, string tableName, string connectionRef, string selectStatement, IList<string> dataFields, IList<string> droppedFields)
        {
            SchemaName = schemaName;
            Id = id;
            TableName = tableName;
            ConnectionRef = connectionRef;
            // The selectStatement argument goes into SelectContent, which is serialized under
            // "selectStatement". The two lists are stored by reference, so later changes by the
            // caller show through.
            SelectContent = selectStatement;
            DroppedFields = droppedFields;
            DataFields = dataFields;
        }

        /// <summary>
        /// Key has no DataMember attribute, so the data contract serializer does not write it, and
        /// the constructor leaves it null.
        /// </summary>
        public string Key { get; set; }

        [DataMember(Name = "schemaName")]
        public string SchemaName { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string TableName { get; set; }

        [DataMember(Name = "connectionRef")]
        public string ConnectionRef { get; set; }

        [DataMember(Name = "fieldDrops")]
        public IList<string> DroppedFields { get; set; }

        [DataMember(Name = "selectStatement")]
        public string SelectContent { get; set; }

        [DataMember(Name = "dataFields")]
        public IList<string> DataFields { get; set; }
    }
}
