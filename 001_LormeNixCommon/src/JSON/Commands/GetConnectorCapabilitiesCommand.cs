/*
 * Reports a connector's capabilities for the given connection and ignores userParameters.
 * Capabilities are fetched only when the injected metadata service also implements
 * IConnectorCapabilitiesInfo. Otherwise a default-constructed ConnectorCapabilities is returned,
 * and the response is still marked successful.
 */
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    public class GetConnectorCapabilitiesCommand : IJsonRequestCommand
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly ISourceMetadataService sourceMetadataService;

        public GetConnectorCapabilitiesCommand(
            IConnectionPropertiesFactory connectionPropertiesFactory,
            ISourceMetadataService sourceMetadataService)
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.sourceMetadataService = sourceMetadataService;
        }

        public DataContractResponse Execute(string connectionString, string userId, string credentialsConnectionString, string[] userParameters)
        {
            // This capability interface is optional; the 'as' cast gives null for services that
            // lack it, and that selects the default below.
            var capabilitiesMetadataService = this.sourceMetadataService as IConnectorCapabilitiesInfo;
            // Connection properties are built even on the fallback path, so a bad connection
            // string still fails here.
            var connectionProperties = this.connectionPropertiesFactory.CreateFromConnectionString(connectionString, userId, credentialsConnectionString);
            var capabilities = capabilitiesMetadataService != null ? capabilitiesMetadataService.GetCapabilities(connectionProperties) : new ConnectorCapabilities();
            return new Response(capabilities);
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response(ConnectorCapabilities capabilities)
            {
                Capabilities = capabilities;
                Success = true;
            }

            /// <summary>
            /// Data contract serializers honor DataMember on non-public members, so this internal
            /// property is still written as "capabilities".
            /// </summary>
            [DataMember(Name = "capabilities")]
            internal ConnectorCapabilities Capabilities { get; set; }
        }
    }
}
