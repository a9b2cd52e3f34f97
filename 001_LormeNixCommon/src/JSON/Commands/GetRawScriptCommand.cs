/*
 * Turns a JSON list of table selection requests into one select script per table, plus the table's
 * key info where the source metadata service can supply it. Execute parses the request and any
 * custom properties, resolves the connection properties, source metadata and table cache once,
 * then hands them to GetRawScriptInfo. That method loops over the entries: GetSelectedTable finds
 * or builds each table and its selected fields, the query builder writes the SQL, and
 * CreateTableSelectMetadata packs the result. Results come back in request order inside a Response
 * whose Success flag is always true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    /// <summary>
    /// GetRawScriptInfo and the field names are protected so that a subclass can replace how the
    /// per-table results are built.
    /// </summary>
    public class GetRawScriptCommand : IJsonRequestCommand
    {
        protected readonly IQueryBuilderService queryBuilderService;
        protected readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        protected readonly TableInfoCacheService _tableInfoCacheService;
        protected readonly IConnectorMetadataService _connectorMetadataService;

        public GetRawScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService)
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }

        /// <summary>
        /// userParameters must hold at least one element, because index 0 is read unconditionally.
        /// Element 1 is optional.
        /// </summary>
        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var jsonRequest = userParameters[0];

            // Custom property names become dictionary keys through Add, so a name given twice in
            // the list throws ArgumentException.
            var customParameters = new Dictionary<string, string>();
            List<Property> customParameterList = null;

            // Try and pass through custom parameters in 'third' field
            if (userParameters.Length > 1 && !string.IsNullOrWhiteSpace(userParameters[1]))
            {
                var customParametersJson = userParameters[1];
                customParameterList = JsonUtils.ParseJson<List<Property>>(customParametersJson);

                // The null-conditional lets ParseJson give null here without failing. In that case
                // customParameterList stays null and is passed on as null.
                customParameterList?.ForEach(prop =>
                {
                    customParameters.Add(prop.Name,prop.Value);
                });

            }
            

            var connectionProps = connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);
            var sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProps);
            // The cache is fetched once, and every entry in the loop below looks its table up in
            // this same instance.
            var tableInfoCache = _tableInfoCacheService.GetCache();
            
            List<QueryBuilderInfo> queryBuilderInfosList = JsonUtils.ParseJson<List<QueryBuilderInfo>>(jsonRequest);

            return new Response(GetRawScriptInfo(queryBuilderInfosList, customParameterList, connectionProps, sourceInfoMetadata, tableInfoCache));
        }

        /// <summary>
        /// Builds the raw select of each request entry; customProperties are the request's optional
        /// properties (null when absent).
        /// </summary>
        protected virtual List<RawSelectInfo> GetRawScriptInfo(List<QueryBuilderInfo> queryBuilderInfosList, List<Property> customProperties,
            ConnectionProperties connectionProps, SourceInfoMetadata sourceInfoMetadata, TableInfoCache tableInfoCache)
        {
            var rawSelectInfoMetadataList = new List<RawSelectInfo>();

            // Each entry produces exactly one RawSelectInfo, in input order. Two entries in the
            // request give two results, and an empty list gives an empty response list.
            foreach (var queryBuilderInfo in queryBuilderInfosList)
            {
                var selectedFields = SelectionMetadataUtils.BuildSelectedFields(queryBuilderInfo).ToArray();

                string tableCustomArg1, tableCustomArg2;
                SelectedFieldsInfo fields;
                // The two custom arguments come back from the lookup because the key-info call
                // below needs them as well.
                var tableInfo = GetSelectedTable(_connectorMetadataService, tableInfoCache, queryBuilderInfo, connectionProps.SetKey,
                    out fields, out tableCustomArg1, out tableCustomArg2);

                var sql = queryBuilderService.Build(sourceInfoMetadata, tableInfo, fields, queryBuilderInfo.TableQualifiers, true, false);           

                // Key info is optional: it is fetched only when the source metadata service also
                // implements ITableKeyInfoService. Otherwise tableKeyInfo stays null in the
                // output.
                var tableKeyInfoService = sourceMetadataService as ITableKeyInfoService;
                TableKeyInfo tableKeyInfo = null;
                if (tableKeyInfoService != null)
                {
                    tableKeyInfo = tableKeyInfoService.GetTableKeyInfo(connectionProps, queryBuilderInfo.TableName, tableCustomArg1, tableCustomArg2);
                }

                var tableSelectMetadata = CreateTableSelectMetadata(queryBuilderInfo, tableKeyInfo, sql);
                // The result is keyed by the resolved table's Key, not by the request's TableKey,
                // which may be blank.
                rawSelectInfoMetadataList.Add(new RawSelectInfo(tableInfo.Key, tableSelectMetadata));
            }

            return rawSelectInfoMetadataList;
        }

        /// <summary>
        /// Finds the table of a request entry in the cache and the fields selected of it; it also
        /// gives the table's custom arguments, which the key-info call needs too.
        /// </summary>
        internal static TableInfo GetSelectedTable(IConnectorMetadataService connectorMetadataService, TableInfoCache tableInfoCache,
            QueryBuilderInfo queryBuilderInfo, string setKey, out SelectedFieldsInfo fields, out string tableCustomArg1, out string tableCustomArg2)
        {
            //** See if tableInfo is in cache **

            GetSelectScriptCommand.GetTableCustomParameters(connectorMetadataService, queryBuilderInfo.TableQualifiers,
                setKey, out tableCustomArg1, out tableCustomArg2);

            // A blank TableKey switches the lookup to custom arguments plus table name. Any
            // non-blank key is used directly.
            TableInfo tableInfo = string.IsNullOrWhiteSpace(queryBuilderInfo.TableKey) ?
                tableInfoCache.GetTableInfo(tableCustomArg1, tableCustomArg2, queryBuilderInfo.TableName) :
                tableInfoCache.GetTableInfo(queryBuilderInfo.TableKey);

            // if table full field data is not in cache then build from basics
            if (tableInfo == null)
            {
                // A cache miss yields a TableInfo built only from the request's name, qualifiers
                // and fields, so the query still gets built without cached metadata.
                tableInfo = new TableInfo(queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, SelectionMetadataUtils.BuildSelectedFields(queryBuilderInfo).ToArray(), null);
            }

            // Hierarchical tables get the hierarchy form of the selected fields. Otherwise each
            // field uses its IdentifierName, falling back to DisplayName when that is null,
            // together with its alias.
            fields = tableInfo is HierarchicalTableInfo ?
                SelectionMetadataUtils.BuildSelectedFieldsInfoHierarchy(queryBuilderInfo) :
                new SelectedFieldsInfo(queryBuilderInfo.TableName, queryBuilderInfo.Fields.Select(f => new SelectedFieldInfo(f.IdentifierName ?? f.DisplayName, f.AliasName)), null);

            // LoadProperties is copied from the request onto whichever TableInfo was found or
            // built, before it reaches the query builder.
            tableInfo.LoadProperties = queryBuilderInfo.LoadProperties;

            return tableInfo;
        }

        protected static TableSelectMetadata CreateTableSelectMetadata(QueryBuilderInfo queryBuilderInfo, TableKeyInfo tableKeyInfo, string selectScript)
        {
            // The key, name, qualifiers and fields echoed in the output are the request's own
            // values, not the cached table's.
            return new TableSelectMetadata(queryBuilderInfo.TableKey, queryBuilderInfo.TableName, queryBuilderInfo.TableQualifiers, queryBuilderInfo.Fields, tableKeyInfo, selectScript);
        }

        [DataContract]
        class Response : DataContractResponse
        {
            public Response(List<RawSelectInfo> rawSelectInfoList)
            {
                RawSelectInfoList = rawSelectInfoList;
                // This response type always reports success, so any failure shows up as an
                // exception thrown earlier in Execute.
                Success = true;
            }

            [DataMember(Name = "rawSelectInfoList")]
            public List<RawSelectInfo> RawSelectInfoList { get; set; }
        }

        [DataContract]
        protected class RawSelectInfo
        {
            public RawSelectInfo(string tableKey, TableSelectMetadata tableMetadata)
            {
                TableKey = tableKey;
                TableMetadata = tableMetadata;
            }

            [DataMember(Name = "tableKey")]
            internal string TableKey { get; set; }

            [DataMember(Name = "tableMetadata")]
            public TableSelectMetadata TableMetadata { get; set; }
        }

        [DataContract]
        [System.Serializable]
        public class TableSelectMetadata
        {
            /// <summary>
            /// The parameterless constructor starts both lists empty, so an instance made this way
            /// never exposes null collections.
            /// </summary>
            public TableSelectMetadata()
            {
                TableQualifiers = new List<string>();
                Fields = new List<QueryField>();
            }


            public TableSelectMetadata(string tableKey, string tableName, IList<string> tableQualifiers, IList<QueryField> fields, TableKeyInfo tableKeyInfo, string selectScript)
            {
                TableKey = tableKey;
                TableName = tableName;
                // Qualifiers and fields are copied into new lists, so later changes to the
                // request's lists do not reach this metadata. A null argument makes the List
                // constructor throw ArgumentNullException.
                TableQualifiers = new List<string>(tableQualifiers);
                Fields = new List<QueryField>(fields);
                TableKeyInfo = tableKeyInfo;
                SelectScript = selectScript;
            }

            [DataMember(Name = "tableKey")]
            public string TableKey { get; set; }

            [DataMember(Name = "tableQualifiers")]
            public IList<string> TableQualifiers { get; private set; }

            [DataMember(Name = "tableName")]
            public string TableName { get; private set; }

            [DataMember(Name = "fields")]
            public IList<QueryField> Fields { get; private set; }

            [DataMember(Name = "tableKeyInfo")]
            public TableKeyInfo TableKeyInfo { get; private set; }

            [DataMember(Name = "selectScript")]
            internal string SelectScript { get; set; }
        }

    }
}
