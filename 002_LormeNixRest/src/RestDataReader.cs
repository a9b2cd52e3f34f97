using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Parse.Streaming;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Logging;
using LormeNix.Rest.Pagination;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Properties;
using LormeNix.Rest.Services;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Source;
using Newtonsoft.Json;

namespace LormeNix.Rest
{
    /// <summary>
    /// Reads the rows of a REST endpoint: request, redirect check and streaming parse, page after
    /// page while the pagination provider can iterate. Each row is laid out in the order of the
    /// descriptor's Fields.
    /// </summary>
    public class RestDataReader : IConnectorSourceDataReader
    {
        private const string ResponseHeaderTableName = "_response_header";

        private readonly RestSourceQueryDescriptor queryDescriptor;
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public RestDataReader(ISourceConnection sourceConnection, SourceQueryDescriptor sourceQueryDescriptor)
        {
            SourceConnection = sourceConnection;
            // Any other descriptor type throws InvalidCastException here, when the reader is
            // created.
            queryDescriptor = (RestSourceQueryDescriptor)sourceQueryDescriptor;
        }

        public ISourceConnection SourceConnection { get; private set; }

        public Exception ReadException { get; private set; }

        /// <summary>
        /// Failures are kept in ReadException, not thrown; the collection is completed in every
        /// case.
        /// </summary>
        public void Read(BlockingCollection<object[]> sourceDataRows)
        {
            try
            {
                // Read uses the connection's key cache, so generated keys keep counting across
                // reads on one connection; PreviewData uses a fresh cache instead.
                var keyCache = ((RestConnectorSourceConnection)SourceConnection).ContinueKeyCache;
                // Hashing runs only when an extra field name is set.
                foreach (var row in ReadRows(keyCache, !string.IsNullOrEmpty(queryDescriptor.ExtraFieldName)))
                {
                    // Add gets the token so that a cancel also frees a producer blocked on a full
                    // collection. The filter below swallows only cancellations of this reader's
                    // own token.
                    sourceDataRows.Add(row, cancellationTokenSource.Token);
                }
            }
            catch (OperationCanceledException) when (cancellationTokenSource.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                RestLogger.Error("Error in reading data", ex);
                ReadException = CreateReadException(ex);
            }
            finally
            {
                // Completing even after an error or a cancel lets the consumer's enumeration end.
                sourceDataRows.CompleteAdding();
            }
        }

        /// <summary>
        /// The first row holds the column names; generated key values show as a placeholder, and
        /// the connection's key cache is left untouched.
        /// </summary>
        public IEnumerable<PreviewDataRow> PreviewData(int rowCount)
        {
            var rows = new List<PreviewDataRow> { new PreviewDataRow { Values = queryDescriptor.Fields.Select(f => f.Name).ToArray() } };
            var keyFieldNames = queryDescriptor.RestTableMetadata.AllTables.SelectMany(t => new[] { t.PkFieldName, t.FkFieldName }).Where(n => n != null).ToList();
            // Positions of output fields whose names are a primary or foreign key of any table in
            // the hierarchy.
            var keyIndexes = queryDescriptor.Fields.Select((f, i) => keyFieldNames.Contains(f.Name) ? i : -1).Where(i => i >= 0).ToArray();
            try
            {
                // ReadRows is lazy, so Take stops requesting pages once rowCount rows, header rows
                // included, have been read.
                foreach (var row in ReadRows(new KeyCache(), false).Take(rowCount))
                {
                    // Null keys stay null; only present values are masked.
                    foreach (var index in keyIndexes.Where(i => row[i] != null))
                    {
                        row[index] = LocalizableResourcesUI.RestDataReader_PreviewData__key_placeholder_;
                    }
                    rows.Add(new PreviewDataRow { Values = row });
                }
            }
            catch (Exception ex)
            {
                RestLogger.Error("Error in previewing data", ex);
                throw new SourceDataReadException(LocalizableResourcesUI.RestDataReader_PreviewData_Error_previewing_data_ + " " + CreateReadException(ex).Message, ex);
            }
            return rows;
        }

        public void CancelAsync()
        {
            // Cancelling stops a blocked Add and ends the pagination loop before the next page is
            // requested.
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Mirrors RestMetadataService.GetTableHierarchy for the rows. With response headers the
        /// root is the "_response_header" table: its row is made here from each response's headers
        /// and the parsed data below it is linked to that row's key.
        /// </summary>
        private IEnumerable<string[]> ReadRows(IKeyCache keyCache, bool enableHashing)
        {
            var properties = (RestConnectionProperties)SourceConnection.ConnectionProperties;
            var rootTable = queryDescriptor.RestTableMetadata;
            var includeHeaders = rootTable.Name == ResponseHeaderTableName;
            var dataTable = includeHeaders ? rootTable.NestedTables.First() : rootTable;

            // The provider adds its fields to the table metadata, so it is made before parsing.
            var paginationProvider = PaginationProviderFactory.GetProvider(properties, dataTable);
            // This check runs on the first enumeration step, before any request goes out.
            if ((includeHeaders || (paginationProvider?.IsPathHeader ?? false)) && !properties.AllowResponseHeaders)
            {
                throw new InvalidOperationException(LocalizableResourcesUI.RestDataReader_Read_Response_headers_are_denied);
            }
            var paginationFields = paginationProvider?.PaginationFields ?? new List<PaginationField>();

            var outputFields = queryDescriptor.Fields.ToArray();
            // Keys are Alias, or Name when there is no alias; two output fields with the same key
            // make ToDictionary throw ArgumentException.
            var fieldLookup = outputFields.Select((f, i) => new { index = i, fi = f }).ToDictionary(pair => pair.fi.Alias ?? pair.fi.Name, pair => pair.index);
            // -1 when hashing is off or the extra field is not among the output fields; then no
            // hash is written.
            var extraFieldIndex = enableHashing ? Array.FindIndex(outputFields, f => f.Name == queryDescriptor.ExtraFieldName) : -1;
            var dataFkIndex = includeHeaders && dataTable.FkFieldName != null && fieldLookup.ContainsKey(dataTable.FkFieldName) ? fieldLookup[dataTable.FkFieldName] : -1;

            // One parser serves all pages, so the keys it generates keep counting across pages.
            var tableParser = RestResponseParserFactory.CreateParser(properties, rootTable.SourceOptions, keyCache);
            do
            {
                // Each page is a new request, carrying the provider's override parameters for that
                // page.
                using (var response = RestClient.PrepareRequest(properties, queryDescriptor.WithConnectionOverrideParameters, paginationProvider?.PaginationOverrideParameters).GetResponse())
                {
                    WebResponseHandler.HandlePossibleRedirect(response as HttpWebResponse);
                    if (paginationProvider != null && paginationProvider.IsPathHeader)
                    {
                        // Only headers present in this response are copied; an absent one leaves
                        // the field's value from the previous page.
                        foreach (var paginationField in paginationFields.Where(f => !string.IsNullOrEmpty(f.Path) && response.Headers[f.Path] != null))
                        {
                            paginationField.Value = response.Headers[paginationField.Path];
                        }
                    }

                    string headerKey = null;
                    if (includeHeaders)
                    {
                        var headerRow = new string[outputFields.Length];
                        var hasValues = false;
                        // Header fields are matched by alias in the output and read by name from
                        // the response; a missing header gives null.
                        foreach (var field in rootTable.Fields.Where(f => fieldLookup.ContainsKey(f.Alias)))
                        {
                            headerRow[fieldLookup[field.Alias]] = response.Headers[field.Name];
                            hasValues = true;
                        }
                        if (rootTable.PkFieldName != null)
                        {
                            // A key is drawn for every response, even when the key column is not
                            // output, so that this page's foreign keys can point at it.
                            headerKey = keyCache.GetNew(rootTable.PkFieldName);
                            if (fieldLookup.ContainsKey(rootTable.PkFieldName))
                            {
                                headerRow[fieldLookup[rootTable.PkFieldName]] = headerKey;
                                hasValues = true;
                            }
                        }
                        // A response with no output header columns and no output key yields no
                        // header row.
                        if (hasValues)
                        {
                            yield return headerRow;
                        }
                    }

                    using (var stream = response.GetResponseStream())
                    // As for the metadata, a CSV response is always read in full.
                    using (var reader = queryDescriptor.LimitInputSymbolsCount > -1 && rootTable.SourceType != SourceType.CSV
                        ? new LimitedStreamReader(stream, queryDescriptor.LimitInputSymbolsCount)
                        : new StreamReader(stream, Encoding.GetEncoding(properties.BodyEncodingName)))
                    using (var dataRows = tableParser.GetHDataTable(reader, dataTable, outputFields, paginationFields, enableHashing).GetEnumerator())
                    {
                        while (MoveNextWithinLimit(dataRows, reader))
                        {
                            var dataRow = dataRows.Current;
                            // Only non-null foreign keys are rewritten, to point at this
                            // response's header row.
                            if (dataFkIndex >= 0 && dataRow.Row[dataFkIndex] != null)
                            {
                                dataRow.Row[dataFkIndex] = headerKey;
                            }
                            if (extraFieldIndex >= 0)
                            {
                                dataRow.Row[extraFieldIndex] = dataRow.HashData;
                            }
                            yield return dataRow.Row;
                        }
                    }
                }
            }
            while (paginationProvider != null && !cancellationTokenSource.IsCancellationRequested && paginationProvider.CanIterate());
        }

        /// <summary>
        /// A parse error after the input limit was reached ends the rows: the limit cut the
        /// response short.
        /// </summary>
        private static bool MoveNextWithinLimit(IEnumerator<DataRow> dataRows, StreamReader reader)
        {
            try
            {
                return dataRows.MoveNext();
            }
            catch (Exception) when ((reader as LimitedStreamReader)?.IsLimitExceed ?? false)
            {
                return false;
            }
        }

        private Exception CreateReadException(Exception exception)
        {
            // WebException text comes from RestClient with the connection properties. Errors from
            // the three parsers get the processing prefix; anything else gets the generic reading
            // prefix.
            if (exception is WebException)
            {
                var message = RestClient.HandleWebException((WebException)exception, (RestConnectionProperties)SourceConnection.ConnectionProperties);
                return new SourceDataReadException(LocalizableResourcesUI.RestDataReader_Read_Error_connecting_to_source + ": " + message, exception);
            }
            if (exception is ParserException || exception is JsonReaderException || exception is XmlException)
            {
                return new SourceDataReadException(LocalizableResourcesUI.RestDataReader_Read_Error_processing_data_ + " " + exception.Message, exception);
            }
            return new SourceDataReadException(LocalizableResourcesUI.RestDataReader_Read_Error_reading_data + ": " + exception.Message, exception);
        }
    }
}
