/*
 * Turns connection properties sent as JSON into a provider connect string, and returns it with a
 * user id and an encoded password-credentials string. The command first clears cache state. It
 * then reads the properties JSON from userParameters[1] and the credentials JSON from
 * userParameters[2], and lets the factory build the properties from both together with the
 * caller's userId. The connect string wraps the entry executable's name as the provider, followed
 * by the properties' own connection string.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    public class GetConnectionStringCommand : IJsonRequestCommand
    {
        [Dependency]
        public TableInfoCacheService CacheService { get; set; }
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
 
        public GetConnectionStringCommand( IConnectionPropertiesFactory connectionPropertiesFactory )
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public DataContractResponse Execute( string s,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            // Runs first, so cache cleanup happens even if parsing the parameters later fails.
            CacheService.Cleanup();

            // Query the properties and create a DSN style connection string
            var connectionPropertiesString = userParameters[ 1 ];
            // userParameters[0] is not read; the values used start at index 1.
            var userCredentialsJson = userParameters[ 2 ];

            var userConnectionCredentialString = CommandUtils.CreateCredentialsConnectionString( userCredentialsJson );

            var connectionProperties = connectionPropertiesFactory.CreateFromJson( connectionPropertiesString,
                                                                                   userId,
                                                                                   userConnectionCredentialString );

            //NOTE: "userId" is used for the impersonated user
            var connectionString = string.Format( "CUSTOM CONNECT TO \"provider={0};{1}\"",GetExecutableName(),connectionProperties.ToGarvovexConnectionString( true ) );

            // The returned user id is the value of the property tagged as the special user-id
            // field, or null when no property carries that tag.
            var specialFieldUserIdProperty = connectionProperties.GetConnectionPropertyByMetadataTag( MetadataTagNames.SpecialFieldUserId );
            var userIdValue = specialFieldUserIdProperty != null ? specialFieldUserIdProperty.Value : null;
            // The password credentials are passed through the parser's Encode before they go into
            // the response.
            var passwordCredentialsString = ConnectionStringParser.Encode( connectionProperties.ToPasswordCredentialsString() );
            
            return new Response( connectionString, userIdValue, passwordCredentialsString );
        }

        private string GetExecutableName()
        {
            // Returns only the file name of the entry assembly (for example "Host.exe" from its
            // full path), which becomes the provider= value. It returns "unknown" when
            // GetEntryAssembly returns null, as it can when managed code is entered from unmanaged
            // code.
            return Assembly.GetEntryAssembly() == null
                ? "unknown"
                : new FileInfo( Assembly.GetEntryAssembly().Location ).Name;
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response( string connectionString, string userId, string credentialsConnectionString )
            {
                ConnectionString = connectionString;
                UserId = userId;
                CredentialsConnectionString = credentialsConnectionString;

                // Success is set in the constructor, so every response built here reports success.
                Success = true;
            }

            [DataMember( Name = "connectionString" )]
            public string ConnectionString { get; set; }

            [DataMember( Name = "userId" )]
            public string UserId { get; set; }

            [DataMember( Name = "credentialsConnectionString" )]
            public string CredentialsConnectionString { get; set; }
        }
    }
}
