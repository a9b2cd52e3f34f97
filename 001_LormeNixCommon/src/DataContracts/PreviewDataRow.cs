using System.Runtime.Serialization;

namespace LormeNix.Common.DataContracts
{
    /// <summary>
    /// One row of preview data. The first row of a preview holds the column names.
    /// </summary>
    [DataContract]
    public class PreviewDataRow
    {
        [DataMember(Name = "qValues")]
        public string[] Values { get; set; }
    }
}
