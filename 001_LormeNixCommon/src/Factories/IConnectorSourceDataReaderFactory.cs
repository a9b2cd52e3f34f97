using LormeNix.Common.Metadata;
using LormeNix.Common.Services;
using LormeNix.Common.Source;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Factories
{
    /// <summary>
    /// Creates readers for a query and supplies the default query shown when the select dialog
    /// opens.
    /// </summary>
    public interface IConnectorSourceDataReaderFactory
    {
        /// <summary>
        /// Create a Data Reader based on the requested query
        /// </summary>
        /// <param name="sourceConnection">Source Connection</param>
        /// <param name="sourceQueryDescriptor">Source Query requested</param>
        /// <returns>Data Reader</returns>
        IConnectorSourceDataReader Create(ISourceConnection sourceConnection,
            SourceQueryDescriptor sourceQueryDescriptor);

        /// <summary>
        /// Returns the default query for the source database for initial select dialog load.
        /// Typically would be table (select * from)
        /// </summary>
        /// <param name="tableInfo">Selected table or column</param>
        /// <param name="sourceInfoMetadata">Connector Metadata</param>
        /// <param name="parameters">parms</param>
        /// <returns>Source Query descriptor</returns>
        SourceQueryDescriptor GetDefaultQueryDescriptor(TableInfo tableInfo, SourceInfoMetadata sourceInfoMetadata, GetFieldMetadataParameters parameters);
    }
}
