using System;

using LormeNix.Common.Metadata;

namespace LormeNix.Common.Source
{
    /// <summary>
    /// Provides connection to the data source.
    /// </summary>
    public interface ISourceConnection : IDisposable
    {
        /// <summary>
        /// Connects to the data source.
        /// </summary>
        void Connect();

        /// <summary>
        /// Checks connectivity to the data source.
        /// </summary>
        /// <param name="message">Output test connection result string.</param>
        /// <param name="detailMessage">Output test connection detail message.</param>
        /// <returns>True if the connection was successful, otherwise false.</returns>
        bool TestConnect(out String message, out String detailMessage);

        /// <summary>
        /// Closes the connection to the data source.
        /// </summary>
        void Close();       

        /// <summary>
        /// Gets the low-level connector for working with the data source.
        /// </summary>
        object NativeConnection { get; }

        /// <summary>
        /// Gets the connection properties as a type of IConnectionProperties.
        /// </summary>
        IConnectionProperties ConnectionProperties { get; }

        /// <summary>
        /// Gets a value indicating whether the connection is open.
        /// </summary>
        bool IsConnected { get; }
    }

}
