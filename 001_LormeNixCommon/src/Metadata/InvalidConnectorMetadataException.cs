using System;

namespace LormeNix.Common.Metadata
{
    /// <summary>
    /// The exception that is thrown when incorrect parameters are passed to connector.
    /// </summary>
    /// <seealso cref="System.ApplicationException" />
    internal class InvalidConnectorMetadataException : ApplicationException
    {
        /// <summary>
        /// Internal, so only this assembly can throw it by type; outside code has to catch
        /// ApplicationException.
        /// </summary>
        public InvalidConnectorMetadataException(string message) : base(message)
        {
        }

    }
}
