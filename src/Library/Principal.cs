using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using static Library.NativeMethods;

namespace Library
{
	/// <summary> 実行ユーザーの権限 </summary>
	public static class Principal
	{
		/// <summary> 管理者として（昇格して）実行中か </summary>
		public static bool IsAdministrator()
		{
			using WindowsIdentity id = WindowsIdentity.GetCurrent();
			return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary> このプロセスのトークンの昇格の種類。取得できなければ 0 </summary>
		public static TOKEN_ELEVATION_TYPE GetTokenElevationType()
		{
			using WindowsIdentity id = WindowsIdentity.GetCurrent();
			GetTokenInformation(id.Token, TokenElevationType, out TOKEN_ELEVATION_TYPE type, sizeof(int), out _);
			return type;
		}

		/// <summary> 昇格したプロセスから、デスクトップ（シェル）のユーザー権限でプログラムを起動する。失敗時は Win32 エラーが残る </summary>
		public static bool RunAsDesktopUser(string exe, string args)
		{
			IntPtr hOwn = IntPtr.Zero, hShellProc = IntPtr.Zero, hShellToken = IntPtr.Zero, hToken = IntPtr.Zero;
			try {
				// CreateProcessWithTokenW のための特権を有効にする
				if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES, out hOwn)) return false;
				TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
				if (!LookupPrivilegeValue(null, "SeIncreaseQuotaPrivilege", out tp.Luid)) return false;
				if (!AdjustTokenPrivileges(hOwn, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)) return false;

				// シェル（エクスプローラー）のトークンを複製して使う
				IntPtr hShell = GetShellWindow();
				if (hShell == IntPtr.Zero) return false;
				GetWindowThreadProcessId(hShell, out uint pid);
				hShellProc = OpenProcess(0x0400 /* PROCESS_QUERY_INFORMATION */, false, pid);
				if (hShellProc == IntPtr.Zero) return false;
				if (!OpenProcessToken(hShellProc, TOKEN_DUPLICATE, out hShellToken)) return false;
				if (!DuplicateTokenEx(hShellToken, TOKEN_QUERY | TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID,
						IntPtr.Zero, 2 /* SecurityImpersonation */, 1 /* TokenPrimary */, out hToken)) return false;

				STARTUPINFO si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
				if (!CreateProcessWithTokenW(hToken, 0, exe, new StringBuilder("\"" + exe + "\" " + args), 0, IntPtr.Zero,
						Path.GetDirectoryName(exe), ref si, out PROCESS_INFORMATION pi)) return false;
				CloseHandle(pi.hProcess);
				CloseHandle(pi.hThread);
				return true;
			} finally {
				foreach (IntPtr h in new[] { hToken, hShellToken, hShellProc, hOwn })
					if (h != IntPtr.Zero) CloseHandle(h);
			}
		}
	}
}
