/*
 * Builds table metadata request parameters from a dictionary. The database and owner keys become
 * ContainerName and OwnerName, each null when missing or null, and every other key is copied into
 * CustomParameters. Like its base class, the type is marked serializable.
 */
using System;
using System.Collections.Generic;


namespace LormeNix.Common.Services
{
    [Serializable]
    public class GetTableMetadataParameters : MetadataParametersBase
    {

        public string ContainerName { get; set; }

        public string OwnerName { get; set; }

        public static GetTableMetadataParameters Create(IDictionary<string, object> parameters)
        {
            var getTableMetadataParameters = new GetTableMetadataParameters
            {
                ContainerName = GetValueAsString(parameters, "database", null),
                OwnerName = GetValueAsString(parameters, "owner", null)
            };

            getTableMetadataParameters.SetCustomParameters(parameters, new List<string> { "database", "owner" });

            return getTableMetadataParameters;
        }
    }
}
