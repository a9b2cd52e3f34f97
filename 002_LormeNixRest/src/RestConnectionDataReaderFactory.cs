/*
 * Builds the query descriptor that a REST data reader uses to read one table.
 * GetDefaultQueryDescriptor looks up the requested table in the cached table hierarchy, or wraps
 * the given table when the cache is not initialized. It then converts the table's whole root
 * hierarchy into RestTableMetadata with BuildRestTableMetadata and locates the selected table's
 * node with FindAppropriatedRtm. Field lists are cleared on the other nodes, so the descriptor
 * names the root table but carries fields for the selected one. Create just pairs a connection
 * with such a descriptor in a RestDataReader.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Services;
using LormeNix.Common.JSON.Commands;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;

namespace LormeNix.Rest
{
	public class RestConnectionDataReaderFactory : IConnectorSourceDataReaderFactory
	{
		private readonly TableInfoCacheService _tableInfoCacheService;
        public RestConnectionDataReaderFactory(TableInfoCacheService tableInfoCacheService)
        {
            _tableInfoCacheService = tableInfoCacheService;
        }

		public IConnectorSourceDataReader Create(ISourceConnection sourceConnection, SourceQueryDescriptor sourceQueryDescriptor)
		{
			return new RestDataReader(sourceConnection, sourceQueryDescriptor);
		}

        public SourceQueryDescriptor GetDefaultQueryDescriptor(TableInfo someTableInfo, SourceInfoMetadata sourceInfoMetadata, GetFieldMetadataParameters parameters)
		{
            var tableInfoCache = _tableInfoCacheService.GetCache();
		    
		    HierarchicalTableInfo selectedTable = null;
		    HierarchicalTableInfo rootTable = null;
            if (tableInfoCache.IsInitialized)
		    {
                // A non-empty TableKey in the parameters takes precedence over the key of the
                // table passed in.
                var tableKey = !string.IsNullOrEmpty(parameters.TableKey) ? parameters.TableKey : someTableInfo.Key;

                // Each root table's subtree is searched through NestedTables. The first root whose
                // subtree holds the key becomes rootTable, so a key found under two roots resolves
                // to the earlier one.
                foreach (var table in tableInfoCache.TableInfoList.OfType<HierarchicalTableInfo>())
		        {
		            selectedTable = table.Expand(t => t.NestedTables).FirstOrDefault(t => t.Key == tableKey);
		            if (selectedTable != null)
		            {
		                rootTable = table;
		                break;
		            }
		        }
		    }
            else
            {
                // Without an initialized cache, a one-node hierarchy is built from the given
                // table, with an empty string and null as the last two arguments. That node is
                // both the selected table and the root.
                selectedTable = new HierarchicalTableInfo(someTableInfo.Key, someTableInfo.TableName, string.Empty, someTableInfo.Fields, null);
                rootTable = selectedTable;
            }
            
            // This can only happen on the cache path. The message shows parameters.TableKey, which
            // is empty when the key came from someTableInfo instead.
            if (selectedTable == null)
            {
                throw new InvalidConnectAndSelectException(
                    string.Format("{0}: {1}", LocalizableResourcesUI.RestConnectionDataReaderFactory_GetDefaultQueryDescriptor__table_key_is_not_found_, parameters.TableKey),
                    InvalidConnectAndSelectReason.InvalidFieldParameter);
            }

		    // The foreign-key field keeps its name as the output name, and every other field is
		    // exposed by its alias. BuildRestTableMetadata applies the same rule by giving the
		    // foreign-key field a null alias.
		    var fields = selectedTable.Fields.Select(f => new FieldInfo(f.Name == selectedTable.FkFieldName ? f.Name : f.Alias, selectedTable.Key, null, f.FullName));

		    var rtm = BuildRestTableMetadata(rootTable);
		    var selectedRtm = FindAppropriatedRtm(rtm, selectedTable);

		    // Clears Fields across the metadata tree, with the third argument excluding the
		    // selected node, so only the selected table keeps field metadata.
		    rtm.TreeForeach(t => t.NestedTables, t => t.Fields.Clear(), t => t != selectedRtm);

		    return new RestSourceQueryDescriptor(rootTable.TableName, null, fields, rtm)
		    {
                LimitInputSymbolsCount = MetadataHelpers.GetLimit(parameters)
		    };
		}

	    private RestTableMetadata FindAppropriatedRtm(RestTableMetadata rtm, HierarchicalTableInfo selectedTable)
	    {
	        // A nameless wrapper holds the root as its only child. This lets the walk start one
	        // level above the root, so the root's own name is matched like every later path step.
	        var interimRtm = new RestTableMetadata("") { NestedTables = { rtm } };

			// Follows the Parent-based path of table names from the wrapper, moving one child per
			// name. For example, the path "orders", "items" goes wrapper, then orders, then items.
			// First throws if a name has no matching child.
			return selectedTable.BuildNodePath(t => t.Parent, t => t.TableName).Aggregate(interimRtm,
				(current, pathItem) => current.NestedTables.First(t => t.Name == pathItem));

		}

	    /// <summary>
	    /// Recursively copies a hierarchical table, its custom properties and its nested tables
	    /// into RestTableMetadata, linking each child back to its copy of the parent.
	    /// </summary>
	    private RestTableMetadata BuildRestTableMetadata(HierarchicalTableInfo hTable)
        {
            var rtm = new RestTableMetadata(hTable.TableName);

            rtm.Alias = hTable.Alias;
			rtm.PkFieldName = hTable.PkFieldName;
			rtm.FkFieldName = hTable.FkFieldName;
			// These four custom properties are read by indexer and cast straight to string, unlike
			// the defaulted getters used below.
			rtm.XmlContentFieldAlias = (string)hTable.CustomProperties["ContentFieldAlias"];
			rtm.XmlContentFieldName = (string)hTable.CustomProperties["ContentFieldName"];
			rtm.JsonArrayItemFieldName = (string)hTable.CustomProperties["ArrayValueFieldName"];
			rtm.JsonArrayValueFieldAlias = (string)hTable.CustomProperties["ArrayValueFieldAlias"];

			// Source type and parsing options are set only when responseType is present.
			// Enum.Parse throws for a value that names no SourceType member.
			if (hTable.CustomProperties.ContainsKey("responseType"))
			{
				rtm.SourceType = (SourceType)Enum.Parse(typeof(SourceType), (string)hTable.CustomProperties["responseType"]);
				rtm.SourceOptions = new SourceOptions(
					hTable.CustomProperties.GetStringValue("responseType", null),
					hTable.CustomProperties.GetBooleanValue("csvHasHeader", false),
					hTable.CustomProperties.GetStringValue("csvDelimiter", null),
					hTable.CustomProperties.GetStringValue("csvCustomDelimiter", null),
					hTable.CustomProperties.GetStringValue("csvQuote", null),
					hTable.CustomProperties.GetStringValue("csvCustomQuote", null));
				if (hTable.CustomProperties.ContainsKey("wrap")) // wrap in case Response type = JSON
				{
					// Only the exact value "on" enables JsonWrap, and any other value disables it.
					// A missing key leaves JsonWrap unchanged.
					rtm.JsonWrap = (string)hTable.CustomProperties["wrap"] == "on" ? true : false;
				}
				rtm.SourceOptions.IncludeHttpResponseHeader = hTable.CustomProperties.GetBooleanValue("includeHttpResponseHeader", false);
			}

			// The foreign-key field gets a null alias, matching the naming rule in
			// GetDefaultQueryDescriptor.
			rtm.Fields = hTable.Fields.Select(f=> new FieldMetadata(f.Name, hTable.FkFieldName == f.Name ? null : f.Alias){FullName = f.FullName}).ToList();
            rtm.NestedTables = hTable.NestedTables.Select(BuildRestTableMetadata).ToList();
            // Each child is built by the recursive call before its Parent is set here, so every
            // nested node points at this node.
            rtm.NestedTables.ForEach(t => t.Parent = rtm);

            return rtm;
        }
	}
}
