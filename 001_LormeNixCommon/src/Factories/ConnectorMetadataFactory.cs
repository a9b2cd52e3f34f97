/*
 * Builds a ConnectorMetadata from a stream by passing it straight to
 * ConnectorMetadataReader.GetConnectorMetadata.
 */
using System.IO;
using LormeNix.Common.Metadata;

namespace LormeNix.Common.Factories
{
    public class ConnectorMetadataFactory
    {
        public static ConnectorMetadata Create(Stream metadataStream)
        {
            return ConnectorMetadataReader.GetConnectorMetadata(metadataStream);
        }
    }
}
