using System;
using System.Runtime.InteropServices;
using static Library.NativeMethods;

namespace Library
{
	/// <summary> ファイル・フォルダのシェル（エクスプローラー）のコンテキストメニュー </summary>
	public static class ShellContextMenu
	{
		public enum EResult { Cancel, Invoked, Error }

		/// <summary> 最後に Error を返したときの例外 </summary>
		public static Exception LastError;

		/// <summary> path のメニューをスクリーン座標 pos に出し、選ばれたコマンドを実行する </summary>
		public static EResult PopupMenu(string path, IntPtr hwnd, System.Drawing.Point pos)
		{
			IntPtr pidl = IntPtr.Zero, hMenu = IntPtr.Zero;
			try {
				Marshal.ThrowExceptionForHR(SHParseDisplayName(path, IntPtr.Zero, out pidl, 0, out _));
				Guid iid = typeof(IShellFolder).GUID;
				Marshal.ThrowExceptionForHR(SHBindToParent(pidl, ref iid, out object folder, out IntPtr child));
				iid = typeof(IContextMenu).GUID;
				((IShellFolder)folder).GetUIObjectOf(hwnd, 1, new[] { child }, ref iid, IntPtr.Zero, out object menu);
				IContextMenu cm = (IContextMenu)menu;

				hMenu = CreatePopupMenu();
				const int idFirst = 1;
				Marshal.ThrowExceptionForHR(cm.QueryContextMenu(hMenu, 0, idFirst, 0x7FFF, 0 /* CMF_NORMAL */));
				uint cmd = TrackPopupMenuEx(hMenu, 0x0100 /* TPM_RETURNCMD */, pos.X, pos.Y, hwnd, IntPtr.Zero);
				if (cmd == 0) return EResult.Cancel;

				CMINVOKECOMMANDINFO ici = new CMINVOKECOMMANDINFO {
					cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFO)), hwnd = hwnd,
					lpVerb = (IntPtr)(cmd - idFirst), nShow = 1 /* SW_SHOWNORMAL */
				};
				Marshal.ThrowExceptionForHR(cm.InvokeCommand(ref ici));
				return EResult.Invoked;
			} catch (Exception e) {
				LastError = e;
				return EResult.Error;
			} finally {
				if (hMenu != IntPtr.Zero) DestroyMenu(hMenu);
				if (pidl != IntPtr.Zero) Marshal.FreeCoTaskMem(pidl);
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		struct CMINVOKECOMMANDINFO
		{
			public int cbSize;
			public uint fMask;
			public IntPtr hwnd, lpVerb, lpParameters, lpDirectory;
			public int nShow;
			public uint dwHotKey;
			public IntPtr hIcon;
		}

		[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IShellFolder
		{
			void _VtblGap1_7();	// ParseDisplayName … GetAttributesOf
			void GetUIObjectOf(IntPtr hwndOwner, uint cidl, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] apidl, ref Guid riid, IntPtr rgfReserved,
				[MarshalAs(UnmanagedType.Interface)] out object ppv);
		}

		[ComImport, Guid("000214E4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		interface IContextMenu
		{
			[PreserveSig] int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, uint uFlags);
			[PreserveSig] int InvokeCommand(ref CMINVOKECOMMANDINFO pici);
		}
	}
}
