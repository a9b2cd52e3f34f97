using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Source
{
    /// <summary>
    /// Describes the a formal request for data that's provided to 
    /// the ISourceDataReader implementation
    /// </summary>
    public class SourceQueryDescriptor
    {
        public static SourceQueryDescriptor CreateSimpleDescriptor(string sourceQuery)
        {
            return new SourceQueryDescriptor(sourceQuery);
        }

        /// <summary>
        /// A table entry is added only for a non-blank tableName, so a blank name leaves Tables
        /// empty and SingleTableInfo null. The fields are attached both to the table and to the
        /// descriptor.
        /// </summary>
        public static SourceQueryDescriptor CreateSingleTableDescriptor(string sourceQuery, string tableName, Common.DataContracts.FieldInfo[] fields = null, IList<string> tableQualifiers = null, bool starSyntaxSpecified = false)
        {
            var descriptor = new SourceQueryDescriptor(sourceQuery, tableName, starSyntaxSpecified: starSyntaxSpecified);
            if (!string.IsNullOrWhiteSpace(tableName))
            {
                var tableInfo = new TableInfo(tableName, tableQualifiers, fields, null);
                descriptor.Tables.Add(tableInfo);
            }

            if (fields != null)
            {
                (descriptor.Fields as List<FieldInfo>).AddRange(fields);
            }
            return descriptor;
        }

        /// <summary>
        /// The tables and fields are appended as given. TableName names the root table and is not
        /// checked against the entries in tables.
        /// </summary>
        public static SourceQueryDescriptor CreateMultiTableDescriptor(string sourceQuery, string tableName, TableInfo[] tables, Common.DataContracts.FieldInfo[] fields = null, bool starSyntaxSpecified = false)
        {
            var descriptor = new SourceQueryDescriptor(sourceQuery, tableName, starSyntaxSpecified: starSyntaxSpecified);
            
            if (tables != null)
            {
                (descriptor.Tables as List<TableInfo>).AddRange(tables);
            }
            if (fields != null)
            {
                (descriptor.Fields as List<FieldInfo>).AddRange(fields);
            }
            return descriptor;
        }


        /// <summary>
        /// Always creates empty Fields and Tables lists, so the factory methods can append to them
        /// without null checks.
        /// </summary>
        protected SourceQueryDescriptor(string sourceQuery, string tableName = null, bool starSyntaxSpecified = false)
        {
            SourceQueryText = sourceQuery;
            TableName = tableName;
            HasStarSyntaxSpecified = starSyntaxSpecified;
            Fields = new List<FieldInfo>();
            Tables = new List<TableInfo>();
        }

        /// <summary>
        /// Leaves Fields and Tables null; derived types using this constructor must set them before
        /// SingleTableInfo or the factories touch them.
        /// </summary>
        protected SourceQueryDescriptor()
        {

        }

        /// <summary>
        /// The 'root' table for this request - used for naming the root table in Garvovex
        /// </summary>
        public string TableName { get; protected set; }
        
        /// <summary>
        /// Path used to reference table if in a hierarchy.  
        /// </summary>
        public string TableQualifiersPath { get; set; }

        /// <summary>
        /// List of columns to return - represents rows in a Garvovex table created for a request.
        /// </summary>
        public IList<FieldInfo> Fields { get; set; }

        /// <summary>
        /// The list of tables for this request
        /// </summary>
        public IList<TableInfo> Tables { get; protected set; }

        /// <summary>
        /// TableInfo for single table reads.  
        /// For multi-table, returns the first table.  For multi-use Tables collection
        /// </summary>
        public TableInfo SingleTableInfo
        {
            // Returns null when no tables were added.
            get { return Tables.FirstOrDefault(); }
        }

        /// <summary>
        /// If Star Syntax specified, tables and fields can be inferred from the source query text
        /// </summary>
        public bool HasStarSyntaxSpecified { get; protected set; }

        /// <summary>
        /// Entire text of a source query specified for the current read
        /// </summary>
        public string SourceQueryText { get; protected set; }

        /// <summary>
        /// Flag indicating whether the metadata was populated when the query text was parsed.  If metadata is not populated, the data readers will need 
        /// to call getQueryTablesAndColumns on the data source to retrieve the metadata (tables and fields)
        /// </summary>
        public bool MetadataLoadedWithData { get; set; }
        
    }
}
