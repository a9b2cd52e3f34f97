using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    /// <summary>
    /// Builds the select script for the tables and fields chosen in the request. userParameters[0]
    /// holds a JSON list of table selections, as for getRawScript; the scripts of the tables are
    /// returned one after the other, in request order.
    /// </summary>
    public class GetSelectScriptCommand : IJsonRequestCommand
    {
        private readonly IQueryBuilderService queryBuilderService;
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly TableInfoCacheService _tableInfoCacheService;
        private readonly IConnectorMetadataService _connectorMetadataService;

        public GetSelectScriptCommand(IQueryBuilderService queryBuilderService, ISourceMetadataService sourceMetadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory, TableInfoCacheService tableInfoCacheService, IConnectorMetadataService connectorMetadataService)
        {
            this.queryBuilderService = queryBuilderService;
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            _tableInfoCacheService = tableInfoCacheService;
            _connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var connectionProps = connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);
            var sourceInfoMetadata = sourceMetadataService.GetSourceInfoMetadata(connectionProps);
            var tableInfoCache = _tableInfoCacheService.GetCache();

            var scripts = new List<string>();
            foreach (var queryBuilderInfo in JsonUtils.ParseJson<List<QueryBuilderInfo>>(userParameters[0]))
            {
                string tableCustomArg1, tableCustomArg2;
                SelectedFieldsInfo fields;
                var tableInfo = GetRawScriptCommand.GetSelectedTable(_connectorMetadataService, tableInfoCache, queryBuilderInfo, connectionProps.SetKey,
                    out fields, out tableCustomArg1, out tableCustomArg2);

                scripts.Add(queryBuilderService.Build(sourceInfoMetadata, tableInfo, fields, queryBuilderInfo.TableQualifiers));
            }

            return new Response(string.Join(System.Environment.NewLine, scripts));
        }

        /// <summary>
        /// Qualifiers are positional: index 0 is the database and index 1 the owner. Each is used
        /// only if the prerequisite type requires it, otherwise it is an empty string. For example,
        /// with ["db","dbo"] and Owner, the result is dbName "" and ownerName "dbo".
        /// </summary>
        public static void GetTableCustomParameters(IConnectorMetadataService connectorMetadataService, IList<string> tableQualifiers, string propertiesSetId, out string dbName, out string ownerName)
        {
            SelectPrerequisiteType requireDBandOwner;
            connectorMetadataService.GetRequiredSelectProperties(propertiesSetId, out requireDBandOwner);

            // A null qualifier list is treated as empty, so both names come back empty.
            if (tableQualifiers == null)
                tableQualifiers = new List<string>();

            dbName = tableQualifiers.Any() && (requireDBandOwner == SelectPrerequisiteType.Database || requireDBandOwner == SelectPrerequisiteType.DatabaseAndOwner) ? tableQualifiers[0] : string.Empty;
            ownerName = tableQualifiers.Count() > 1 && (requireDBandOwner == SelectPrerequisiteType.Owner || requireDBandOwner == SelectPrerequisiteType.DatabaseAndOwner) ? tableQualifiers[1] : string.Empty;
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(string script)
            {
                Script = script;
                Success = true;
            }

            [DataMember(Name = "script")]
            public string Script { get; private set; }
        }
    }
}
