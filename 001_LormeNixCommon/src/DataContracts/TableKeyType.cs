/*
 * Tells whether a table key is single or compound; each value serializes under the string shown.
 */
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    [DataContract]
    public enum TableKeyType
    {
        [EnumMember(Value = "Single")]
        Single,
        [EnumMember(Value = "CompoundKey")]
        CompoundKey,
    }
}
