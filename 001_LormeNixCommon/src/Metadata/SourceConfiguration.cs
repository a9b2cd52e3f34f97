using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// One SourceConfiguration of the connector metadata: its connection properties, select
    /// settings, select script commands, type mappings and custom metadata.
    /// </summary>
    public class SourceConfiguration
    {
        public SourceConfiguration(string id, string displayName, SelectPrerequisiteType selectPrerequisiteType,
            bool allowSelectEdit, bool deferTableDescriptionLoad, IList<Property> propertiesList)
        {
            Id = id;
            DisplayName = displayName;
            SelectPrerequisiteType = selectPrerequisiteType;
            AllowSelectEdit = allowSelectEdit;
            DeferTableDescriptionLoad = deferTableDescriptionLoad;
            PropertiesList = propertiesList;
            TypeMapping = new Dictionary<string, TypeMappingInfo>();
        }

        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public SelectPrerequisiteType SelectPrerequisiteType { get; private set; }
        public bool AllowSelectEdit { get; internal set; }
        public bool DeferTableDescriptionLoad { get; internal set; }

        /// <summary>
        /// The prototype connection properties; ConnectorMetadataService hands out clones.
        /// </summary>
        public IList<Property> PropertiesList { get; private set; }
        public IList<Property> RequiredSelectProperties { get; internal set; }
        public List<CommandInfo> SelectScriptCommands { get; internal set; }

        /// <summary>
        /// Type mappings of this configuration, keyed by source type name.
        /// </summary>
        public IDictionary<string, TypeMappingInfo> TypeMapping { get; private set; }

        public string DatabaseTitle { get; internal set; }
        public string DatabasePlaceholder { get; internal set; }
        public string OwnerTitle { get; internal set; }
        public string OwnerPlaceholder { get; internal set; }
        public string CustomMetadata { get; internal set; }
    }
}
