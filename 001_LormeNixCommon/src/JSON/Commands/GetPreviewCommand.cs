/*
 * Builds a preview of one table's data for the connector. Execute maps the positional user
 * parameters to database, owner, table, key and load-property values. It drops the database or
 * owner according to the connector's select prerequisite and resolves table info from the shared
 * cache. It then reads up to 50 rows and, only when the capabilities command reports row-count
 * support, the row count. Read errors go into the response message instead of being thrown.
 * TableInfoCacheService is property-injected and must be set before Execute runs.
 */
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using Unity;
using GarvovexView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace LormeNix.Common.JSON.Commands
{
    public class GetPreviewCommand : IJsonRequestCommand
    {
        /// <summary>
        /// Added to the source info's custom data with the value "50" only when that key is absent,
        /// so an entry already present keeps its own value.
        /// </summary>
        private const string rowsLimitKeyword = "_RowsLimit_";
        private const int rowsLimit = 50;

        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceConnectionFactory sourceConnectionFactory;
        private readonly IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory;
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly GetConnectorCapabilitiesCommand getConnectorCapabilitiesCommand;

        public readonly IConnectorMetadataService connectorMetadataService;

        /// <summary>
        /// Filled by the Unity container through property injection, not by the constructor;
        /// Execute dereferences it without a check.
        /// </summary>
        [Dependency]
        public TableInfoCacheService TableInfoCacheService { get; set; }

        public GetPreviewCommand(IConnectionPropertiesFactory connectionPropertiesFactory, ISourceConnectionFactory sourceConnectionFactory,
            IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory, ISourceMetadataService sourceMetadataService,
            IConnectorMetadataService connectorMetadataService, GetConnectorCapabilitiesCommand getConnectorCapabilitiesCommand)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
            this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
            this.sourceMetadataService = sourceMetadataService;
            this.connectorMetadataService = connectorMetadataService;
            this.getConnectorCapabilitiesCommand = getConnectorCapabilitiesCommand;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var rows = new List<PreviewDataRow>();

            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);
            var sourceConnection = sourceConnectionFactory.Create(connectionProperties);

            var sourceInfo = sourceMetadataService.GetSourceInfoMetadata(connectionProperties);

            // The user parameters are matched by position to these five names. For example,
            // ["db1", "dbo", "Orders"] gives database=db1, owner=dbo, table=Orders, and tableKey
            // and tableLoadProperties become empty strings.
            var parameters = GetParametersDictionary(new[]
            {
                MetadataPropertyNames.Database,
                MetadataPropertyNames.Owner,
                MetadataPropertyNames.Table,
                MetadataPropertyNames.TableKey,
                MetadataPropertyNames.TableLoadProperties
            }, userParameters);

            SelectPrerequisiteType selectPrerequisiteType;
            connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);

            // None clears both database and owner, Owner clears only database, and Database clears
            // only owner. Any other prerequisite type keeps both values.
            if (selectPrerequisiteType == SelectPrerequisiteType.None ||
                selectPrerequisiteType == SelectPrerequisiteType.Owner)
            {
                parameters[MetadataPropertyNames.Database] = null;
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.None ||
                selectPrerequisiteType == SelectPrerequisiteType.Database)
            {
                parameters[MetadataPropertyNames.Owner] = null;
            }

            var getFieldMetadataParameters = GetFieldMetadataParameters.Create(parameters);

            var tableInfoCache = TableInfoCacheService.GetCache();
            // A non-blank table key takes precedence over the container, owner and table-name
            // lookup.
            var tableInfo = string.IsNullOrWhiteSpace(getFieldMetadataParameters.TableKey)
                ? tableInfoCache.GetTableInfo(getFieldMetadataParameters.ContainerName,
                    getFieldMetadataParameters.OwnerName, getFieldMetadataParameters.TableName)
                : tableInfoCache.GetTableInfo(getFieldMetadataParameters.TableKey);

            var customData = sourceInfo.CustomData;
            // This mutates the CustomData dictionary held by sourceInfo in place, before the query
            // descriptor is built from it.
            if (!customData.ContainsKey(rowsLimitKeyword)) customData.Add(rowsLimitKeyword, rowsLimit.ToString());

            // The empty-string default from GetParametersDictionary fails the whitespace check.
            // The cached table's load properties are therefore replaced only when real JSON was
            // supplied.
            if (parameters.ContainsKey(MetadataPropertyNames.TableLoadProperties) &&
                parameters[MetadataPropertyNames.TableLoadProperties] != null &&
                !string.IsNullOrWhiteSpace(parameters[MetadataPropertyNames.TableLoadProperties].ToString()))
            {
                tableInfo.LoadProperties = JsonUtils.ParseJson<TableLoadProperties>(parameters[MetadataPropertyNames.TableLoadProperties].ToString());
            }

            // -1 means no count: the capability is absent or counting failed.
            long rowCount = -1;
            string errorMessage = null;

            var queryDescriptor = connectorSourceDataReaderFactory.GetDefaultQueryDescriptor(tableInfo, sourceInfo, getFieldMetadataParameters);
            var connectorSourceDataReader = connectorSourceDataReaderFactory.Create(sourceConnection, queryDescriptor);

            try
            {
                rows.AddRange(connectorSourceDataReader.PreviewData(rowsLimit));
            }
            catch (Exception ex)
            {
                // Only the first non-empty line of the message is kept. For example, "Timeout"
                // followed by a newline and a stack description becomes "Timeout". Rows read
                // before the failure are not added, because AddRange receives nothing.
                errorMessage = ex.Message.Split(new [] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)[0];
            }

            // The capabilities command runs with the same four arguments as this command, and the
            // preview is attempted before it.
            var getConnectorCapabilitiesResponse = getConnectorCapabilitiesCommand.Execute(connectionString, userId, credentialsConnectionString, userParameters) as GetConnectorCapabilitiesCommand.Response;

            if (getConnectorCapabilitiesResponse.Capabilities.HasCapability(ConnectorCapabilityNames.RowCount))
            {
                rowCount = GetRowCount(sourceConnection, tableInfo);
            }

            return new Response(rows, rowCount, errorMessage);
        }

        /// <summary>
        /// Returns -1 unless sourceMetadataService also implements IRowCountCapability and its
        /// GetRowCount succeeds. Any exception, including the one thrown here for the missing
        /// interface, is logged at Debug severity with the base exception's message rather than
        /// propagated.
        /// </summary>
        private long GetRowCount(ISourceConnection sourceConnection, TableInfo tableInfo)
        {
            var rowCount = -1L;
            try
            {
                var rowCountMeta = sourceMetadataService as IRowCountCapability;
                if (rowCountMeta == null)
                {
                    throw new NotImplementedException("The source metadata does not implement the IRowCountCapability interface. This is required to support the row count capability.");
                }
                rowCount = rowCountMeta.GetRowCount(sourceConnection, tableInfo);
            }
            catch (Exception ex)
            {
                QvxLog.Log(QvxLogFacility.Application, QvxLogSeverity.Debug, ex.GetBaseException().Message);
            }
            return rowCount;
        }

        /// <summary>
        /// The captured index advances only when a user parameter is consumed, so values are
        /// assigned in propertyNames order. Extra user parameters are ignored. ToDictionary throws
        /// if propertyNames contains a duplicate.
        /// </summary>
        private IDictionary<string, object> GetParametersDictionary(IEnumerable<string> propertyNames, string[] userParameters)
        {
            var index = 0;
            return propertyNames.ToDictionary(p => p, p =>
            {
                return index < userParameters.Length ? userParameters[index++] : (object)string.Empty;
            });
        }

        /// <summary>
        /// Serialized with the data member names qPreview, rowCount, message and hasPreviewError.
        /// </summary>
        [DataContract]
        private class Response : DataContractResponse
        {
            public Response(IEnumerable<PreviewDataRow> rows, long rowCount = -1, string errorMessage = null)
            {
                this.Rows = rows.ToArray();
                this.RowCount = rowCount;
                this.ErrorMessage = errorMessage;
                // Success is always true, even when the preview failed. Callers detect a read
                // failure through HasPreviewError, which is true exactly when the message is
                // non-blank.
                this.HasPreviewError = !string.IsNullOrWhiteSpace(this.ErrorMessage);
                Success = true;
            }

            [DataMember(Name = "qPreview")]
            internal PreviewDataRow[] Rows { get; set; }
            [DataMember(Name = "rowCount")]
            internal long RowCount { get; set; }
            [DataMember(Name = "message")]
            internal string ErrorMessage { get; set; }
            [DataMember(Name = "hasPreviewError")]
            internal bool HasPreviewError { get; set; }
        }
    }
}
