using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.Utilities;
using LormeNix.Rest;
using LormeNix.Rest.Properties;
using Unity;
using Xunit;

namespace LormeNix.Tests.Rest
{
    public class RestDataReaderTests
    {
        /// <summary>
        /// ArrayValueAlias names the column that holds each scalar of the tags array.
        /// </summary>
        private const string NestedQuery = "SELECT \"id\",\"name\",\"__KEY_root\",(SELECT \"city\",\"__FK_address\" FROM \"address\" FK \"__FK_address\"),"
            + "(SELECT \"@Value\",\"__FK_tags\" FROM \"tags\" FK \"__FK_tags\" ArrayValueAlias \"@Value\") FROM JSON (wrap on) \"root\" PK \"__KEY_root\"";

        private const string PagedQuery = "SELECT \"__KEY_root\",(SELECT \"id\",\"__FK_data\" FROM \"data\" FK \"__FK_data\") FROM JSON (wrap on) \"root\" PK \"__KEY_root\"";

        /// <summary>A row as its "field=value" pairs, empty fields and the row hash left out.</summary>
        internal static string RowText(IList<string> names, IEnumerable<object> row)
        {
            // Values line up with names by position. Columns prefixed "__extra_" are dropped,
            // which keeps the hash out of the text.
            return string.Join(" ", row.Select((value, i) => value == null || names[i].StartsWith("__extra_") ? null : names[i] + "=" + value).Where(pair => pair != null));
        }

        /// <summary>Reads the query's rows the way the program joins the parts.</summary>
        private static List<string> Read(string connectionString, string query, out Exception readException)
        {
            var container = Program.CreateContainer();
            var properties = container.Resolve<IConnectionPropertiesFactory>().CreateFromPropertyMap(ConnectionStringParser.Parse(connectionString), null, null);
            var connection = container.Resolve<ISourceConnectionFactory>().Create(properties);
            var descriptor = container.Resolve<IQueryParserService>().Parse(connection, query);
            var reader = container.Resolve<IConnectorSourceDataReaderFactory>().Create(connection, descriptor);
            var rows = new BlockingCollection<object[]>();
            reader.Read(rows);
            // Adding must be complete even after a failed read, or a consumer waiting on the
            // collection would never end.
            Assert.True(rows.IsAddingCompleted);
            // A failed read is kept on the reader instead of thrown, so callers must check it.
            readException = reader.ReadException;
            var names = descriptor.Fields.Select(f => f.Name).ToList();
            return rows.Select(row => RowText(names, row)).ToList();
        }

        /// <summary>
        /// Serves three pages of one item each, the paging member of page n given by pageMember(n, baseUrl); any
        /// request past the third is answered 404, so paging that does not stop fails the read.
        /// </summary>
        private static void AssertEveryPageRead(string paging, Func<int, string, string> pageMember, params string[] expectedRequests)
        {
            using (var server = new TestHttpServer())
            {
                var served = 0;
                // served is raised before the body is built, so page n carries id n and the fourth
                // request gets null.
                server.On("/items", (request, response) => ++served > 3 ? null : "{\"data\":[{\"id\":" + served + "}]" + pageMember(served, server.BaseUrl) + "}");
                Exception error;
                var rows = Read("url=" + server.BaseUrl + "/items;method=GET;" + paging, PagedQuery, out error);

                Assert.Null(error);
                // Only data rows are compared. Each page gives one root row, so the FK of page n
                // is n.
                Assert.Equal(new[] { "id=1 __FK_data=1", "id=2 __FK_data=2", "id=3 __FK_data=3" }, rows.Where(r => r.StartsWith("id=")));
                // The exact list of requests also proves that no fourth request was sent.
                Assert.Equal(expectedRequests, server.Requests.Select(r => r.Url.PathAndQuery));
            }
        }

        [Fact]
        public void Read_OffsetPaging_SendsEachOffsetUntilTheTotal()
        {
            // Offsets 0, 1 and 2 with limit 1 reach the total of 3, so paging stops before offset
            // 3.
            AssertEveryPageRead("PaginationType=Offset;OffsetStartField=offset;OffsetStartFieldValue=0;OffsetCountFieldName=limit;OffsetCountValue=1;OffsetTotalPath=root/total",
                (page, url) => ",\"total\":3",
                "/items?offset=0&limit=1", "/items?offset=1&limit=1", "/items?offset=2&limit=1");
        }

        [Fact]
        public void Read_OffsetPagingByDataPathWithoutAPageSize_ReadsOnePage()
        {
            using (var server = new TestHttpServer())
            {
                var served = 0;
                server.On("/items", (request, response) => ++served > 3 ? null : "{\"data\":[{\"id\":1}]}");
                Exception error;
                // Without OffsetCountValue only the first page is read, although the server would
                // answer more.
                var rows = Read("url=" + server.BaseUrl + "/items;method=GET;PaginationType=Offset;OffsetStartField=offset;OffsetStartFieldValue=0;OffsetCountFieldName=limit;OffsetDataPath=root/data/id", PagedQuery, out error);

                Assert.Null(error);
                Assert.Equal(new[] { "id=1 __FK_data=1" }, rows.Where(r => r.StartsWith("id=")));
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public void Read_NextPagePaging_SendsEachPageUntilTheTotalPages()
        {
            // Pages 1 to 3 with size 1, and the stated total of 3 pages ends the paging.
            AssertEveryPageRead("PaginationType=NextPage;NextPageField=page;NextPageFieldValue=1;NextPageSizeFieldName=size;NextPageSizeFieldValue=1;NextPageTotalPath=root/pages",
                (page, url) => ",\"pages\":3",
                "/items?page=1&size=1", "/items?page=2&size=1", "/items?page=3&size=1");
        }

        [Fact]
        public void Read_NextTokenPaging_SendsEachTokenUntilNoneComes()
        {
            // The first request has no token. Page n gives "t" followed by n for the next request,
            // and page 3 gives none.
            AssertEveryPageRead("PaginationType=NextToken;NextTokenFieldName=after;NextTokenFieldPath=root/token",
                (page, url) => page < 3 ? ",\"token\":\"t" + page + "\"" : "",
                "/items", "/items?after=t1", "/items?after=t2");
        }

        [Fact]
        public void Read_NextUrlPaging_FollowsEachLinkUntilNoneComes()
        {
            // The next link is an absolute URL on the same server, followed as given.
            AssertEveryPageRead("PaginationType=NextUrl;NextUrlFieldPath=root/next",
                (page, url) => page < 3 ? ",\"next\":\"" + url + "/items?start=" + page + "\"" : "",
                "/items", "/items?start=1", "/items?start=2");
        }

        [Fact]
        public void Read_RefusedRequest_IsKeptAsSourceDataReadException()
        {
            using (var server = new TestHttpServer().On("/items", (request, response) => { response.StatusCode = 403; return "denied"; }))
            {
                Exception error;
                var rows = Read("url=" + server.BaseUrl + "/items;method=GET", NestedQuery, out error);

                // The 403 answer yields no rows, only the kept exception.
                Assert.Empty(rows);
                Assert.IsType<SourceDataReadException>(error);
                Assert.Contains(LocalizableResourcesUI.RestClient_HandleWebException_The_server_refuses_to_fulfill_the_request_, error.Message);
            }
        }
    }
}
