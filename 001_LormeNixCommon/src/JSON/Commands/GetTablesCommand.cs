/*
 * Lists the tables for a chosen database and owner, and refreshes the table cache with them.
 * Database and owner come from userParameters[0] and [1]. They are cleared according to the
 * connector's select prerequisite and may be overridden by custom properties parsed from
 * userParameters[2]. The listed TableInfo entries are merged into the cache and the state is saved
 * before they are returned, which lets a later field request find a table by database, owner and
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.JSON.Commands
{
    /// <summary>
    /// Returns the tables of the specified database and owner
    /// </summary>
    public class GetTablesCommand : IJsonRequestCommand
    {
        /// <summary>
        /// Set from the constructor argument; the cache it returns is updated and saved after each
        /// listing.
        /// </summary>
        public TableInfoCacheService CacheService { get; set; }
 
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;

        public GetTablesCommand( ISourceMetadataService metadataService,
                                 IConnectionPropertiesFactory connectionPropertiesFactory,
                                 IConnectorMetadataService connectorMetadataService, TableInfoCacheService tableInfoCacheService )
        {
            CacheService = tableInfoCacheService;
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
        }

        public DataContractResponse Execute( string connectionString,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            //NOTE: Below are the required parameters for this command.
            if ( userParameters == null
                 || userParameters.Count() < 2 )
            {
                // At least two parameters are required; an optional third carries the custom
                // properties.
                throw new ArgumentException( Properties.LocalizableResourcesUI.GetTablesCommand_Execute_The_GetTablesCommand_call_requires_two_parameters,
                                             "userParameters" );
            }

            List<Property> customConnectionProperties = null;

            // userParameters[2] contains the custom connection properties(json string),
            // which might be used to request for the table lists.
            if ( userParameters.Length > 2 && !string.IsNullOrWhiteSpace( userParameters[ 2 ] ) )
            {
                var customConnectionPropertiesString = userParameters[ 2 ];
                // Parsed only when the third parameter is present and not blank; otherwise no
                // overrides apply.
                customConnectionProperties = JsonUtils.ParseJson<List<Property>>( customConnectionPropertiesString );
            }

            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString( connectionString,
                                                                                               userId,
                                                                                               credentialsConnectionString );

            Metadata.SelectPrerequisiteType requiredSelectProperties;
            connectorMetadataService.GetRequiredSelectProperties( connectionProperties.SetKey, out requiredSelectProperties );

            // With the two-parameter minimum, both names receive values here.
            var parameters = GetParametersDictionary( new[]{ "database", "owner" }, userParameters );
            // Database is cleared for None and Owner, and owner for None and Database; for Custom
            // and DatabaseAndOwner both pass through. Example: Database with ["Sales", "dbo"]
            // keeps "Sales" and clears "dbo".
            if ( requiredSelectProperties == Metadata.SelectPrerequisiteType.None 
                || requiredSelectProperties == Metadata.SelectPrerequisiteType.Owner )
            {
                parameters["database"] = null;
            }
            if ( requiredSelectProperties == Metadata.SelectPrerequisiteType.None
                || requiredSelectProperties == Metadata.SelectPrerequisiteType.Database )
            {
                parameters["owner"] = null;
            }

            if ( customConnectionProperties != null )
            {
                // Runs after the clearing, so custom properties have the final say over database
                // and owner.
                GetTablesFromHierarchyCommand.ApplyCustomParametersFromProperties( parameters, customConnectionProperties );
            }

            var metadataParameters = GetTableMetadataParameters.Create( parameters );

            var tableInfos = metadataService.GetTables( connectionProperties,metadataParameters );

            var cache = CacheService.GetCache();
            // Merged and saved before returning, so a following GetFieldsCommand can resolve these
            // tables from the cache.
            cache.UpdateCache( tableInfos );
            CacheService.SaveCurrentState();

            return new Response( tableInfos );
        }

        internal static IDictionary<string, object> GetParametersDictionary( IEnumerable<string> propertyNames,
                                                                             string[] userParameters )
        {
            var index = 0;
            return propertyNames.ToDictionary( p => p,
                                               p =>
                                               {
                                                   // The index advances only while parameters remain.
                                                   // Example: names ["database", "owner"] with
                                                   // ["Sales"] give database "Sales" and owner null.
                                                   return index >= userParameters.Length ? null : ( object )userParameters[ index++ ];
                                               } );
        }

        [DataContract]
        private class Response : DataContractResponse
        {
            public Response( IEnumerable<TableInfo> tables )
            {
                // Declared as TableInfo[]; HierarchicalTableInfo entries are serialized through
                // the KnownType attribute on TableInfo.
                Tables = tables.ToArray();
                Success = true;
            }

            [DataMember( Name = "tables" )]
            internal TableInfo[] Tables { get; set; }
        }
    }
}
