using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LormeNix.Common.Windows.Connection
{
	/// <summary>
	/// Joins each password box of a window whose DataContext is an EncryptedPropertyModel to that
	/// model: the box shows the model's value, and typing writes the value back.
	/// </summary>
	public static class EncryptedPropertyBindingHelper
	{
		public static void BindEncryptedProperties(DependencyObject root)
		{
			foreach (var passwordBox in FindPasswordBoxes(root))
			{
				var model = passwordBox.DataContext as EncryptedPropertyModel;
				if (model == null)
					continue;
				// Removed first, because a later layout pass binds the same boxes again.
				passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
				if (passwordBox.Password != (model.Value ?? string.Empty))
					passwordBox.Password = model.Value ?? string.Empty;
				passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
			}
		}

		public static void UnBindEncryptedProperties(DependencyObject root)
		{
			foreach (var passwordBox in FindPasswordBoxes(root))
			{
				passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
			}
		}

		private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			var passwordBox = (PasswordBox)sender;
			var model = passwordBox.DataContext as EncryptedPropertyModel;
			if (model != null)
				model.Value = passwordBox.Password;
		}

		private static IEnumerable<PasswordBox> FindPasswordBoxes(DependencyObject parent)
		{
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (child is PasswordBox passwordBox)
					yield return passwordBox;
				foreach (var descendant in FindPasswordBoxes(child))
					yield return descendant;
			}
		}
	}
}
