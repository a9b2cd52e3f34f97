/*
 * Gathers what the select step needs for one property set. It returns the connector's required
 * select properties after an overrider adjusts them for the current connection. It also returns
 * the select script commands and the deferred-description flag from the source configuration, plus
 * two query-builder flags about load statements. The only user parameter read is the property set
 * id, and an empty string is used when none is given. Response is declared at namespace level
 * rather than nested, so it is distinct from the nested Response types of the other commands.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    public class GetSelectInfoCommand : IJsonRequestCommand
    {
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly IQueryBuilderService queryBuilderService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        readonly ISelectPropertiesOverrider _selectPropertiesOverrider;

        public GetSelectInfoCommand(IConnectorMetadataService connectorMetadataService,
            IQueryBuilderService queryBuilderService, IConnectionPropertiesFactory connectionPropertiesFactory, ISelectPropertiesOverrider selectPropertiesOverrider)
        {
            this.connectorMetadataService = connectorMetadataService;
            this.queryBuilderService = queryBuilderService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            _selectPropertiesOverrider = selectPropertiesOverrider;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // An empty parameter array gives an empty set id instead of throwing.
            string propertiesSetId = userParameters.Length > 0 ? userParameters[0] : string.Empty;

            SelectPrerequisiteType requireDBandOwner;
            IEnumerable<Property> properties = this.connectorMetadataService.GetRequiredSelectProperties(propertiesSetId, out requireDBandOwner);
            var sourceConfiguration = this.connectorMetadataService.GetSourceConfiguration(propertiesSetId);

            var cp = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);

            // Lets the overrider adjust the required properties using the actual connection before
            // they are copied into the response.
            _selectPropertiesOverrider.Override(properties, cp);

            // Both load-statement flags depend on the connection, not on the property set id.
            bool showIncludeLoadStatement = queryBuilderService.ShowIncludeLoadStatement(cp);

            bool generatesCustomLoadStatement = queryBuilderService.GeneratesCustomLoadStatement(cp);
   
            return new Response(properties, sourceConfiguration.SelectScriptCommands, showIncludeLoadStatement, generatesCustomLoadStatement, sourceConfiguration.DeferTableDescriptionLoad);
        }
    }

    [DataContract]
    class Response : DataContractResponse
    {
        public Response(IEnumerable<Property> properties, List<CommandInfo> commands, bool showIncludeLoadStatement, bool generatesCustomLoadStatement, bool deferTableDescriptionLoad)
        {
            // The List constructor enumerates properties once into a new list, and a null sequence
            // throws ArgumentNullException here.
            this.Properties = new List<Property>(properties);
            this.SelectScriptCommands = commands;
            this.ShowIncludeLoadStatement = showIncludeLoadStatement;
            this.GeneratesCustomLoadStatement = generatesCustomLoadStatement;
            this.DeferTableDescriptionLoad = deferTableDescriptionLoad;
            Success = true;
        }

        /// <summary>
        /// These DataMember names are the camel-case keys the JSON client reads.
        /// </summary>
        [DataMember(Name = "properties")]
        public List<Property> Properties { get; internal set; }

        [DataMember(Name = "selectScriptCommands")]
        public List<CommandInfo> SelectScriptCommands { get; internal set; }

        [DataMember(Name = "showIncludeLoadStatement")]
        public bool ShowIncludeLoadStatement { get; internal set; }

        [DataMember(Name = "generatesCustomLoadStatement")]
        public bool GeneratesCustomLoadStatement { get; internal set; }

        [DataMember(Name = "deferTableDescriptionLoad")]
        public bool DeferTableDescriptionLoad { get; set; }
    }
}
