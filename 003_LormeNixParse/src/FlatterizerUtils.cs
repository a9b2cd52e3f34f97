/*
 * Copies linking keys from the key cache into a row: the table's primary key under its own name,
 * and its foreign key filled from the parent's cached primary key.
 */
using LormeNix.Parse.Data;

namespace LormeNix.Parse
{
    public class FlatterizerUtils
    {
        public static bool SetKeyValues(OutputRowContainer row, HierarchicalTableMetadata hTable, IKeyCache keyCache)
        {
            bool hasLinkingFields = false;
            if (hTable.PkFieldName != null)
            {
                row.SetKeyValue(hTable.PkFieldName, keyCache.Get(hTable.PkFieldName));
                hasLinkingFields = true;
            }
            if (hTable.FkFieldName != null)
            {
                row.SetKeyValue(hTable.FkFieldName, keyCache.Get(hTable.Parent.PkFieldName));
                hasLinkingFields = true;
            }
            // True when the table has either key name, false when it has neither.
            return hasLinkingFields;
        }
    }
}
