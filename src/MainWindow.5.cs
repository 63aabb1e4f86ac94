using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xml.Serialization;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;
using WF = System.Windows.Forms;

namespace WinImage {
	public partial class MainWindow : Window, INotifyPropertyChanged, ICommand {

		#region QR/BAR

		private class CQrResult {
			internal ZXing.Result Result;
			internal int Reduct;
			internal string Orientation = "0";
			internal Point[] Points;
		}

		internal class CQrBarLoc {
			internal Polygon Polyg;
			internal TextBlock Tblk;
		}

		#endregion

		internal class CRepeat {
			internal int Count = 0;
			internal int Same = 0;
			internal DirectoryInfo DirInfo;
			internal string DriveName = null;
			private MainWindow MainWin;
			internal CRepeat(MainWindow mw) { MainWin = mw; }

			internal bool RepeatSpace(out long free) {
				free = AvailableFreeSpace(DriveName);
				// RepeatFree is in megabytes, e.g. 500 gives 524,288,000 bytes. When the drive is
				// not found or not ready, free is -1 and the check fails.
				return free >= Stgs.RepeatFree * 1024L * 1024L;
			}

			internal static long AvailableFreeSpace(string driveName) {
				foreach (System.IO.DriveInfo di in System.IO.DriveInfo.GetDrives()) {
					// Drive names are compared ignoring case, so "c:\" matches "C:\".
					if (di.IsReady && string.Compare(di.Name, driveName, true) == 0) {
						return di.AvailableFreeSpace;
					}
				}
				return -1;
			}

			internal string Status(bool p1) {
				string sm = null;
				if (MainWin.RepeatEmpty) {
					sm = "(同一 " + Same + ")";
				}
				// p1 adds one to the count, e.g. Count 4 with p1 true shows "5/RepeatMax".
				return (Count + (p1 ? 1 : 0)) + sm + "/" + Stgs.RepeatMax + "、" + ((ComboBoxItem)MainWin.CmRepeat.Items[MainWin.RepeatIndexSave]).Content;
			}
		}

		internal static string HelpMainText() { return "概要： 画像を取得します（加えて、色採取、色作成、測長、QR/BAR）\r\n\r\n・ ウインドウの指定方法は、次の 5 種類。（キーは本体をクリックする等アクティブ状態で押す）\r\n(1) マウス位置\r\n    マウスを対象ウインドウの上に乗せてキー M を押す。Shift+M では別ウインドウに表示。\r\n(2) アクティブ・ウインドウ\r\n    キー A を押した後、目的のウインドウをクリックするなどでアクティブにする。Shift+A では別\r\n    ウインドウに表示する。Control+A では遅れ時間後にアクティブなウインドウを対象にする。\r\n(3) 指定画像範囲\r\n    キー R を押すと取得範囲を設定するダイアログが表示されるので指定する。Shift+R では別\r\n    ウインドウに表示、Control+R では本体等を表示したままダイアログを表示。\r\n(4) ウインドウを列挙して選択する\r\n    右クリックして主メニューの「ウインドウ列挙 → トップレベルを列挙する」で列挙して選択する。\r\n    子ウインドウの列挙は、親を選択後に「ウインドウ列挙 → 子を列挙する」で行う。\r\n(5) ハンドル値を入力する\r\n    画面左上のテキストボックスに行う。値に A～F を含むか、先頭が 0x または 0 の場合 16\r\n    進数とみなす。なお、ハンドル値以外の語が含まれていても構わない。この場合、ハンドル値\r\n    を見つけるとその値に書き換わり「hWnd」に色が付くので確認する。\r\n\r\n・ 右クリックするとメニューを表示する。場所によって内容が異なり専用メニューの場合がある。\r\n   他では主メニューを表示する。\r\n・ キー F1 か ? でこれを表示。その他 C 画像コピー、V 画像貼り付け、P 色採取 ON/OFF 切替、\r\n   K 色作成表示切替、E 測長 ON/OFF 切替、L 色一覧表示切替、Q QR/BAR 読み取り、\r\n   Shift+Q QR/BAR 作成、G マージン、T 自動トリミング、Shift+T トリミング、4 四隅の角を丸\r\n   める、Shift+4 四隅の角を丸める即適用、など。"; }
		internal static void InitShadowInputDialog(Library.MsgBoxB mb) {
			// The dialog is placed off screen first and moved once it has rendered, so it never
			// flashes at its default position.
			mb.Top = cdOutScreen;
			mb.ContentRendered += delegate {
				SetDialogLoc(mb, mb.Data.Owner, Stgs.LocInputShadow);
			};
			mb.Closing += delegate {
				// On closing, the position is saved both for this dialog and as the shared LocCom.
				Point p1 = new Point(mb.Left, mb.Top);
				Stgs.LocInputShadow = p1;
				Stgs.LocCom = p1;
			};
		}
		// 値を採用
		private static void AdoptValue(int p, ref double s, ref cr a, ref ct b) {
			if (a.len > p) {
				double d = b.dva[p];
				if (!double.IsNaN(d)) {
					s = d;
				}
			}
		}
		/// <summary>
		/// Only the low byte counts. For c = 128, the output is "128" in 255 mode, "0.502" when
		/// Range1 is set, and "50.2" (percent) otherwise.
		/// </summary>
		private static string FormatColorValue(int c, ref cz a) { c &= 255; if (a.cpy == ECopyColor.Color255) { return $"{c}"; } double v = c / 255d; return Stgs.Range1 ? string.Format("{0:0.###}", v) : string.Format("{0:0.#}", v * 100D); }
		// input が「テキストボックスから変換した値」で「NaN, Infinity」でない
		internal static void SetIfFinite(double d, ref double tgt) { if (double.IsNaN(d) || double.IsInfinity(d)) { return; } tgt = d; }
		internal static void InitCieDe2000InputDialog(Library.MsgBoxB mb) {
			mb.Top = cdOutScreen;
			mb.ContentRendered += delegate {
				SetDialogLoc(mb, mb.Data.Owner, Stgs.LocInputCieDe2000);
			};
			mb.Closing += delegate {
				Point p1 = new Point(mb.Left, mb.Top);
				Stgs.LocInputCieDe2000 = p1;
				Stgs.LocCom = p1;
			};
		}
		internal static void MeasCoefDialogButtonClick(Library.MsgBoxB mb, object sndr, RoutedEventArgs ea) {
			if (!(sndr is Button b && b.Tag is Library.MsgBoxB.MBResult res)) { return; }

			if (res != Library.MsgBoxB.MBResult.OK) { mb.Close(); return; }

			string[] sa = mb.TbMsg.Text.Split(Seps1);
			int n = sa.Length;
			// Accepted shapes are A, "A B", or "A B C D" (X multiplier, X offset, Y multiplier, Y
			// offset); 3 values are refused.
			if (n != 1 && n != 2 && n != 4) { Library.MsgBoxB.MBox(mb, "値の数が 1, 2, 4 以外です。"); return; }

			string s1 = Library.Util.NormalizeString(sa[0].Trim()).ToLower();
			EMeasCoef mc = EMeasCoef.Other;
			// A single word naming a known unit sets that unit directly and skips the number
			// parsing below; any other single entry is read as coefficient A.
			if (n == 1) {
				switch (s1) {
					case "pixel":
					case "p": mc = EMeasCoef.Pixel; break;
					case "mm":
					case "m": mc = EMeasCoef.Milli; break;
					case "cm":
					case "c": mc = EMeasCoef.Centi; break;
					case "inch":
					case "i": mc = EMeasCoef.Inchi; break;
					case "point":
					case "pt": mc = EMeasCoef.Point; break;
				}
				if (mc != EMeasCoef.Other) {
					SetMeasCoefUnit(mc);
				}
			}

			double dA, dB, dC, dD;
			if (mc == EMeasCoef.Other) {
				double[] v = new double[n];

				for (int i = 0; i < n; i++) {
					string s = sa[i];
					if (!double.TryParse(Library.Util.NormalizeString(s).Trim(), NumberStyles.Float, null, out double d)) { Library.MsgBoxB.MBox(mb, (n == 1 ? null : (i + 1) + " 番目の") + "値（" + s + "）が不正です。"); return; }

					if (double.IsNaN(d) || double.IsInfinity(d)) {
						Library.MsgBoxB.MBox(mb, (n == 1 ? null : (i + 1) + " 番目の") + "値（" + s + "）が不正です。");
						return;
					}
					// Values 1 and 3 are the multipliers (A) for X and Y, so zero is rejected for
					// them only; the offsets (values 2 and 4) may be 0.
					if ((i == 0 || i == 2) && d == 0) { Library.MsgBoxB.MBox(mb, (n == 1 ? null : (i + 1) + " 番目の") + "値（" + s + "）（係数 A）が 0 です。"); return; }
					v[i] = d;
				}

				Library.MsgBoxB.MBData d1 = new Library.MsgBoxB.MBData {
					Owner = mb, Msg = "単位を入力します。", Btns = Library.MsgBoxB.MBBtns.OKCancel, MsgImg = Library.MsgBoxB.MBImage.None,
					Tag = mc,
					TBox = Stgs.MeasUserUnit ?? "",
					OnBtClick = delegate (Library.MsgBoxB mb1, object sndr1, RoutedEventArgs ea1) {
						if (!(sndr1 is Button b1 && b1.Tag is Library.MsgBoxB.MBResult res1)) { return; }

						if (res1 != Library.MsgBoxB.MBResult.OK) { mb1.Close(); return; }

						// The chosen unit travels in Data.Tag, so the outer code reads it back
						// from d1.Tag after the dialog closes, not from the local mc.
						mc = (EMeasCoef)mb1.Data.Tag;
						string ss = mb1.TbMsg.Text.Trim();
						if (ss.Length > 10) { Library.MsgBoxB.MBox(mb1, "単位が長すぎます。（10 文字以下）"); return; }
						// An empty unit keeps the previous unit kind in Tag and leaves
						// MeasUserUnit unchanged; a non-empty one switches to User.
						if (ss.Length != 0) {
							Stgs.MeasUserUnit = ss;
							mc = EMeasCoef.User;
						}
						mb1.Data.Tag = mc;

						mb1.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
						mb1.Close();
					},
				};
				if (Library.MsgBoxB.MBox(d1) != Library.MsgBoxB.MBResult.OK) { return; }

				mc = (EMeasCoef)d1.Tag;
				dA = Stgs.MeasCoefXA;
				dB = Stgs.MeasCoefXB;
				dC = Stgs.MeasCoefYA;
				dD = Stgs.MeasCoefYB;
				Stgs.MeasCoefXA = v[0];
				Stgs.MeasCoefXB = (n > 1 ? v[1] : 0);
				Stgs.MeasCoefYA = (n > 2 ? v[2] : Stgs.MeasCoefXA);
				// When only the X coefficients are given, Y reuses them, so with 1 value both axes
				// use v[0] with offset 0, and with 2 values both use v[0], v[1].
				Stgs.MeasCoefYB = (n > 3 ? v[3] : Stgs.MeasCoefXB);
				// Any change of a coefficient resets MeasIntegBackable to 0; re-entering identical
				// values keeps it.
				if (Stgs.MeasCoefXA != dA || Stgs.MeasCoefXB != dB || Stgs.MeasCoefYA != dC || Stgs.MeasCoefYB != dD) {
					Stgs.MeasIntegBackable = 0;
				}
			}

			Stgs.MeasCoef = mc;

			mb.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
			mb.Close();
		}
		// input（テキストボックスに入力した値）に「何等かの変換」があったらその値に更新。
		internal static void UpdateIfChanged(ref double stg, string inp, double input) { if ((FormatValue(stg) ?? "") != inp) { stg = input; } }
		internal static string FormatValue(double d) { return d.ToString("0.##"); }
		internal static void TrimColorSuffix(ref string color) { if (color.EndsWith("色")) { color = color.Substring(0, color.Length - 1); } else if (color.EndsWith("いろ")) { color = color.Substring(0, color.Length - 2); } else if (color.EndsWith("しょく")) { color = color.Substring(0, color.Length - 3); } }
		/// <summary>
		/// Rounds with Math.Round's default banker's rounding, so 2.5 becomes 2.
		/// </summary>
		static void ScaleInt(ref int v, ref eh a) { v = (int)Math.Round(v * a.multi); }
		static void ScaleMeasInteg(ref CMeasInteg p, ref eh a) { p.X *= a.multi; p.Y *= a.multi; }
		/// <summary>
		/// The Tag has to contain "(_"; the access-key part is kept after the number, e.g. Tag
		/// "Save (_S)" with num 3 gives "3 Save (_S)".
		/// </summary>
		internal static void SetNumberedHeader(MenuItem mi1, int num) { string s = (string)mi1.Tag; int n2 = s.LastIndexOf("(_"); mi1.Header = string.Format("{0} {1}{2}", num, s.Substring(0, n2), s.Substring(n2)); }
		/// <summary>
		/// Values differ by less than 3 units, so 10 and 12.9 are near, and 10 and 13 are not.
		/// </summary>
		internal static bool IsNear(double v0, double v1) { return Math.Abs(v0 - v1) < 3; }
		internal static void SetMarginButtonToolTip(Library.MsgBoxB mb) { mb.BtA.ToolTip = "上下左右の各端に 10 画素分付加\r\nShift+ 30 画素、Control+ 100 画素。"; }
		internal static string FormatFloat(float d) { return d.ToString("0.##"); }
		internal static string FormatDouble(double d) { return d.ToString("0.##"); }
		void RecordMouseLeftDown(MouseEventArgs mea) {
			MouseLeftDownPos = mea.GetPosition(this);
			HideQrBarLoc(false);
		}

		[Serializable]
		private sealed class HelpCommands {
			public static readonly HelpCommands Instance = new HelpCommands();
			public static Action CachedAction1;
			public static Action CachedAction2;
			public static SessionEndingCancelEventHandler CachedSessionEnding;
			public static Predicate<CMade> CachedMadePredicate;
			public static Predicate<CHistory> CachedHistoryPredicate1;
			public static Predicate<CHistory> CachedHistoryPredicate2;
			public static Predicate<CHistory> CachedHistoryPredicate3;
			public static Action<Task> CachedTaskAction;
			public static Predicate<CColor> CachedColorPredicate;
			public static Predicate<MainWindow> CachedWindowPredicate1;
			public static Predicate<MainWindow> CachedWindowPredicate2;
			public static Action CachedAction3;
			public static Action CachedAction4;
			internal void ShowQrBarDecodeHelp() {
				ShowHelp(EHelp.QrBarDecode, true);
			}
		}

		private sealed class PipToggleHandler {
			public MainWindow MainWin;
			public List<CPipItem> PipItems;
			public RoutedEventHandler ClickHandler;
			internal void OnMenuClick(object s1, RoutedEventArgs e1) {
				ModifierKeys k2 = Keyboard.Modifiers;
				CPipItem pi = (CPipItem)((MenuItem)s1).Tag;
				switch (k2) {
					// Combinations such as Shift+Control do nothing.
					default:
						return;
					case ModifierKeys.None:
						// エラー時は表示のみ
						if (pi.Error != null) {
							string s = "この PIP はエラーにより表示/非表示切替はできません。\r\n（「情報表示」「削除」はできます）\r\n\r\nエラー内容：" + pi.Error;
							Library.MsgBoxB.MBox(MainWin, s);
							return;
						}

						// The toggle is written back into pi.Visible through the ref.
						ref bool v = ref pi.Visible;
						v = !v;
						// ShowActivated is set only when showing, so hiding does not change it.
						if (v) { pi.Pip.ShowActivated = true; }
						pi.Pip.Visibility = v ? Visibility.Visible : Visibility.Hidden;
						break;
					case ModifierKeys.Shift:
						Pip.ShowInfo(pi, MainWin);
						break;
					case ModifierKeys.Control:
						// 指定方法がヒットテストだと Pip が無いことも
						if (pi.Pip == null) {
							PipItems.Remove(pi);
							break;
						}
						pi.Pip.Close();
						break;
				}
			}
		}

		private sealed class QrBarResultDialog {
			public MainWindow MainWin;
			public ZXing.Result res;
			public bool cchr = false;
			public int len;
			public bool detail;
			public string raw;
			public string resultD;
			public string result1;
			public string res1;
			public Func<Task, DispatcherOperation> RedecodeCallback;
			internal void InitErrorDialog(Library.MsgBoxB mb) {
				mb.Top = cdOutScreen;
				mb.ContentRendered += delegate {
					SetDialogLoc(mb, mb.Data.Owner, MainWin.StgsQrBar.DecLocErr);
				};
				mb.Closing += delegate {
					Point p1 = new Point(mb.Left, mb.Top);
					MainWin.StgsQrBar.DecLocErr = p1;
					Stgs.LocCom = p1;
				};
			}
			internal string DecodedText() {//		デコード文字列
				string s = res.Text;
				if (string.IsNullOrEmpty(s)) { return ""; }

				// CRLF pairs are ignored when testing for control characters, so ordinary
				// multi-line text is shown as is. Any other control character makes the whole text
				// Regex-escaped and prefixed with csQrBarEsc.
				string t = s.Replace("\r\n", "");
				for (int i = 0; i < t.Length; i++) {
					char c = t[i];
					// cchr keeps the result of the last character tested, so it ends true only
					// when a control character was found.
					cchr = char.IsControl(c);
					if (cchr) {
						s = csQrBarEsc + Regex.Escape(s);
						break;
					}
				}
				return s;
			}
			internal void InitResultDialog(Library.MsgBoxB mb) {
				mb.Top = cdOutScreen;
				mb.ContentRendered += delegate {
					SetDialogLoc(mb, MainWin, MainWin.StgsQrBar.DecLoc);
				};
			}
			internal void SetupResultDialog(Library.MsgBoxB mb) {
				QrBarResultCloser closer = new QrBarResultCloser();
				closer.Owner = this;
				closer.mb = mb;
				MainWin.QrBarMBox = mb;
				// The scroll viewer is kept smaller than the default window size, 81 pixels less
				// in height and 16 pixels less in width, so long results scroll instead of growing
				// the dialog.
				mb.SViewer.MaxHeight = SizeDefault.Height - 81;
				mb.SViewer.MaxWidth = SizeDefault.Width - 16;
				mb.SViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
				mb.SViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
				(len == 1 ? mb.BtC : mb.BtB).ToolTip = "Shift+ 「詳細情報表示」を\r\n切り替えて再読み取り";

				mb.WindowStartupLocation = WindowStartupLocation.Manual;
				mb.Closing += closer.OnClosing;
				mb.ResizeMode = ResizeMode.CanResizeWithGrip;
				mb.MinWidth = 300;
				mb.MinHeight = 150;
			}
			internal DispatcherOperation Redecode(Task a) {
				return MainWin.Dispatcher.BeginInvoke(new Action(MainWin.DecodeQrBar), DispatcherPriority.Background);
			}
		}

		private sealed class QrBarResultCloser {
			public Library.MsgBoxB mb;
			public QrBarResultDialog Owner;
			internal void OnClosing(object s, CancelEventArgs e) {
				ModifierKeys m = Keyboard.Modifiers;
				Point p1 = new Point(mb.Left, mb.Top);
				Owner.MainWin.StgsQrBar.DecLoc = p1;
				Stgs.LocCom = p1;
				// QrBarMBox is cleared before acting on the result, so a redecode started below
				// can open a new dialog.
				Owner.MainWin.QrBarMBox = null;
				switch (mb.MessageBoxResult) {
					default:
						break;
					case Library.MsgBoxB.MBResult.OK:
						// Shift copies the detailed text when details exist, and Control appends
						// the raw data when present; both can be combined.
						bool cD = Owner.detail && m.HasFlag(ModifierKeys.Shift),
							cR = Owner.raw != null && m.HasFlag(ModifierKeys.Control);
						ClipboardSetText(cD && cR ? Owner.resultD + Owner.raw : cD ? Owner.resultD
							: cR ? Owner.result1 + Owner.raw : Owner.result1, "コピー失敗。", Owner.MainWin, false);
						break;
					case Library.MsgBoxB.MBResult.Yes:
						ExecuteCmd(Owner.res1, out Exception ex);
						if (ex != null) { Owner.MainWin.WriteStatus("実行/開く失敗。" + ex.Message, true, true); }
						break;
					case Library.MsgBoxB.MBResult.Cancel:
					case Library.MsgBoxB.MBResult.No:
						// Only Shift on its own toggles detail mode and decodes again after 250
						// ms. The callback is created once and reused.
						if (m == ModifierKeys.Shift) {//		デコードを再実行
							Owner.MainWin.QrBarDetail = !Owner.MainWin.QrBarDetail;
							// The redecode is queued on the UI dispatcher at Background priority,
							// because the continuation runs off the UI thread.
							Library.Util.Delay(250).ContinueWith(Owner.RedecodeCallback ??= Owner.Redecode);
						}
						break;
				}
			}
		}

		private sealed class HelpDialog {
			public EHelp eHelp;
			internal void OnButtonClick(Library.MsgBoxB mb, object sndr, RoutedEventArgs ea) {
				if (!(sndr is Button b && b.Tag is Library.MsgBoxB.MBResult res)) { return; }

				CHelp o = (CHelp)(mb.Data.Tag);
				EHelp ehelp = o.Help;
				bool page0 = o.Page0;
				switch (res) {
					case Library.MsgBoxB.MBResult.OK:
						page0 = !page0;
						ShowPage(page0, mb);
						break;
					case Library.MsgBoxB.MBResult.Yes:
						// From the main help, the other-help button opens Main1 on page 0 and
						// QrBarMake on page 1. Other help kinds reopen themselves. The dialog
						// closes only if ShowHelp returns true.
						if (ShowHelp(ehelp == EHelp.Main ? page0 ? EHelp.Main1 : EHelp.QrBarMake : ehelp)) {
							mb.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
							mb.Close();
						}

						break;
					default:
						// Only the OK, Yes and No buttons are expected here.
						throw new Exception($"{nameof(ShowHelp)}(): Button res {res}");
					case Library.MsgBoxB.MBResult.No:
						mb.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
						mb.Close();
						break;
				}
			}
			internal void ShowPage(bool pg0, Library.MsgBoxB mb) {
				mb.MsgA.Text = eHelp == EHelp.Main ? pg0 ? HelpMainText() : "起動時の引数（コマンドライン）：\r\n\r\n(1) 色を採取する。値をコピーして終了する。\r\n    PickColor [xxx]\r\n    xxx   採取する色の値で、D(既定)、A(すべて)、E(なし)、空白(前回設定) の何れか、または、次の文字\r\n          の組み合わせを指定する。H(RGB 16進)、2(RGB 0-255)、1(RGB 10進)、S(HSL)、V(HSV)、\r\n          C(CMYK)、X(XYZ)、B(Lab)、M(マンセル)、P(位置)。\r\n          項目の見出しは +(表示する)、または、-(表示しない) を必要により付加する。\r\n(2) 色作成を表示する。\r\n    MakeColor\r\n    本体を表示せずに色作成を表示する。\r\n(3) ウインドウ画像をコピーする。コピー後終了する。\r\n    hWnd copy [error]\r\n    hWnd  対象ウインドウのハンドル。別記「使い方」参照。\r\n    error 指定するとエラー時に表示する。但し引数の誤りは指定がなくても表示する。指定の有無にかかわ\r\n          らず、エラー時は終了コードは 0 以外となる。\r\n(4) ウインドウ画像をファイルに保存する。保存後終了する。\r\n    hWnd save [file [error]]\r\n    file  保存先ファイルのパス。拡張子は png, jpg, gif, tif, bmp の何れか。- または無指定時は［保存］\r\n          ボタンを押す場合の値。相対パスの場合、起点はデスクトップの WinImage フォルダになる。\r\n          ファイル存在時は上書きする。\r\n(5) 画像を表示する。\r\n    hWnd show [stretch [x,y[,w,h]]]\r\n    stretch 画像の引き伸ばし/縮小方式で、None, Fill, Uniform, UniformToFill の何れか。- または無\r\n          指定時は前回終了時の設定。\r\n    x,y,w,h 表示位置と表示の大きさ。ワーキングエリア内のみ。無指定時は前回終了時の値。\r\n\r\n前記の他に先頭で指定する +sp, -sp (splash screen 表示、非表示)、設定ファイル指定 -sf xx がある。" : pg0 ? "概要： 色を作成し表示する。\r\n\r\n・ テキストボックスに値を入力し Enter を押すか［作成］を押すと色を作成・表示する。\r\n・［貼付］または Shift+［作成］で、クリップボードの値から色を作成・表示する。\r\n・［コピー］または Control+［作成］で、値をクリップボードにコピーする。\r\n\r\n・ 作成色を表示する場所のクリックで、次に色を表示する場所、色を調整する対象を指定する。\r\n   クリック後などフォーカス時は矢印キーでも移動する。\r\n\r\n・ 色を調整するには、対象を選択し、スライダーの左で調整項目を選んで行う。\r\n   スライダーの値は矢印キーで微調整でき、マウスホイールでも増減する。\r\n\r\n・ 作成した色を試しに配置して確認することができる（キー T で表示）。\r\n\r\n・ 色を表示する場所のドラッグ＆ドロップで色を複製する。色一覧からも可。Shift+ ドロップでは\r\n   挿入する。\r\n・ 連色は、連続的に変化する色を作成する。開始色、終了色、他を設定後、作成先を指定\r\n  （クリック）して連色の［作成］を押す（既存の色に上書き）。Shift+ では挿入する。\r\n・ 右クリックするとメニューを表示する。テキストボックス内かそれ以外かで内容が異なる。" : "色作成のキー操作：\r\n\r\n・ 常に有効なキー\r\n   Escape: 下記「テキストボックス以外（色表示、スライダーを含む）フォーカス時」にする。\r\n   F1：簡易説明を表示する。Shift+F1 では詳しい説明を表示。\r\n\r\n・ テキストボックス以外（色表示、スライダーを含む）フォーカス時\r\n   C, Control+C：選択されている色の RGB 16 進値をクリップボードにコピーする。\r\n   L：色一覧の表示/非表示を切り替える。\r\n   P：色採取の ON/OFF を切り替える。\r\n   T：色を確認し調整できる試しウインドウを表示する。\r\n  \u3000\u3000Shift+ では複数色、Control+ では最後にアクティブだった試し表示の右側に表示。\r\n   U：最後に行った色の操作（作成、消去、削除、複製、挿入、採取、調整、キー U）を戻す。\r\n   Page Up, Page Down：手前、次、のパレットに切り替える。\r\n   ?：簡易説明を表示する。\r\n\r\n・ 色表示場所をクリック直後等、色表示場所フォーカス時\r\n   ↑, ↓, ←, →：次に色を表示する場所、色調整の対象を（以降この記述省略）移動する。\r\n   Home：行の最初（左端）に移動する。Control+ では先頭行の最初に移動。\r\n   End：行の最後（右端）に移動する。Control+ では最終行の最後に移動。\r\n   Insert：空の場所を挿入する。Shift+ では空の場所を 1 行挿入。\r\n   Delete：削除する（左に詰める）。Shift+ では 1 行削除。\r\n   E：色を消去する。Shift+ では 1 行消去。\r\n\r\n・ スライダー フォーカス時\r\n   ↑, ↓, ←, →：値を増減する。Shift+ では微調整。\r\n   B：調整前の値に戻す。"; mb.BtA.Content = pg0 ? eHelp == EHelp.Main ? "起動時の引数 (_A)" : "キー操作 (_K)" : "使い方 (_U)"; CHelp o = (CHelp)(mb.Data.Tag); EHelp ehelp = o.Help;
				_ = o.Page0;
				// Page state is kept in Data.Tag as a fresh CHelp, so the next button click sees
				// the current page.
				mb.Data.Tag = new CHelp { Help = ehelp, Page0 = pg0 };
			}
		}

		private sealed partial class HelpDialogState {
			public EHelp eHelp;
		}

	}
}
