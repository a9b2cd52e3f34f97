/*
 * Builds one raw select description per query-builder entry for a REST source, overriding the base
 * command's GetRawScriptInfo. Table metadata comes from the table cache first. On a miss, the
 * source schema is loaded, rekeyed to the query builder's keys, written into the cache and
 * persisted, and the lookup is repeated. The resolved table then drives the selected-field layout,
 * the raw transforms from RestQueryBuilderService and, when the metadata service is a
 * RestMetadataService, the table key info. These are wrapped into a RawSelectInfo keyed by the
 * table key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.JSON.Commands;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;
using LormeNix.Rest.Services;

namespace LormeNix.Rest.Commands
{
    public class RestGetRawScriptCommand : GetRawScriptCommand
    {
        public RestGetRawScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService) : base(queryBuilderService, sourceMetadataService, connectionPropertiesFactory, tableInfoCacheService, connectorMetadataService)
        {
        }

        /// <summary>
        /// The returned list holds one RawSelectInfo per entry of queryBuilderInfoList, in the same
        /// order; an empty input list yields an empty result.
        /// </summary>
        protected override List<RawSelectInfo> GetRawScriptInfo(List<QueryBuilderInfo> queryBuilderInfoList, List<Property> selectProperties, ConnectionProperties properties,
            SourceInfoMetadata sourceInfoMetadata, TableInfoCache tableInfoCache)
        {
            var rawSelects = new List<RawSelectInfo>();
            // Declared outside the loop but overwritten by GetTableCustomParameters on every
            // iteration, so no value carries over between entries.
            string databaseNameTemplateKey = null, databaseNameTemplateValue = null;

            foreach (var queryBuilderInfo in queryBuilderInfoList)
            {
                // The qualifiers the connector requires name the cached table looked up by name.
                GetSelectScriptCommand.GetTableCustomParameters(_connectorMetadataService, queryBuilderInfo.TableQualifiers, properties.SetKey, out databaseNameTemplateKey, out databaseNameTemplateValue);

                // build select info
                var tableInfo = !string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ? 
                    tableInfoCache.GetTableInfo(queryBuilderInfo.TableKey) : 
                    tableInfoCache.GetTableInfo(databaseNameTemplateKey, databaseNameTemplateValue, queryBuilderInfo.TableName);                

                // Cache miss: the schema is fetched from the source so the lookup below can be
                // retried.
                if (tableInfo == null)
                {
                    // get the schema (tables/fields) for source
                    var customParameters = new Dictionary<string, object>();
                    // With no select properties the custom parameter dictionary stays empty and
                    // the metadata request uses no custom values.
                    if (selectProperties != null)
                    {
                        // add custom property values to metadata
                        GetTablesFromHierarchyCommand.ApplyCustomParametersFromProperties(customParameters, selectProperties);
                    }

                    IEnumerable<TableInfo> sourceTables;
                    var getTableMetadataParameters = GetTableMetadataParameters.Create(customParameters);

                    // Entries with nested tables need the hierarchical schema; the boolean out
                    // value from GetTableHierarchy is discarded.
                    if (queryBuilderInfo.NestedTables != null)
                    {
                        sourceTables = sourceMetadataService.GetTableHierarchy(properties, getTableMetadataParameters, out bool _);
                    }
                    else
                    {
                        sourceTables = sourceMetadataService.GetTables(properties, getTableMetadataParameters);
                    }

                    // Change auto generated key to query builder key
                    foreach (var sourceTable in sourceTables)
                    {
                        // Rekeying must happen before the cache update, otherwise a retry by
                        // queryBuilderInfo.TableKey would not match the source's generated keys.
                        ChangeTableKey(sourceTable, queryBuilderInfo);
                    }

                    tableInfoCache.UpdateCache(sourceTables);
                    // Persists the cache only after UpdateCache, so the saved state includes the
                    // newly fetched tables.
                    _tableInfoCacheService.SaveCurrentState();

                    tableInfo = !string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ?
                        tableInfoCache.GetTableInfo(queryBuilderInfo.TableKey) :
                        tableInfoCache.GetTableInfo(databaseNameTemplateKey, databaseNameTemplateValue, queryBuilderInfo.TableName);
                    
                    // A second miss means the source schema has no table matching this entry, and
                    // the whole call fails.
                    if (tableInfo == null)
                        throw new Exception("Cannot retrieve table info.");
                }

                // Flat tables use each field's IdentifierName, falling back to DisplayName when it
                // is null, paired with its alias and no nested selections.
                var selectedFieldsInfo = tableInfo is HierarchicalTableInfo ?
                    SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(queryBuilderInfo) :
                    new SelectedFieldsInfo(queryBuilderInfo.TableName,
                        queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName)), null);

                // The query builder service is expected to be a RestQueryBuilderService here,
                // since BuildRaw is reached through that cast.
                var transforms = (queryBuilderService as RestQueryBuilderService).BuildRaw(sourceInfoMetadata, tableInfo, selectedFieldsInfo, queryBuilderInfo.TableQualifiers);

                // add metadata to support nested table selections
                var tableKeyInfoService = sourceMetadataService as RestMetadataService;
                TableKeyInfo tableKeyInfo = null;

                // Without a RestMetadataService, tableKeyInfo stays null and
                // CreateTableSelectMetadata receives no key info.
                if (tableKeyInfoService != null)
                {
                    // Single requires exactly one table among the selection and the tables Expand
                    // yields over NestedTables to have selected field names; zero or several
                    // throw.
                    var selectedTableRef = selectedFieldsInfo.Expand(t => t.NestedTables).Single(t => t.SelectedFieldFullNames.Any());
                    // For a hierarchy, the key info is requested for the nested table matching the
                    // selected table's key, not for the root.
                    var tableInfoTarget = tableInfo is HierarchicalTableInfo tableInfoOriginal ? 
                        tableInfoOriginal.Expand(t => t.NestedTables).First(t => t.Key == selectedTableRef.TableKey) : 
                        tableInfo;

                    tableKeyInfo = tableKeyInfoService.GetTableKeyInfo(properties, queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, tableInfoTarget);
                }

                var tableSelectMetadata = CreateTableSelectMetadata(queryBuilderInfo, tableKeyInfo, transforms);
                // After a refetch, tableInfo.Key carries the query builder key assigned by
                // ChangeTableKey.
                tableSelectMetadata.TableKey = tableInfo.Key;
                rawSelects.Add(new RawSelectInfo(tableInfo.Key, tableSelectMetadata));
            }

            return rawSelects;
        }

        /// <summary>
        /// Copies query builder keys onto fetched tables whose TableName equals the entry's
        /// TableName (ordinal string comparison). For example, a source table "orders" with two
        /// nested tables, matched to an entry "orders" with two nested entries, takes the entry's
        /// key, and nested table i is then matched against nested entry i.
        /// </summary>
        internal static void ChangeTableKey(TableInfo tableInfo, QueryBuilderInfo queryBuilderInfo)
        {
            if (tableInfo.TableName == queryBuilderInfo.TableName)
            {
                tableInfo.Key = queryBuilderInfo.TableKey;
                
                // Nested keys are copied pairwise by position only when both sides have the same
                // count; otherwise the nested tables keep their generated keys.
                if (tableInfo is HierarchicalTableInfo hierTableInfo && hierTableInfo.NestedTables.Count == queryBuilderInfo.NestedTables.Count)
                {
                    for (int i = 0; i < hierTableInfo.NestedTables.Count; i++)
                    {
                        ChangeTableKey(hierTableInfo.NestedTables[i], queryBuilderInfo.NestedTables[i]);
                    }
                }
            }
        }
    }
}
