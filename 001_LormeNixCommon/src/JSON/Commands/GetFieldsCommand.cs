/*
 * Returns a table's fields, fetching them from the source only once and then keeping them on the
 * cached table entry. The table must already be in the cache service's cache, which table listing
 * fills. Database, owner and table come from userParameters[0] to [2]. They are cleared according
 * to the connector's select prerequisite, then optionally overridden by custom properties parsed
 * from userParameters[3]. The cached entry's name, key and qualifiers replace the request values
 * before the field query, and the cache state is saved after a fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Unity;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Factories;

namespace LormeNix.Common.JSON.Commands
{
    /// <summary>
    /// Returns all columns of the specified table
    /// </summary>
    public class GetFieldsCommand : IJsonRequestCommand
    {
        private readonly ISourceMetadataService metadataService;
        private readonly IConnectionPropertiesFactory connectionPropertiesFactory;
        private readonly IConnectorMetadataService connectorMetadataService;
        private readonly TableInfoCacheService _tableInfoCacheService;

        public GetFieldsCommand( ISourceMetadataService metadataService,
                                 IConnectionPropertiesFactory connectionPropertiesFactory,
                                 IConnectorMetadataService connectorMetadataService,
                                 TableInfoCacheService tableInfoCacheService )
        {
            this.metadataService = metadataService;
            this.connectionPropertiesFactory = connectionPropertiesFactory;
            this.connectorMetadataService = connectorMetadataService;
            _tableInfoCacheService = tableInfoCacheService;
        }

        public DataContractResponse Execute( string connectionString,
                                             string userId,
                                             string credentialsConnectionString,
                                             string[] userParameters )
        {
            // Fewer than three parameters fail here, before GetParametersDictionary reads indexes
            // 0 to 2 without a bounds check.
            if ( userParameters == null
                 || userParameters.Count() < 3 )
            {
                throw new ArgumentException( Properties.LocalizableResourcesUI.GetFieldsCommand_Execute_The_GetFieldsCommand_call_requires_three_parameters,
                                             "userParameters" );
            }

            List<Property> customConnectionProperties = null;

            // userParameters[3] contains the custom connection properties(json string),
            // which are used to request for the table.
            if ( userParameters.Length > 3
                 && !string.IsNullOrWhiteSpace( userParameters[ 3 ] ) )
            {
                var customConnectionPropertiesString = userParameters[ 3 ];
                // Parsed only when the fourth parameter is present and not blank; otherwise the
                // list stays null and no overrides are applied.
                customConnectionProperties = JsonUtils.ParseJson<List<Property>>( customConnectionPropertiesString );
            }

            var connectionProperties = connectionPropertiesFactory.CreateFromConnectionString( connectionString,
                                                                                               userId,
                                                                                               credentialsConnectionString );

            Metadata.SelectPrerequisiteType requiredSelectProperties;
            connectorMetadataService.GetRequiredSelectProperties( connectionProperties.SetKey, out requiredSelectProperties );

            // Maps database, owner and table to userParameters[0], [1] and [2], in that order.
            var parameters = GetParametersDictionary( new[]{ "database", "owner", "table" }, userParameters );
            // Database is cleared for None, Owner and Custom, and owner for None, Database and
            // Custom. Example: Owner with ["Sales", "dbo", "Orders"] keeps "dbo" and "Orders" but
            // drops "Sales".
            if ( requiredSelectProperties == Metadata.SelectPrerequisiteType.None 
                || requiredSelectProperties == Metadata.SelectPrerequisiteType.Owner
                || requiredSelectProperties == Metadata.SelectPrerequisiteType.Custom )
            {
                parameters[ "database" ] = null;
            }
            if ( requiredSelectProperties == Metadata.SelectPrerequisiteType.None
                || requiredSelectProperties == Metadata.SelectPrerequisiteType.Database
                || requiredSelectProperties == Metadata.SelectPrerequisiteType.Custom )
            {
                parameters[ "owner" ] = null;
            }

            if ( customConnectionProperties != null )
            {
                // Applied after the clearing, so custom properties can set values that the
                // prerequisite rules just nulled.
                GetTablesFromHierarchyCommand.ApplyCustomParametersFromProperties( parameters, customConnectionProperties );
            }

            var metadataParameters = GetFieldMetadataParameters.Create( parameters );

            var cache = _tableInfoCacheService.GetCache();
            var cachedTableInfo = cache.GetTableInfo( metadataParameters.ContainerName, metadataParameters.OwnerName, metadataParameters.TableName );
            // A miss means the table is not in the cache. Nothing is fetched, and the error
            // message asks the user to reopen the select dialog.
            if ( cachedTableInfo == null )
            {
                throw new InvalidOperationException(
                    string.Format( Properties.LocalizableResourcesUI.GetFieldsCommand_Execute__0__table_is_not_found__Please_reopen_the_select_dialog_, metadataParameters.TableName ) );
            }

            // Takes the cached name, key and qualifiers, so the field query targets exactly the
            // listed table entry rather than the request text.
            metadataParameters.TableName = cachedTableInfo.TableName;
            metadataParameters.TableKey = cachedTableInfo.Key;
            metadataParameters.TableQualifiers = cachedTableInfo.TableQualifiers != null
                ? cachedTableInfo.TableQualifiers.ToList()
                : null;

            // Lazy load: a table whose fields were already set skips the source query.
            if ( !cachedTableInfo.HasFieldsPopulated )
            {
                var fields = metadataService.GetFields( connectionProperties, metadataParameters );
                cachedTableInfo.SetFields( fields );
                // Saved after the entry is updated, so the fetched fields are kept for the next
                // call.
                _tableInfoCacheService.SaveCurrentState();
            }

            return new Response( cachedTableInfo.Fields );
        }

        private IDictionary<string, object> GetParametersDictionary( IEnumerable<string> propertyNames, string[] userParameters )
        {
            var index = 0;
            // The counter advances in the order ToDictionary walks propertyNames, pairing the
            // first name with userParameters[0] and so on.
            return propertyNames.ToDictionary( p => p, p => ( object )userParameters[ index++ ] );
        }


        [DataContract]
        private class Response : DataContractResponse
        {
            public Response( IEnumerable<FieldInfo> fields )
            {
                Fields = fields.ToArray();
                Success = true;
            }

            [DataMember( Name = "fields" )]
            internal FieldInfo[] Fields { get; set; }
        }
    }
}
