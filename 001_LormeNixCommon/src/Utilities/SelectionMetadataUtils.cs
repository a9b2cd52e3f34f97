/*
 * Converts a tree of QueryBuilderInfo selections into matching trees of HierarchicalTableInfo or
 * SelectedFieldsInfo by recursing through NestedTables. Each node's fields come from
 * BuildSelectedFields, which wraps every field reference in a FieldInfo under the table's key. A
 * null nested collection ends the recursion with an empty list rather than an error.
 */
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Utilities
{
    public static class SelectionMetadataUtils
    {
        public static List<HierarchicalTableInfo> BuildTableInfos(IEnumerable<QueryBuilderInfo> queryBuilderInfos, Dictionary<string, string> customParameters)
        {
            var listHierarchicalTableInfo = new List<HierarchicalTableInfo>();
            // Null input gives an empty list, which is also how leaf tables get empty children.
            if (queryBuilderInfos == null)
            {
                return listHierarchicalTableInfo;
            }
            foreach (var queryBuilderInfo in queryBuilderInfos)
            {
                var fields = BuildSelectedFields(queryBuilderInfo);

                // Description is passed as empty, and child tables are built first using the same
                // custom parameters.
                var tableInfo = new HierarchicalTableInfo(queryBuilderInfo.TableKey, queryBuilderInfo.TableName, string.Empty,
                    fields, BuildTableInfos(queryBuilderInfo.NestedTables, customParameters));


                // Every table at every depth receives all custom parameters; customParameters must
                // not be null once any table exists, since ToList is called on it.
                customParameters.ToList().ForEach(kvp => tableInfo.CustomProperties.Add(kvp.Key, kvp.Value));

                listHierarchicalTableInfo.Add(tableInfo);
            }

            return listHierarchicalTableInfo;
        }

        /// <summary>
        /// The root table's fields are keyed by IdentifierName, as are those of the nested tables
        /// built by BuildTables.
        /// </summary>
        public static SelectedFieldsInfo BuildSelectedFieldsInfoHierarchy(QueryBuilderInfo queryBuilderInfo)
        {
            // Reads the root's fields directly from its field references, while its nested tables
            // are built through BuildTables.
            return new SelectedFieldsInfo(queryBuilderInfo.TableKey,
                queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName, f.AliasName)),
                BuildTables(queryBuilderInfo.NestedTables));
        }

        public static List<SelectedFieldsInfo> BuildTables(IEnumerable<QueryBuilderInfo> queryBuilderInfos)
        {
            var listSelectedFieldsInfo = new List<SelectedFieldsInfo>();

            if (queryBuilderInfos == null)
            {
                return listSelectedFieldsInfo;
            }
            foreach (var queryBuilderInfo in queryBuilderInfos)
            {
                var fields = BuildSelectedFields(queryBuilderInfo);

                // Nested tables take FieldInfo's FullName and Alias, produced by
                // BuildSelectedFields, rather than the raw IdentifierName and AliasName.
                listSelectedFieldsInfo.Add(new SelectedFieldsInfo(queryBuilderInfo.TableKey,
                    fields.Select(f => new SelectedFieldInfo(f.FullName, f.Alias)), BuildTables(queryBuilderInfo.NestedTables)));
            }

            return listSelectedFieldsInfo;
        }

        public static IEnumerable<FieldInfo> BuildSelectedFields(QueryBuilderInfo queryBuilderInfo)
        {
            // DisplayName and IdentifierName are passed through, the third constructor argument is
            // null, and the result is lazy, so it is evaluated on each enumeration.
            return queryBuilderInfo.Fields.Select(fieldRef => new FieldInfo(fieldRef.DisplayName,
                queryBuilderInfo.TableKey, null, fieldRef.IdentifierName));
        }
    }
}
