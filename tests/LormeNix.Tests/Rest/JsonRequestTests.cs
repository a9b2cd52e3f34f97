using System;
using System.Linq;
using System.Threading.Tasks;
using LormeNix.Common.JSON;
using LormeNix.Common.Utilities;
using LormeNix.Rest;
using LormeNix.Rest.Properties;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace LormeNix.Tests.Rest
{
    /// <summary>
    /// Each JSON request method through the handler as the program wires it, against a test REST endpoint.
    /// </summary>
    public class JsonRequestTests : IDisposable
    {
        /// <summary>
        /// These are the selection properties that getTables, getFields and getRawScript take as
        /// their last argument.
        /// </summary>
        private const string Selection = "[{\"name\":\"responseType\",\"value\":\"JSON\"},{\"name\":\"csvDelimiter\",\"value\":\",\"},{\"name\":\"csvQuote\",\"value\":\"\\\"\"}]";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server, disposed in
        /// Dispose.
        /// </summary>
        private readonly TestHttpServer server = new TestHttpServer()
            .On("/data.json", "application/json", "[{\"id\":1,\"name\":\"alpha\",\"address\":{\"city\":\"Oslo\"},\"tags\":[\"red\"]},{\"id\":2,\"name\":\"beta\",\"address\":{\"city\":\"Bergen\"},\"tags\":[]}]")
            .On("/data.xml", "application/xml", "<items><item id=\"1\"><name>alpha</name></item></items>")
            .On("/data.csv", "text/csv", "id,name\n1,alpha\n")
            .On("/vendor", "application/" + new string('.', 40) + "json", "[{\"id\":1}]");

        /// <summary>
        /// The handler comes from the program's own container, so the wiring under test is the one
        /// that runs.
        /// </summary>
        private readonly IJsonRequestHandler handler = Program.CreateContainer().Resolve<IJsonRequestHandler>();

        // A new app id per test is a new session, so no test sees the table cache of another.
        private readonly string appId = Guid.NewGuid().ToString("N");

        [Fact]
        public void MetadataMethods_AnswerFromTheConnectorMetadata()
        {
            Assert.Equal("REST", (string)Ask("getDataSources")["dataSources"].Single(s => (string)s["value"] == "default")["name"]);
            var selectInfo = Ask("getSelectInfo", "default");
            Assert.Equal("AutodetectButton", (string)selectInfo["properties"].Single(p => (string)p["name"] == "responseType")["commands"][0]["id"]);
        }

        [Fact]
        public void ConnectionMethods_AnswerFromTheGivenProperties()
        {
            // Credentials arrive as a separate argument and go into their own connection string,
            // readable only after Decode.
            var connect = Ask("getConnectionString", "default", Properties("/data.json"), "[{\"name\":\"UserId\",\"value\":\"bob\"},{\"name\":\"Password\",\"value\":\"s3cret\"}]");
            Assert.Equal("bob", (string)connect["userId"]);
            // The URL is written quoted in the connection string.
            Assert.Contains("url=\"" + server.BaseUrl + "/data.json\";", (string)connect["connectionString"]);
            Assert.Equal("s3cret", ConnectionStringParser.Parse(ConnectionStringParser.Decode((string)connect["credentialsConnectionString"]))["Password"]);

            var info = Ask("getConnectionInfo", "url=" + server.BaseUrl + "/other.json;method=POST;");
            Assert.Equal("REST", (string)info["displayName"]);
            Assert.Equal(server.BaseUrl + "/other.json", (string)info["properties"]["propertiesList"].Single(p => (string)p["name"] == "url")["value"]);
            Assert.Equal("POST", (string)info["properties"]["propertiesList"].Single(p => (string)p["name"] == "method")["value"]);
        }

        [Fact]
        public void TestConnection_SucceedsAgainstTheEndpointAndFailsForAnUnreachableOne()
        {
            var success = Ask("testConnection", "default", Properties("/data.json"), "[]");
            Assert.True((bool)success["success"]);
            Assert.Equal(LocalizableResourcesUI.RestTestConnectionService_Test_ConnectionSucceeded, (string)success["message"]);
            // "Sometimes" is not an accepted useCertificate value, so the check stops with the
            // incorrect-value message.
            var badCertificateUse = Ask("testConnection", "default", Properties("/data.json", "{\"name\":\"useCertificate\",\"value\":\"Sometimes\"}"), "[]");
            Assert.Equal(LocalizableResourcesUI.RestTestConnectionService_Test_Incorrect_property_value, (string)badCertificateUse["message"]);

            // Port 1 on the loopback address is expected to refuse the connection, giving the
            // connect-failure message.
            var failure = Ask("testConnection", "default", Properties("/data.json").Replace(server.BaseUrl, "http://127.0.0.1:1"), "[]");
            Assert.False((bool)failure["success"]);
            Assert.Equal(LocalizableResourcesUI.RestClient_HandleWebException_Failure_to_connect_to_server, (string)failure["message"]);
        }

        [Fact]
        public void TableMethods_AnswerTheHierarchyFieldsAndRowsOfTheResponse()
        {
            // "k1" is the table key the caller chooses, and it comes back unchanged. The generated
            // key field is listed after the data fields.
            var root = Ask("getTables", "", "", "k1", "", Selection)["tables"].Single();
            Assert.Equal("root|k1|id,name,__KEY_root", (string)root["name"] + "|" + (string)root["key"] + "|" + Names(root["fields"]));
            Assert.Equal("address,tags", Names(root["nestedTables"]));

            Assert.Equal("id,name,__KEY_root", Names(Ask("getFields", "", "", "k1", Selection)["fields"]));

            // getPreview finds the nested table through the key from getTables in this session.
            // The first row holds the column names, and the FK column shows "{key}" and not a
            // value.
            var rows = Ask("getPreview", "", "", "address", (string)root["nestedTables"][0]["key"], "")["qPreview"];
            Assert.Equal(new[] { "city|__FK_address", "Oslo|{key}", "Bergen|{key}" }, rows.Select(r => string.Join("|", r["qValues"].Select(v => (string)v))));
        }

        [Fact]
        public void ScriptMethods_SelectTheChosenFieldsOfTheCachedHierarchy()
        {
            // getTables must run first, because the script methods look the nested key up in the
            // table cache of this app id.
            var address = Ask("getTables", "", "", "k1", "", Selection)["tables"][0]["nestedTables"][0];
            var selection = "[{\"tableKey\":\"k1\",\"tableName\":\"root\",\"tableQualifiers\":[],\"fields\":[{\"displayName\":\"id\",\"identifierName\":\"id\"}],\"nestedTables\":[{\"tableKey\":\"" + address["key"] + "\",\"tableName\":\"address\",\"tableQualifiers\":[],\"fields\":[{\"displayName\":\"city\",\"identifierName\":\"city\"}],\"nestedTables\":[]}]}]";

            var script = (string)Ask("getSelectScript", selection)["script"];
            // The script text is matched exactly, tabs and line breaks included.
            Assert.Contains("(SELECT \n\t\t\"city\",\n\t\t\"__FK_address\"\n\tFROM \"address\" FK \"__FK_address\")", script);
            Assert.Contains("[address]:\nLOAD\t[city]", script);

            // With its only field removed, the root yields no raw entry, so Single finds only
            // address.
            var raw = Ask("getRawScript", selection.Replace("{\"displayName\":\"id\",\"identifierName\":\"id\"}", ""), Selection)["rawSelectInfoList"].Single();
            // address's FK __FK_address refers to the root's __KEY_root.
            Assert.Equal("address|__FK_address|__KEY_root", (string)raw["tableMetadata"]["tableKeyInfo"]["name"] + "|" + (string)raw["tableMetadata"]["tableKeyInfo"]["tableRelationships"][0]["foreignKeyReference"]["keyFieldName"] + "|" + (string)raw["tableMetadata"]["tableKeyInfo"]["tableRelationships"][0]["targetTableKeyReference"]["keyFieldName"]);
            Assert.Contains("\"city\"", (string)raw["tableMetadata"]["selectScript"]);
        }

        [Theory]
        [InlineData("/data.json", "JSON")]
        [InlineData("/data.xml", "XML")]
        [InlineData("/data.csv", "CSV")]
        [InlineData("/vendor", "JSON")]
        public void ExecuteCommand_Autodetect_SetsTheResponseTypeOfTheEndpoint(string path, string responseType)
        {
            // The call runs on its own task, so a content type check that never ends fails the
            // test after 30 seconds instead of hanging the run.
            var answer = Task.Run(() => handler.HandleJsonRequest("executeCommand", Url(path), appId, null, new[] { "AutodetectButton", "select", "" }));
            Assert.True(answer.Wait(TimeSpan.FromSeconds(30)), "the content type check does not end");
            var update = JObject.Parse(answer.Result)["updateInfoList"].Single();
            Assert.Equal("responseType=" + responseType, (string)update["name"] + "=" + (string)update["value"]);
        }

        [Fact]
        public void EvaluatePropertyChange_ListsTheCertificateStores()
        {
            var updates = Ask("evaluatePropertyChange", "certificateStoreLocation", "useCertificate", "connection", Properties("/data.json"))["updateInfoList"];
            Assert.Equal("CurrentUser,LocalMachine", string.Join(",", updates.Single(u => (string)u["attribute"] == "items")["items"].Select(i => (string)i["value"])));
            Assert.Equal("CurrentUser", (string)updates.Single(u => (string)u["attribute"] == "value")["value"]);

            // Only the target and attribute of the update are checked, because the certificates
            // listed depend on the stores of the machine.
            var certificates = Ask("evaluatePropertyChange", "certificateThumbprint", "certificateStoreName", "connection", Properties("/data.json", "{\"name\":\"useCertificate\",\"value\":\"Installed\"}"))["updateInfoList"].Single();
            Assert.Equal("certificateThumbprint|items", (string)certificates["name"] + "|" + (string)certificates["attribute"]);
        }

        private JObject Ask(string method, params string[] parameters)
        {
            // Every Ask connects to /data.json under this test's app id, so calls in one test
            // share its cache.
            return JObject.Parse(handler.HandleJsonRequest(method, Url("/data.json"), appId, null, parameters));
        }

        private string Url(string path)
        {
            return "url=" + server.BaseUrl + path + ";method=GET;";
        }

        private string Properties(string path, string more = null)
        {
            return "{\"propertiesList\":[{\"name\":\"url\",\"value\":\"" + server.BaseUrl + path + "\"}" + (more == null ? "" : "," + more) + "]}";
        }

        private static string Names(JToken items)
        {
            return string.Join(",", items.Select(i => (string)i["name"]));
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
