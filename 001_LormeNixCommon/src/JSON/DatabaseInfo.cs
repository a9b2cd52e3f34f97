using System.Runtime.Serialization;

namespace LormeNix.Common.JSON
{
    /// <summary>
    /// A database answered to the client; IsDefault marks the one the connection names.
    /// </summary>
    [DataContract]
    public class DatabaseInfo
    {
        public DatabaseInfo(string name)
        {
            Name = name;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "isDefault")]
        public bool IsDefault { get; set; }
    }
}
