namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// Selects which type fields are emitted for each source type.
    /// </summary>
    public enum EmitType
    {
        /// <summary>
        /// emit both the Garvovex Type and the QvdType fields for all source types.
        /// </summary>
        All,

        /// <summary>
        /// do not emit fields for any source type, Garvovex Type or QvdType.
        /// </summary>
        None,

        /// <summary>
        /// emit the Garvovex Type field only.
        /// </summary>
        GarvovexOnly,

        /// <summary>
        /// emit the QvdType field only.
        /// </summary>
        SourceOnly
    }
}
