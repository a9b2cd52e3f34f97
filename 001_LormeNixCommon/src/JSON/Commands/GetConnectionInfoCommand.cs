using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    public class GetConnectionInfoCommand<T> : IJsonRequestCommand where T : ConnectionProperties
    {
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;

        public GetConnectionInfoCommand( IConnectionPropertiesFactory connectionPropertiesFactory )
        {
            this.connectionPropertiesFactory = connectionPropertiesFactory;
        }

        public DataContractResponse Execute( string connectionString,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            // A missing or blank first parameter gives an empty property map, and no parsing
            // happens.
            var requestedConnectionString = userParameters.Length > 0
                ? userParameters[ 0 ]
                : string.Empty;

            // Pass-through is on only for the exact, case-sensitive string "true"; "True" or "1"
            // leave it off.
            var passThroughCredentials = ( userParameters.Length > 1
                ? userParameters[ 1 ]
                : string.Empty ) == "true";

            var connectionPropertiesMap = !string.IsNullOrWhiteSpace( requestedConnectionString )
                ? ConnectionStringParser.Parse( requestedConnectionString )
                : new Dictionary<string, string>();

            // The caller's userId and credentials reach the factory only when pass-through is on;
            // otherwise both are passed as null.
            var connectionProperties = connectionPropertiesFactory.CreateFromPropertyMap( connectionPropertiesMap,
                                                                                          passThroughCredentials
                                                                                              ? userId
                                                                                              : null,
                                                                                          passThroughCredentials
                                                                                              ? credentialsConnectionString
                                                                                              : null ) as T;

            // Runs after creation, so the dynamic properties are loaded onto the finished object
            // before it is serialized.
            connectionPropertiesFactory.LoadDynamicProperties( connectionProperties );

            return new Response<T>( connectionProperties.SetKeyDisplayName, connectionProperties );
        }
    }

    [DataContract]
    internal class Response<T> : DataContractResponse
    {
        public Response( string displayName, T properties )
        {
            DisplayName = displayName;
            Properties = properties;

            Version = VersionUtils.GetApplicationVersion();
            // The revision is turned into a string for the contract.
            Revision = VersionUtils.GetRevision().ToString();
            CopyrightNotice = LormeNix.Common.Properties.LocalizableResourcesUI.CopyrightNotice;

            Success = true;
        }

        [DataMember( Name = "displayName" )]
        public string DisplayName { get; private set; }

        [DataMember( Name = "properties" )]
        public T Properties { get; set; }

        [DataMember( Name="version")]
        public string Version { get; private set; }

        [DataMember( Name = "revision" )]
        public string Revision { get; private set; }

        [DataMember( Name="copyrightNotice")]
        public string CopyrightNotice { get; private set; }

    }
}
