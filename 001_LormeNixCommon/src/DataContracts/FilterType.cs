/*
 * Names the kinds of filter; each serializes by data contract under its own member name.
 */
using System.Runtime.Serialization;
namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public enum FilterType
    {
        [EnumMember(Value = "None")]
        None,
        [EnumMember(Value = "Raw")]
        Raw,
        [EnumMember(Value = "Metadata")]
        Metadata
    }
}
