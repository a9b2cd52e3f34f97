using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Services;

namespace LormeNix.Common.JSON.Commands
{
    /// <summary>
    /// Lists the connector's data sources, one pair per source configuration: the display name as
    /// name and the configuration id as value.
    /// </summary>
    public class GetDataSourcesCommand : IJsonRequestCommand
    {
        private readonly IConnectorMetadataService connectorMetadataService;

        public GetDataSourcesCommand( IConnectorMetadataService connectorMetadataService )
        {
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute( string connectionString,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            // The connection string, credentials and user parameters are not read; the list
            // depends only on the connector metadata.
            return new Response( connectorMetadataService.GetConfigurations() );
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response( IEnumerable<NameValuePair> dataSources )
            {
                // ToArray evaluates the sequence once, so the response holds a fixed snapshot when
                // serialized.
                DataSources = dataSources.ToArray();
                Success = true;
            }

            [DataMember( Name = "dataSources" )]
            public NameValuePair[] DataSources { get; set; }
        }
    }
}
