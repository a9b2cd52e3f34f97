/*
 * Builds the table hierarchy for a REST source. It sends the first configured request, passes the
 * response body to a parser chosen from the source options, and turns the parsed RestTableMetadata
 * tree into HierarchicalTableInfo objects with generated key fields and copied parse settings.
 * GetTableKeyInfo later reads the PkFieldName, FkFieldName, Parent and NestedTables set here to
 * describe key relationships. DetectResponseType sends the same first request to sniff the reply
 * format, and SelectPropertiesOverrider calls it. The remaining interface members return fixed or
 * empty results or throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Pagination;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Properties;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using GarvovexView.Qvx.QvxLibrary;
using Newtonsoft.Json;
using LormeNix.Rest.Windows;
using LormeNix.Common.JSON.Commands;
using LormeNix.Common.DataContracts;
using Property = LormeNix.Common.DataContracts.Property;

namespace LormeNix.Rest.Services
{
    /// <summary>
    /// Holds no fields; each call works only from its arguments and static helpers.
    /// </summary>
    public class RestMetadataService : ISourceMetadataService, ITableKeyInfoService
    {
        /// <summary>
        /// Reports one fixed container name whatever the connection is.
        /// </summary>
        public IEnumerable<string> GetContainerNames(IConnectionProperties connectionProperties)
        {
            return new[] { "table_000" };
        }

        /// <summary>
        /// Reports one fixed owner name; neither argument is read.
        /// </summary>
        public IEnumerable<string> GetOwnerNames(IConnectionProperties properties, GetOwnerMetadataParameters parameters)
        {
            return new[] { "owner_000" };
        }

        public IEnumerable<Property> GetGlobalTableProperties(IConnectionProperties connectionProperties, CustomParametersDictionary parameters)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<TableInfo> GetTables(IConnectionProperties connectionProperties, GetTableMetadataParameters tableMetadataParameters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns at most one root table, and its nested tables carry the rest of the hierarchy.
        /// completeHierarchyLoad is set to true before anything can fail.
        /// </summary>
        public IEnumerable<HierarchicalTableInfo> GetTableHierarchy(IConnectionProperties connectionProperties, GetTableMetadataParameters tableMetadataParameters, out bool completeHierarchyLoad)
        {
            var tables = new List<HierarchicalTableInfo>();
            completeHierarchyLoad = true;
            string responseType;
            // Without a responseType the method returns an empty list and sends no request.
            tableMetadataParameters.CustomParameters.TryGetValue("responseType", out responseType);
            if (string.IsNullOrEmpty(responseType))
            {
                return tables;
            }
            // The cast sits outside the try, so a connection of another type throws
            // InvalidCastException directly instead of going through
            // HandleGetTableHierarchyException.
            var properties = (RestConnectionProperties)connectionProperties;
            try
            {
                var sourceOptions = SourceOptions.CreateFromTableMetadata(tableMetadataParameters);
                // An empty delimiter or quote raises ParserException, which the catch turns into a
                // DataSourceException carrying the parse-failure text followed by this message.
                if (string.IsNullOrEmpty(sourceOptions.CsvDelimiter))
                {
                    throw new ParserException("CSV delimiter is empty.");
                }
                if (string.IsNullOrEmpty(sourceOptions.CsvQuote))
                {
                    throw new ParserException("CSV quote is empty.");
                }
                // A new KeyCache is created on each call and passed only to this parser.
                var tableParser = RestResponseParserFactory.CreateParser(properties, sourceOptions, new KeyCache());
                // The limit stays -1 for CSV responses or when the parser lacks metadata streaming
                // support. Otherwise it is the preloadSymbolsCount parameter, itself -1 when
                // absent. Example: JSON with streaming support and preloadSymbolsCount 5000 passes
                // 5000 to GetHMetadata.
                var limit = -1;
                if (sourceOptions.ResponseType != ResponseType.CSV.ToString() && tableParser.GetMetadataStreamingSupport)
                {
                    limit = MetadataHelpers.GetLimit(tableMetadataParameters);
                }

                RestTableMetadata hTable;
                // A throwaway metadata object with an empty name exists only so the pagination
                // factory can build a provider. The provider's override parameters shape the first
                // request, and they are null when no provider is returned.
                var tempRestTableMetadata = new RestTableMetadata("");
                var paginationProvider = PaginationProviderFactory.GetProvider(properties, tempRestTableMetadata);
                var requestOverrideParameters = paginationProvider?.PaginationOverrideParameters;

                using (var response = RestClient.PrepareRequest(properties, paginationOverrideParameters: requestOverrideParameters).GetResponse())
                {
                    // The redirect check runs before the body is read, so a refused 3xx reply
                    // fails here. RedirectNotAllowedException is none of the mapped types, so it
                    // ends as the generic fetch-tables DataSourceException.
                    WebResponseHandler.HandlePossibleRedirect(response as HttpWebResponse);
                    // Header names are copied now, while the response is open, because the
                    // callback that uses them runs inside GetHMetadata.
                    var responseHeaderKeys = response.Headers.AllKeys.ToList();
                    // The body is decoded with the connection's BodyEncodingName. An unknown name
                    // makes GetEncoding throw ArgumentException, which also ends as the generic
                    // fetch-tables error.
                    var encoding = Encoding.GetEncoding(properties.BodyEncodingName);
                    using (var stream = response.GetResponseStream())
                    using (var reader = new StreamReader(stream, encoding))
                    {
                        var options = new GetMetadataOptions();
                        if (sourceOptions.IncludeHttpResponseHeader)
                        {
                            // When response headers are requested, the loaded root is wrapped in a
                            // _response_header table whose fields are the header names.
                            options.OnMetadataLoaded = t => InjectResponseHeaderTable(t, responseHeaderKeys);
                        }
                        hTable = tableParser.GetHMetadata(reader, options, limit);
                    }
                }

                // A null result from the parser gives an empty list rather than an error.
                if (hTable == null)
                {
                    return tables;
                }

                // CreateKeyFields reads table.Parent for foreign keys, so SetParent runs first.
                hTable.SetParent();

                // Key fields are added only when KeyGenerationStrategy is zero or more; a negative
                // value adds no generated key fields.
                if (properties.KeyGenerationStrategy >= 0)
                {
                    CreateKeyFields(hTable);
                }

                string key;
                // The caller's key names the root table, and a new GUID is used when it is absent
                // or empty. Nested tables always get fresh GUIDs in BuildHTableInfo.
                if (!tableMetadataParameters.CustomParameters.TryGetValue("key", out key) || string.IsNullOrEmpty(key))
                {
                    key = Guid.NewGuid().ToString();
                }
                var hTableInfo = BuildHTableInfo(hTable, sourceOptions, key);
                tables.Add(hTableInfo);
            }
            catch (Exception ex)
            {
                // HandleGetTableHierarchyException throws on every path, so a failure never
                // returns a partial list.
                HandleGetTableHierarchyException(ex, properties);
            }
            return tables;
        }

        /// <summary>
        /// Appends a key field for each table's PkFieldName, then a field for its FkFieldName that
        /// refers to the parent's primary key name. Both fields come after the parsed fields.
        /// </summary>
        private void CreateKeyFields(Parser.RestTableMetadata hTable)
        {
            var allTables = hTable.AllTables;
            foreach (var table in allTables)
            {
                if (table.PkFieldName != null)
                {
                    table.Fields.Add(new FieldMetadata(table.PkFieldName) { IsKey = true });
                }
                if (table.FkFieldName != null)
                {
                    table.Fields.Add(new FieldMetadata(table.FkFieldName, table.Parent.PkFieldName) { IsKey = true });
                }
            }
        }

        /// <summary>
        /// Builds a wrapper table named _response_header with one field per header name and the
        /// parsed table as its only nested table. Example: headers Content-Type and Date give a
        /// wrapper with two fields above the original root.
        /// </summary>
        private HierarchicalTableMetadata InjectResponseHeaderTable
        (
            HierarchicalTableMetadata hTable,
            List<string> responseHeaderKeys
        )
        {
            var select = new HierarchicalTableMetadata("_response_header", "_response_header");
            foreach (var responseHeaderKey in responseHeaderKeys)
            {
                var fieldMeta = new HierarchicalFieldMetadata(responseHeaderKey, null);
                select.Fields.Add(fieldMeta);
            }
            select.NestedTables.Add(hTable);
            return select;
        }

        /// <summary>
        /// Logs the error and always throws, mapping by type in this order. ParserException keeps
        /// its message after two line breaks, and JsonReaderException gets only the parse-failure
        /// text. WebException gets the text from RestClient.HandleWebException.
        /// InvalidDataException and InvalidOperationException are rethrown unchanged. Anything else
        /// becomes the generic fetch-tables DataSourceException.
        /// </summary>
        private static void HandleGetTableHierarchyException(Exception exception, RestConnectionProperties connectionProperties)
        {
            RestLogger.Error("Error in reading table", exception);
            if (exception is ParserException)
            {
                throw new DataSourceException(LocalizableResourcesUI.RestMetadataService_HandleGetTableHierarchyException_Cannot_parse_response + Environment.NewLine + Environment.NewLine + exception.Message);
            }
            if (exception is JsonReaderException)
            {
                throw new DataSourceException(LocalizableResourcesUI.RestMetadataService_HandleGetTableHierarchyException_Cannot_parse_response);
            }
            if (exception is WebException)
            {
                throw new DataSourceException(RestClient.HandleWebException((WebException)exception, connectionProperties));
            }
            if (exception is InvalidDataException)
            {
                throw exception;
            }
            if (exception is InvalidOperationException)
            {
                throw exception;
            }
            throw new DataSourceException(LocalizableResourcesUI.RestMetadataService_HandleGetTableHierarchyException_Can_t_fetch_tables_list__Please_check_connection_responsse_properies_condition_);
        }

        /// <summary>
        /// Recursively converts one RestTableMetadata node and its nested tables into
        /// HierarchicalTableInfo. Only the root receives tableKey; nested calls pass none and so
        /// get new GUIDs.
        /// </summary>
        private static HierarchicalTableInfo BuildHTableInfo(RestTableMetadata hTable, SourceOptions sourceOptions, string tableKey = null)
        {
            var fields = hTable.Fields.Select(fieldMetadata =>
            {
                var fieldInfo = new FieldInfo(fieldMetadata.Name, null, null, fieldMetadata.FullName)
                {
                    Alias = fieldMetadata.Alias,
                    IsPrimaryKey = fieldMetadata.Name == hTable.PkFieldName
                };
                // The generated and key flags are set for both the primary and the foreign key
                // field, while IsPrimaryKey is set only for the primary one. Example: with
                // PkFieldName pk and FkFieldName fk, field pk is primary, generated and key, and
                // fk is generated and key. Every other field gets none of these flags.
                fieldInfo.IsGenerated = fieldMetadata.Name == hTable.PkFieldName || fieldMetadata.Name == hTable.FkFieldName;
                fieldInfo.IsKey = fieldInfo.IsGenerated;
                return fieldInfo;
            });

            var tableInfo = new HierarchicalTableInfo(string.IsNullOrEmpty(tableKey) ? Guid.NewGuid().ToString() : tableKey, hTable.Name, hTable.Alias, fields,
                hTable.NestedTables.Select
                (
                    nestedHTable => BuildHTableInfo(nestedHTable, sourceOptions)));
            tableInfo.PkFieldName = hTable.PkFieldName;
            tableInfo.FkFieldName = hTable.FkFieldName;

            // configuration fields
            var tableMetadata = sourceOptions.GetTableMetadata();
            tableInfo.CustomProperties["csvDelimiter"] = tableMetadata["csvDelimiter"];
            tableInfo.CustomProperties["csvCustomDelimiter"] = tableMetadata["csvCustomDelimiter"];
            tableInfo.CustomProperties["csvQuote"] = tableMetadata["csvQuote"];
            tableInfo.CustomProperties["csvCustomQuote"] = tableMetadata["csvCustomQuote"];
            // responseType comes from each table's own SourceType, not from sourceOptions.
            tableInfo.CustomProperties["responseType"] = hTable.SourceType.ToString();
            tableInfo.CustomProperties["csvHasHeader"] = sourceOptions.CsvHasHeader;
            tableInfo.CustomProperties["includeHttpResponseHeader"] = sourceOptions.IncludeHttpResponseHeader;

            // set parent for nested tables
            tableInfo.NestedTables.ForEach(t => { t.Parent = tableInfo; });
            // JsonWrap is stored as the string on or off rather than as a boolean.
            tableInfo.CustomProperties["wrap"] = hTable.JsonWrap ? "on" : "off";
            tableInfo.CustomProperties["hasSourceOptions"] = hTable.HasSourceOptions;
            tableInfo.CustomProperties["ContentFieldAlias"] = hTable.XmlContentFieldAlias;
            tableInfo.CustomProperties["ContentFieldName"] = hTable.XmlContentFieldName;
            tableInfo.CustomProperties["ArrayValueFieldName"] = hTable.JsonArrayItemFieldName;
            tableInfo.CustomProperties["ArrayValueFieldAlias"] = hTable.JsonArrayValueFieldAlias;

            return tableInfo;
        }

        public IEnumerable<FieldInfo> GetFields(IConnectionProperties connectionProperties, GetFieldMetadataParameters fieldMetadataParameters)
        {
            throw new NotSupportedException();
        }

        public IEnumerable<NameValuePair> GetItemsByProperty(IConnectionProperties connectionProperties, CustomParametersDictionary parameters, string propertyName)
        {
            return null;
        }

        public SourceInfoMetadata GetSourceInfoMetadata(IConnectionProperties connectionProperties)
        {
            return new SourceInfoMetadata();
        }

        /// <summary>
        /// Describes the keys of one table: its own primary key if set, a link from its FkFieldName
        /// to the parent's primary key, and a link from each nested table's FkFieldName to this
        /// table's primary key. Each parent-child link therefore appears in the results of both
        /// tables. The cast throws for a TableInfo that is not hierarchical.
        /// </summary>
        public TableKeyInfo GetTableKeyInfo(IConnectionProperties connectionProperties, string tableName, IEnumerable<string> tableQualifiers, TableInfo tableInfo)
        {
            var info = (HierarchicalTableInfo)tableInfo;
            var tableKeyInfo = new TableKeyInfo(tableInfo.TableName);
            if (info.PkFieldName != null)
            {
                tableKeyInfo.PrimaryKey = new SingleKeyTableReference(info.TableName, info.PkFieldName);
            }
            if (info.Parent != null)
            {
                var relationshipInfo = TableRelationshipInfoFactory.CreateSingleToSingle(info.TableName, info.FkFieldName, info.Parent.TableName, info.Parent.PkFieldName);
                tableKeyInfo.TableRelationships.Add(relationshipInfo);
            }
            foreach (HierarchicalTableInfo nestedTable in info.NestedTables)
            {
                var relationshipInfo = TableRelationshipInfoFactory.CreateSingleToSingle(nestedTable.TableName, nestedTable.FkFieldName, info.TableName, info.PkFieldName);
                tableKeyInfo.TableRelationships.Add(relationshipInfo);
            }
            return tableKeyInfo;
        }

        /// <summary>
        /// The name-based overload is not supported; only the overload that takes a TableInfo
        /// works.
        /// </summary>
        TableKeyInfo ITableKeyInfoService.GetTableKeyInfo(IConnectionProperties connectionProperties, string tableName, string containerName, string ownerName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Sends the configured first request and sniffs the format. Unknown or unsupported
        /// replies fall back to CSV, so the result is never Unknown.
        /// </summary>
        public static ResponseType DetectResponseType(RestConnectionProperties properties)
        {
            // As in GetTableHierarchy, the first request carries any pagination override
            // parameters, so detection sees the same reply as loading.
            var tempRestTableMetadata = new RestTableMetadata("");
            var paginationProvider = PaginationProviderFactory.GetProvider(properties, tempRestTableMetadata);
            var requestOverrideParameters = paginationProvider?.PaginationOverrideParameters;

            // PrepareRequest runs outside the try, so its failures are not wrapped.
            var request = RestClient.PrepareRequest(properties, paginationOverrideParameters: requestOverrideParameters);
            // The parser gets placeholder metadata parameters from MetaParamHelper, not ones from
            // a caller.
            var fakeMetadataParameters = MetaParamHelper.CreateFakeMetadataParameters();
            try
            {
                ResponseType result;
                using (var response = request.GetResponse())
                {
                    // A refused redirect throws RedirectNotAllowedException, which is not a
                    // WebException and so passes the catch unwrapped.
                    WebResponseHandler.HandlePossibleRedirect(response as HttpWebResponse);
                    result = new ResponseTypeParser(response)
                    {
                        Parameters = fakeMetadataParameters,
                        Properties = properties
                    }.GetResponseType(true);
                    if (result == ResponseType.Unknown || result == ResponseType.NotSupported)
                    {
                        result = ResponseType.CSV;
                    }
                }
                return result;
            }
            catch (WebException ex)
            {
                // Only WebException is caught. It is wrapped in a plain Exception whose message
                // comes from RestClient.HandleWebException, with the original kept as the inner
                // exception.
                throw new Exception(RestClient.HandleWebException(ex, properties), ex);
            }
        }
    }

    public static class MetadataHelpers
    {
        /// <summary>
        /// Reads preloadSymbolsCount from the custom parameters, with -1 as the fallback passed to
        /// GetIntValue.
        /// </summary>
        public static int GetLimit(MetadataParametersBase metadataParameters)
        {
            return metadataParameters.CustomParameters.GetIntValue("preloadSymbolsCount", -1);
        }
    }
}
