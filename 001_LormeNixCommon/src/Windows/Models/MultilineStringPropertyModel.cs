/*
 * A property model for multiline string values; it passes everything to PropertyModel with no
 * sub-property models and a dependency index of zero.
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Models
{
	public class MultilineStringPropertyModel : PropertyModel
	{
		public MultilineStringPropertyModel(string name, string displayName, string description, string groupName, string styleName, List<AttributeConditionMetadata> attributeConditionMetadataList, string value = null)
			: base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, null, 0, value)
		{
		}
	}
}
