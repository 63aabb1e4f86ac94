using System;
using System.Diagnostics;

namespace Library
{
	/// <summary> WPF の起動前でも出せる Win32 のメッセージボックス </summary>
	public static class MessageBox
	{
		public static int Show(string text) => NativeMethods.MessageBoxW(IntPtr.Zero, text, Process.GetCurrentProcess().ProcessName, 0 /* MB_OK */);
	}
}
