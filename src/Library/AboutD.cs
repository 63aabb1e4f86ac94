/*
 * Shows a reusable "About this app" dialog that combines fixed build, OS and CPU facts with live
 * process statistics such as start time, CPU usage, memory, I/O, handle counts and settings-file
 * details. Prepare should run early so the process handle, the suspend-free time baseline and a
 * one-shot CPU sample exist before the dialog is built. MakeFixed builds the unchanging text once.
 * PrepareAbout creates the MsgBoxB window on first use, and every show refreshes the values
 * through UpdateValue, optionally on a DispatcherTimer. All state is static, so one dialog
 * instance is shared, hidden rather than closed, and torn down only by ReleaseResource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Navigation;
using Screen = System.Windows.Forms.Screen;
using Cursors = System.Windows.Input.Cursors;
using System.Timers;
using Application = System.Windows.Application;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Threading;

namespace Library
{
	/// <summary> バージョンその他情報ダイアログ GUI </summary>
	internal class AboutD
	{
		/// <summary> サスペンドからの復帰回数 </summary>
		internal static int SuspendCount = 0;

		/// <summary> プロセス開始から一定時間経過した時点の時刻 </summary>
		internal static DateTime CpuTimeFirstDate;
        /// <summary> その時点の CPU 時間 </summary>
        internal static TimeSpan CpuTimeFirst = TimeSpan.Zero;

        internal static string? Title = null;
        internal static bool MenuMargin = true;
        internal static bool EscapeClose = true;
        internal static bool DevEnv = false;
        /// <summary>
        /// A negative value keeps the last period while periodic updating is off, so the menu
        /// toggle can switch it back on by negating it; the dialog starts with a 10 second period,
        /// switched off.
        /// </summary>
        private static TimeSpan Interval_ = TimeSpan.FromSeconds(-10);

        /// <summary> プロセス開始時刻から一定時間後に一度だけ発火 </summary>
        internal static System.Timers.Timer? Timer;

        /// <summary>
        /// Drives periodic refreshes while the dialog is visible; it is created in PrepareAbout, so
        /// code that uses it assumes About already exists.
        /// </summary>
        internal static DispatcherTimer? tmUpdate;
        /// <summary> 値の周期更新の間隔。0 以下なら周期更新しない </summary>
        internal static TimeSpan Interval
        {
            get => Interval_;
            set
            {
                // When About has not been built yet, only the value is stored; PrepareAbout
                // applies it later.
                if (value == Interval_) return;
                Interval_ = value;
                bool interval = value > TimeSpan.Zero;
                if (About == null) return;
                tmUpdate!.Stop();
                if (About.IsVisible && interval)
                {
                    tmUpdate.Interval = value;
                    tmUpdate.Start();
                }
                // Shows the manual update button only when periodic updating is off.
                UpdateButton = !interval;
            }
        }

        public AboutD() { }

        internal static MsgBoxB? About;

		private static System.Windows.Media.ImageSource? Icon_;
		internal static System.Windows.Media.ImageSource? Icon {
			get => Icon_;
			set {
				Icon_ = value;
				if (About != null) About.Icon = value;
			}
		}

		internal static bool HelpButton = false;
		/// <summary>
		/// F1 または Shift +「/」が押されたときに起動させる処理。
		/// </summary>
		internal static Action? OnHelp;

		private static Nullable<bool> UpdateButton_ = null;
		/// <summary>
		/// About が表示されていれば更新ボタンの表示・非表示が切り替わる。
		/// null なら Interval &lt;= TimeSpan.Zero。
		/// </summary>
		internal static Nullable<bool> UpdateButton {
			get => UpdateButton_;
			set {
				if (value == UpdateButton_) return;
				UpdateButton_ = value;
				if (About != null) {
					// A null value means "derive from Interval": the button is visible only when
					// Interval_ is zero or negative.
					btUpdate!.Visibility =
						value.HasValue ? (value.Value ? Visibility.Visible : Visibility.Collapsed) :
						(Interval_ <= TimeSpan.Zero ? Visibility.Visible : Visibility.Collapsed);
				}
			}
		}

		/// <summary> Property ShowMenu で表示・非表示にするコンテキストメニュー </summary>
		private static ContextMenu? cMenu;
		private static bool ShowMenu_ = true;
		internal static bool ShowMenu {
			get => ShowMenu_;
			set {
				ShowMenu_ = value;
				if (About == null) return;
				// The menu is built on first enable; afterwards it is only attached or detached.
				if (ShowMenu_ && cMenu == null) PrepareContextMenu();
				else About.ContextMenu = ShowMenu_ ? cMenu : null;
			}
		}
		/// <summary>
		/// When true, multi-file settings submenus use 1, 2, 3 ... as access keys instead of each
		/// file name's first letter.
		/// </summary>
		internal static bool AccKeyNumber = false;

		/// <summary>
		/// コンテキストメニューの説明書項目の見出し。null の時は「説明書を開く (_H)」。
		/// </summary>
		internal static string? HelpText = null;

		internal static string? LatestInfoUrl = null;

		/// <summary> メインメッセージの中の各行 </summary>
		private static string? partFixed = null;
		/// <summary> 設定ファイル情報の固定部分 </summary>
		private static string? partFixedStgs = null;

		/// <summary> このあとの更新パートで利用するプロセス情報（このプロセスの分） </summary>
		private static Process? thisProcess = null;
		/// <summary>
		/// True when this class obtained the Process itself and therefore must dispose it in
		/// ReleaseResource.
		/// </summary>
		private static bool thisProcessRelease;

		/// <summary>
		/// Unbiased interrupt time, in 100 ns units, estimated for the moment the process started;
		/// subtracting it from a later reading gives running time without suspended periods.
		/// </summary>
		private static ulong ubitStart;

		/// <summary>
		/// Lets AboutClosing allow a real close; without it, closing only hides the window.
		/// </summary>
		private static bool closeReq = false;

		/// <summary> 最後に値を更新した時刻 </summary>
		private static DateTime aboutDate;

		/// <summary> UpdateValueBody で利用 </summary>
		private static int coreCount;

		/// <summary>
		/// Callback that receives the newly created dialog so callers can customize it further.
		/// </summary>
		internal delegate void MBDlgOnNewMBox(MsgBoxB mb);
		internal static MBDlgOnNewMBox? OnNewMBox = null;

		//--------

		private static Button? btUpdate;
		private static Button? btClose;

		/// <summary> 値更新中の再入防止 </summary>
		private static bool busy = false;

		/// <summary> バージョンの日時。null は実行ファイルのタイムスタンプを利用。 </summary>
		private static DateTime? VersionDate = null;

		/// <summary> 設定ファイル </summary>
		internal class CStgsFile
		{
			internal string? Name;
			/// <summary> 設定ファイルを読み込んでいる場合は true </summary>
			internal bool Read;
		}
		internal class CStgs
		{
			internal string? Directory;
			internal CStgsFile[]? Files;
			internal bool Fixed;
		}
		/// <summary>
		/// Settings-file description shown in the dialog and used by the settings menu; null hides
		/// all of it.
		/// </summary>
		internal static CStgs? Stgs;
		private static bool IsStgs {
			get => Stgs != null && Stgs.Files != null && Stgs.Files.Length != 0;
		}
		
		const string csDate = "yyyy/MM/dd H:mm:ss";
		const string IntervalPrefix = "更新周期(秒)：";

		/// <summary>
		/// Creation parameters kept for the dialog's lifetime; it is built once in PrepareAbout.
		/// </summary>
		private static MsgBoxB.MBData? MBData;

		/// <summary> CPU 時間追加測定 </summary>
		internal static class CCpuTime
		{
			/// <summary>
			/// While On, each refresh also shows CPU time and average usage measured from
			/// DateStart.
			/// </summary>
			internal static bool On;
			internal static bool ShowMenu = true;
			internal static DateTime DateStart;
			internal static TimeSpan CpuTimeStart = TimeSpan.Zero;
			internal static TimeSpan CpuTime;
			internal static TimeSpan UserTime;
			internal static bool ShowExceptOverHead = true;
			/// <summary>
			/// Total ticks of CPU time spent by UpdateValue itself since Start, subtracted to show
			/// usage without the dialog's own cost.
			/// </summary>
			internal static long OverHeadSum;
			internal static int OverHeadCount;
			internal const int NumShowOverHeadsDefault = 8;
			/// <summary>
			/// Number of recent overhead samples to show; a negative value hides them but keeps the
			/// magnitude for toggling back.
			/// </summary>
			internal static int NumShowOverHeads = NumShowOverHeadsDefault;
			internal static List<long> OverHeads = new ();

			/// <summary>
			/// Resets the measurement base to now and clears the overhead totals, so a restart
			/// never mixes samples from an earlier run; it needs thisProcess to be set.
			/// </summary>
			internal static void Start()
			{
				On = true;
				DateStart = DateTime.Now;
				CpuTimeStart = thisProcess!.TotalProcessorTime;
				OverHeadSum = 0;
				OverHeadCount = 0;
				OverHeads.Clear();
			}

			/// <summary> 値更新に要した CPU 時間を加算 </summary>
			internal static void OverHeadProc()
			{
				// CpuTime was sampled just before the refresh body ran, so this difference is the
				// CPU time the refresh consumed.
				long oh = (thisProcess!.TotalProcessorTime - CpuTime).Ticks;
				OverHeadSum += oh;
				OverHeadCount++;
				if (NumShowOverHeads > 0) {
					OverHeads.Add(oh);
					int over = OverHeads.Count - NumShowOverHeads;
					// Trims from the front so only the newest NumShowOverHeads samples remain,
					// e.g. 9 samples with a limit of 8 drops the oldest one.
					if (over > 0) OverHeads.RemoveRange(0, over);
				}
			}
		}

		/// <summary>
		/// The timer stops for both hide and real close; unless ReleaseResource set closeReq, the
		/// close is cancelled and the window is only hidden, so its state survives for the next
		/// Show.
		/// </summary>
		private static void AboutClosing(object? sender, System.ComponentModel.CancelEventArgs e)
		{
			tmUpdate!.Stop();
			if (closeReq) return;
			e.Cancel = true;
			About!.Hide();
		}

		/// <summary> プロセス情報の準備。プロセス開始時刻から exceptTime 秒後の CPU 時間を記録する。 </summary>
		internal static void Prepare(Process? thisProc, DateTime? verDate, double exceptTime)
		{
			if (verDate != null) VersionDate = verDate.Value;
			thisProcessRelease = thisProc == null;
			// When the caller passes a Process, the caller keeps ownership and it is not disposed
			// here.
			thisProcess = thisProcessRelease ? Process.GetCurrentProcess() : thisProc;
			ulong ubit;
			NativeMethods.QueryUnbiasedInterruptTime(out ubit);
			// Dividing the elapsed seconds by 1e-7 seconds per tick gives 100 ns units;
			// subtracting them back-dates the current unbiased time to the process start.
			ubitStart = ubit - (ulong)((DateTime.Now - thisProcess!.StartTime).TotalSeconds * 1e7);
			int msec;
			{
				int c = 1;
				while (true) {
					// Finds the first multiple of exceptTime after start that is still ahead. With
					// exceptTime 10 and a process started 25 s ago, c=1 gives -15 s, c=2 gives -5
					// s, and c=3 gives +5 s, so the timer waits 5000 ms.
					msec = (int)(thisProcess.StartTime.AddSeconds((exceptTime) * c) - DateTime.Now).TotalMilliseconds;
					if (msec > 0) break;
					c++;
				}
				Timer = new System.Timers.Timer { Interval = msec, AutoReset = false };
				// Fires once (AutoReset is false), records the CPU time used so far as the
				// baseline for the "since" figure, and then disposes the timer.
				Timer.Elapsed += (o, e) => {
					CpuTimeFirstDate = DateTime.Now;
					CpuTimeFirst = thisProcess!.TotalProcessorTime;
					ReleaseTimer();
				};
				Timer.Start();
			}
		}
		/// <summary>
		/// Stops the pending first CPU sample if it has not fired yet; CpuTimeFirst then stays zero
		/// and the "since" figure is not shown.
		/// </summary>
		internal static void CancelExceptFirstIf() => ReleaseTimer();

		/// <summary> 設定ファイル（幾つでも）と読み込むかどうか。そのファイルの最終更新日時と大きさを情報出力する。 </summary>
		internal static void SetSettings(string dir, CStgsFile[] files, bool fix) {
			Stgs = new CStgs { Directory = dir, Files = files, Fixed = fix };
		}
		/// <summary>
		/// Convenience form for one settings file: splits the path into directory and file name.
		/// </summary>
		internal static void SetSettings(string path, bool read, bool fix) {
			CStgsFile[] files =  new CStgsFile[] { new CStgsFile { Name = Path.GetFileName(path), Read = read} };
			Stgs = new CStgs { Directory = Path.GetDirectoryName(path), Files = files, Fixed = fix };
		}
		/// <summary>
		/// Builds one line per settings file. Read files show their last write time and size in KB
		/// (2560 bytes gives "2.5 KB"); unread files and missing files get a fixed note instead,
		/// and a file-system error replaces the note with its message.
		/// </summary>
		private static string? StgsStr()
		{
			if (Stgs == null || Stgs.Files == null) return null;
			string s = "Settings: " + Stgs.Directory + "\\";
			foreach(CStgsFile cf in Stgs.Files) {
				string read;
				string path = Path.Combine(Stgs.Directory!, cf.Name!);
				try {
					FileInfo fi = new FileInfo(path);
					if (fi.Exists) {
						if (cf.Read) {
							float len = fi.Length / 1024f;
							read = $": last write {fi.LastWriteTime.ToString(csDate)}, size {len:#,0.##} KB";
						} else {
							read = "（未読み込み、内容更新予定）";
						}
					} else {
						read = "（作成予定）";
					}
				} catch(Exception ex) {
					read = " " + ex.Message;
				}
				s += "\r\n    " + Path.GetFileName(path) + read;
			}
			return s;
		}

		/// <summary>
		/// Builds the fixed header text once. A null title, description or configuration falls back
		/// to the executing assembly's attributes, and the version date falls back to the assembly
		/// file's last write time.
		/// </summary>
		internal static void MakeFixed(string? title, string? desc, string? conf)
		{
			Version nt = Environment.OSVersion.Version;
			// Windows 11 still reports major version 10, so builds 22000 and later are shown as
			// 11.
			int verOS = nt.Major == 10 && nt.Build >= 22000 ? 11 : nt.Major;
			Assembly? asm;
			asm = Assembly.GetExecutingAssembly();
			if (title == null) title = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(asm!, typeof(AssemblyTitleAttribute))).Title;
			if (desc == null) desc = ((AssemblyDescriptionAttribute)Attribute.GetCustomAttribute(asm!, typeof(AssemblyDescriptionAttribute))).Description;
			if (conf == null) conf = ((AssemblyConfigurationAttribute)Attribute.GetCustomAttribute(asm!, typeof(AssemblyConfigurationAttribute))).Configuration;
			string prod = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(asm!, typeof(AssemblyProductAttribute))).Product;
			Version ver = asm!.GetName().Version;
			if (VersionDate == null) VersionDate = new FileInfo(asm.Location).LastWriteTime;

            long[]? ncpu = GetSystemProcessorCycleTimeInfo();
            coreCount =  ncpu != null ? ncpu.Length : Environment.ProcessorCount;
			// Guards the divisions in CpuPer, which divide by the core count.
			if (coreCount == 0) coreCount = 1;
			// Pointer size gives the process bitness; the OS bitness is reported separately in
			// userBit.
			int bit = Marshal.SizeOf<IntPtr>() * 8;
			string bitS = (bit == 64 ? "64" : (bit == 32 ? "32" : $"{bit}"));
			string userBit = (Environment.Is64BitOperatingSystem ? "64" : "32");
			string? netcore = RuntimeInformation.FrameworkDescription;
			PortableExecutableKinds peKind;
			ImageFileMachine machine;
			typeof(object).Module.GetPEKind(out peKind, out machine);
			string cpuArch = (machine == ImageFileMachine.AMD64 ? "X64" : $"{machine}");

			partFixed =	prod + " " + title + "\r\n\r\n" +
						(desc == null || desc == "" ? null : desc + "\r\n\r\n") +
						$"Version: {ver}, Configuration: {conf}, {bitS} bit, " + VersionDate.Value.ToString(csDate) + "\r\n" +
						$"Windows: {verOS}.{nt.Minor} {nt.Build} {nt.MajorRevision}, {userBit} bit" + (netcore == null ? null : ", " + netcore) + "\r\n" +
						$"CPU Architecture: {cpuArch}, Logical processors: {coreCount}" + 
						"\r\nAdministrator: " + (Principal.IsAdministrator() ? "Yes" + (Principal.GetTokenElevationType() == NativeMethods.TOKEN_ELEVATION_TYPE.TokenElevationTypeFull ? " (elevated)" : null) : "No");
			// Settings text is cached here only when the settings are marked Fixed; otherwise
			// UpdateValueBody rebuilds it on each refresh.
			partFixedStgs =
						Stgs != null && Stgs.Files != null && Stgs.Files.Length != 0 && Stgs.Fixed ? StgsStr() : null;
		}

		/// <summary>
		/// ダイアログをモードレスで表示する。表示中なら前面に出す。
		/// </summary>
		internal static void Show(Window owner) {
			PrepareAbout(owner);
			// An already visible window is brought to the front and its periodic timer is
			// restarted instead of being shown again.
			if (About!.IsVisible) RaiseFocusStartUpdateTimerIf();
			else About.Show();
		}

		/// <summary> ダイアログをモーダルで表示する。 </summary>
		internal static void ShowDialog(Window owner) {
			PrepareAbout(owner);
			// A modal call on a window that is already showing modelessly does nothing.
			if (About!.IsVisible) return;
			About.ShowDialog();
		}

		/// <summary>
		/// Creates the dialog on first use, then refreshes values and starts the periodic timer on
		/// every call, because hiding stops that timer.
		/// </summary>
		static void PrepareAbout(Window owner)
		{
			if (About == null) {
				// Builds the header lazily when MakeFixed was not called beforehand, using
				// assembly defaults.
				if (partFixed == null) MakeFixed(null, null, null);
				MBData = new() {
						Owner = owner,
						Title = "このアプリについて",
						Msg = partFixed, MsgB = "",
						Btns = MsgBoxB.MBBtns.Custom,
						BtnsS = ["値更新 (_R)", "閉じる (_C)"],
						MsgImg = MsgBoxB.MBImage.None,
						OnNew = OnNewAbout, OnBtClick = OnButtonClick,
						Show = false, WiMax = 450
				};
				if (HelpButton && OnHelp != null) MBData.OnHelp = OnHelp;
				MsgBoxB.MBox(MBData);	// OnNew で About が設定される
				// The update and close buttons are read back from the created dialog so
				// OnButtonClick can tell them apart by reference.
				btUpdate = About!.BtA;
				btClose = About!.BtB;
				// Interval と UpdateButton を反映させる（btUpdate 確定後に呼ぶこと）
				bool visLatest = UpdateButton_ != null ? UpdateButton_.Value : (Interval <= TimeSpan.Zero);
				btUpdate.Visibility = visLatest ? Visibility.Visible : Visibility.Collapsed;
				tmUpdate = new () {};
				tmUpdate.Tick += TmUpdateTick;
				if (DevEnv) About.MsgA.ToolTip = "DEVENV\r\n" + Assembly.GetExecutingAssembly().Location;
			}
			About.Icon = Icon_;
			UpdateValue();	// 初回も更新させる
			// Each show restarts the timer with the current period, because AboutClosing stopped
			// it when the window was hidden.
			if (Interval_ > TimeSpan.Zero) { tmUpdate!.Interval = Interval_; tmUpdate.Start(); }
		}

		/// <summary> ダイアログ作成時の初期化 </summary>
		internal static void OnNewAbout(MsgBoxB mb)
		{
			// Runs inside MsgBoxB.MBox before it returns, which is why About is usable right after
			// that call.
			mb.Closing += AboutClosing;
			if (OnHelp != null) {
				mb.PreviewKeyDown += (s, e) => {
					var mods = Keyboard.Modifiers;
					// F1, or Shift with the Oem2 key, opens help; the key press is then marked
					// handled.
					if (e.Key == Key.F1 || (e.Key == Key.Oem2 && mods == ModifierKeys.Shift)) {
						OnHelp();
						e.Handled = true;
					}
				};
			}
			// A hyperlink appears in the info label only when a latest-info URL was set before the
			// dialog was created.
			if (LatestInfoUrl != null) {
				Hyperlink link = new ();
				link.Inlines.Add("最新情報");
				link.NavigateUri = new Uri(LatestInfoUrl);
				link.ToolTip = LatestInfoUrl;
				link.RequestNavigate += LatestInfoRequestNavigate;
				mb.LaInfo.Visibility = Visibility.Visible;
				mb.LaInfo.Content = link;
			}
			About = mb;
			if (ShowMenu_) PrepareContextMenu();
			OnNewMBox?.Invoke(mb);
		}

		private static void LatestInfoRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			ShowLatestInfo();
			e.Handled = true;
		}

		/// <summary>
		/// Any exception from starting the URL is swallowed, and a started process object is
		/// disposed at once.
		/// </summary>
		internal static void ShowLatestInfo()
		{
			Process? prc = null;
			try {
				prc = Process.Start(LatestInfoUrl!);
			} catch {
			} finally {
				prc?.Dispose();
			}
		}

		/// <summary> 値更新（更新させる値は任意。Interval で周期値設定） </summary>
		internal static void UpdateValue()
		{
			// Guards against overlapping refreshes from the timer, the button and the menu.
			if (busy) return;
			busy = true;
			// Decided before the body runs, so a change to On during the body does not record a
			// half measurement.
			bool countOverHead = CCpuTime.On && CCpuTime.ShowExceptOverHead;
			if (thisProcess == null) {
				thisProcess = Process.GetCurrentProcess();
				thisProcessRelease = true;
			}
			// Refresh discards cached process values so the counters read below are current.
			thisProcess.Refresh();
			CCpuTime.CpuTime = thisProcess.TotalProcessorTime;
			CCpuTime.UserTime = thisProcess.UserProcessorTime;
			UpdateValueBody();
			if (countOverHead) CCpuTime.OverHeadProc();
			busy = false;
		}

		private static void UpdateValueBody()
		{
			// Picks the largest unit below 1024, e.g. 1536 becomes "1.5 KB" and 3221225472 becomes
			// "3 GB".
			string Byte(double val) {
				if (val < 1024) return $"{val:#,0} B";
				if (val < 1024.0 * 1024) return (val / 1024).ToString("#,0.##") + " KB";
				if (val < 1024.0 * 1024 * 1024) return (val / (1024.0 * 1024)).ToString("#,0.##") + " MB";
				if (val < 1024.0 * 1024 * 1024 * 1024) return (val / (1024.0 * 1024 * 1024)).ToString("#,0.##") + " GB";
				return (val / (1024.0 * 1024 * 1024 * 1024)).ToString("#,0.##") + " TB";
			}
			string CpuPer(TimeSpan cpuSpan, TimeSpan span) {
				// Share of all logical processors: 2 s of CPU over 10 s on 4 cores gives 5 %.
				// Values under 0.1 use two significant digits, such as "0.043 %".
				double per = cpuSpan.TotalSeconds / span.TotalSeconds / coreCount * 100;
				return per < 0.1 ? $"{per:G2} %" : $"{per:#,0.##} %";
			}

			About!.Data.DateTitle = DateTime.Now;
			Process prc = thisProcess!;
			DateTime now = DateTime.Now;
			NativeMethods.QueryUnbiasedInterruptTime(out ulong ubit);
			TimeSpan elapsed = now - prc.StartTime;
			// Without any resume, wall time since start is used. Otherwise the unbiased interrupt
			// difference, in 100 ns units, gives time spent running; 36,000,000,000 ticks is 3600
			// s.
			TimeSpan run = SuspendCount == 0 ? elapsed : TimeSpan.FromSeconds((ubit - ubitStart) * 1e-7);
			TimeSpan suspended = elapsed - run;
			TimeSpan first = CpuTimeFirstDate - prc.StartTime;
			TimeSpan cpu = CCpuTime.CpuTime;
			TimeSpan user = CCpuTime.UserTime;
			// The "since" usage covers only the span after the one-shot sample from Prepare, and
			// stays hidden until that sample exists.
			string? since = CpuTimeFirst == TimeSpan.Zero ? null : $", since {first.TotalSeconds:#,0} s {CpuPer(cpu - CpuTimeFirst, run - first)}";
			string? susp = SuspendCount == 0 ? null : ", run " + Util.SpanStr(run, null, 2, false) + ", suspend " + Util.SpanStr(suspended, null, 2, false) + (SuspendCount == 1 ? null : $" ({SuspendCount:#,0} times)");
			IntPtr hMain = prc.MainWindowHandle;
			string? mainWnd = hMain == IntPtr.Zero ? null : ", Main window: 0x" + hMain.ToString("X");
			uint[] gui = new uint[2];
			bool guiOk = Util.GetGuiResourcesCount(ref gui);
			// The I/O line is left out when the counters cannot be read.
			bool ioOk = NativeMethods.GetProcessIoCounters(prc.Handle, out NativeMethods.IO_COUNTERS io);
			string info =	"Started: " + prc.StartTime.ToString(csDate) + " (" + Util.SpanStr(elapsed, null, 2, false) + " ago)" + susp + "\r\n" +
							$"CPU time: {Util.SpanStr(cpu, null, 2, false)} (user {user.TotalSeconds / cpu.TotalSeconds * 100:G3} %), " + "usage " + CpuPer(cpu, run) + since +
							"\r\nPrivate: " + Byte(prc.PrivateMemorySize64) + ", Virtual: " + Byte(prc.VirtualMemorySize64) + ", WS: " + Byte(prc.WorkingSet64) + "\r\n" +
							(ioOk ? "I/O: read " + Byte(io.ReadTransferCount) + ", write " + Byte(io.WriteTransferCount) + ", other " + Byte(io.OtherTransferCount) + "\r\n" : null) +
							$"Modules: {prc.Modules.Count:#,0}, Threads: {prc.Threads.Count:#,0}, " + $"Handles: {prc.HandleCount:#,0}" +
							(guiOk ? $", GUI objects: {gui[0] + gui[1]:#,0}" : "") + "\r\n" +
							$"Process ID: 0x{prc.Id:X} ({prc.Id:#,0})" + mainWnd;
			aboutDate = DateTime.Now;
			About!.MsgB!.Text = "\r\n" + info;

			//	CPU 時間測定開始が On なら毎回求める
			About!.MsgC.Visibility = CCpuTime.On ? Visibility.Visible : Visibility.Collapsed;
			if (CCpuTime.On) {
				TimeSpan dt = now - CCpuTime.DateStart;
				TimeSpan ct = prc.TotalProcessorTime - CCpuTime.CpuTimeStart;
				string? exOh = null;
				// The overhead summary appears only after at least one refresh has been measured
				// since the last Start.
				if (CCpuTime.ShowExceptOverHead && CCpuTime.OverHeadCount > 0) {
					string? overHeads = null;
					var oh = CCpuTime.OverHeads;
					if (oh.Count > 0) {
						// " ..., " marks that older samples were dropped from the list.
						overHeads = $"count {CCpuTime.OverHeadCount}: " + (CCpuTime.OverHeadCount > CCpuTime.NumShowOverHeads ? " ..., " : null);
						// Ticks divided by 10000 give milliseconds, e.g. 156250 ticks shows as
						// 15.63.
						for (int i = 0 ; i < oh.Count ; i++) overHeads += (i == 0 ? null : ", ") + $"{oh[i] / 10000.0:0.##}";
						overHeads += " ms";
					}
					// CPU time of the measured span minus the refresh cost, giving the
					// application's own usage.
					TimeSpan exo = ct.Subtract(TimeSpan.FromTicks(CCpuTime.OverHeadSum));
					exOh =	", except over head: " + Util.SpanStr(exo, null, 2, false) + ", " + CpuPer(exo, dt) + "\r\n" + overHeads;
				}
				About!.MsgC!.Text =	"\r\nCPU 時間追加測定開始: " + CCpuTime.DateStart.ToString(csDate) + " (" + Util.SpanStr(dt, null, 2, false) + " ago)\r\nCPU time: " + Util.SpanStr(ct, null, 2, false) + ", average: " + CpuPer(ct, dt) + exOh;
			}

			//	Settings フォルダのファイル情報を毎回ここに表示置き換えるか
			bool isStgs = IsStgs;
			About.MsgD.Visibility = isStgs ? Visibility.Visible : Visibility.Collapsed;
			// Non-fixed settings are re-read on every refresh; fixed ones only fill an empty text.
			if (isStgs && (!Stgs!.Fixed || About.MsgD.Text == "")) {
				string? msg = Stgs.Fixed && partFixedStgs != null ? partFixedStgs : StgsStr();
				if (Stgs.Fixed && partFixed == null) partFixedStgs = msg;
				About.MsgD.Text = "\r\n" + msg;
			}
		}

		/// <summary>
		/// Safe to call repeatedly; it does nothing once the timer is gone.
		/// </summary>
		private static void ReleaseTimer()
		{
			if (Timer == null) return;
			Timer.Stop();
			Timer.Dispose();
			Timer = null;
		}

		/// <summary>
		/// Performs the real close: closeReq stops AboutClosing from cancelling, and the Process is
		/// disposed only if this class created it.
		/// </summary>
		internal static void ReleaseResource()
		{
			if (About != null) {
				OnHelp = null;	// About の次の内容に残すのはおかしい
				closeReq = true;
				About.Close();
				About = null;
			}
			if (Timer != null) ReleaseTimer();
			if (thisProcessRelease && thisProcess != null) {
				thisProcess!.Dispose();
				thisProcess = null;
			}
		}

		/// <summary> 論理プロセッサごとの積算サイクル時間取得。失敗は null を返す </summary>
		internal static long[]? GetSystemProcessorCycleTimeInfo()
		{
			// Information class for per-processor cycle times; each processor yields one 64-bit
			// value.
			const int SystemProcessorCycleTimeInformation = 108;
			int tryLoopNum = 0;
			// Starts with one long per logical processor and grows to the size the system reports.
			int returnLength = Environment.ProcessorCount * NativeMethods.SizeOfLong;

			while (true) {
				IntPtr pBuf = Marshal.AllocHGlobal(returnLength);
				try {
					NativeMethods.NTSTATUS ntStatus = NativeMethods.NtQuerySystemInformation(
						SystemProcessorCycleTimeInformation,
						pBuf, returnLength, out int needLength);
					// A size error retries with the length the call reported; the finally block
					// still frees the old buffer before the continue takes effect.
					if (ntStatus == NativeMethods.NTSTATUS.InfoLengthMismatch | ntStatus == NativeMethods.NTSTATUS.BufferTooSmall) {
						// バッファ不足なら必要な長さで再試行
						if (tryLoopNum++ > 1000) return null;
						returnLength = needLength;
						continue;
					}
					// Any other status with the high bit set is an error code, so null is returned
					// and callers fall back to Environment.ProcessorCount.
					if (((uint)ntStatus & 0x80000000) == 0x80000000) return null;
					// The element count comes from the buffer size, so the array length is the
					// processor count the system returned.
					int nCount = returnLength / NativeMethods.SizeOfLong;
					long[] cycles = new long[nCount];
					for (int i = 0 ; i < nCount ; i++) cycles[i] = Marshal.ReadInt64(pBuf, (NativeMethods.SizeOfLong * i));
					return cycles;
				} finally {
					Marshal.FreeHGlobal(pBuf);
				}
			}
		}

		//------------
		// このスレッドは UI スレッド
		//------------

		static void TmUpdateTick(object? sender, EventArgs e)
		{
			UpdateValue();
		}

		private static void OnButtonClick(MsgBoxB mbx, object sender, RoutedEventArgs e)
		{
			if (sender == btUpdate) {
				UpdateValue();
				return;
			}
			if (sender == btClose) {
				// This only hides the window, because AboutClosing cancels the close.
				About!.Close();
				return;
			}
		}

		/// <summary> 周期入力欄の文字列 </summary>
		internal static string IntervalText()
		{
			// The absolute value shows the stored period even while updating is off, e.g. -10 s
			// shows as "更新周期(秒)： 10".
			return $"{IntervalPrefix} {Math.Abs(Interval_.TotalSeconds):#,0}";
		}

		/// <summary> メニュー項目を作成して追加 </summary>
		internal static MenuItem NewMenuItem(ItemsControl me, string hdr0, string? ttip, RoutedEventHandler? reh)
		{
			MenuItem mi = new () { Header = hdr0, ToolTip = ttip };
			if (reh != null) mi.Click += reh;
			me.Items.Add(mi);
			return mi;
		}

		/// <summary> パスをクリップボードにコピー。空白を含めば引用符で囲む </summary>
		internal static void CopyPath(string path)
		{
			// Quotes the path so it stays one argument when pasted into a command line.
			if (path.IndexOf(' ') != -1) path = "\"" + path + "\"";
			Clipboard.SetText(path);
		}

		/// <summary> マウス位置にシェルのコンテキストメニューを表示 </summary>
		internal static void ShellPopupMenu(string path)
		{
			// Paths that no longer exist are ignored; the menu opens at the mouse cursor in screen
			// coordinates.
			if (!File.Exists(path) && !Directory.Exists(path)) return;
			IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(About!).Handle;
			NativeMethods.GetCursorPos(out NativeMethods.POINT pt);
			System.Drawing.Point pos = new System.Drawing.Point(pt.X, pt.Y);
			// Failure is reported to the user only in the development environment.
			if (ShellContextMenu.PopupMenu(path, hwnd, pos) == ShellContextMenu.EResult.Error && DevEnv)
				MsgBoxB.MBox("ShellContextMenu: " + ShellContextMenu.LastError.Message);
		}

		/// <summary> コンテキストメニュー準備 </summary>
		private static void PrepareContextMenu()
		{
			cMenu = new ();
			About!.ContextMenu = cMenu;
			// With no modifier the text is copied, and with Shift an image; other modifier
			// combinations copy nothing.
			MenuItem tCopy = NewMenuItem(cMenu, "コピー (_C)", "文字列をクリップボードにコピー\r\nShift+ 画像をコピー", (s, e) => {
				var mods = Keyboard.Modifiers;
				if (mods == ModifierKeys.None) About.CopyText(false);
				else if (mods == ModifierKeys.Shift) About.CopyImage(false);
			});
			const string modulesTip = "Shift+ 署名など追加（少し時間かかる）\nControl+ Tab 区切り";
			// Shift adds signature, PE security flags and last-write columns; Control produces
			// tab-separated output instead of space-aligned columns.
			NewMenuItem(cMenu, "モジュール一覧をコピー (_M)", modulesTip, (sender, e) => {
				var mods = Keyboard.Modifiers;
				bool shift = mods.HasFlag(ModifierKeys.Shift);
				bool alignColumns = !mods.HasFlag(ModifierKeys.Control);
				MenuItem? modulesItem = null;
				if (shift) {
					modulesItem = (MenuItem)sender!;
					modulesItem.Header = "値の取得と署名検証中 …";
					modulesItem.Foreground = SystemColors.HighlightBrush;
					// Lets the changed header paint before the slow signature checks start.
					Util.DoEvents();
				}
				List<string[]> rows = new ();
        		string[] colHdr = shift ? new string[] {"Name", "Base address", "Size KB", "Description", "Version", "Company", "Signature", "ASLR", "DEP", "CF Guard", "Last write", "File path"} :
        			new string[] {"Name", "Base address", "Size KB", "Description", "Version", "Company", "File path"};
				ProcessModuleCollection mdls = thisProcess!.Modules;
				rows.Add(colHdr);
				PeDllCharacteristics.IMAGE_DLLCHARACTERISTICS v = 0;
				foreach (ProcessModule mdl in mdls) {
					if (shift) v = PeDllCharacteristics.Read(mdl.FileName);
					rows.Add(shift ?
                		[
                    		mdl.ModuleName, "0x" + mdl.BaseAddress.ToInt64().ToString("X"), $"{mdl.ModuleMemorySize / 1024:#,0}",
                    		mdl.FileVersionInfo.FileDescription, mdl.FileVersionInfo.FileVersion, mdl.FileVersionInfo.CompanyName,
                    		Util.FileSignature(mdl.FileName),
                    		(v.HasFlag(PeDllCharacteristics.IMAGE_DLLCHARACTERISTICS.HIGH_ENTROPY_VA) ?
                        		"ASLR-H" : (v.HasFlag(PeDllCharacteristics.IMAGE_DLLCHARACTERISTICS.DYNAMIC_BASE) ? "ASLR" : null)),
                    		(v.HasFlag(PeDllCharacteristics.IMAGE_DLLCHARACTERISTICS.NX_COMPAT) ? "DEP" : null),
                    		(v.HasFlag(PeDllCharacteristics.IMAGE_DLLCHARACTERISTICS.GUARD_CF) ? "CF Guard" : null),
                    		File.GetLastWriteTime(mdl.FileName).ToString(csDate) ?? "", mdl.FileName,
                		] : new[] {
                    		mdl.ModuleName, "0x" + mdl.BaseAddress.ToInt64().ToString("X"), $"{mdl.ModuleMemorySize / 1024:#,0}",
                    		mdl.FileVersionInfo.FileDescription, mdl.FileVersionInfo.FileVersion, mdl.FileVersionInfo.CompanyName,
                    		mdl.FileName });
				}
				if (alignColumns) {
					int rn = rows.Count;
					int[] ws = new int[rn];
					// Pads every column except the last (the file path) to its widest display
					// width. Address and size columns get left padding so they are right-aligned;
					// the others get trailing spaces.
					for (int c = 0 ; c < colHdr.Length - 1 ; c++) {
						int wm = 0;
						for (int r = 0 ; r < rn ; r++) {
							// ws is rewritten for every column, so it holds only the current
							// column's widths.
							int wd = Util.StringWidth.Count(rows[r][c]);
							ws[r] = wd;
							wm = Math.Max(wm, wd);
						}
						for (int r = 0 ; r < rn ; r++) {
							string[] row = rows[r];
							string spc = new string(' ', wm - ws[r]);
							if (c == 1 || c == 2) row[c] = spc + row[c];
							else row[c] += spc;
						}
					}
				}
				
				List<string?> sb = new ();
				var dv = alignColumns ? " " : "\t";
				sb.Add($"{mdls.Count:#,0}" + dv + "modules" + dv + thisProcess.ProcessName + $"({thisProcess.Id:#,0})" + dv + DateTime.Now.ToString(csDate));
				// Null entries become blank lines when joined.
				sb.Add(null);
				foreach (string[] row in rows) sb.Add(String.Join(dv, row));
				sb.Add(null);
				try {
					Clipboard.SetText(String.Join("\r\n", sb));
				} catch {
				}
				// The item stays open while working because StaysOpenOnClick is set, so the menu
				// is closed here explicitly.
				cMenu!.IsOpen = false;
				if (shift) {
					modulesItem!.Header = "モジュール一覧をコピー (_M)";
					modulesItem.Foreground = tCopy.Foreground;
				}
			}).StaysOpenOnClick = true;
			cMenu.Items.Add(new Separator());

			MenuItem tPeriodic = NewMenuItem(cMenu, "周期的に値更新 (_P)", null, (s, e) => {
				// Negating the period toggles periodic updating but keeps its length, and the
				// Interval setter starts or stops the timer.
				Interval = -Interval_;
			});
			tPeriodic.IsCheckable = true;
			TextBox tb = new () {
				Text = IntervalText(),
				ToolTip = "値を変更して Enter を押すと値を\r\n読み取り、周期更新します。",
				Width = 130
			};
			tb.KeyDown += (sndr, ea) => {
				if (ea.Key != Key.Return) return;
				cMenu.IsOpen = false;
				ea.Handled = true;
				// The text after the prefix, such as " 10", is parsed; integer parsing accepts the
				// leading space and thousands separators.
				string val = tb.Text.Substring(IntervalPrefix.Length);
				string msg = "値が不正です。";
				if (int.TryParse(val, NumberStyles.Integer|NumberStyles.AllowThousands, null, out int k)) {
					// Accepts 1 to 3600 seconds; anything else shows a range or format message.
					if (k >= 1 && k <= 3600) {
						Interval = TimeSpan.FromSeconds(k);
						return;
					} else {
						msg = $"値が範囲外です。\r\n範囲 {1:#,0} ～ {3600:#,0}";
					}
				}
				MsgBoxB.MBox(new MsgBoxB.MBData { Owner = About, Msg = msg, Title = Title });
			};
			tb.KeyUp += (sndr, ea) => {
				// Restores the whole text, with the caret at the end, when an edit damaged the
				// prefix.
				if (tb.Text.StartsWith(IntervalPrefix)) return;
				var str = IntervalText();
				tb.Text = str;
				tb.SelectionStart = str.Length;
			};
			cMenu.Items.Add(tb);
			NewMenuItem(cMenu, "直ちに値更新 (_R)", null, (s, e) => {
				// Stops the timer before the manual update and restarts it afterwards, so the next
				// periodic tick comes a full period later.
				tmUpdate!.Stop();
				UpdateValue();
				if (Interval_ > TimeSpan.Zero) tmUpdate.Start();
			});
			cMenu.Items.Add(new Separator());

			MenuItem tCpu = NewMenuItem(cMenu, "CPU 時間追加測定 (_A)",
				"追加で開始時刻を基点に\r\nCPU 時間を表示します。", null);
			MenuItem tCpuStart = NewMenuItem(tCpu, "測定開始 (_S)",
				"Shift を押しながらでは解除。\r\n測定中の場合は再開始。", (s, e) => {
				// Shift turns measurement off; otherwise measurement starts, or restarts if it is
				// already running.
				if (Keyboard.Modifiers == ModifierKeys.Shift) CCpuTime.On = false;
				else CCpuTime.Start();
			});
			tCpuStart.IsCheckable = true;
			MenuItem tCpuExcOh = NewMenuItem(tCpu, "値更新分を除いた値表示 (_W)", null, (s, e) => {
				CCpuTime.ShowExceptOverHead = !CCpuTime.ShowExceptOverHead;
				// Restarts the measurement so the overhead totals cover the same span as the
				// displayed time.
				if (CCpuTime.On) CCpuTime.Start();
			});
			tCpuExcOh.IsCheckable = true;
			MenuItem tCpuShowOh = NewMenuItem(tCpu, "値更新分を表示 (_V)", null, (s, e) => {
				// Toggles by sign, e.g. 8 becomes -8 (hidden) and -8 becomes 8; zero falls back to
				// the default of 8.
				CCpuTime.NumShowOverHeads = (CCpuTime.NumShowOverHeads != 0 ? -CCpuTime.NumShowOverHeads : CCpuTime.NumShowOverHeadsDefault);
				if (CCpuTime.NumShowOverHeads <= 0) CCpuTime.OverHeads.Clear();
			});
			tCpuShowOh.IsCheckable = true;

			//------------
			MenuItem tStgs = NewMenuItem(cMenu, "設定ファイル (_S)", null, null);
			MenuItem tStgsShell = NewMenuItem(tStgs, "シェル・メニュー表示 (_S)", null, (s, e) => {
				// With several files these parent items do nothing; the per-file submenus built on
				// opening are used instead.
				if (Stgs!.Files == null || Stgs!.Files.Length != 1) return;
				ShellPopupMenu(Path.Combine(Stgs.Directory!, Stgs.Files[0].Name!));
			});
			MenuItem tStgsCopy = NewMenuItem(tStgs, "パスをコピー (_C)", null, (s, e) => {
				if (Stgs!.Files == null || Stgs!.Files.Length != 1) return;
				CopyPath(Path.Combine(Stgs.Directory!, Stgs.Files[0].Name!));
			});
			MenuItem tStgsDir = NewMenuItem(tStgs, "フォルダを開く (_F)", null, (s, e) => {
				OpenStgsDir();
			});
			if (OnHelp != null) NewMenuItem(cMenu, HelpText ?? "説明書を開く (_H)", null, (s, e) => {
					OnHelp();
				});

			About.ContextMenuOpening += (s, e) => {
				// Marking the event handled suppresses the menu while ShowMenu is off.
				e.Handled = !ShowMenu_;
				if (!ShowMenu_) return;
				//----
				bool isStgs = Stgs != null && Stgs!.Directory != null;
				tStgs.Visibility = isStgs ? Visibility.Visible : Visibility.Collapsed;
				if (isStgs) {
					var stgFiles = Stgs!.Files;
					bool vis2 = stgFiles != null && stgFiles.Length != 0;
					tStgsCopy.IsEnabled = vis2;
					if (vis2) {
						tStgsShell.Items.Clear();
						tStgsCopy.Items.Clear();
						RoutedEventHandler reh = (sndr, ea) => { CopyPath((string)((MenuItem)sndr).Tag); };
						RoutedEventHandler rehShell = (sndr, ea) => { ShellPopupMenu((string)((MenuItem)sndr).Tag); };
						if (stgFiles!.Length > 1) {
							for(int i = 0 ; i < stgFiles.Length ; i++) {
								string name = stgFiles[i].Name!;
								string dfn = Path.Combine(Stgs.Directory!, name);
								// The access key is the upper-cased first letter of the name, or
								// the 1-based index when AccKeyNumber is set; only its last
								// character is used, so index 12 gives "2".
								string ak = (!AccKeyNumber && name != null && name.Length > 0 ? name[0].ToString().ToUpper() : (i + 1).ToString());
								string hd = $"{name} (&{ak[ak.Length - 1]})";
								MenuItem mi = NewMenuItem(tStgsShell, hd, null, rehShell);
								mi.Tag = dfn;
								mi.IsEnabled = File.Exists(dfn);
								NewMenuItem(tStgsCopy, hd, null, reh).Tag = dfn;
							}
						}
					}
					// Availability reflects only the first file; items in the multi-file submenus
					// are enabled per file.
					tStgsShell.IsEnabled = vis2 && File.Exists(Path.Combine(Stgs.Directory!, stgFiles![0].Name!));
					tStgsDir.IsEnabled = Directory.Exists(Stgs.Directory!);
				}
				tCpu.Visibility = CCpuTime.ShowMenu ? Visibility.Visible : Visibility.Collapsed;
				if (CCpuTime.ShowMenu) {
					tCpuStart.IsChecked = CCpuTime.On;
					tCpuExcOh.IsChecked = CCpuTime.ShowExceptOverHead;
					tCpuShowOh.IsChecked = CCpuTime.NumShowOverHeads > 0;
				}
				// Check marks are refreshed on each opening so they match state changed elsewhere.
				tPeriodic.IsChecked = Interval_ > TimeSpan.Zero;
			};
		}

		private static void RaiseFocusStartUpdateTimerIf()
		{
			bool tmost = About!.Topmost;
			// Switching Topmost off and back on brings the window in front of others without
			// keeping it topmost.
			About.Topmost = !tmost;
			About.Topmost = tmost;
			btClose!.Focus();
			if (Interval_ > TimeSpan.Zero) {
				tmUpdate!.Interval = Interval_;
				tmUpdate.Start();
			}
		}

		/// <summary> サスペンド・再開の通知。再開時は回数を数え、CPU 時間追加測定中なら再開始する。 </summary>
		internal static void SuspendResume(bool suspend)
		{
			// Suspend cancels the pending first CPU sample; resume counts the event, which
			// switches run time to the unbiased clock, and restarts any additional CPU
			// measurement.
			if (suspend) {
				CancelExceptFirstIf();
			} else {
				if (CCpuTime.On) CCpuTime.Start();
				++SuspendCount;
			}
		}

		/// <summary> エクスプローラで設定フォルダを開く </summary>
		private static bool OpenStgsDir()
		{
			if (Stgs == null || Stgs.Directory == null || !Directory.Exists(Stgs.Directory)) return false;
			string args = Stgs.Directory;
			if (Stgs.Files != null && Stgs.Files.Length != 0) {
				var path = Path.Combine(Stgs.Directory, Stgs.Files[0].Name!);
				// When the first settings file exists, Explorer opens with it selected; otherwise
				// it opens just the folder.
				if (File.Exists(path)) args = "/select,\"" + path + "\"";
			}
			// Explorer is located in the parent of the system directory, i.e. the Windows
			// directory.
			string explorer = Path.Combine(Path.GetDirectoryName(Environment.SystemDirectory), "explorer.exe");
			try {
				Process.Start(explorer, args!).Dispose();
			} catch {
				return false;
			}
			return true;
		}
	}
}
