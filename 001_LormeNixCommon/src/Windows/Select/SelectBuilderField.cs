using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Select
{
    /// <summary>
    /// Holds info about objects required to construct the Select query.
    /// </summary>
    public class SelectBuilderField
    {
        /// <summary>
        /// Name is kept separate from DisplayName, so the two may differ.
        /// </summary>
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public FieldInfo FieldMetadata { get; set; }
    }
}
