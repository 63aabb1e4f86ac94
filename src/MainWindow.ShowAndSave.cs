/*
 * Captures a bitmap of the target window, shows it in WinImg, and reports the result in the status
 * bar and a per-handle capture history. It also copies or saves the shown image and builds the
 * history part of the context menu. GetWinImageAndShowBody sets TgtArea and then runs the capture,
 * which updates the shared target fields, BmpLast, History and the status text. Saving builds a
 * path from StgsSave, asks for confirmation where needed, and then encodes WinImg.Source to a
 * file. Status timestamps share one format rule: time only for today, month and day within the
 * same year, and the full date otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Library;
using static Library.MsgBoxB;
using static Library.NativeMethods;
using static Library.Util;
using static WinImage.SaveFile;

namespace WinImage
{
	/// <summary>
	/// MainWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class MainWindow : Window
	{
		// ステータス表示ツールチップ開く時系列表示用
		private void SpStatusTtToolTipOpening(object sender, ToolTipEventArgs e)
		{
			// With no status entries the event is marked handled, so an empty tooltip never opens.
			if (LsStatus.Count == 0)
			{
				e.Handled = true;
				return;
			}

			DateTime dtNow = DateTime.Now;
			// TextBlocks are reused by index and made visible again; new ones are appended only
			// when the list has grown past the existing children.
			for (int i = 0; i < LsStatus.Count; i++)
			{
				CStatus status = LsStatus[i];
				TextBlock tbStatus;
				if (SpStatusTt.Children.Count <= i)
				{
					tbStatus = new TextBlock { Background = SpStatusTt.Background };
					SpStatusTt.Children.Add(tbStatus);
				}
				else
				{
					tbStatus = (TextBlock)SpStatusTt.Children[i];
					tbStatus.Visibility = Visibility.Visible;
				}

				// Error entries use the error label's brush so tooltip colours match the status
				// bar; other entries use the system gray text brush.
				tbStatus.Foreground = status.Error ? TblkError.Foreground : SystemColors.GrayTextBrush;
				tbStatus.Text = StatusText(status, StatusDateFormat(status.Date, dtNow));
			}
		}
		// ステータス表示
		private static string StatusText(CStatus csts, string fmt)
		{
			bool error = csts.Error;
			// When StatusLogAll is on, a prefix marks each entry: upper case for logged entries,
			// lower case for unlogged ones, E/e for errors and N/n otherwise, e.g. a logged error
			// gives "E ". When it is off, the prefix is null and vanishes in the concatenation.
			string lst = Stgs.StatusLogAll ? csts.Log ? error ? "E " : "N " : error ? "e " : "n " : null;
			return lst + csts.Date.ToString(fmt) + " " + csts.Status;
		}
		// ステータス表示時刻書式 dt0, dt1 は年月日は時刻は任意
		// 省略時は年月日情報を書式に含めない、年が異なれば年情報を含める
		internal static string StatusDateFormat(DateTime dt0, DateTime dt)
		{
			// Example: dt0 on an earlier day of the same year gives "M/dd HH:mm:ss", dt0 in
			// another year gives the full date, and the same day gives only "HH:mm:ss" unless
			// StatusMonthDay forces the date.
			if (dt0.Date != dt.Date || Stgs.StatusMonthDay)
			{
				return dt0.Year != dt.Year ? "yyyy/MM/dd HH:mm:ss" : "M/dd HH:mm:ss";
			}
			return "HH:mm:ss";
		}

		// ステータス表示時刻書式 dt0, dt1 は年月日は時刻は任意
		// 省略時は年月日情報を書式に含めない、年が異なれば年情報を含める
		internal static string StatusDateText(DateTime dt0, DateTime dt)
		{
			// The format comes from comparing dt0 with dt, but only dt is formatted.
			return dt.ToString(StatusDateFormat(dt0, dt));
		}

		#region メソッド

		#region 開発専用

		/// <summary>
		/// Does nothing outside the development environment; the debug window is created and shown
		/// on first use and reused afterwards through WinDbg.
		/// </summary>
		internal static void WriteDbg(string msg, bool log = true)
		{
			if (!CMy.DevEnv) return;
			DateTime dtNow = DateTime.Now;

			if (WinDbg == null)
			{
				WinDbg = new WinDebug();
				WinDbg.Show();
			}

			// When log is true, a timestamped entry is appended to the debug list; when false, the
			// window's single description line is replaced instead.
			if (log)
			{
				WinDbg.AddItem(DateTime.Now, msg);
			}
			else
			{
				WinDbg.TblkDsc.Text = $"{dtNow:MM/dd HH:mm:ss} {msg}";
			}
		}
		#endregion

		/// <summary>ウインドウからビットマップ取得後表示更新、エラー</summary>
		internal void GetWinImageAndShowBody(out string error, RECT? rc = null)
		{
			// A supplied rectangle becomes the capture area; otherwise zero width marks that there
			// is no area, which later decides whether history stores an area.
			if (rc != null)
			{
				TgtArea = (RECT)rc;
			}
			else
			{
				TgtArea.Width = 0;
			}
			GetWinImageAndShowBodyA(out error);

			// After capturing, the window re-activates itself when ActivateS_ is set and another
			// window holds the foreground.
			if (ActivateS_ && GetForegroundWindow() != 
				new WindowInteropHelper(this).Handle) Activate();
		}

		private void GetWinImageAndShowBodyA(out string error)
		{
			// A zero handle means no target is selected; "-" is returned without writing a status
			// line.
			if (TgtHWnd == IntPtr.Zero)
			{
				error = "-";
				return;
			}

			// The window and its process are checked before capture, so a closed target reports
			// its handle in hex, e.g. 0x1A2B, and nothing is captured.
			if (!IsWindow(TgtHWnd))
			{
				error =
					string.Format("ウインドウは閉じました。0x{0:X}", TgtHWnd.ToInt64());
				WriteStatus(error, true, true);
				return;
			}

			if (GetWindowThreadProcessId(TgtHWnd, out uint procId) == 0)
			{
				error = 
					string.Format("ウインドウは閉じました。0x{0:X}", TgtHWnd.ToInt64());
				WriteStatus("Not found.", true, true);
				return;
			}

			int pId = (int)procId;
			string procName;
			// Only the process name is kept; the Process object is disposed at once.
			using (System.Diagnostics.Process prc = System.Diagnostics.Process.GetProcessById(pId))
			{
				procName = prc.ProcessName;
			}

			System.Drawing.Bitmap bmp = null;
			RECT rc = default;
			try
			{
				// GetWindowBitmap also fills rc with the window rectangle and RectBmp with the
				// image rectangle; an exception returns before any displayed state changes.
				bmp = GetWindowBitmap(out rc, out RectBmp, out error);
			}
			catch (Exception e)
			{
				error = e.Message;
				SetTblkStatusText("画像取得に失敗しました。");
				if (CMy.DevEnv) MsgBoxB.MBox(
					"GetWindowBitmap(): failed.\r\n" + error, "DEVENV");
				return;
			}
			// An error that comes with a bitmap is treated as a warning: it is shown and
			// processing continues. With no bitmap, the status text gets a prefix and the method
			// returns.
			if (error != null)
			{
				SetTblkStatusText((bmp == null ? "画像を取得できません。" : null) + error);
				if (bmp == null) return;
			}

			// The target details and Pip's sync item are updated before the size check, so they
			// reflect this attempt even when the window turns out to have no area.
			RectBmpPos = true;
			TgtDate = DateTime.Now;
			TgtProcName = procName;
			TgtProcId = pId;
			TgtInfo = null;
			Pip.UpdateSyncItem();

			// A zero width or height leaves the previously displayed image in place.
			if (rc.Width == 0 || rc.Height == 0)
			{
				SetTblkStatusText("ウインドウの幅、または、高さがありません。");
				return;
			}

			if (bmp == null) return;

			// The previous bitmap is disposed, and BmpLast takes over ownership of the new one.
			BmpLast?.Dispose();
			BmpLast = bmp;

			// If conversion fails, the status reports the bitmap size and WinImg keeps its old
			// source, although BmpLast already holds the new bitmap.
			BitmapSource bitmapSource = ImageSourceFromBitmap(bmp);
			if (bitmapSource == null)
			{
				ImageSourceFromBitmapError(bmp);
				return;
			}
			WinImg.Source = bitmapSource;

			if (bmp != BmpLast) bmp.Dispose(); // 不要になった

			// Raising the change notification for ReadyWinImg lets bindings see that an image
			// exists; the save tooltip is refreshed only when the file-name setting is neither
			// Empty nor None.
			OnPropertyChanged(nameof(ReadyWinImg));
			if (StgsSave.Name != EFileName.Empty && StgsSave.Name != EFileName.None) SetBtSaveTip();

			// DPI 考慮値算出
			if (Stgs.ShowDpiScaled && DpiScaling)
			{
				// Both rectangles are converted with DpiUnSInt, so the status text and the history
				// entry store the converted coordinates rather than the raw ones.
				rc.Left = DpiUnSInt(rc.Left);
				rc.Right = DpiUnSInt(rc.Right);
				rc.Top = DpiUnSInt(rc.Top);
				rc.Bottom = DpiUnSInt(rc.Bottom);
				RectBmp.Left = DpiUnSInt(RectBmp.Left);
				RectBmp.Right = DpiUnSInt(RectBmp.Right);
				RectBmp.Top = DpiUnSInt(RectBmp.Top);
				RectBmp.Bottom = DpiUnSInt(RectBmp.Bottom);
			}

			#region ステータスバー

			// The info text lists "最大化" for maximized windows, then position, size and the image
			// rectangle, joined by spaces, e.g. "10,20 800x600 画像 …".
			List<string> lsInfo = new List<string>();
			if ((WinInfo.dwStyle & WS_MAXIMIZE) == WS_MAXIMIZE) lsInfo.Add("最大化");

			int wdth = rc.Width;
			int hght = rc.Height;
			lsInfo.Add($"{rc.Left},{rc.Top}");
			lsInfo.Add($"{wdth}x{hght}");
			lsInfo.Add("画像 " + RectBmpText());

			string info = string.Join(" ", lsInfo);
			bool image = wdth != 0 && hght != 0;
			string process = $"{procId} {TgtProcName}";
			// Desktop targets get " (DT)" and the shell tray window gets " (TB)" after the process
			// id and name.
			if (TgtDesktop)
			{
				process += " (DT)";
			}
			else if (TgtHWnd == HDesktop.hShell_TrayWnd)
			{
				process += " (TB)";
			}

			string msg = $"0x{TgtHWnd.ToInt64():X} {process} {info}";
			// A nonzero RepeatIndex marks a repeat series; the shown count is the next capture
			// number, e.g. Repeat.Count 2 with RepeatMax 10 shows "3/10".
			bool repeat = RepeatIndex != 0; // 反復タイマ
			if (repeat)
			{
				double sec = TimerRepeat.Interval.TotalSeconds;
				msg += $" 反復 {sec} 秒 {Repeat.Count + 1}/{Stgs.RepeatMax}";
			}

			WriteStatus(msg, false, true);

			#endregion

			// The repeat timer is restarted only here, after a successful display, so captures
			// that returned early above do not start it.
			if (repeat && TimerRepeat != null && !TimerRepeat.IsEnabled)
				TimerRepeat.Start();

			#region 履歴更新
			long handle = TgtHWnd.ToInt64();
			// For a desktop capture with an area, the hide flag follows TgtAreaHide; otherwise it
			// equals TgtDesktop.
			bool hide = TgtDesktop && TgtArea.Width > 0 ? TgtAreaHide : TgtDesktop;
			var history = new CHistory
			{
				HandleStr = TgtDesktop ? $"0x{handle:X}" : TbWinHandle.Text,
				Handle = handle,
				Info = process,
				Image = image,
				Rect = rc,
				Style = WinInfo.dwStyle,
				Date = DateTime.Now,
				Desktop = TgtDesktop,
				Area = TgtDesktop && TgtArea.Width > 0 ? TgtAreaD : (Rect?)null,
				Hide = hide
			};
			// An existing entry with the same handle is removed and the new one appended with its
			// Protect flag, so recently captured handles move to the end.
			int index = History.FindIndex(h => h.Handle == handle);
			if (index >= 0)
			{
				history.Protect = History[index].Protect;
				History.RemoveAt(index);
			}
			History.Add(history);
			// Only entries that carry an area are remembered as StgsGia.HistLast.
			if (history.Area != null) StgsGia.HistLast = history;

			MaintainHistory();

			#endregion
		}
		// ビットマップから画像表示用に変換できない
		private void ImageSourceFromBitmapError(System.Drawing.Bitmap bmp)
		{
			// The pixel count is shown with thousands separators, e.g. 20000x20000 gives
			// 400,000,000.
			string msg = $"Bitma → ImageSource 変換失敗。" +
				$"画像大き過ぎ？ {bmp.Width}x{bmp.Height}={bmp.Width * bmp.Height:#,0}";
			WriteStatus(msg, true, true);
		}

		/// <summary>TblkErrorText と連携して TblkStatus 表示制御</summary>
		private void SetTblkStatusText(string txt)
		{
			// The status text is collapsed only when it is cleared while the error text is not
			// collapsed; in every other case it stays visible.
			TblkStatus.Text = txt;
			TblkStatus.Visibility = txt == null && TblkError.Visibility != Visibility.Collapsed ?
				Visibility.Collapsed : Visibility.Visible;
		}

		// 取得履歴リストの整理
		private static void MaintainHistory()
		{
			// 閉じたウインドウは削除
			for (int i = History.Count - 1; i >= 0; i--)
			{
				// Iterating backwards keeps RemoveAt from skipping items; desktop entries are
				// never checked with IsWindow, so they are kept here.
				CHistory his = History[i];
				if (!his.Desktop && !IsWindow((IntPtr)his.Handle))
				{
					History.RemoveAt(i);
				}
			}

			// 超過分を削除
			if (History.Count > ciHistMax)
			{
				// Only one entry goes per call: the oldest unprotected one, or the oldest overall
				// if every entry is protected.
				int index = History.FindIndex(h => !h.Protect);
				if (index == -1)
				{
					index = 0;
				}

				History.RemoveAt(index);
			}
		}

		// 遅延間隔を選択変更、タイマ駆動
		private void DelaySelectChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only acts while the delay timer is running: the timer is stopped and the capture
			// runs at once with the new choice.
			if (!TimerDelay.IsEnabled) return;
			TimerDelay.Stop();
			GetWinImageAndShow();
		}

		// 取得した画像をクリップボードにコピー
		private void ButtonCopyClick(object sender, RoutedEventArgs e)
		{
			CopyImage();
		}
		private bool CopyImage()
		{
			string error;
			bool res = true;
			bool? alpha = null;
			// Copying requires ReadyWinImg; ClipboardSetImage reports through alpha whether an
			// alpha channel was included, which adds "（アルファ付）" to the status.
			if (ReadyWinImg)
			{
				Exception e;
				ClipboardSetImage((BitmapSource)WinImg.Source, ref alpha, out e);
				error = e == null ? null : "画像コピー失敗。" + e.Message;
			}
			else
			{
				error = "コピーする画像がありません。";
				res = false;
			}

			bool bError = error != null;
			// The third WriteStatus argument is false only when there was no image; the method
			// returns true only when no error occurred.
			WriteStatus(bError ? error : "画像コピー" + (alpha == true ? "（アルファ付）" : null), bError, res);
			return !bError;
		}

		// 取得した画像を保存
		private void BtSaveClick(object sender, RoutedEventArgs e)
		{
			// A plain click opens the save dialog and Shift saves directly to the path built from
			// the settings; any other modifier is rejected with the keys listed, e.g. "Control |
			// Shift".
			switch (Keyboard.Modifiers)
			{
			case ModifierKeys.None:
				SvF = new SaveFile(this);
				SvF.ShowDialog();
				SvF = null;
				SetBtSaveTip();
				break;
			case ModifierKeys.Shift:
				GetSavePath(out string path, out string dir, out string namb);
				if (SaveImage(this, StgsSave.Encode, path) == MBResult.OK)
				{
					// The number advances by NumInc only after a successful save, so a cancelled
					// or failed save reuses the same number.
					if (StgsSave.SaveAdd == ESAveAdd.Number)
					{
						StgsSave.Number += StgsSave.NumInc;
						SetBtSaveTip();
					}
					UpdateSaveHist(path, namb, StgsSave.ChangeName ? StgsSave.Name : EFileName.Free);
				}
				break;
			default:
				WriteStatus(
					"［保存］で修飾キー（" + Keyboard.Modifiers.ToString().Replace(", ", " | ") + "）が不正です。",
					true, false);
				break;
			}
		}

		internal static void UpdateSaveHist(string path, string namb, EFileName? name)
		{
			// A null name falls back to the current setting: the chosen name kind when ChangeName
			// is on, otherwise Free.
			EFileName filename = name ?? (Stgs.StgsSave.ChangeName ? Stgs.StgsSave.Name : EFileName.Free);
			List<CSaveHist> lsHist = Stgs.StgsSave.LsHistory;
			// The history is capped at 20 entries by dropping the oldest before matching, even
			// when the new path matches an existing entry.
			if (lsHist.Count >= 20)
			{
				lsHist.RemoveAt(0);
			}

			string dir = Path.GetDirectoryName(path);
			// An entry matches when it has the same non-Free name kind, or the same base name in
			// the same folder (compared case-insensitively). A match is moved to the end instead
			// of being duplicated.
			int index = lsHist.FindIndex(csh =>
			{
				if (name != EFileName.Free && csh.Name == name) return true;
				if (string.Compare(csh.NameBase, namb, true) != 0) return false;
				return string.Compare(Path.GetDirectoryName(csh.Path), dir, true) == 0;
			});
			
			CSaveHist hist;
			if (index == -1)
			{
				hist = new CSaveHist()
				{
					Path = path,
					NameBase = namb,
					Name = filename
				};
			}
			else
			{
				// A matched entry keeps its stored Name; only the path, base name and date are
				// refreshed.
				hist = lsHist[index];
				lsHist.RemoveAt(index);
				hist.Path = path;
				hist.NameBase = namb;
			}
			
			hist.Date = DateTime.Now;
			lsHist.Add(hist);
		}

		internal void GetSavePath(out string path)
		{
			GetSavePath(out path, out _, out _);
		}

		/// <summary>保存先の指定を得る</summary>
		internal void GetSavePath(out string path, out string dir, out string namb)
		{
			CStgsSave stgsSave = StgsSave;
			dir = stgsSave.Dir ?? CStgsSave.DirDef(); // 空なら CStgsSave.DirDefault
			if (stgsSave.ChangeName)
			{
				// With ChangeName on, the base name comes from the name kind: fixed text, the
				// target process name, the hex handle such as "0x1A2B", or empty. Any other kind
				// throws.
				switch (stgsSave.Name)
				{
				case EFileName.Fixed:
					namb = "WinImage";
					break;
				case EFileName.ProcName:
					namb = TgtProcName;
					break;
				case EFileName.HWnd:
					namb = string.Format("0x{0:X}", TgtHWnd.ToInt64());
					break;
				case EFileName.Empty:
					namb = "";
					break;
				default:
					throw new Exception($"{nameof(GetSavePath)}(): Stgs.FileName {stgsSave.Name}");
				}
			}
			else
			{
				namb = stgsSave.NameBase ?? CStgsSave.NameBaseDef(); // 空なら CStgsSave.NameBaseDefault
			}

			// The addition (number, or capture/save date) is the one the save tooltip shows
			// (SaveFile.GetRunAddText).
			SaveFile.GetRunAddText(this, out string addH, out string addT);

			// The enum name becomes the extension; for example, addH empty, namb "WinImage", addT
			// "001" and png give "WinImage001.png" inside dir.
			string file = $"{addH}{namb}{addT}.{stgsSave.Encode}";
			path = Path.Combine(dir, file);
		}

		internal MBResult SaveImage(Window owner, EEncode code, string path)
		{
			string error = null;
			bool createDir = false;
			if (string.IsNullOrEmpty(path))
			{
				error = "保存先が指定されていません。";
			}
			else
			{
				try
				{
					string filename = Path.GetFileName(path);

					// Overwriting asks for confirmation only when OverWrite is off; declining
					// returns Cancel, which is distinct from the Abort used for errors.
					if (!StgsSave.OverWrite && File.Exists(path))
					{
						string msg = "保存先が既に存在します。上書きします。\r\n\r\n" +
							path;
						if (MBox(owner, msg, MBBtns.OKCancel) != MBResult.OK) return MBResult.Cancel;
					}

					string dir = Path.GetDirectoryName(path);
					if (!Directory.Exists(dir))
					{
						// A missing default folder or AppData folder is created without asking;
						// any other missing folder needs confirmation first.
						if (string.Compare(dir, CStgsSave.DirDef(), true) != 0 &&
							string.Compare(dir, CMy.AppData, true) != 0)
						{
							string msg = $"保存先のフォルダがありません。作成します。\r\n\r\n{dir}";
							if (MBox(owner, msg, MBBtns.OKCancel) != MBResult.OK)
								return MBResult.Abort;
						}

						createDir = true;
						Directory.CreateDirectory(dir);
					}
				}
				catch (Exception e)
				{
					// createDir is set just before CreateDirectory, so an exception after it is
					// reported as a folder failure and an earlier one as an invalid path.
					error = createDir ? "フォルダを作成できません。\r\n\r\n" + e.Message :
						path + "\r\n保存先の指定が不正です。\r\n\r\n" + e.Message;
				}
			}

			if (error != null)
			{
				MBox(owner, error);
				return MBResult.Abort;
			}


			// OK is returned only when encoding and writing succeed; a failure also shows a
			// message box, with devInfo added in the development environment.
			SaveImage(code, path, out error, out string devInfo);
			bool bError = error != null;
			string msg2 = bError ? "保存失敗" : "保存 " + path;
			WriteStatus(msg2, bError, true);
			if (bError)
				MBox(owner, $"保存に失敗しました。\r\n\r\n" + error + (CMy.DevEnv ? "\r\nDEV " + devInfo : null));
			return bError ? MBResult.Abort : MBResult.OK;
		}

		internal void SaveImage(EEncode code, string path, out string error, out string devInfo)
		{
			// Saves whatever WinImg currently displays.
			SaveImage((BitmapSource)WinImg.Source, code, path, out error, out devInfo);
		}
		internal static void SaveImage(BitmapSource src, EEncode code, string path, out string error, out string devInfo)
		{
			devInfo = null;
			// The encoder and its single frame are prepared before any file is touched.
			BitmapEncoder encoder = BmpEncoder(code);
			encoder.Frames.Add(BitmapFrame.Create(src));
			try
			{
				//ファイルに保存する
				if (!Path.IsPathRooted(path))
					path = Path.Combine(ImageFileDir, path);

				// Relative paths have been rooted at ImageFileDir by this point; devInfo records
				// the last step reached, so a failure can name where it stopped.
				string dir = Path.GetDirectoryName(path);
				devInfo = $"CreateDirectory()";
				CreateDirIf(dir, out error);
				if (error != null) return;

				devInfo = $"new FileStream()";
				// FileMode.Create truncates an existing file; overwrite confirmation is left to
				// the caller.
				using (Stream stream = new FileStream(path, FileMode.Create))
				{
					devInfo = $"encoder.Save()";
					encoder.Save(stream);
				}
			}
			catch (Exception e)
			{
				error = e.Message;
			}
		}

		// 対象によらず保存、ファイル名拡張子内容不正は非対応
		internal static BitmapEncoder BmpEncoder(EEncode code)
		{
			// Unknown values fall back to PNG.
			switch (code)
			{
				case EEncode.bmp: return new BmpBitmapEncoder();            // Bitmap
				case EEncode.tif: return new TiffBitmapEncoder();           // TIFF
				case EEncode.gif: return new GifBitmapEncoder();            // GIF
				case EEncode.jpg: return new JpegBitmapEncoder();           // JPEG
				case EEncode.png: return new PngBitmapEncoder();            // Portable Network Graphics
				default: return new PngBitmapEncoder();
			}
		}

		#region 入出力

		// ウインドウハンドルを指定して画像表示
		private void TblkWndMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			string handle = TbWinHandle.Text;
			// An empty handle field does nothing; Shift alone passes true to ShowImage, as in the
			// history menu.
			if (handle == "")
			{
				return;
			}

			ModifierKeys mf = Keyboard.Modifiers;
			ShowImage(handle, mf == ModifierKeys.Shift);
		}
		
		// About
		private void MenuAboutClick(object sender, RoutedEventArgs e)
		{
			ShowAbout(null);
		}

		// ヘルプ
		private void MenuHelpClick(object s, RoutedEventArgs e)
		{
			// The save, repeat and Pip items map to their own help topics and any other sender
			// maps to None; the second argument is true for those three or when Shift is held.
			EHelp help = s == MenuHelpSave ? EHelp.SaveFile : s == MenuHelpRepeat ? EHelp.Main1 : s == MenuHelpPip ? EHelp.Pip : EHelp.None;
			ShowHelp(help, s == MenuHelpSave || s == MenuHelpRepeat || s == MenuHelpPip ||
				Keyboard.Modifiers == ModifierKeys.Shift);
		}

		// 更新確認 押下
		private void MenuLatestInfoClick(object sender, RoutedEventArgs e)
		{
			ModifierKeys mf = Keyboard.Modifiers;
			// Shift copies the latest-info URL to the clipboard instead of showing the info.
			if (mf == ModifierKeys.Shift)
			{
				ClipboardSetText(
					CMy.LatestInfoUrl, "URL コピー失敗。", this, false);
				return;
			}

			AboutD.ShowLatestInfo();
		}

		// コンテキスト メニューオープン時
		private void MainContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			// Rounds to whole numbers for the area text, e.g. 12.6 becomes "13".
			string V(double y)
			{
				return y.ToString("0");
			}

			if (TimerActive != null) CancelTimerActive();
			UpdateEnumMenuHeader();
			UpdateEnumMenu();

			#region 履歴

			// Closed windows are purged and the list is trimmed before the menu is built.
			MaintainHistory();

			int count = History.Count;
			MenuHistory.IsEnabled = count > 0;
			MenuItem[] items = new MenuItem[count];
			DateTime dtNow = DateTime.Now;
			// Items are listed newest first by reading History from the end; sSck(i, true)
			// supplies each item's access key.
			for (int i = 0; i < count; i++)
			{
				CHistory hist = History[count - 1 - i];
				RECT rc = hist.Rect;
				string ss = hist.Date.Date == dtNow.Date ? "HH:mm" :
					hist.Date.Year == dtNow.Year ?
						"M/dd HH:mm" : "yyyy/MM/dd HH:mm";
				string ttp = ((hist.Style & WS_CHILD) != 0 ? "child " : null) +
					((hist.Style & WS_MINIMIZE) == 0 ? $"{rc}" : "最小化") +
					"、" + Ago(hist.Date, null, true) + "（" + hist.Date.ToString(ss) + "）\r\nShift+ 別ウインドウに表示\r\nControl+ 削除、保護";
				IntPtr handle = new IntPtr(hist.Handle);
				// Desktop entries check the desktop window instead of the stored handle.
				IntPtr hWnd = hist.Desktop ? HDesktop.hWnd : handle;
				// An item is enabled only if its window is visible, its info can be read, it is
				// not minimized, and, with WorkingArea on, it overlaps the monitor rectangle.
				// GetWindowInfo overwrites the shared WinInfo.
				bool enabled = IsWindowVisible(hWnd);
				if (enabled)
				{
					enabled = GetWindowInfo(hWnd, ref WinInfo);
					if (enabled)
					{
						enabled = (WinInfo.dwStyle & WS_MINIMIZE) == 0;
						if (enabled)
						{
							RECT rcW = WinInfo.rcWindow;
							RECT rcM = MoniInfo.rcMonitor;
							enabled = !Stgs.WorkingArea ||
									  rcW.Left < rcM.Right && rcW.Right > rcM.Left && rcW.Top < rcM.Bottom && rcW.Bottom > rcM.Top;
						}
					}
				}

				string area = null;
				if (hist.Desktop)
				{
					if (hist.Area is Rect al) area = " " + V(al.Left) + "," + V(al.Top) + " " + V(al.Width) + "x" + V(al.Height);
				}
				string header = (hist.Image ? null : "失敗 ") + hist.HandleStr + " " + hist.Info + area +
					" (_" + sSck(i, true) + ")";
				var item = new MenuItem
				{
					Header = header,
					IsEnabled = enabled,
					IsChecked = hist.Protect,
					Tag = hist,
					ToolTip = ttp
				};
				// The handler reads its entry from Tag; under Control, a custom dialog opens and
				// its first two buttons return OK (delete) and Yes (toggle protection).
				item.Click += (sndr, ea) =>
				{
					CHistory his = (CHistory)((MenuItem)sndr).Tag;
					switch (Keyboard.Modifiers)
					{
					case ModifierKeys.None:
						ShowImage(his, false);
						break;
					case ModifierKeys.Shift:
						ShowImage(his, true);
						break;
					case ModifierKeys.Control:
						string msg = "取得履歴の項目を削除、または、保護を切り替えます。\r\n\r\n" +
							"保護 " + (his.Protect ? "ON" : "OFF") + "\r\n" +
							((hist.Image ? null : "失敗 ") + hist.HandleStr + " " + hist.Info + area)
							+ "\r\n最終画像取得 " + Ago(hist.Date, null, true) + "（" + hist.Date.ToString(ss) + "）" +
							"\r\n\r\n（※）Shift+［削除］ですべての取得履歴項目をまとめて削除。";

						string[] btns = new string[] { "削除", his.Protect ? "保護 OFF" : "保護 ON", "キャンセル" };
						var mbRes = MBox(new MBData { Owner = this, Msg = msg, Btns = MBBtns.Custom, BtnsS = btns });
						switch (mbRes)
						{
						case MBResult.OK:
							ModifierKeys mf = Keyboard.Modifiers;
							// Holding Shift when confirming deletes the whole history: with
							// protected items present, Yes clears everything and No keeps the
							// protected ones.
							if (mf == ModifierKeys.Shift)
							{
								// 保護されている分を削除しないなら
								bool protect = History.Exists(h => h.Protect);
								msg = protect ? "保護された項目を含めて削除しますか？\r\n［いいえ］では保護された項目は削除せずに残します。" :
									"すべての取得履歴項目を削除します。";
								MBBtns btns2 = protect ? MBBtns.YesNoCancel : MBBtns.OKCancel;
								MBResult mbRes2 = MBox(this, msg, btns2);

								switch (mbRes2)
								{
								case MBResult.OK: case MBResult.Yes:
									History.Clear();
									break;
								case MBResult.No:
									History.RemoveAll(h => !h.Protect); //保護されている分、削除しない
									break;
								case MBResult.Cancel:
									break;
								}
							}
							else
							{
								// Deleting a single protected entry needs one more Yes.
								if (his.Protect)
								{
									msg = "項目は保護が設定されています。削除して良いですか？";
									if (MBox(this, msg, MBBtns.YesNo) != MBResult.Yes) break;
								}
								History.Remove(his);
							}

							break;
						case MBResult.Yes:
							his.Protect = !his.Protect;
							break;
						}
						break;
					}
				};
				items[i] = item;
			}
			MenuHistory.ItemsSource = items;
			#endregion

			// 色選択関連選択
			if (PickColorOn)
			{
				MenuColorHist(MenuRePick1, true);
				MenuDict.IsEnabled = Stgs.ColorMoni.Value.HasFlag(EColorV.Name);
			}

			// 開発専用
			// リセットアイテム表示用
			if (CMy.DevEnv)
			{
				// The reset item is enabled when the main window differs from its default size or
				// any other stored size is nonzero.
				bool sizeSave = (Width != SizeDefault.Width || Height != SizeDefault.Height ||
								  (MakeColor != null
									  ? WinImage.MakeColor.This.Width != WinImage.MakeColor.SizeDefault.Width
									  : Stgs.MakeColor.Width != 0) ||
								  (ColorList != null
									  ? WinImage.ColorList.This.Width != WinImage.ColorList.SizeDefault.Width ||
										WinImage.ColorList.This.Height != WinImage.ColorList.SizeDefault.Height
									  : Stgs.ColorList.Width != 0) ||
								  (StgsMag.Bounds.Width != 0 || StgsRot.Width != 0 || StgsSave.Bounds.Width != 0)) ;

				MenuResetSize.IsEnabled = sizeSave;
				MenuResetSize.ToolTip = sizeSave ? $"現在 {Width}x{Height}\r\n既定 {SizeDefault.Width}x{SizeDefault.Height}" : null;
			}

			// ステータスバー用余白管理リセット
			PaddingTotal.cxLeftWidth = 0;
			// The padding totals are zeroed each time the menu opens and written out when the menu
			// closes.
			PaddingTotal.cxRightWidth = 0;
			PaddingTotal.cyTopHeight = 0;
			PaddingTotal.cyBottomHeight = 0;
			PaddingCount = 0;
		}

		private void MainMenuClosed(object sender, RoutedEventArgs e)
		{
			// Writes the padding accumulated while the menu was open.
			WriteStatusMarginIf(PaddingTotal, true);
		}
		#endregion

		#endregion
	}
}
