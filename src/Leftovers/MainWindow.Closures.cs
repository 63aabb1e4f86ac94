using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Library;
using static Library.Util;
using Microsoft.Win32;
using MessageBox = Library.MessageBox;
// ReSharper disable RedundantNameQualifier
// ReSharper disable MemberCanBePrivate.Local
// ReSharper disable CheckNamespace
// ReSharper disable RedundantDefaultMemberInitializer
// ReSharper disable ArrangeStaticMemberQualifier
// ReSharper disable VariableHidesOuterVariable
// ReSharper disable ArrangeRedundantParentheses
// ReSharper disable BadParensSpaces
// ReSharper disable PossiblyImpureMethodCallOnReadonlyVariable

// CMy.cs の MainWindow のクロージャ・クラス。どこからも使われないためビルドから外す。
namespace WinImage {
	public partial class MainWindow {
		private sealed partial class dd {
			internal void akn(Library.MsgBoxB mb, object sndr, System.Windows.RoutedEventArgs ea) {
				string text, name;
				if (!(sndr is System.Windows.Controls.Button button) || !(button.Tag is Library.MsgBoxB.MBResult result)) {
					return;
				}
				if (result != Library.MsgBoxB.MBResult.OK) {
					mb.Close();
					return;
				}
				text = mb.TbMsg.Text.Trim();
				if (text == "") {
					// An empty entry uses the default name and skips the width check.
					name = def;
				} else {
					// If LimitWidth shortens the text, the name is too wide and is rejected rather
					// than silently cut.
					name = Library.Util.LimitWidth(text, MainWindow.ciWinOffset, "");
					if (name != text) {
						Library.MsgBoxB.MBox(mb, "長過ぎます。半角 20 文字相当（全角は半角の 2 文字分）以下とします。");
						return;
					}
					// A single underscore marks an access key in WPF header text. Doubling it
					// shows a literal underscore in the header.
					name = name.Replace("_", "__");
				}
				mb.Data.Tag = name;
				mb.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
				mb.Close();
			}
			internal void ako(char id1, bool enable) {
				if (id1 == 'A') {
					akm.ColorDictUserA = enable;
				} else if (id1 == 'B') {
					akm.ColorDictUserB = enable;
				} else {
					akm.ColorDictUserC = enable;
				}
			}
			internal void akp(char id1) {
				switch (id1) {
				case 'A':
					prop = "HdrUserDictA";
					break;
				case 'B':
					prop = "HdrUserDictB";
					break;
				default:
					prop = "HdrUserDictC";
					break;
				}
				akm.OnPropertyChanged(prop);
				// ColorList may not exist yet, in which case only the property change is raised.
				MainWindow.ColorList?.SetTblkDictText();
			}
		}

		private sealed class dn {
			public double width;
			public bool pc;
			public CMoni moni;
			public string pcMs;
			public CColorMoni moniPc;
			public MainWindow akw;
			public CMeasMoni moniMs;
			public string wiH;
			public string wiA;
			public string wiS;

			/// <summary>
			/// Reads one size term. The letters are tied to the current width: H is half, A is
			/// width divided by √2, and S is the full width. For width 60, H gives 30, A gives
			/// about 42.43 and S gives 60. A leading "-" negates a letter term.
			/// </summary>
			internal bool akx(string t, out double v) {
				bool m = t.StartsWith("-");
				if (m) {
					t = t.Substring(1).Trim();
				}
				if (string.Compare(t, "H", true) == 0) {
					v = width / 2d;
				} else if (string.Compare(t, "A", true) == 0) {
					v = width / Math.Sqrt(2d);
				} else if (string.Compare(t, "S", true) == 0) {
					v = width;
				} else {
					// Numeric input is accepted only within ±1000; NaN fails this comparison, so
					// it is rejected here too.
					return double.TryParse(t, out v) && Math.Abs(v) <= 1000;  // eg. NaN is false
				}
				if (m) {
					v = -v;
				}
				return true;
			}
			internal void aky(Library.MsgBoxB mb, object sndr, RoutedEventArgs rea) {
				string input;
				string[] orgItems;
				string[] items;
				int idx = 0;
				string item;
				bool front;
				string widthText;
				string heightText;
				double height;
				string distText;
				double dist;
				string borderText;
				double border;
				string radiusText;
				double radius;
				if (!(sndr is System.Windows.Controls.Button button) || !(button.Tag is Library.MsgBoxB.MBResult result)) {
					return;
				}
				if (result != Library.MsgBoxB.MBResult.OK) {
					mb.Close();
					return;
				}
				input = mb.TbMsg.Text.Trim();
				if (string.IsNullOrEmpty(input)) {
					// Empty input falls back to the default entry. The pc form leaves out
					// front/back because that item is prepended just below.
					input = pc ? "60, A, H, 1, 5" : "B, 60, A, H, 1, 5";
				}
				if (pc) {
					// In the pc case the front/back item comes from the current monitor. The user
					// types five items, and the total still has to be six.
					input = (moni.Front ? "F" : "B") + "," + input;
				}
				// orgItems keeps the user's own text, split on both half-width and full-width
				// commas, so error messages can show what was typed. It is read by the same index
				// as items, so the two splits must stay aligned.
				orgItems = input.Split(new[] { ',', '、', '，' });
				items = MainWindow.UpcZenToHan(input).Split(new[] { ',' });
				// Only exactly six items are accepted: front/back, width, height, distance, border
				// and rounding.
				if (items.Length != 6) {
					Library.MsgBoxB.MBox(mb, "入力項目数が不正です。");
					return;
				}
				item = items[idx].Trim();
				front = false;
				bool valid = true;
				if (item == "F") {
					front = true;
				} else if (item == "B") {
					front = false;
				} else {
					valid = false;
				}
				if (!valid) {
					Library.MsgBoxB.MBox(mb, "前背面（" + orgItems[idx] + "）が不正です。");
					return;
				}
				widthText = items[++idx].Trim();
				// Width is parsed before the other items because akx uses it to resolve H, A and S
				// in them.
				if (!double.TryParse(widthText, out width) || width <= 0 || width > 1000) {
					Library.MsgBoxB.MBox(mb, "幅（" + orgItems[idx] + "）が不正です。");
					return;
				}
				heightText = items[++idx].Trim();
				if (!akx(heightText, out height) || height <= 0) {
					Library.MsgBoxB.MBox(mb, "高さ（" + orgItems[idx] + "）が不正です。");
					return;
				}
				distText = items[++idx].Trim();
				if (!akx(distText, out dist)) {
					Library.MsgBoxB.MBox(mb, "距離（" + orgItems[idx] + "）が不正です。");
					return;
				}
				borderText = items[++idx].Trim();
				// The border must be less than half the shorter side. For 60 by 30, it must be
				// under 15.
				if (!akx(borderText, out border) || border < 0 || border >= Math.Min(width, height) / 2) {
					Library.MsgBoxB.MBox(mb, "縁の幅（" + orgItems[idx] + "）が不正です。");
					return;
				}
				radiusText = items[++idx].Trim();
				if (!akx(radiusText, out radius) || radius < 0) {
					Library.MsgBoxB.MBox(mb, "丸み（" + orgItems[idx] + "）が不正です。");
					return;
				}
				// Nothing is written to moni until every item has passed its check, so a rejected
				// entry leaves the monitor settings unchanged.
				moni.Front = front;
				UpdateIfChanged(ref moni.Width, widthText, width);
				UpdateIfChanged(ref moni.Height, heightText, height);
				UpdateIfChanged(ref moni.Distance, distText, dist);
				UpdateIfChanged(ref moni.Border, borderText, border);
				UpdateIfChanged(ref moni.Radius, radiusText, radius);
				mb.MessageBoxResult = Library.MsgBoxB.MBResult.OK;
				mb.Close();
			}
			internal string ala(double v) {
				bool m = v < 0;
				string u = MainWindow.FormatValue(m ? -v : v);
				// Turns a value back into H, A or S when its formatted text equals the formatted
				// text for that term, so a round trip keeps the letter.
				return (m ? "-" : "") + (u == wiH ? "H" : u == wiA ? "A" : u == wiS ? "S" : u);
			}
		}

		private sealed class ds {
			public int argb;
			public bool pick;
			public int x;
			public int y;
			public EMakeColor kind;
			public ds() {
			}
			internal bool alb(CColorHist h) {
				// A picked colour matches on ARGB and screen position. A made colour matches on
				// ARGB and kind.
				return h.Argb == argb && (pick ? h.X == x && h.Y == y : h.Kind == kind);
			}
		}

		private sealed class dv {
			public System.Windows.Controls.MenuItem mi;
			public bool pick;
			public dv() {
			}
		}

		private sealed class dw {
			public CColorHist hist;
			public string name;
			public dw() {
			}
			internal void ald() {
				MainWindow.ColorList.SetTopItem(null, hist.Argb, name ?? "", false);
			}
		}
	}
}
