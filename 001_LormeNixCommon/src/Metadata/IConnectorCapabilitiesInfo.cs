/*
 * Contract that reports a connector's capabilities for given connection properties.
 */
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    public interface IConnectorCapabilitiesInfo
    {
        ConnectorCapabilities GetCapabilities(ConnectionProperties connectionProperties);
    }

}
