namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// Constants for various metadata property names.
    /// </summary>
    public class MetadataPropertyNames
    {
        #region Constants

        /// <summary>
        /// Defines a constant for the 'database' metadata property name.
        /// </summary>
        public const string Database = "database";

        /// <summary>
        /// Defines a constant for the 'owner' metadata property name.
        /// </summary>
        public const string Owner = "owner";

        /// <summary>
        /// Defines a constant for the 'table' metadata property name.
        /// </summary>
        public const string Table = "table";

        /// <summary>
        /// Defines a constant for the 'tableKey' metadata property name.
        /// </summary>
        public const string TableKey = "tableKey";

        /// <summary>
        /// Defines a constant for the 'tableQualifiers' metadata property name.
        /// </summary>
        public const string TableQualifiers = "tableQualifiers";

        /// <summary>
        /// Defines a constant for the 'tableLoadProperties' metadata property name.
        /// </summary>
        public const string TableLoadProperties = "tableLoadProperties";

        #endregion
    }
}
