/*
 * Trims the displayed image and captures a target window repeatedly on a timer. Auto trim scans
 * inward from each edge for the first pixel that differs from a border color. It then previews the
 * kept rectangle and asks for confirmation before TrimImg crops WinImg.Source and updates BmpLast
 * and RectBmp. QrBarTrimInput turns typed R, E or A commands into the same kind of rectangle, and
 * its R and E paths also end in TrimImg. StartRepeat takes its target from the newest History
 * entry, creates a timestamped output folder, runs DoRepeat once and only then starts TimerRepeat.
 * Each tick calls DoRepeat again until CancelRepeat stops it on failure or Repeat.Count reaches
 * Stgs.RepeatMax.
 */
using Library;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using LibSys = Library.NativeMethods;

namespace WinImage {
	using static Library.Util;
	using static Library.MsgBoxB;
	using static MainWindow;
	using MBResult = MsgBoxB.MBResult;
	using MBBtns = MsgBoxB.MBBtns;
	using RECT = NativeMethods.RECT;

	/// <summary>
	/// メイン画面
	/// </summary>
	public partial class MainWindow : Window, INotifyPropertyChanged, ICommand {
		//------
        #region "トリミング"

		private bool ImgTrimAuto(ref int? rgb, double de, bool fromInput) {
			// Recorded before ImgTrimAutoRect fills rgb with the top-left pixel, so the summary
			// can label the color as the corner color rather than a given one.
			bool noColor = !rgb.HasValue;
			bool deZ = de == 0;
			WriteStatus("自動トリミング 画像調査開始 …", false, false);
			// Lets the status text paint before the pixel scan blocks the UI thread.
			DoEvents();
			var start = DateTime.Now;
			var rc = ImgTrimAutoRect(ref rgb, de);
			double sec = (DateTime.Now - start).TotalSeconds;
			// Short scans are shown in milliseconds: 0.0123 s becomes "12.3 ミリ秒", while 2.5 s
			// stays "2.5 秒".
			string tm = sec < 1 ? $"{sec * 1000:G3} ミリ秒" : $"{sec:G3} 秒";
			WriteStatus("自動トリミング 画像調査時間 " + tm, false, false);
			string msg;
			// Empty comes back only when no pixel differs from the color, so trimming would remove
			// the whole image.
			if (rc == Int32Rect.Empty) {
				msg = (deZ ? "画像は単色で、" : $"色差 {de:G3} が大き過ぎるか、画像が単色のため") + "自動トリミングするとなくなります。\r\n要求をキャンセルします。";
				MBox(this, msg, "自動トリミング");
				return false;
			}
			var bs = (BitmapSource)WinImg.Source;
			int left = rc.X, top = rc.Y;
			// The right and bottom margins are derived from the rectangle: width 800 with X 10 and
			// Width 700 gives right = 90.
			int right = bs.PixelWidth - rc.Width - left;
			int bottom = bs.PixelHeight - rc.Height - top;
			string cs = "（" + (noColor ? "左上隅の色" : "色") + " " + ColorVal(rgb.Value) + (deZ ? null : $"、色差 {de:G3}") + "）";
			// With nothing to remove, typed input only gets OK; the menu path offers Yes/No, and
			// Yes opens the trim input dialog.
			if (left == 0 && top == 0 && right == 0 && bottom == 0) {
				msg = fromInput ? "トリミングすべき部分はありません。要求をキャンセルします。\r\n" + cs : "トリミングすべき部分はありません。" + cs + "\r\n手動、または、自動でパラメータを指定/変更しますか？";
				var btns = fromInput ? MBBtns.OK : MBBtns.YesNo;
				if (MBox(this, msg, "自動トリミング", btns) == MBResult.Yes) {
					MenuInputClick(MenuQrBarTrim, null);
				}
				return false;
			}
			// With a null message ShowTrimRect only draws the overlay and returns None, so the
			// overlay stays visible behind the confirmation below.
			ShowTrimRect(rc, null, null);
			msg = "トリミングします。" + cs + "\r\n\r\n" + TrimIfResult(rc);
			var ret = MBox(new MBData {
				Owner = this,
				Msg = msg,
				Title = "自動トリミング",
				Btns = MBBtns.OKCancel,
				Pos = (MBDlg)((mb) => {
					// The dialog starts at cdOutScreen and is moved by SetDialogLoc once its
					// content has rendered.
					mb.Top = cdOutScreen;
					mb.ContentRendered += (_, _) => {
						SetDialogLoc(mb, this, StgsQrBar.TrimLoc);
					};
					// The closing position is stored both as the trim dialog location and as the
					// shared common location.
					mb.Closing += (_, _) => {
						var p = new Point(mb.Left, mb.Top);
						StgsQrBar.TrimLoc = p;
						Stgs.LocCom = p; //共通
					};
				}),
			});
			// The overlay is hidden whether the user chose OK or Cancel.
			PathTrim.Visibility = Visibility.Collapsed;
			if (ret != MBResult.OK) {
				return false;
			}
			TrimImg(rc);
			WriteStatus("自動トリミング " + LeftTopRightBottomStr(left, top, right, bottom) + " 画素分" + cs, false, true);
			return true;
		}

		private void TrimImg(Int32Rect rc) {
			TblkError.Visibility = Visibility.Collapsed;
			HideQrBarLoc(true);
			// rc is in pixels of the current source; the crop replaces the displayed source.
			var cb = new CroppedBitmap((BitmapSource)WinImg.Source, rc);
			WinImg.Source = cb;
			// The previous GDI bitmap is disposed before BmpLast is rebuilt from the cropped
			// image.
			BmpLast?.Dispose();
			BmpLast = BitmapFromBitmapSource(cb);
			// When RectBmpPos is set, the new rectangle is offset inside the old one: an old Left
			// of 100 and rc.X of 20 give Left 120; otherwise it starts at 0.
			int x = RectBmpPos ? RectBmp.Left + rc.X : 0;
			int y = RectBmpPos ? RectBmp.Top + rc.Y : 0;
			RectBmp = new RECT {
				Left = x,
				Right = x + (int)cb.Width,
				Top = y,
				Bottom = y + (int)cb.Height,
			};
			// Marks the image as changed now and refreshes the Pip sync item and the displayed
			// path.
			TgtDate = DateTime.Now;
			Pip.UpdateSyncItem();
			SetRtPath();
		}

		private Int32Rect ImgTrimAutoRect(ref int? color, double de) {
			var bs = (BitmapSource)WinImg.Source;
			int w = bs.PixelWidth;
			int h = bs.PixelHeight;
			// One int per pixel is read. Stride is in bytes: width 100 at 32 bpp gives (3200 + 7)
			// / 8 = 400.
			int[] pa = new int[w * h];
			int stride = (w * bs.Format.BitsPerPixel + 7) / 8;
			bs.CopyPixels(pa, stride, 0);
			bool deZ = de == 0;
			int argb;
			if (color.HasValue) {
				// A given color is plain RGB; alpha is forced to opaque so that the exact
				// comparison can match pixel values.
				argb = color.Value | unchecked((int)0xff000000);
			} else {
				// Without a color, the top-left pixel is used and written back through the ref
				// parameter for the caller's message.
				argb = pa[0];
				color = argb;
			}
			// The ColorMine RGB value is built only when a tolerance is used; exact mode compares
			// raw ints instead.
			var crgb = deZ ? null : new ColorMine.ColorSpaces.Rgb {
				R = (argb >> 16) & 0xff,
				G = (argb >> 8) & 0xff,
				B = argb & 0xff,
			};
			bool endt = false;
			int x = 0, y = 0;
			// Reads the pixel at the shared x and y and sets endt, which the outer loops test
			// after the inner break.
			bool EndTrim() {
				int px = pa[x + y * w];
				endt = deZ ? px != argb : MakeColor.ColorDelta(0, px, crgb) > de;
				return endt;
			}
			// 左
			for (x = 0; x < w; x++) {
				for (y = 0; y < h; y++) {
					if (EndTrim()) {
						break;
					}
				}
				if (endt) {
					break;
				}
			}
			// If the left scan finds nothing, every pixel matches; otherwise a differing pixel
			// exists, so the remaining scans always stop inside the image.
			if (!endt) {
				return Int32Rect.Empty;
			}
			int left = x;
			// 上
			endt = false;
			for (y = 0; y < h; y++) {
				for (x = 0; x < w; x++) {
					if (EndTrim()) {
						break;
					}
				}
				if (endt) {
					break;
				}
			}
			int top = y;
			// 右
			endt = false;
			for (x = w - 1; x >= 0; x--) {
				for (y = 0; y < h; y++) {
					if (EndTrim()) {
						break;
					}
				}
				if (endt) {
					break;
				}
			}
			// The scan from the right stops at the first differing column: w = 100 and x = 89 give
			// right = 10.
			int right = w - x - 1;
			// 下
			endt = false;
			for (y = h - 1; y >= 0; y--) {
				for (x = 0; x < w; x++) {
					if (EndTrim()) {
						break;
					}
				}
				if (endt) {
					break;
				}
			}
			// The bottom margin is derived the same way: h = 60 and a first differing row at y =
			// 49 give bottom = 10.
			int bottom = h - y - 1;
			// Width subtracts both margins: w 100, left 5 and right 10 give Width 85.
			return new Int32Rect {
				X = left,
				Y = top,
				Width = w - left - right,
				Height = h - top - bottom,
			};
		}

		/// <summary>
		/// sa[0] is the command letter and the rest are its values. The method returns true only
		/// when the image was trimmed, and auto reports an A command.
		/// </summary>
		private bool QrBarTrimInput(Window owner, string[] sa, out bool auto) {
			int n = sa.Length;
			int nv = n - 1;
			var rc = Int32Rect.Empty;
			string err = null;
			var bs = (BitmapSource)WinImg.Source;
			int w = bs.PixelWidth;
			int h = bs.PixelHeight;
			// The kind is trimmed and upper-cased, so "r" and " R" both select R.
			string kind = sa[0].Trim().ToUpper();
			auto = kind == "A";
			switch (kind) {
			// R takes exactly four values: X, Y, width and height of the part to keep.
			case "R": {  //残す画像の範囲
					if (n != 5) {
						err = $"{kind}「残す画像の範囲を指定」で値の数が{(n > 5 ? "多過ぎます" : "足りません")}。";
						break;
					}
					int[] va = new int[nv];
					for (int ct = 0; ct < 4; ct++) {
						string s = sa[ct + 1];
						if (!int.TryParse(NormalizeString(s), out va[ct])) {
							err = $"値 {s} を読み取れません。";
							break;
						}
					}
					if (err != null) {
						break;
					}
					int x = va[0], y = va[1], rw = va[2], rh = va[3];
					// Zero width or height is rejected, so an empty rectangle never reaches TrimImg.
					if (x < 0 || x > w) {
						err = "X 位置が不正です。";
					} else if (y < 0 || y > h) {
						err = "Y 位置が不正です。";
					} else if (rw <= 0 || rw > w - x) {
						err = (rw <= 0 ? "幅" : "幅、または、X 位置") + "が不正です。";
					} else if (rh <= 0 || rh > h - y) {
						err = (rh <= 0 ? "高さ" : "高さ、または、Y 位置") + "が不正です。";
					} else {
						rc = new Int32Rect(x, y, rw, rh);
					}
					break;
				}
			// E takes 1, 2 or 4 non-negative amounts to cut from left, top, right and bottom.
			case "E": {  //周囲の取り除く量
					if (nv != 1 && nv != 2 && nv != 4) {
						err = kind + "「周囲の取り除く量を指定」で値の数が不正です。";
						break;
					}
					int[] va = new int[4];
					for (int ct = 0; ct < nv; ct++) {
						string s = sa[ct + 1];
						if (!int.TryParse(NormalizeString(s), out int v)) {
							err = $"値 {s} を読み取れません。";
							break;
						}
						if (v < 0) {
							err = $"負の値 {s} が入力されました。";
							break;
						}
						va[ct] = v;
					}
					if (err != null) {
						break;
					}
					// One value applies to all four sides; two values mean left/top mirrored to
					// right/bottom, so "E 5 10" gives 5, 10, 5, 10.
					switch (nv) {
					case 1:
						va[1] = va[0];
						va[2] = va[0];
						va[3] = va[0];
						break;
					case 2:
						va[2] = va[0];
						va[3] = va[1];
						break;
					}
					int l = va[0], t = va[1], r = va[2], b = va[3];
					// The >= check keeps at least one pixel in each direction.
					if (l + r >= w) {
						err = "左右の取り除く量が画像の幅以上です。";
					} else if (t + b >= h) {
						err = "上下の取り除く量が画像の高さ以上です。";
					} else {
						rc = new Int32Rect(l, t, w - l - r, h - t - b);
					}
					break;
				}
			// A takes an optional tolerance and then an optional color; without a color, the
			// top-left pixel is used.
			case "A": {  //自動
					double de = 0;
					int? rgb = null;
					if (n > 1) {
						string s = sa[1];
						if (!double.TryParse(NormalizeString(s), out de)) {
							err = $"値 {s} を読み取れません。";
							break;
						}
						if (de < 0) {
							err = $"負の値 {s} が入力されました。";
							break;
						}
					}
					if (n > 2) {
						string s = sa[2];
						int v = 0xffffff;
						if (!ParseColor(UpcZenToHan(s).Trim(), ref v)) {
							err = $"色の指定（{s}）が不正です。";
							break;
						}
						rgb = v;
					}
					// The owner dialog is hidden during the auto trim and shown again only if it
					// fails. A returns here, skipping the shared preview and trim below.
					owner?.Hide();
					bool ok = ImgTrimAuto(ref rgb, de, true);
					if (owner != null && !ok) {
						owner.Show();
					}
					return ok;
				}
			default:
				err = $"入力の種類 {sa[0]} は定義されていません。\r\nR, E, A の何れかを指定します。";
				break;
			}
			// Parse and range errors are shown over the owner dialog, and nothing is trimmed.
			if (err != null) {
				MBox(owner, err);
				return false;
			}
			// With the preview setting on, Cancel shows the owner again and aborts. On OK the
			// owner stays hidden.
			if (StgsQrBar.ShowTrim) {
				owner?.Hide();
				if (ShowTrimRect(rc, "トリミングします。\r\n\r\n" + TrimIfResult(rc), "手動トリミング") != MBResult.OK) {
					owner?.Show();
					return false;
				}
			}
			TrimImg(rc);
			return true;
		}

		// 2.3.0 2023.1.28
		//ブラシ作り直し対策
		public bool ShowTrim {
            // Backed by the QR/bar settings, and the change is announced to all main windows.
            get => StgsQrBar.ShowTrim;
			set {
				StgsQrBar.ShowTrim = value;
                OnPropertyChangedAllMw("ShowTrim");
            }
		}

		public SolidColorBrush BrTrim {
			get => BrTrim_;
            set => BrTrim_ = value;
        }

		public string MenuQrBarTrimStgTip => $"色 {ColorVal(StgsQrBar.TrimRgb)}\r\n不透明度 {StgsQrBar.TrimOpacity:G3}";

		/// <summary>
		/// Creates the brush once and then only recolors it. The color is made opaque, and
		/// transparency comes from PathTrim.Opacity.
		/// </summary>
		private void SetQrBarTrim(bool allMw) {
			if (BrTrim_ == null) {
				BrTrim_ = new();
            }
            BrTrim_.Color = (StgsQrBar.TrimRgb | unchecked((int)0xff000000)).FromArgb();
            PathTrim.Fill = BrTrim;
			PathTrim.Opacity = StgsQrBar.TrimOpacity;
			// allMw chooses whether the change is announced to every main window or only to this
			// one.
			var oca = allMw ? OnPropertyChangedAllMw : (Action<string>)OnPropertyChanged;
			oca("BrTrim");
			oca("MenuQrBarTrimStgTip");
		}

		//2.3.0 2023.1.6
		private MBResult ShowTrimRect(Int32Rect rc, string msg, string title) {
			// The geometries below are set in image pixels: the first to the whole image and the
			// second to the kept rectangle.
			HideQrBarLoc(true);
			CmStretch.SelectedIndex = 0;    //等倍
			var bs = (BitmapSource)WinImg.Source;
			int w = bs.PixelWidth;
			int h = bs.PixelHeight;
			((RectangleGeometry)CgeoImg.Geometry1).Rect = new () {
				X = 0,
				Y = 0,
				Width = w,
				Height = h,
			};
			((RectangleGeometry)CgeoImg.Geometry2).Rect = new () {
				X = rc.X,
				Y = rc.Y,
				Width= rc.Width,
				Height = rc.Height,
			};
			PathTrim.Visibility = Visibility.Visible;
			var ret = MBResult.None;
			// With a message, the overlay is shown only while the confirmation is open. With null,
			// the caller must collapse PathTrim itself.
			if (msg != null) {
				ret = MBox(new MBData {
					Owner = this,
					Msg = msg,
					Title = title,
					Btns = MBBtns.OKCancel,
					Pos = (MBDlg)((mb) => {
						mb.Top = cdOutScreen;
						mb.ContentRendered += (_, _) => {
							SetDialogLoc(mb, this, StgsQrBar.TrimLocA);
						};
						mb.Closing += (_, _) => {
							var p = new Point(mb.Left, mb.Top);
							StgsQrBar.TrimLocA = p;
							Stgs.LocCom = p; //共通
						};
					}),
				});
				PathTrim.Visibility = Visibility.Collapsed;
			}
			return ret;
		}

		/// <summary>
		/// For an 800x600 source and rc (10, 20, 700, 500), the removed amounts are left 10, top
		/// 20, right 90 and bottom 80.
		/// </summary>
		private string TrimIfResult(Int32Rect rc) {
			//2.3.1 2024.1.28
			int x = rc.X, y = rc.Y;
			int w = rc.Width, h = rc.Height;
			var bs = (BitmapSource)WinImg.Source;
			int bw = bs.PixelWidth, bh = bs.PixelHeight;
			var ss = LeftTopRightBottomStr(x, y, bw - w - x, bh - h - y);
			return $"{string.Format("残す画像の位置とサイズ： {0}, {1}  {2} x {3}\r\n", x, y, w, h)}取り除く量： {ss} 画素分\r\n{string.Format("（元画像のサイズ： {0} x {1}）", bw, bh)}";
		}

        #endregion "トリミング"

        //------
        private void RepeatSelectChanged(object sender, SelectionChangedEventArgs e) {
            // The running state is captured before stopping, so the stop status is written only if
            // repeating was active. Index 0 means off.
            bool rep = TimerRepeat.IsEnabled;
            TimerRepeat.Stop();
            if (RepeatIndex == 0) {
				if (rep) {
					WriteStatus("反復停止 " + Repeat.Status(false), false, true);
				}
			} else { 
				TimerRepeat.Interval = TimeSpan.FromSeconds(RepeatTimeSec()); 
                StartRepeat();
            }
		}

        //------
        private void TblkDelayMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			// Toggles the delay: a nonzero delay is saved and set to 0, and a zero delay restores
			// the saved index.
			int ix = DelayIndex;
			bool delayed = ix != 0;
            if (delayed) {
				DelayIndexSave = ix;
            }
            DelayIndex = delayed ? 0 : DelayIndexSave;
        }

        //****** Repeat

        private bool StartRepeat() {  //True=OK
			// Converts history coordinates to device pixels with DpiScl, rounded to int.
			int V(double v) => (int)Math.Round(DpiScl(v));
			TimerRepeat.Stop();
			// The repeat target comes from the newest history entry; an empty history cannot
			// supply one.
			if (History.Count == 0) {
                CancelRepeat("反復不可。画像取得履歴が空のため対象不明。");
				return false;
			}
			var he = History[History.Count - 1];
			TgtDesktop = he.Desktop;
			// Desktop targets use the desktop handle instead of the stored window handle.
			TgtHWnd = TgtDesktop ? HDesktop.hWnd : (nint)he.Handle;
			var wk = he.Area;
			if (wk.HasValue) {
				var rc = wk.GetValueOrDefault();
                TgtArea = new() {
                    Left = V(rc.Left),
                    Top = V(rc.Top),
                    Right = V(rc.Right),
                    Bottom = V(rc.Bottom),
                };
                TgtAreaD = rc;
            } else {
                // A width of 0 marks the whole window as the capture area.
                TgtArea.Width = 0;  //全域
            }
            // Shows the handle box text if present; otherwise it shows the handle in hex.
            if (!LibSys.IsWindow(TgtHWnd)) {
                var ss = string.IsNullOrEmpty(TbWinHandle.Text) ? $"0x{TgtHWnd.ToInt64():X}" : TbWinHandle.Text;
                CancelRepeat($"反復不可。対象ウインドウ {ss} が存在しないか不正。");
				return false;
			}
			if (Repeat == null) { 
				Repeat = new (this);
			}
			GetSavePath(out _, out string path, out _);
			// Each run gets its own subfolder named by its start time, in yyMMdd-HHmmss form.
			path = System.IO.Path.Combine(path, $"{DateTime.Now:yyMMdd-HHmmss}");
			Repeat.DriveName = System.IO.Path.GetPathRoot(path);
			if (! Repeat.RepeatSpace(out long free)) { 
                // Free space is shown in GB: 5368709120 bytes / 1048576 / 1024 = 5 GB.
                string ss = $"{free / 1048576.0 / 1024:0.###} GB";
				CancelRepeat($"画像ファイル記録スペース不充分（空き {ss}）反復不可。");
				MBox($"画像ファイル記録スペース {ss} は充分ではありません。\r\n反復できません。");
				return false;
			}
			try {
				Repeat.DirInfo = Directory.CreateDirectory(path);
            } catch (Exception e) {
				CancelRepeat("画像格納フォルダ作成失敗。反復不可。");
				MBox($"画像ファイル記録フォルダを作成できません。\r\n反復できません。\r\n\r\n" + e.Message);
				return false;
			}
			// Clearing MemImage ensures the first frame is never treated as a duplicate.
			Repeat.Count = 0;
			Repeat.Same = 0;
            MemImage = null;

            // The first capture runs at once, and the timer starts only if it succeeded.
            if (!DoRepeat()) {
				return false;
			}
			TimerRepeat.Start();
			return true;
        }

        private void TimerRepeatTick(object sender, EventArgs e) {
			DoRepeat();
        }

        private bool DoRepeat() {
            // Free space is rechecked on every capture, not just at start.
            if (!Repeat.RepeatSpace(out long free)) {
                CancelRepeat($"反復中止。画像ファイル記録スペース不充分(空き {BytesStr(free, "G3")}) " + Repeat.Status(false));
                return false;
            }
			// The desktop handle is refreshed on each capture.
			if (TgtDesktop) {
				TgtHWnd = HDesktop.hWnd;
			}
			string estring;
            GetWinImageAndShowBody(out estring, TgtArea);
            if (estring != null) { 
				CancelRepeat("反復中止。" + Repeat.Status(false));
				return false;
			}
			int cnt = Repeat.Count + 1;
            int ix = CmEncode.SelectedIndex;
            // With no encoding selected (-1), the first encoding is used.
            EEncode code = (EEncode)(ix == -1 ? 0 : ix);
            // Files are numbered by capture, such as 0001; an extension is added only when the
            // image is actually saved.
            string file = System.IO.Path.Combine(Repeat.DirInfo.FullName, $"{cnt:0000}");
			bool same = false;
			// With RepeatEmpty on, each frame is encoded in memory and compared byte by byte with
			// the last distinct frame. A match writes an empty, extension-less file, so the
			// numbering stays continuous.
			if (RepeatEmpty) {
				byte[] mem = MemImageFile((BitmapSource)WinImg.Source, code);
                same = MemImage != null && mem.Length == MemImage.Length;
				if (same) {
					for (var ct = 0; ct < mem.Length; ct++) {
						same = mem[ct] == MemImage[ct];
						if (!same) {
							break;
						}
					}
				}
                if (same) {//2.3.1 2024.1.23 空ファイル作成対策
					try {
						using FileStream fs = File.Create(file);
						fs.Close();
					} catch (Exception e) {
                        CancelRepeat("反復中止。空画像ファイル作成失敗。" + Repeat.Status(false));
                        if (CMy.DevEnv) {
							MBox("DEV Repeat(): 空画像ファイル作成失敗。\r\n\r\n" + e.Message);
						}
						return false;
					}
					++Repeat.Same;
					WriteStatus("反復同一画像 " + Repeat.Status(true), false, true);
				} else {
					// The reference frame changes only when the image differs.
					MemImage = mem;
				}
            } 
			if (!same) {
                string path = $"{file}.{code}";
                SaveImage(code, path, out estring, out string files);
                if (estring != null) {
                    CancelRepeat("反復中止。画像保存失敗。" + Repeat.Status(false) + (CMy.DevEnv ? " " + files : null));
                    return false;
                }
            }
            // Duplicates also count toward RepeatMax. Reaching it stops the timer, switches repeat
            // off in the UI and returns false.
            Repeat.Count = cnt;
			if (Repeat.Count >= Stgs.RepeatMax) {
				TimerRepeat.Stop();
                if (RepeatIndex != 0) {
                    TblkRepeatMouseLeftButtonUp(null, null);
                }
                WriteStatus("反復終了。" + Repeat.Status(false), false, true);
                return false;
            }
			return true;
        }

        /// <summary>
        /// Switches the repeat UI off when it is on. A null message stops silently.
        /// </summary>
        private void CancelRepeat(string err) {
            TimerRepeat.Stop();
            if (RepeatIndex != 0) {
                TblkRepeatMouseLeftButtonUp(null, null);
            }
			if (err != null) {
				WriteStatus(err, true, true);
			}
		}

        /// <summary>
        /// Encodes with the chosen encoder into memory; the bytes are used only for duplicate
        /// comparison.
        /// </summary>
        private static byte[] MemImageFile(BitmapSource src, EEncode code) {
            var enc = BmpEncoder(code);
            enc.Frames.Add(BitmapFrame.Create(src));
            using MemoryStream ms = new ();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Backed by the settings, so the choice persists with Stgs.
        /// </summary>
        public bool RepeatEmpty {
			get => Stgs.RepeatEmpty;
            set { 
				Stgs.RepeatEmpty = value;
				OnPropertyChanged("RepeatEmpty");
			}
		}
        private void MenuRepeatEmptyClick(object sender, RoutedEventArgs e) {
            RepeatEmpty = !RepeatEmpty;
		}

		/// <summary>
		/// Refreshes the save path each time the menu opens. Open Folder is disabled when the
		/// folder does not exist yet.
		/// </summary>
		private void SpRepeatMenuOpening(object sender, ContextMenuEventArgs e) {
            GetSavePath(out _, out string path, out _);
            bool ex = Directory.Exists(path);
            MenuRepeatPath.Tag = path;
            MenuRepeatPath.ToolTip = path;
            MenuRepeatOpenDir.Tag = path;
            MenuRepeatOpenDir.IsEnabled = ex;
            MenuRepeatOpenDir.ToolTip = ex ? (object)path : "フォルダがありません。\r\n" + path;
		}

		/// <summary>
		/// Both items read the path stored in their Tag when the menu opened.
		/// </summary>
		private void MenuRepeatClick(object sender, RoutedEventArgs e) {
			if (sender == MenuRepeatPath) {
                ClipboardSetText((string)MenuRepeatPath.Tag, "パスのコピー失敗", this, false);
            } else if (sender == MenuRepeatOpenDir) {
                string path = (string)MenuRepeatOpenDir.Tag;
                if (! bOpenFolder(path)) {
                    WriteStatus("フォルダを開けません。" + path, true, true);
                }
            }
        }
    }
}
