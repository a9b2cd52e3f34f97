/*
 * Holds the name, labels, value, visibility and enabled state of one editable property, and
 * notifies bindings when these change. Setting Value runs the ApplyValueInSubclasses hook and then
 * raises the change event, while SetValueWithoutPropertyChange stores the text with neither.
 * Command execution goes through ExecuteCommandHandler to a handler set from outside, and change
 * registration is passed down to any sub-property models.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using LormeNix.Common.DataContracts;

namespace LormeNix.Common.Windows.Models
{
	[DebuggerDisplay("{Name} ({DisplayName}) - '{Value}'")]
	public abstract class PropertyModel : ViewModelBase
	{
		private string propertyValue;

		private bool isVisible;

		private bool isEnabled;

		/// <summary>
		/// Visible, enabled and label-visible start true, Commands starts empty, and both column
		/// share groups get fixed default names.
		/// </summary>
		protected PropertyModel(string name, string displayName, string description, string groupName, string styleName, List<AttributeConditionMetadata> attributeConditionMetadataList, List<PropertyModel> subPropertyModelList, int dependencyIndex = 0, string value = null)
		{
			Name = name;
			DisplayName = displayName;
			Description = description;
			GroupName = groupName;
			StyleName = styleName;
			AttributeConditions = attributeConditionMetadataList;
			SubPropertyModelList = subPropertyModelList;
			Commands = new List<CommandViewModel>();
			DependencyIndex = dependencyIndex;
			Value = value;
			isEnabled = true;
			isVisible = true;
			IsLabelVisible = true;
			NameColumnSharedSizeGroupName = "NameColumn";
			ValueColumnSharedSizeGroupName = "ValueColumn";
			// The wrapper adds this model as the first argument; while
			// ExecuteCommandHandlerDelegate is null, invoking it does nothing.
			ExecuteCommandHandler = delegate(CommandViewModel model)
			{
				ExecuteCommandHandlerDelegate?.Invoke(this, model);
			};
		}

		public string Name { get; private set; }

		public string DisplayName { get; private set; }

		public string Description { get; private set; }

		public int DependencyIndex { get; set; }

		public string Value
		{
			get
			{
				return propertyValue;
			}
			set
			{
				// string.Equals compares ordinally, so null and an empty string count as
				// different, and setting one over the other raises a change.
				if (!string.Equals(propertyValue, value))
				{
					propertyValue = value;
					// The hook runs before listeners hear of the change, so a subclass can update
					// its own state from the new text first.
					ApplyValueInSubclasses();
					OnPropertyChanged("Value");
				}
			}
		}

		public string GroupName { get; set; }

		public string StyleName { get; set; }

		public List<AttributeConditionMetadata> AttributeConditions { get; set; }

		public List<PropertyModel> SubPropertyModelList { get; set; }

		public List<CommandViewModel> Commands { get; set; }

		public bool IsLabelVisible { get; set; }

		public string NameColumnSharedSizeGroupName { get; set; }

		public string ValueColumnSharedSizeGroupName { get; set; }

		public bool IsVisible
		{
			get
			{
				return isVisible;
			}
			set
			{
				if (isVisible != value)
				{
					isVisible = value;
					OnPropertyChanged("IsVisible");
				}
			}
		}

		public bool IsEnabled
		{
			get
			{
				return isEnabled;
			}
			set
			{
				if (isEnabled != value)
				{
					isEnabled = value;
					OnPropertyChanged("IsEnabled");
				}
			}
		}

		public bool IsRequired { get; set; }

		public Action<CommandViewModel> ExecuteCommandHandler { get; private set; }

		public Action<PropertyModel, CommandViewModel> ExecuteCommandHandlerDelegate { get; set; }

		public void SetValueWithoutPropertyChange(string value)
		{
			propertyValue = value;
		}

		public virtual void ApplyValueInSubclasses()
		{
		}

		public virtual object GetValueAsObject()
		{
			return Value;
		}

		protected override void OnRegisterPropertyChange(System.ComponentModel.PropertyChangedEventHandler propertyChangeHandler)
		{
			// A null SubPropertyModelList is skipped; each sub-model gets the same handler, so one
			// listener hears changes from the whole tree.
			SubPropertyModelList?.ForEach(delegate(PropertyModel m)
			{
				m.RegisterPropertyChange(propertyChangeHandler);
			});
		}

		protected override void OnUnregisterPropertyChange(System.ComponentModel.PropertyChangedEventHandler propertyChangeHandler)
		{
			SubPropertyModelList?.ForEach(delegate(PropertyModel m)
			{
				m.UnregisterPropertyChange(propertyChangeHandler);
			});
		}
	}
}
