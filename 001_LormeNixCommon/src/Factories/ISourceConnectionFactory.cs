using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;
using LormeNix.Common.Source;

namespace LormeNix.Common.Factories
{
    /// <summary>
    /// One factory call yields one source connection built from the given properties.
    /// </summary>
    public interface ISourceConnectionFactory
    {
        /// <summary>
        /// Creates an ISourceConnection which encapsulates a connection
        /// to a source database.
        /// </summary>
        /// <param name="connectionProperties">Connection properties for source db</param>
        /// <returns>A Source Connection object</returns>
        ISourceConnection Create(IConnectionProperties connectionProperties);
    }
}
