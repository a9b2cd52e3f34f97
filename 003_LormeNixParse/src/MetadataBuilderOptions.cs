using System.Collections.Generic;
using LormeNix.Common.Utilities;
using LormeNix.Parse.Data;

namespace LormeNix.Parse
{
    /// <summary>
    /// Defines a options for metadata builder(does not affect reader)
    /// </summary>
    public sealed class MetadataBuilderOptions
    {
        /// <summary>
        /// Defines a builder for unique field names returned by GetUniqueFieldName
        /// </summary>
        /// <param name="fields">Fields collection that need to be check before unique name is generated</param>
        public delegate string UniqueNameBuilder(IEnumerable<HierarchicalFieldMetadata> fields);

        /// <summary>
        /// Defines a builder for unique field names returned by GetUniqueFieldName
        /// </summary>
        /// <param name="targetField">Source field name</param>
        /// <param name="fields">Fields collection that need to be check before unique name is generated</param>
        public delegate string UniqueNameBuilder2(HierarchicalFieldMetadata targetField, IEnumerable<HierarchicalFieldMetadata> fields);

        private readonly UniqueNameBuilder _defaultJsonArrayItemFieldNameBuilder = (fields) => {
            return Unique.MakeUniqueName("@Value", fields, f => f.Name, "_val{}");
        };

        private readonly UniqueNameBuilder _defaultXmlContentFieldNameBuilder = (fields) => {
            return Unique.MakeUniqueName("@Content", fields, f => f.Name, "_f{}");
        };

        /// <summary>
        /// A function to generate unique field name for Json array items that does not have explicit name. 
        /// If not set in the options, a default function is used
        /// </summary>
        public UniqueNameBuilder JsonArrayItemFieldNameBuilder { get; set; }

        /// <summary>
        /// A function to generate unique field name for Xml  fields that reside with other attributes in the same element. 
        /// If not set in the options, a default function is used
        /// </summary>
        public UniqueNameBuilder XmlContentFieldNameBuilder { get; set; }

        /// <summary>
        /// Gets a unique value field name for a JSON field
        /// </summary>
        internal UniqueNameBuilder InternalJsonArrayItemFieldNameBuilder => JsonArrayItemFieldNameBuilder ?? _defaultJsonArrayItemFieldNameBuilder;

        /// <summary>
        /// Gets a unique value field name for a XML field
        /// </summary>
        internal UniqueNameBuilder InternalXmlContentFieldNameBuilder => XmlContentFieldNameBuilder ?? _defaultXmlContentFieldNameBuilder;
    }
}
