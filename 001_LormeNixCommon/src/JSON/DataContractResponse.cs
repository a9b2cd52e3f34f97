/*
 * Base reply for JSON commands, serializing a success flag and an optional session id. Subclasses
 * add their own payload members.
 */
using System.Runtime.Serialization;

namespace LormeNix.Common.JSON
{
    [DataContract]
    public class DataContractResponse
    {
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        [DataMember(Name = "sessionId")]
        public string SessionId { get; set; }
    }
}
