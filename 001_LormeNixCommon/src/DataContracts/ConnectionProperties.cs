/*
 * Holds a connection's settings as three lazily created, serializable lists of Property objects:
 * connection properties, source-configuration selection properties and execution options.
 * Initialize fills the lists with prototype properties. ApplyValues and
 * ApplyCredentialsFromConnectionString then set values, matched by property name or by metadata
 * tag. The typed getters and SetValue read and write the connection list. BuildConnectionString
 * turns the lists back into connection strings, filtered by each property's Emit type, input type
 * and the credential flags of the public To...String methods. Name lookups only find something
 * after Initialize has added properties, so it must be called first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using LormeNix.Common.Metadata;
using LormeNix.Common.Utilities;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    [Localizable(false)]
    public class ConnectionProperties : IConnectionProperties
    {
        /// <summary>
        /// Backing fields stay null until the matching property getter first runs, and that getter
        /// then creates an empty ObservableCollection.
        /// </summary>
        private ICollection<Property> propertiesList;
        private ICollection<Property> sourceConfigurationSelectionPropertiesList;
        private ICollection<Property> executionOptionsPropertiesList;

        [DataMember(Name = "propertiesList")]
        public ICollection<Property> PropertiesList
        {
            get
            {
                // The null-coalescing assignment means callers never get null, even on an instance
                // that was never initialized; an empty collection comes back instead.
                return propertiesList ?? (propertiesList = new ObservableCollection<Property>());
            }
        }

        [DataMember(Name = "sourceConfigurationSelectionPropertiesList")]
        public ICollection<Property> SourceConfigurationSelectionPropertiesList
        {
            get
            {
                return sourceConfigurationSelectionPropertiesList ?? (sourceConfigurationSelectionPropertiesList = new ObservableCollection<Property>());
            }
        }

        [DataMember(Name = "executionOptionsPropertiesList")]
        public ICollection<Property> ExecutionOptionsPropertiesList
        {
            get
            {
                return executionOptionsPropertiesList ?? (executionOptionsPropertiesList = new ObservableCollection<Property>());
            }
        }

        public string SetKey
        {
            get
            {
                // The first selection property's value counts as the set key. An empty selection
                // list gives null, and GetSourceConfiguration treats null as the default
                // configuration.
                if (SourceConfigurationSelectionPropertiesList.Count > 0)
                {
                    return SourceConfigurationSelectionPropertiesList.First().Value;
                }

                return null;
            }
        }

        /// <summary>
        /// Has an internal setter, and nothing in this class assigns it.
        /// </summary>
        public string SetKeyDisplayName { get; internal set; }

        /// <summary>
        /// Exact, case-sensitive name match. Through GetPropertyDeep it also finds properties
        /// nested inside radio options, not just top-level ones.
        /// </summary>
        public Property GetConnectionProperty(string name)
        {
            return GetPropertyDeep(PropertiesList, name);
        }

        public Property GetExecutionOptionProperty(string name)
        {
            return GetPropertyDeep(ExecutionOptionsPropertiesList, name);
        }

        /// <summary>
        /// Searches only the top level of the connection list and returns the first property
        /// carrying the tag, or null.
        /// </summary>
        public Property GetConnectionPropertyByMetadataTag(string metadataTag)
        {
            return PropertiesList.FirstOrDefault(p => p.HasMetadataTag(metadataTag));
        }

        public string GetConnectionValue(string name)
        {
            string value = null;
            // Top-level, case-sensitive lookup with no radio-option descent, unlike
            // GetConnectionProperty. It returns null both when the name is missing and when the
            // value is null.
            var prop = PropertiesList.FirstOrDefault(p => p.Name == name);
            if (prop != null)
            {
                value = prop.Value;
            }
            return value;
        }

        public Property SetConnectionValue(string name, string value)
        {
            // First throws InvalidOperationException when no property has this exact name, so the
            // caller must know the property exists.
            var prop = PropertiesList.First(p => p.Name == name);
            prop.Value = value;
            return prop;
        }

        public string GetExecutionOptionValue(string name)
        {
            string value = null;
            var prop = ExecutionOptionsPropertiesList.FirstOrDefault(p => p.Name == name);
            if (prop != null)
            {
                value = prop.Value;
            }
            return value;
        }

        /// <summary>
        /// Host mode uses connection plus execution-option properties. With excludeCredentials,
        /// password inputs and properties tagged as user id or command-line password are left out.
        /// </summary>
        public virtual string ToGarvovexConnectionString(bool excludeCredentials = false)
        {
            return BuildConnectionString(false, excludeCredentials);
        }

        /// <summary>
        /// Source mode uses connection properties only, keeps SourceOnly entries, skips
        /// GarvovexOnly ones and includes credentials.
        /// </summary>
        public virtual string ToSourceConnectionString()
        {
            return BuildConnectionString(true);
        }

        /// <summary>
        /// Source mode, restricted to properties whose input type is "password".
        /// </summary>
        public virtual string ToPasswordCredentialsString()
        {
            return BuildConnectionString(true, false, true);
        }

        /// <summary>
        /// Matches on the DataMember Name, not the CLR property name, and reflects over the runtime
        /// type, so members of derived classes also count.
        /// </summary>
        public IList<NameValuePair> GetDynamicItemList(string collectionPropertyName)
        {
            var result = new List<NameValuePair>();

            Type type = GetType();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var propertyInfo in properties)
            {
                object[] propAttributes = propertyInfo.GetCustomAttributes(typeof(DataMemberAttribute), false);
                if (propAttributes.Length > 0)
                {
                    var dataMemberAttribute = (DataMemberAttribute)propAttributes[0];
                    if (dataMemberAttribute.Name == collectionPropertyName)
                    {
                        // Only members whose value is an IEnumerable<NameValuePair> contribute.
                        // Null values and other types add nothing, so an unknown name yields an
                        // empty list.
                        var pairs = propertyInfo.GetValue(this, null) as IEnumerable<NameValuePair>;
                        if (pairs != null)
                        {
                            result.AddRange(pairs);
                        }
                    }
                }
            }

            return result;
        }

        public void Initialize(
            IEnumerable<Property> prototypeProperties,
            IEnumerable<Property> executionOptionsProperties,
            IEnumerable<Property> selectSetProperties)
        {
            // Appends without clearing, so a second call adds the prototypes again. The instances
            // are stored as passed; ConnectorMetadataService hands out clones for this reason. A
            // null argument makes ToList throw.
            InitializeProperties(this.PropertiesList, prototypeProperties);
            InitializeProperties(this.SourceConfigurationSelectionPropertiesList, selectSetProperties);
            InitializeProperties(this.ExecutionOptionsPropertiesList, executionOptionsProperties);
        }

        public void ApplyValues(IDictionary<string, string> propertyValuesMap)
        {
            SetPropertyValues(propertyValuesMap);
        }

        public void ApplyCredentialsFromConnectionString(string credentialsConnectionString)
        {
            // Credentials connection string may consist of parameter pairs,
            // for example, UID={UserId};PWD={Password}, or of a password only.
            // In the latter case lets treat connection string as password.
            bool treatAsPassword = !string.IsNullOrEmpty(credentialsConnectionString)
                && !credentialsConnectionString.Contains('=')
                && !credentialsConnectionString.Contains(';');
            // Example: "secret" contains neither '=' nor ';', so it is taken as a password.
            // "UID=a;PWD=b" goes to the parser instead.
            if (!treatAsPassword)
            {
                IDictionary<string, string> nvpCredentials = ConnectionStringParser.Parse(credentialsConnectionString);
                if (nvpCredentials.Count > 0)
                {
                    foreach (var nvp in nvpCredentials)
                    {
                        // Each parsed key is matched by exact name, including radio-option
                        // sub-properties. Keys with no matching property are ignored.
                        var credentialProp = GetConnectionProperty(nvp.Key);
                        if (credentialProp != null)
                        {
                            credentialProp.Value = nvp.Value;
                        }
                    }
                }
                else
                {
                    // Input that parses to no pairs falls back to the password path, so the whole
                    // raw string becomes the password value.
                    treatAsPassword = true;
                }
            }

            if (treatAsPassword)
            {
                // The password property is found by metadata tag at the top level only. If no
                // property has the tag, nothing is set.
                var passwordProp = GetConnectionPropertyByMetadataTag(MetadataTagNames.SpecialFieldPassword);
                if (passwordProp != null)
                {
                    passwordProp.Value = credentialsConnectionString;
                }
            }
        }

        private void InitializeProperties(ICollection<Property> list, IEnumerable<Property> prototypeProperties)
        {
            prototypeProperties.ToList().ForEach(list.Add);
        }

        private void SetPropertyValues(IEnumerable<KeyValuePair<string, string>> propertyValuesMap)
        {
            // Each key is matched case-insensitively (invariant culture) in all three lists, so
            // one key can set a property in more than one list. Only the first match in each list
            // is updated.
            foreach (var kvp in propertyValuesMap)
            {
                // Source select set configuration
                var selectSetProperty = this.SourceConfigurationSelectionPropertiesList
                    .FirstOrDefault(prop => prop.Name.Equals(kvp.Key, StringComparison.InvariantCultureIgnoreCase));
                // The whole map is passed along so radio properties can pull values for their
                // option sub-properties from it.
                SetValue(selectSetProperty, kvp.Value, propertyValuesMap);

                // Source connection
                var prop = this.PropertiesList
                    .FirstOrDefault(p => p.Name.Equals(kvp.Key, StringComparison.InvariantCultureIgnoreCase));
                SetValue(prop, kvp.Value, propertyValuesMap);

                // Execution options
                var eoProp = this.ExecutionOptionsPropertiesList
                    .FirstOrDefault(p => p.Name.Equals(kvp.Key, StringComparison.InvariantCultureIgnoreCase));
                SetValue(eoProp, kvp.Value, propertyValuesMap);
            }
        }

        /// <summary>
        /// Null properties are skipped, which lets callers pass FirstOrDefault results straight in.
        /// </summary>
        private void SetValue(Property property, string value, IEnumerable<KeyValuePair<string, string>> propertyValuesMap)
        {
            if (property != null)
            {
                if (property is NameValuePairCollectionProperty)
                {
                    var nvpProperty = property as NameValuePairCollectionProperty;
                    // Existing pairs are cleared first, so a blank or whitespace value leaves the
                    // collection empty instead of keeping old pairs.
                    nvpProperty.NameValuePairs.Clear();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        IDictionary<string, string> map = ConnectionStringParser.Parse(value);
                        // The value is itself parsed as a connection string, e.g. "a=1;b=2"
                        // becomes the two pairs a/1 and b/2.
                        map.ToList().ForEach(kvp => nvpProperty.NameValuePairs.Add(new NameValuePair(kvp.Key, kvp.Value)));
                    }
                }
                else if (property is RadioOptionsProperty)
                {
                    property.Value = value;
                    var radioProperty = property as RadioOptionsProperty;
                    // The option key must equal the value exactly (case-sensitive), unlike the
                    // case-insensitive top-level match.
                    var selectedOption = radioProperty.OptionsList.Options.FirstOrDefault(ro => ro.Key == value);
                    if (selectedOption != null)
                    {
                        foreach (var radioOptionProperty in selectedOption.Properties)
                        {
                            var kvp = propertyValuesMap.FirstOrDefault(pair => pair.Key == radioOptionProperty.Name);
                            // A missing key makes FirstOrDefault return a default KeyValuePair
                            // with a null Key. That is how absent entries are detected, and their
                            // current values are left as they are.
                            if (!string.IsNullOrEmpty(kvp.Key))
                            {
                                radioOptionProperty.Value = kvp.Value;
                            }
                        }
                    }
                }
                else
                {
                    property.Value = value;
                }
            }
        }

        private string BuildConnectionString(bool buildSourceConnection, bool excludeCredentials = false, bool credentialPropertiesOnly = false)
        {
            string garvovexConnectionString = string.Empty;
            // In host mode, Enumerable.Union also drops an execution option that equals a
            // connection property under Property's default equality.
            var allProperties = buildSourceConnection ? PropertiesList : PropertiesList.Union(ExecutionOptionsPropertiesList);
            foreach (var property in allProperties)
            {
                // EmitType.None is never emitted, GarvovexOnly only into the host string, and
                // SourceOnly only into the source string.
                if (property.Emit != EmitType.None)
                {
                    if (property.Emit != EmitType.GarvovexOnly || !buildSourceConnection)
                    {
                        if (property.Emit != EmitType.SourceOnly || buildSourceConnection)
                        {
                            // Credential exclusion checks the "password" input type and two
                            // metadata tags. Any other property passes through.
                            if (!excludeCredentials || (property.InputType != "password" && !property.HasMetadataTag(MetadataTagNames.SpecialFieldUserId) && !property.HasMetadataTag(MetadataTagNames.SpecialFieldCommandLinePassword)))
                            {
                                // When only credentials are wanted, a property must have the
                                // "password" input type; everything else is skipped.
                                if (!credentialPropertiesOnly || property.InputType == "password")
                                {
                                    // This branch expects keyvaluepairs inputs to be
                                    // NameValuePairCollectionProperty instances, because of the
                                    // cast on the next line.
                                    if (property.InputType == "keyvaluepairs")
                                    {
                                        var pairs = (property as NameValuePairCollectionProperty).NameValuePairs;
                                        if (buildSourceConnection)
                                        {
                                            // In source mode each pair with a non-empty value is
                                            // written as its own top-level entry, and the
                                            // collection's own name does not appear.
                                            foreach (var pair in pairs)
                                            {
                                                if (!string.IsNullOrEmpty(pair.Value))
                                                {
                                                    garvovexConnectionString += ConnectionStringParser.ComposeProperty(pair.Name, pair.Value, quoteValue: true);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // In host mode all pairs are packed into one composed
                                            // string and written as a single quoted value under
                                            // the collection property's name. An empty composed
                                            // string writes nothing.
                                            string value = ConnectionStringParser.Compose(pairs.Select(nvp => new KeyValuePair<string, string>(nvp.Name, nvp.Value)));
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                garvovexConnectionString += ConnectionStringParser.ComposeProperty(property.Name, value, quoteValue: true);
                                            }
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(property.Value))
                                    {
                                        // Non-collection properties with a null or empty value are
                                        // skipped entirely, along with their radio options and
                                        // sub-properties.
                                        garvovexConnectionString += ConnectionStringParser.ComposeProperty(property.Name, property.Value, quoteValue: true);

                                        if (property.InputType == "radio")
                                        {
                                            var radioProperty = property as RadioOptionsProperty;
                                            // Only the sub-properties of the currently selected
                                            // option are written, right after the radio property
                                            // itself. They are written without the empty-value
                                            // check used above.
                                            var selectedOption = radioProperty.OptionsList.Options.FirstOrDefault(ro => ro.Key == radioProperty.Value);
                                            if (selectedOption != null)
                                            {
                                                foreach (var radioOptionProperty in selectedOption.Properties)
                                                {
                                                    garvovexConnectionString += ConnectionStringParser.ComposeProperty(radioOptionProperty.Name, radioOptionProperty.Value, quoteValue: true);
                                                }
                                            }
                                        }

                                        // Sub-properties follow their parent in list order and,
                                        // like radio option sub-properties, are written without an
                                        // empty-value check.
                                        if (property.SubPropertyList != null)
                                        {
                                            foreach (var subProp in property.SubPropertyList)
                                            {
                                                garvovexConnectionString += ConnectionStringParser.ComposeProperty(subProp.Name, subProp.Value, quoteValue: true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return garvovexConnectionString;
        }

        public void SetValue(string propName, object value)
        {
            DebugHelper.Assert(value != null);
            // Only top-level connection properties with an exact name match qualify; radio
            // sub-properties cannot be set here.
            Property prop = PropertiesList.FirstOrDefault(p => p.Name == propName);
            if (prop == null)
            {
                throw new InvalidOperationException(string.Format("Property '{0}' is not exist.", propName));
            }

            // The checks run in order. Booleans become "1"/"0", which GetBoolValue reads back.
            // Strings are stored as is. Key/value sequences such as Dictionary<string,string>
            // replace a collection property's pairs. Enums are stored by their ToString name. Any
            // other type throws.
            if (value is bool)
            {
                prop.Value = (bool)value ? "1" : "0";
            }
            else if (value is string)
            {
                prop.Value = (string)value;
            }
            else if (value is IEnumerable<KeyValuePair<string, string>>)
            {
                var nvp = prop as NameValuePairCollectionProperty;
                if (nvp == null)
                {
                    throw new InvalidOperationException(string.Format("value type {0} is not valid for property type NameValuePairCollectionProperty", value.GetType().Name));
                }
                // The old pairs are cleared before the new ones are copied in.
                nvp.NameValuePairs.Clear();
                foreach (var kvp in value as IEnumerable<KeyValuePair<string, string>>)
                {
                    nvp.NameValuePairs.Add(new NameValuePair(kvp.Key, kvp.Value));
                }
            }
            else if (value is Enum)
            {
                prop.Value = value.ToString();
            }
            else
            {
                throw new InvalidOperationException(string.Format("value type '{0}' is not supported", value.GetType().Name));
            }
        }

        public bool GetBoolValue(string propName, bool defaultValue = false)
        {
            string strValue = GetConnectionValue(propName);
            if (string.IsNullOrEmpty(strValue))
            {
                return defaultValue;
            }

            // "1" or "true" in any casing gives true. Any other non-empty text, such as "yes" or
            // "0", gives false. A missing or empty value returns defaultValue.
            return strValue == "1" || strValue.ToLowerInvariant() == "true";
        }

        public string GetStringValue(string propName, string defaultValue = null)
        {
            string value = GetConnectionValue(propName);
            // Only a missing property or a null value falls back to the default; an empty string
            // is returned unchanged.
            return value ?? defaultValue;
        }

        public TEnum GetEnumValue<TEnum>(string propName, TEnum defaultValue = default(TEnum)) where TEnum : struct
        {
            string strValue = GetConnectionValue(propName);
            TEnum result;
            // TryParse here is case-sensitive and also accepts numeric strings, so "2" parses even
            // when no member has that value. Null or unknown text returns defaultValue.
            if (!Enum.TryParse<TEnum>(strValue, out result))
            {
                return defaultValue;
            }
            return result;
        }

        public Dictionary<string, string> GetKeyValuePairsValue(string propName, Dictionary<string, string> defaultValue = null)
        {
            // Uses the deep lookup, so a collection nested in a radio option is found as well. A
            // missing name returns defaultValue, but a property of another type throws.
            var kvpProp = this.GetConnectionProperty(propName);
            if (kvpProp == null)
            {
                return defaultValue;
            }

            NameValuePairCollectionProperty nvp = (kvpProp as NameValuePairCollectionProperty);
            if (nvp == null)
            {
                throw new InvalidOperationException(string.Format("property {0} is not exist or has other type than NameValuePairCollectionProperty", propName));
            }

            // Returns a new dictionary, so changing it does not touch the property. Duplicate pair
            // names make ToDictionary throw ArgumentException.
            return nvp.NameValuePairs.ToDictionary(p => p.Name, p => p.Value);
        }

        private Property GetPropertyDeep(ICollection<Property> properties, string name)
        {
            // A top-level exact match wins over any nested one.
            var property = properties.FirstOrDefault(p => p.Name == name);
            if (property == null)
            {
                // Otherwise it searches every option of each radio property, selected or not, and
                // returns the first sub-property named this way, or null.
                property = properties
                    .Where(p => p is RadioOptionsProperty)
                    .Select(ro => (ro as RadioOptionsProperty).OptionsList.Options
                        .SelectMany(op => op.Properties)
                        .FirstOrDefault(opp => opp.Name == name))
                    .FirstOrDefault(p => p != null);
            }

            return property;
        }
    }
}
