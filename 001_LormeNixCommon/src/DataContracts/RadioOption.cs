/*
 * Describes one choice in a radio-button group: a key, display text, a description, and the
 * properties tied to that choice.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public class RadioOption
    {
        public RadioOption(string key, string displayName, string description)
        {
            Key = key;
            DisplayName = displayName;
            Description = description;
            // Properties starts empty and its setter is private, so callers add to this list
            // rather than replace it.
            Properties = new List<Property>();
        }

        [DataMember(Name = "key")]
        public string Key { get; private set; }
        
        [DataMember(Name = "displayName")]
        public string DisplayName { get; private set; }
        
        [DataMember(Name = "description")]
        public string Description { get; private set; }

        [DataMember(Name = "properties")]
        public List<Property> Properties { get; private set; }
    }
}
