/*
 * Holds a connector's descriptive fields, its named source configurations and property lists, and
 * answers type-mapping lookups. Most setters are internal, so values are filled in by code in this
 * assembly; Revision alone is publicly settable. GetTypeMapping first checks the named source
 * configuration's TypeMapping. It falls back to the connector-wide defaults that
 * InitializeDefaultTypeMappings loads, so those defaults must be loaded before lookups depend on
 * them. The two static factories build the database and owner selection properties.
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Properties;

namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// Represents connector metadata read from XML file.
    /// </summary>
    public class ConnectorMetadata
    {
        public const string DefaultSetName = "default";
        /// <summary>
        /// Connector-wide fallback mappings keyed by native source type name, consulted by
        /// GetTypeMapping when the requested set has no entry for the type.
        /// </summary>
        private readonly Dictionary<string, TypeMappingInfo> typeMappingDictionary = new Dictionary<string, TypeMappingInfo>();

        public ConnectorMetadata()
        {
            SourceConfigurationsDictionary = new Dictionary<string, SourceConfiguration>();
        }

        public string Name { get; internal set; }
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        public string TitleFragment { get; internal set; }
        public string Version { get; internal set; }
        public string VersionTag { get; internal set; }
        public string HelpUrl { get; internal set; }
        public int Revision { get; set; }

        public IDictionary<string, SourceConfiguration> SourceConfigurationsDictionary { get; private set; }
        public SourceConfiguration DefaultSourceConfiguration
        {
            get
            {
                // Returns null when no configuration is stored under "default" instead of letting
                // the indexer throw.
                if (!SourceConfigurationsDictionary.ContainsKey(DefaultSetName))
                {
                    return null;
                }
                return SourceConfigurationsDictionary[DefaultSetName];
            }
        }

        public IList<Property> ExecutionOptionsProperties { get; internal set; }
        public IList<Property> SourceConfigurationSelectionProperties { get; internal set; }
        public IList<Property> RequiredSelectProperties { get; internal set; }
        public SelectPrerequisiteType SelectPrerequisiteType { get; internal set; }

        public TypeMappingInfo GetTypeMapping(string setId, string nativeTypeName)
        {
            // A null or empty type name yields null before any dictionary is touched.
            if (string.IsNullOrEmpty(nativeTypeName))
            {
                return null;
            }

            // Falls back when the set id is blank, is not a known set, or its mapping lacks the
            // type. Example: setId "default" with no "int" entry returns the fallback mapping for
            // "int", or null if none exists.
            if (string.IsNullOrWhiteSpace(setId) ||
                !SourceConfigurationsDictionary.ContainsKey(setId) ||
                !SourceConfigurationsDictionary[setId].TypeMapping.ContainsKey(nativeTypeName))
            {
                if (typeMappingDictionary.ContainsKey(nativeTypeName))
                {
                    return typeMappingDictionary[nativeTypeName];
                }
                return null;
            }
            return SourceConfigurationsDictionary[setId].TypeMapping[nativeTypeName];
        }

        /// <summary>
        /// Initialize Default Type Mappings
        /// </summary>
        internal void InitializeDefaultTypeMappings(IEnumerable<TypeMappingInfo> typeMappingInfos)
        {
            foreach (var typeMappingInfo in typeMappingInfos)
            {
                // Keyed by SourceType.Name through the indexer, so a duplicate name overwrites and
                // the last mapping in the sequence wins; entries from earlier calls remain unless
                // replaced.
                typeMappingDictionary[typeMappingInfo.SourceType.Name] = typeMappingInfo;
            }
        }

        internal static Property CreateDefaultDatabaseProperty()
        {
            // Each call returns a new instance, so callers can change it without affecting other
            // users. DependencyIndex 0 here against 1 on the owner property orders the two
            // "select" inputs, and neither is emitted.
            return new Property("database", LocalizableResourcesUI.DatabasePropertyDisplayName)
            {
                Description = LocalizableResourcesUI.DatabasePropertyDescription,
                InputType = "select",
                Emit = EmitType.None,
                DependencyIndex = 0
            };
        }

        internal static Property CreateDefaultOwnerProperty()
        {
            // Same shape as the database property but with DependencyIndex 1, placing it after
            // database.
            return new Property("owner", LocalizableResourcesUI.OwnerPropertyDisplayName)
            {
                Description = LocalizableResourcesUI.OwnerPropertyDescription,
                InputType = "select",
                Emit = EmitType.None,
                DependencyIndex = 1
            };
        }
    }
}
