/*
 * Generates a script for one or more selected tables. userParameters[0] holds a JSON list of
 * QueryBuilderInfo and [1] optional JSON custom properties. [2] holds the script type and [3] an
 * optional MIME type whose "QDL" substring sets a flag. For each selection, the table's database
 * and owner qualifiers are resolved and a cached TableInfo is looked up or a minimal one created.
 * Selected fields are described either hierarchically or flat, and the paired results go to the
 * query builder together with the raw selection list. DummyGetGeneratedScriptCommand overrides
 * Execute to return an empty script without touching any service.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    public class GetGeneratedScriptCommand : IJsonRequestCommand
    {
        private readonly IQueryBuilderService queryBuilderService;
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        readonly TableInfoCacheService _tableInfoCacheService;
        readonly IConnectorMetadataService _connectorMetadataService;

        [InjectionConstructor]
        public GetGeneratedScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService)
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }

        /// <summary>
        /// Leaves every service field null, so the base Execute cannot run on an instance built
        /// this way; the dummy subclass uses it and overrides Execute.
        /// </summary>
        public GetGeneratedScriptCommand()
        {
        }

        public virtual DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var selectInfoObj = userParameters[0];
            var customParameters = new Dictionary<string, string>();

            // Read before any length check, so at least three user parameters are required; fewer
            // throws IndexOutOfRangeException here.
            var scriptType = userParameters[2];
            var generateScriptSelectionInfoList = new List<GenerateScriptSelectionInfo>();

            if (userParameters.Length > 1 && !string.IsNullOrWhiteSpace(userParameters[1]))
            {
                var customJsonCommandParameters = userParameters[1];
                var props = JsonUtils.ParseJson<List<Property>>(customJsonCommandParameters);
                // Dictionary.Add throws ArgumentException if two custom properties share a name.
                props?.ForEach( prop => { customParameters.Add(prop.Name, prop.Value); });
            }

            bool useDmtEtlMimeType = false;

            if (userParameters.Length > 3 && !string.IsNullOrWhiteSpace(userParameters[3]))
            {
                var mimeType = userParameters[3];
                // Contains is an ordinal, case-sensitive match, so "qdl" in lower case leaves the
                // flag false.
                useDmtEtlMimeType = mimeType.Contains("QDL");
            }

            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);

            var sourceInfoMetadata = this.sourceMetadataService.GetSourceInfoMetadata(connectionProperties);

            // One cache instance is fetched and shared by every selection in the loop below.
            var cache = _tableInfoCacheService.GetCache();

            var queryBuilderInfoList = JsonUtils.ParseJson<List<QueryBuilderInfo>>(selectInfoObj);

            foreach (var queryBuilderInfo in queryBuilderInfoList)
            {
                var selectedFields = SelectionMetadataUtils.BuildSelectedFields(queryBuilderInfo).ToArray();

                string dbName, ownerName;
                // Resolves the database and owner names from the table qualifiers, using the
                // connector's rules for this property set.
                GetSelectScriptCommand.GetTableCustomParameters(_connectorMetadataService, queryBuilderInfo.TableQualifiers, connectionProperties.SetKey, out dbName, out ownerName);

                // On a cache miss, a TableInfo carrying only the table name and qualifiers is
                // created, so script generation proceeds without cached metadata.
                var tableInfo = cache.GetTableInfo(dbName, ownerName, queryBuilderInfo.TableName);

                if (tableInfo == null)
                    tableInfo = new TableInfo(queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers);

                SelectedFieldsInfo selectedFieldsInfo;
                if (queryBuilderInfo.HasNestedTables)
                {
                    selectedFieldsInfo = SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(queryBuilderInfo);
                }
                else
                {
                    // For flat selections, each field's identifier name is used and the display
                    // name fills in when it is null; the alias is carried alongside.
                    var selectedFieldInfos = queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName));
                    selectedFieldsInfo = new SelectedFieldsInfo(queryBuilderInfo.TableName, selectedFieldInfos, null);
                }

                generateScriptSelectionInfoList.Add(new GenerateScriptSelectionInfo(tableInfo, selectedFieldsInfo));
            }

            // The derived selection list is built in the same order as queryBuilderInfoList, so
            // both lists passed here line up entry by entry.
            var scriptResult = this.queryBuilderService.BuildWithGeneratedLoad(connectionProperties, sourceInfoMetadata, generateScriptSelectionInfoList, scriptType, queryBuilderInfoList, useDmtEtlMimeType);
            return new Response(scriptResult);
        }

        /// <summary>
        /// Protected so the dummy subclass can return the same response shape.
        /// </summary>
        [DataContract]
        protected class Response : DataContractResponse
        {
            public Response(string script)
            {
                this.Script = script;
                Success = true;
            }

            [DataMember(Name = "script")]
            public string Script { get; private set; }
        }
    }

    public class DummyGetGeneratedScriptCommand : GetGeneratedScriptCommand
    {
        public DummyGetGeneratedScriptCommand()
        {
        }

        public override DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // Reports success with an empty script and ignores all parameters.
            return new Response(string.Empty);
        }
    }
}
