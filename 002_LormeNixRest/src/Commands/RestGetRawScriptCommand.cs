using System;
using System.Collections.Generic;
using System.Linq;
using LormeNix.SDK.Common.Commands;
using LormeNix.SDK.Common.DataContracts;
using LormeNix.SDK.Common.Factories;
using LormeNix.SDK.Common.Metadata;
using LormeNix.SDK.Common.Services;
using LormeNix.SDK.Common.Utilities;
using LormeNix.Rest.Services;

namespace LormeNix.Rest.Commands
{
    /// <summary>
    /// Builds one raw select per query builder entry. When a table is not cached, it loads the
    /// source schema, caches it, and then retries the lookup.
    /// </summary>
    public class RestGetRawScriptCommand : GetRawScriptCommand
    {
        public RestGetRawScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, ICommandFactory commandFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService) : base(queryBuilderService, sourceMetadataService, connectionPropertiesFactory, commandFactory, tableInfoCacheService, connectorMetadataService)
        {
        }

        protected override List<RawSelectInfo> GetRawScriptInfo(GetRawScriptCommandParameters parameters, ConnectionProperties properties,
            SourceInfoMetadata sourceInfoMetadata, TableInfoCache tableInfoCache, ICommandContext commandContext)
        {
            var rawSelects = new List<RawSelectInfo>();
            string databaseNameTemplateKey = null, databaseNameTemplateValue = null;

            foreach (var queryBuilderInfo in parameters.QueryBuilderInfoList)
            {
                // The template key and value are passed by ref, so whatever one entry sets carries
                // over to the following entries.
                GetSelectScriptCommand.GetTableCustomParameters(_connectorMetadataService, queryBuilderInfo.TableQualifiers, properties.SetKey, ref databaseNameTemplateKey, ref databaseNameTemplateValue);

                // build select info
                var tableInfo = !string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ? 
                    tableInfoCache.GetTableInfo(queryBuilderInfo.TableKey) : 
                    tableInfoCache.GetTableInfo(queryBuilderInfo.TableQualifiers, queryBuilderInfo.TableName);                

                // On a cache miss the whole source schema is fetched, rekeyed, cached and
                // persisted, and then the lookup is repeated.
                if (tableInfo == null)
                {
                    // get the schema (tables/fields) for source
                    if (parameters.SelectProperties != null)
                    {
                        // add custom property values to metadata
                        GetTablesFromHierarchyCommand.ApplyCustomParametersFromProperties(parameters.CustomParameters, parameters.SelectProperties);
                    }

                    IEnumerable<TableInfo> sourceTables;
                    var getTableMetadataParameters = GetTableMetadataParameters.Create(parameters.CustomParameters, null);

                    // Entries with nested tables use the hierarchy call. Its out flag is
                    // discarded.
                    if (queryBuilderInfo.NestedTables != null)
                    {
                        sourceTables = sourceMetadataService.GetTableHierarchy(properties, getTableMetadataParameters, out bool _);
                    }
                    else
                    {
                        sourceTables = sourceMetadataService.GetTables(properties, getTableMetadataParameters, commandContext.EngineCallContext);
                    }

                    // Change auto generated key to query builder key
                    foreach (var tableInfo1 in sourceTables)
                    {
                        // Rekeying has to happen before UpdateCache, so the retry lookup by
                        // queryBuilderInfo.TableKey can find the table.
                        ChangeTableKey(tableInfo1, queryBuilderInfo);
                    }

                    tableInfoCache.UpdateCache(sourceTables);
                    // Saves the refreshed cache for this session so that later commands can reuse
                    // it without fetching again.
                    _tableInfoCacheService.SaveCurrentState(commandContext.SessionId);

                    tableInfo = !string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ?
                        tableInfoCache.GetTableInfo(queryBuilderInfo.TableKey) :
                        tableInfoCache.GetTableInfo(queryBuilderInfo.TableQualifiers, queryBuilderInfo.TableName);
                    
                    // If the table is still missing after a fresh fetch, the entry cannot be built
                    // and the whole command fails.
                    if (tableInfo == null)
                        throw new Exception("Cannot retrieve table info.");
                }

                // Hierarchical tables get a nested selection. Flat tables select each field by
                // IdentifierName, or DisplayName when that is null, together with its alias.
                var selectedFieldsInfo = tableInfo is HierarchicalTableInfo ?
                    SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(queryBuilderInfo) :
                    new SelectedFieldsInfo(queryBuilderInfo.TableName,
                        queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName)));

                var transforms = (queryBuilderService as RestQueryBuilderService).BuildRaw(sourceInfoMetadata, tableInfo, selectedFieldsInfo, queryBuilderInfo.TableQualifiers);

                // add metadata to support nested table selections
                var tableKeyInfoService = sourceMetadataService as ITableKeyInfoService;
                TableKeyInfo tableKeyInfo = null;

                if (tableKeyInfoService != null)
                {
                    // Single requires exactly one table in the expanded selection tree to have
                    // selected fields, and zero or several throw. First then requires a table with
                    // that key to exist in the metadata tree.
                    var selectedTableRef = selectedFieldsInfo.Expand(t => t.NestedTables).Single(t => t.SelectedFieldFullNames.Any());
                    var tableInfoTarget = tableInfo is HierarchicalTableInfo tableInfoOriginal ? 
                        tableInfoOriginal.Expand(t => t.NestedTables).First(t => t.Key == selectedTableRef.TableKey) : 
                        tableInfo;

                    // The key info is resolved for the table that actually holds the selected
                    // fields, which may be a nested table rather than the root.
                    tableKeyInfo = tableKeyInfoService.GetTableKeyInfo(properties, queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, tableInfoTarget);
                }

                rawSelects.Add(new RawSelectInfo(tableInfo.Key, CreateTableSelectMetadata(queryBuilderInfo, tableKeyInfo, parameters.SelectProperties, transforms, tableInfo.Key)));
            }

            return rawSelects;
        }

        internal static void ChangeTableKey(TableInfo tableInfo, QueryBuilderInfo queryBuilderInfo)
        {
            // Keys are replaced only where the table names match at this level. A mismatch leaves
            // that table and its whole subtree untouched.
            if (tableInfo.TableName == queryBuilderInfo.TableName)
            {
                tableInfo.Key = queryBuilderInfo.TableKey;
                
                // Children are paired by index, so this assumes both lists have the same order.
                // When the counts differ, the nested keys are left as they are.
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
