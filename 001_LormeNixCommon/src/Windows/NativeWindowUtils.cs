using System;
using System.Runtime.InteropServices;

namespace LormeNix.Common.Windows
{
	/// <summary>
	/// Disables the host's window while a dialog of the connector is shown over it, and gives it
	/// back input and focus afterwards.
	/// </summary>
	public static class NativeWindowUtils
	{
		[DllImport("user32.dll")]
		private static extern bool EnableWindow(IntPtr hWnd, bool enable);

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		public static void DisableWindow(IntPtr hWnd)
		{
			EnableWindow(hWnd, false);
		}

		/// <summary>
		/// Enables the window again and brings it to the front.
		/// </summary>
		public static void BringWindowToFront(IntPtr hWnd)
		{
			EnableWindow(hWnd, true);
			SetForegroundWindow(hWnd);
		}
	}
}
