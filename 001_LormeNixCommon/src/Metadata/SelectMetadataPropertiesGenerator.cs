/*
 * Builds the prerequisite properties for a select by its prerequisite type: the default database
 * property, the default owner property, both, or caller-supplied custom ones.
 */
using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    public class SelectMetadataPropertiesGenerator
    {
        public static IList<Property> CreateProperties(SelectPrerequisiteType selectPrerequisiteType,
            IList<Property> customProperties = null)
        {
            var props = new List<Property>();

            if (selectPrerequisiteType == SelectPrerequisiteType.Database)
            {
                props.Add(ConnectorMetadata.CreateDefaultDatabaseProperty());
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.Owner)
            {
                props.Add(ConnectorMetadata.CreateDefaultOwnerProperty());
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.DatabaseAndOwner)
            {
                props.Add(ConnectorMetadata.CreateDefaultDatabaseProperty());
                props.Add(ConnectorMetadata.CreateDefaultOwnerProperty());
            }

            if (selectPrerequisiteType == SelectPrerequisiteType.Custom && customProperties != null)
            {
                props.AddRange(customProperties);
            }

            // Every chosen property, custom ones included, goes through Clone, so the returned
            // list holds the Clone results rather than the inputs. Any other type, or Custom with
            // a null list, yields an empty list.
            return props.Select(p => p.Clone()).ToList();
        }
    }
}
