using LormeNix.Common.JSON;
using LormeNix.Common.JSON.Commands;
using LormeNix.Common.Services;
using LormeNix.Rest;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class JsonRequestHandlerBaseTests
    {
        [Fact]
        public void HandleJsonRequest_RegisteredMethod_AnswersTheCommandsResponseInTheRequestsSession()
        {
            var container = Program.CreateContainer();
            var handler = new Handler(container);
            var cache = container.Resolve<TableInfoCacheService>();

            var first = JObject.Parse(handler.HandleJsonRequest("getDataSources", "url=http://a/", "app1", null, new string[0]));
            Assert.True((bool)first["success"]);
            Assert.Equal("REST=default", (string)first["dataSources"][0]["name"] + "=" + (string)first["dataSources"][0]["value"]);
            Assert.Equal(cache.CurrentSessionId, (string)first["sessionId"]);

            // A session is one app on one connection: another connection is another session, the same one the same.
            var other = JObject.Parse(handler.HandleJsonRequest("getDataSources", "url=http://b/", "app1", null, new string[0]));
            Assert.Equal(cache.CurrentSessionId, (string)other["sessionId"]);
            Assert.NotEqual((string)first["sessionId"], (string)other["sessionId"]);
            var again = JObject.Parse(handler.HandleJsonRequest("getDataSources", "url=http://a/", "app1", null, new string[0]));
            Assert.Equal((string)first["sessionId"], (string)again["sessionId"]);
        }

        [Fact]
        public void HandleJsonRequest_UnknownMethod_AnswersEmpty()
        {
            var handler = new Handler(Program.CreateContainer());

            Assert.Equal("", handler.HandleJsonRequest("getTables", "", "", null, new string[0]));
            Assert.Equal("", handler.HandleJsonRequest("GetDataSources", "", "", null, new string[0]));
        }

        private sealed class Handler : JsonRequestHandlerBase
        {
            public Handler(IUnityContainer container) : base(container)
            {
            }

            protected override void RegisterCommands(IUnityContainer container)
            {
                RegisterCommand("getDataSources", container.Resolve<GetDataSourcesCommand>());
            }
        }
    }
}
