/*
 * Base metadata record with a description and a custom-property dictionary created in the
 * constructor. The KnownType attributes let FieldInfo and TableInfo instances be serialized where
 * a MetadataInfo is declared.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using LormeNix.Common.Services;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    [KnownType(typeof(FieldInfo))]
    [KnownType(typeof(TableInfo))]
    public class MetadataInfo
    {
        public MetadataInfo()
        {
            CustomProperties = new CustomParametersDictionary();
        }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "customProperties")]
        public CustomParametersDictionary CustomProperties { get; private set; }

        [Localizable(false)]
        public object GetCustomProperty(string name)
        {
            // A missing key returns null instead of throwing, so a missing key and a stored null
            // look the same to callers.
            if (!CustomProperties.ContainsKey(name))
            {
                return null;
            }
            return this.CustomProperties[name];
        }
    }
}
