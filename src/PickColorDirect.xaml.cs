using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Library;

namespace WinImage {
	// デスクトップから直接の色採取・測長。取得した画面全体を表示して、その上でマウスとキーを MainWindow の処理に渡す
	public partial class PickColorDirect : Window {
		internal static CStgs Stgs;
		internal static WindowInteropHelper WinIntopHelper;
		/// <summary>取得した画面の ARGB。行優先で幅は ImWin.Source の PixelWidth</summary>
		internal int[] PixelsDesktop;
		internal List<Polyline> LsIntegLine = new List<Polyline>();
		MainWindow Mw;		// Show() の owner

		public PickColorDirect() {
			InitializeComponent();
			WinIntopHelper = new WindowInteropHelper(this);
			// 画像上と同じく OnPickMeasure と MainWindow のキー処理で採取・測長する
			MouseLeftButtonDown += MainWindow.PickMeasMouseLeftButtonDown;
			MouseMove += MainWindow.PickMeasMouseMove;
			PreviewKeyDown += MainWindow.PickMeasurePreviewKeyDown;
			PreviewKeyUp += MainWindow.PickMeasurePreviewKeyUp;
		}

		/// <summary>
		/// 画面全体を取得して、その上に最前面で表示する。取得するのは urgent（開始時）か未取得の場合で、keep なら保持中の画像のまま。
		/// 失敗すれば表示せず error に内容
		/// </summary>
		internal void Show(MainWindow owner, bool keep, bool urgent, out string error) {
			error = null;
			Mw = owner;
			// && binds tighter than ||, so capture happens when urgent is set without keep, or
			// whenever no image is held, even with keep.
			if (!keep && urgent || ImWin.Source == null) {
				// 自分を写さないように隠してから取得する
				if (IsVisible) {
					Hide();
					// Waits so the hidden window is gone from the screen before capture.
					// Background priority lets pending rendering run first.
					Util.Delay(Stgs.WindowDelay, DispatcherPriority.Background);
				}
				// On failure nothing is shown and error holds the reason.
				if (!Capture(out error)) return;
			}
			// 最前面は表示中だけ（所有するメインウィンドウも最前面になるため）
			Topmost = true;
			Show();
			Activate();
		}

		/// <summary>隠す。keep なら取得した画像を次の Show() のために保持する</summary>
		internal void Hide(bool keep) {
			Hide();
			Topmost = false;
			// Hidden so a value box left from the last show does not reappear with the next
			// Show().
			BdPick.Visibility = Visibility.Hidden;
			if (keep) return;
			ImWin.Source = null;
			PixelsDesktop = null;
		}

		// デスクトップ（全モニターの仮想画面）を ImWin と PixelsDesktop に取得し、ウインドウをそこに合わせる
		bool Capture(out string error) {
			NativeMethods.RECT rc = Util.WindowRECT(Util.HDesktop.hWnd, out _, out error);
			if (error != null) return false;
			BitmapSource bs;
			using (var bmp = MainWindow.CaptureImage.Rect(rc, out error)) {
				if (bmp == null) {
					error = "CaptureImage.Rect(): " + error;
					return false;
				}
				bs = Util.ImageSourceFromBitmap(bmp);
			}
			var px = new int[rc.Width * rc.Height];
			// The stride is 4 bytes per pixel. A 1920 × 1080 capture gives 7680 bytes per row and
			// 2,073,600 ints.
			bs.CopyPixels(px, rc.Width * 4, 0);
			// Both are set only after capture and copy succeed, so a failure leaves the held image
			// as it was.
			PixelsDesktop = px;
			ImWin.Source = bs;
			// rc is in screen pixels. Each bound goes through DpiUnS before it becomes a window
			// position or size.
			Left = MainWindow.DpiUnS(rc.Left);
			Top = MainWindow.DpiUnS(rc.Top);
			Width = MainWindow.DpiUnS(rc.Width);
			Height = MainWindow.DpiUnS(rc.Height);
			return true;
		}

		/// <summary>取得した値の表示枠を画素 x, y（ウインドウ左上から）の横に移動する。配置は MainWindow.PixelPickBoxPos()</summary>
		internal void PixelPickShowMove(int x, int y, string text) {
			bool meas = MainWindow.PickMeasure.HasFlag(EPickMeasure.Measure);
			CMoni moni = meas ? Stgs.MeasMoni : Stgs.ColorMoni;
			// x and y go through the same DpiUnS as the window bounds, so the box lines up with
			// the captured pixel.
			Point lt = MainWindow.PixelPickBoxPos(BdPick, TbPick, moni, MainWindow.DpiUnS(x), MainWindow.DpiUnS(y), ActualWidth, ActualHeight, text);
			BdPick.Margin = new Thickness(lt.X, lt.Y, 0, 0);
			Panel.SetZIndex(BdPick, moni.Front ? 1 : 0);	// F: 線、マークより前面
			BdPick.Visibility = MainWindow.VisibilityMoni(meas);
			// Only this window's box stays visible; the main windows' boxes are hidden.
			foreach (MainWindow mw in MainWindow.LsMain)
				mw.BdPick.Visibility = Visibility.Hidden;
		}

		void MenuOpening(object sender, ContextMenuEventArgs e) {
			// Checked only when Munsell is enabled and is also among the shown values.
			MenuMunsell.IsChecked = Stgs.MunsellEnabled && MainWindow.ColorMoniValue().HasFlag(EColorV.Munsell);
		}

		// 表示する値にマンセルを加える・除く。Shift+ ならマンセルの有効・無効を切り替える
		void MenuMunsellClick(object sender, RoutedEventArgs e) {
			// Equality means Shift alone. Shift with another modifier falls through to toggling
			// the shown value.
			if (Keyboard.Modifiers == ModifierKeys.Shift) {
				Mw.MunsellEnabled = !Stgs.MunsellEnabled;
				return;
			}
			// MainWindow.ColorMoniValue() と同じ値を変える
			if (CArg.Cmd == ECmd.PickColor && CArg.PickColorV != EColorV.Last)
				CArg.PickColorV ^= EColorV.Munsell;
			else
				Stgs.ColorMoni.Value ^= EColorV.Munsell;
		}
	}
}
