/*
 * Writes generated key values into a row: a new primary key taken from the cache and a foreign key
 * read from the cache entry for the parent's primary key, and reports whether either one was
 * written.
 */
using System.Collections.Generic;

namespace LormeNix.Parse.Data
{
    internal class KeyUtils
    {
        public static bool SetKeyValues(IKeyCache keyCache, HierarchicalTableMetadata hTable, Dictionary<string, int> fieldLookup, DataRow row)
        {
            var hasLinkingFields = false;

            // Set PK value
            if (hTable.PkFieldName != null)
            {
                // A new key is requested whenever PkFieldName is set, even when the row has no
                // slot for it.
                var pkValue = keyCache.GetNew(hTable.PkFieldName);
                if (fieldLookup.ContainsKey(hTable.PkFieldName)) // Link table without PK
                {
                    int cachingIndex = fieldLookup[hTable.PkFieldName];
                    row.Row[cachingIndex] = pkValue;
                    hasLinkingFields = true;
                }
            }

            // Set FK value
            if (hTable.FkFieldName != null)
            {
                // A table without a parent gets "---" as its foreign key.
                string fkValue = "---";
                if (hTable.Parent != null)
                {
                    fkValue = keyCache.Get(hTable.Parent.PkFieldName);
                }

                if (fieldLookup.ContainsKey(hTable.FkFieldName)) // Link table without FK
                {
                    int cachingIndex = fieldLookup[hTable.FkFieldName];
                    row.Row[cachingIndex] = fkValue;
                    hasLinkingFields = true;
                }
            }

            return hasLinkingFields;
        }
    }
}
