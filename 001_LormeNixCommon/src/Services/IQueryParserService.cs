using LormeNix.Common.Source;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Parses SQL query strings.
    /// </summary>
    public interface IQueryParserService
    {
        /// <summary>
        /// Parses the SQL query string.
        /// </summary>
        /// <param name="sourceConnection">ISourceConnection instance.</param>
        /// <param name="query">Query string.</param>
        /// <returns>Parsed SourceQueryDescriptor.</returns>
        SourceQueryDescriptor Parse(ISourceConnection sourceConnection, string query);
    }
}
