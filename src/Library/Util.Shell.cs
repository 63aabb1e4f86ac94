using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using static Library.NativeMethods;

namespace Library
{
	public static partial class Util
	{
		/// <summary> 拡張子 ext（".pdf" など）を開くプログラムのパス、なければ null </summary>
		public static string AssociatedExecutable(string ext)
		{
			uint n = 0;
			// ASSOCSTR_EXECUTABLE
			if (AssocQueryString(0, 2, ext, "open", null, ref n) != 1 || n == 0) return null;	// S_FALSE は長さを返す
			var sb = new StringBuilder((int)n);
			if (AssocQueryString(0, 2, ext, "open", sb, ref n) != 0) return null;
			return sb.ToString();
		}

		/// <summary> マウス位置に path のシェル・コンテキストメニューを表示 </summary>
		public static bool ShowShellMenu(string path, IntPtr hwnd)
		{
			if (!File.Exists(path) && !Directory.Exists(path) || !NativeMethods.GetCursorPos(out NativeMethods.POINT pt)) return false;
			return ShellContextMenu.PopupMenu(path, hwnd, new System.Drawing.Point(pt.X, pt.Y)) != ShellContextMenu.EResult.Error;
		}

		/// <summary> ファイルを削除する。toRecycleBin ならごみ箱へ。confirm が true の時だけ確認する </summary>
		public static bool DeleteFile(string path, Window owner, bool toRecycleBin, bool? confirm)
		{
			var op = new SHFILEOPSTRUCT {
				hwnd = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle,
				wFunc = 3,		// FO_DELETE
				pFrom = path + "\0\0",
				// FOF_ALLOWUNDO 0x40, FOF_NOCONFIRMATION 0x10, FOF_SILENT 0x4
				fFlags = (ushort)((toRecycleBin ? 0x40 : 0) | (confirm == true ? 0 : 0x10 | 0x4)),
			};
			return SHFileOperation(ref op) == 0 && !File.Exists(path);
		}

		/// <summary> フォルダをエクスプローラーで開く </summary>
		public static bool bOpenFolder(string path)
		{
			if (!Directory.Exists(path)) return false;
			try {
				Process.Start("explorer.exe", "\"" + path + "\"");
				return true;
			} catch (Exception) { return false; }
		}

		/// <summary> ファイルを選択した状態でフォルダを開く（ファイルが無ければフォルダだけ） </summary>
		public static bool bOpenFolderSelect(string path)
		{
			if (!File.Exists(path) && !Directory.Exists(path)) return bOpenFolder(Path.GetDirectoryName(path));
			try {
				Process.Start("explorer.exe", "/select,\"" + path + "\"");
				return true;
			} catch (Exception) { return false; }
		}

		/// <summary> 署名者の名前、署名がなければ null </summary>
		public static string FileSignature(string path)
		{
			try {
				return new X509Certificate2(X509Certificate.CreateFromSignedFile(path)).GetNameInfo(X509NameType.SimpleName, false);
			} catch (Exception) { return null; }
		}

		/// <summary> ショートカット・ファイル（.lnk） </summary>
		public class ShortcutFile
		{
			public string Error, TargetPath;

			public static ShortcutFile Read(string path)
			{
				var sf = new ShortcutFile();
				try {
					Type t = Type.GetTypeFromProgID("WScript.Shell");
					object sh = Activator.CreateInstance(t);
					try {
						object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { path });
						sf.TargetPath = (string)lnk.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, lnk, null);
						Marshal.ReleaseComObject(lnk);
					} finally { Marshal.ReleaseComObject(sh); }
					if (string.IsNullOrEmpty(sf.TargetPath)) sf.Error = "ショートカットのリンク先がありません。";
				} catch (Exception e) {
					sf.Error = "ショートカットを読めません。" + (e.InnerException ?? e).Message;
				}
				return sf;
			}
		}
	}
}
