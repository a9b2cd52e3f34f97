using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Exceptions;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;
using LormeNix.Rest;
using LormeNix.Rest.DataContracts;
using LormeNix.Rest.Parser;
using LormeNix.Rest.Services;
using Unity;
using Xunit;

namespace LormeNix.Tests.Rest
{
    public class QueryTests
    {
        /// <summary>
        /// The container is new for each test, so no registered state carries over between tests.
        /// </summary>
        private readonly IUnityContainer container = Program.CreateContainer();

        private RestSourceQueryDescriptor Parse(string statement)
        {
            return (RestSourceQueryDescriptor)container.Resolve<IQueryParserService>().Parse(null, statement);
        }

        private RestConnectionProperties Properties(string connectionString)
        {
            return (RestConnectionProperties)container.Resolve<IConnectionPropertiesFactory>().CreateFromPropertyMap(ConnectionStringParser.Parse(connectionString), null, null);
        }

        /// <summary>Each table of the tree, parents first, as "name pk fk: fields" with the fields in name order.</summary>
        private static string[] Describe<T>(T root, Func<T, IEnumerable<T>> nested, Func<T, string> table)
        {
            return new[] { table(root) }.Concat(nested(root).SelectMany(t => Describe(t, nested, table))).ToArray();
        }

        private static string[] Describe(RestTableMetadata root)
        {
            // Ordinal order sorts "_" before lower-case letters, so keys come first, as in
            // "__KEY_root,id,name".
            return Describe(root, t => t.NestedTables, t => $"{t.Name} {t.PkFieldName} {t.FkFieldName}: " + string.Join(",", t.Fields.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal)));
        }

        [Fact]
        public void Parse_NestedSelectWithKeysWrapAndConnectionOverrides_GivesTheReadersDescriptor()
        {
            var descriptor = Parse("SELECT \"id\", \"name\" AS \"title\", \"__KEY_root\", (SELECT \"city\", \"__FK_addr\" FROM \"addr\" FK \"__FK_addr\") "
                + "FROM JSON (wrap on) \"root\" PK \"__KEY_root\" "
                + "WITH CONNECTION (URL \"http://other.test/v2\", QUERY \"b\" \"3\", HTTPHEADER \"X-Extra\" \"e\")");

            var root = descriptor.RestTableMetadata;
            // A missing key prints as nothing around its space: "root __KEY_root : " has no FK,
            // and "addr  __FK_addr: " has no PK.
            Assert.Equal(new[] { "root __KEY_root : __KEY_root,id,name", "addr  __FK_addr: __FK_addr,city" }, Describe(root));
            Assert.True(root.JsonWrap);
            Assert.Equal(SourceType.JSON, root.SourceType);
            Assert.Same(root, root.NestedTables[0].Parent);
            // The descriptor lists nested fields before the root's, uses the alias "title" where
            // the table keeps "name", and ends with the extra field.
            Assert.Equal(new[] { "city", "__FK_addr", "id", "title", "__KEY_root", descriptor.ExtraFieldName }, descriptor.Fields.Select(f => f.Name));

            var overrides = descriptor.WithConnectionOverrideParameters;
            Assert.Equal("http://other.test/v2", overrides.Url);
            Assert.Equal("3", overrides.Query["b"]);
            Assert.Equal("e", overrides.Header["X-Extra"]);
        }

        [Fact]
        public void Parse_MalformedStatement_ThrowsInvalidConnectAndSelectExceptionWithTheParsersText()
        {
            // Each value is text the parser's message must contain, and not the whole message.
            var cases = new Dictionary<string, string>
            {
                { "SELECT \"id\" FROM JSON", "table name expected" },
                { "SELECT \"id\" AS FROM JSON \"root\"", "alias expected" },
                { "SELECT \"id\" FROM JSON \"root\" FK PK \"k\"", "key name expected" },
                { "SELECT \"id\" FROM JSON \"root\" WITH CONNECTION (URL)", "Unexpected lexem" },
            };
            foreach (var c in cases)
            {
                var error = Assert.Throws<InvalidConnectAndSelectException>(() => Parse(c.Key));
                Assert.Equal(InvalidConnectAndSelectReason.QueryParserError, error.Reason);
                Assert.Contains(c.Value, error.Message);
            }
        }

        [Fact]
        public void Build_ScriptForAHierarchicalTable_ParsesBackToTheSameTablesAndFields()
        {
            using (var server = new TestHttpServer().On("/items", "application/json",
                "[{\"id\":1,\"name\":\"a\",\"addr\":{\"city\":\"X\"},\"tags\":[{\"t\":\"p\"}]}]"))
            {
                // These are the same response type and CSV settings as the Selection constant in
                // JsonRequestTests.
                var parameters = GetTableMetadataParameters.Create(new Dictionary<string, object> { { "responseType", "JSON" }, { "csvDelimiter", "," }, { "csvQuote", "\"" } });
                bool complete;
                var table = container.Resolve<RestMetadataService>().GetTableHierarchy(Properties("url=" + server.BaseUrl + "/items"), parameters, out complete).Single();

                var script = container.Resolve<IQueryBuilderService>().Build(new SourceInfoMetadata(), table, Selection(table));
                // The statement runs from "SQL " to the first semicolon. Singleline lets it span
                // lines and Multiline anchors ^ at a line start, so a semicolon inside the
                // statement would cut it short.
                var parsed = Parse(Regex.Match(script, "^SQL (.*?);", RegexOptions.Singleline | RegexOptions.Multiline).Groups[1].Value).RestTableMetadata;

                // Names are compared by FullName on the built side and by Name on the parsed side,
                // so the round trip must keep full names as field names.
                Assert.Equal(Describe(table, t => t.NestedTables, t => $"{t.TableName} {t.PkFieldName} {t.FkFieldName}: " + string.Join(",", t.Fields.Select(f => f.FullName).OrderBy(n => n, StringComparer.Ordinal))),
                    Describe(parsed));
            }
        }

        /// <summary>Every field of every table but the generated keys, as a user selects them.</summary>
        private static SelectedFieldsInfo Selection(HierarchicalTableInfo table)
        {
            // The round trip still expects the key fields, so the builder must add the generated
            // keys by itself.
            return new SelectedFieldsInfo(table.Key, table.Fields.Where(f => !f.IsGenerated).Select(f => new SelectedFieldInfo(f.FullName, null)), table.NestedTables.Select(Selection).ToList());
        }

        [Fact]
        public void PrepareRequest_AppliesTheConnectionsQueryAndHeadersAndTheWithConnectionOverrides()
        {
            // The query and header lists are percent-encoded "a=1;b=2;" and "X-Api=k;".
            var properties = Properties("url=http://example.test/items?x=0;queryParameters=\"a%3D1%3Bb%3D2%3B\";queryHeaders=\"X-Api%3Dk%3B\"");
            var statement = "SELECT \"id\" FROM JSON \"root\" WITH CONNECTION ({0})";

            var request = RestClient.PrepareRequest(properties, Parse(string.Format(statement, "QUERY \"b\" \"3\", HTTPHEADER \"X-Api\" \"w\", HTTPHEADER \"X-Extra\" \"e\"")).WithConnectionOverrideParameters);
            // The URL's own x=0 comes first, a=1 stays, and the override b=3 replaces b=2 and is
            // not added twice.
            Assert.Equal("http://example.test/items?x=0&a=1&b=3", request.RequestUri.AbsoluteUri);
            // An override header replaces the connection's header of the same name, and a new one
            // is added.
            Assert.Equal("w e", request.Headers["X-Api"] + " " + request.Headers["X-Extra"]);

            // A URL of its own replaces the connection's URL with its query; the connection's headers stay.
            request = RestClient.PrepareRequest(properties, Parse(string.Format(statement, "URL \"http://other.test/v2\", QUERY \"c\" \"4\"")).WithConnectionOverrideParameters);
            Assert.Equal("http://other.test/v2?c=4", request.RequestUri.AbsoluteUri);
            Assert.Equal("k", request.Headers["X-Api"]);

            // Another host passes a whitelist template whose "*" stands for the host.
            request = RestClient.PrepareRequest(Properties("url=http://example.test/items;redirectUrlWhitelist=\"w%3Dhttp://*/v2%3B\""), Parse(string.Format(statement, "URL \"http://other.test/v2\"")).WithConnectionOverrideParameters);
            Assert.Equal("http://other.test/v2", request.RequestUri.AbsoluteUri);

            // An HTTP date is read in English whatever the current culture.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The culture is changed on this thread only and restored in finally, so later tests
            // on the thread keep theirs.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                request = RestClient.PrepareRequest(properties, Parse(string.Format(statement, "HTTPHEADER \"If-Modified-Since\" \"Tue, 15 Nov 1994 08:12:31 GMT\"")).WithConnectionOverrideParameters);
                // DateTime equality compares ticks only, so the Kind of the parsed value does not
                // matter here.
                Assert.Equal(new DateTime(1994, 11, 15, 8, 12, 31), request.IfModifiedSince);
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
