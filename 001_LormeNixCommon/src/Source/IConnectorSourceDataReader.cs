using LormeNix.Common.DataContracts;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LormeNix.Common.Source
{
    /// <summary>
    /// Reads data from data source and returns it to caller for further processing.
    /// </summary>
    public interface IConnectorSourceDataReader
    {
        /// <summary>
        /// Gets the connection to authenticate with and read data from the data source.
        /// </summary>
        ISourceConnection SourceConnection { get; }

        /// <summary>
        /// Read data from the data source and adds it to a BlockingCollection.
        /// </summary>
        /// <param name="sourceDataRows">The blocking collection to store data rows in.</param>
        void Read(BlockingCollection<Object[]> sourceDataRows);

        /// <summary>
        /// Gets the preview data from the data source.
        /// </summary>
        /// <param name="rowCount">Number of rows to preview.</param>
        /// <returns>Preview data</returns>
        IEnumerable<PreviewDataRow> PreviewData(Int32 rowCount);

        /// <summary>
        /// Gets the exception that occurred while reading from the data source.
        /// </summary>
        Exception ReadException { get; }

        /// <summary>
        /// Signals the asynchronous data reader to abort processing.
        /// </summary>
        void CancelAsync();
    }
}
