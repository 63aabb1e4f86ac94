/*
 * Provides the magnification dialog for the main window's image. It offers a slider, a typed
 * value, a scale range, an enlarge direction, pixel or image mode, and an optional extended panel.
 * All settings live in the CStgsMagnify object shared with MainWindow. The control handlers write
 * to it and call MainWin methods that change SctWinImg, while SetMagValue writes values back into
 * the slider and text box. IgnoreEvent is raised whenever this code changes a control itself, so
 * that control's change handler returns early. The values at open time are kept so that closing
 * without Apply or Cancel can report a change. Also defines OneWayCheckBox.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Library;

namespace WinImage
{
	/************************************************************************/

	public partial class Magnify : Window, System.ComponentModel.INotifyPropertyChanged
	{
		/********************************************************************/

		internal CStgsMagnify StgsMag;		// 拡大倍率設定

		// ウィンドウ表示時の設定
		private readonly bool ModePrev;		// 画像拡大モード (ピクセル補間:true)
		/// <summary>
		/// ModePrev through XyPrev are captured once in the constructor and are read only in
		/// WinClosing, when Bt is still null.
		/// </summary>
		private readonly double MagPrevX;	// 拡大倍率 x
		private readonly double MagPrevY;	// 拡大倍率 y
		private readonly int XyPrev;		// 拡大の方向 (0:縦横 1:縦 2:横)

		/// <summary>
		/// Holds the text box's original brush, so SetTbMagnifyBgAndInfo can restore it after the
		/// pink error background.
		/// </summary>
		private readonly Brush TbMagnifyBg;	// 表示開始時の TbMagnify の Background

		/// <summary>
		/// Set by BtClick to the clicked Apply or Cancel button before Close; when it is non-null,
		/// WinClosing skips the change notice.
		/// </summary>
		private object Bt;					// 表示中に 適用 と キャンセル を押されたとき対応したボタン

		// ウィンドウスタイル
		private const int GWL_STYLE = -16;
		/// <summary>
		/// These window-style constants are used only by SetControlBox.
		/// </summary>
		private const int GWL_EXSTYLE = -20;
		private const uint WS_MAXIMIZEBOX = 0x10000;
		private const uint WS_MINIMIZEBOX = 0x20000;
		private const uint WS_EX_CONTEXTHELP = 0x400;

		// システムコマンド
		private const int WM_SYSCOMMAND = 0x112;
		private const int SC_CONTEXTHELP = 0xF180;

		/********************************************************************/

		// コントロールの操作中にイベントを処理しないための泣き所パッチフラグ
		private bool IgnoreEvent = true;

		#region プロパティ

		// メインウィンドウ
		public MainWindow MainWin { get; set; }

		// 縦横比を保持
		public bool KeepRatio
		{
			get => StgsMag.KeepRatio;
			set
			{
				// The ratio is written only when the option is turned on, as ScaleX / ScaleY (2
				// and 0.5 give 4); turning it off leaves Ratio unchanged.
				StgsMag.KeepRatio = value;

				// 拡大縮小率を設定 (KeepRatio, Ratio)
				ScaleTransform sct = MainWin.SctWinImg;
				double sy = sct.ScaleY;
				if (value)
					StgsMag.Ratio = sy == 0 ? double.MaxValue : sct.ScaleX / sy;

				// ツールチップを更新
				SetTipCxKeepRatio(value);
				SetTipTblkDesc();

				// フィットボタン、フィットメニューの ToolTip を更新
				MainWin.SetControlMagFit(BtFit);
				MainWin.SetControlMagFit(MainWin.MenuMagFit);

				OnPropertyChanged(nameof(KeepRatio));
			}
		}

		// 入力値でスケールを変更
		public bool TextScl
		{
			get => StgsMag.TextScale;
			set
			{
				StgsMag.TextScale = value;
				// Turning on text scaling re-runs the text handler on the current text, so it is
				// applied under the text-scale rules at once; the handler still returns early
				// while IgnoreEvent is set.
				if (value)
					TbMagnifyTextChanged(TbMagnify, null);

				OnPropertyChanged(nameof(TextScl));
			}
		}

		#endregion

		//-------------------------------------------------------------------
		#region イベント

		// PropertyChanged
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		internal void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
		}

		#endregion

		/********************************************************************/

		#region SetTipCxKeepRatio()

		// CxKeepRatio のツールチップに比を表示する
		private void SetTipCxKeepRatio(bool keep)
		{
			string str = "✅ 時の縦横比を保持";
			if (keep)
			{
				ImageSource imgSrc = MainWin.WinImg.Source;
				double ra = StgsMag.Ratio;
				// The second figure is the displayed width-to-height ratio: Ratio 2 with a 400×200
				// source shows 2 and 4.
				str = string.Format("横/縦 {0:0.###}\r\n幅/高 {1:0.###}", ra, ra * imgSrc.Width / imgSrc.Height);
			}

			CxKeepRatio.ToolTip = str;
		}

		#endregion
		/********************************************************************/
		#region コンストラクタ

		// コンストラクタ
		public Magnify(MainWindow mw)
		{
			// XAML の初期化
			InitializeComponent();

			// Registers with the main window first; WinClosing sets mw.Mag back to null.
			mw.Mag = this;
			StgsMag = mw.StgsMag;

			MainWin = mw;
			Owner = mw;
			DataContext = this;

			// With Number 0 the null is concatenated as nothing, so the title has no suffix.
			Title = "画像拡大" + (mw.Number == 0 ? null : $"{mw.Number}"); // Title は Binding しない

			// ウィンドウ表示時の画像拡大設定
			ModePrev = StgsMag.ModePixel;
			MagPrevX = mw.SctWinImg.ScaleX;
			MagPrevY = mw.SctWinImg.ScaleY;
			XyPrev = StgsMag.XyIndex;

			TbMagnifyBg = TbMagnify.Background;

			// コントロールを設定値に設定
			LoadStgs();

			// フィットボタンの ToolTip を更新
			MainWin.SetControlMagFit(BtFit);

			// IgnoreEvent starts true and is cleared only here, so the handlers fired while
			// InitializeComponent and LoadStgs set controls do nothing.
			IgnoreEvent = false;
		}

		#endregion
		#region WinLoaded(), OnSourceInitialized(), SetControlBox()

		// Windowが開かれた (プロパティ設定は先に行うこと)
		private void WinLoaded(object sender, RoutedEventArgs e)
		{
			SetLocAndSize();
		}

		// 画面に表示されてWIN32ハンドルが作られた
		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);

			// The Win32 handle exists only from this point on, which is why the style change and
			// the hook are done here and not in the constructor.
			SetControlBox(this);

			// ウィンドウメッセージのフック
			HwndSource hwndSource = (HwndSource)PresentationSource.FromVisual(this);
			hwndSource.AddHook(WndHook);
		}

		// ControlBox から最大化・最小化ボタンを消し、ヘルプボタンを付加
		internal static void SetControlBox(Window win)
		{
			// Static and taking any Window, so another dialog can get the same caption buttons
			// once its handle exists.
			IntPtr hWnd = new WindowInteropHelper(win).Handle;

			// 最小化・最大化ボタン消去
			uint style = Util.GetWindowStyle(hWnd);
			style &= ~(WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
			NativeMethods.SetWindowLongPtr(hWnd, GWL_STYLE, style);

			style = Util.GetWindowStyle(hWnd);
			style &= ~(WS_MINIMIZEBOX | WS_MAXIMIZEBOX);
			NativeMethods.SetWindowLongPtr(hWnd, GWL_STYLE, style);

			// ヘルプボタン追加
			uint exStyle = Util.GetWindowExStyle(hWnd);
			// Windows does not allow the context-help button together with the minimize and
			// maximize boxes, hence they are removed first.
			exStyle |= WS_EX_CONTEXTHELP;
			NativeMethods.SetWindowLongPtr(hWnd, GWL_EXSTYLE, exStyle);
		}

		#endregion
		#region WinClosing() : ウィンドウが閉じられる前

		// ウィンドウが閉じられる前
		private void WinClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// ウィンドウの位置・サイズを StgsMag に保存
			WindowState = WindowState.Normal;
			// Restoring Normal first makes Left, Top and the actual size describe the restored
			// window.
			Point pt = new Point(Left, Top);
			StgsMag.Bounds = new Rect(pt, new Size(ActualWidth, ActualHeight));

			MainWindow.Stgs.LocCom = pt;

			// ウィンドウ表示時の画像拡大設定と異なるとき「拡大 スキップ...」表示
			if (Bt == null)
			{
				// Runs only when neither Apply nor Cancel was pressed; the status is written if
				// the mode, either scale or the direction differs from the open-time values.
				if (StgsMag.ModePixel != ModePrev ||
					MainWin.SctWinImg.ScaleX != MagPrevX ||
					MainWin.SctWinImg.ScaleY != MagPrevY ||
					StgsMag.XyIndex != XyPrev)
					MainWin.WriteStatusMag(MainWin.MagMagnify, double.NaN, true, true);
			}

			MainWin.Mag = null;
		}

		#endregion
		#region MenuExtendClick, MenuPixStepClick() : メニュークリック

		// 「≪≪ 拡大拡張部 ≪≪」メニューがクリック
		private void MenuExtendClick(object sender, RoutedEventArgs e)
		{
			// The ref toggles the setting in place. Collapsing the panel also selects image mode,
			// and SetExtend resets the direction and KeepRatio. Then the current magnification is
			// re-applied to the main window.
			ref bool ext = ref StgsMag.Extend;
			ext = !ext;
			if (!ext)
			{
				RbModeImage.IsChecked = true;
				SetExtend();
				SetMagValue(ESetValue.Stgs, MainWin.MagMagnify);
			}
			else
				SetExtend();

			MainWin.SetMagExtend();
		}

		private void MenuPixStepClick(object sender, RoutedEventArgs e)
		{
			// Turning the step on re-applies the current value everywhere, and SetMagValue rounds
			// it when pixel mode is also on.
			ref bool step = ref StgsMag.PixelStep;
			step = !step;
			MenuPixStep.IsChecked = step;

			if (step)
				SetMagValue(ESetValue.All, MainWin.MagMagnify);
		}
		#endregion

		#region WinKeyUp() : キーが離された

		// キーが離された
		// ウィンドウ → メニュー：発生、TextBox：無視
		private void WinKeyUp(object sender, KeyEventArgs e)
		{
			ModifierKeys mod = Keyboard.Modifiers;
			Key key = e.Key;

			// ヘルプは TextBox でも許可
			if (!(key == Key.F1 || !(e.Source is TextBox || e.Source is MenuItem)))
				return;

			switch (key)
			{
				// 画像拡大ウィンドウを閉じる
				case Key.Escape:
					Close();
					break;

				// フィット
				case Key.F:
					// Fit is refused with a message while the ratio is kept.
					if (StgsMag.KeepRatio)
					{
						MsgBoxB.MBox(this, $"「☑ {CxKeepRatio.Content}」設定時はフィットできません。");
						break;
					}
					MainWin.MagFit(this, true);
					break;

				// リセット
				// [Shift]+[R] : 回転・拡大リセット
				case Key.R:
					// Only Shift alone adds the rotation reset; Ctrl+Shift+R resets only the
					// magnification.
					bool rotMag = mod == ModifierKeys.Shift;
					MainWin.ResetImage(rotMag ? EResetImage.Rotate | EResetImage.Magnify : EResetImage.Magnify);
					MainWin.WriteStatus(rotMag ? "拡大と回転リセット" : "拡大リセット", false, true);
					break;

				// 他方向も同じ倍率に
				case Key.S:
					// S works only in extended mode, and it does nothing but mark the key handled
					// when both scales already match.
					if (!StgsMag.Extend)
						return;
					if (MainWin.SctWinImg.ScaleX == MainWin.SctWinImg.ScaleY)
						break;

					// 同じ倍率を保持して比を 1 に変更
					bool keepRatio = StgsMag.KeepRatio;
					double ms = MainWin.MagMagnify;
					if (keepRatio)
					{
						string str = $"「✅ {CxKeepRatio.Content}」が設定されています。\r\n" +
							$"同じ倍率 { MagStr(ms) } 倍に設定して保持する比を 1 に更新します。";

						if (MsgBoxB.MBox(this, str, MsgBoxB.MBBtns.OKCancel) != MsgBoxB.MBResult.OK)
							return;

						// Written to the settings directly, so the property's side effects run
						// only once, after the scales are equal.
						StgsMag.KeepRatio = false;
					}

					// CmbXY.SelectedItem = "縦横" 設定で SetMagValue()
					int xyIndex = StgsMag.XyIndex;
					// XyIndex is forced to 0 (縦横) only for this call, so ms is applied as for both
					// axes, then the chosen direction is restored.
					StgsMag.XyIndex = 0;
					SetMagValue(ESetValue.Stgs, ms);
					StgsMag.XyIndex = xyIndex;

					// 保持する比を 1 に更新
					KeepRatio = keepRatio;
					MainWin.WriteStatus("縦横を同じ倍率 " + MagStr(ms) + " 倍に設定", false, true);
					break;

				// ヘルプ表示
				case Key.F1:
				case Key.Oem2:	// [ / ? ("/" キー)
					MainWindow.ShowHelp(EHelp.Magnify);
					break;

				default:
					return;
			}

			e.Handled = true;
		}
		#endregion
		#region WinMouseWheel() : マウスホイールが回された

		// マウスホイールが回された
		private void WinMouseWheel(object sender, MouseWheelEventArgs e)
		{
			MainWin.MagnifyWheel(e);
		}

		#endregion
		/********************************************************************/
		#region RbChecked, SetMags*() : 拡大モード、値の設定

		// 拡大モードの変更
		private void RbChecked(object sender, RoutedEventArgs e)
		{
			// 泣き所パッチ
			if (IgnoreEvent)
				return;

			// Both radio buttons share this handler, and the mode follows whichever one sent the
			// event.
			StgsMag.ModePixel = sender == RbModePixel;
			MainWin.MenuMagModePixel.IsChecked = StgsMag.ModePixel;
			MainWin.SetWinImgScalingMode(null);
			SetMagValue(ESetValue.All, MainWin.MagMagnify);
		}

		// 「拡大倍率 ＝」の拡大倍率テキストの変更
		private void TbMagnifyTextChanged(object sender, TextChangedEventArgs e)
		{
			// パッチ
			if (IgnoreEvent)
				return;

			string tbStr = TbMagnify.Text;
			string str = tbStr == null ? "" : tbStr.Trim().NormalizeString();
			string err = "入力がありません。";
			// err always holds the message for the step that just failed: empty text gives
			// "入力がありません。" and "abc" gives "値を読み取れません。"; the finally block shows it.
			bool valid = str.Length > 0;
			try
			{
				if (!valid)
					return;

				err = "値を読み取れません。";
				double val;
				valid = double.TryParse(str, out val);
				if (!valid)
					return;

				// When text scaling is on, a value in 0–10 picks its own scale range: 0.05 gives
				// index 0 (max 0.1), 0.5 gives 1 (max 1) and 3 gives 2 (max 10).
				if (StgsMag.TextScale && StgsMag.Extend && val != SlMagnify.Maximum)
				{
					err = "値が範囲外です。";
					valid = val >= 0 && val <= 10;
					if (!valid)
						return;

					// スケールを拡がるように調整
					ref int index = ref StgsMag.ScaleIndex;
					int prev = index;
					index = val > 1 ? 2 : val > 0.1 ? 1 : 0;

					if (index != prev)
					{
						// CmbScale.SelectedIndex の変更イベントを処理しない
						bool ign = IgnoreEvent;
						// Stops the combo's SelectionChanged handler from running while the range,
						// its ticks and the slider are rebuilt.
						IgnoreEvent = true;
						CmbScale.SelectedIndex = index;
						SetScale();
						SetMagValue(ESetValue.Slider, val);
						IgnoreEvent = ign;
					}
				}
				else
				{
					err = "値がスケール外です。";
					// Otherwise the value must lie within the slider's current range.
					valid = val >= SlMagnify.Minimum && val <= SlMagnify.Maximum;
					if (!valid)
						return;
				}

				// The text box is not rewritten, so the user's typing stays as entered.
				SetMagValue(ESetValue.Stgs | ESetValue.Slider, val);
			}
			finally
			{
				// Runs on the early returns too, so every path updates the background and info
				// text.
				SetTbMagnifyBgAndInfo(!valid, valid ? null : err);
			}
		}

		// スケールのクリック
		// TextBlock の中身をスライダーと同時に設定
		private void CmbScaleSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			int sel = CmbScale.SelectedIndex;
			// SelectedIndex is -1 when nothing is selected.
			if (IgnoreEvent || sel == -1)
				return;

			StgsMag.ScaleIndex = sel;
			SetScale();
		}

		// スケールの値のクリック
		// TextBlock の中身をスライダーと同時に設定
		private void TblkTickMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Tick labels are TextBlocks holding numbers; clicking one applies that number
			// everywhere and clears any error.
			if (!(sender is TextBlock tbk) ||
				!double.TryParse(tbk.Text, out double val))
				return;

			SetMagValue(ESetValue.All, val);
			SetTbMagnifyBgAndInfo(false);
		}
		//-------------------------------------------------------------------
		// スライダー値の変更
		private void SlMagnifyValueChanged(object sender, 
			RoutedPropertyChangedEventArgs<double> e)
		{
			// 泣き所パッチ
			if (IgnoreEvent)
				return;

			double val = e.NewValue;
			ESetValue esv = ESetValue.Stgs | ESetValue.TextBox;

			// ピクセル単位の場合スケールを [0 ～ 10] にして整数に丸める
			if (StgsMag.ModePixel && StgsMag.PixelStep)
			{
				// With IgnoreEvent false here, this runs CmbScaleSelectionChanged, which stores
				// ScaleIndex 2 and rebuilds the 0–10 scale; the rounded value is then written back
				// to the slider.
				CmbScale.SelectedIndex = 2;
				val = Math.Round(val);
				esv |= ESetValue.Slider;
			}

			SetMagValue(esv, val);
			SetTbMagnifyBgAndInfo(false);
		}

		// 拡大値、img.ScaleX, img.ScaleX に値を設定
		// Tick などは設定しない (SetScale() で設定)
		internal void SetMagValue(ESetValue esv, double val)
		{
			// Math.Round rounds to even: 2.6 gives 3 and 2.5 gives 2.
			if (StgsMag.PixelStep && StgsMag.ModePixel)
				val = Math.Round(val);

			if ((esv & (ESetValue.Slider | ESetValue.TextBox)) != 0)
			{
				// The saved flag is restored rather than cleared, so a caller that already set
				// IgnoreEvent keeps it.
				bool ign = IgnoreEvent;
				IgnoreEvent = true;
				if ((esv & ESetValue.Slider) != 0)
					SlMagnify.Value = val;
				if ((esv & ESetValue.TextBox) != 0)
					TbMagnify.Text = val.ToString(FmtMag(StgsMag));
				IgnoreEvent = ign;
			}

			if ((esv & ESetValue.Stgs) != 0)
				MainWin.SetMagValue(val);

			// 適用とキャンセルボタンの入力可能を更新
			bool able = MainWin.SctWinImg.ScaleX != 1 || MainWin.SctWinImg.ScaleY != 1;
			BtApply.IsEnabled = able;
			BtCancel.IsEnabled = able;
		}
		#endregion
		#region BtClick(), BtCloseClick() : ボタンのクリック

		// 適用・キャンセルボタンのクリック
		// [Ctrl] : ウィンドウを閉じない、[Shift] : 回転ウィンドウも閉じる
		private void BtClick(object sender, RoutedEventArgs e)
		{
			ModifierKeys mod = Keyboard.Modifiers;
			bool shift = mod.HasFlag(ModifierKeys.Shift);
			bool ctrl = mod.HasFlag(ModifierKeys.Control);

			if (sender == BtApply)
				MainWin.MagApply();
			else if (sender == BtCancel)
				MainWin.MagCancel();
			else
				return;

			// Bt is set before Close, so WinClosing can see it; with Ctrl held the window stays
			// open.
			Bt = sender;
			if (ctrl)
				return;

			Close();
			if (shift)
				MainWin.Rot?.Close();
		}

		// 閉じるボタンのクリック
		private void BtCloseClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		#endregion
		#region 初期化 LoadStgs(), SetExtend(), SetLocAndSize(), SetMinMaxSize()

		// ツールパネルを履歴値に設定
		// ウィンドウ表示時の値に捉われない
		internal void LoadStgs()
		{
			// 設定中にイベントを処理しないパッチ初期化
			bool ign = IgnoreEvent;
			// Saved and restored so LoadStgs can run both at construction and later without losing
			// the caller's state.
			IgnoreEvent = true;
			SetExtend();
			(StgsMag.ModePixel ? RbModePixel : RbModeImage).IsChecked = true;

			CmbXy.SelectedIndex = StgsMag.XyIndex;
			SetTipCxKeepRatio(StgsMag.KeepRatio);

			CmbScale.SelectedIndex = StgsMag.ScaleIndex;
			SetScale();

			// For both directions without a kept ratio only the controls are refreshed; otherwise
			// the value is also pushed to the main window.
			ESetValue esv = StgsMag.XyIndex == 0 && !StgsMag.KeepRatio ? ESetValue.Slider | ESetValue.TextBox : ESetValue.All;
			SetMagValue(esv, MainWin.MagMagnify);

			MenuPixStep.IsChecked = StgsMag.PixelStep;	// 画像が設定されるまでチェックを入れられない
			MenuValueScl.IsChecked = StgsMag.ValueScale;

			// TextScl has no backing field, so the binding is refreshed by hand after the settings
			// load.
			OnPropertyChanged(nameof(TextScl));
			SetTipTblkDesc();

			IgnoreEvent = ign;
		}

		// 拡大拡張部を表示
		private void SetExtend()
		{
			bool ext = StgsMag.Extend;
			SpExtend.Visibility = ext ? Visibility.Visible : Visibility.Collapsed;
			MenuExtend.IsChecked = ext;
			// Collapsing forces direction 0, and KeepRatio goes through the property so its
			// tooltips and fit controls update too.
			if (!ext)
			{
				// 一方向拡大
				CmbXy.SelectedIndex = 0;
				KeepRatio = false;
			}

			// 単位領域幅
			GdUnit.Width = ext ? 70 : 35;

			// 選択行以外を隠す
			Visibility vb = ext ? Visibility.Visible : Visibility.Collapsed;
			CmbXy.Visibility = vb;
			MenuPixStep.Visibility = vb;
			MenuValueScl.Visibility = vb;

			// The main window's matching menu items follow the same visibility.
			MainWin.MenuMagValueScl.Visibility = vb;	// メインウィンドウメニュー
			MainWin.MenuMagModePixel.Visibility = vb;


			SetMinMaxSize();
		}

		// ウィンドウ左上位置とサイズを設定
		private void SetLocAndSize()
		{
			// Width は仕様だが MinWidth に満たないために起こるクラッシュ対策
			if (StgsMag.Extend)
				Width = 283;

			ref Rect bnd = ref StgsMag.Bounds;

			// MinHeight 変更時、Height が MinHeight より小さいクラッシュ対策
			SetMinMaxSize();

			// A saved width of 0 means no bounds have been stored yet, so 350 is used.
			Width = bnd.Width == 0 ? 350 : bnd.Width;

			Point loc = StgsMag.Bounds.Location;
			MainWindow.SetDialogLoc(this, MainWin, loc);
		}

		// ウィンドウの MinWidth と高さの設定
		private void SetMinMaxSize()
		{
			bool ext = StgsMag.Extend;
			MinWidth = 382;

			// 拡張部の表示・非表示で高さを固定 (外枠の差「23」)
			double height = (ext ? 181.8 : 154.84) + 23;
			// Height is locked by setting min and max equal: 181.8 + 23 = 204.8 when extended,
			// 154.84 + 23 = 177.84 when not.
			MaxHeight = MinHeight = height;
		}
		#endregion
		#region FmtMag(), SetScale(), SetTbMagnifyBgAndInfo()

		internal static string FmtMag(CStgsMagnify sm)
		{
			int index = sm.ScaleIndex;

			// ピクセル値は常に整数
			if (sm.ModePixel && sm.PixelStep)
				return "0";
			else
				return index == 1 ? "0.###" : index == 0 ? "0.####" : "0.##";
		}

		// スケールスライダーの倍率、目盛を設定
		// 0 ～ 0.1 ～ 1 ～ 10
		private void SetScale()
		{
			int index = StgsMag.ScaleIndex;
			double max = index == 1 ? 1 : index == 0 ? 0.1 : 10;
			UIElementCollection tbks = GrTicks.Children;
			int last = tbks.Count;
			// The tick spacing divides the range by the label count minus one; child 0 is skipped.
			// With 11 labels at index 2 the spacing is 1 and the labels read 1 to 10.
			double val = max / (last - 1);
			string fmt = index == 1 ? "0.0" : index == 0 ? "0.##" : "0";
			for (int i = 1; i < last; i++)
				((TextBlock)tbks[i]).Text = (val * i).ToString(fmt);

			SlMagnify.TickFrequency = val;

			bool ign = IgnoreEvent;
			IgnoreEvent = true;
			// Lowering Maximum can coerce the slider's Value and raise ValueChanged, so that
			// handler is muted here.
			SlMagnify.Maximum = max;
			IgnoreEvent = ign;

			// 変化量 : ラージは最大値の 1/100、スモールは 1/1000 (ピクセル単位は 1)
			bool ptValue = StgsMag.ModePixel && StgsMag.PixelStep;
			// Ranges 0.1, 1 and 10 give large steps of 0.001, 0.01 and 0.1; pixel steps are always
			// 1.
			SlMagnify.LargeChange = ptValue ? 1 : max / 100;
			SlMagnify.SmallChange = ptValue ? 1 : max / 1000;
		}

		// TbMagnify の背景と TblkInfo の設定
		internal void SetTbMagnifyBgAndInfo(bool err, string inf = null)
		{
			// じわっと赤ははずかしくてだめだ
			TbMagnify.Background = err ? Brushes.Pink : TbMagnifyBg;
			// A null inf clears the info text.
			TblkInfo.Text = inf;
		}

		//-------------------------------------------------------------------
		// 値スケールメニューのクリックをメインウィンドウで処理
		private void MenuValueSclClick(object sender, RoutedEventArgs e)
		{
			MainWin.MenuMagValueSclClick(sender, e);
		}
		#endregion
		/********************************************************************/
		#region CmbXY : 拡大方向、ヘルプ

		// 拡大方向の変更
		private void CmbXYSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// 泣き所パッチ
			if (IgnoreEvent)
				return;

			ref int index = ref StgsMag.XyIndex;
			// The ref stores the new direction straight into the settings.
			index = CmbXy.SelectedIndex;

			double prevMag = MainWin.MagMagnify;
			int scaleIndex = StgsMag.ScaleIndex;
			// When the magnification exceeds the top of the current range, the main window is
			// asked to change the scale before the controls are set.
			if (prevMag > (scaleIndex == 1 ? 1 : scaleIndex == 0 ? 0.1 : 10))
				MainWin.SetMagValueScale(prevMag);

			SetMagValue(ESetValue.Slider | ESetValue.TextBox, prevMag);
			MainWin.SetControlMagFit(BtFit);
			MainWin.SetControlMagFit(MainWin.MenuMagFit);
			SetTextTblkUnit(false);

			SetTipTblkDesc();
			// NaN clears the stored fit value after a direction change.
			StgsMag.FitPrev = double.NaN;

			// ステータスバー
			string str = index == 0 ? "縦横" : index == 1 ? "縦" : index == 2 ? "横" : "??";
			MainWin.WriteStatus("画像拡大方向 " + str, false, true);
		}

		// ヘルプメニューのクリック
		private void MenuHelpClick(object sender, RoutedEventArgs e)
		{
			MainWindow.ShowHelp(EHelp.Magnify);
		}
		#endregion
		#region BtFit, SlMagnify : フィット、スライダーのキー操作

		// フィットボダンを押す
		private void BtFitClick(object sender, RoutedEventArgs e)
		{
			MainWin.MagFit(this, true);
		}

		// 拡大ウィンドウにフォーカスがあるときにスライダーを操作
		private void SlMagnifyPreviewKeyDown(object sender, KeyEventArgs e)
		{
			ModifierKeys mod = Keyboard.Modifiers;
			Key key = e.Key;
			switch (key)
			{
				case Key.Up:
				case Key.Right:
				case Key.Down:
				case Key.Left:
					// Only no modifier, Ctrl alone or Shift alone are handled; other combinations
					// leave the key to the slider.
					switch (mod)
					{
						case ModifierKeys.None:
						case ModifierKeys.Control:
						case ModifierKeys.Shift:
							break;

						default:
							return;
					}

					double add = MainWindow.MultiKeyModifiers(mod);
					// Up and Right increase the magnification, Down and Left decrease it, by the
					// step MultiKeyModifiers gives for the modifier.
					add = (key == Key.Up || key == Key.Right ? 1 : -1) * add;
					MainWin.MagIncDec(add);
					// Marked handled so the slider does not also move by its own SmallChange.
					e.Handled = true;
					break;

				default:
					return;
			}
		}

		#endregion
		#region ToolTip 設定

		// TblkDesc のツールチップを更新
		private void SetTipTblkDesc()
		{
			TblkDesc.ToolTip = StgsMag.KeepRatio || StgsMag.XyIndex != 0 ?
				"キー R リセット、F フィット\r\nS 他方向を同じ倍率に" :
				"キー R リセット、F フィット";
		}

		//-------------------------------------------------------------------
		// unit に x/y 倍を設定
		// wrn : 警告状態のとき true
		internal void SetTextTblkUnit(bool wrn)
		{
			string unit = "倍";
			double sx = MainWin.SctWinImg.ScaleX;
			double sy = MainWin.SctWinImg.ScaleY;
			// The other axis is shown when the scales differ or a warning is on: with sx 2, sy 1
			// and XyIndex 1 this reads "横 2 倍".
			if (sx != sy || wrn)
				unit = StgsMag.XyIndex == 1 ? "横 " + MagStr(sx) + " 倍" :
					"縦 " + MagStr(sy) + " 倍";

			TblkUnit.Background = wrn ? Brushes.PaleTurquoise : null;
			TblkUnit.Text = wrn ? $" {unit} " : unit;
		}

		// 倍率の文字列
		internal static string MagStr(double scl)
		{
			// 表示倍率の丸めによる形式と同じにしておく
			return scl.ToString(scl > 1 ? "0.##" : scl > 0.1 ? "0.###" : "0.####");
		}

		#endregion

		/********************************************************************/

		#region ヘルプ用

		// ヘルプボタン (?) が押されたときにヘルプを表示
		private IntPtr WndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// The low four bits of a WM_SYSCOMMAND wParam are used by Windows itself, so they are
			// masked off before the comparison.
			if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xfff0) == SC_CONTEXTHELP)
				MainWindow.ShowHelp(EHelp.Magnify, true);

			// handled is left false and zero is returned, so default processing of every message
			// continues.
			return IntPtr.Zero;
		}
		#endregion
	}

	/************************************************************************/

	// IsChecked の Binding を既定で TwoWay にせず、クリックでトグルしない CheckBox
	public class OneWayCheckBox : CheckBox
	{
		class CancelTwoWayMetadata : FrameworkPropertyMetadata
		{
			protected override void Merge(PropertyMetadata baseMetadata, DependencyProperty dp)
			{
				base.Merge(baseMetadata, dp);
				// Cleared after the base merge, so IsChecked bindings on this control default to
				// OneWay.
				BindsTwoWayByDefault = false;
			}
		}

		static OneWayCheckBox()
		{
			IsCheckedProperty.OverrideMetadata(typeof(OneWayCheckBox), new CancelTwoWayMetadata());
		}

		/// <summary>
		/// Overridden empty so a click never changes IsChecked; the state comes only from its
		/// binding or code.
		/// </summary>
		protected override void OnToggle()
		{}
	}

	/************************************************************************/
}
