/*
 * Builds connection properties from JSON sent by the caller and asks the test-connection service
 * to try them, then returns its message, detail message and outcome. userParameters[1] holds the
 * properties JSON and userParameters[2] the credentials JSON. If either is missing, null goes to
 * the factory in its place.
 */
using System.Runtime.Serialization;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    /// <summary>
    /// Command that tests the connection
    /// </summary>
    public class TestConnectionCommand : IJsonRequestCommand
    {
        private readonly ITestConnectionService testConnectionService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public TestConnectionCommand( ITestConnectionService testConnectionService,
                                      IConnectionPropertiesFactory connectionPropertiesFactory )
        {
            this.testConnectionService = testConnectionService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public DataContractResponse Execute( string connectionString,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            // Query the properties and create a DSN style connection string
            var connectionPropertiesString = userParameters.Length > 1 ? userParameters[1] : null;
            // The credentials JSON is turned into a credentials connection string only when the
            // third parameter exists.
            var userConnectionCredentialString = userParameters.Length > 2 ? CommandUtils.CreateCredentialsConnectionString(userParameters[2]) : null;

            var connectionProperties = connectionPropertiesFactory.CreateFromJson( connectionPropertiesString,
                                                                                   userId,
                                                                                   userConnectionCredentialString );
            string message;
            string detailMessage; 
            // The service reports its result through the return value and the two out messages,
            // not through an exception, so the outcome travels in the response.
            var success = testConnectionService.Test(connectionProperties, out message, out detailMessage);

            return new Response( message, detailMessage, success );
        }

        [DataContract]
        internal class Response : DataContractResponse
        {
            public Response( string message, string detailMessage, bool success )
            {
                Message = message;
                DetailMessage = detailMessage;
                // Success carries the test outcome here instead of a fixed true, so a failed test
                // still returns a normal response with its messages.
                Success = success;
            }

            [DataMember( Name = "message" )]
            public string Message { get; set; }

            [DataMember( Name = "detailMessage" )]
            public string DetailMessage { get; set; }
        }
    }
}
