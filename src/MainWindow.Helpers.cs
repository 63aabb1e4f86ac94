/*
 * Helper members of the main window: small holder classes for QR/BAR decode results and their
 * on-screen markers, a repeat-capture state object that checks a count limit and free disk space,
 * and static helpers for dialogs, number formatting and measurement coefficients. The dialog
 * initializers keep a dialog off-screen until it renders, then place it at a saved location and
 * store its position when it closes. The coefficient handler accepts either a unit name or 1, 2 or
 * 4 numbers, asks for a unit label through a nested dialog, and writes the results into the shared
 * settings.
 */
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

		/// <summary>
		/// Bundles a ZXing decode result with an integer, an orientation string that starts as "0",
		/// and a point array.
		/// </summary>
		private class CQrResult {
			internal ZXing.Result Result;
			internal int Reduct;
			internal string Orientation = "0";
			internal Point[] Points;
		}

		/// <summary>
		/// Pairs a polygon with a text block so both can be handled as one QR/BAR location marker.
		/// </summary>
		internal class CQrBarLoc {
			internal Polygon Polyg;
			internal TextBlock Tblk;
		}

		#endregion

		/// <summary>
		/// Repeat-capture state: Count and Same are counters, and DriveName must equal a DriveInfo
		/// name (compared case-insensitively) for the space check to find the drive.
		/// </summary>
		internal class CRepeat {
			internal int Count = 0;
			internal int Same = 0;
			internal DirectoryInfo DirInfo;
			internal string DriveName = null;
			private MainWindow MainWin;
			internal CRepeat(MainWindow mw) { MainWin = mw; }

			/// <summary>
			/// Stgs.RepeatFree is in megabytes, so 500 means at least 524,288,000 free bytes. An
			/// unknown drive yields -1, which fails whenever RepeatFree is zero or more.
			/// </summary>
			internal bool RepeatSpace(out long free) {
				free = AvailableFreeSpace(DriveName);
				return free >= Stgs.RepeatFree * 1024L * 1024L;
			}

			/// <summary>
			/// Only ready drives are considered. A null or unmatched name returns -1 rather than
			/// throwing.
			/// </summary>
			internal static long AvailableFreeSpace(string driveName) {
				foreach (System.IO.DriveInfo di in System.IO.DriveInfo.GetDrives()) {
					if (di.IsReady && string.Compare(di.Name, driveName, true) == 0) {
						return di.AvailableFreeSpace;
					}
				}
				return -1;
			}

			/// <summary>
			/// The "同一" count appears only when RepeatEmpty is set. The text ends with the content
			/// of the combo item at RepeatIndexSave.
			/// </summary>
			internal string Status(bool plusOne) {
				string sm = null;
				if (MainWin.RepeatEmpty) {
					sm = "(同一 " + Same + ")";
				}
				// plusOne adds one to the count, e.g. Count 4 with plusOne true shows "5/RepeatMax".
				return (Count + (plusOne ? 1 : 0)) + sm + "/" + Stgs.RepeatMax + "、" + ((ComboBoxItem)MainWin.CmRepeat.Items[MainWin.RepeatIndexSave]).Content;
			}

			// 最大数、空き容量の設定の変更: 表示を更新し、反復中に条件を満たさなくなれば中止する
			internal void DisableEnable() {
				// The tooltip is refreshed before the check so the new limits show even when no
				// repeat is running. Cancelling happens only while the timer runs, and the message
				// uses the current count, hence Status(false).
				MainWin.OnPropertyChanged("CcUpdateTip");
				if (MainWin.TimerRepeat.IsEnabled && (Count >= Stgs.RepeatMax || !RepeatSpace(out _))) MainWin.CancelRepeat("反復中止。" + Status(false));
			}
		}

		internal static string HelpMainText() { return "概要： 画像を取得します（加えて、色採取、色作成、測長、QR/BAR）\r\n\r\n・ ウインドウの指定方法は、次の 5 種類。（キーは本体をクリックする等アクティブ状態で押す）\r\n(1) マウス位置\r\n    マウスを対象ウインドウの上に乗せてキー M を押す。Shift+M では別ウインドウに表示。\r\n(2) アクティブ・ウインドウ\r\n    キー A を押した後、目的のウインドウをクリックするなどでアクティブにする。Shift+A では別\r\n    ウインドウに表示する。Control+A では遅れ時間後にアクティブなウインドウを対象にする。\r\n(3) 指定画像範囲\r\n    キー R を押すと取得範囲を設定するダイアログが表示されるので指定する。Shift+R では別\r\n    ウインドウに表示、Control+R では本体等を表示したままダイアログを表示。\r\n(4) ウインドウを列挙して選択する\r\n    右クリックして主メニューの「ウインドウ列挙 → トップレベルを列挙する」で列挙して選択する。\r\n    子ウインドウの列挙は、親を選択後に「ウインドウ列挙 → 子を列挙する」で行う。\r\n(5) ハンドル値を入力する\r\n    画面左上のテキストボックスに行う。値に A～F を含むか、先頭が 0x または 0 の場合 16\r\n    進数とみなす。なお、ハンドル値以外の語が含まれていても構わない。この場合、ハンドル値\r\n    を見つけるとその値に書き換わり「hWnd」に色が付くので確認する。\r\n\r\n・ 右クリックするとメニューを表示する。場所によって内容が異なり専用メニューの場合がある。\r\n   他では主メニューを表示する。\r\n・ キー F1 か ? でこれを表示。その他 C 画像コピー、V 画像貼り付け、P 色採取 ON/OFF 切替、\r\n   K 色作成表示切替、E 測長 ON/OFF 切替、L 色一覧表示切替、Q QR/BAR 読み取り、\r\n   Shift+Q QR/BAR 作成、G マージン、T 自動トリミング、Shift+T トリミング、4 四隅の角を丸\r\n   める、Shift+4 四隅の角を丸める即適用、など。"; }
		internal static void InitShadowInputDialog(Library.MsgBoxB mb) {
			// Parking the dialog at cdOutScreen keeps it from being seen at a default spot before
			// SetDialogLoc moves it after rendering.
			mb.Top = cdOutScreen;
			mb.ContentRendered += delegate {
				SetDialogLoc(mb, mb.Data.Owner, Stgs.LocInputShadow);
			};
			// The closing position is saved both for this dialog and as the common location.
			mb.Closing += delegate {
				Point p1 = new Point(mb.Left, mb.Top);
				Stgs.LocInputShadow = p1;
				Stgs.LocCom = p1;
			};
		}
		// 値を採用
		private static void AdoptValue(int p, ref double s, ref ItemCount count, ref ItemValues values) {
			// s changes only when index p is within count.len and the stored value is not NaN.
			// With len 2 and p 2, s is left as it was.
			if (count.len > p) {
				double d = values.dva[p];
				if (!double.IsNaN(d)) {
					s = d;
				}
			}
		}
		/// <summary>
		/// Only the low byte is used. Outside Color255 mode, 128 gives 128/255 ≈ 0.502, shown as
		/// "0.502" when Range1 is set and as "50.2" (percent) otherwise.
		/// </summary>
		private static string FormatColorValue(int c, ref CopyColorMode mode) { c &= 255; if (mode.cpy == ECopyColor.Color255) { return $"{c}"; } double v = c / 255d; return Stgs.Range1 ? string.Format("{0:0.###}", v) : string.Format("{0:0.#}", v * 100D); }
		// input が「テキストボックスから変換した値」で「NaN, Infinity」でない
		internal static void SetIfFinite(double d, ref double tgt) { if (double.IsNaN(d) || double.IsInfinity(d)) { return; } tgt = d; }
		/// <summary>
		/// Same placement pattern as the shadow dialog, with its own saved location.
		/// </summary>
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

			// Any result other than OK closes the dialog without changing settings.
			if (res != Library.MsgBoxB.MBResult.OK) { mb.Close(); return; }

			string[] sa = mb.TbMsg.Text.Split(Seps1);
			int n = sa.Length;
			if (n != 1 && n != 2 && n != 4) { Library.MsgBoxB.MBox(mb, "値の数が 1, 2, 4 以外です。"); return; }

			string s1 = Library.Util.NormalizeString(sa[0].Trim()).ToLower();
			EMeasCoef mc = EMeasCoef.Other;
			// A single token that matches a unit name selects a built-in unit and skips number
			// parsing.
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
					// The first and third values are the A coefficients for X and Y and must not
					// be zero.
					if ((i == 0 || i == 2) && d == 0) { Library.MsgBoxB.MBox(mb, (n == 1 ? null : (i + 1) + " 番目の") + "値（" + s + "）（係数 A）が 0 です。"); return; }
					v[i] = d;
				}

				// The nested dialog carries mc in its Tag. A non-empty label of up to 10
				// characters is saved and switches the unit to User, while an empty label keeps
				// Other.
				Library.MsgBoxB.MBData d1 = new Library.MsgBoxB.MBData {
					Owner = mb, Msg = "単位を入力します。", Btns = Library.MsgBoxB.MBBtns.OKCancel, MsgImg = Library.MsgBoxB.MBImage.None,
					Tag = mc,
					TBox = Stgs.MeasUserUnit ?? "",
					OnBtClick = delegate (Library.MsgBoxB mb1, object sndr1, RoutedEventArgs ea1) {
						if (!(sndr1 is Button b1 && b1.Tag is Library.MsgBoxB.MBResult res1)) { return; }

						if (res1 != Library.MsgBoxB.MBResult.OK) { mb1.Close(); return; }

						mc = (EMeasCoef)mb1.Data.Tag;
						string ss = mb1.TbMsg.Text.Trim();
						if (ss.Length > 10) { Library.MsgBoxB.MBox(mb1, "単位が長すぎます。（10 文字以下）"); return; }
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
				// Missing values are filled in as follows: one value v sets XA=YA=v and XB=YB=0;
				// two values "2 5" give X and Y both A=2 and B=5.
				Stgs.MeasCoefXA = v[0];
				Stgs.MeasCoefXB = (n > 1 ? v[1] : 0);
				Stgs.MeasCoefYA = (n > 2 ? v[2] : Stgs.MeasCoefXA);
				Stgs.MeasCoefYB = (n > 3 ? v[3] : Stgs.MeasCoefXB);
				// Any coefficient change resets MeasIntegBackable to 0.
				if (Stgs.MeasCoefXA != dA || Stgs.MeasCoefXB != dB || Stgs.MeasCoefYA != dC || Stgs.MeasCoefYB != dD) {
					Stgs.MeasIntegBackable = 0;
				}
			}

			// The unit-name path also reaches here, with mc taken from the name.
			Stgs.MeasCoef = mc;

			mb.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
			mb.Close();
		}
		// input（テキストボックスに入力した値）に「何等かの変換」があったらその値に更新。
		internal static void UpdateIfChanged(ref double stg, string inp, double input) { if ((FormatValue(stg) ?? "") != inp) { stg = input; } }
		internal static string FormatValue(double d) { return d.ToString("0.##"); }
		/// <summary>
		/// Only the first matching suffix is removed, checked in the order 色, いろ, しょく.
		/// </summary>
		internal static void TrimColorSuffix(ref string color) { if (color.EndsWith("色")) { color = color.Substring(0, color.Length - 1); } else if (color.EndsWith("いろ")) { color = color.Substring(0, color.Length - 2); } else if (color.EndsWith("しょく")) { color = color.Substring(0, color.Length - 3); } }
		/// <summary>
		/// Math.Round uses banker's rounding by default, so 2.5 becomes 2.
		/// </summary>
		static void ScaleInt(ref int v, ref ScaleFactor scale) { v = (int)Math.Round(v * scale.multi); }
		static void ScaleMeasInteg(ref CMeasInteg p, ref ScaleFactor scale) { p.X *= scale.multi; p.Y *= scale.multi; }
		/// <summary>
		/// Tag must be a string containing "(_". The two substrings rejoin the whole Tag, so num 3
		/// and "Save(_S)" give "3 Save(_S)".
		/// </summary>
		internal static void SetNumberedHeader(MenuItem mi1, int num) { string s = (string)mi1.Tag; int n2 = s.LastIndexOf("(_"); mi1.Header = string.Format("{0} {1}{2}", num, s.Substring(0, n2), s.Substring(n2)); }
		/// <summary>
		/// The comparison is strict: a difference of 2.9 counts as near, but 3 does not.
		/// </summary>
		internal static bool IsNear(double v0, double v1) { return Math.Abs(v0 - v1) < 3; }
		internal static void SetMarginButtonToolTip(Library.MsgBoxB mb) { mb.BtA.ToolTip = "上下左右の各端に 10 画素分付加\r\nShift+ 30 画素、Control+ 100 画素。"; }
		internal static string FormatFloat(float d) { return d.ToString("0.##"); }
		internal static string FormatDouble(double d) { return d.ToString("0.##"); }
		/// <summary>
		/// The position is taken relative to this window, and QR/BAR markers are hidden on each
		/// left press.
		/// </summary>
		void RecordMouseLeftDown(MouseEventArgs mea) {
			MouseLeftDownPos = mea.GetPosition(this);
			HideQrBarLoc(false);
		}


	}
}
