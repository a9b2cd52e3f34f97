/*
 * Carries a string value for one named attribute of a named property. The factory uses it both for
 * general string attributes and for the "value" attribute.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class StringAttributePropertyUpdateInfo : PropertyUpdateInfo
    {
        public StringAttributePropertyUpdateInfo(string name, string attribute, string value) : base(name, attribute)
        {
            Value = value;
        }

        [DataMember(Name = "value")]
        public string Value { get; private set; }
    }
}
