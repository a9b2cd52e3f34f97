using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LormeNix.Common.Windows
{
	/// <summary>
	/// A low-level keyboard hook that lives while the object is not disposed. Every key press is
	/// reported through KeyIntercepted; a handler that sets IsProcessed swallows the key.
	/// </summary>
	public sealed class KeyboardHook : IDisposable
	{
		private const int WH_KEYBOARD_LL = 13;
		private const int WM_KEYDOWN = 0x0100;
		private const int WM_SYSKEYDOWN = 0x0104;

		private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

		public delegate void KeyboardHookEventHandler(KeyboardHookEventArgs e);

		public event KeyboardHookEventHandler KeyIntercepted;

		// Held in a field so the garbage collector keeps the callback while the hook is installed.
		private readonly LowLevelKeyboardProc hookProc;
		private IntPtr hookId;

		public KeyboardHook()
		{
			hookProc = HookCallback;
			using (var module = Process.GetCurrentProcess().MainModule)
			{
				hookId = SetWindowsHookEx(WH_KEYBOARD_LL, hookProc, GetModuleHandle(module.ModuleName), 0);
			}
		}

		public void Dispose()
		{
			if (hookId != IntPtr.Zero)
			{
				UnhookWindowsHookEx(hookId);
				hookId = IntPtr.Zero;
			}
		}

		private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
		{
			if (nCode >= 0 && (wParam == (IntPtr)WM_KEYDOWN || wParam == (IntPtr)WM_SYSKEYDOWN))
			{
				var args = new KeyboardHookEventArgs((Keys)Marshal.ReadInt32(lParam));
				KeyIntercepted?.Invoke(args);
				if (args.IsProcessed)
					return (IntPtr)1;
			}

			return CallNextHookEx(hookId, nCode, wParam, lParam);
		}

		public class KeyboardHookEventArgs : EventArgs
		{
			public KeyboardHookEventArgs(Keys keyCode)
			{
				KeyCode = keyCode;
			}

			public Keys KeyCode { get; private set; }

			public bool IsProcessed { get; set; }
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool UnhookWindowsHookEx(IntPtr hhk);

		[DllImport("user32.dll")]
		private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		private static extern IntPtr GetModuleHandle(string lpModuleName);
	}
}
