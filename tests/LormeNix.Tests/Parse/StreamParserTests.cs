using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LormeNix.Common.DataContracts;
using LormeNix.Parse;
using LormeNix.Parse.Data;
using LormeNix.Parse.Streaming;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LormeNix.Tests.Parse
{
    public class StreamParserTests
    {
        /// <summary>
        /// Each call builds a fresh reader, because metadata and data are read as two separate
        /// passes over the same text.
        /// </summary>
        private static StreamReader Reader(string text) => new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));

        // Every field of every table plus its generated keys, named by alias, as the connector selects them.
        private static FieldInfo[] OutputFields(HierarchicalTableMetadata metadata)
        {
            // Distinct keeps one column per name where a name occurs in more than one table.
            var fields = metadata.AllTables
                .SelectMany(t => t.Fields.Select(f => f.Alias).Concat(new[] { t.PkFieldName, t.FkFieldName }.Where(k => k != null)))
                .Distinct().Select(name => new FieldInfo(name, "t") { Alias = name }).ToArray();
            // The same array goes to Init and back to the caller, because Rows finds each value by
            // its index in it.
            OutputRowContainer.Init(fields);
            return fields;
        }

        private static List<string> Rows(IEnumerable<DataRow> rows, FieldInfo[] fields, params string[] columns)
        {
            // FindIndex gives -1 for an unknown column, and Row[-1] throws, so every asked column
            // must be among the fields.
            var index = columns.Select(c => System.Array.FindIndex(fields, f => f.Alias == c)).ToArray();
            // A missing value shows as "-", so rows of other tables stay readable in one line, as
            // in "-|-|-|1|X|-|-".
            return rows.Select(r => string.Join("|", index.Select(i => r.Row[i] ?? "-"))).ToList();
        }

        [Fact]
        public void JsonParserSplitsNestedObjectsAndArraysIntoKeyedTables()
        {
            const string json = "[{\"id\":1,\"name\":\"a\",\"addr\":{\"city\":\"X\"},\"tags\":[{\"t\":\"p\"},{\"t\":\"q\"}]},{\"id\":2,\"name\":\"b\",\"addr\":{\"city\":\"Y\"},\"tags\":[]}]";
            var parser = new JsonStreamParser(new KeyCache());
            var metadata = parser.GetMetadataMulti(Reader(json), new GetMetadataOptions());

            // Nested tables come before the root, in the order they first appear.
            Assert.Equal(new[] { "addr", "tags", "root" }, metadata.AllTables.Select(t => t.Alias));
            var fields = OutputFields(metadata);
            var rows = Rows(parser.GetDataRows(Reader(json), metadata, fields, new List<PaginationField>()), fields,
                "__KEY_root", "id", "name", "__FK_addr", "city", "__FK_tags", "t");

            // A child row comes out before its parent's row and carries the parent key in its FK,
            // as in city X under key 1. The empty tags array of record 2 gives no rows.
            Assert.Equal(new[]
            {
                "-|-|-|1|X|-|-", "-|-|-|-|-|1|p", "-|-|-|-|-|1|q", "1|1|a|-|-|-|-",
                "-|-|-|2|Y|-|-", "2|2|b|-|-|-|-",
            }, rows);
        }

        [Fact]
        public void JsonParserWrapsEveryDocumentAndSkipsAScalarOne()
        {
            var parser = new JsonStreamParser(new KeyCache());
            // The metadata comes from two documents and the data from three. The middle one is a
            // scalar string, which yields no row.
            var metadata = parser.GetMetadataMulti(Reader("{\"id\":1} {\"id\":2}"), new GetMetadataOptions());
            var fields = OutputFields(metadata);
            var rows = Rows(parser.GetDataRows(Reader("{\"id\":1} \"note\" {\"id\":2}"), metadata, fields, new List<PaginationField>()), fields, "id");

            Assert.Equal(new[] { "1", "2" }, rows);
        }

        /// <summary>
        /// An array is wrapped in "root" even without forceWrap, while an object is wrapped only
        /// when it is forced.
        /// </summary>
        [Theory]
        [InlineData("[1,2]", false, "{\"root\":[1,2]}")]
        [InlineData("{\"a\":{\"b\":1}}", true, "{\"root\":{\"a\":{\"b\":1}}}")]
        public void WrappedJsonReaderShowsTheWrapperThroughJsonReader(string json, bool forceWrap, string expected)
        {
            JsonReader reader = new WrappedJsonReader(new StringReader(json), forceWrap);

            Assert.Equal(expected, JToken.ReadFrom(reader).ToString(Formatting.None));
        }

        [Fact]
        public void XmlParserReadsAttributesElementsAndRepeatedContent()
        {
            const string xml = "<root><item id=\"1\"><name>a</name><tag>p</tag><tag>q</tag></item><item id=\"2\"><name>b</name></item></root>";
            var parser = new XmlStreamParser(new KeyCache());
            var metadata = parser.GetMetadata(Reader(xml), false, -1, new GetMetadataOptions());

            var fields = OutputFields(metadata);
            var rows = Rows(parser.GetDataRows(Reader(xml), metadata, fields, new List<PaginationField>()), fields,
                "__KEY_item", "id", "name", "__FK_tag", "@Content");

            // Tag rows precede item 1's row, and item 2 has no tags. The last row has none of the
            // asked columns set.
            Assert.Equal(new[] { "-|-|-|1|p", "-|-|-|1|q", "1|1|a|-|-", "2|2|b|-|-", "-|-|-|-|-" }, rows);
        }

        [Fact]
        public void XmlParserHashesTableTextIntoTheTablesOwnRow()
        {
            // The two items have the same attribute and differ only in their text. Equal hashes
            // would mean the text was dropped from the hash.
            const string xml = "<root><item id=\"1\">x</item><item id=\"1\">y</item></root>";
            var parser = new XmlStreamParser(new KeyCache());
            var metadata = parser.GetMetadata(Reader(xml), false, -1, new GetMetadataOptions());
            var rows = parser.GetDataRows(Reader(xml), metadata, OutputFields(metadata), new List<PaginationField>()).ToList();

            Assert.NotEqual(rows[0].HashData, rows[1].HashData);
        }

        [Fact]
        public void CsvParserTakesNamesFromTheHeaderAndHonoursQuotes()
        {
            const string csv = "id,name\n1,a\n2,\"b,c\"\n";
            var parser = new CsvStreamParser(new KeyCache(), true, ",", "\"");
            var metadata = parser.GetMetadata(Reader(csv), new GetMetadataOptions());
            // The connector's metadata model gives each field its name as full name (Rest's RestFieldMetadata).
            metadata.Fields.ForEach(f => f.FullName = f.Name);

            var fields = OutputFields(metadata);
            // The CSV overload takes an alias-to-index map instead of the field array.
            var lookup = fields.Select((f, i) => new { f, i }).ToDictionary(p => p.f.Alias, p => p.i);
            var rows = Rows(parser.GetDataRows(Reader(csv), metadata, lookup), fields, "id", "name");

            // The header gives names and no row, and the quoted "b,c" stays one value despite the
            // delimiter.
            Assert.Equal(new[] { "1|a", "2|b,c" }, rows);
        }
    }
}
