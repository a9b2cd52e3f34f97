/*
 * Leaves the given properties and connection properties unchanged; Override does nothing.
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Metadata
{
	public class DefaultSelectPropertiesOverrider : ISelectPropertiesOverrider
	{
		public void Override(IEnumerable<Property> properties, IConnectionProperties connectionProperties)
		{
		}
	}
}
