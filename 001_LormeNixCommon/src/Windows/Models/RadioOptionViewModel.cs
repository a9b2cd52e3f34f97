/*
 * Wraps one radio option's key, labels and nested property models, with a checked flag that
 * bindings observe.
 */
using System.Collections.Generic;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Models
{
	public class RadioOptionViewModel : ViewModelBase
	{
		private bool isChecked;

		public RadioOptionViewModel(RadioOption radioOption, IEnumerable<PropertyModel> properties)
		{
			Key = radioOption.Key;
			DisplayName = radioOption.DisplayName;
			Description = radioOption.Description;
			// The properties are copied into a new list, and null gives an empty list.
			Properties = properties == null ? new List<PropertyModel>() : new List<PropertyModel>(properties);
		}

		public string Key { get; private set; }

		public string DisplayName { get; private set; }

		public string Description { get; private set; }

		public bool IsChecked
		{
			get
			{
				return isChecked;
			}

			set
			{
				// Raises the change even when the value is the same.
				isChecked = value;
				OnPropertyChanged("IsChecked");
			}
		}

		public List<PropertyModel> Properties { get; private set; }
	}
}
