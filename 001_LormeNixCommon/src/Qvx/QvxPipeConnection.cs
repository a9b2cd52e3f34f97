/*
 * Connects a Qvx host to a source connector. Init builds the source connection from the host's
 * parameter map. ExtractQuery parses a query into a descriptor and returns a table of mapped
 * fields, or null when metadata arrives with the data. When the host asks for rows,
 * WriteTableItemsToStreamImpl stores the pipe stream and calls GetData, which streams rows through
 * a LoadDataExecutive. SourceConnection, sourceQueryDescriptor, selectedColumns, PipeStream and
 * the cancel flag are shared across these calls, so Init must run before ExtractQuery, and
 * ExtractQuery before GetData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using GarvovexView.Qvx.QvxLibrary;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.Qvx
{
    public class QvxPipeConnection : QvxConnection
    {
        /// <summary>
        /// Collaborators injected by the constructor; every metadata and data call goes through
        /// them using SourceConnection's properties.
        /// </summary>
        private readonly ISourceMetadataService sourceMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceConnectionFactory sourceConnectionFactory;
        private readonly IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory;
        private readonly IQueryParserService queryParserService;
        private readonly IConnectorMetadataService connectorMetadataService;

        /// <summary>
        /// Set by GetDescriptorFromQuery and read by GetData without a null check, so a query must
        /// be parsed before any load starts.
        /// </summary>
        private SourceQueryDescriptor sourceQueryDescriptor;
        /// <summary>
        /// Non-null only while a load is being set up or running, so AbortSourceReading has
        /// something to cancel.
        /// </summary>
        private LoadDataExecutive _loadDataExecutive;
        /// <summary>
        /// Reset by Execute, set by AbortSourceReading, and checked in GetData just before the load
        /// runs.
        /// </summary>
        private bool _isCanceled;
        private ILog _log = LoggingService.GetLog();

        //colections of selected fields in the relevant table to be loaded.
        private List<QvxField> selectedColumns = new List<QvxField>();

        /// <summary>
        /// Initializes an instance of the <see cref="QvxPipeConnection"/> class.
        /// </summary>
        public QvxPipeConnection(ISourceMetadataService sourceMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, ISourceConnectionFactory sourceConnectionFactory, IConnectorSourceDataReaderFactory connectorSourceDataReaderFactory, IQueryParserService queryParserService, IConnectorMetadataService connectorMetadataService)
        {
            this.sourceMetadataService = sourceMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceConnectionFactory = sourceConnectionFactory;
            this.connectorSourceDataReaderFactory = connectorSourceDataReaderFactory;
            this.queryParserService = queryParserService;
            this.connectorMetadataService = connectorMetadataService;
        }

        /// <summary>
        /// Gets the connector's data stream.
        /// </summary>
        public Stream PipeStream { get; private set; }

        /// <summary>
        /// Gets the <see cref="SourceConnection" />.
        /// </summary>
        public ISourceConnection SourceConnection { get; private set; }

        protected override void WriteTableItemsToStreamImpl(QvxDataTable table, Stream pipeStream)
        {
            // PipeStream must be assigned first because GetData's writer and the header
            // transmission both write to it.
            PipeStream = pipeStream; //set the Qvx stream writer.
            GetData(); //write the data to the stream.
        }

        public override void Init()
        {
            // Init starts with an empty table list; GetTableMetadata refills it later.
            MTables = new List<QvxTable>();

            var properties = connectionPropertiesFactory.CreateFromPropertyMap(MParameters, null, null);
            // Almost every other method dereferences SourceConnection, so calling them before Init
            // fails.
            SourceConnection = sourceConnectionFactory.Create(properties);
        }

        /// <summary>
        /// The whole point behind extracting a query is to get the fields and table info which will be returned in the form of a query descriptor.
        /// </summary>
        /// <param name="query">Select sql statement.</param>
        /// <returns>a <see cref="QvxDataTable"/> containing table and field information.</returns>
        public override QvxDataTable ExtractQuery(string query, List<QvxTable> tables)
        {
            return GetDescriptorFromQuery(query);
        }

        /// <summary>
        /// Creates a <see cref="QvxDataTable"/> containing table and field info.
        /// </summary>
        public QvxDataTable CreateQvxDataTable(string tableName, IList<FieldInfo> fields)
        {
            // GetTableRows runs GetData, which writes rows straight to PipeStream and returns null
            // instead of yielding rows.
            var qvxTable = new DynamicQvxTable(GetQvxFieldsFromFieldInfos(fields))
            {
                TableName = tableName,
                GetTableRows = () => GetData()
            };

            var qvxDataTable = new QvxDataTable(qvxTable);

            // The columns are replaced rather than appended, so the most recently created table
            // decides which fields the next writer receives.
            selectedColumns.Clear();
            selectedColumns.AddRange(qvxTable.Fields);
            
            return qvxDataTable;
        }

        protected QvxDataTable GetDescriptorFromQuery(string query)
        {
            sourceQueryDescriptor = queryParserService.Parse(SourceConnection, query);

            // When metadata arrives with the data, no table is returned here; SendQvxTableHeaders
            // sends the header once the reader reports it.
            if (sourceQueryDescriptor.MetadataLoadedWithData) //no need to further query metadata as it will be loaded with data.
                return null;

            return CreateQvxDataTable(sourceQueryDescriptor.TableName, sourceQueryDescriptor.Fields);
        }

        /// <summary>
        /// Pairs required select properties with the parameters in order, padding with empty
        /// strings once the parameters run out. For example, properties A, B, C and parameters
        /// ["x"] give A="x", B="" and C="".
        /// </summary>
        protected GetTableMetadataParameters CreateTableParameters(IEnumerable<string> parameters)
        {
            var queryParameters = new Dictionary<string, object>();
            
            var parameterEnumerator = parameters.GetEnumerator(); //get enumerator start at index -1 

            var firstIteration = true;

            SelectPrerequisiteType _;
            // The prerequisite type returned through the out parameter is discarded.
            IEnumerable<Property> requiredSelectProperties = connectorMetadataService.GetRequiredSelectProperties(SourceConnection.ConnectionProperties.SetKey, out _);

            foreach (var property in requiredSelectProperties)
            {
                // The flag tracks whether the enumerator still had items; once MoveNext returns
                // false, it is never called again and every later property gets an empty value.
                if (firstIteration)
                    firstIteration = parameterEnumerator.MoveNext();

                var value = firstIteration ? parameterEnumerator.Current : string.Empty;

                queryParameters.Add(property.Name, value);
            }

            return GetTableMetadataParameters.Create(queryParameters);
        }

        protected override QvxField[] GetFields(QvxTable table)
        {
            // Dynamic tables carry their own field array; other tables fall back to the base
            // lookup.
            var dynamicTable = table as DynamicQvxTable;
            if (dynamicTable != null)
                return dynamicTable.Fields;

            return base.GetFields(table);
        }

        protected override void AddParameterDelegate(Dictionary<string, string> parameterDictionary, string parameterName, string parameterValue)
        {
            // Names and values are decoded before insertion, and Dictionary.Add throws if two
            // parameters decode to the same name.
            parameterDictionary.Add(
                ConnectionStringParser.Decode(parameterName),
                ConnectionStringParser.Decode(parameterValue));
        }

        /// <summary>
        /// Gets the table metadata.
        /// </summary>
        private void GetTableMetadata(GetTableMetadataParameters parameters)
        {
            // Rebuilds MTables from the source's table list each time it is called.
            var tables = sourceMetadataService.GetTables(SourceConnection.ConnectionProperties, parameters);

            MTables.Clear();
            foreach (var table in tables)
            {
                // The quoted name is only for display; the field lookup below still receives the
                // raw table.TableName.
                var tableName = GetQuotedIdentifierName(table.TableName);

                // When the source has not populated the fields, the field array is null and the
                // fields are fetched lazily through GetFields.
                MTables.Add(
                    new DynamicQvxTable(table.HasFieldsPopulated ? GetQvxFieldsFromFieldInfos(table.Fields) : null)
                    {
                        TableName = tableName,
                        GetTableRows = () => GetData(),
                        GetFields = t => GetFieldMetadata(table.TableName, parameters)
                    });
            }
        }

        /// <summary>
        /// Gets a collection of fields with associated metadata.
        /// </summary>
        private QvxField[] GetFieldMetadata(string tableName, GetTableMetadataParameters tableParameters)
        {
            var fields = sourceMetadataService.GetFields(SourceConnection.ConnectionProperties, GetFieldMetadataParameters.Create(tableName, tableParameters));
            return GetQvxFieldsFromFieldInfos(fields.ToArray());
        }

        /// <summary>
        /// Sets the mapping from source data types to Garvovex data types.
        /// </summary>
        /// <returns>An array of <see cref="QvxField"/>.</returns>
        private QvxField[] GetQvxFieldsFromFieldInfos(IEnumerable<FieldInfo> fieldInfoList)
        {
            var qvxFieldList = new List<QvxField>();
            foreach (FieldInfo fieldInfo in fieldInfoList) //for each field.
            {
                // The lookup is keyed by the connection's set key and the field's native type, and
                // each field is looked up separately.
                TypeMappingInfo typeMappingInfo = connectorMetadataService.GetTypeMapping(SourceConnection.ConnectionProperties.SetKey, fieldInfo.NativeType); // get the mapping type fron connection.
                if (typeMappingInfo != null) //if not null.
                {
                    // Name, type, null representation and attribute type come from the mapped
                    // target type, and the source type is kept on the field.
                    var extendedQvxField =
                        new ExtendedQvxField(fieldInfo.Name,
                                             typeMappingInfo.QvxTargetType.Type,
                                             typeMappingInfo.QvxTargetType.NullRepresentation,
                                             typeMappingInfo.QvxTargetType.AttrType)
                        {
                            SourceType = typeMappingInfo.SourceType,
                        };

                    extendedQvxField.SetFormat(typeMappingInfo.QvxTargetType.FieldFormat);

                    qvxFieldList.Add(extendedQvxField);
                }
                else
                {
                    //If no type map could found? use FieldInfo instead
                    qvxFieldList.Add(new ExtendedQvxField(fieldInfo.Name, QvxFieldType.QVX_TEXT, QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, FieldAttrType.UNKNOWN));
                }
            }

            return qvxFieldList.ToArray();
        }

        private IEnumerable<QvxDataRow> GetData()
        {
            try
            {
                //ensure connectivity before reading.
                if (!SourceConnection.IsConnected)
                    SourceConnection.Connect();

                var dataReader = connectorSourceDataReaderFactory.Create(SourceConnection, sourceQueryDescriptor);
                // The writer captures the current selectedColumns and PipeStream at this moment.
                var dataWriter = new QvxDataPipeWriter(this.PipeStream, this.selectedColumns, sourceQueryDescriptor.MetadataLoadedWithData);
                // The two callbacks let the executive send table headers and field metadata
                // through this connection while it reads.
                _loadDataExecutive = new LoadDataExecutive(dataReader, 
                                                           dataWriter, 
                                                           sourceQueryDescriptor.MetadataLoadedWithData,
                                                           SendQvxTableHeaders, 
                                                           (tableName, fieldInfos) => InitializeFieldMetadata(dataWriter, tableName, fieldInfos));

                // Cancellation is checked after the executive is assigned, so an abort that lands
                // before this point skips the read entirely.
                if (_isCanceled)
                    return null;

                _loadDataExecutive.Run();
                // An exception raised on the executive's thread is rethrown here, so the catch
                // below can map it to a Qvx result.
                if (_loadDataExecutive.ThreadException != null)
                    throw _loadDataExecutive.ThreadException;

                _loadDataExecutive = null;

                // Rows have already been written to the pipe, so nothing is returned.
                return null;
            }
            catch (Exception ex)
            {
                _loadDataExecutive = null;

                // The host receives a result code chosen by exception type, along with the
                // innermost exception's message.
                throw new QvxPleaseSendReplyException(GetResultTypeFromException(ex), ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// This method hides the base Execute with new, so the cancel flag is only reset when
        /// Execute is called through this type.
        /// </summary>
        public new void Execute(string query, string dataPipeName, string extraParameters, Action<Exception> onError, Action onClearExecuteError)
        {
            _isCanceled = false;
            base.Execute(query, dataPipeName, extraParameters, onError, onClearExecuteError);
        }

        /// <summary>
        /// Empty or null names return false, and a name whose first character is not a letter
        /// returns true. Otherwise the name needs quoting only if it contains a character other
        /// than a letter, digit, $, _ or #. For example, "Order Items" and "_tmp" return true,
        /// while "Sales$2" returns false.
        /// </summary>
        private static bool IsQuoteIdentifierRequired(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            if (!Char.IsLetter(name[0]))
                return true;

            return name.Any(ch => !char.IsLetterOrDigit(ch)
                                  && ch != '$'
                                  && ch != '_'
                                  && ch != '#');
        }

        private static string GetQuotedIdentifierName(string name)
        {
            var shouldQuoteIdentifier = IsQuoteIdentifierRequired(name);
            if (!shouldQuoteIdentifier)
                return name;
            return string.Format("\"{0}\"", name);
        }

        private QvxResult GetResultTypeFromException(Exception e)
        {
            // Read failures map to a read error and writing failures to a transmission error;
            // everything else maps to a generic error.
            if (e is SourceDataReadException)
            {
                return QvxResult.QVX_READ_ERROR;
            }
            else if (e is DataWritingException)
            {
                return QvxResult.QVX_TRANSMISSION_ERROR;
            }

            return QvxResult.QVX_OTHER_ERROR;
        }

        private void SendQvxTableHeaders(TableInfo tableInfo)
        {
            // Building the table also replaces selectedColumns as a side effect before the header
            // is written to PipeStream.
            QvxDataTable qvxDataTable = CreateQvxDataTable(tableInfo.TableName, tableInfo.Fields);
            TransmitTableHeader(qvxDataTable, PipeStream);
        }

        private void InitializeFieldMetadata(QvxDataPipeWriter dataPipeWriter, string tableName, FieldInfo[] fieldInfos)
        {
            QvxDataTable qvxDataTable = CreateQvxDataTable(tableName, fieldInfos);
            // The fields are converted through the same type mapping as ExtractQuery, then handed
            // to the active writer.
            dataPipeWriter.InitializeFieldMetadata(qvxDataTable.Fields.ToList());
        }

        public void AbortSourceReading()
        {
            // The flag is set before cancelling, so a GetData that has not reached Run yet returns
            // early; the null-conditional call covers the case where no load is in progress.
            _isCanceled = true;
            _loadDataExecutive?.CancelAsync();
        }

    }
}
