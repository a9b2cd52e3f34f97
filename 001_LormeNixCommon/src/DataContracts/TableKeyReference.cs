/*
 * Names the key of a table, either one field or several, with KeyType telling which. The KnownType
 * list lets the serializer round-trip both subclasses through the base type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(SingleKeyTableReference))]
    [KnownType(typeof(CompoundKeyTableReference))]
    public class TableKeyReference
    {
        public TableKeyReference(string tableName, TableKeyType keyType)
        {
            TableName = tableName;
            KeyType = keyType;
        }
        
        [DataMember(Name = "tableName")]
        public string TableName { get; private set; }
        
        [DataMember(Name = "keyType")]
        public TableKeyType KeyType { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class SingleKeyTableReference : TableKeyReference
    {
        /// <summary>
        /// Fixes KeyType to Single and records the one key field.
        /// </summary>
        public SingleKeyTableReference(string tableName, string keyFieldName) : base(tableName, TableKeyType.Single)
        {
            KeyFieldName = keyFieldName;
        }

        [DataMember(Name = "keyFieldName")]
        public string KeyFieldName { get; private set; }
    }

    [Serializable]
    [DataContract]
    public class CompoundKeyTableReference : TableKeyReference
    {
        /// <summary>
        /// Fixes KeyType to CompoundKey and starts with no key fields, so callers add them to
        /// KeyFieldNames.
        /// </summary>
        public CompoundKeyTableReference(string tableName) : base(tableName, TableKeyType.CompoundKey)
        {
            KeyFieldNames = new List<string>();
        }

        /// <summary>
        /// This uses the same member name, "keyFieldName", as the single-key subclass. Here the
        /// value is an array of names rather than one string, and keyType marks which form is
        /// present.
        /// </summary>
        [DataMember(Name = "keyFieldName")]
        public List<string> KeyFieldNames { get; private set; }

    }
}
