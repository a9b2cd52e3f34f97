/*
 * Lists databases (containers) for a connection when the connector calls for a database choice,
 * and flags the one named in the connection as the default. The connector metadata service works
 * out which selections are required from the connection's SetKey. Only Database and
 * DatabaseAndOwner lead to a metadata query; every other kind gets an empty list that still
 * reports success.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    public class GetDatabasesCommand : IJsonRequestCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public GetDatabasesCommand( ISourceMetadataService metadataService,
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

            Metadata.SelectPrerequisiteType requiredSelectProperties;
            // The prerequisite comes from the connector behind SetKey, not from the request; this
            // command never reads userParameters.
            connectorMetadataService.GetRequiredSelectProperties( connectionProperties.SetKey, out requiredSelectProperties );

            if ( requiredSelectProperties == Metadata.SelectPrerequisiteType.Database
                 || requiredSelectProperties == Metadata.SelectPrerequisiteType.DatabaseAndOwner )
            {
                var containerNames = metadataService.GetContainerNames( connectionProperties );

                // Each container name becomes a DatabaseInfo, in the order the service returned
                // them.
                var databases = containerNames.Select( containerName => new DatabaseInfo( containerName ) ).ToList();

                // Mark databases eligible for default selection
                var databaseProperty = connectionProperties.GetConnectionPropertyByMetadataTag( "database" );

                if ( databaseProperty != null && !string.IsNullOrWhiteSpace( databaseProperty.Value ) )
                {
                    // Matches by exact, case-sensitive name and flags only the first match.
                    // Example: connection database "Sales" with containers ["sales", "Sales"]
                    // marks the second.
                    var defaultDatabase = databases.FirstOrDefault( db => db.Name == databaseProperty.Value );

                    if ( defaultDatabase != null )
                    {
                        defaultDatabase.IsDefault = true;
                    }
                }

                return new Response( databases );
            }

            // An empty array rather than null, so the response still carries a databases list.
            return new Response( new DatabaseInfo[ 0 ] );
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response( IEnumerable<DatabaseInfo> databases )
            {
                // Copies the sequence into an array, so the serialized contract holds a fixed
                // snapshot.
                Databases = databases.ToArray();
                Success = true;
            }

            [DataMember( Name = "databases" )]
            public DatabaseInfo[] Databases { get; set; }
        }
    }
}
