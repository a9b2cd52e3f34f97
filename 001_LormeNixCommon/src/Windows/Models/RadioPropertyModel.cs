using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Models
{
	public class RadioPropertyModel : PropertyModel
	{
		private RadioOptionViewModel _selectedValue;

		public RadioPropertyModel(
			string name, 
			string displayName, 
			string description, 
			string groupName, 
			string styleName, 
			List<AttributeConditionMetadata> attributeConditionMetadataList,
			bool isStaticCollection,
			IEnumerable<RadioOption> options,
			int dependencyIndex = 0, 
			string value = null)
			: base(name, displayName, description, groupName, styleName, attributeConditionMetadataList, null, dependencyIndex, value)
		{
			// A null option list gives an empty collection, so Options is never null.
			Options = options == null 
				? new System.Collections.ObjectModel.ObservableCollection<RadioOptionViewModel>()
				: new System.Collections.ObjectModel.ObservableCollection<RadioOptionViewModel>(options.Select(option => CreateViewModel(option)));

			//Select option based on value
			if (!string.IsNullOrEmpty(value))
			{
				// Keys are compared ordinally and case-sensitively; when no key matches, nothing
				// is checked and Value keeps the passed string.
				SelectedValue = Options.FirstOrDefault(x => string.Equals(x.Key, value));
				if (SelectedValue != null)
				{
					SelectedValue.IsChecked = true;
				}
			}

			//Subscribe events
			Options.ToList().ForEach(radioOptionViewModel => radioOptionViewModel.PropertyChanged += RadioOptionViewModelOnPropertyChanged);
		}

		public IEnumerable<RadioOptionViewModel> Options { get; private set; }

		public RadioOptionViewModel SelectedValue
		{
			get
			{
				return _selectedValue;
			}

			set
			{
				if (!object.ReferenceEquals(_selectedValue, value))
				{
					_selectedValue = value;
					// Clearing the selection stores an empty string, not null, while
					// GetValueAsObject then returns null.
					Value = _selectedValue != null ? _selectedValue.Key : string.Empty;
					OnPropertyChanged("SelectedValue");
				}
			}
		}

		/// <summary>
		/// Gets the key of the selected option, or null when no option is selected.
		/// </summary>
		public override object GetValueAsObject()
		{
			if (SelectedValue == null)
			{
				return null;
			}

			return SelectedValue.Key;
		}

		private RadioOptionViewModel CreateViewModel(RadioOption radioOption)
		{
			DefaultPropertiesEditingAdapter adapter = new DefaultPropertiesEditingAdapter();

			// Each option's nested settings get their own editing models, built lazily when
			// Properties is first copied.
			IEnumerable<PropertyModel> properties = radioOption.Properties.Select(prop => adapter.GetEditingModel(prop, false));

			return new RadioOptionViewModel(radioOption, properties);
		}

		/// <summary>
		///	Invoked for each property of the RadioOptionViewModels when the PropertyChanged event is fired.
		///	If the IsChecked property is set, the SelectedValue should be updated.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="propertyChangedEventArgs">Property change arguments</param>
		private void RadioOptionViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			var radioOptionViewModel = sender as RadioOptionViewModel;
			// Unchecking is ignored; only the newly checked option moves the selection, so an old
			// option going false does not clear it.
			if (propertyChangedEventArgs.PropertyName == "IsChecked" && radioOptionViewModel != null && radioOptionViewModel.IsChecked)
			{
				SelectedValue = radioOptionViewModel;
			}
		}
	}
}
