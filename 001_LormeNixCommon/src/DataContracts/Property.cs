using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// KnownType entries let derived property kinds pass through this base type; new subclasses
    /// must be listed.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RadioOptionsProperty))]
    [KnownType(typeof(NameValuePairCollectionProperty))]
    public class Property
    {
        /// <summary>
        /// New properties default to being emitted everywhere, enabled and visible.
        /// </summary>
        public Property(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;

            Emit = EmitType.All;
            IsEnabled = true;
            IsVisible = true;
        }

        /// <summary>
        /// <para>
        /// Uniquely identifies this property in the current scope (e.g, Connection Editor or SELECT statement editor).
        /// </para>
        /// <value>
        /// Used when evaluating property changes and refreshing metadata descriptions.
        /// May hold the same value as <see cref="Property.Value" />.
        /// </value>
        /// </summary>
        [Localizable(false)]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// <para>
        /// Identifies the native connector property associated with the current property.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// In a connector that wraps an external native connector, for example, this would be the native connector name.
        /// </para>
        /// <para>
        /// The name value is recorded in generated SELECT statements (determined by the connector's source code) so that it can be identified by the underlying QvWindows.exe script engine.
        /// </para>
        /// </remarks>
        public string NativeName { get; set; }

        /// <summary>
        /// Metadata description summary of this property.
        /// </summary>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Metadata detailed description of this property.
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// The current value of this property set by the user (or default if unset).
        /// </summary>
        [DataMember(Name = "value")]
        public string Value { get; set; }

        /// <summary>
        /// Name identifying a group of properties as a unit.
        /// </summary>
        [DataMember(Name = "groupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// Identifies the type of input (edit control) used to change the property value.
        /// </summary>
        [DataMember(Name = "inputType")]
        public string InputType { get; set; }

        /// <summary>
        /// Identifies when this property should be included in the "With Connection" or SELECT statement args.
        /// </summary>
        [DataMember(Name = "emit")]
        public EmitType Emit { get; set; }

        /// <summary>
        /// <para>
        /// Identifies the names of this property so that it can be used for other purposes such as with Visual Styles and Credentials.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// "Encrypted" = treat the property value contents as sensitive; "mask" the value when being displayed in the UI.
        /// </para>
        /// <para>
        /// "FolderPath" = indicates the property value is a path to a folder (directory).
        /// </para>
        /// <para>
        /// "FilePath" = indicates the property value is a path to a file.
        /// </para>
        /// </remarks>
        [DataMember(Name = "metadataTag")]
        public string MetadataTag { get; internal set; }

        /// <summary>
        /// Custom style name referring to Styles.xaml.
        /// </summary>
        [DataMember(Name = "styleName")]
        public string StyleName { get; internal set; }

        /// <summary>
        /// <para>
        /// Index number indicating the order that property metadata is processed in.
        /// </para>
        /// </summary>
        /// <remarks>
        /// <para>
        /// Used when there are dependencies between properties (e.g., visibility).
        /// </para>
        /// </remarks>
        [DataMember(Name = "dependencyIndex")]
        public int DependencyIndex { get; set; }

        /// <summary>
        /// Used by some input types to enumerate the possible options, or other input options.
        /// </summary>
        [DataMember(Name = "inputOptions")]
        public OptionsList InputOptions { get; set; }

        /// <summary>
        /// List of dependencies that govern when this property is visible or enabled/disabled.
        /// </summary>
        [DataMember(Name = "attributeConditionList")]
        public List<AttributeConditionMetadata> AttributeConditionList { get; set; }

        /// <summary>
        /// List of commands that can be used on this property (package or execute).
        /// </summary>
        [DataMember(Name = "commands")]
        public List<CommandInfo> Commands { get; set; }

        /// <summary>
        /// Can be used to denote a child or nested property.
        /// </summary>
        [DataMember(Name = "subPropertyList")]
        public List<Property> SubPropertyList { get; set; }
      
        /// <summary>
        /// Indicates whether the property editing user interface element is visible.
        /// </summary>
        [DataMember(Name = "isVisible")]
        public bool IsVisible { get; set; }

        /// <summary>
        /// Indicates whether the property editing user interface element is enabled (not grayed out).
        /// </summary>
        [DataMember(Name = "isEnabled")]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Indicates whether the property editing user interface element is read-only (user cannot change the value).
        /// </summary>
        [DataMember(Name = "isReadonly")]
        public bool IsReadonly { get; set; }

        /// <summary>
        /// Required properties must have a value set by the user; otherwise they yield an error and the dialog/editor is not dismissed.
        /// </summary>
        [DataMember(Name = "isRequired")]
        public bool IsRequired { get; set; }

        /// <summary>
        /// Tags are parsed once and cached. Later changes to MetadataTag made from inside this
        /// assembly are not seen after the first call. "Encrypted,FilePath" gives two tags, and
        /// matching ignores case.
        /// </summary>
        public bool HasMetadataTag(string tagName)
        {
            if (metadataTagList == null)
            {
                // Supports properties with multiple tags
                metadataTagList = new List<string>();
                // An empty or whitespace tag string leaves an empty cache, so every lookup returns
                // false.
                if (!string.IsNullOrWhiteSpace(MetadataTag))
                {
                    metadataTagList.AddRange(MetadataTag.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries));
                }
            }

            return metadataTagList.Any(propertyTag => propertyTag.Equals(tagName, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Starts null and is filled by the first HasMetadataTag call; a clone starts with it null
        /// again.
        /// </summary>
        protected List<string> metadataTagList;

        /// <summary>
        /// Equality compares Name alone, so two properties with the same name but different values
        /// count as equal.
        /// </summary>
        public bool Equals(Property other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(other.Name, Name);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type check means a derived property never equals a plain Property through
            // this overload, even with the same name.
            if (obj.GetType() != typeof (Property))
            {
                return false;
            }
            return Equals((Property) obj);
        }

        /// <summary>
        /// Throws if Name is null; it must stay consistent with the name-based equality.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        /// <summary>
        /// Nested sub-properties are deep cloned, but condition lists, commands and input options
        /// are shared with the original.
        /// </summary>
        internal virtual Property Clone()
        {
            var clonedProperty = new Property(Name, DisplayName);
            SetFields(clonedProperty);
            return clonedProperty;
        }

        /// <summary>
        /// Derived types call this for the base fields; a new base property must be copied here or
        /// clones will lose it.
        /// </summary>
        protected void SetFields(Property copy)
        {
            copy.AttributeConditionList = AttributeConditionList;
            copy.Commands               = Commands;
            copy.DependencyIndex        = DependencyIndex;
            copy.Description            = this.Description;
            copy.Emit                   = this.Emit;
            copy.GroupName              = this.GroupName;
            copy.InputOptions           = this.InputOptions;
            copy.InputType              = this.InputType;
            copy.IsEnabled              = IsEnabled;
            copy.IsReadonly             = IsReadonly;
            copy.IsRequired             = IsRequired;
            copy.IsVisible              = IsVisible;
            copy.MetadataTag            = MetadataTag;
            copy.StyleName              = StyleName;
            // Each sub-property is cloned through its own override, so derived sub-property kinds
            // are kept.
            copy.SubPropertyList        = SubPropertyList != null ? new List<Property>(this.SubPropertyList.Select(p => p.Clone())) : null;
            copy.Value                  = Value;
            copy.NativeName             = NativeName;
        }

        public override string ToString()
        {
            return string.Format("{0}[Name: {1}]", GetType().Name, Name);
        }
    }
}
