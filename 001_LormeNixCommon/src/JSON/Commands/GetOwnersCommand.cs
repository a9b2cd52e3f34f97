/*
 * Lists owners (schemas) for a connection when the connector calls for an owner choice. The
 * connector metadata for the connection's SetKey decides which selections are required. Owner and
 * DatabaseAndOwner query owner names; every other kind returns an empty list that still reports
 * success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    public class GetOwnersCommand : IJsonRequestCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public GetOwnersCommand( ISourceMetadataService metadataService,
                                 IConnectionPropertiesFactory connectionPropertiesFactory,
                                 IConnectorMetadataService connectorMetadataService )
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute( string connectionString,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString( connectionString,
                                                                                               userId,
                                                                                               credentialsConnectionString );

            Metadata.SelectPrerequisiteType  requiredSelectProperties;
            // Decided by the connector behind SetKey; the request parameters play no part in
            // choosing the branch.
            connectorMetadataService.GetRequiredSelectProperties( connectionProperties.SetKey, out requiredSelectProperties );

            if ( requiredSelectProperties == Metadata.SelectPrerequisiteType.Owner
                 || requiredSelectProperties == Metadata.SelectPrerequisiteType.DatabaseAndOwner )
            {
                // Inside this branch only DatabaseAndOwner passes userParameters[0] as the
                // container, because Database never reaches it. For Owner the container is null.
                var ownerNames = metadataService.GetOwnerNames( connectionProperties,
                                                                new GetOwnerMetadataParameters
                                                                {
                                                                    ContainerName = (requiredSelectProperties == Metadata.SelectPrerequisiteType.Database
                                                                         || requiredSelectProperties == Metadata.SelectPrerequisiteType.DatabaseAndOwner) ? userParameters[0] : null
                                                                } );

                // Each owner name becomes a NamedItem, in the order the service returned them.
                var owners = ownerNames.Select( objectName => new NamedItem( objectName ) ).ToList();

                return new Response( owners );
            }

            // An empty array rather than null, so the owners field still serializes as a list.
            return new Response( new NamedItem[ 0 ] );
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response( IEnumerable<NamedItem> owners )
            {
                // Copies into an array, so the contract holds a fixed snapshot.
                Owners = owners.ToArray();
                Success = true;
            }

            [DataMember( Name = "owners" )]
            internal NamedItem[] Owners { get; set; }
        }
    }
}
