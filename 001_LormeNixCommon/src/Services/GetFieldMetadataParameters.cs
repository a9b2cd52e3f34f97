/*
 * Builds field metadata request parameters from a loosely typed dictionary. It reads database,
 * owner, table, tableKey and tableQualifiers into typed properties and passes the remaining keys
 * to the base class's custom parameters. A second factory builds the same object from a table name
 * and existing table parameters.
 */
using System.Collections.Generic;
using LormeNix.Common.JSON;


namespace LormeNix.Common.Services
{
    public class GetFieldMetadataParameters : MetadataParametersBase
    {

        public string ContainerName { get; set; }
        
        public string OwnerName { get; set; }

        public string TableName { get; set; }

        public string TableKey { get; set; }

        public List<string> TableQualifiers { get; set; }

        public static GetFieldMetadataParameters Create(IDictionary<string, object> parameters)
        {
            // A missing or null database or owner stays null, while table and tableKey fall back
            // to empty. tableQualifiers is parsed from its ToString text as a JSON string list, so
            // ["a","b"] gives two qualifiers.
            var getFieldMetadataParameters = new GetFieldMetadataParameters
            {
                ContainerName = GetValueAsString(parameters, "database", null),
                OwnerName = GetValueAsString(parameters, "owner", null),
                TableName = GetValueAsString(parameters, "table", string.Empty),
                TableKey = GetValueAsString(parameters, "tableKey", string.Empty),
                TableQualifiers = parameters.ContainsKey("tableQualifiers") && parameters["tableQualifiers"] != null
                    ? JsonUtils.ParseJson<List<string>>(parameters["tableQualifiers"].ToString())
                    : new List<string>()
            };

            // Only these three keys are excluded, so tableKey and tableQualifiers, when present,
            // are also copied into CustomParameters.
            getFieldMetadataParameters.SetCustomParameters(parameters, new List<string> { "database", "owner", "table" });
            
            return getFieldMetadataParameters;
        }

        public static GetFieldMetadataParameters Create(string tableName, GetTableMetadataParameters tableParameters)
        {
            // Custom parameters of tableParameters are not carried over. A null OwnerName becomes
            // a null entry, which GetValueAsString turns back into null.
            return Create(new Dictionary<string, object>
            {
                { "database", tableParameters.ContainerName },
                { "owner", tableParameters.OwnerName },
                { "table", tableName }
            });
        }
    }
}
