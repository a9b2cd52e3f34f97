using System.Windows;

namespace LormeNix.Common.Windows
{
	public static class WindowExtensions
	{
		/// <summary>
		/// Shows the window modally over owner. The owner is set only when it is a window already
		/// shown, because WPF refuses any other owner; without one the window is shown unowned.
		/// </summary>
		public static bool? SafeShowDialog(this Window window, Window owner)
		{
			if (owner != null && owner.IsLoaded)
			{
				window.Owner = owner;
			}
			return window.ShowDialog();
		}
	}
}
