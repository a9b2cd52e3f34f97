/*
 * String constants whose values repeat their own identifiers, grouped into four sets: offset, next
 * token, next URL and next page. A second class lists those four style names. Each group names its
 * fields and paths, and most are followed by a matching Is...Header name.
 */
namespace LormeNix.Rest.Pagination
{
    /// <summary>
    /// These are const fields, so callers in other assemblies compile the text into their own code;
    /// changing a value means rebuilding those callers too.
    /// </summary>
    public static class PaginationConstants
    {
        #region Properties
        /// <summary>
        /// Inside this class the simple name PaginationType binds to this constant, not to the
        /// PaginationType class below, so that class needs qualifying here.
        /// </summary>
        public const string PaginationType = "PaginationType";
        public const string OffsetStartField = "OffsetStartField";
        public const string OffsetStartFieldValue = "OffsetStartFieldValue";
        /// <summary>
        /// Every Is...Header name sits right after the field, count or path name it shares a prefix
        /// with; keep that pairing when adding entries.
        /// </summary>
        public const string IsOffsetStartFieldHeader = "IsOffsetStartFieldHeader";
        public const string OffsetCountFieldName = "OffsetCountFieldName";
        public const string OffsetCountValue = "OffsetCountValue";
        public const string IsOffsetCountFieldHeader = "IsOffsetCountFieldHeader";
        public const string OffsetTotalPath = "OffsetTotalPath";
        public const string IsOffsetTotalPathHeader = "IsOffsetTotalPathHeader";
        public const string OffsetDataPath = "OffsetDataPath";

        public const string NextTokenFieldName = "NextTokenFieldName";
        public const string IsNextTokenFieldNameHeader = "IsNextTokenFieldNameHeader";
        public const string NextTokenFieldPath = "NextTokenFieldPath";
        public const string IsNextTokenFieldPathHeader = "IsNextTokenFieldPathHeader";

        public const string NextUrlFieldPath = "NextUrlFieldPath";
        public const string IsNextUrlFieldPathHeader = "IsNextUrlFieldPathHeader";

        /// <summary>
        /// The next-page group mirrors the offset group: start field and value, size name and
        /// value, total path and data path.
        /// </summary>
        public const string NextPageField = "NextPageField";
        public const string NextPageFieldValue = "NextPageFieldValue";
        public const string IsNextPageFieldHeader = "IsNextPageFieldHeader";
        public const string NextPageSizeFieldName = "NextPageSizeFieldName";
        public const string NextPageSizeFieldValue = "NextPageSizeFieldValue";
        public const string IsNextPageSizeFieldHeader = "IsNextPageSizeFieldHeader";
        public const string NextPageTotalPath = "NextPageTotalPath";
        public const string IsNextPageTotalPathHeader = "IsNextPageTotalPathHeader";
        public const string NextPageDataPath = "NextPageDataPath";
        #endregion
    }

    public static class PaginationType
    {
        #region Static
        public const string Offset = "Offset";
        public const string NextToken = "NextToken";
        public const string NextUrl = "NextUrl";
        public const string NextPage = "NextPage";
        #endregion
    }
}
