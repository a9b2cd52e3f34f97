using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Qvx;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class ConnectorMetadataReaderTests
    {
        /// <summary>
        /// The first source configuration has no id and is read as "default". Only "other" has its
        /// own type mapping, which maps int to String where the default maps it to Int32.
        /// </summary>
        private const string Document = @"<Metadata>
  <ConnectorInfo><ConnectorName>Test</ConnectorName><Title>Test connector</Title><TitleFragment>T</TitleFragment><VersionTag /><HelpUrl /></ConnectorInfo>
  <DefaultConfiguration>
    <TypeMappingSet><TypeMapping><SourceType name='int' /><QvxField type='Int32' /></TypeMapping></TypeMappingSet>
  </DefaultConfiguration>
  <SourceConfiguration displayName='Main'>
    <ConnectionPropertiesSet>
      <Property><Name>host</Name><Value>localhost</Value><IsRequired>true</IsRequired></Property>
      <Property emit='None'><Name>mode</Name><Value>b</Value><InputType>select</InputType>
        <InputOptions><Option key='a'>A</Option><Option key='b'>B</Option></InputOptions></Property>
    </ConnectionPropertiesSet>
  </SourceConfiguration>
  <SourceConfiguration id='other' displayName='Other'>
    <ConnectionPropertiesSet><Property><Name>headers</Name><InputType>keyvaluepairs</InputType></Property></ConnectionPropertiesSet>
    <SelectPropertiesSet prerequisiteSelectionType='Custom' allowSelectEdit='true'><Property><Name>path</Name></Property></SelectPropertiesSet>
    <TypeMappingSet><TypeMapping><SourceType name='int' /><QvxField type='String' /></TypeMapping></TypeMappingSet>
  </SourceConfiguration>
</Metadata>";

        private static ConnectorMetadata Read(string document)
        {
            return ConnectorMetadataFactory.Create(new MemoryStream(Encoding.UTF8.GetBytes(document)));
        }

        [Fact]
        public void Read_GivesPropertiesWithDefaults_SourceConfigurationsAndTypeMappings()
        {
            var metadata = Read(Document);

            Assert.Equal("Test connector", metadata.Title);
            // Values come out in document order.
            Assert.Equal(new[] { "default:Main", "other:Other" }, metadata.SourceConfigurationsDictionary.Values.Select(c => c.Id + ":" + c.DisplayName));

            var properties = metadata.DefaultSourceConfiguration.PropertiesList;
            // host gives no input type or emit, so it takes text and All. mode gives no
            // IsRequired, so it reads False.
            Assert.Equal(new[] { "host=localhost text All True", "mode=b select None False" },
                properties.Select(p => p.Name + "=" + p.Value + " " + p.InputType + " " + p.Emit + " " + p.IsRequired));
            // An option's text becomes its Name and its key becomes its Value.
            Assert.Equal(new[] { "A:a", "B:b" }, properties[1].InputOptions.Items.Select(o => o.Name + ":" + o.Value));

            var other = metadata.SourceConfigurationsDictionary["other"];
            // A keyvaluepairs input gives this property type instead of a plain property.
            Assert.IsType<NameValuePairCollectionProperty>(other.PropertiesList.Single());
            Assert.Equal("path", other.RequiredSelectProperties.Single().Name);
            Assert.True(other.AllowSelectEdit);

            // A configuration's own mapping wins over the default one, which the others fall back to.
            Assert.Same(QvxTargetTypeConfigurations.String, metadata.GetTypeMapping("other", "int").QvxTargetType);
            var defaultMapping = metadata.GetTypeMapping("default", "int");
            Assert.Same(QvxTargetTypeConfigurations.Int32, defaultMapping.QvxTargetType);
            // The document gives int no length, so the 4 comes from the reader.
            Assert.Equal(4, defaultMapping.SourceType.Length);
        }

        [Fact]
        public void Read_RadioOptions_EachKeepsOnlyItsOwnTextsAndProperties()
        {
            var metadata = Read(Document.Replace("<Property><Name>headers</Name><InputType>keyvaluepairs</InputType></Property>",
                @"<Property><Name>auth</Name><InputType>radio</InputType><RadioOptions>
                    <Option key='basic'><DisplayName>Basic</DisplayName><Description>User and password</Description>
                      <OptionProperties><Property><Name>user</Name></Property></OptionProperties></Option>
                    <Option key='none' /></RadioOptions></Property>"));

            // The option 'none' has no children. Its texts may be null or empty, since the
            // concatenation prints both as nothing. Its Properties must not be null, or the Select
            // below throws.
            var options = ((RadioOptionsProperty)metadata.SourceConfigurationsDictionary["other"].PropertiesList.Single()).OptionsList.Options;
            Assert.Equal(new[] { "basic:Basic:User and password:user", "none:::" },
                options.Select(o => o.Key + ":" + o.DisplayName + ":" + o.Description + ":" + string.Join(",", o.Properties.Select(p => p.Name))));
        }

        [Fact]
        public void Read_DocumentAgainstTheSchema_IsRejected()
        {
            // Assert.Throws wants exactly XmlException, not a subclass, so another exception type
            // for the schema failure fails this test.
            Assert.Throws<XmlException>(() => Read(Document.Replace("<Title>Test connector</Title>", "")));
        }
    }
}
