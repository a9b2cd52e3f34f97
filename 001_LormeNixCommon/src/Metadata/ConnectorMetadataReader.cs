/*
 * Builds one ConnectorMetadata object from an XML connector description and from extra
 * source-configuration files found beside the running assembly. GetConnectorMetadata drives the
 * whole flow: it validates the main document against an embedded schema and builds the
 * connector-level fields. It then loads default type mappings and every SourceConfiguration, then
 * applies select settings, then merges the extra files and finally reads execution options. The
 * private helpers each turn one XML subtree (properties, options, conditions, commands, type
 * mappings) into data-contract objects and share no state. They are static and can be called in
 * any order, but GetConnectorMetadata depends on the order it uses.
 */
using LormeNix.Common.DataContracts;
using LormeNix.Common.Qvx;
using LormeNix.Common.Utilities;
using GarvovexView.Qvx.QvxLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// Static reader that turns connector metadata XML into a ConnectorMetadata instance; it keeps
    /// no instance state.
    /// </summary>
    class ConnectorMetadataReader
    {
        /// <summary>
        /// Relative path, so only direct Property children of the given node are read; nested
        /// properties are reached through the SubProperties and OptionProperties recursion instead.
        /// </summary>
        const string PropertiesXPath = @"./Property";

        /// <summary>
        /// Throws XmlException carrying every collected message when schema validation reports an
        /// error. Missing required elements in the validated document surface later as exceptions
        /// from the helpers. Failures in the extra files are traced and skipped instead.
        /// </summary>
        public static ConnectorMetadata GetConnectorMetadata(Stream metadataStream)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Rewinds before loading so a stream the caller has already read still parses from the
            // start; this needs a seekable stream.
            metadataStream.Position = 0;
            xmlDoc.Load(metadataStream);

            string validationMessages;

            // Warnings are collected into the messages too, but only errors make the document
            // invalid and stop the load here.
            bool isValid = ValidateXml(xmlDoc, out validationMessages);

            if (!isValid)
            {
                throw new XmlException(validationMessages);
            }

            // Selected relative to the document, so this is the root element and must be named
            // Metadata.
            XmlNode metadataNode = xmlDoc.SelectSingleNode("Metadata");

            ConnectorMetadata connectorMetadata = CreateFromCommonProperties(metadataNode.SelectSingleNode(@"ConnectorInfo"));

            XmlNode defaultConfigurationNode = metadataNode.SelectSingleNode(@"DefaultConfiguration");

            // Default type mappings come only from DefaultConfiguration; per-configuration
            // mappings are attached to each SourceConfiguration later.
            connectorMetadata.InitializeDefaultTypeMappings(GetTypeMappingMetadata(defaultConfigurationNode));

            // Source configurations must be in the dictionary before InitializeSelectMetadata
            // runs, because that step writes onto DefaultSourceConfiguration.
            LoadSourceConfigurations(connectorMetadata, metadataNode);

            InitializeSelectMetadata(connectorMetadata, metadataNode, defaultConfigurationNode);

            // Extra files are merged after the select metadata step, so the default-level select
            // attributes applied there are not reapplied to configurations added from these files.
            IEnumerable<string> externalConfigFilePaths = GetExternalConfigurations();

            foreach (string externalConfigFile in externalConfigFilePaths)
            {
                try
                {
                    XmlDocument extraSourceDoc = new XmlDocument();
                    // These files are not checked against the schema; any malformed content only
                    // shows up as an exception from the loading code.
                    extraSourceDoc.Load(externalConfigFile);
                    XmlNode extraMetadataNode = extraSourceDoc.SelectSingleNode(@"Metadata");
                    if (extraMetadataNode != null)
                    {
                        // Uses the same dictionary indexer as the main document, so a
                        // configuration here with an existing id replaces the earlier one.
                        LoadSourceConfigurations(connectorMetadata, extraMetadataNode);
                    }
                }
                catch (Exception e)
                {
                    // A failing file is logged and skipped; configurations it added before the
                    // exception stay in the dictionary.
                    System.Diagnostics.Trace.WriteLine($"Exception loading configuration file: {externalConfigFile}");
                    System.Diagnostics.Trace.WriteLine( e.Message);
                }
            }

            // Runs last and reads from DefaultConfiguration only, so the extra files cannot
            // contribute execution options.
            InitializeExecutionOptions(connectorMetadata, defaultConfigurationNode);

            return connectorMetadata;
        }

        private static IEnumerable<string> GetExternalConfigurations()
        {
            // Searches only the folder holding the executing assembly, not subfolders, and returns
            // full paths in the order the file system reports them.
            return new FileInfo(Assembly.GetExecutingAssembly().Location).Directory
                .GetFiles("*.qliksourceconfig", SearchOption.TopDirectoryOnly)
                .Select(fi => fi.FullName);
        }
        

        /// <summary>
        /// Builds a SourceConfiguration for each SourceConfiguration element and stores it under
        /// its id. A missing id attribute falls back to ConnectorMetadata.DefaultSetName. A second
        /// default in the same call throws ArgumentException.
        /// </summary>
        private static void LoadSourceConfigurations(ConnectorMetadata connectorMetadata, XmlNode metadataNode)
        {
            // The leading // makes the search start at the root of the owning document, so all
            // SourceConfiguration elements of that document are found wherever they sit.
            XmlNodeList sourceConfigurationNodes = metadataNode.SelectNodes("//SourceConfiguration");

            // Tracks duplicates only within this call; a default set in another file is not
            // counted here and simply overwrites through the indexer below.
            bool defaultConfigurationFound = false;

            if (sourceConfigurationNodes != null)
            {
                foreach (XmlNode sourceConfigurationNode in sourceConfigurationNodes)
                {
                    string id = ConnectorMetadata.DefaultSetName;
                    string displayName = XmlReaderUtils.GetAttributeString(sourceConfigurationNode, "displayName", string.Empty);

                    if (sourceConfigurationNode.Attributes != null)
                    {
                        XmlNode idNode = sourceConfigurationNode.Attributes.GetNamedItem("id");
                        // An explicit id equal to DefaultSetName counts as the default just like a
                        // missing one.
                        id = idNode != null ? idNode.InnerText : ConnectorMetadata.DefaultSetName;
                    }

                    if (id == ConnectorMetadata.DefaultSetName)
                    {
                        if (defaultConfigurationFound)
                        {
                            throw new ArgumentException("The default ConnectionPropertiesSet cannot be specified more than once");
                        }
                        defaultConfigurationFound = true;
                    }

                    // Passes the ConnectionPropertiesSet element straight to GetProperties, which
                    // dereferences it, so each SourceConfiguration needs one.
                    var connectionProperties = GetProperties(sourceConfigurationNode.SelectSingleNode("ConnectionPropertiesSet"));
                    var selectScriptCommand = CreateCommands(sourceConfigurationNode.SelectSingleNode(@"./SelectScriptCommands"));

                    XmlNode selectPropertiesSetNode = sourceConfigurationNode.SelectSingleNode(@"./SelectPropertiesSet");

                    // With no SelectPropertiesSet element the type stays None and the boolean and
                    // string attributes read below take their defaults.
                    SelectPrerequisiteType selectPrerequisiteType = GetSelectPrerequisiteType(
                        selectPropertiesSetNode, SelectPrerequisiteType.None);

                    bool allowSelectEdit = XmlReaderUtils.GetAttributeBool(selectPropertiesSetNode, "allowSelectEdit", false);
                    bool deferTableDescriptionLoad = XmlReaderUtils.GetAttributeBool(selectPropertiesSetNode, "deferTableDescriptionLoad", false);

                    var sourceConfiguration = new SourceConfiguration(id, displayName, selectPrerequisiteType,
                        allowSelectEdit, deferTableDescriptionLoad, connectionProperties)
                    {
                        DatabaseTitle = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "databaseTitle"),
                        DatabasePlaceholder = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "databasePlaceholder"),
                        OwnerTitle = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "ownerTitle"),
                        OwnerPlaceholder = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "ownerPlaceholder"),
                        SelectScriptCommands = selectScriptCommand
                    };

                    // custom select properties
                    sourceConfiguration.RequiredSelectProperties = GetSelectMetadataProperties(
                        selectPropertiesSetNode, selectPrerequisiteType);

                    // Stored before type mappings and custom metadata are filled in; those are
                    // then set on the same stored instance.
                    connectorMetadata.SourceConfigurationsDictionary[id] = sourceConfiguration;
                    var typemappingInfos = GetTypeMappingMetadata(sourceConfigurationNode);

                    // Keys each mapping by its source type name, so type mappings without a name
                    // attribute or sharing a name meet the TypeMapping collection's own rules for
                    // duplicates.
                    typemappingInfos.ForEach(tmi => { sourceConfiguration.TypeMapping.Add(tmi.SourceType.Name, tmi); });

                    // custom source config properties
                    sourceConfiguration.CustomMetadata = GetCustomMetadata(sourceConfigurationNode);
                }
            }
        }

        /// <summary>
        /// Loads the schema from the embedded resource and validates the whole document in place.
        /// It returns false only when at least one error-severity message arrived; messages of both
        /// error and warning severity are joined one per line.
        /// </summary>
        static bool ValidateXml(XmlDocument xmlDoc, out string validationMessages)
        {
            StringBuilder sbErrors = new StringBuilder();
            bool isValid = true;

            XmlSchema schema;
            using (Stream schemaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LormeNix.Common.ConnectionMetadata.xsd"))
            {
                // Schema read problems go to an empty handler, so they are not collected.
                schema = XmlSchema.Read(schemaStream, (sender, args) => { });
            }
            // The schema must be attached to the document before Validate, which checks against
            // the document's own schema set.
            xmlDoc.Schemas.Add(schema);

            // The callback closes over isValid and sbErrors, so both reflect every message
            // reported during this one call.
            xmlDoc.Validate((sender, args) =>
            {
                if (args.Severity == XmlSeverityType.Error)
                {
                    isValid = false;
                }

                sbErrors.AppendLine(args.Message);
            });

            validationMessages = sbErrors.ToString();

            return isValid;
        }

        /// <summary>
        /// Sets the connector-wide select prerequisite type, required select properties and
        /// source-selection properties from DefaultConfiguration and the root node. It also copies
        /// the default select titles, placeholders and flags onto the default source configuration
        /// when one exists.
        /// </summary>
        static void InitializeSelectMetadata(ConnectorMetadata connectorMetadata, XmlNode metadataNode, XmlNode defaultConfigurationNode)
        {
            // defaultConfigurationNode is dereferenced here, so a document without
            // DefaultConfiguration fails with a NullReferenceException.
            XmlNode selectPropertiesSetNode = defaultConfigurationNode.SelectSingleNode(@"./SelectPropertiesSet");

            SelectPrerequisiteType selectPrerequisiteType = GetSelectPrerequisiteType(
                selectPropertiesSetNode, SelectPrerequisiteType.None);

            bool allowSelectEdit = XmlReaderUtils.GetAttributeBool(selectPropertiesSetNode, "allowSelectEdit", false);
            bool deferTableDescriptionLoad = XmlReaderUtils.GetAttributeBool(selectPropertiesSetNode, "deferTableDescriptionLoad", false);

            var requiredSelectProperties = GetSelectMetadataProperties(
                 selectPropertiesSetNode, selectPrerequisiteType);

            var sourceConfigurationSelectionPropertiesNode = metadataNode.SelectSingleNode(@"./SourceConfigurationSelectionPropertiesSet");
            // Unlike ExecutionOptionsProperties, this stays null rather than an empty list when
            // the element is absent.
            var sourceConfigurationSelectionProperties = sourceConfigurationSelectionPropertiesNode != null ? GetProperties(sourceConfigurationSelectionPropertiesNode) : null;
            connectorMetadata.SourceConfigurationSelectionProperties = sourceConfigurationSelectionProperties;
            connectorMetadata.SelectPrerequisiteType = selectPrerequisiteType;
            connectorMetadata.RequiredSelectProperties = requiredSelectProperties;

            // These values overwrite whatever LoadSourceConfigurations set on the default
            // configuration from its own SelectPropertiesSet.
            if (connectorMetadata.DefaultSourceConfiguration != null)
            {
                connectorMetadata.DefaultSourceConfiguration.DatabaseTitle = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "databaseTitle");
                connectorMetadata.DefaultSourceConfiguration.DatabasePlaceholder = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "databasePlaceholder");
                connectorMetadata.DefaultSourceConfiguration.OwnerTitle = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "ownerTitle");
                connectorMetadata.DefaultSourceConfiguration.OwnerPlaceholder = XmlReaderUtils.GetAttributeString(selectPropertiesSetNode, "ownerPlaceholder");
                connectorMetadata.DefaultSourceConfiguration.AllowSelectEdit = allowSelectEdit;
                connectorMetadata.DefaultSourceConfiguration.DeferTableDescriptionLoad = deferTableDescriptionLoad;
            }
        }

        /// <summary>
        /// Guarantees ExecutionOptionsProperties is never null: an absent
        /// ExecutionOptionsPropertiesSet yields an empty list.
        /// </summary>
        static void InitializeExecutionOptions(ConnectorMetadata connectorMetadata, XmlNode xmlNode)
        {
            var executionOptionsNode = xmlNode.SelectSingleNode("./ExecutionOptionsPropertiesSet");
            if (executionOptionsNode == null)
            {
                connectorMetadata.ExecutionOptionsProperties = new List<Property>();
                return;
            }

            connectorMetadata.ExecutionOptionsProperties = GetProperties(executionOptionsNode);
        }

        /// <summary>
        /// ConnectorName, Title, TitleFragment, VersionTag and HelpUrl must all be present or
        /// reading InnerText throws; only ConnectorId has a fallback, the empty string.
        /// </summary>
        static ConnectorMetadata CreateFromCommonProperties(XmlNode xmlNode)
        {
            string connectorName = xmlNode.SelectSingleNode(@"./ConnectorName").InnerText;
            string connectorId = XmlReaderUtils.GetString(xmlNode, "ConnectorId", string.Empty);
            string title = xmlNode.SelectSingleNode(@"./Title").InnerText;
            string titleFragment = xmlNode.SelectSingleNode(@"./TitleFragment").InnerText;
            string versionTag = xmlNode.SelectSingleNode(@"./VersionTag").InnerText;
            string helpUrl = xmlNode.SelectSingleNode(@"./HelpUrl").InnerText;

            // Version and Revision come from VersionUtils at run time, not from the XML; only
            // VersionTag is read from the document.
            return new ConnectorMetadata
            {
                Name = connectorName,
                Id = connectorId,
                Title = title,
                TitleFragment = titleFragment,
                Version = VersionUtils.GetApplicationVersion(),
                VersionTag = versionTag,
                Revision = VersionUtils.GetRevision(),
                HelpUrl = helpUrl
            };
        }

        /// <summary>
        /// Returns defaultType when the node or its prerequisiteSelectionType attribute is missing.
        /// </summary>
        static SelectPrerequisiteType GetSelectPrerequisiteType(
            XmlNode selectMetadataNode, SelectPrerequisiteType defaultType = SelectPrerequisiteType.None)
        {
            SelectPrerequisiteType selectPrerequisiteType = defaultType;

            if (selectMetadataNode != null && selectMetadataNode.Attributes != null)
            {
                XmlNode prerequisiteSelectionTypeNode = selectMetadataNode.Attributes.GetNamedItem("prerequisiteSelectionType");

                if (prerequisiteSelectionTypeNode != null)
                {
                    // Enum.Parse is case-sensitive here and throws ArgumentException for a name
                    // that is not a SelectPrerequisiteType member.
                    selectPrerequisiteType =
                        (SelectPrerequisiteType)Enum.Parse(typeof(SelectPrerequisiteType), prerequisiteSelectionTypeNode.InnerText);
                }
            }

            return selectPrerequisiteType;
        }

        /// <summary>
        /// Custom reads Property children from the given node; every other type, None included,
        /// delegates to the generator, which is not given any node.
        /// </summary>
        static IList<Property> GetSelectMetadataProperties(
            XmlNode selectMetadataNode, SelectPrerequisiteType selectPrerequisiteType)
        {
            if (selectPrerequisiteType == SelectPrerequisiteType.Custom)
            {
                return GetProperties(selectMetadataNode);
            }

            return SelectMetadataPropertiesGenerator.CreateProperties(selectPrerequisiteType, null);
        }

        /// <summary>
        /// Reads every direct Property child of parentNode into a Property, recursing for
        /// SubProperties and option properties. Child elements and attributes not listed in the
        /// switches are ignored. Names must be unique within one call, so each nested list has its
        /// own namespace.
        /// </summary>
        static List<Property> GetProperties(XmlNode parentNode)
        {
            List<Property> propertyList = new List<Property>();
            // Kept next to the result list only for the uniqueness check below.
            List<string> propertyNameList = new List<string>();

            XmlNodeList propertyNodes = parentNode.SelectNodes(PropertiesXPath);

            foreach (XmlNode propertyNode in propertyNodes)
            {
                // Defaults used when an element is missing: an empty name, text input, emit All
                // and not required.
                string name = string.Empty;
                string nativeName = null;
                string displayName = string.Empty;
                string value = string.Empty;
                // Stays text when no InputType element exists, so CreateProperty builds a plain
                // Property.
                string inputType = "text";
                var description = string.Empty;
                var isRequired = false;
                var groupName = string.Empty;
                EmitType emitType = EmitType.All;
                var metadataTag = string.Empty;
                var styleName = string.Empty;
                object inputOptions = null;
                List<AttributeConditionMetadata> attributeConditionMetadataList = null;
                List<Property> subProperties = null;
                List<CommandInfo> commandInfos = null;

                foreach (XmlNode element in propertyNode.ChildNodes)
                {
                    switch (element.Name)
                    {
                        case "Name":
                            name = element.InnerText;
                            // Indexing Attributes assumes an element node; the nativeName
                            // attribute is optional and leaves nativeName null.
                            var nativeNameAttribute = element.Attributes["nativeName"];
                            if (nativeNameAttribute != null)
                                nativeName = nativeNameAttribute.Value;
                            break;
                        case "DisplayName":
                            displayName = element.InnerText;
                            break;
                        case "Value":
                            value = element.InnerText;
                            break;
                        case "InputType":
                            inputType = element.InnerText;
                            break;
                        case "InputOptions":
                            // InputOptions and RadioOptions both write inputOptions, so if both
                            // appear the later one in document order wins.
                            inputOptions = CreateOptionsList(element);
                            break;
                        case "RadioOptions":
                            inputOptions = CreateRadioOptionsList(element);
                            break;
                        case "Description":
                            description = element.InnerText;
                            break;
                        case "IsRequired":
                            // TryParse leaves isRequired false for anything that is not true or
                            // false, ignoring case; for example Yes gives false.
                            Boolean.TryParse(element.InnerText, out isRequired);
                            break;
                        case "GroupName":
                            groupName = element.InnerText;
                            break;
                        case "SubProperties":
                            // Recursion gives sub-properties their own name set, so a child may
                            // reuse a parent's name.
                            subProperties = GetProperties(element);
                            break;
                        case "Conditions":
                            attributeConditionMetadataList = CreateAttributeConditionMetadata(element);
                            break;
                        case "Commands":
                            commandInfos = CreateCommands(element);
                            break;
                    }
                }

                foreach (XmlNode attribute in propertyNode.Attributes)
                {
                    switch (attribute.Name)
                    {
                        case "emit":
                            // Throws for an emit value that does not name an EmitType member.
                            emitType = (EmitType)Enum.Parse(typeof(EmitType), attribute.InnerText);
                            break;
                        case "metadataTag":
                            metadataTag = attribute.InnerText;
                            break;
                        case "styleName":
                            styleName = attribute.InnerText;
                            break;
                    }
                }

                // Two properties with no Name element both get the empty name and so also collide
                // here.
                if (propertyNameList.Any(n => n == name))
                {
                    throw new InvalidConnectorMetadataException(
                        $"The PropertyName value {name} already exists. Property names must be unique within a ConnectionPropertySet.");
                }

                propertyNameList.Add(name);

                var prop = CreateProperty(name, displayName, value, description, groupName, inputType, emitType, metadataTag,
                    styleName, inputOptions, subProperties, attributeConditionMetadataList, commandInfos, isRequired);

                // Set after construction because CreateProperty has no parameter for it; it is
                // null unless the Name element carried a nativeName attribute.
                prop.NativeName = nativeName;

                propertyList.Add(prop);
            }

            return propertyList;
        }

        /// <summary>
        /// Chooses the concrete Property subclass from inputType. Only the plain Property receives
        /// sub-properties and IsRequired, and key-value pair properties take no Value. inputOptions
        /// is cast with as, so a list of the wrong kind becomes null.
        /// </summary>
        static Property CreateProperty(string name, string displayName, string value, string description, string groupName, string inputType, EmitType emitType, string metadataTag, string styleName, object inputOptions, List<Property> subProperties, List<AttributeConditionMetadata> attributeConditionMetadataList, List<CommandInfo> commandInfos, bool isRequired)
        {
            // The comparison is exact and case-sensitive; for example KeyValuePairs falls through
            // to a plain Property.
            if (inputType == "keyvaluepairs")
            {
                return new NameValuePairCollectionProperty(name, displayName)
                {
                    Description = description,
                    GroupName = groupName,
                    InputType = inputType,
                    Emit = emitType,
                    MetadataTag = metadataTag,
                    StyleName = styleName,
                    InputOptions = inputOptions as OptionsList,
                    AttributeConditionList = attributeConditionMetadataList,
                    Commands = commandInfos
                };
            }


            if (inputType == "radio")
            {
                // Radio options are handed to the constructor; if the property used InputOptions
                // instead of RadioOptions, the cast yields null.
                return new RadioOptionsProperty(name, displayName, inputOptions as RadioOptionsList)
                {
                    Value = value,
                    Description = description,
                    GroupName = groupName,
                    InputType = inputType,
                    Emit = emitType,
                    MetadataTag = metadataTag,
                    StyleName = styleName,
                    AttributeConditionList = attributeConditionMetadataList,
                    Commands = commandInfos
                };
            }

            return new Property(name, displayName)
            {
                Value = value,
                Description = description,
                GroupName = groupName,
                InputType = inputType,
                Emit = emitType,
                MetadataTag = metadataTag,
                StyleName = styleName,
                InputOptions = inputOptions as OptionsList,
                SubPropertyList = subProperties,
                AttributeConditionList = attributeConditionMetadataList,
                Commands = commandInfos,
                IsRequired = isRequired
            };
        }

        /// <summary>
        /// A property attribute names a collection property and leaves Items empty; without it,
        /// each child element becomes one NameValuePair.
        /// </summary>
        static OptionsList CreateOptionsList(XmlNode inputOptionsNode)
        {
            XmlNode collectionPropertyNameNode = inputOptionsNode.Attributes.GetNamedItem("property");
            string collectionPropertyName = collectionPropertyNameNode != null ? collectionPropertyNameNode.InnerText : string.Empty;

            var inputOptions = new OptionsList
            {
                CollectionProperty = collectionPropertyName
            };

            // Items are read only for inline options; a referenced collection property supplies
            // none here.
            if (string.IsNullOrEmpty(collectionPropertyName))
            {
                foreach (XmlNode option in inputOptionsNode.ChildNodes)
                {
                    // The element text becomes the first NameValuePair argument and the key
                    // attribute the second; a child without a key attribute makes GetNamedItem
                    // return null and this line throws.
                    inputOptions.Items.Add(new NameValuePair(option.InnerText, option.Attributes.GetNamedItem("key").InnerText));
                }
            }

            return inputOptions;
        }

        /// <summary>
        /// Builds one RadioOption per child element of the RadioOptions node, recursing into
        /// GetProperties for each option's OptionProperties.
        /// </summary>
        static RadioOptionsList CreateRadioOptionsList(XmlNode inputOptionsNode)
        {
            string key = null;
            string displayName = string.Empty;
            string description = string.Empty;
            List<Property> optionProperties = null;

            var radioOptionsList = new RadioOptionsList();

            foreach (XmlNode optionNode in inputOptionsNode.ChildNodes)
            {
                // Each option element supplies its key through an attribute. Its display name,
                // description and properties come from child elements; a missing one stays empty.
                key = XmlReaderUtils.GetAttributeString(optionNode, "key");
                // Reset on every pass so an option without a DisplayName, Description or
                // OptionProperties does not inherit the previous option's values.
                displayName = string.Empty;
                description = string.Empty;
                optionProperties = null;

                foreach (XmlNode optionChildNode in optionNode.ChildNodes)
                {
                    switch (optionChildNode.Name)
                    {
                        case "DisplayName":
                            displayName = optionChildNode.InnerText;
                            break;
                        case "Description":
                            description = optionChildNode.InnerText;
                            break;
                        case "OptionProperties":
                            optionProperties = GetProperties(optionChildNode);
                            break;
                    }
                }

                var radioOption = new RadioOption(key, displayName, description);

                // Options without OptionProperties keep whatever Properties list RadioOption
                // starts with.
                if (optionProperties != null)
                {
                    radioOption.Properties.AddRange(optionProperties);
                }

                radioOptionsList.Options.Add(radioOption);
            }

            return radioOptionsList;
        }


        /// <summary>
        /// Converts each AttributeCondition child into metadata naming the property to test, the
        /// value to compare and the attribute it affects. A node with no such children gives an
        /// empty list.
        /// </summary>
        static List<AttributeConditionMetadata> CreateAttributeConditionMetadata(XmlNode conditionsNode)
        {
            var attributeConditionMetadatas = new List<AttributeConditionMetadata>();

            XmlNodeList conditionNodes = conditionsNode.SelectNodes(@"./AttributeCondition");
            if (conditionNodes == null)
            {
                return attributeConditionMetadatas;
            }

            foreach (XmlNode conditionNode in conditionNodes)
            {
                var propertyName = XmlReaderUtils.GetString(conditionNode, "PropertyName");
                var propertyValue = XmlReaderUtils.GetString(conditionNode, "PropertyValue");
                // Read from the attribute attribute and camel-cased below, so Hidden is stored as
                // hidden.
                var attributeName = XmlReaderUtils.GetAttributeString(conditionNode, "attribute");
                var attributeConditionType =
                    XmlReaderUtils.GetEnumValue<AttributeConditionType>(conditionNode,
                        "type", AttributeConditionType.None, true);

                // A missing type attribute leaves the condition as AttributeConditionType.None.
                attributeConditionMetadatas.Add(new AttributeConditionMetadata
                {
                    AttributeName = ToCamelCaseName(attributeName),
                    Type = attributeConditionType,
                    PropertyName = propertyName,
                    PropertyValue = propertyValue
                });
            }

            return attributeConditionMetadatas;
        }

        /// <summary>
        /// Returns an empty list when the node, its TypeMappingSet or its TypeMapping children are
        /// absent, so callers can pass null.
        /// </summary>
        static List<TypeMappingInfo> GetTypeMappingMetadata(XmlNode xmlNode)
        {
            List<TypeMappingInfo> typeMappings = new List<TypeMappingInfo>();

            if (xmlNode == null)
            {
                return typeMappings;
            }


            XmlNode typeMappingSetNode = xmlNode.SelectSingleNode(@"./TypeMappingSet");
            if (typeMappingSetNode == null)
            {
                return typeMappings;
            }


            XmlNodeList typeMappingNodeList = typeMappingSetNode.SelectNodes("./TypeMapping");
            if (typeMappingNodeList == null)
            {
                return typeMappings;
            }


            foreach (XmlNode typeMappingNode in typeMappingNodeList)
            {
                XmlNode sourceTypeMetadataNode = typeMappingNode.SelectSingleNode(@"SourceType");
                string name = XmlReaderUtils.GetAttributeString(sourceTypeMetadataNode, "name");
                bool isBit = XmlReaderUtils.GetAttributeBool(sourceTypeMetadataNode, "isBit");
                // When the mapping gives no Length it stays at what GetInteger returns; only zero
                // triggers the width inference below.
                int length = XmlReaderUtils.GetInteger(sourceTypeMetadataNode, "Length");

                string format = XmlReaderUtils.GetString(sourceTypeMetadataNode, "Format");
                string minValue = XmlReaderUtils.GetString(sourceTypeMetadataNode, "MinValue");
                string maxValue = XmlReaderUtils.GetString(sourceTypeMetadataNode, "MaxValue");
                var customProperties = new List<NameValuePair>();
                XmlNodeList customPropertyNodes = sourceTypeMetadataNode.SelectNodes(@"CustomProperty");
                if (customPropertyNodes != null)
                {
                    foreach (XmlNode customPropertyNode in customPropertyNodes)
                    {
                        string propertyName = XmlReaderUtils.GetAttributeString(customPropertyNode, "name");
                        string propertyValue = XmlReaderUtils.GetStringValue(customPropertyNode);
                        customProperties.Add(new NameValuePair(propertyName, propertyValue));
                    }
                }

                SourceTypeMetadata sourceTypeMetadata = new SourceTypeMetadata(name, length, format, customProperties, minValue, maxValue)
                {
                    IsBit = isBit
                };

                XmlNode qvxFieldNode = typeMappingNode.SelectSingleNode(@"QvxField");
                string configurationName = XmlReaderUtils.GetAttributeString(qvxFieldNode, "type");
                QvxTargetTypeMetadata qvxTargetTypeMetadata = null;

                // A QvxField type attribute naming a known configuration uses that shared
                // configuration; otherwise the target type is built from the QvxField child
                // elements.
                if(!string.IsNullOrWhiteSpace(configurationName) 
                    && QvxTargetTypeConfigurations.ContainsConfiguration(configurationName))
                {
                    qvxTargetTypeMetadata = QvxTargetTypeConfigurations.GetConfiguration(configurationName);

                    // Fills a missing length from the integer width: Byte gives 1, Int16 2, Int32
                    // 4 and Int64 8. For example, a mapping with no Length that resolves to
                    // QvxTargetTypeConfigurations.Int32 ends with Length 4; other configurations
                    // keep 0.
                    if (sourceTypeMetadata.Length == 0)
                    {
                        // Compared with ==, so the match depends on GetConfiguration returning
                        // those same configuration values.
                        if (qvxTargetTypeMetadata == QvxTargetTypeConfigurations.Byte)
                        {
                            sourceTypeMetadata.Length = 1;
                        }
                        else if (qvxTargetTypeMetadata == QvxTargetTypeConfigurations.Int16)
                        {
                            sourceTypeMetadata.Length = 2;
                        }
                        else if (qvxTargetTypeMetadata == QvxTargetTypeConfigurations.Int32)
                        {
                            sourceTypeMetadata.Length = 4;
                        }
                        else if (qvxTargetTypeMetadata == QvxTargetTypeConfigurations.Int64)
                        { 
                            sourceTypeMetadata.Length = 8;
                        } 
                    }
                }
                else
                {
                    // Each missing child falls back to a default: QVX_TEXT, UNDEFINED and
                    // QVX_NULL_FLAG_SUPPRESS_DATA, with the last constructor argument fixed at 0.
                    QvxFieldType qvxFieldType =
                   XmlReaderUtils.GetEnumValue<QvxFieldType>(qvxFieldNode, "QvxFieldType", QvxFieldType.QVX_TEXT, false);
                    FieldAttrType qvxFieldAttributeType =
                        XmlReaderUtils.GetEnumValue<FieldAttrType>(qvxFieldNode, "QvxFieldAttributeType", FieldAttrType.UNDEFINED, false);
                    QvxNullRepresentation qvxNullRepresentation =
                        XmlReaderUtils.GetEnumValue<QvxNullRepresentation>(qvxFieldNode, "QvxNullRepresentation", QvxNullRepresentation.QVX_NULL_FLAG_SUPPRESS_DATA, false);

                    qvxTargetTypeMetadata = new QvxTargetTypeMetadata(
                        qvxFieldType,
                        qvxFieldAttributeType,
                        qvxNullRepresentation,
                        0);
                }

                // The configuration name is kept even when it was unknown and the custom target
                // type was built instead.
                typeMappings.Add(new TypeMappingInfo(sourceTypeMetadata, qvxTargetTypeMetadata)
                {
                    QvxTargetTypeConfigurationName = configurationName,
                });
            }

            return typeMappings;
        }

        /// <summary>
        /// Returns the text of the CustomMetadata child, or the empty string when the node or that
        /// child is absent.
        /// </summary>
        static string GetCustomMetadata(XmlNode xmlNode)
        {
            if (xmlNode == null)
            {
                return string.Empty;
            }

            XmlNode customMetadataNode = xmlNode.SelectSingleNode(@"./CustomMetadata");

            if (customMetadataNode == null)
            {
                return string.Empty;
            }



            // InnerText joins the text of all descendants, so any markup inside CustomMetadata is
            // dropped and only its text is kept.
            return customMetadataNode.InnerText;
        }

        /// <summary>
        /// Builds a CommandInfo per Command child from its Id, DisplayName and Description
        /// elements. A null node or no commands gives an empty list, never null.
        /// </summary>
        static List<CommandInfo> CreateCommands(XmlNode xmlNode)
        {
            var commandInfos = new List<CommandInfo>();

            if (xmlNode == null)
            {
                return commandInfos;
            }

            XmlNodeList commandNodes = xmlNode.SelectNodes(@"./Command");

            if (commandNodes == null)
            {
                return commandInfos;
            }

            foreach (XmlNode cmdNode in commandNodes)
            {
                var commandInfo = new CommandInfo(XmlReaderUtils.GetString(cmdNode, "Id"),
                                                  XmlReaderUtils.GetString(cmdNode, "DisplayName"),
                                                  XmlReaderUtils.GetString(cmdNode, "Description"));

                // The oauth and wait attributes set the behaviour flags, read with
                // GetAttributeBool's own default when absent.
                commandInfo.Behaviour.OAuth = XmlReaderUtils.GetAttributeBool(cmdNode, "oauth");
                commandInfo.Behaviour.Wait = XmlReaderUtils.GetAttributeBool(cmdNode, "wait");
                commandInfos.Add(commandInfo);
            }

            return commandInfos;
        }

        /// <summary>
        /// Lower-cases only the first character with the invariant culture and keeps the rest, so
        /// IsVisible becomes isVisible. Null, empty or whitespace-only input is returned unchanged.
        /// </summary>
        public static string ToCamelCaseName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            // The invariant culture keeps the result the same on every machine, whatever its
            // regional settings.
            return name[0].ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture) + name.Substring(1);
        }
    }
}
