/*
 * Infers a hierarchical table layout from XML, then streams data rows out of XML against that
 * layout. GetMetadata reads a bounded prefix of the stream and walks each top-level element
 * recursively through ParseElementMetadata. That walk turns elements with attributes or child
 * elements into nested tables, and turns leaf elements and attributes into fields via TryAddTable
 * and TryAddField. GetDataRows walks the whole stream with ParseElementData, which emits one row
 * per element that matches a table, fills columns by field alias and updates pagination values.
 * Both walkers start on an element's start node and return with the reader on the node after that
 * element, and callers rely on this instead of reading on themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using LormeNix.Parse.Data;
using LormeNix.Parse.Streaming;
using LormeNix.Common.DataContracts;

namespace LormeNix.Parse
{
    public sealed class XmlStreamParser : StreamParserBase
    {
        /// <summary>
        /// A property, so every access builds a fresh settings object; GetMetadata changes
        /// ConformanceLevel on its copy without affecting the one GetDataRows uses, which therefore
        /// always reads in Fragment mode, or in Auto mode when a DTD is allowed (Fragment mode
        /// refuses any DTD; Auto accepts a DTD document as well as several root elements).
        /// </summary>
        private XmlReaderSettings XmlReaderSettings => new XmlReaderSettings
        {
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            IgnoreWhitespace = true,
            ConformanceLevel = _dtdProcessing == DtdProcessing.Prohibit ? ConformanceLevel.Fragment : ConformanceLevel.Auto,
            DtdProcessing = _dtdProcessing,
        };

        private readonly DtdProcessing _dtdProcessing;

        /// <summary>
        /// dtdProcessing is a DtdProcessing value: 0 prohibits a DTD, 1 ignores it, 2 parses it.
        /// </summary>
        public XmlStreamParser(IKeyCache keyCache, int dtdProcessing = 0, MetadataBuilderOptions metadataBuilderOptions = null)
        {
            _keyCache = keyCache;
            // A null argument is replaced here, so TableMetadataUtils.ForXml in GetMetadata never
            // receives null options.
            _metadataBuilderOptions = metadataBuilderOptions ?? new MetadataBuilderOptions();
            _dtdProcessing = (DtdProcessing)dtdProcessing;
        }

        /// <summary>
        /// Only the first preloadSymbolsCount characters are examined, so fields that first appear
        /// later in the document are not discovered. With supportFragmentedXml false, a second root
        /// element makes the reader throw, and that error is reported unless the limit had already
        /// been hit.
        /// </summary>
        public HierarchicalTableMetadata GetMetadata(StreamReader stream, bool supportFragmentedXml, int preloadSymbolsCount, GetMetadataOptions getMetadataOptions)
        {
            // Cutting the input off mid-document makes XmlReader throw; the catch below uses
            // IsLimitExceed to tell that expected cut-off from malformed XML.
            LimitedStreamReader limitedReader = new LimitedStreamReader(stream, preloadSymbolsCount);
            XmlReaderSettings xmlReaderSettings = XmlReaderSettings;
            // Document conformance demands exactly one root element, while the settings' own
            // Fragment or Auto level would accept several.
            xmlReaderSettings.ConformanceLevel = supportFragmentedXml ? xmlReaderSettings.ConformanceLevel : ConformanceLevel.Document;
            XmlReader reader = XmlReader.Create(limitedReader, xmlReaderSettings);

            // An unnamed container whose NestedTables collects one table per distinct top-level
            // element name; only its first nested table is returned.
            var result = new HierarchicalTableMetadata("");

            // Each pass parses one top-level element. Roots with the same name merge into one
            // table because lookups go by name. For example, <r a="1"/><r b="2"/> yields table r
            // with fields attr:a and attr:b.
            do
            {
                try
                {
                    // Skip everything until the first opening tag.
                    while (reader.NodeType != XmlNodeType.Element && reader.Read())
                    {
                    }

                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        ParseElementMetadata(reader, result);
                    }
                }
                catch (Exception ex)
                {
                    // Swallow reader exceptions if reading was stopped by stream limits.
                    if (limitedReader.IsLimitExceed == false)
                    {
                        // Any failure while the limit was not reached is real malformed input,
                        // wrapped with the reader's message.
                        throw new ParserException("Xml parsing error: " + ex.Message, ex);
                    }

                }

                // The check runs after every root, so the document is rejected as soon as a
                // second, differently named root appears.
                if (result.NestedTables.Count > 1)
                {
                    string message = string.Format(
                        "Different root elements ('{0}' and '{1}') in multi-entry XML document are not supported.",
                        result.NestedTables[0].Name, result.NestedTables[1].Name);

                    throw new ParserException(message) {NotSupportedInput = true};
                }
            }
            while (supportFragmentedXml && !reader.EOF && !limitedReader.IsLimitExceed);

            // A root holding only text, such as <x>1</x>, is recorded as a field of the container
            // rather than a table, so it also ends here.
            if (result.NestedTables.Count == 0)
            {
                throw new ParserException("XML was not found.");
            }

            var hTableMetadata = result.NestedTables.First();
            if (getMetadataOptions.OnMetadataLoaded != null)
            {
                // Modify hierarchyTableMetadata
                hTableMetadata = getMetadataOptions.OnMetadataLoaded(hTableMetadata);
            }

            // Runs after the callback, so it works on whatever metadata the callback returned.
            TableMetadataUtils.ForXml(hTableMetadata, _metadataBuilderOptions);
            return hTableMetadata;
        }

        /// <summary>
        /// An iterator: nothing runs, including the XmlHasContent marking below, until the first
        /// MoveNext. The reader is disposed when enumeration finishes or the enumerator is
        /// disposed.
        /// </summary>
        public IEnumerable<DataRow> GetDataRows(StreamReader stream, HierarchicalTableMetadata hTableMetadata, FieldInfo[] outputFields, List<PaginationField> paginationFields)
        {
            // Columns are addressed by alias, falling back to the name; ToDictionary throws if two
            // output fields share the same key.
            var fieldLookup = outputFields
                .Select((f, i) => new { fi = f, index = i })
                .ToDictionary(pair => pair.fi.Alias ?? pair.fi.Name, pair => pair.index);

            // Tables already flagged during metadata inference keep their flag; this loop only
            // adds the flag, never clears it.
            var tables = hTableMetadata.AllTables.Where(t => t.XmlContentFieldAlias != null);
            foreach (var hTable in tables)
            {
                if (hTable.Fields.Any(f => f.Alias == hTable.XmlContentFieldAlias))
                {
                    // Table has also fields at the same level
                    hTable.XmlHasContent = true;
                }
            }

            using (var reader = XmlReader.Create(stream, XmlReaderSettings))
            {
                // The wrapper lets the root element be resolved by the same name lookup used for
                // nested elements. A top-level element with any other name produces no rows, and
                // its subtree is skipped.
                var hRootTable = new HierarchicalTableMetadata("");
                hRootTable.NestedTables.Add(hTableMetadata);

                // Skip everything until the first opening tag.
                while (reader.NodeType != XmlNodeType.Element && reader.Read())
                {
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Receives values of fields declared directly on the wrapper, which has none
                    // here, and is never yielded. A fresh one per top-level element keeps one
                    // root's values from leaking into the next.
                    var hRootTableRow = new DataRow(new string[outputFields.Length], "");
                    foreach (var row in ParseElementData(reader, hRootTable, hRootTableRow, fieldLookup, paginationFields))
                    {
                        yield return row;
                    }

                    // Handles further top-level elements, as in fragment or multi-root input;
                    // ParseElementData has already moved past the previous element.
                    while (!reader.EOF)
                    {
                        // Skip everything until the opening tag.
                        while (reader.NodeType != XmlNodeType.Element && reader.Read())
                        {
                        }

                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            break;
                        }

                        hRootTableRow = new DataRow(new string[outputFields.Length], "");
                        foreach (var row in ParseElementData(reader, hRootTable, hRootTableRow, fieldLookup, paginationFields))
                        {
                            yield return row;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Field means a leaf that was recorded in the parent, Table means the element is or became
        /// a nested table, and None means nothing was recorded.
        /// </summary>
        private enum ParsedElementType
        {
            Field,
            Table,
            None,
        }

        private ParsedElementType ParseElementMetadata(XmlReader reader, HierarchicalTableMetadata hTable)
        {
            var parentDepth = reader.Depth;
            var alreadyProcessedElements = new List<string>();

            string elementName = reader.LocalName;
            // A table created for an earlier element of the same name is reused, so an element
            // seen once with children stays a table even when a later occurrence is a bare leaf.
            var nestedTable = hTable.NestedTables.FirstOrDefault(t => t.Name == elementName);            

            // Parse attributes
            if (reader.HasAttributes)
            {
                // Attributes alone are enough to make the element a table, since attributes become
                // fields of that table.
                if (nestedTable == null)
                {
                    nestedTable = TryAddTable(hTable, elementName);
                }

                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    reader.MoveToAttribute(i);
                    TryAddField(nestedTable, reader.LocalName, isAttr: true);
                }

                reader.MoveToElement();
            }

            if (reader.IsEmptyElement)
            {
                // An empty element has no end tag, so a single Read moves past it.
                reader.Read();

                if (nestedTable != null)
                {
                    return ParsedElementType.Table;
                }

                TryAddField(hTable, elementName, isAttr: false);
                return ParsedElementType.Field;
            }

            // advance to next node
            reader.Read();

            bool hasTextContent = false;
            // An open/close pair with no content, such as <a></a>, is treated the same as <a/>.
            if (reader.NodeType == XmlNodeType.EndElement)
            {
                reader.Read();

                if (nestedTable != null)
                {
                    return ParsedElementType.Table;
                }

                TryAddField(hTable, elementName, isAttr: false);
                return ParsedElementType.Field;
            }

            // The depth check stops only at this element's own end tag, not at the end tags of
            // nested elements.
            while (!(reader.NodeType == XmlNodeType.EndElement && reader.Depth == parentDepth) && !reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (nestedTable == null)
                    {
                        // The first child element turns this element into a table; the recursion
                        // adds the child's fields to it.
                        nestedTable = TryAddTable(hTable, elementName);
                    }

                    var nestedElementName = reader.LocalName;
                    var parsedType = ParseElementMetadata(reader, nestedTable);
                    if (parsedType == ParsedElementType.Field)
                    {
                        // A leaf child name seen for the second time under the same parent marks a
                        // repeating element. Its field is replaced by a nested table with content,
                        // so <o><i>a</i><i>b</i></o> gives table o with nested table i. Later
                        // occurrences then find that table by name and return Table, which keeps
                        // them out of this branch.
                        if (alreadyProcessedElements.Contains(nestedElementName))
                        {
                            // Convert previously added field to separate table

                            var prevField = nestedTable.Fields.Find(f => f.FullName == nestedElementName);
                            nestedTable.Fields.Remove(prevField);

                            var newTable = new HierarchicalTableMetadata(nestedElementName);
                            newTable.XmlHasContent = true;
                            nestedTable.NestedTables.Add(newTable);

                            alreadyProcessedElements.Remove(nestedElementName);
                        }
                        else
                        {
                            alreadyProcessedElements.Add(nestedElementName);
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                {
                    // The text is not captured, only its presence; the Read inside the condition
                    // advances past it, and a false return means EOF.
                    hasTextContent = true;

                    if (reader.Read())
                    {
                        continue;
                    }

                    break;
                }
                else
                {
                    // Other node types are skipped together with any subtree they have.
                    reader.Skip();
                }
            }

            // advance to next node
            reader.Read();

            // Text mixed with attributes or children sets XmlHasContent, so the content is stored
            // alongside the table's own fields.
            if (hasTextContent)
            {
                if (nestedTable != null)
                {
                    nestedTable.XmlHasContent = true;
                    return ParsedElementType.Table;
                }

                TryAddField(hTable, elementName, isAttr: false);
                return ParsedElementType.Field;
            }

            if (nestedTable == null)
            {
                // Don't add element without any child
                return ParsedElementType.None;
            }

            return ParsedElementType.Table;
        }

        /// <summary>
        /// elementName is a string converted implicitly to XName; for a reader LocalName, which has
        /// no namespace braces, LocalName returns the same text.
        /// </summary>
        private HierarchicalTableMetadata TryAddTable(HierarchicalTableMetadata parentTable, XName xName)
        {
            var localName = xName.LocalName;

            var table = parentTable.NestedTables.FirstOrDefault(t => t.Name == localName);
            if (table == null)
            {
                // Add new nested table
                table = new HierarchicalTableMetadata(localName);
                parentTable.NestedTables.Add(table);
            }

            return table;
        }

        private HierarchicalFieldMetadata TryAddField(HierarchicalTableMetadata t, string name, bool isAttr)
        {
            // The prefix keeps an attribute and a child element with the same name as separate
            // fields; element fields use the bare name as FullName.
            var fullName = (isAttr ? "attr:" : "") + name;

            // Repeat calls return the existing field, so merging several occurrences never creates
            // duplicates.
            var fieldMetadata = t.Fields.FirstOrDefault(f => f.FullName == fullName);
            if (fieldMetadata == null)
            {
                // New field is detected, so set 'fieldMetadata'
                fieldMetadata = new HierarchicalFieldMetadata(name) { XmlIsAttribute = isAttr, FullName = fullName };
                t.Fields.Add(fieldMetadata);
            }

            return fieldMetadata;
        }


        /// <summary>
        /// Rows are yielded depth-first: nested rows first, then this element's row. Child leaf
        /// values are written into row by the recursive calls before it is yielded. Leaf values are
        /// written into parentRow, not into a row of their own.
        /// </summary>
        private IEnumerable<DataRow> ParseElementData(XmlReader reader, HierarchicalTableMetadata hTable, DataRow parentRow,
           Dictionary<string, int> fieldLookup, List<PaginationField> paginationFields)
        {
            var elementName = reader.LocalName;
            var depth = reader.Depth;
            string xmlContent = null;

            var nestedTable = hTable.NestedTables.FirstOrDefault(t => t.Name == elementName);

            DataRow row = null;
            // Only elements that match a table get a row. An unmatched element can still add its
            // text to parentRow, but its attributes are ignored and its child elements are
            // skipped.
            if (nestedTable != null)
            {
                row = new DataRow(new string[fieldLookup.Count], "");
                KeyUtils.SetKeyValues(_keyCache, nestedTable, fieldLookup, row);
            }

            // Read attribute fields
            if (nestedTable != null && reader.HasAttributes)
            {
                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    reader.MoveToAttribute(i);

                    var fullFieldName = "attr:" + reader.LocalName;
                    var value = reader.Value;
                    // Every attribute's name and value go into the hash data in document order,
                    // including attributes that have no field in the metadata.
                    row.AppendHashData(fullFieldName);
                    row.AppendHashData(value);

                    var paginationAttrField = nestedTable.Fields.FirstOrDefault(f => f.FullName == fullFieldName);
                    if (paginationAttrField != null && paginationAttrField.IsPaginationField)
                    {
                        // A pagination field matches the entry whose last path segment equals the
                        // field alias, ignoring case.
                        var paginationField = paginationFields.FirstOrDefault(p => p.LastPathSegment.Equals(paginationAttrField.Alias, StringComparison.InvariantCultureIgnoreCase));
                        if (paginationField != null)
                        {
                            paginationField.Value = value;
                        }
                    }

                    var fieldMeta = nestedTable.Fields.FirstOrDefault(f => f.FullName == fullFieldName);
                    if (fieldMeta != null && !fieldMeta.IsInternalUsage)
                    {
                        // The fieldLookup indexer throws KeyNotFoundException when a non-internal
                        // field's alias is missing from the output fields.
                        row.Row[fieldLookup[fieldMeta.Alias]] = value;
                    }
                }

                reader.MoveToElement();
            }

            if (!reader.IsEmptyElement)
            {
                // Advance to next node
                reader.Read();

                // Only table elements have their child elements recursed into; child elements of a
                // non-table element reach the Skip branch.
                while (!(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth) && !reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element && nestedTable != null)
                    {
                        // Read nested data rows
                        foreach (var nestedRow in ParseElementData(reader, nestedTable, row, fieldLookup, paginationFields))
                        {
                            yield return nestedRow;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA)
                    {
                        // Read text content
                        xmlContent += reader.Value;
                        // Adjacent text and CDATA nodes are concatenated, so "a" followed by a
                        // CDATA section holding "b" gives "ab".
                        if (reader.Read())
                        {
                            continue;
                        }

                        // EOF is reached
                        break;
                    }
                    else
                    {
                        // Ignore any other node type
                        reader.Skip();
                    }
                }
            }

            // An empty element, or one with no text, leaves xmlContent null, so it adds nothing to
            // the hash and sets no column.
            if (xmlContent != null)
            {
                if (nestedTable != null)
                {
                    // A table's text content is hashed into, and stored in, the table's own row.
                    row.AppendHashData("XmlContent");
                    row.AppendHashData(xmlContent);

                    if (nestedTable.XmlHasContent)
                    {
                        // Content is hashed regardless, but only stored when a content column was
                        // set up through XmlHasContent.
                        row.Row[fieldLookup[nestedTable.XmlContentFieldAlias]] = xmlContent;
                    }
                }
                else
                {
                    parentRow.AppendHashData(elementName);
                    parentRow.AppendHashData(xmlContent);

                    // Element fields are matched by their bare name; an unmatched element's text
                    // still goes into the parent's hash data but fills no column.
                    var fieldMeta = hTable.Fields.FirstOrDefault(f => f.FullName == elementName);
                    if (fieldMeta != null)
                    {
                        if (fieldMeta.IsPaginationField)
                        {
                            var paginationField = paginationFields.FirstOrDefault(p => p.LastPathSegment.Equals(fieldMeta.Alias, StringComparison.InvariantCultureIgnoreCase));
                            if (paginationField != null)
                            {
                                paginationField.Value = xmlContent;
                            }
                        }

                        if (!fieldMeta.IsInternalUsage)
                        {
                            parentRow.Row[fieldLookup[fieldMeta.Alias]] = xmlContent;
                        }
                    }
                }
            }
            
            if (nestedTable != null)
            {
                // Yielded only after the whole subtree has been read, so the row already contains
                // its attribute, leaf and content values.
                yield return row;
            }

            // advance to next node
            reader.Read();
        }
    }
}
