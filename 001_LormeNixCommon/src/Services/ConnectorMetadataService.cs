/*
 * Answers connector metadata queries from one ConnectorMetadata instance that Unity injects under
 * a named registration. Title, version, revision and help URL are copied once in the constructor,
 * while SelectPrerequisiteType is read live on each access. Property lists handed out for
 * configuration are cloned, so callers such as ConnectionProperties.Initialize can change them
 * without touching the shared metadata. A null or empty set id usually falls back to the default
 * configuration, but the handling of unknown ids differs from method to method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    public class ConnectorMetadataService : IConnectorMetadataService, ISourceDataTypeMetadataService
    {
        private readonly ConnectorMetadata connectorMetadata;

        public ConnectorMetadataService([Dependency(RegisteredInstanceNames.ConnectorMetadata)] ConnectorMetadata connectorMetadata)
        {
            this.connectorMetadata = connectorMetadata;

            Title = this.connectorMetadata.Title;
            TitleFragment = this.connectorMetadata.TitleFragment;
            Version = this.connectorMetadata.Version;
            VersionTag = this.connectorMetadata.VersionTag;
            Revision = this.connectorMetadata.Revision;
            HelpUrl = this.connectorMetadata.HelpUrl;
        }

        public string Title { get; private set; }
        public string TitleFragment { get; private set; }
        public string Version { get; private set; }
        public string VersionTag { get; private set; }
        public int Revision { get; private set; }
        public string HelpUrl { get; set; }
        public SelectPrerequisiteType SelectPrerequisiteType
        {
            get
            {
                return connectorMetadata.SelectPrerequisiteType;
            }
        }

        public IEnumerable<NameValuePair> GetConfigurations()
        {
            // Each pair carries the configuration's display name as its name and its id as its
            // value.
            return connectorMetadata.SourceConfigurationsDictionary.Values.Select(pc => new NameValuePair(pc.DisplayName, pc.Id));
        }

        public IEnumerable<Property> GetConnectorProperties(string setId = null)
        {
            ICollection<Property> properties;
            if (string.IsNullOrEmpty(setId))
            {
                properties = connectorMetadata.DefaultSourceConfiguration.PropertiesList;
            }
            else
            {
                // An unknown non-empty set id yields null, not the default configuration as in
                // GetSourceConfiguration.
                properties = connectorMetadata.SourceConfigurationsDictionary.ContainsKey(setId) ? connectorMetadata.SourceConfigurationsDictionary[setId].PropertiesList : null;
            }

            if (properties != null)
            {
                // The clones are built into an array right away, so the caller gets one fixed set
                // of copies.
                properties = properties.Select(p => p.Clone()).ToArray();
            }

            return properties;
        }

        public IEnumerable<Property> GetSourceConfigurationSelectionProperties()
        {
            // The Select is deferred, so each enumeration of the result clones again and yields
            // new instances.
            return connectorMetadata.SourceConfigurationSelectionProperties.Select(p => p.Clone());
        }

        public IEnumerable<Property> GetExecutionOptionsProperties()
        {
            return connectorMetadata.ExecutionOptionsProperties.Select(p => p.Clone());
        }

        public IEnumerable<Property> GetRequiredSelectProperties(string setId, out SelectPrerequisiteType selectPrerequisiteType)
        {
            // For an empty or unknown id the shared metadata collection is returned without
            // cloning, together with the service-level prerequisite type.
            if (string.IsNullOrEmpty(setId) || !connectorMetadata.SourceConfigurationsDictionary.ContainsKey(setId))
            {
                selectPrerequisiteType = this.SelectPrerequisiteType;
                return connectorMetadata.RequiredSelectProperties;
            }
            else
            {
                // A known set id uses that set's own prerequisite type, and fresh properties are
                // generated from its required-property list.
                selectPrerequisiteType = connectorMetadata.SourceConfigurationsDictionary[setId].SelectPrerequisiteType;
                return SelectMetadataPropertiesGenerator.CreateProperties(
                            selectPrerequisiteType,
                            connectorMetadata.SourceConfigurationsDictionary[setId].RequiredSelectProperties);
            }
        }

        public SourceConfiguration GetSourceConfiguration(string setId = null)
        {
            if (string.IsNullOrEmpty(setId) || !connectorMetadata.SourceConfigurationsDictionary.ContainsKey(setId))
            {
                return connectorMetadata.DefaultSourceConfiguration;
            }

            return connectorMetadata.SourceConfigurationsDictionary[setId];
        }

        public TypeMappingInfo GetTypeMapping(string setId, string nativeTypeName)
        {
            return this.connectorMetadata.GetTypeMapping(setId, nativeTypeName);
        }

        /// <summary>
        /// One row per type mapping of the connection's source configuration, for the -metadata CSV file.
        /// </summary>
        public IEnumerable<MetadataInfo> GetTypeMetadata(IConnectionProperties connectionProperties)
        {
            // A connection without selection properties has a null SetKey and therefore reads the
            // default configuration. The ToList call builds all rows at once, and each row stores
            // the source type name both as its Description and under "SourceType".
            return GetSourceConfiguration(connectionProperties.SetKey).TypeMapping.Values.Select(mapping =>
            {
                var info = new MetadataInfo { Description = mapping.SourceType.Name };
                info.CustomProperties["SourceType"] = mapping.SourceType.Name;
                info.CustomProperties["QvxFieldType"] = mapping.QvxTargetType.Type;
                info.CustomProperties["FieldAttrType"] = mapping.QvxTargetType.AttrType;
                return info;
            }).ToList();
        }

    }
}
