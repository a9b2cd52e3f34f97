using LormeNix.Common.Metadata;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Services
{
    /// <summary>
    /// Retrieves table key information from data source.
    /// </summary>
    public interface ITableKeyInfoService
    {
        /// <summary>
        /// Retrieves table key info from the data source.
        /// </summary>
        /// <param name="connectionProperties">Connection properties.</param>
        /// <param name="tableName">Table name.</param>
        /// <param name="containerName">Schema name.</param>
        /// <param name="ownerName">Owner name.</param>
        /// <returns>TableKeyInfo instance.</returns>
        TableKeyInfo GetTableKeyInfo(IConnectionProperties connectionProperties, string tableName, string containerName, string ownerName);
    }
}
