using System.Collections.Generic;
using LormeNix.Common.DataContracts;
using LormeNix.Common.Windows.Models;

namespace LormeNix.Common.Windows.Connection
{
	/// <summary>
	/// A secret text such as a password. The dialog shows it in a password box, which
	/// EncryptedPropertyBindingHelper keeps in step with Value, since a password box cannot be
	/// bound.
	/// </summary>
	public class EncryptedPropertyModel : PropertyModel
	{
		public EncryptedPropertyModel(string name, string displayName, string description, string groupName, string styleName, List<AttributeConditionMetadata> attributeConditionMetadataList, string value = null)
			: base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, null, 0, value)
		{
		}
	}
}
