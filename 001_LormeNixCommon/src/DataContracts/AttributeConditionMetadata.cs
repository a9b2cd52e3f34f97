using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// Wire names come from each DataMember Name, so renaming these properties leaves the
    /// serialized fields unchanged.
    /// </summary>
    [DataContract]
    public class AttributeConditionMetadata
    {
        [DataMember(Name = "attributeName")]
        public string AttributeName { get; set; }

        [DataMember(Name = "type")]
        public AttributeConditionType Type { get; set; }

        [DataMember(Name = "propertyName")]
        public string PropertyName { get; set; }

        [DataMember(Name = "propertyValue")]
        public string PropertyValue { get; set; }
    }
}
