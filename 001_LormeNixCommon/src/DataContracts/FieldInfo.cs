/*
 * Describes one field: its name, its table key, an optional native type and full name, a mutable
 * alias and key/generated flags. It also has the description and custom properties it inherits
 * from MetadataInfo. Name, NativeType and TableKey have private setters, so outside code sets them
 * only through the constructor.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// This object contains the format of the fields that contain the meta data for each field
    /// </summary>
    [Serializable]
    [DataContract]
    [DebuggerDisplay("{Name} ({Alias})")]
    public class FieldInfo : MetadataInfo
    {
        /// <summary>
        /// A null or empty fullName falls back to name, so FieldInfo("Id", "T1") gets FullName
        /// "Id".
        /// </summary>
        public FieldInfo(string name, string tableKey, string nativeType = null, string fullName = null)
            : base()
        {
            this.Name = name;
            this.NativeType = nativeType;
            this.FullName = string.IsNullOrEmpty(fullName) ? name : fullName;
            this.TableKey = tableKey;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "nativeType")]
        public string NativeType { get; private set; }

        [DataMember(Name = "fullName")]
        public string FullName { get; set; }

        [DataMember(Name = "tableKey")]
        public string TableKey { get; private set; }

        [DataMember(Name = "alias")]
        public string Alias { get; set; }

        [DataMember(Name = "isPrimaryKey")]
        public bool IsPrimaryKey { get; set; }

        [DataMember(Name = "isGenerated")]
        public bool IsGenerated { get; set; }

        [DataMember(Name = "isKey")]
        public bool IsKey { get; set; }
    }
}
