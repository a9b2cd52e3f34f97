using System;
using System.Windows.Input;

namespace LormeNix.Common.Windows.Models
{
	/// <summary>
	/// A button of a property or of the select dialog; Command runs the handler with this model.
	/// ICommand lives in System.dll, so property models that hold these still load without WPF.
	/// </summary>
	public class CommandViewModel : ViewModelBase
	{
		public CommandViewModel(string id, string displayName, string description, Action<CommandViewModel> executeHandler, bool isEnabled, bool isVisible)
		{
			Id = id;
			DisplayName = displayName;
			Description = description;
			IsEnabled = isEnabled;
			IsVisible = isVisible;
			Command = new DynamicCommand(x => executeHandler(this), x => IsEnabled);
		}

		public string Id { get; private set; }

		public string DisplayName { get; private set; }

		public string Description { get; private set; }

		public bool IsEnabled { get; private set; }

		public bool IsVisible { get; private set; }

		public ICommand Command { get; private set; }
	}
}
