using System.Collections.Generic;
using System.Linq;
using LormeNix.Common.DataContracts;
using LormeNix.Common.JSON;
using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.Factories
{
    /// <summary>
    /// Builds connection properties from the connector metadata: the properties of the source
    /// configuration that the set key names, the selection and execution options properties, then
    /// the values and credentials given. Every creator ends in the four-argument
    /// CreateFromPropertyMap, so a subclass overriding it decides the type of the properties.
    /// </summary>
    public class DefaultConnectionPropertiesFactory : IConnectionPropertiesFactory
    {
        // The connect dialog appends "userid=...;password=...;" to the connection string it returns.
        private const string UserIdKey = "userid";
        private const string PasswordKey = "password";

        protected readonly IConnectorMetadataService connectorMetadataService;

        public DefaultConnectionPropertiesFactory(IConnectorMetadataService connectorMetadataService)
        {
            this.connectorMetadataService = connectorMetadataService;
        }

        public virtual ConnectionProperties CreateFromJson(string json, string userId, string credentialsConnectionString)
        {
            var values = GetValues(JsonUtils.ParseJson<ConnectionProperties>(json));
            return CreateFromPropertyMap(values.Values, userId, credentialsConnectionString, values.GetEncryptedNameValuePairsString());
        }

        public virtual ConnectionProperties CreateFromConnectionString(string connectionString, string userId, string credentialsConnectionString)
        {
            return CreateFromPropertyMap(ConnectionStringParser.Parse(connectionString), userId, credentialsConnectionString);
        }

        public virtual ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId, string credentialsConnectionString)
        {
            return CreateFromPropertyMap(map, userId, credentialsConnectionString, null);
        }

        public virtual ConnectionProperties CreateFromPropertyMap(IDictionary<string, string> map, string userId, string credentialsConnectionString, string nvpCredentialsString)
        {
            var properties = new ConnectionProperties();
            Initialize(properties, map, userId, credentialsConnectionString, nvpCredentialsString);
            return properties;
        }

        /// <summary>
        /// Gives each property whose options come from a collection of the properties
        /// (InputOptions.CollectionProperty) that collection's items, as the connection dialog does.
        /// </summary>
        public virtual void LoadDynamicProperties(ConnectionProperties properties)
        {
            var allProperties = properties.PropertiesList.Concat(properties.SourceConfigurationSelectionPropertiesList).Concat(properties.ExecutionOptionsPropertiesList);
            foreach (var property in allProperties.Where(p => p.InputOptions != null && !p.InputOptions.IsStaticCollection))
            {
                // A new list, since cloned properties share their options with the metadata.
                var inputOptions = new OptionsList { CollectionProperty = property.InputOptions.CollectionProperty };
                properties.GetDynamicItemList(inputOptions.CollectionProperty).ForEach(inputOptions.Items.Add);
                property.InputOptions = inputOptions;
            }
        }

        /// <summary>
        /// Reads the values of all three property lists, with the properties of each selected
        /// radio option; the name/value pair collections are kept apart, composed as
        /// "name=pairs;" entries.
        /// </summary>
        protected PropertyValues GetValues(ConnectionProperties properties)
        {
            var values = new PropertyValues();
            var allProperties = properties.PropertiesList.Concat(properties.SourceConfigurationSelectionPropertiesList).Concat(properties.ExecutionOptionsPropertiesList);
            foreach (var property in allProperties)
            {
                var nvpProperty = property as NameValuePairCollectionProperty;
                if (nvpProperty != null)
                {
                    values.NameValuePairs[property.Name] = ConnectionStringParser.Compose(nvpProperty.NameValuePairs.Select(p => new KeyValuePair<string, string>(p.Name, p.Value)));
                    continue;
                }

                values.Values[property.Name] = property.Value;
                var selectedOption = (property as RadioOptionsProperty)?.OptionsList?.Options.FirstOrDefault(o => o.Key == property.Value);
                selectedOption?.Properties.ForEach(p => values.Values[p.Name] = p.Value);
            }

            return values;
        }

        /// <summary>
        /// Fills the properties from the metadata, then applies the map, the name/value pairs and
        /// the credentials. Credentials passed apart come encoded as a whole (as getConnectionString
        /// returns them); without them the map's "userid" and "password" entries are used, which
        /// the host has decoded already.
        /// </summary>
        protected void Initialize(ConnectionProperties properties, IDictionary<string, string> map, string userId, string credentialsConnectionString, string nvpCredentialsString)
        {
            var selectionProperties = connectorMetadataService.GetSourceConfigurationSelectionProperties().ToList();
            // The set key is the value of the first selection property: the map's, else its default.
            var setKey = selectionProperties.Select(p => map.FirstOrDefault(kvp => p.Name.Equals(kvp.Key, System.StringComparison.InvariantCultureIgnoreCase)).Value ?? p.Value).FirstOrDefault();
            properties.Initialize(connectorMetadataService.GetConnectorProperties(setKey) ?? connectorMetadataService.GetConnectorProperties(),
                connectorMetadataService.GetExecutionOptionsProperties(), selectionProperties);

            properties.ApplyValues(map);
            if (!string.IsNullOrEmpty(nvpCredentialsString))
                properties.ApplyValues(ConnectionStringParser.Parse(ConnectionStringParser.Decode(nvpCredentialsString)));

            string value;
            if (userId == null && map.TryGetValue(UserIdKey, out value))
                userId = value;
            if (credentialsConnectionString != null)
                credentialsConnectionString = ConnectionStringParser.Decode(credentialsConnectionString);
            else if (map.TryGetValue(PasswordKey, out value))
                credentialsConnectionString = value;

            var userIdProperty = properties.GetConnectionPropertyByMetadataTag(MetadataTagNames.SpecialFieldUserId);
            if (userIdProperty != null && !string.IsNullOrEmpty(userId))
                userIdProperty.Value = userId;
            if (!string.IsNullOrEmpty(credentialsConnectionString))
                properties.ApplyCredentialsFromConnectionString(credentialsConnectionString);

            properties.SetKeyDisplayName = connectorMetadataService.GetSourceConfiguration(properties.SetKey)?.DisplayName;
        }

        /// <summary>
        /// The values read from connection properties.
        /// </summary>
        public class PropertyValues
        {
            public PropertyValues()
            {
                Values = new Dictionary<string, string>();
                NameValuePairs = new Dictionary<string, string>();
            }

            public IDictionary<string, string> Values { get; private set; }

            public IDictionary<string, string> NameValuePairs { get; private set; }

            /// <summary>
            /// The pair collections as one connection string, encoded as a whole like a
            /// credentials string, so its pairs are not read as plain connection values.
            /// </summary>
            public string GetEncryptedNameValuePairsString()
            {
                return ConnectionStringParser.Encode(ConnectionStringParser.Compose(NameValuePairs));
            }
        }
    }
}
