using System.Collections.Generic;

using LormeNix.Common.DataContracts;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Retrieves data type information from data sources.
    /// </summary>
    public interface ISourceDataTypeMetadataService
    {
        /// <summary>
        /// Retrieves type information from the data source.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <returns>A collection of metadata information.</returns>
        IEnumerable<MetadataInfo> GetTypeMetadata(IConnectionProperties connectionProperties);
    }
}
