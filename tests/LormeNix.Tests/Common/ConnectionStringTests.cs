using System.Collections.Generic;
using GarvovexView.Qvx.QvxLibrary;
using LormeNix.Common.Factories;
using LormeNix.Common.Qvx;
using LormeNix.Common.Utilities;
using LormeNix.Rest;
using LormeNix.Rest.DataContracts;
using Unity;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class ConnectionStringTests
    {
        [Fact]
        public void ComposedConnectionString_ParsesBackToTheSamePairs_InTheParserAndInTheHostConnection()
        {
            var container = Program.CreateContainer();
            var properties = (RestConnectionProperties)container.Resolve<IConnectionPropertiesFactory>()
                .CreateFromPropertyMap(new Dictionary<string, string>(), null, null);
            // The URL, body and query values hold ';', '=', '"' and '%', so the round trip holds
            // only if the composer escapes each of them and the parser undoes exactly that
            // escaping.
            properties.Url = "http://h/p?a=1;b=\"2\"%3B";
            properties.RequestBody = "{\"k\": \"v;w=x\"} 100%";
            properties.QueryParameters = new Dictionary<string, string> { { "q;1", "a=b" }, { "q\"2", "50%;\"" } };

            var connectionString = properties.ToGarvovexConnectionString();
            var pairs = ConnectionStringParser.Parse(connectionString);

            Assert.Equal(properties.Url, pairs["url"]);
            Assert.Equal(properties.RequestBody, pairs["requestBody"]);
            // The query parameters travel as a connection string nested inside one pair, so that
            // pair's value is parsed a second time.
            Assert.Equal(properties.QueryParameters, ConnectionStringParser.Parse(pairs["queryParameters"]));

            // The host splits the string and the connection decodes each pair, as a load does.
            var connection = container.Resolve<QvxPipeConnection>();
            connection.Connect(connectionString, new QvxConnectOptions(), null);

            // The host connection splits the string on its own, so its pairs must match the
            // parser's pairs.
            Assert.Equal(pairs, connection.MParameters);
            Assert.Equal(connectionString, connection.SourceConnection.ConnectionProperties.ToGarvovexConnectionString());
        }
    }
}
