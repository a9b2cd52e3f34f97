/*
 * Answers a JSON request for how a select dialog should be laid out for a given connection.
 * Execute builds connection properties from the request, asks the metadata service which
 * prerequisite fields the source needs and what labels to show, and runs the capabilities command
 * with the same arguments. It folds these into a Response whose data-member names become the JSON
 * keys. Nothing is cached between calls, so each request queries the services again.
 */
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    public class GetSelectDialogConfigurationInfoCommand : IJsonRequestCommand
    {
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly GetConnectorCapabilitiesCommand getConnectorCapabilitiesCommand;

        /// <summary>
        /// The capabilities command is injected as a concrete class, not an interface, because
        /// Execute casts its result to that class's nested Response type.
        /// </summary>
        public GetSelectDialogConfigurationInfoCommand(IConnectorMetadataService connectorMetadataService, IConnectionPropertiesFactory connectionPropertiesFactory, GetConnectorCapabilitiesCommand getConnectorCapabilitiesCommand)
        {
            this.connectorMetadataService = connectorMetadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.getConnectorCapabilitiesCommand = getConnectorCapabilitiesCommand;
        }

        /// <summary>
        /// userParameters is used only to pass through to the capabilities command.
        /// </summary>
        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);

            SelectPrerequisiteType selectPrerequisiteType;
            // Only the out parameter is read here; the method's return value is not used.
            connectorMetadataService.GetRequiredSelectProperties(connectionProperties.SetKey, out selectPrerequisiteType);
            // DatabaseAndOwner turns on both flags. For example, Owner gives IsDatabaseVisible
            // false and IsOwnerVisible true, and Database gives the reverse.
            var isDatabaseVisible = selectPrerequisiteType == SelectPrerequisiteType.Database ||
                                    selectPrerequisiteType == SelectPrerequisiteType.DatabaseAndOwner;
            var isOwnerVisible = selectPrerequisiteType == SelectPrerequisiteType.Owner ||
                                 selectPrerequisiteType == SelectPrerequisiteType.DatabaseAndOwner;
            // Custom shows neither the database field nor the owner field.
            var isCustom = selectPrerequisiteType == SelectPrerequisiteType.Custom;

            var sourceConfiguration = this.connectorMetadataService.GetSourceConfiguration(connectionProperties.SetKey);

            // The `as` cast yields null when the command returns any other response type, for
            // example a failure response, so no cast exception is thrown.
            var connectorCapabilitiesResponse = this.getConnectorCapabilitiesCommand.Execute(connectionString, userId, credentialsConnectionString, userParameters) as GetConnectorCapabilitiesCommand.Response;
            // The table panel is shown only when a capabilities response arrived and it reports
            // the RowFilterRaw capability; otherwise it is hidden.
            var showTablePanel = connectorCapabilitiesResponse != null && connectorCapabilitiesResponse.Capabilities.HasCapability(ConnectorCapabilityNames.RowFilterRaw);

            return new Response
                {
                    IsDatabaseVisible = isDatabaseVisible,
                    IsOwnerVisible = isOwnerVisible,
                    IsCustom = isCustom,
                    DatabaseTitle = sourceConfiguration.DatabaseTitle,
                    DatabasePlaceholder = sourceConfiguration.DatabasePlaceholder,
                    OwnerTitle = sourceConfiguration.OwnerTitle,
                    OwnerPlaceholder = sourceConfiguration.OwnerPlaceholder,
                    ShowTablePanel = showTablePanel,
            };
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            /// <summary>
            /// Every instance reports success, so failures can only surface as exceptions thrown
            /// inside Execute.
            /// </summary>
            public Response()
            {
                Success = true;
            }

            [DataMember(Name = "isDatabaseVisible")]
            public bool IsDatabaseVisible { get; set; }
            [DataMember(Name = "isOwnerVisible")]
            public bool IsOwnerVisible { get; set; }
            [DataMember(Name = "isCustom")]
            public bool IsCustom { get; set; }
            [DataMember(Name = "databaseTitle")]
            public string DatabaseTitle { get; internal set; }
            [DataMember(Name = "databasePlaceholder")]
            public string DatabasePlaceholder { get; internal set; }
            [DataMember(Name = "ownerTitle")]
            public string OwnerTitle { get; internal set; }
            [DataMember(Name = "ownerPlaceholder")]
            public string OwnerPlaceholder { get; internal set; }
            [DataMember(Name = "showTablePanel")]
            public bool ShowTablePanel { get; internal set; }
        }
    }
}
