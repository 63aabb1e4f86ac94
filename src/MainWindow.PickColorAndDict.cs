/*
 * Picks a pixel color under the mouse, formats it for display, matches it against color
 * dictionaries, and loads the user color dictionaries A, B and C from text files. Mouse events
 * enter OnPickMeasure, which reads a pixel from either the desktop capture window
 * (PixelPickDirect) or a main window's image (PixelPickWinImg). Both store the result in the
 * shared static Pixel and PixelX/PixelY, after which control passes to the MakeColor, color-pick
 * or measure handler. StatusPickColor and ColorName turn Pixel into text using LsColorDict.
 * Execute, the window's ICommand, chooses a dictionary action from the modifier keys, and its file
 * dialog's buttons are handled by OnBtClickDictFile, which parses the file and replaces the
 * dictionary data.
 */
using Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static Library.MsgBoxB;

namespace WinImage {
	public partial class MainWindow : Window, INotifyPropertyChanged, ICommand {

		#region 色パック AppColorPick//////////////////////////////////////////////////////////

		/// <summary>
		/// The sender decides the source: PcDirect or its BdPick means the desktop capture, and
		/// MainWinPm is then the window used. Any other sender is resolved to its own main window.
		/// When the pixel cannot be read, that window's pick border is hidden and nothing else
		/// runs.
		/// </summary>
		internal static void OnPickMeasure(object sender, MouseEventArgs e, bool log) {

			EPickMeasure ePm = Stgs.PickMeasure;
			if (ePm == EPickMeasure.Off) {
				return;
			}
			bool bMeasure = PickMeasure.HasFlag(EPickMeasure.Measure);
			bool bDirect = sender == PcDirect || sender == PcDirect.BdPick;
			MainWindow mw = bDirect ? MainWinPm : (MainWindow)Window.GetWindow((DependencyObject)sender); // これは最前面のメインウィンドウ(複数ある)
			
			if ((bDirect ? PixelPickDirect(e, out int x, out int y) : mw.PixelPickWinImg(e, out x, out y)) == false) {  // 画素抽出
				mw.BdPick.Visibility = Visibility.Hidden;
				return;
			}
			// Outside measure mode, the monitor text follows the cursor. When log is set, the
			// picked position is also added to the color history.
			if (bMeasure == false) {
				string sMoni = ColorMoniText(false);
				if (bDirect) {
					PcDirect.PixelPickShowMove(x, y, sMoni);
				}
				else {
					mw.PixelPickShowMove(e, sMoni);
				}
				if (log) { // 色履歴
					HistColorPick(x, y);
				}
			}


			// At most one handler runs per event, tested in the order MakeColor, then Color, then
			// Measure, each returning at once.
			if (ePm.HasFlag(EPickMeasure.MakeColor)) {
				MakeColor.PickColorProcDelay(log);
				return;
			}
			if (PickMeasure.HasFlag(EPickMeasure.Color)) {
				PickColorProc(log, bDirect, mw);
				return;
			}


			// ピクセル測定(ウィンドウ外はエラー)
			if (bMeasure) {
				MainWinPm.MeasureProc(sender, e, x, y, log);
				return;
			}

			// Reached only when no handled flag is set; in the development environment this throws
			// so the case is noticed.
			if (CMy.DevEnv) {
				throw new InvalidOperationException("OnPickMeasure()");
			}

		}

		/// <summary>
		/// The main window display is updated when log is set or when PickShowCurrent is on. A
		/// logged pick in the PickColor command mode is handed to ArgCmdPickColor and ends there.
		/// Otherwise, a logged pick with PickContinue off turns picking off and opens the color
		/// list if it is not already visible.
		/// </summary>
		private static void PickColorProc(bool log, bool direct, MainWindow mw) {
			if (log || Stgs.PickShowCurrent) {
				mw.PickColorProcMw(log, direct);
			}
			if (log && CArg.Cmd == ECmd.PickColor) { // 色抽出AppColorPick WindowAppColorPick メインウィンドウは前面に表示しない
				ArgCmdPickColor();
				return;
			}
			if (log && Stgs.PickContinue == false) {
				SetPickMeasureOff();
				if (log && Stgs.ShowColorListPick && Stgs.PickContinue == false) { // 色一覧(コマンド引数でメインウィンドウが表示されないことがある)
					if (ColorList == null || ColorList.Visibility != Visibility.Visible) {
						ShowPickColorList(MainWinPm, RectArea(MainWinPm, MakeColor));
					}
				}
			}
		}

		/// <summary>
		/// Returns one line joined with "、" holding every enabled format, or null when none is
		/// enabled. rgb gets the low 24 bits of Pixel as hex, so Pixel 0xFF336699 gives "336699",
		/// and prfRgb adds the configured prefix.
		/// </summary>
		string StatusPickColor(bool direct, out string rgb, out string prfRgb) {
			// Channel value as a fraction or a percentage: 128 gives "0.502" with Range1 and
			// "50.2" without it.
			string Vc(byte i) {
				if (Stgs.Range1) {
					return string.Format("{0:0.###}", i / 255.0);
				}
				else {
					return string.Format("{0:0.#}", i / 255.0 * 100);
				}
			}
			
			// 色情報
			int pix = Pixel & 0xffffff;
			rgb = string.Format("{0:X6}", pix);
			prfRgb = Stgs.ColorPrefixStr + rgb;
			Color c = Util.FromArgb(Pixel);

			List<string> ls = new List<string>();
			if (Stgs.RgbHex) {
				ls.Add("RGB " + prfRgb);
			}
			if (Stgs.Rgb255) {
				ls.Add(string.Format("RGB255 {0}, {1}, {2}", c.R, c.G, c.B));
			}
			if (Stgs.RgbDec) {
				ls.Add("RGB"+(Stgs.Range1?"1":"100") +" " + Vc(c.R) + ", " + Vc(c.G) + ", " + Vc(c.B));
			}
			string fmt = Stgs.FloatFormatN;
			// Scales a 0–1 value to a percentage unless Range1 is set, then formats it with
			// FloatFormatN.
			string V(double v) { return (Stgs.Range1 ? v : v * 100).ToString(fmt); }
			// The name is looked up only when both a name mode and at least one dictionary are
			// selected; the Near mode enables nearest-color matching.
			if ((Stgs.ColorName != EColorName.None) && (Stgs.ColorDict != EColorDict.None)) {
				string s = ColorName(c, Stgs.ColorName == EColorName.Near);
				if (s != null) {
					ls.Add(s);
				}
			}
			if (Stgs.Hsl) {
				ls.Add("HSL " + WinImage.MakeColor.TextHsl(Pixel, EAdjust.None));
			}
			if (Stgs.Hsv) {
				ls.Add("HSV " + WinImage.MakeColor.TextHsv(Pixel, EAdjust.None));
			}
			if (Stgs.Cmyk) {
				ls.Add("CMYK " + WinImage.MakeColor.TextCmyk(Pixel));
			}
			if (Stgs.Xyz) {
				ColorMine.ColorSpaces.Xyz xyz = new ColorMine.ColorSpaces.Rgb() { R = c.R, G = c.G, B = c.B }.To<ColorMine.ColorSpaces.Xyz>();
				ls.Add("XYZ " + WinImage.MakeColor.TextXyz(xyz));
			}
			if (Stgs.Lab) {
				ColorMine.ColorSpaces.Lab lab = new ColorMine.ColorSpaces.Rgb() { R = c.R, G = c.G, B = c.B }.To<ColorMine.ColorSpaces.Lab>();
				ls.Add("Lab " + WinImage.MakeColor.TextLab(lab));
			}
			if (Stgs.Munsell) {
				ls.Add("マンセル " + WinImage.MakeColor.TextMunsell(Pixel));
			}
			if (Stgs.Brightness) {
				ls.Add("明るさ " + V(Library.Util.PerceivedBrightness(c)));
			}
			if (Stgs.ColorNameLoc) {
				// The relative position in parentheses is added only for a main window pick whose
				// RectBmp is offset, because PixelXR/PixelYR differ from PixelX/PixelY only then.
				string s = (direct || (RectBmp.Left == 0 && RectBmp.Top == 0)) ? null : string.Format(" ({0:0},{1:0})", PixelXR, PixelYR);
				ls.Add(string.Format("位置 {0:0},{1:0}", PixelX, PixelY) + s);
			}

			return ls.Count==0 ? null : string.Join("、", ls);
		}
		/// <summary>
		/// First lists every dictionary entry whose ARGB equals the color with alpha forced to
		/// 0xFF, so entries stored with lower alpha never match exactly. If none match and near is
		/// set, it returns the entries with the smallest ColorDelta, prefixed "≈" and followed by
		/// the delta text. It returns null for an empty dictionary list or when nothing matches.
		/// </summary>
		internal static string ColorName(System.Windows.Media.Color c, bool near) {
			// Appends the dictionary Id in parentheses when ColorNameDictId is set.
			string ColorName(CColor co) {
				return co.Name + (Stgs.ColorNameDictId ? string.Format("({0})", co.Dict.Id) : null);
			}
			UpdateLsColorDictIf();
			if (LsColorDict == null || LsColorDict.Count==0) {
				return null;
			}

			List<string> ls = new List<string> { };
			// Builds opaque ARGB from the channels: R=0x33, G=0x66, B=0x99 gives 0xFF336699.
			int pix = (0xff << 24) | (c.R << 16) | (c.G << 8) | (c.B);
			foreach (CColor co in LsColorDict) {
				if (pix == co.Argb) {
					ls.Add(ColorName(co));
				}
			}
			if (ls.Count != 0) {
				return string.Join("、", ls);
			}
			if (near == false) {
				return null;
			}

			const double nmax = double.MaxValue;
			double delta = nmax, deltaTest;
			// An Rgb object for ColorMine is built only for delta modes other than RgbN and RgbR;
			// for those two modes null is passed to ColorDelta.
			ColorMine.ColorSpaces.Rgb cRgb = (Stgs.Delta != EDelta.RgbN && Stgs.Delta != EDelta.RgbR) ?
				new ColorMine.ColorSpaces.Rgb() { R = c.R, G = c.G, B = c.B } : null;
			foreach (CColor co in LsColorDict) {
				// A strictly smaller delta restarts the list and an equal delta appends, so every
				// tied entry is reported.
				if ((deltaTest =WinImage.MakeColor.ColorDelta(pix, co.Argb, cRgb)) < delta) {
					delta = deltaTest;
					ls.Clear();
					ls.Add(ColorName(co));
				}
				else if (deltaTest == delta) {
					ls.Add(ColorName(co));
				}
			}
			if (ls.Count != 0) {
				return "≈" + string.Join("、", ls) + " " + WinImage.MakeColor.ColorDeltaText(delta);
			}
			return null;
		}
		/// <summary>
		/// Maps the cursor position in PcDirect to DPI-scaled pixel coordinates by rounding.
		/// PixelX/PixelY are updated before the no-move check, and MousePosLast changes only when
		/// the pointer has moved.
		/// </summary>
		private static bool PixelPickDirect(MouseEventArgs e, out int x, out int y) {
			// ピクセル抽出 カーソル位置の画素
			Point p = e.GetPosition(PcDirect);
			x = (int)Math.Round(DpiScl(p.X));
			y = (int)Math.Round(DpiScl(p.Y));
			// Shows the unscaled position when ShowDpiScaled is set, otherwise the pixel
			// coordinates.
			PixelX = Stgs.ShowDpiScaled ? p.X : x;
			PixelY = Stgs.ShowDpiScaled ? p.Y : y;
			if (p == MousePosLast && Mouse.LeftButton == MouseButtonState.Released) {	// 移動なしの場合は実行しない
				return false;
			}
			MousePosLast = p;
			BitmapSource bmp = (BitmapSource)PcDirect.ImWin.Source;
			if (bmp == null) {
				return false;
			}

			int width = bmp.PixelWidth;
			// PixelsDesktop is indexed row-major with the bitmap width as stride, so x and y must
			// lie inside the bitmap (rounding can reach the width or height).
			if (x < 0 || y < 0 || x >= width || y >= bmp.PixelHeight) return false;
			Pixel = PcDirect.PixelsDesktop[x + y * width];
			return true;
		}
		/// <summary>
		/// Undoes the Image element's stretch to find the bitmap pixel under the cursor. sclX and
		/// sclY are DIPs per pixel: a 96-dpi bitmap gives 1 and a 192-dpi bitmap gives 0.5, so
		/// dividing by them yields the pixel index.
		/// </summary>
		private bool PixelPickWinImg(MouseEventArgs e, out int x, out int y) {
			double Dpi(int u) {
				return Stgs.ShowDpiScaled ? DpiUnS(u) : u;
			}
			BitmapSource bmp = (BitmapSource)WinImg.Source;
			if (bmp == null) {
				// Out parameters must be assigned even on failure.
				x = y = 0;
				return false;
			}
			double sclX = bmp.Width / bmp.PixelWidth;
			double sclY = bmp.Height / bmp.PixelHeight;
			Point p = e.GetPosition(WinImg);
			double px = DpiScl(p.X);
			double py = DpiScl(p.Y);
			double wImg = DpiScl(WinImg.ActualWidth);
			double hImg = DpiScl(WinImg.ActualHeight);
			double wRect = RectBmp.Width;
			double hRect = RectBmp.Height;
			double wBmp = DpiScl(bmp.Width);
			double hBmp = DpiScl(bmp.Height);
			// With None the position is used as is; Fill scales each axis on its own by the
			// rect-to-element ratio; any other Stretch value throws.
			switch (WinImg.Stretch) {
				case Stretch.None:
					break;
				case Stretch.Fill:
					px *= wRect / wImg;
					py *= hRect / hImg;
					break;
				case Stretch.Uniform:
				case Stretch.UniformToFill:
					// Uses whichever axis limits the fit: e.g. a 200×100 rect in a 400×400 element
					// gives ratio 200/400 = 0.5 with Uniform, and 100/400 = 0.25 with UniformToFill.
					double ratio = WinImg.Stretch == Stretch.Uniform ? Math.Max(wRect / wImg, hRect / hImg) : Math.Min(wRect / wImg, hRect / hImg);
					px *= ratio;
					py *= ratio;
					break;
				default:
					throw new Exception("OnPickMeasure()");
			}
			// Integer truncation picks the pixel containing the point.
			x = (int)(px / sclX);
			y = (int)(py / sclY);
			if (DpiScaling) {
				x = DpiUnSInt(x);
				y = DpiUnSInt(y);
			}
			// Bounds are checked against the DPI-scaled bitmap size before CopyPixels, which would
			// otherwise throw.
			int nW = (int)wBmp, nH = (int)hBmp;
			if (x < 0 || x >= nW || y < 0 || y >= nH) {
				return false;
			}
			// Copies one pixel with a 4-byte stride into PixBuffer; any exception is logged
			// through WriteDbg and reported as a failed pick.
			try {
				bmp.CopyPixels(new Int32Rect(x, y, 1, 1), PixBuffer, 4, 0);
			}
			catch (Exception ex) {
				WriteDbg("PixelWinImg(): 例外 " + ex.Message, true);
				return false;
			}
			Pixel = PixBuffer[0];
			// PixelXR/PixelYR hold the position inside the shown rect; adding RectBmp's offset
			// gives PixelX/PixelY in the whole image.
			PixelXR = Dpi(x);
			PixelYR = Dpi(y);
			x += RectBmp.Left;
			y += RectBmp.Top;
			PixelX = Dpi(x);
			PixelY = Dpi(y);
			return true;
		}

		#endregion

		#region 色一覧 ColorList ///////////////////////////////////////////////////////////////////
		
		/// <summary>
		/// Refreshes the test window's info when it shows color names. Items are reloaded at
		/// Background priority, and only when the color list exists and is visible.
		/// </summary>
		private static void UpdateColorListIf() {
			if (Stgs.MakeColor.TsStgs.Info.HasFlag(ETestInfo.ColorName)) {
				WinTest.UpdateInfo();
			}
			if (ColorList == null || !ColorList.IsVisible) {
				return;
			}
			MainWin0.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ColorList.RefreshLVItems));
		}

		#endregion

		#region コマンド処理 ////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Takes the copy format from the menu item's Tag; other senders or tags are ignored.
		/// </summary>
		internal void MenuCopyPickClick(object sender, RoutedEventArgs e) {
			if (sender is MenuItem mi && mi.Tag is ECopyColor eCopy) {
				PickColorCopy = eCopy;
			}
		}

		/// <summary>
		/// Walks the z-order upward from root, or from hWnd when root is zero. Each visible,
		/// non-cloaked window overlapping rc is merged into rc, so later windows are tested against
		/// the enlarged rectangle. It stops at a null handle, a Win32 error or 1000 steps, and
		/// returns early with error set if WindowRECT fails.
		/// </summary>
		private static void StackRect(nint hWnd, nint root, ref NativeMethods.RECT rc, out string error) {
			error = null;
			nint hch = root == IntPtr.Zero ? hWnd : root;
			for (int i = 0; i < 1000; i++) {
				// Clearing the last error stops an earlier call's error code from ending the loop.
				NativeMethods.SetLastError(0);
				hch = NativeMethods.GetWindow(hch, NativeMethods.GW_HWNDPREV);
				int er = Marshal.GetLastWin32Error();
				if (hch == IntPtr.Zero || er != 0) {
					break;
				}
				if (NativeMethods.IsWindowVisible(hch) == false) {
					continue;
				}
				int nsAttr;
				// Windows that are cloaked, or whose attribute cannot be read, are skipped.
				er = NativeMethods.DwmGetWindowAttribute(hch, NativeMethods.DWMWA.CLOAKED, out nsAttr, NativeMethods.SizeOfInt);
				if (er != 0 || nsAttr != 0) {
					continue;
				}
				NativeMethods.RECT rcCh = Util.WindowRECT(hch, out _, out error);
				if (error != null) {
					return;
				}
				if (Util.bOverlapped(rc, rcCh)) {
					rc.Left = Math.Min(rc.Left, rcCh.Left);
					rc.Top = Math.Min(rc.Top, rcCh.Top);
					rc.Right = Math.Max(rc.Right, rcCh.Right);
					rc.Bottom = Math.Max(rc.Bottom, rcCh.Bottom);
				}
			}
		}
		/// <summary>
		/// Collects the visible, non-minimized windows of hWnd's process that have a non-empty DWM
		/// frame, stopping at the first entry with a negative Order. Frame bounds are written into
		/// each CWin's Rect. On a DWM error it returns the windows gathered so far with error set.
		/// </summary>
		private System.Collections.Generic.List<CWin> ProcessWin(nint hWnd, out string error) {
			error = null;
			NativeMethods.GetWindowThreadProcessId(hWnd, out uint procId);
			List<CWin> ls = LsWin;
			EnumWindow(false, ref ls);
			int nLs = ls.Count;
			List<CWin> ret = new List<CWin>();
			for (int i = 0; i < nLs; i++) {
				CWin cw = ls[i];
				if (cw.Order < 0) {
					break;
				}
				if (cw.ProcId != procId || cw.Visible == false || (cw.Style & WS_MINIMIZE) != 0) {
					continue;
				}
				int ret0 = NativeMethods.DwmGetWindowAttribute(cw.hWnd, NativeMethods.DWMWA.EXTENDED_FRAME_BOUNDS, out cw.Rect, SzRECT);
				if (ret0 != 0) {
					error = "DwmGetWindowAttribute(EXTENDED_FRAME_BOUNDS): " + Util.sWin32Error(ret0);
					return ret;
				}
				if (cw.Rect.Width == 0 || cw.Rect.Height == 0) {
					continue;
				}
				ret.Add(cw);
			}
			return ret;
		}

		#endregion

		#region 機能設定

		/// <summary>
		/// Tooltip with the color count, load time and modifier-key hints when data exists,
		/// otherwise "未登録".
		/// </summary>
		private static string TipUserDict(CColorDict dict) {
			if (dict.Data != null && dict.Data.Length != 0) {
				return string.Format("{0} 色、{1:yyyy/MM/dd HH:mm}\r\nShift+ 再登録\r\nControl+ 辞書名設定\r\n", dict.Data.Length, dict.Date) + "Shift+Control+ リセット";
			}
			return "未登録";
		}

		public bool CanExecute(object parameter) {
			return true;
		}

		/// <summary>
		/// The parameter's first character selects dictionary A or B, with any other character
		/// meaning C. Shift+Control resets, Shift reloads, Control renames, and no modifier only
		/// prompts for loading an empty dictionary whose flag is set. Any other key state returns
		/// without change.
		/// </summary>
		public void Execute(object parameter) {

			ModifierKeys mk = Keyboard.Modifiers;
			string dictParam = (string)parameter;
			char cA = dictParam[0];
			CColorDict ccd = UserDict(cA);
			EColorDict dictFlag = cA == 'A' ? EColorDict.UserA : cA == 'B' ? EColorDict.UserB : EColorDict.UserC;

			bool bReset = (mk == (ModifierKeys.Shift | ModifierKeys.Control));
			bool bReenter = (!bReset && mk == (ModifierKeys.Shift));
			// bOn only applies with no modifier, an empty dictionary and its flag already set; the
			// toggle below then turns it off until data is loaded and EnableUserDict re-enables it.
			bool bOn = !bReset && !bReenter && (ccd.Data == null || ccd.Data.Length == 0) && Stgs.ColorDict.HasFlag(dictFlag);
			bool bOnOff = mk == ModifierKeys.Control;
			if (!bReset && !bReenter && !bOn && !bOnOff) {
				return;
			}
			// The dictionary flag is toggled and its property raised on every path that reaches
			// here, before any dialog is shown.
			Stgs.ColorDict ^= dictFlag;
			string prop = cA == 'A' ? "ColorDictUserA" : cA == 'B' ? "ColorDictUserB" : "ColorDictUserC";
			OnPropertyChanged(prop);

			string sUD = "「" + UserDictName(cA) + "」";
			// A parameter longer than one character puts the dialogs over the color list.
			// Otherwise they go over PcDirect in the PickColor command or hidden-pick mode, and
			// over this window in all other cases.
			Window owner = dictParam.Length != 1 ? ColorList : (CArg.Cmd == ECmd.PickColor || (PickMeasure != EPickMeasure.Off && Stgs.PickHide)) ? PcDirect : (Window)this;
			string msg;
			string defName = "指定色 " + cA;
			if (bReset) {
				msg = "任意に登録できる色辞書 " + cA + sUD + "をリセットします。\r\n" +
					"色項目をすべて削除し、辞書名を既定値「" + defName + "」に戻します。";
				if (MsgBoxB.MBox(owner, msg, MsgBoxB.MBBtns.OKCancel) != MsgBoxB.MBResult.OK) {
					return;
				}
				ccd.Data = null;
				ccd.Name = defName;
				EnableUserDict(cA, false);
				UpdateDictNameHeader(cA);
				prop = cA == 'A' ? "TipUserDictA" : cA == 'B' ? "TipUserDictB" : "TipUserDictC";
				OnPropertyChanged(prop);
				return;
			}
			if (bOnOff) {
				msg = sUD + "の名前を設定します。\r\n\r\n" +
					"半角 20 文字相当（全角は半角の 2 文字分）以下とします。\r\n\r\n" +
					"空白にすると既定値（" + defName + "）に戻します。";
				// The text box starts with the current name and Tag with the default name; the new
				// name is read back from Tag after OnBtClickDictName.
				MBData mbdn = new MBData() { Owner = owner, Msg = msg, Btns = MBBtns.OKCancel, MsgImg = MBImage.None,
					TBox = UserDictName(cA), OnBtClick = OnBtClickDictName, Tag = defName
				};
				if (MBox(mbdn) != MBResult.OK) {
					return;
				}
				ccd.Name = (string)mbdn.Tag;
				prop = cA == 'A' ? "HdrUserDictA" : cA == 'B' ? "HdrUserDictB" : "HdrUserDictC";
				OnPropertyChanged(prop);
				ColorList?.SetTblkDictText();
				return;
			}

			msg =
				(bOn ?
					"任意に登録できる色辞書 " + cA + sUD + "に色は登録されていません。\r\n" +
					"キャンセルするか、必要により" : sUD + "に") +
				"色を登録します。\r\n\r\n" +

				(bOn ? "色の登録は" : null) + "［ファイル］ボタンでダイアログで選択するか、テキストボックスにパスを指定して［読み込み］ボタンを押します。\r\n" +
				(ccd.Data != null && ccd.Data.Length != 0 ? "（注意）既存のデータは破棄します。\r\n": null)  +
				"\n（参考 A）ファイルの文字コードは UTF-8 にします。ファイル内の書式は「RGB値 色名称」または「RGB値 色名称 備考」です。" +
				"各項目は Tab コード区切りで 1 行に 1 色記入します。「RGB値」は赤緑青を各 2 桁の 16 進数で、先頭が # または 0x でも構いません。" +
				"また A（不透明度）を含めて 8 桁でも構いません。全データに A の指定がない場合は不透明度は最大が指定されたものとみなします。" +
				"先頭が ;（セミコロン）の行はコメント行として扱います。" +
				"\r\n" +
				"（参考 B）色を一色ずつ登録/変更する別の方法もあります。";
			{
			// The custom buttons map to Yes (file dialog), OK (load from text box) and Cancel. Tag
			// carries the dictionary letter to OnBtClickDictFile.
			MBData mbd = new MBData() { Owner = owner, Msg = msg, MsgImg = MBImage.None, TBox = "",
					Btns = MBBtns.Custom, BtnsS = new string[] { "ファイル (_F)", "読み込み (_R)", "キャンセル (_C)" },
					ResS = new MBResult[] { MBResult.Yes, MBResult.OK, MBResult.Cancel },
					OnBtClick = OnBtClickDictFile, Tag = cA
				};
				MBox(mbd);
			}
			// Reached after the dialog closes; data is present only if OnBtClickDictFile loaded a file.
			if (bOn && ccd.Data != null && ccd.Data.Length != 0) {
				EnableUserDict(cA, true);
			}
		}

		/// <summary>
		/// 再登録は辞書名を変更しない(別途ボタンでできる)
		/// </summary>
		/// <param name="mb"></param>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnBtClickDictFile(Library.MsgBoxB mb, object sender, RoutedEventArgs e) {
			// Handles only buttons whose Tag is an MBResult. OK strips one leading and one
			// trailing quote from the typed path, and a missing path or file keeps the dialog open
			// with a message. Yes closes the dialog and shows a file dialog that is created once
			// and reused. Any other button just closes.
			if (!(sender is Button bt && bt.Tag is MBResult mbr)) { return; }
			char cA = (char)mb.Data.Tag;
			Window win = mb.Owner;
			string file;
			if(mbr == MBResult.OK){
				file = mb.TbMsg.Text;
				if (file == ""){
					MBox(mb, "ファイルのパスを指定してから［読み込み］を押します。");
					return;
				}
				if (file.StartsWith("\"")) {
					file = file.Substring(1);
				}
				if (file.EndsWith("\"")) {
					file = file.Substring(0, file.Length - 1);
				}
				if (File.Exists(file) == false) {
					MBox(mb, "指定されたファイルが見つかりません。");
					return;
				}
				mb.Close();
			}
			else if (mbr == MBResult.Yes) {
				mb.Close();
				if (OpenFileDialog == null) {
					OpenFileDialog = new Microsoft.Win32.OpenFileDialog() {
						Filter = "色データファイル (*.txt)|*.txt|全てのファイル (*.*)|*.*"
					};
				}
				if (OpenFileDialog.ShowDialog() != true) {
					mb.Close();
					return;
				}
				file = OpenFileDialog.FileName;
			}
			else {
				mb.Close();
				return;
			}

			// 色データ取得
			int nLine = 1, nEr = 0;
			const int nErMax = 15;
			List<CColor> lsColor = new List<CColor> { };
			List<string> lsEr = new List<string>();
			void Err(string er, bool err) {
				if (nEr++ < nErMax) {
					lsEr.Add(string.Format("{0} 行 {1} {2}", err ? "エラー" : "注意", nLine, er));
				}
			}
			CColorDict ccd = UserDict(cA);
			ccd.Date = DateTime.Now;
			try {
				using (var sr = new StreamReader(file, Encoding.UTF8)) {
					// At most 4999 lines are read; any lines after that are ignored without a
					// message.
					for (nLine = 1; nLine < 5000; nLine++) {
						string line = sr.ReadLine();
						if(line == null) { break; }
						// Lines starting with an ASCII or full-width semicolon are comments.
						if (line.StartsWith(";") || line.StartsWith("；")) {
							continue;
						}
						// Splits into at most three tab-separated fields with empty fields
						// dropped. A line of only tabs therefore has zero fields, and "\tRed"
						// yields "Red" as its first field.
						string[] sp = line.Split(new char[] { '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
						int nsp = sp.Length;
						if (nsp == 0) { Err("行が空です。", true); continue; }
						string s0 = sp[0];
						if (s0.StartsWith("#")) {
							s0 = s0.Substring(1);
						}
						else if (s0.StartsWith("0x", true, null)) {
							s0 = s0.Substring(2);
						}
						if (long.TryParse(s0, System.Globalization.NumberStyles.HexNumber, null, out long l) == false) {
							Err("RGB 値を読み取れません。" + sp[0], true); continue;
						}
						// Keeps the low 32 bits of the parsed value: "FF336699" becomes ARGB
						// 0xFF336699, while "336699" has alpha 0.
						Util.UnionLongInt uli = default;
						uli.SInt64 = l;
						int argb = uli.SInt32L;
						string name = nsp < 2 ? null : sp[1].Trim();
						if (nsp < 2) { Err("色名称が空白です。", false); }
						string info = nsp < 3 ? null : sp[2];
						lsColor.Add(new CColor() { Argb = argb, Name = name, Info = info, Dict = ccd, Line = nLine });
					}
				}
			}
			catch (Exception err) {
				Err("例外検出。" + err.Message, true);
			}
			if (nEr > nErMax) {
				lsEr.Add(csMore + string.Format(" {0} 件", nEr - nErMax));
			}

			int nColor = lsColor.Count;
			MBData mbd;
			string msg;
			// エラーの場合
			if (lsEr.Count != 0) {
				bool bErAll = nColor == 0;
				msg = string.Format("色データ読み取りで {0} 件のエラーです。", nEr) +
					(bErAll ? null : string.Format("\nエラーを除き {0} 色を設定します。", lsColor.Count)) +
					"\n\n" + string.Join("\n", lsEr);
				mbd = new MBData() { Owner = win, Msg = msg, Btns = bErAll ? MBBtns.OK : MBBtns.OKCancel };
				MBResult mbrEr = MBox(mbd);
				if (bErAll || mbrEr != MBResult.OK) {
					return;
				}
			}
			// Reached with no colors only when the file had no data lines, such as only comments.
			if (lsColor.Count == 0) {
				MBox(mb, "色データ項目がありません。");
				return;
			}
			ccd.Data = lsColor.ToArray();
			LsColorDictDict = (EColorDict)(-1);  // 色辞書の一覧を作り直させる
			// Alpha is filled in only when every entry has zero alpha, turning "336699" into
			// 0xFF336699. Because CColor is a reference type, this also changes the objects
			// already placed in ccd.Data.
			bool bOpacity = lsColor.Exists(co => (co.Argb & (255 << 24)) != 0);
			if(bOpacity == false) {
				foreach (CColor co in lsColor) {
					co.Argb = co.Argb | (255 << 24);
				}
			}
			List<string> lsDup = new List<string>();
			int nDup = 0;
			void AddDup(string du) {
				if (nDup++ < nErMax) {
					lsDup.Add(du);
				}
			}
			// 重複チェック
			for (int i = 0; i < nColor - 1; i++) {
				CColor co0 = lsColor[i];
				string name = co0.Name;
				int argb = co0.Argb;
				for (int j = i + 1; j < nColor; j++) {
					CColor co = lsColor[j];
					if (name == co.Name) {
						AddDup(string.Format("名前重複 行 {0}({1}{2:X6} {3})と ", co0.Line, Stgs.ColorPrefixStr, argb & 0xffffff, name) +
							string.Format("行 {0}({1}{2:X6})", co.Line, Stgs.ColorPrefixStr, co.Argb & 0xffffff));
					}
					if (argb == co.Argb) {
						AddDup(string.Format("色重複 行 {0}({1}{2:X6} {3})と ", co0.Line, Stgs.ColorPrefixStr, argb & 0xffffff, name) +
							string.Format("行 {0}({1})", co.Line, co.Name));
					}

				}
			}
			if (nDup > nErMax) {
				lsDup.Add(csMore + string.Format(" {0} 件", nDup - nErMax));
			}

			string sDup = nDup == 0 ? null : string.Format("\n\n（参考）{0} 件の重複があります。\n{1}", nDup , string.Join("\n", lsDup));
			msg = string.Format("「{0}」に {1} 色を読み取りました。{2}", UserDictName(cA), lsColor.Count, sDup) +
				(bOpacity ? null : "\n\n不透明度の指定が 1 つもなかったので全て最大にしました。");
			MBox(win, msg);

			// Raises the tooltip property so the new count and date are shown.
			OnPropertyChanged(cA == 'A' ? "TipUserDictA" : cA == 'B' ? "TipUserDictB" : "TipUserDictC");

		}
		#endregion

		/// <summary>
		/// Shown becomes true once the window's content has first rendered.
		/// </summary>
		protected override void OnContentRendered(EventArgs e) {
			base.OnContentRendered(e);
			Shown = true;
		}

	}
}
