/*
 * Wraps a single connection reference string so that it serializes as an object with a "reference"
 * member.
 */
using System.Runtime.Serialization;
using System;

namespace LormeNix.Common.DataContracts
{
    [Serializable]
    [DataContract]
    public class ConnectionRefAttr
    {
        public ConnectionRefAttr(string value)
        {
            Value = value;
        }

        [DataMember(Name = "reference")]
        public string Value { get; set; }
    }
}
