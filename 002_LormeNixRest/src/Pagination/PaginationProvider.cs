/*
 * Base type for the pagination providers. It holds the override parameters for the next request,
 * the response fields each provider reads, and a helper that marks a response path in the table
 * metadata as a pagination field.
 */
using LormeNix.Parse.Data;
using LormeNix.Rest.Parser;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Rest.Services;

namespace LormeNix.Rest.Pagination
{
    public abstract class PaginationProvider
    {
        public abstract bool IsPathHeader { get; }
        public PaginationOverrideParameters PaginationOverrideParameters { get; set; }

        public abstract bool CanIterate();

        public List<PaginationField> PaginationFields { get; set; }

        /// <summary>
        /// Walks the path one segment at a time. The first segment names a table, which is matched
        /// against the given table or its nested tables and created as an internal nested table
        /// when absent. With two segments left, the last one is a field, created as internal if
        /// missing and then flagged. Otherwise the walk recurses. Example: ["root","meta","total"]
        /// on a table named root recurses with ["meta","total"], finds or adds nested table meta,
        /// and flags field total. A single segment only ensures the table exists.
        /// </summary>
        protected void SetPaginationMetadata(RestTableMetadata restTableMetadata, string[] pathSegments)
        {
            var tableName = pathSegments.FirstOrDefault();
            if (string.IsNullOrEmpty(tableName))
            {
                return;
            }

            var tableMetadata = restTableMetadata;
            if (!tableMetadata.Name.Equals(tableName))
            {
                tableMetadata = restTableMetadata.NestedTables.FirstOrDefault(t => t.Name.Equals(tableName));
            }

            if (tableMetadata == null)
            {
                tableMetadata = new RestTableMetadata(tableName)
                {
                    IsInternalUsage = true
                };
                restTableMetadata.NestedTables.Add(tableMetadata);
                tableMetadata.Parent = restTableMetadata;
            }

            if (pathSegments.Length == 2)
            {
                var fieldName = pathSegments.Last();
                var fieldMetadata = tableMetadata.Fields.FirstOrDefault(f => f.Name.Equals(fieldName));
                if (fieldMetadata == null)
                {
                    fieldMetadata = new FieldMetadata(fieldName)
                    {
                        IsInternalUsage = true
                    };
                    tableMetadata.Fields.Add(fieldMetadata);
                }
                fieldMetadata.IsPaginationField = true;
            }
            else
            {
                SetPaginationMetadata(tableMetadata, pathSegments.Skip(1).ToArray());
            }
        }
    }
}
