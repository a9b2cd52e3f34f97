/*
 * Wraps one field name so that it serializes as an object with a "name" member, the form used
 * inside field lists.
 */
using System.Runtime.Serialization;
using System;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class FieldNameAttr
    {
        public FieldNameAttr(string value)
        {
            Value = value;
        }

        [DataMember(Name = "name")]
        public string Value { get; set; }
    }
}
