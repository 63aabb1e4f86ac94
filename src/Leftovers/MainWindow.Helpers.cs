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
	public partial class MainWindow {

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
