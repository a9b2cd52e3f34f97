/*
 * Adjusts two select properties for a connection. responseType is filled by a live detection
 * request when AutoDetectResponseType is on and cleared otherwise, and includeHttpResponseHeader
 * is shown only when AllowResponseHeaders is on.
 */
using System.Collections.Generic;
using System.Linq;
using LormeNix.Rest.DataContracts;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Rest.Services
{
    public class SelectPropertiesOverrider : ISelectPropertiesOverrider
    {
        public void Override(IEnumerable<Property> properties, IConnectionProperties connectionProperties)
        {
            var restConnectionProperties = (RestConnectionProperties)connectionProperties;
            // First throws InvalidOperationException when no property has this name, so both names
            // must be present.
            var responseTypeProp = properties.First(p => p.Name == "responseType");

            if (restConnectionProperties.AutoDetectResponseType)
            {
                responseTypeProp.Value = RestMetadataService.DetectResponseType(restConnectionProperties).ToString();
            }
            else
            {
                responseTypeProp.Value = null;
            }

            var respHeaderProp = properties.First(p => p.Name == "includeHttpResponseHeader");
            respHeaderProp.IsVisible = restConnectionProperties.AllowResponseHeaders;
        }
    }
}
