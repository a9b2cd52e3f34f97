using System.Collections.Generic;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Retrieves table description information from data source.
    /// </summary>
    public interface ITableDescriptionsService
    {
        /// <summary>
        /// Retrieves table descriptions from the data source.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="parameters">GetTableMetadataParameters instance.</param>
        /// <returns>A dictionary of RawName-DescriptiveName pairs.</returns>
        Dictionary<string, string> GetTableDescriptions(IConnectionProperties connectionProperties, GetTableMetadataParameters parameters);
    }
}
