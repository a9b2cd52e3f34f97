using System.ComponentModel;

namespace LormeNix.Common.Windows.Models
{
	/// <summary>
	/// Base of the view models and property models: raises PropertyChanged and lets an owner hook a
	/// handler that subclasses may pass on to nested models. It names no WPF type, so the property
	/// models load without WPF.
	/// </summary>
	public abstract class ViewModelBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public void RegisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
		{
			PropertyChanged += propertyChangeHandler;
			OnRegisterPropertyChange(propertyChangeHandler);
		}

		public void UnregisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
		{
			PropertyChanged -= propertyChangeHandler;
			OnUnregisterPropertyChange(propertyChangeHandler);
		}

		protected virtual void OnRegisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
		{
		}

		protected virtual void OnUnregisterPropertyChange(PropertyChangedEventHandler propertyChangeHandler)
		{
		}
	}
}
