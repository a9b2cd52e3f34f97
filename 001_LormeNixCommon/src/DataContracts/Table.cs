/*
 * Data contracts that describe name/value options and database tables. TableInfo holds a table's
 * name, qualifiers, field array and load properties, and builds a Key by joining the qualifiers
 * and the name with dots. HierarchicalTableInfo replaces that key with a supplied key or a new
 * GUID, and adds nested tables and an alias. A table can start without real fields: the
 * star-syntax constructor stores a single "*" placeholder and marks fields as not populated. The
 * real list arrives later through SetFields. The raw-filter properties read
 * LoadProperties.FilterInfo and report a filter only when it is of raw type and its text is not
 * blank.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public class NameValuePair
    {
        /// <summary>
        /// Uses the name as the value too, so new NameValuePair("x") equals new NameValuePair("x",
        /// "x").
        /// </summary>
        public NameValuePair( string name ) : this( name, name )
        {
        }

        public NameValuePair( string name, string value )
        {
            Name = name;
            Value = value;
        }

        [DataMember( Name = "name" )]
        public string Name { get; set; }

        [DataMember( Name = "value" )]
        public string Value { get; set; }

        public bool Equals( NameValuePair other )
        {
            if( ReferenceEquals( null, other ) )
            {
                return false;
            }
            if( ReferenceEquals( this, other ) )
            {
                return true;
            }
            // Both name and value must match; the static object.Equals handles a null on either
            // side.
            return Equals( other.Name, Name ) && Equals( other.Value, Value );
        }

        public override bool Equals( object obj )
        {
            if( ReferenceEquals( null, obj ) )
            {
                return false;
            }

            if( ReferenceEquals( this, obj ) )
            {
                return true;
            }

            // Requires the exact runtime type, so a subclass instance never equals a NameValuePair
            // even when its name and value are the same.
            if( obj.GetType() != typeof( NameValuePair ) )
            {
                return false;
            }

            return Equals( ( NameValuePair )obj );
        }

        public override int GetHashCode()
        {
            // Hashes by Name alone. This stays consistent with Equals because equal pairs share a
            // name, but pairs that differ only in value fall into the same hash bucket.
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format( "{0}[Name: {1}]", GetType().Name, Name );
        }
    }

    [DataContract]
    public class OptionsList
    {
        public OptionsList()
        {
            Items = new List<NameValuePair>();
        }

        [DataMember( Name = "items" )]
        public IList<NameValuePair> Items { get; private set; }

        [DataMember( Name = "isStaticCollection" )]
        public bool IsStaticCollection
        {
            get
            {
                // Derived rather than stored: a null or empty CollectionProperty means the options
                // are the fixed Items list.
                return String.IsNullOrEmpty( CollectionProperty );
            }
            // The setter discards the value, so an incoming isStaticCollection is ignored and the
            // getter recomputes it from CollectionProperty.
            set
            {

            }
        }

        [DataMember( Name = "collectionProperty" )]
        public string CollectionProperty { get; set; }

    }

    /// <summary>
    /// To add some info for tables of views
    /// </summary>
    [Serializable]
    [KnownType( typeof( HierarchicalTableInfo ) )]
    [DataContract]
    public class TableInfo : MetadataInfo
    {
        private const string TableQualifierSeparator = ".";

        /// <summary>Creates a new instance of a Table describing the specified fields in a table</summary>
        /// <param name="tableName">The name of the table these fields map to</param>
        /// <param name="tableQualifiers">The qualifier(database, owner) of the table.</param>
        /// <param name="fields">The set of fields that exist in the table</param>
        /// <param name="loadProperties">The User Specified Where clause</param>
        public TableInfo( string tableName, IEnumerable<string> tableQualifiers, FieldInfo[] fields, TableLoadProperties loadProperties = null )
        {
            TableName = tableName;
            // Copies the qualifiers into a new list and turns null into an empty list, so BuildKey
            // can enumerate them without a null check.
            TableQualifiers = tableQualifiers != null ? new List<string>( tableQualifiers ) : new List<string>();
            Fields = fields;
            LoadProperties = loadProperties;

            // Any non-null array counts as populated, even an empty one.
            HasFieldsPopulated = ( fields != null );
            // The key is computed once, here; later edits to the qualifier list do not change it.
            Key = BuildKey();
        }

        public TableInfo( string tableName, IEnumerable<string> tableQualifiers )
            : this( tableName, tableQualifiers, new[] { new FieldInfo( "*", string.Empty, null, null ) }, null )
        {
            // The chained constructor has already set HasFieldsPopulated to true because the "*"
            // array is non-null. This body runs after it and resets the flag, so the placeholder
            // is not taken for real fields.
            HasFieldsPopulated = false;
            HasStarSyntaxSpecified = true;
        }

        [DataMember( Name = "key" )]
        public string Key { get; set; }

        [DataMember( Name = "name" )]
        public string TableName { get; private set; }

        [DataMember( Name = "tableQualifiers" )]
        public IList<string> TableQualifiers { get; private set; }

        [DataMember( Name = "fields" )]
        public FieldInfo[] Fields { get; private set; }

        [DataMember( Name = "loadProperties" )]
        public TableLoadProperties LoadProperties { get; set; }

        [DataMember( Name = "hasFieldsPopulated" )]
        public bool HasFieldsPopulated { get; private set; }

        [DataMember( Name = "hasStarSyntaxSpecified" )]
        public bool HasStarSyntaxSpecified { get; private set; }

        public bool HasRawFilter
        {
            get
            {
                // All four conditions must hold; a missing LoadProperties or FilterInfo, a non-raw
                // type, or whitespace-only text each yield false.
                return ( LoadProperties != null
                         && LoadProperties.FilterInfo != null
                         && LoadProperties.FilterInfo.FilterType == FilterType.Raw
                         && !string.IsNullOrWhiteSpace( LoadProperties.FilterInfo.FilterClause ) );
            }
        }

        public string RawFilter
        {
            get
            {
                if( !HasRawFilter )
                {
                    return string.Empty;
                }

                return LoadProperties.FilterInfo.FilterClause;
            }
        }

        public void SetFields( IEnumerable<FieldInfo> fields )
        {
            // Turns the sequence into an array, then marks the table as populated. A null sequence
            // throws from ToArray before the flag changes.
            Fields = fields.ToArray();
            HasFieldsPopulated = true;
        }

        private string BuildKey()
        {
            string key = string.Empty;
            // For qualifiers ["Sales", "dbo"] and table "Orders", the key becomes
            // "Sales.dbo.Orders"; with no qualifiers it is just "Orders".
            foreach( var qualifier in TableQualifiers )
            {
                key += string.Format( "{0}{1}", qualifier, TableQualifierSeparator );
            }

            key += TableName;
            return key;
        }
    }

    [Serializable]
    [DataContract]
    [DebuggerDisplay( "{TableName}({Alias})" )]
    public class HierarchicalTableInfo : TableInfo
    {
        [DataMember( Name = "nestedTables" )]
        public List<HierarchicalTableInfo> NestedTables { get; private set; }

        /// <summary>
        /// PkFieldName, FkFieldName and Parent have no DataMember, so data contract serialization
        /// leaves them out and the parent back-link is not written with the tree.
        /// </summary>
        public string PkFieldName { get; set; }
        public string FkFieldName { get; set; }

        public HierarchicalTableInfo Parent { get; set; }

        [DataMember( Name = "alias" )]
        public string Alias { get; set; }

        public HierarchicalTableInfo( string key, string tableName, string alias, IEnumerable<FieldInfo> fields, IEnumerable<HierarchicalTableInfo> nestedTables )
            : base( tableName, null, fields.ToArray(), null )
        {
            Alias = alias;
            // A null nestedTables stays null instead of becoming an empty list, so readers must
            // check for it.
            NestedTables = nestedTables != null ? nestedTables.ToList() : null;
            // Overwrites the key that the base constructor built from the table name.
            Key = key;
        }

        public HierarchicalTableInfo( string tableName, string alias, IEnumerable<FieldInfo> fields, IEnumerable<HierarchicalTableInfo> nestedTables )
            : this( Guid.NewGuid().ToString(), tableName, alias, fields, nestedTables )
        {
        }
    }
}
