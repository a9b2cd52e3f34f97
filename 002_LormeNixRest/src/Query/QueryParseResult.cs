/*
 * Result of ParseQuery: the root table description plus the WITH CONNECTION overrides, which are
 * null without that clause.
 */
using LormeNix.Rest.Services;
using LormeNix.Rest.Parser;

namespace LormeNix.Rest.Query
{
    public class QueryParseResult
    {
        public RestTableMetadata RootTableMetadata { get; set; }

        public WithConnectionOverrideParameters WithConnectionOverrideParameters { get; set; }
    }
}
