using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using static Library.NativeMethods;

namespace Library
{
	public static partial class Util
	{
		//━━━━━━━━━━━━━━━━━━━━━
		// ウインドウ

		public static uint GetWindowStyle(IntPtr hWnd) => (uint)GetWindowLong(hWnd, NativeMethods.GWL_STYLE);
		public static uint GetWindowExStyle(IntPtr hWnd) => (uint)GetWindowLong(hWnd, NativeMethods.GWL_EXSTYLE);

		/// <summary> 最前面ウインドウ（WS_EX_TOPMOST）か </summary>
		public static bool IsTopMost(Window win) => win.Topmost || (GetWindowExStyle(new WindowInteropHelper(win).Handle) & 0x8) != 0;

		/// <summary>
		/// 見えている枠の矩形。トップレベルは DWM の枠（見えない枠と影を除く）、子ウインドウはウインドウ矩形。hWndR はルートのウインドウ
		/// </summary>
		public static NativeMethods.RECT WindowRECT(IntPtr hWnd, out IntPtr hWndR, out string error)
		{
			error = null;
			hWndR = NativeMethods.GetAncestor(hWnd, NativeMethods.GA.ROOT);
			NativeMethods.RECT rc;
			if (hWndR == hWnd) {
				int hr = NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA.EXTENDED_FRAME_BOUNDS, out rc, NativeMethods.RECT.SizeOf);
				if (hr != 0) error = "DwmGetWindowAttribute(EXTENDED_FRAME_BOUNDS): " + sWin32Error(hr);
			} else if (!NativeMethods.GetWindowRect(hWnd, out rc)) error = "GetWindowRect(): " + sWin32Error();
			return rc;
		}

		/// <summary> ウインドウを前面にする。失敗すれば err に説明 </summary>
		public static bool ForegroundWin(IntPtr hWnd, out string err)
		{
			err = null;
			IntPtr hFore = NativeMethods.GetForegroundWindow();
			if (hFore == hWnd) return true;
			// 前面のスレッドに入力をつなぐと SetForegroundWindow が通る
			uint fore = GetWindowThreadProcessId(hFore, out _), me = GetCurrentThreadId();
			bool att = fore != 0 && fore != me && AttachThreadInput(me, fore, true);
			bool ok = SetForegroundWindow(hWnd);
			if (att) AttachThreadInput(me, fore, false);
			if (!ok) err = "SetForegroundWindow() failed.";
			return ok;
		}

		/// <summary> ウインドウのテキスト。戻り値は成功で 0、失敗は Win32 エラー </summary>
		public static int GetWinText(IntPtr hWnd, out string text)
		{
			text = null;
			NativeMethods.SetLastError(0);
			int n = GetWindowTextLength(hWnd);
			if (n == 0) {
				int er = Marshal.GetLastWin32Error();
				if (er == 0) text = "";
				return er;
			}
			var sb = new StringBuilder(n + 1);
			if (GetWindowText(hWnd, sb, sb.Capacity) == 0) {
				int er = Marshal.GetLastWin32Error();
				if (er != 0) return er;
			}
			text = sb.ToString();
			return 0;
		}

		/// <summary> ウインドウのあるモニターの DPI。戻り値は HRESULT </summary>
		public static int WindowDpi(IntPtr hWnd, NativeMethods.MDT_DPI type, out int dpiX, out int dpiY)
		{
			int hr;
			try {
				hr = GetDpiForMonitor(MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST), type, out uint x, out uint y);
				dpiX = (int)x; dpiY = (int)y;
			} catch (EntryPointNotFoundException e) {	// Windows 8 以前
				hr = e.HResult; dpiX = dpiY = 0;
			} catch (DllNotFoundException e) {
				hr = e.HResult; dpiX = dpiY = 0;
			}
			return hr;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// 矩形と位置

		/// <summary> 重なりがあるか </summary>
		public static bool bOverlapped(NativeMethods.RECT a, NativeMethods.RECT b)
			=> a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

		/// <summary> 中心間の距離 </summary>
		public static double RectDistance(Rect a, Rect b)
			=> Math.Sqrt(Math.Pow(a.Left + a.Width / 2 - b.Left - b.Width / 2, 2) + Math.Pow(a.Top + a.Height / 2 - b.Top - b.Height / 2, 2));

		/// <summary> loc にある size の矩形を area 内に収めた位置を result に。動かしたら true </summary>
		public static bool AdjustLocation(Point loc, Size size, Rect area, out Point result)
		{
			double x = Math.Max(area.Left, Math.Min(loc.X, area.Right - size.Width));
			double y = Math.Max(area.Top, Math.Min(loc.Y, area.Bottom - size.Height));
			result = new Point(x, y);
			return result != loc;
		}
		/// <summary> rc を work 内に収める（大きさは変えない）。動かしたら true </summary>
		public static bool bAdjustLocation(ref NativeMethods.RECT rc, NativeMethods.RECT work)
		{
			int w = rc.Width, h = rc.Height;
			int x = Math.Max(work.Left, Math.Min(rc.Left, work.Right - w));
			int y = Math.Max(work.Top, Math.Min(rc.Top, work.Bottom - h));
			if (x == rc.Left && y == rc.Top) return false;
			rc.Left = x; rc.Top = y;
			rc.Width = w; rc.Height = h;
			return true;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// マウス、リソース

		public enum EMouse { Left }
		/// <summary> x, y を左クリックする </summary>
		public static void MouseClick(EMouse button, int x, int y)
		{
			NativeMethods.SetCursorPos(x, y);
			mouse_event(0x2, 0, 0, 0, UIntPtr.Zero);
			mouse_event(0x4, 0, 0, 0, UIntPtr.Zero);
		}

		/// <summary> このプロセスの GDI [0] と USER [1] のオブジェクト数 </summary>
		public static bool GetGuiResourcesCount(ref uint[] counts)
		{
			IntPtr h = System.Diagnostics.Process.GetCurrentProcess().Handle;
			counts[0] = GetGuiResources(h, 0);
			counts[1] = GetGuiResources(h, 1);
			return counts[0] != 0 && counts[1] != 0;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// モニター

		/// <summary> モニターの情報。rc はピクセル、Rect は WPF 単位 </summary>
		public class MoniInfo
		{
			public NativeMethods.RECT rcMonitor, rcWork;
			public Rect RectMoni, RectWork;
			/// <summary> 有効 DPI / 96 </summary>
			public double DpiScale;
			/// <summary> インチ </summary>
			public double Width, Height, Diagonal;
			public NativeMethods.RECT Rc => rcMonitor;

			public static MoniInfo MoniInfoPoint(ref NativeMethods.POINT pt) => Make(MonitorFromPoint(pt, MONITOR_DEFAULTTONULL));
			public static MoniInfo MoniInfoWin(IntPtr hWnd) => Make(MonitorFromWindow(hWnd, MONITOR_DEFAULTTONEAREST));

			static MoniInfo Make(IntPtr hMon)
			{
				var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
				if (hMon == IntPtr.Zero || !GetMonitorInfo(hMon, ref mi)) return null;
				var m = new MoniInfo { rcMonitor = mi.rcMonitor, rcWork = mi.rcWork };
				IntPtr hdc = CreateDC(null, mi.szDevice, null, IntPtr.Zero);
				if (hdc != IntPtr.Zero) {
					m.Width = GetDeviceCaps(hdc, 4) / 25.4;		// HORZSIZE mm
					m.Height = GetDeviceCaps(hdc, 6) / 25.4;	// VERTSIZE mm
					m.Diagonal = Math.Sqrt(m.Width * m.Width + m.Height * m.Height);
					m.DpiScale = GetDeviceCaps(hdc, 88) / 96.0;	// LOGPIXELSX、Windows 8.1 未満
					DeleteDC(hdc);
				}
				try {
					if (GetDpiForMonitor(hMon, NativeMethods.MDT_DPI.EFFECTIVE, out uint dx, out _) == 0) m.DpiScale = dx / 96.0;
				} catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
				if (m.DpiScale <= 0) m.DpiScale = 1;
				m.RectMoni = ToRect(m.rcMonitor, m.DpiScale);
				m.RectWork = ToRect(m.rcWork, m.DpiScale);
				return m;
			}
			static Rect ToRect(NativeMethods.RECT r, double s) => new Rect(r.Left / s, r.Top / s, r.Width / s, r.Height / s);
		}

		/// <summary> デスクトップ（アイコンのあるシェルのウインドウ）とタスクバー </summary>
		public static class HDesktop
		{
			static IntPtr hWnd_;
			public static IntPtr hWnd {
				get {
					if (hWnd_ == IntPtr.Zero || !NativeMethods.IsWindow(hWnd_)) {
						// 壁紙によっては SHELLDLL_DefView は Progman でなく WorkerW の子
						IntPtr w = IntPtr.Zero;
						while ((w = FindWindowEx(IntPtr.Zero, w, "WorkerW", null)) != IntPtr.Zero)
							if (FindWindowEx(w, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero) break;
						hWnd_ = w != IntPtr.Zero ? w : GetShellWindow();
					}
					return hWnd_;
				}
			}
			/// <summary> true ならタスクバーのハンドルを持つ </summary>
			public static bool WithShell_TrayWnd { set { hShell_TrayWnd = value ? FindWindow("Shell_TrayWnd", null) : IntPtr.Zero; } }
			public static IntPtr hShell_TrayWnd { get; private set; }
		}

		/// <summary>
		/// WPF のウインドウ位置（DIP、見えない枠を含む）と見えている枠の実ピクセル矩形の変換。Init で拡大率と枠の幅を得る
		/// </summary>
		public static class WinRealLoc
		{
			static double ScaleX = 1, ScaleY = 1;
			static NativeMethods.RECT Frame;		// 見えない枠の幅

			/// <summary> 戻り値は HRESULT </summary>
			public static int Init(Window win, double scaleX, double scaleY)
			{
				ScaleX = scaleX; ScaleY = scaleY;
				IntPtr h = new WindowInteropHelper(win).Handle;
				if (!NativeMethods.GetWindowRect(h, out NativeMethods.RECT rw)) return Marshal.GetHRForLastWin32Error();
				int hr = NativeMethods.DwmGetWindowAttribute(h, NativeMethods.DWMWA.EXTENDED_FRAME_BOUNDS, out NativeMethods.RECT re, NativeMethods.RECT.SizeOf);
				if (hr != 0) return hr;
				Frame = new NativeMethods.RECT { Left = re.Left - rw.Left, Top = re.Top - rw.Top, Right = rw.Right - re.Right, Bottom = rw.Bottom - re.Bottom };
				return 0;
			}

			public static NativeMethods.RECT RealFromWin(Window win)
				=> RealFromWin(win.Left, win.Top, win.ActualWidth > 0 ? win.ActualWidth : win.Width, win.ActualHeight > 0 ? win.ActualHeight : win.Height);
			public static NativeMethods.RECT RealFromWin(double left, double top, double width, double height)
				=> new NativeMethods.RECT {
					Left = (int)Math.Round(left * ScaleX) + Frame.Left, Top = (int)Math.Round(top * ScaleY) + Frame.Top,
					Right = (int)Math.Round((left + width) * ScaleX) - Frame.Right, Bottom = (int)Math.Round((top + height) * ScaleY) - Frame.Bottom };
			/// <summary> (Left, Top, Width, Height) </summary>
			public static (double, double, double, double) WinFromReal(NativeMethods.RECT rc)
				=> ((rc.Left - Frame.Left) / ScaleX, (rc.Top - Frame.Top) / ScaleY,
					(rc.Width + Frame.Left + Frame.Right) / ScaleX, (rc.Height + Frame.Top + Frame.Bottom) / ScaleY);
		}
	}
}
