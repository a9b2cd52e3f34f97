/*
 * Builds owner metadata request parameters from a dictionary. The database key becomes
 * ContainerName, which is null when the key is missing or null, and every other key is copied into
 * CustomParameters.
 */
using System.Collections.Generic;


namespace LormeNix.Common.Services
{
    public class GetOwnerMetadataParameters : MetadataParametersBase
    {

        public string ContainerName { get; set; }

        public static GetOwnerMetadataParameters Create(IDictionary<string, object> parameters)
        {
            var getOwnerMetadataParameters = new GetOwnerMetadataParameters
            {
                ContainerName = GetValueAsString(parameters, "database", null)
            };

            getOwnerMetadataParameters.SetCustomParameters(parameters, new List<string> { "database" });

            return getOwnerMetadataParameters;
        }
    }
}
