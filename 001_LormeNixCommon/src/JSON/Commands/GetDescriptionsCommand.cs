/*
 * Returns table descriptions as a string-to-string dictionary for a connection. An optional JSON
 * property list in the first user parameter supplies custom values. Database and owner filters
 * come from the user parameters and are cleared according to the connector's select prerequisite
 * type. The custom values are then layered on, and the result is turned into metadata parameters.
 * The metadata service must also implement ITableDescriptionsService, or the command throws.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    public class GetDescriptionsCommand : IJsonRequestCommand
    {
        public TableInfoCacheService CacheService { get; set; }
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        readonly IConnectorMetadataService connectorMetadataService;

        public GetDescriptionsCommand(
            ISourceMetadataService metadataService,
            IConnectionPropertiesFactory connectionPropertiesFactory,
            IConnectorMetadataService connectorMetadataService,
            TableInfoCacheService tableInfoCacheService)
        {
            CacheService = tableInfoCacheService;
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;

            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            List<Property> properties = null;
            // An empty array or a blank first entry leaves properties null, and the
            // custom-parameter step below is skipped.
            if (userParameters.Length > 0 && !string.IsNullOrWhiteSpace(userParameters[0]))
            {
                string selectCommandsSerialized = userParameters[0];
                properties = JsonUtils.ParseJson<List<Property>>(selectCommandsSerialized);
            }

            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);

            SelectPrerequisiteType requireDBandOwner;
            // The property set key from the connection decides whether this connector needs a
            // database, an owner, both or neither before selecting.
            this.connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out requireDBandOwner);

            // The "database" and "owner" keys are filled from userParameters by GetTablesCommand's
            // shared mapping.
            IDictionary<string, object> parameters = GetTablesCommand.GetParametersDictionary(new[] {"database", "owner"}, userParameters);

            // Worked cases: None clears both keys, Owner clears database and keeps owner, Database
            // clears owner and keeps database, and any other value keeps both.
            if (requireDBandOwner == SelectPrerequisiteType.None || requireDBandOwner == SelectPrerequisiteType.Owner)
                parameters["database"] = null;

            if (requireDBandOwner == SelectPrerequisiteType.None || requireDBandOwner == SelectPrerequisiteType.Database)
                parameters["owner"] = null;

            // Custom values are applied after the clearing above, so anything they write into the
            // dictionary survives.
            if (properties != null)
                GetTablesFromHierarchyCommand.ApplyCustomParametersFromProperties(parameters, properties);
            var metadataParameters = GetTableMetadataParameters.Create(parameters);

            var descriptionsService = this.metadataService as ITableDescriptionsService;

            // This check runs only after the parameters have been built, so unsupported services
            // still go through the parsing above first.
            if (descriptionsService == null)
                throw new System.NotImplementedException("The metadata service does not implement ITableDescriptionsService which is required by the GetDescritions command");

            var descriptions = descriptionsService.GetTableDescriptions(connectionProperties, metadataParameters);

            return new Response(descriptions);
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(Dictionary<string, string> descriptions)
            {
                Descriptions = descriptions;
                Success = true;
            }

            [DataMember(Name = "descriptions")]
            public Dictionary<string, string> Descriptions { get; set; }
        }
    }
}
