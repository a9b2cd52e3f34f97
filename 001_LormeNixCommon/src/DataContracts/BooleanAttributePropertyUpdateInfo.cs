/*
 * Carries a true/false value for one named attribute of a named property, as one of the kinds of
 * update a property-update list can hold.
 */
using System;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class BooleanAttributePropertyUpdateInfo : PropertyUpdateInfo
    {
        public BooleanAttributePropertyUpdateInfo(string name, string attribute, bool value) : base(name, attribute)
        {
            Value = value;
        }

        [DataMember(Name = "value")]
        public bool Value { get; set; }
    }
}
