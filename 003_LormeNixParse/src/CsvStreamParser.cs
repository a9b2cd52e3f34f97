/*
 * Turns CSV text into table metadata and into rows keyed by field alias, using CsvReader to split
 * lines into values. GetMetadata reads only the first row to build the field list, lets an
 * optional callback replace the result, and hands it to TableMetadataUtils.ForCsv. GetDataRows
 * lazily streams the rows, puts each CSV value into the slot that fieldLookup gives for the
 * matching field's alias, then fills key fields through KeyUtils. Both methods share
 * ParseHeaderRow, so header handling, generated names and the duplicate check are the same for
 * metadata and data.
 */
using LormeNix.Common.Utilities;
using LormeNix.Parse.CSV;
using LormeNix.Parse.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LormeNix.Parse
{
    public class CsvStreamParser
    {
        private readonly bool _hasHeader;
        private readonly string _delimiter;
        private readonly string _quote;
        private readonly IKeyCache _keyCache;

        /// <summary>
        /// Only the first character of delimiter and quote is passed to CsvReader, so both strings
        /// must be non-empty.
        /// </summary>
        public CsvStreamParser(IKeyCache keyCache, bool hasHeader, string delimiter, string quote)
        {
            _hasHeader = hasHeader;
            _delimiter = delimiter;
            _quote = quote;
            _keyCache = keyCache;
        }

        public HierarchicalTableMetadata GetMetadata(TextReader reader, GetMetadataOptions getMetadataOptions)
        {
            var hTableMetadata = new HierarchicalTableMetadata("CSV_source");
            var csvReader = new CsvReader(reader, _delimiter[0], _quote[0]);
            // ReadRow returns null for an empty first line as well as for empty input, and either
            // case makes this method return null metadata.
            var firstRow = csvReader.ReadRow();
            if (firstRow == null)
            {
                return null;
            }

            // Without a header, the first data row is used only for its column count, which gives
            // col_1 through col_n.
            hTableMetadata.Fields = ParseHeaderRow(firstRow);
            hTableMetadata.HasSourceOptions = true;

            if (getMetadataOptions.OnMetadataLoaded != null)
            {
                // The callback's return value replaces the metadata, so it may hand back a
                // different instance.
                hTableMetadata = getMetadataOptions.OnMetadataLoaded(hTableMetadata);
            }

            TableMetadataUtils.ForCsv(hTableMetadata, null);
            return hTableMetadata;
        }

        /// <summary>
        /// Iterator: nothing is read until enumeration starts, and enumerating again continues from
        /// the stream's current position rather than restarting.
        /// </summary>
        public IEnumerable<DataRow> GetDataRows(StreamReader stream, HierarchicalTableMetadata hTableMetadata, Dictionary<string, int> fieldLookup)
        {
            var csvReader = new CsvReader(stream, _delimiter[0], _quote[0]);
            List<HierarchicalFieldMetadata> fieldMetadataList = null;
            if (_hasHeader)
            {
                // With a header, the first row is consumed here, so ReadRows below sees only data
                // rows.
                var firstRow = csvReader.ReadRow();
                if (firstRow == null)
                {
                    yield break;
                }

                fieldMetadataList = ParseHeaderRow(firstRow);
            }

            // PK and FK columns are left out because KeyUtils fills them after the CSV values are
            // copied.
            var realFieldsOnTable = hTableMetadata.Fields
                .Where(f => f.FullName != hTableMetadata.PkFieldName && f.FullName != hTableMetadata.FkFieldName).ToList();

            foreach (var row in csvReader.ReadRows())
            {
                // Without a header, names come from the first data row's column count, and that
                // row is still emitted as data.
                if (fieldMetadataList == null)
                {
                    fieldMetadataList = ParseHeaderRow(row);
                }

                // fieldLookup.Count sizes the row, so every looked-up field, key fields included,
                // has a slot, and unmatched slots stay null.
                var dataRow = new DataRow(new string[fieldLookup.Count]);
                if (fieldMetadataList.Count > row.Length)
                {
                    throw new InvalidOperationException("CSV row has less columns than header.");
                }

                foreach (var fieldMetadata in realFieldsOnTable)
                {
                    // Matching is by Name, while the target slot is chosen by Alias: a field with
                    // Name "price" and Alias "p" that matches CSV column 2 copies row[2] into
                    // Row[fieldLookup["p"]]. Fields absent from the CSV are skipped.
                    var index = fieldMetadataList.FindIndex(f => f.Name == fieldMetadata.Name);
                    if (index != -1)
                    {
                        // The dictionary indexer throws KeyNotFoundException if the alias is
                        // missing from fieldLookup.
                        var cachingIndex = fieldLookup[fieldMetadata.Alias];
                        dataRow.Row[cachingIndex] = row[index];
                    }
                }

                // Keys processing.
                KeyUtils.SetKeyValues(_keyCache, hTableMetadata, fieldLookup, dataRow);

                // HashData holds every raw CSV value joined with '|', not only the mapped ones;
                // for example ["a","","b"] gives "a||b".
                dataRow.HashData = string.Join("|", row);
                yield return dataRow;
            }
        }

        /// <summary>
        /// With a header, the row's values become field names; otherwise only its length matters.
        /// </summary>
        private List<HierarchicalFieldMetadata> ParseHeaderRow(string[] firstRow)
        {
            List<HierarchicalFieldMetadata> fieldMetadataList;
            if (_hasHeader)
            {
                // CSV-file with header.  
                fieldMetadataList = firstRow.Select(f => new HierarchicalFieldMetadata(f)).ToList();
                // fix empty header
                for (var i = 0; i < fieldMetadataList.Count; i++)
                {
                    var fieldMd = fieldMetadataList[i];
                    if (string.IsNullOrWhiteSpace(fieldMd.Name))
                    {
                        // A blank header cell gets a zero-based name such as "@Col_2" for the
                        // third column, passed through Unique.MakeUniqueName against the current
                        // names with the "_u{}" pattern.
                        fieldMd.Name = Unique
                            .MakeUniqueName("@Col_" + i, fieldMetadataList, f => f.Name, "_u{}");
                    }
                }
            }
            else
            {
                // CSV-file without header.  
                fieldMetadataList = new List<HierarchicalFieldMetadata>();
                for (var i = 0; i < firstRow.Count(); i++)
                {
                    // Generated names are one-based: three columns give col_1, col_2, col_3.
                    var name = "col_" + (i + 1);
                    fieldMetadataList.Add(new HierarchicalFieldMetadata(name));
                }
            }

            // The check runs after blank names are filled, so a header "a,,a" fails on "a", while
            // its blank middle cell becomes "@Col_1".
            var duplicatedField = fieldMetadataList.GroupBy(f => f.Name).FirstOrDefault(g => g.Count() > 1);
            if (duplicatedField != null)
            {
                throw new ParserException($"CSV contains several fields '{duplicatedField.Key}'.");
            }

            // Alias starts equal to Name, and GetDataRows uses Alias to find each value's output
            // slot.
            fieldMetadataList.ForEach(f => f.Alias = f.Name);
            return fieldMetadataList.ToList();
        }
    }
}
