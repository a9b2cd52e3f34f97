using System;

namespace LormeNix.Common.Source
{
    /// <summary>
    /// Provides access to entire set of metadata including containers, owners, and tables.
    /// </summary>
    public interface IEmbeddedMetadata
    {
        /// <summary>
        /// Signals when metadata is ready for presentation.
        /// </summary>
        event EventHandler<MetadataReadCompleteEventArgs> OnMetadataReadComplete;        
    }
}
