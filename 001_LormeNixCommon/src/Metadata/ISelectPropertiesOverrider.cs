/*
 * Contract for adjusting a set of select properties using the current connection properties.
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
    public interface ISelectPropertiesOverrider
    {
        void Override(IEnumerable<Property> properties, IConnectionProperties connectionProperties);
    }
}
