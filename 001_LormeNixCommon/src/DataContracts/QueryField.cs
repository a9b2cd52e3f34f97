/*
 * Names one query field by display text, identifier and optional alias.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class QueryField
    {
        public QueryField(string displayName, string identifierName = null, string aliasName = null)
        {
            DisplayName = displayName;
            // A null, empty or blank identifier falls back to the display name; for example, new
            // QueryField("Order Date") gets IdentifierName "Order Date" and AliasName "".
            IdentifierName = !string.IsNullOrWhiteSpace(identifierName) ? identifierName : displayName;
            // Only a null alias becomes empty, so a whitespace alias is kept as given.
            AliasName = aliasName != null ? aliasName : string.Empty;
        }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; private set; }

        [DataMember(Name = "identifierName")]
        public string IdentifierName { get; private set; }

        [DataMember(Name = "aliasName")]
        public string AliasName { get; private set; }
    }
}
