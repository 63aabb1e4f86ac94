using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Library;
using static Library.NativeMethods;
using ZXing;
using Bitmap = System.Drawing.Bitmap;

namespace WinImage {
	public partial class MainWindow {

		#region 色採取

		// 採取した色をステータスに表示し、設定によりコピーする
		private void PickColorProcMw(bool log, bool direct) {
			// StatusPickColor may return null, in which case the prefixed RGB text is shown
			// instead.
			string s = StatusPickColor(direct, out string rgb, out string prfRgb) ?? prfRgb;
			// Without logging, the text only goes to the status bar; history, copy and the colour
			// list stay untouched.
			if (!log) {
				PickColorResultNotLog = WriteStatus(s, false, false);
				return;
			}
			PickColorLast = rgb;
			PickColorLastArgb = Pixel;
			PickColorResult = s;
			Color c = Util.FromArgb(Pixel);
			CopyColorMode mode = new CopyColorMode { cpy = Stgs.PickColorCopy };
			string copy = mode.cpy switch {
				ECopyColor.Monitor => ColorMoniText(true),
				ECopyColor.ColorHex => prfRgb,
				ECopyColor.Color255 or ECopyColor.ColorDec => FormatColorValue(c.R, ref mode) + ", " + FormatColorValue(c.G, ref mode) + ", " + FormatColorValue(c.B, ref mode),
				ECopyColor.Result => s,
				_ => null
			};
			WriteStatus(s, false, true);
			if (copy != null) ClipboardSetText(copy, "色のコピー失敗。", this, false);
			OnPropertyChanged(nameof(PickColorReady));
			ColorList?.SetTopItem(this, Pixel, ColorName(c, Stgs.ColorName == EColorName.Near) ?? "", false);
		}

		// 色の採取/作成履歴に記録する。同じ色（採取は同じ位置、作成は同じ種類）は最新に移す
		internal static void HistColor(CColorHist h, bool pick) {
			List<CColorHist> ls = pick ? LsColorHistP : LsColorHistM;
			// Picked colours match on ARGB and screen position; made colours match on ARGB and
			// Kind.
			int i = ls.FindIndex(o => o.Argb == h.Argb && (pick ? o.X == h.X && o.Y == h.Y : o.Kind == h.Kind));
			if (i >= 0) {
				// A re-added entry keeps the Keep flag of the one it replaces.
				h.Keep = ls[i].Keep;
				ls.RemoveAt(i);
			}
			// The newest entry is always at the end, so the first unkept entry is the oldest.
			ls.Add(h);
			// 保持していない古いものから消す
			if (ls.Count > ciHistMax && ls.FindIndex(o => !o.Keep) is int j && j >= 0) ls.RemoveAt(j);
			// The timestamp marks the list as changed.
			if (pick) LsColorHistPD = DateTime.Now; else LsColorHistMD = DateTime.Now;
		}

		// 履歴項目: 再採取（色一覧の先頭、必要によりカーソル移動）、Shift+ 消去、Control+ 保持切替、Shift+Control+ 値コピー
		private static void MenuColorHistItemClick(object sender, RoutedEventArgs e) {
			if (!(sender is MenuItem mi && mi.Tag is CColorHist hist)) return;
			bool pick = hist.Kind == EMakeColor.Pick;
			List<CColorHist> ls = pick ? LsColorHistP : LsColorHistM;
			// Modifiers must match exactly; any other combination, such as one with Alt, does
			// nothing.
			switch (Keyboard.Modifiers) {
				case ModifierKeys.Shift:
					ls.Remove(hist);
					mi.Visibility = Visibility.Collapsed;
					break;
				case ModifierKeys.Control:
					hist.Keep = !hist.Keep;
					if (mi.Icon is TextBlock tb) tb.Text = hist.Keep ? "✓" : null;
					break;
				case ModifierKeys.Shift | ModifierKeys.Control:
					ClipboardSetText(MakeColor.TextRgb(hist.Argb, EMakeColorRgb.Hex), "値のコピー失敗。", Window.GetWindow(mi), false);
					// Copying leaves the list as it is, so the change time is not updated.
					return;
				case ModifierKeys.None:
					ColorList?.SetTopItem(null, hist.Argb, ColorName(Util.FromArgb(hist.Argb), Stgs.ColorName == EColorName.Near) ?? "", false);
					if (pick && Stgs.RePickMouse) MoveMouse.To(hist.X, hist.Y);
					return;
				default:
					return;
			}
			if (pick) LsColorHistPD = DateTime.Now; else LsColorHistMD = DateTime.Now;
		}

		// 履歴の消去（保持は残す）。Shift+ では確認なしで全消去
		private static void MenuColorHistRemoveClick(object sender, RoutedEventArgs e) {
			if (!(sender is MenuItem mi && mi.Tag is List<CColorHist> ls)) return;
			// The pick list is identified by reference, not by content.
			bool pick = ls == LsColorHistP;
			if (Keyboard.Modifiers == ModifierKeys.Shift) {
				ls.Clear();
			}
			else {
				if (MsgBoxB.MBox(Window.GetWindow(mi), "色の" + (pick ? "採取" : "作成") + "履歴を消去します。（保持する項目は残します）", MsgBoxB.MBBtns.OKCancel) != MsgBoxB.MBResult.OK) return;
				ls.RemoveAll(h => !h.Keep);
			}
			if (pick) LsColorHistPD = DateTime.Now; else LsColorHistMD = DateTime.Now;
		}

		// マウス・カーソルを速さ Speed［画素/秒］で移動する
		internal static class MoveMouse {
			internal static double Speed = 1000;
			internal static IDisposable TmMoveMouse;
			const int Interval = 15;

			internal static void To(int x, int y) {
				// A new move cancels one still in progress.
				TmMoveMouse?.Dispose();
				TmMoveMouse = null;
				if (!NativeMethods.GetCursorPos(out NativeMethods.POINT p)) return;
				double dx = x - p.X, dy = y - p.Y, len = Math.Sqrt(dx * dx + dy * dy);
				// Each tick covers Speed × Interval / 1000 pixels: at 1000 px/s and 15 ms that is
				// 15 px, so 100 px takes ceil(100/15) = 7 ticks.
				int steps = (int)Math.Ceiling(len / (Speed * Interval / 1000));
				// A distance of one tick or less jumps straight to the target.
				if (steps <= 1) { NativeMethods.SetCursorPos(x, y); return; }
				int n = 0;
				TmMoveMouse = new System.Threading.Timer(_ => {
					n++;
					// Each position is computed from the start point p, so rounding does not
					// accumulate, and the last tick (n == steps) lands exactly on (x, y).
					NativeMethods.SetCursorPos((int)Math.Round(p.X + dx * n / steps), (int)Math.Round(p.Y + dy * n / steps));
					if (n >= steps) TmMoveMouse?.Dispose();
				}, null, 0, Interval);
			}
		}

		#endregion

		#region 色辞書

		// 選択されている色辞書が変わっていたら色辞書の一覧を作り直す
		internal static void UpdateLsColorDictIf() {
			EColorDict cd = Stgs.ColorDict;
			// The JIS dictionary is built only once, so the Munsell setting applies only at the
			// first build.
			if (ColorDcJis == null) {
				// JIS の色名は設定によりマンセル値（備考）を名前に付ける
				ColorDcJis = new CColorDict { Id = 'S', Name = "JIS の色名" };
				ColorDcJis.Data = Stgs.ColorJisMunsell
					? ColorsJis.Select(o => { CColor n = o.Clone(); if (!string.IsNullOrEmpty(o.Info)) n.Name += " " + o.Info; return n; }).ToArray()
					: ColorsJis;
			}
			else if (cd == LsColorDictDict) return;
			var ls = new List<CColor>();
			void Add(EColorDict f, CColorDict dict) {
				if (!cd.HasFlag(f) || dict?.Data == null) return;
				foreach (CColor co in dict.Data) {
					// A colour keeps the first dictionary it was assigned to.
					co.Dict ??= dict;
					ls.Add(co);
				}
			}
			// The call order sets the list order: user dictionaries first, then JIS, Japan,
			// Windows and system colours.
			Add(EColorDict.UserA, Stgs.ColorDictA);
			Add(EColorDict.UserB, Stgs.ColorDictB);
			Add(EColorDict.UserC, Stgs.ColorDictC);
			Add(EColorDict.Jis, ColorDcJis);
			Add(EColorDict.Japan, ColorDcJapan);
			Add(EColorDict.Windows, ColorDcWin);
			Add(EColorDict.WinSys, ColorDcSys);
			LsColorDict = ls;
			LsColorDictDict = cd;
		}

		// 辞書名入力の［OK］: 半角 20 文字相当以下、空白は既定名（Data.Tag）。結果は Data.Tag
		private void OnBtClickDictName(MsgBoxB mb, object sender, RoutedEventArgs e) {
			if (!(sender is Button bt && bt.Tag is MsgBoxB.MBResult res)) return;
			if (res != MsgBoxB.MBResult.OK) {
				mb.Close();
				return;
			}
			string text = mb.TbMsg.Text.Trim(), name;
			// An empty entry takes the default name passed in Data.Tag.
			if (text == "") {
				name = (string)mb.Data.Tag;
			}
			else {
				// LimitWidth shortens text that is too wide, so a changed result means the input
				// was too long; full-width characters count as two.
				name = Util.LimitWidth(text, 20, "");
				if (name != text) {
					MsgBoxB.MBox(mb, "長過ぎます。半角 20 文字相当（全角は半角の 2 文字分）以下とします。");
					return;
				}
				// アクセスキーとみなされないように
				name = name.Replace("_", "__");
			}
			mb.Data.Tag = name;
			mb.MessageBoxResult = MsgBoxB.MBResult.OK;
			mb.Close();
		}

		// 任意に登録できる色辞書の有効/無効
		private void EnableUserDict(char id, bool on) {
			// Any id other than 'A' or 'B' is treated as 'C'.
			if (id == 'A') ColorDictUserA = on;
			else if (id == 'B') ColorDictUserB = on;
			else ColorDictUserC = on;
		}

		// 辞書名の表示を更新する
		private void UpdateDictNameHeader(char id) {
			OnPropertyChanged(id == 'A' ? "HdrUserDictA" : id == 'B' ? "HdrUserDictB" : "HdrUserDictC");
			ColorList?.SetTblkDictText();
		}

		#endregion

		#region QR/BAR

		private RenderTargetBitmap QrBarBmp;

		// QR/BAR 読み取り。結果を表示し、OK でコピー（Shift+ 詳細、Control+ 生データを付加）、
		// はい で開く/実行、Shift+ キャンセルで詳細表示を切り替えて再読み取り
		private void DecodeQrBarBody() {
			HideQrBarLoc(true);
			if (!ReadyWinImg || !(WinImg.Source is BitmapSource src)) {
				WriteStatus("QR/BAR 読み取りする画像がありません。", true, true);
				return;
			}
			CQrBar q = StgsQrBar;
			QrBarOpts = new ZXing.Common.DecodingOptions {
				TryHarder = q.TryHarder, TryInverted = q.TryInverted, PureBarcode = q.PureBarcode,
				AssumeCode39CheckDigit = q.AssumeCode39CheckDigit, AssumeGS1 = q.AssumeGS1, AssumeMSICheckDigit = q.AssumeMSICheckDigit,
				ReturnCodabarStartEnd = q.ReturnCodabarStartEnd, UseCode39ExtendedMode = q.UseCode39ExtendedMode,
				UseCode39RelaxedExtendedMode = q.UseCode39RelaxedExtendedMode,
				CharacterSet = q.CharSet == 0 ? null : CharSets[q.CharSet]
			};
			QrBarReader = new ZXing.Presentation.BarcodeReader { AutoRotate = q.AutoRotate, Options = QrBarOpts };
			// 表示のまま（拡大、回転、伸縮）読み取り、位置表示を GridWinImg の座標に合わせる
			Rect shown = Rect.Transform(new Rect(0, 0, WinImg.ActualWidth, WinImg.ActualHeight), TgWinImg.Value);
			// The render size is the shown size scaled from standard DPI to the image DPI; with
			// DpiX twice cfStdDpi, 200 becomes 400. The minimum of 1 is needed because
			// RenderTargetBitmap rejects a zero size.
			var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(shown.Width * src.DpiX / cfStdDpi)),
				Math.Max(1, (int)Math.Round(shown.Height * src.DpiY / cfStdDpi)), src.DpiX, src.DpiY, PixelFormats.Pbgra32);
			bmp.Render(WinImg);
			QrBarBmp = bmp;
			// DecodeMultiple returns null when nothing is found.
			Result[] results = QrBarReader.DecodeMultiple(bmp) ?? new Result[0];
			QrBarResults.Clear();
			foreach (Result r in results) {
				// 2 次元コードの重複（同じ内容）は設定により除く
				bool d2 = r.BarcodeFormat is BarcodeFormat.QR_CODE or BarcodeFormat.DATA_MATRIX or BarcodeFormat.AZTEC or BarcodeFormat.PDF_417 or BarcodeFormat.MAXICODE;
				// One-dimensional codes are never deduplicated; two-dimensional ones are treated
				// as duplicates only when both format and text match.
				if (d2 && !q.Show2DDup && QrBarResults.Exists(o => o.Result.BarcodeFormat == r.BarcodeFormat && o.Result.Text == r.Text)) continue;
				QrBarResults.Add(new CQrResult { Result = r });
			}
			int len = QrBarResults.Count;
			if (len == 0) {
				WriteStatus("QR/BAR 読み取り失敗", true, false);
				MsgBoxB.MBox(new MsgBoxB.MBData {
					Owner = this, Msg = "QR/BAR を読み取れませんでした。", MsgImg = MsgBoxB.MBImage.Warning,
					Pos = (MsgBoxB.MBDlg)(mb => {
						// The dialog starts off-screen and is placed only once its content has
						// rendered.
						mb.Top = cdOutScreen;
						mb.ContentRendered += delegate { SetDialogLoc(mb, mb.Data.Owner, StgsQrBar.DecLocErr); };
						mb.Closing += delegate { StgsQrBar.DecLocErr = Stgs.LocCom = new Point(mb.Left, mb.Top); };
					})
				});
				return;
			}
			QrBarOrientation(bmp);
			if (q.ShowLoc) for (int i = 0; i < len; i++) DrawQrBarLoc(i, bmp);

			bool detail = q.Detail;
			var lsText = new List<string>();
			var lsD = new List<string>();
			var lsR = new List<string>();
			for (int i = 0; i < len; i++) {
				CQrResult qr = QrBarResults[i];
				Result r = qr.Result;
				string s = r.Text ?? "";
				// 改行以外の制御文字を含めばエスケープして表示
				if (s.Replace("\r\n", "").Any(char.IsControl)) s = csQrBarEsc + Regex.Escape(s);
				// Numbering is added only when there is more than one result.
				string no = len == 1 ? null : $"（{i + 1}）";
				lsText.Add(no + s);
				string meta = r.ResultMetadata == null ? null : string.Concat(r.ResultMetadata
					.Where(m => m.Key != ResultMetadataType.ORIENTATION && m.Key != ResultMetadataType.BYTE_SEGMENTS)
					.Select(m => $"、{m.Key} {m.Value}"));
				lsD.Add(no + $"{r.BarcodeFormat}、向き {qr.Orientation}" + meta + "\r\n" + s);
				// The raw bytes are shown as spaced hex, e.g. "0A 1B".
				if (r.RawBytes != null && r.RawBytes.Length != 0) lsR.Add(no + BitConverter.ToString(r.RawBytes).Replace("-", " "));
			}
			string resultText = string.Join("\r\n", lsText);
			string resultD = string.Join("\r\n\r\n", lsD);
			string raw = lsR.Count == 0 ? null : "\r\n\r\n生データ\r\n" + string.Join("\r\n", lsR);
			// The open/execute button exists only for a single result, so it acts on that result's
			// unescaped text.
			string firstText = QrBarResults[0].Result.Text;
			WriteStatus($"QR/BAR 読み取り {len} 件", false, true);

			MsgBoxB.MBox(new MsgBoxB.MBData {
				Owner = this, Msg = detail ? resultD : resultText, MsgImg = MsgBoxB.MBImage.None, Modal = false,
				Title = $"QR/BAR 読み取り {len} 件",
				Btns = MsgBoxB.MBBtns.Custom,
				BtnsS = len == 1 ? new[] { "コピー (_C)", "開く/実行 (_O)", "閉じる (_X)" } : new[] { "コピー (_C)", "閉じる (_X)" },
				ResS = len == 1 ? new[] { MsgBoxB.MBResult.OK, MsgBoxB.MBResult.Yes, MsgBoxB.MBResult.Cancel } : new[] { MsgBoxB.MBResult.OK, MsgBoxB.MBResult.Cancel },
				Pos = (MsgBoxB.MBDlg)(mb => {
					mb.Top = cdOutScreen;
					mb.ContentRendered += delegate { SetDialogLoc(mb, this, StgsQrBar.DecLoc); };
				}),
				OnNew = mb => {
					QrBarMBox = mb;
					// 長い結果はスクロールする
					mb.SViewer.MaxHeight = SizeDefault.Height - 81;
					mb.SViewer.MaxWidth = SizeDefault.Width - 16;
					mb.SViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
					mb.SViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
					(len == 1 ? mb.BtC : mb.BtB).ToolTip = "Shift+ 「詳細情報表示」を\r\n切り替えて再読み取り";
					mb.WindowStartupLocation = WindowStartupLocation.Manual;
					mb.ResizeMode = ResizeMode.CanResizeWithGrip;
					mb.MinWidth = 300;
					mb.MinHeight = 150;
					mb.Closing += (s1, e1) => {
						// The modifiers are read as the dialog closes, i.e. when the button is
						// pressed.
						ModifierKeys m = Keyboard.Modifiers;
						StgsQrBar.DecLoc = Stgs.LocCom = new Point(mb.Left, mb.Top);
						QrBarMBox = null;
						switch (mb.MessageBoxResult) {
							case MsgBoxB.MBResult.OK:
								// Shift copies the detailed text only when detail mode is on;
								// Control appends raw data only when there is some.
								bool cD = detail && m.HasFlag(ModifierKeys.Shift), cR = raw != null && m.HasFlag(ModifierKeys.Control);
								ClipboardSetText((cD ? resultD : resultText) + (cR ? raw : null), "コピー失敗。", this, false);
								break;
							case MsgBoxB.MBResult.Yes:
								ExecuteCmd(firstText, out Exception ex);
								if (ex != null) WriteStatus("実行/開く失敗。" + ex.Message, true, true);
								break;
							case MsgBoxB.MBResult.Cancel:
							case MsgBoxB.MBResult.No:
								// Only Shift on its own triggers a re-read.
								if (m == ModifierKeys.Shift) {
									QrBarDetail = !QrBarDetail;
									// The re-read is posted back to the dispatcher because
									// ContinueWith may run on a pool thread. Background priority
									// lets the closing dialog finish first.
									Util.Delay(250).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(DecodeQrBar), DispatcherPriority.Background));
								}
								break;
						}
					};
				}
			});
		}

		// 位置表示のダブルクリックで、生の位置表示と通常の表示を切り替える
		private void ToRaw(MouseButtonEventArgs e) {
			e.Handled = true;
			// The mode toggles even before any decode, but redrawing needs the last rendered
			// bitmap.
			StgsQrBar.Loc = StgsQrBar.Loc == CQrBar.ELoc.Raw ? CQrBar.ELoc.Normal : CQrBar.ELoc.Raw;
			if (QrBarBmp == null) return;
			for (int i = 0; i < QrBarResults.Count; i++) DrawQrBarLoc(i, QrBarBmp);
		}

		// 画像の上下左右に色 argb の余白を付加した画像
		private static BitmapSource ApplyPadding(BitmapSource src, int argb, int left, int top, int right, int bottom) {
			// Converting to Bgra32 makes each pixel exactly one int in px.
			if (src.Format != PixelFormats.Bgra32) src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
			int w = src.PixelWidth, h = src.PixelHeight, nw = w + left + right, nh = h + top + bottom;
			int[] px = new int[nw * nh];
			// The whole buffer is filled with the padding colour first; the source then overwrites
			// the interior.
			for (int i = 0; i < px.Length; i++) px[i] = argb;
			// Rows are copied with the padded stride, starting at (left, top). For example, w = 10
			// with left = right = 2 gives nw = 14, and top = 3 puts the first source pixel at 3 ×
			// 14 + 2 = 44.
			src.CopyPixels(new Int32Rect(0, 0, w, h), px, nw * 4, top * nw + left);
			var wb = new WriteableBitmap(nw, nh, src.DpiX, src.DpiY, PixelFormats.Bgra32, null);
			wb.WritePixels(new Int32Rect(0, 0, nw, nh), px, nw * 4, 0);
			return wb;
		}

		#endregion

		#region PIP

		// PIP 個別メニュー: 表示/非表示切替、Shift+ 情報表示、Control+ 削除
		private void BtPipMenuOpening(object sender, ContextMenuEventArgs e) {
			List<CPipItem> ls = Stgs.Pip.List;
			var items = new List<MenuItem>();
			for (int i = 0; i < ls.Count; i++) {
				CPipItem pi = ls[i];
				var mi = new MenuItem {
					Header = (pi.Error != null ? "PIP エラー" : Pip.TitleStr(pi)).Replace("_", "__") + $" (_{Util.sSck(i, true)})",
					Tag = pi, IsChecked = pi.Error == null && pi.Visible,
					ToolTip = "表示/非表示切替\r\nShift+ 情報表示\r\nControl+ 削除"
				};
				// pi is declared inside the loop, so each handler captures its own item.
				mi.Click += (s1, e1) => {
					switch (Keyboard.Modifiers) {
						case ModifierKeys.None:
							// エラー時は表示のみ
							if (pi.Error != null) {
								MsgBoxB.MBox(this, "この PIP はエラーにより表示/非表示切替はできません。\r\n（「情報表示」「削除」はできます）\r\n\r\nエラー内容：" + pi.Error);
								return;
							}
							pi.Visible = !pi.Visible;
							// ShowActivated is set before the window becomes visible so that
							// showing it activates the window.
							if (pi.Visible) pi.Pip.ShowActivated = true;
							pi.Pip.Visibility = pi.Visible ? Visibility.Visible : Visibility.Hidden;
							break;
						case ModifierKeys.Shift:
							Pip.ShowInfo(pi, this);
							break;
						case ModifierKeys.Control:
							// 指定方法がヒットテストだと Pip が無いことも
							if (pi.Pip == null) ls.Remove(pi);
							else pi.Pip.Close();
							break;
					}
				};
				items.Add(mi);
			}
			MenuPipEach.ItemsSource = items;
			MenuPipEach.IsEnabled = items.Count != 0;
		}

		#endregion

		#region 入力ダイアログの値（MenuInputClick）

		// 入力の項目（, または 、区切り、前後の空白を除く）
		static string[] InputItems(string s) => UpcZenToHan(s).Split(',').Select(x => x.Trim()).ToArray();

		// 0 以上の整数
		internal static bool IsDigitS(string s, out uint u) => uint.TryParse(Util.NormalizeString(s ?? "").Trim(), out u);

		// 「上下左右」「左右、上下」「左、上、右、下」の画素数（0～1000）
		internal static bool IsDigitRectOrS(string s, out RECT rc) {
			rc = default;
			string[] a = InputItems(s);
			var v = new int[a.Length];
			if (a.Length != 1 && a.Length != 2 && a.Length != 4) return false;
			for (int i = 0; i < a.Length; i++) {
				if (!int.TryParse(a[i], out v[i]) || v[i] < 0 || v[i] > 1000) return false;
			}
			rc = a.Length == 4 ? new RECT { Left = v[0], Top = v[1], Right = v[2], Bottom = v[3] }
				: new RECT { Left = v[0], Right = v[0], Top = v[a.Length - 1], Bottom = v[a.Length - 1] };
			return true;
		}

		// 0 以上の有限の数値
		internal const NumberStyles DigitAll = NumberStyles.Float | NumberStyles.AllowThousands;
		internal static bool IsDigitZ(string s, out double d, NumberStyles ns)
			=> double.TryParse(Util.NormalizeString(s ?? "").Trim(), ns, null, out d) && d >= 0 && !double.IsInfinity(d);

		// 先頭の項目が空白でない
		internal static bool IsText1(string s, out string[] items) => (items = InputItems(s))[0] != "";

		// 色 1 つ（不透明度も可）
		internal static bool IsColor1Z(string s, out string[] items, out int argb, out bool alpha) {
			argb = 0;
			alpha = false;
			if (!IsText1(s, out items) || items.Length != 1) return false;
			if (!ParseColor(items[0], ref argb, true)) return false;
			// The colour counts as having alpha if any alpha bit is set.
			alpha = (argb & ~0xFFFFFF) != 0;
			return true;
		}

		// 「背景の色」「背景の色、前景の色」「背景の色、前景の色、画像背景の色」
		// 前景は省略時は背景の明るさにより黒か白、画像背景は省略時は背景と同じ
		internal static bool IsColor1(string s, out string[] items, out int bg, out int fg, out int img) {
			// Current settings are preset, so omitted items keep them; a missing foreground is
			// recomputed below.
			bg = Stgs.Background; fg = Stgs.Foreground; img = Stgs.ImageBack;
			if (!IsText1(s, out items) || items.Length > 3) return false;
			if (!ParseColor(items[0], ref bg)) return false;
			if (items.Length > 1 ? !ParseColor(items[1], ref fg) : false) return false;
			if (items.Length > 2 ? !ParseColor(items[2], ref img) : false) return false;
			// The foreground becomes black on a bright background and white otherwise, with
			// cdBright as the threshold.
			if (items.Length < 2) fg = Util.PerceivedBrightness(bg) > cdBright ? 0 : 0xFFFFFF;
			if (items.Length < 3) img = bg;
			return true;
		}

		// 不透明度の指定がない色は以前の不透明度にする
		internal static int ColorA(int argb, int prev) => (argb & ~0xFFFFFF) != 0 ? argb : argb | (prev & ~0xFFFFFF);

		internal static void ForEachOpenWinTest(Action<WinTest> action) {
			// A snapshot is used, so the action may close windows and change LsWinTest.
			foreach (WinTest win in WinTest.LsWinTest.ToArray()) action(win);
		}

		// 全ての本体に
		internal static void LsSet(Action<MainWindow> action) => LsMain.ForEach(action);

		// 背景パネル表示後の待ち時間の表示を更新し、色採取中でモニター表示中か
		private bool OnBackPanelDelayChanged() {
			OnPropertyChanged(nameof(BackPanelDelayTip));
			OnPropertyChanged(nameof(TipShadow));
			return BdPick.IsVisible;
		}

		// 背景パネルの色の更新
		private void UpdateShadowLine(object _) => LsSet(mw => mw.SetBrBackPlate());

		// 表示の色の更新
		private static void AfterForeBackChanged() {
			foreach (MainWindow mw in LsMain) mw.SetForeBack();
			if (Stgs.PickMeasure != EPickMeasure.Off) {
				bool pc = !Stgs.PickMeasure.HasFlag(EPickMeasure.Measure);
				// Only a monitor whose background is the default follows the display colours.
				if ((pc ? (CMoni)Stgs.ColorMoni : Stgs.MeasMoni).BgColor == EMoniBgColor.Default) SetMoniValue(pc);
			}
		}

		// 色作成の 1 行の色数の変更: 行数、色数を合わせて再起動する
		private void MinSizeSet() {
			CMakeColor mc = Stgs.MakeColor;
			int cols = Math.Max(1, mc.GridCols);
			// Rows are 100 / cols, and Colors is rounded down to whole rows, with at least one
			// row. With cols 7 and 50 colours, rows become 14 and colours 7 × 7 = 49.
			mc.GridRows = 100 / cols;
			mc.Colors = Math.Max(1, Math.Min(mc.GridRows, mc.Colors / cols)) * cols;
			Restart(out string err);
			if (err != null) WriteStatus(err, true, true);
		}

		// マージン（StgsQrBar.MarginS）を画像に付加する
		private void ApplyStgsMargin() {
			// An invalid margin string leaves everything unchanged.
			if (!IsDigitRectOrS(StgsQrBar.MarginS, out RECT m)) return;
			// MarginM is stored even when there is no image to apply it to.
			StgsQrBar.MarginM = new MARGINS(m.Left, m.Top, m.Right, m.Bottom);
			if (!ReadyWinImg) return;
			QrBarApplyMargin(m.Left, m.Top, m.Right, m.Bottom);
			WriteStatusMarginIf(StgsQrBar.MarginM, false);
		}

		// 線の色（不透明度も可）、太さ、マーク幅
		internal sealed class CLineInput {
			readonly bool Integ;
			internal CLineInput(bool integ) { Integ = integ; }
			internal void SetLine(string text) {
				string[] a = InputItems(text);
				int c = Integ ? Stgs.MeasIntegColor : Stgs.MeasLineColor;
				double th = 0, mk = 0;
				// The integration line takes only colour and thickness; the measuring line also
				// takes a mark size.
				if (a.Length > (Integ ? 2 : 3) || !ParseColor(a[0], ref c, true)
					|| a.Length > 1 && (!double.TryParse(a[1], out th) || th <= 0)
					|| a.Length > 2 && (!double.TryParse(a[2], out mk) || mk <= 0)) {
					MsgBoxB.MBox("線の指定（" + text + "）が不正です。");
					return;
				}
				// NaN means "not given": the current value is kept.
				Set(c, a.Length > 1 ? th : double.NaN, a.Length > 2 ? mk : double.NaN);
			}
			internal void SetLineDef() => Set(Integ ? ciMeasIntegColorDefault : ciMeasLineColorDefault, cdMeasLineThicknessDefault, Integ ? double.NaN : cdMeasLineMarkSizeDefault);
			void Set(int c, double th, double mk) {
				if (Integ) {
					Stgs.MeasIntegColor = c;
					SetIfFinite(th, ref Stgs.MeasIntegThickness);
					// A colour with no alpha bits is drawn opaque, since ~0xFFFFFF is 0xFF000000.
					var br = new SolidColorBrush(Util.FromArgb((c & ~0xFFFFFF) == 0 ? c | ~0xFFFFFF : c));  // NewIntegLine と同じ
					if (PcDirect != null) foreach (var ln in PcDirect.LsIntegLine) { ln.Stroke = br; ln.StrokeThickness = Stgs.MeasIntegThickness; }
					foreach (MainWindow mw in LsMain) {
						// Thickness is divided by the image scale so lines keep their on-screen
						// width; a scale of 0 is treated as 1.
						double scl = mw.SctWinImg.ScaleX == 0 ? 1 : mw.SctWinImg.ScaleX;
						foreach (var ln in mw.LsIntegLine) { ln.Stroke = br; ln.StrokeThickness = Stgs.MeasIntegThickness / scl; }
					}
				}
				else {
					Stgs.MeasLineColor = c;
					SetIfFinite(th, ref Stgs.MeasLineThickness);
					if (!double.IsNaN(mk)) Stgs.MeasLineMarkSize = mk;
					SetMeasLine();
				}
			}
		}
		internal static readonly CLineInput MeasLineO = new CLineInput(false), MeasIntegLO = new CLineInput(true);

		// QR/BAR 位置表示「色、太さ、形式」
		private void SetQrBarLoc(string text) {
			string[] a = InputItems(text);
			int c = StgsQrBar.LocColor;
			double th = StgsQrBar.LocWidth;
			CQrBar.ELoc loc = StgsQrBar.Loc;
			// The first letter of the third item maps N/R/C to ELoc 0/1/2, so the enum order must
			// match "NRC". An empty item gives '\0', which is not found, so it is rejected.
			int i = a.Length > 2 ? "NRC".IndexOf(a[2].ToUpper().FirstOrDefault()) : (int)loc;
			if (a.Length > 3 || !ParseColor(a[0], ref c) || a.Length > 1 && (!double.TryParse(a[1], out th) || th <= 0) || i < 0) {
				MsgBoxB.MBox(this, "位置表示の指定（" + text + "）が不正です。");
				return;
			}
			StgsQrBar.LocColor = c;
			StgsQrBar.LocWidth = th;
			StgsQrBar.Loc = (CQrBar.ELoc)i;
			LsSet(mw => mw.SetQrBarLocControl(null));
		}
		// 位置表示を既定値に
		private void SetQrBarLocDef() {
			StgsQrBar.LocColor = ciMeasLineColorDefault;
			StgsQrBar.LocWidth = 5d;
			StgsQrBar.Loc = CQrBar.ELoc.Normal;
			LsSet(mw => mw.SetQrBarLocControl(null));
		}
		// マージン、トリミングの表示を更新し、トリミングの指定（TrimStr）で画像をトリミングする（owner は入力ボックス）
		private void SetQrBarMarginTrim(Window owner) {
			SetQrBarMargin(true);
			SetQrBarTrim(true);
			if (!ReadyWinImg || string.IsNullOrWhiteSpace(StgsQrBar.TrimStr)) return;
			if (QrBarTrimInput(owner, InputItems(StgsQrBar.TrimStr), out bool auto) && !auto) WriteStatus("トリミング " + StgsQrBar.TrimStr, false, true);
		}
		// トリミングか所の「色、不透明度」
		private void SetQrBarTrimColor(string text) {
			string[] a = InputItems(text);
			int c = StgsQrBar.TrimRgb;
			double op = StgsQrBar.TrimOpacity;
			// Opacity must lie between 0.005 and 1.
			if (a.Length > 2 || !ParseColor(a[0], ref c) || a.Length > 1 && (!double.TryParse(a[1], out op) || op < 0.005 || op > 1)) {
				MsgBoxB.MBox(this, "トリミングか所の指定（" + text + "）が不正です。");
				return;
			}
			StgsQrBar.TrimRgb = c;
			StgsQrBar.TrimOpacity = op;
			SetQrBarTrim(true);
		}
		private void SetQrBarTrimColorDef() {
			StgsQrBar.TrimRgb = 0x00FFFF;
			StgsQrBar.TrimOpacity = 0.6;
			SetQrBarTrim(true);
		}

		// 画像範囲の枠線「色、太さ、不透明度」
		private void SetGiaBdr(string text) {
			string[] a = InputItems(text);
			int c = StgsGia.BdrColor;
			double th = StgsGia.BdrThickness, al = StgsGia.BdrAlpha;
			Rect moni = MoniInfo.RectMoni;
			if (a.Length > 3 || !ParseColor(a[0], ref c)
				|| a.Length > 1 && (!double.TryParse(a[1], out th) || th <= 0 || th > Math.Min(moni.Width, moni.Height))
				|| a.Length > 2 && (!double.TryParse(a[2], out al) || al < 0.005 || al > 1)) {
				MsgBoxB.MBox(this, "枠線の指定（" + text + "）が不正です。");
				return;
			}
			StgsGia.BdrColor = c;
			StgsGia.BdrThickness = th;
			StgsGia.BdrAlpha = al;
			GetImageArea.This?.SetBorder();
		}

		#endregion

		#region その他

		// 色採取、測長、色一覧、試し表示、画像範囲の簡易説明。［もっと詳細に］で説明書を開く
		static void ShowHelpMBox(EHelp eHelp) {
			if (eHelp == EHelp.Color) eHelp = EHelp.PickColor;	// 色採取中の Shift+?
			// This ref local selects the static field itself, so the assignment below replaces
			// that field's data.
			ref MsgBoxB.MBData mbData = ref eHelp == EHelp.PickColor ? ref HelpDataPickColor
				: ref eHelp == EHelp.PickColorArg ? ref HelpDataPickColorArg
				: ref eHelp == EHelp.Measure ? ref HelpDataMeasure
				: ref eHelp == EHelp.ColorList ? ref HelpDataColorList
				: ref eHelp == EHelp.WinTest ? ref HelpDataTest : ref HelpDataGia;
			MsgBoxB mb0 = mbData?.MsgBoxB;
			// A box that is already open is brought to the front instead of being opened again.
			if (mb0 != null && mb0.IsVisible) {
				mb0.Activate();
				return;
			}
			const string keys = "・ 矢印キー：マウス・カーソルを 1 画素移動する。Shift+ 5 画素、Control+ 30 画素。\r\n"
				+ "・ Enter, Space：マウス位置でクリックする。\r\n"
				+ "・ Escape：終了する。\r\n"
				+ "・ F1 か ?：これを表示する。Shift+F1 では詳しい説明を表示。";
			string msg = eHelp switch {
				EHelp.PickColor => "概要： 画面の色を採取する。\r\n\r\n"
					+ "・ マウスを目的の色の上に移動し、クリックして採取する。値はモニターに表示し、設定によりコピーする。\r\n"
					+ "・ C, Control+C：色の値をコピーする。\r\n"
					+ "・ P：色採取の ON/OFF、E：測長の ON/OFF、L：色一覧の表示/非表示を切り替える。\r\n" + keys,
				EHelp.PickColorArg => "概要： 起動時の引数 PickColor で色を採取する。採取した値をコピーして終了する。\r\n\r\n"
					+ "    PickColor [xxx]\r\n"
					+ "    xxx   採取する色の値で、D(既定)、A(すべて)、E(なし)、空白(前回設定) の何れか、または、次の文字\r\n"
					+ "          の組み合わせを指定する。H(RGB 16進)、2(RGB 0-255)、1(RGB 10進)、S(HSL)、V(HSV)、\r\n"
					+ "          C(CMYK)、X(XYZ)、B(Lab)、M(マンセル)、P(位置)。\r\n"
					+ "          項目の見出しは +(表示する)、または、-(表示しない) を必要により付加する。\r\n\r\n" + keys,
				EHelp.Measure => "概要： 画面上の長さを測る。\r\n\r\n"
					+ "・ クリックした 2 点間の距離等を表示する。\r\n"
					+ "・ Shift+ クリック：起点を設定/解除する。\r\n"
					+ "・ Control+ クリック：積算を開始/終了する。Alt+ クリック：積算トレースを開始/終了する。\r\n"
					+ "・ Back, B：積算の最後の点を取り消す。\r\n"
					+ "・ E：測長の ON/OFF、P：色採取の ON/OFF を切り替える。\r\n" + keys,
				EHelp.ColorList => "概要： 色辞書の色を一覧表示する。\r\n\r\n"
					+ "・ 採取した色を先頭に表示し、各色との色差を表示する。\r\n"
					+ "・ 色をドラッグ＆ドロップして色作成等に複製できる。\r\n"
					+ "・ 右クリックでメニューを表示する。\r\n・ F1 か ?：これを表示する。Shift+F1 では詳しい説明を表示。",
				EHelp.WinTest => "概要： 作成した色を試しに配置して確認する（色作成のキー T で表示）。\r\n\r\n"
					+ "・ 右クリックでメニューを表示し、色、縁等を設定する。\r\n・ F1 か ?：これを表示する。Shift+F1 では詳しい説明を表示。",
				_ => "概要： 画像を取得する範囲を指定する。\r\n\r\n"
					+ "・ 範囲をドラッグ、または矢印キーで調整し、Enter か O で取得、Escape か C で中止する。\r\n"
					+ "・ Control+C, Y：範囲をコピーする。N：範囲を入力する。K：縦横比を固定する。\r\n"
					+ "・ M：マウス位置のウインドウの範囲にする。P：前回の範囲に戻す。B：ボタンの表示を切り替える。\r\n"
					+ "・ F1 か ?：これを表示する。Shift+F1 では詳しい説明を表示。",
			};
			mbData = new MsgBoxB.MBData {
				Msg = msg, Title = CMy.Name + " 簡易説明", MsgImg = MsgBoxB.MBImage.None, Modal = false,
				Btns = MsgBoxB.MBBtns.Custom, BtnsS = new[] { "もっと詳細に (_D)", "閉じる (_C)" },
				ResS = new[] { MsgBoxB.MBResult.Yes, MsgBoxB.MBResult.Cancel },
				Tag = new CHelp { Help = eHelp, Page0 = true },
				OnNew = OnNewMBox,
				OnBtClick = (mb, sndr, rea) => {
					if (!(sndr is Button bt && bt.Tag is MsgBoxB.MBResult res)) return;
					if (res == MsgBoxB.MBResult.Yes) ShowHelp(eHelp, true);
					mb.Close();
				},
				Pos = MsgBoxB.MBPos.CenterScreen,
				Owner = PickMeasure.HasFlag(EPickMeasure.Direct) ? MainWinPm : null,
			};
			MsgBoxB.MBox(mbData);
		}

		// CIEDE2000 重み係数入力の位置
		private static object CieDe2000KLCHDlgPos => (MsgBoxB.MBDlg)InitCieDe2000InputDialog;

		// 再起動の案内に付ける最新情報
		private static string CsLatest => CMy.LatestInfoUrl == null ? null : "最新情報 " + CMy.LatestInfoUrl;

		// ウインドウ列挙のコールバック
		private sealed class CEnumWindows {
			internal bool child;
			internal int order;
			internal IntPtr hDesktop;
			internal bool backDt;
			internal List<CWin> lsWin;
			internal IntPtr pcDirect;

			internal bool EnumProc(IntPtr hWnd, int lParam) {
				// Order counts every window, including the skipped one, so it reflects Z order.
				order++;
				if (hWnd == pcDirect) return true;
				// デスクトップより後ろ（Z 順）
				if (hWnd == hDesktop) backDt = true;
				var win = new CWin { Order = order, hWnd = hWnd, Visible = NativeMethods.IsWindowVisible(hWnd), Style = Util.GetWindowStyle(hWnd) };
				// Only the first error is kept (??=).
				if (NativeMethods.GetWindowThreadProcessId(hWnd, out uint pId) == 0) win.Error = "GetWindowThreadProcessId() " + Util.sWin32Error();
				win.ProcId = pId;
				try {
					using (System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById((int)pId)) win.ProcName = p.ProcessName;
				}
				catch (Exception ex) { win.Error ??= ex.Message; }
				if (Util.GetWinText(hWnd, out string text) == 0 && text != "") win.Text = text;
				if (!NativeMethods.GetWindowRect(hWnd, out win.Rect)) win.Error ??= "GetWindowRect() " + Util.sWin32Error();
				// 子ウインドウの深さ（親は先に列挙される）
				if (child) {
					// Parents are enumerated before their children. A parent not in the list, such
					// as a top-level window, gives level 1.
					IntPtr parent = NativeMethods.GetAncestor(hWnd, 1u);    // GA_PARENT
					win.Level = (lsWin.Find(w => w.hWnd == parent)?.Level ?? 0) + 1;
				}
				lsWin.Add(win);
				return true;
			}
		}

		// 画面、ウインドウの画像取得
		internal static class CaptureImage {
			// ウインドウの DC から (x, y) を左上とする範囲（ウインドウ左上基準）
			internal static Bitmap CaptureArea(IntPtr hWnd, int x, int y, int w, int h, out string error) {
				error = null;
				IntPtr hdc = NativeMethods.GetWindowDC(hWnd);
				if (hdc == IntPtr.Zero) { error = "GetWindowDC() " + Util.sWin32Error(); return null; }
				// The DC is released even if Blt throws.
				try { return Blt(hdc, x, y, w, h, out error); }
				finally { NativeMethods.ReleaseDC(hWnd, hdc); }
			}
			// 画面の範囲（重ねたウインドウを含む）
			internal static Bitmap Rect(NativeMethods.RECT rc, out string error) => CaptureArea(IntPtr.Zero, rc.Left, rc.Top, rc.Width, rc.Height, out error);
			static Bitmap Blt(IntPtr hdcSrc, int x, int y, int w, int h, out string error) {
				error = null;
				var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
				bool ok;
				using (var g = System.Drawing.Graphics.FromImage(bmp)) {
					IntPtr hdc = g.GetHdc();
					// CAPTUREBLT includes layered windows in the capture.
					ok = NativeMethods.BitBlt(hdc, 0, 0, w, h, hdcSrc, x, y, NativeMethods.SRCCOPY | NativeMethods.CAPTUREBLT);
					if (!ok) error = "BitBlt() " + Util.sWin32Error();
					// The HDC must be released before the Graphics is disposed or the bitmap is
					// used.
					g.ReleaseHdc(hdc);
				}
				if (ok) return bmp;
				// On failure the bitmap is disposed and the caller gets null plus the error.
				bmp.Dispose();
				return null;
			}
			// マウス・カーソルを描く。rc は bmp の画面上の位置。white では標準の矢印
			internal static void DrawCursor(Bitmap bmp, NativeMethods.RECT rc, bool white, out string error) {
				error = null;
				// cbSize must be set before calling GetCursorInfo.
				var ci = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf(typeof(NativeMethods.CURSORINFO)) };
				if (!NativeMethods.GetCursorInfo(ref ci)) { error = "GetCursorInfo() " + Util.sWin32Error(); return; }
				// A hidden cursor draws nothing and is not an error.
				if ((ci.flags & NativeMethods.CURSOR_SHOWING) == 0) return;
				var cur = white ? System.Windows.Forms.Cursors.Arrow : new System.Windows.Forms.Cursor(ci.hCursor);
				// Subtracting rc converts screen to bitmap coordinates; subtracting the hot spot
				// gives the image's top-left corner.
				var loc = new System.Drawing.Point(ci.ptScreenPos.X - rc.Left - cur.HotSpot.X, ci.ptScreenPos.Y - rc.Top - cur.HotSpot.Y);
				using (var g = System.Drawing.Graphics.FromImage(bmp)) cur.Draw(g, new System.Drawing.Rectangle(loc, cur.Size));
			}
		}

		#endregion
	}
}
