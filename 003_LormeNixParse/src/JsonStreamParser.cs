/*
 * Reads JSON text in two passes: the first infers a hierarchical table schema from one or more
 * concatenated documents, and the second streams flattened rows against that schema.
 * GetMetadataMulti feeds each top-level document through the recursive
 * ParseObjectMetadata/ParseArrayMetadata pair, which merge properties by name into shared tables
 * and fields. GetDataRows walks the stream again through ParseObjectData/ParseArrayData, using the
 * metadata to decide which properties become columns and which subtrees to skip. All four walkers
 * share a cursor contract: each is entered on its start token and returns with the reader on the
 * token after its matching end token. Rows are produced lazily through iterators, so input is read
 * only as the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using LormeNix.Common.DataContracts;
using LormeNix.Parse.Data;
using LormeNix.Parse.Streaming;

namespace LormeNix.Parse
{
    public sealed class JsonStreamParser
    {
        /// <summary>
        /// Passed to KeyUtils.SetKeyValues whenever a row is started, so key columns get filled for
        /// every table level.
        /// </summary>
        private readonly IKeyCache _keyCache;
        private readonly MetadataBuilderOptions _metadataBuilderOptions;

        public JsonStreamParser(IKeyCache keyCache, MetadataBuilderOptions metadataBuilderOptions = null)
        {
            _keyCache = keyCache;
            // A null argument falls back to default builder options, so TableMetadataUtils.ForJson
            // always receives an instance.
            _metadataBuilderOptions = metadataBuilderOptions ?? new MetadataBuilderOptions();
        }

        [Conditional("NO_LIMIT_STREAM")]
        private static void DebugAssert(bool conditional)
        {
            Debug.Assert(conditional);
        }

        /// <summary>
        /// Used only by the data walkers to enforce structure; the metadata walkers read tokens
        /// without checking them.
        /// </summary>
        private void VerifyJsonToken(JsonReader reader, JsonToken expectedToken)
        {
            if (reader.TokenType != expectedToken)
            {
                throw new ParserException($"Unable to parse the input JSON: {expectedToken} token is expected.");
            }
        }

        /// <summary>
        ///     Detects structure of JSON.
        /// </summary>
        public HierarchicalTableMetadata GetMetadataMulti(StreamReader stream, GetMetadataOptions getMetadataOptions, int preloadSymbolsCount = -1)
        {
            var rootTable = new HierarchicalTableMetadata("root");
            // Stays null until the first document has been parsed, then holds that document's
            // WrapRootArray so later documents can be compared against it.
            bool? hasMultipleDocuments = null;
            // The limited reader caps how much of the stream is scanned using preloadSymbolsCount,
            // and its IsLimitExceed flag both ends the loop and decides whether parse errors are
            // rethrown.
            using (var limitedStream = new LimitedStreamReader(stream, preloadSymbolsCount))
            {
                var jsonReader = new JsonTextReader(limitedStream)
                {
                    SupportMultipleContent = true,
                    DateParseHandling = DateParseHandling.None // prevents parsing dates, will return raw text.
                };

                WrappedJsonDocumentReader wrappedReader;
                do
                {
                    // A fresh wrapper is built over the same JsonTextReader for each concatenated
                    // document, which SupportMultipleContent allows; wrapping is off here, while
                    // GetDataRows passes the stored JsonWrap.
                    wrappedReader = new WrappedJsonDocumentReader(jsonReader, false);
                    // The loop also stops on a document whose first token is not StartObject, so
                    // only object-rooted documents contribute metadata.
                    if (wrappedReader.InitError || !wrappedReader.Read() || wrappedReader.TokenType != JsonToken.StartObject)
                    {
                        // There are no more documents or error occurred during reader initialization.
                        break;
                    }
                    // At this moment the first JToken is always StartObject
                    try
                    {
                        // Every document is merged into the same rootTable, so properties seen in
                        // any document end up in the single resulting schema.
                        ParseObjectMetadata(wrappedReader, rootTable);
                    }
                    catch (Exception ex)
                    {
                        // After the read limit is hit, the document may just be cut off, so the
                        // exception is swallowed and the metadata gathered so far is kept.
                        if (!limitedStream.IsLimitExceed)
                        {
                            throw new ParserException("Json parsing error: " + ex.Message, ex);
                        }
                    }

                    if (hasMultipleDocuments == null)
                    {
                        hasMultipleDocuments = wrappedReader.WrapRootArray;
                    }
                    else if (hasMultipleDocuments != wrappedReader.WrapRootArray)
                    {
                        const string message = "Invalid JSON: several documents have different root elements (object and array).";
                        throw new ParserException(message)
                        {
                            NotSupportedInput = true
                        };
                    }
                } while (!limitedStream.IsLimitExceed);
            }

            // For example, an empty stream or a lone "{}" finds nothing and yields null instead of
            // a table.
            if (rootTable.Fields.Count == 0 && rootTable.NestedTables.Count == 0)
            {
                return null;
            }

            HierarchicalTableMetadata table;
            // For example, a document {"id":1} puts a field on the root, and documents {"a":{}}
            // and {"b":{}} give two nested tables; both cases keep the synthetic root and mark it
            // wrapped.
            if (rootTable.NestedTables.Count > 1 || rootTable.Fields.Any())
            {
                // Invalid JSON - this document contains fields or more than 1 object must be parsed at the same time.
                // In order to create single table from multiple documents, each document must be wrapped.
                table = rootTable;
                table.JsonWrap = true;
            }
            else
            {
                // With one nested table and no root fields, as in {"items":[...]}, that table
                // becomes the result; hasMultipleDocuments is non-null here because at least one
                // document has been parsed.
                table = rootTable.NestedTables.First();
                table.JsonWrap = hasMultipleDocuments.Value;
            }
            table.HasSourceOptions = true;

            if (getMetadataOptions.OnMetadataLoaded != null)
            {
                // The callback may return a different table, and it is that returned table which
                // ForJson then finishes.
                table = getMetadataOptions.OnMetadataLoaded(table);
            }
            TableMetadataUtils.ForJson(table, _metadataBuilderOptions);

            return table;
        }

        public IEnumerable<DataRow> GetDataRows(StreamReader stream, HierarchicalTableMetadata hTableMetadata, FieldInfo[] outputFields, List<PaginationField> paginationFields)
        {
            HierarchicalTableMetadata[] hTables = hTableMetadata.AllTables;
            // A table's primitive array items become rows only when its item alias names one of
            // its own fields; this flag is what ParseArrayData checks.
            var tablesWithJsonArrayContainSimpleItem = hTables.Where(t => t.JsonArrayItemFieldAlias != null);
            foreach (var table in tablesWithJsonArrayContainSimpleItem)
            {
                if (table.Fields.Any(f => f.Alias == table.JsonArrayItemFieldAlias))
                {
                    table.JsonArrayContainsSimpleItems = true;
                }
            }

            // The top-level document is parsed against this unnamed root, so a top-level property
            // is only descended into when its name matches hTableMetadata.Name; any other property
            // is skipped.
            var hRootTable = new HierarchicalTableMetadata("");
            hRootTable.NestedTables.Add(hTableMetadata);

            bool jsonWrap = hTableMetadata.JsonWrap;

            // Maps each output column's alias, or its name when there is no alias, to its
            // position; for example, [{Alias "id"}, {Name "v"}] gives {"id":0, "v":1}, and
            // ToDictionary throws if two fields share a key.
            var fieldLookup = outputFields.Select((f, i) => new
            {
                index = i,
                fi = f
            }).ToDictionary(pair => pair.fi.Alias ?? pair.fi.Name, pair => pair.index);

            var reader = new JsonTextReader(stream)
            {
                SupportMultipleContent = true,
                DateParseHandling = DateParseHandling.None // prevents parsing dates, will return raw text.
            };

            WrappedJsonDocumentReader wrappedReader;
            while (true)
            {
                wrappedReader = new WrappedJsonDocumentReader(reader, jsonWrap);

                // Unlike the metadata pass, the first token is not checked here; ParseObjectData
                // throws if a document does not start with an object.
                if (wrappedReader.InitError || !wrappedReader.Read())
                {
                    // There are no more documents or wrapped reader has been initialized on an error condition.
                    break;
                }

                // Rows are yielded as they are parsed, so each document is consumed only as far as
                // the caller enumerates.
                foreach (var dataRow in ParseObjectData(wrappedReader, hRootTable, fieldLookup, paginationFields))
                {
                    yield return dataRow;
                }
            }
        }

        private IEnumerable<DataRow> ParseObjectData(JsonReader reader, HierarchicalTableMetadata hTable, Dictionary<string, int> fieldLookup, List<PaginationField> paginationFields)
        {
            VerifyJsonToken(reader, JsonToken.StartObject);

            // Every row spans all output columns, and its HashData starts empty.
            var row = new DataRow(new string[fieldLookup.Count], "");
            // The result records whether any key value was set, which alone is enough to emit the
            // row later.
            var isKeyDataNotNull = KeyUtils.SetKeyValues(_keyCache, hTable, fieldLookup, row);

            bool isPrimitiveVisited = false;

            // Start parsing the embedded object children
            reader.Read();
            // Each pass expects the cursor on a PropertyName, and every branch leaves it on the
            // next property or on EndObject.
            while (reader.TokenType != JsonToken.EndObject)
            {
                HierarchicalTableMetadata childTable = null;
                string propName;

                VerifyJsonToken(reader, JsonToken.PropertyName);

                propName = (string)reader.Value;
                reader.Read();

                switch (reader.TokenType)
                {
                    case JsonToken.StartObject:
                        // Child rows are yielded before this object's own row, because the parent
                        // row is only yielded once EndObject is reached.
                        childTable = hTable.NestedTables.FirstOrDefault(t => t.Name == propName);
                        if (childTable == null)
                        {
                            // skip nested object if we could not find correct table for it in the metadata
                            reader.Skip();
                            reader.Read();
                            break;
                        }

                        foreach (var childRow in ParseObjectData(reader, childTable, fieldLookup, paginationFields))
                        {
                            yield return childRow;
                        }
                        break;
                    case JsonToken.StartArray:
                        childTable = hTable.NestedTables.FirstOrDefault(t => t.Name == propName);
                        if (childTable == null)
                        {
                            // skip nested object if we could not find correct table for it in the metadata
                            reader.Skip();
                            reader.Read();
                            break;
                        }

                        foreach (var childRow in ParseArrayData(reader, childTable, fieldLookup, paginationFields))
                        {
                            yield return childRow;
                        }
                        break;
                    default:
                        if (IsPrimitiveToken(reader.TokenType))
                        {
                            HierarchicalFieldMetadata field = hTable.Fields.FirstOrDefault(f => f.Name == propName);

                            // Every primitive property feeds the hash, including ones absent from
                            // the metadata; for example, {"a":1,"b":"x"} builds "a1bx".
                            row.HashData += propName; // using field names
                            row.HashData += reader.Value;

                            if (field != null)
                            {
                                if (field.IsPaginationField)
                                {
                                    // Pagination fields match on the last path segment, ignoring
                                    // case; the value is overwritten each time, so the last
                                    // occurrence read wins.
                                    PaginationField pf = paginationFields.FirstOrDefault(p => p.LastPathSegment.Equals(propName, StringComparison.InvariantCultureIgnoreCase));
                                    if (pf != null)
                                    {
                                        pf.Value = reader.Value != null
                                            ? Convert.ToString(reader.Value, CultureInfo.InvariantCulture)
                                            : null;
                                    }
                                }

                                // Internal-usage tables and fields still update pagination values,
                                // but they never fill a column and never count toward emitting the
                                // row.
                                if (!hTable.IsInternalUsage && !field.IsInternalUsage)
                                {
                                    // The Dictionary indexer throws KeyNotFoundException when the
                                    // field's alias is not among the output fields.
                                    int idx = fieldLookup[field.Alias];
                                    // Invariant culture keeps the text independent of locale; for
                                    // example, a Float 1.5 becomes "1.5".
                                    row.Row[idx] = reader.Value != null
                                        ? Convert.ToString(reader.Value, CultureInfo.InvariantCulture)
                                        : null;

                                    isPrimitiveVisited = true;
                                }

                            }
                            reader.Read();
                        }
                        break;
                }
            }

            // An object that holds only nested objects or arrays, and has no key data, yields no
            // row of its own.
            if (isPrimitiveVisited || isKeyDataNotNull)
            {
                yield return row;
            }

            VerifyJsonToken(reader, JsonToken.EndObject);

            reader.Read();
        }

        private IEnumerable<DataRow> ParseArrayData(JsonReader reader, HierarchicalTableMetadata hTable, Dictionary<string, int> fieldLookup, List<PaginationField> paginationFields)
        {
            VerifyJsonToken(reader, JsonToken.StartArray);

            reader.Read();

            while (reader.TokenType != JsonToken.EndArray)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartObject:
                        // Object items are parsed against the array's own table, so each item
                        // becomes a separate row.
                        foreach (var childRow in ParseObjectData(reader, hTable, fieldLookup, paginationFields))
                        {
                            yield return childRow;
                        }
                        break;
                    case JsonToken.StartArray:
                        var arrayRow = new DataRow(new string[fieldLookup.Count], "");
                        var isKeyDataNotNull = KeyUtils.SetKeyValues(_keyCache, hTable, fieldLookup, arrayRow);

                        // A nested array's table has the same name as its parent, which matches
                        // how ParseArrayMetadata registers nested arrays.
                        var childTable = hTable.NestedTables.FirstOrDefault(t => t.Name == hTable.Name);
                        if (childTable == null)
                        {
                            reader.Skip();
                            reader.Read();
                        }
                        else
                        {
                            foreach (var childRow in ParseArrayData(reader, childTable, fieldLookup, paginationFields))
                            {
                                yield return childRow;
                            }
                        }

                        // The row for a nested array carries only key values and follows its child
                        // rows.
                        if (isKeyDataNotNull)
                        {
                            yield return arrayRow;
                        }
                        break;
                    default:
                        if (IsPrimitiveToken(reader.TokenType))
                        {
                            if (hTable.JsonArrayContainsSimpleItems)
                            {
                                // The item's text becomes the row's hash; for example,
                                // [1,"a",null] hashes to "1", "a" and "", each on its own row.
                                var row = new DataRow(new string[fieldLookup.Count], (reader.Value ?? String.Empty).ToString());

                                KeyUtils.SetKeyValues(_keyCache, hTable, fieldLookup, row);

                                int idx = fieldLookup[hTable.JsonArrayItemFieldAlias];

                                row.Row[idx] = reader.Value != null
                                    ? Convert.ToString(reader.Value, CultureInfo.InvariantCulture)
                                    : null;

                                yield return row;
                            }

                            reader.Read();
                        }
                        else
                        {
                            // Any token other than an object, an array or a primitive inside an
                            // array is treated as malformed input.
                            throw new ParserException($"Unexpected token {reader.TokenType}. Expected: StartArray, StartObject or Primitive type.");
                        }
                        break;
                }
            }

            VerifyJsonToken(reader, JsonToken.EndArray);
            reader.Read();
        }

        private void ParseObjectMetadata(JsonReader reader, HierarchicalTableMetadata hTable)
        {
            // Returns quietly whenever the input ends early, so a truncated document still keeps
            // the metadata gathered so far.
            if (!reader.Read())
            {
                return;
            }

            // Start parsing the embedded object children
            while (reader.TokenType != JsonToken.EndObject)
            {
                HierarchicalTableMetadata childTable;
                // The cursor is assumed to be on a PropertyName here; this pass does not verify
                // it.
                string propName = (string)reader.Value;

                if (!reader.Read())
                {
                    return;
                }

                switch (reader.TokenType)
                {
                    case JsonToken.StartObject:
                        // Find-or-create by name means repeated properties across documents or
                        // array items share one table.
                        childTable = TryAddTable(hTable, propName, false);
                        ParseObjectMetadata(reader, childTable);
                        break;
                    case JsonToken.StartArray:
                        childTable = TryAddTable(hTable, propName, true);
                        ParseArrayMetadata(reader, childTable);
                        break;
                    default:
                        if (IsPrimitiveToken(reader.TokenType))
                        {
                            TryAddField(hTable, propName);
                        }
                        // Primitive values and any other non-container tokens are both stepped
                        // over, so the loop always advances.
                        if (!reader.Read())
                        {
                            return;
                        }
                        break;
                }
            }

            // Steps past EndObject so the caller resumes on the following token.
            reader.Read();
        }

        private void ParseArrayMetadata(JsonReader reader, HierarchicalTableMetadata hTable)
        {
            if (!reader.Read())
            {
                return;
            }

            // Start parsing the embedded object children
            while (reader.TokenType != JsonToken.EndArray)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartObject:
                        // Objects inside an array merge their properties into the array's own
                        // table rather than into a per-item table.
                        ParseObjectMetadata(reader, hTable);
                        break;
                    case JsonToken.StartArray:
                        var childTable = TryAddTable(hTable, hTable.Name, true);
                        ParseArrayMetadata(reader, childTable);
                        break;
                    default:
                        if (IsPrimitiveToken(reader.TokenType))
                        {
                            // Any single primitive item marks the whole array as containing simple
                            // items.
                            hTable.JsonArrayContainsSimpleItems = true;
                        }
                        if (!reader.Read())
                        {
                            return;
                        }
                        break;
                }
            }

            reader.Read();
        }

        private HierarchicalTableMetadata TryAddTable(HierarchicalTableMetadata parentTable, string newTableName, bool isArray)
        {
            // The first occurrence fixes JsonIsArray; for example, if "x" is first seen as an
            // object and later as an array, it stays a non-array table.
            HierarchicalTableMetadata table = parentTable.NestedTables.FirstOrDefault(t => t.Name == newTableName);
            if (table == null)
            {
                table = new HierarchicalTableMetadata(newTableName);
                parentTable.NestedTables.Add(table);
                table.JsonIsArray = isArray;
            }

            return table;
        }

        private HierarchicalFieldMetadata TryAddField(HierarchicalTableMetadata hTable, string fieldName)
        {
            // A lookup by exact, case-sensitive name means "Id" and "id" become separate fields.
            HierarchicalFieldMetadata field = hTable.Fields.FirstOrDefault(f => f.Name == fieldName);

            if (field == null)
            {
                HierarchicalFieldMetadata newField = new HierarchicalFieldMetadata(fieldName);
                hTable.Fields.Add(newField);
            }

            return field;
        }

        private static bool IsPrimitiveToken(JsonToken token)
        {
            switch (token)
            {
                // An Undefined token is treated as unparseable input rather than simply
                // non-primitive, so it stops both passes.
                case JsonToken.Undefined:
                    throw new ParserException("Unable to parse input stream as JSON");
                case JsonToken.Integer:
                case JsonToken.Float:
                case JsonToken.String:
                case JsonToken.Boolean:
                case JsonToken.Null:
                case JsonToken.Date:
                // Date is listed even though both readers turn off date parsing, so dates normally
                // arrive as String tokens.
                case JsonToken.Bytes:
                    return true;
                default:
                    return false;
            }
        }
    }
}
