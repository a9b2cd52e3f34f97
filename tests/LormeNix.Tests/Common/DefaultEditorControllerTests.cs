using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LormeNix.Common;
using LormeNix.Common.DataContracts;
using LormeNix.Common.JSON;
using LormeNix.Common.Factories;
using LormeNix.Common.Windows;
using LormeNix.Common.Windows.Models;
using LormeNix.Rest;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class DefaultEditorControllerTests
    {
        /// <summary>
        /// The conditions spell the attribute once as 'IsVisible' and once as 'isVisible', yet both
        /// come back as "isVisible", so the name is matched without regard to case. "basic, digest"
        /// is a list with a comma and a space between its values.
        /// </summary>
        private const string Document = @"<Metadata>
  <ConnectorInfo><ConnectorName>Test</ConnectorName><Title>Test</Title><TitleFragment>T</TitleFragment><VersionTag /><HelpUrl /></ConnectorInfo>
  <DefaultConfiguration />
  <SourceConfigurationSelectionPropertiesSet />
  <SourceConfiguration>
    <ConnectionPropertiesSet>
      <Property><Name>auth</Name><Value>anonymous</Value><InputType>select</InputType></Property>
      <Property><Name>proxy</Name><Value>false</Value><InputType>checkbox</InputType></Property>
      <Property><Name>user</Name><Conditions>
        <AttributeCondition attribute='IsVisible' type='TrueWhenAny'><PropertyName>auth</PropertyName><PropertyValue>basic, digest</PropertyValue></AttributeCondition>
      </Conditions></Property>
      <Property><Name>hint</Name><Conditions>
        <AttributeCondition attribute='isVisible' type='FalseWhenEquals'><PropertyName>auth</PropertyName><PropertyValue>basic</PropertyValue></AttributeCondition>
      </Conditions></Property>
      <Property><Name>proxyAddress</Name><Conditions>
        <AttributeCondition attribute='isEnabled' type='TrueWhenEquals'><PropertyName>proxy</PropertyName><PropertyValue>true</PropertyValue></AttributeCondition>
        <AttributeCondition attribute='isEnabled' type='FalseWhenAny'><PropertyName>auth</PropertyName><PropertyValue>digest</PropertyValue></AttributeCondition>
      </Conditions></Property>
    </ConnectionPropertiesSet>
  </SourceConfiguration>
</Metadata>";

        /// <summary>
        /// The updates of an evaluatePropertyChange request for the evaluated property after the changed one got
        /// its new value, as "attribute=value", through the program's container with this metadata document.
        /// </summary>
        private static string[] Evaluate(string evaluated, string changed, string auth, string proxy, IEditorController controller = null)
        {
            // Each call gets its own container, so the metadata and controller registered here
            // don't carry over between cases.
            var container = Program.CreateContainer();
            container.RegisterInstance(RegisteredInstanceNames.ConnectorMetadata, ConnectorMetadataFactory.Create(new MemoryStream(Encoding.UTF8.GetBytes(Document))));
            if (controller != null)
                container.RegisterInstance(RegisteredTypeNames.ConnectionEditorController, controller);
            // Only auth and proxy are sent. The other properties keep their document values.
            var properties = "{\"propertiesList\":[{\"name\":\"auth\",\"value\":\"" + auth + "\"},{\"name\":\"proxy\",\"value\":\"" + proxy + "\"}]}";

            // The arguments are the evaluated property, the changed property, "connection" and the
            // properties as JSON, in that order.
            var response = JObject.Parse(container.Resolve<IJsonRequestHandler>().HandleJsonRequest("evaluatePropertyChange", "", "app", null, new[] { evaluated, changed, "connection", properties }));
            // The cast to bool needs each update's value to be a JSON boolean.
            return response["updateInfoList"].Select(u => (string)u["name"] + "." + (string)u["attribute"] + "=" + (bool)u["value"]).ToArray();
        }

        [Fact]
        public void EvaluatePropertyChange_ShowsHidesAndDisablesThePropertiesWhoseConditionsNameTheChangedOne()
        {
            // digest is one of the listed values, so TrueWhenAny shows user.
            Assert.Equal(new[] { "user.isVisible=True" }, Evaluate("user", "auth", "digest", "0"));
            Assert.Equal(new[] { "hint.isVisible=False" }, Evaluate("hint", "auth", "basic", "0"));

            // A checkbox compares as a boolean; every condition on one attribute must hold.
            Assert.Equal(new[] { "proxyAddress.isEnabled=False" }, Evaluate("proxyAddress", "auth", "digest", "1"));
        }

        [Fact]
        public void EvaluatePropertyChange_EvaluatesTheModelsTheControllerTookFirst()
        {
            // auth is sent as anonymous, which would hide user. True shows that the controller's
            // preset of basic was applied before the conditions were evaluated.
            Assert.Equal(new[] { "user.isVisible=True" }, Evaluate("user", "auth", "anonymous", "0", new AuthPresettingController()));
        }

        /// <summary>
        /// Sets auth to basic on the models it takes, as a controller that completes the models would.
        /// </summary>
        private sealed class AuthPresettingController : DefaultEditorController
        {
            public override void UpdatePropertyModels(IEnumerable<PropertyModel> propertyModels)
            {
                // The base call goes first, so the models exist when the value update is applied
                // to them.
                base.UpdatePropertyModels(propertyModels);
                ApplyPropertyUpdates(new List<PropertyUpdateInfo> { PropertyUpdateInfoFactory.CreateValueUpdate("auth", "basic") });
            }
        }
    }
}
