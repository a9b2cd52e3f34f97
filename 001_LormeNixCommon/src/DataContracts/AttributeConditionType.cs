/*
 * Lists the ways an attribute condition can be evaluated. Each member serializes as a data
 * contract under the string shown, so renaming a member keeps its serialized value.
 */
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public enum AttributeConditionType
    {
        [EnumMember(Value = "None")]
        None,

        [EnumMember(Value = "TrueWhenEquals")]
        TrueWhenEquals,

        [EnumMember(Value = "FalseWhenEquals")]
        FalseWhenEquals,

        [EnumMember(Value = "TrueWhenAny")]
        TrueWhenAny,

        [EnumMember(Value = "FalseWhenAny")]
        FalseWhenAny,

        [EnumMember(Value = "Custom")]
        Custom
    }
}
