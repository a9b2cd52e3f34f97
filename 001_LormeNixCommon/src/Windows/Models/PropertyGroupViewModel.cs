using System.Collections.Generic;

namespace LormeNix.Common.Windows.Models
{
	/// <summary>
	/// Connection properties shown together under one group name, in the order they were added.
	/// </summary>
	public class PropertyGroupViewModel
	{
		private readonly List<PropertyModel> properties = new List<PropertyModel>();

		public PropertyGroupViewModel(string groupName)
		{
			GroupName = groupName;
		}

		public string GroupName { get; private set; }

		public IEnumerable<PropertyModel> Properties
		{
			get { return properties; }
		}

		public void AddProperty(PropertyModel property)
		{
			properties.Add(property);
		}
	}

	/// <summary>
	/// A run of properties that have no group name.
	/// </summary>
	public class NonPropertyGroupModel : PropertyGroupViewModel
	{
		public NonPropertyGroupModel() : base(null)
		{
		}
	}
}
