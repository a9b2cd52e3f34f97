namespace LormeNix.Common.Windows.Select
{
    /// <summary>
    /// Ordering of fields for Auto Generate.
    /// </summary>
    public enum FieldOrder
    {
        /// <summary>
        /// Select in the original order of the columns.
        /// </summary>
        OriginalOrder,

        /// <summary>
        /// Order the field selection by Name.
        /// </summary>
        TextOrder
    }
}
