using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Globalization;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using static System.Math;
using static Library.Util;
using static Library.MsgBoxB;
using WBox = System.Windows.MessageBox;

namespace WinImage {
	/// <summary>
	/// RotateImg.xaml の相互作用ロジック
	/// </summary>
	public partial class RotateImg : Window, INotifyPropertyChanged {

		/// <summary>
		///  角度の表示フォーマット (右回転 360°)
		/// </summary>
		internal const string
		  csFmtAngle	= "0.#";

		/// <summary>
		/// ドラッグ元の色データの識別子
		/// </summary>
		private const string
		  CcColorGuid	= "DDB0A085-3963-4CD4-9B09-3D35B64BAFDD";

		private const int
		  WM_SYSCOMMAND		= 0x0112,
		  SC_CONTEXTHELP	= 0xF180;

		internal CStgsRotate	StgsRot;		// 回転の設定

		private readonly double
		  AngPrev;			// 回転ダイアログ開いた時の角度

		private readonly System.Windows.Media.Brush
		  TbAngleBg;		// 角度 TextBox の元の背景色

		private object		Bt;				// 押されたボタン

		/// <summary>
		/// プロパティ変更イベント
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// プロパティ変更イベントを起こす
		/// </summary>
		/// <param name="name">プロパティ名</param>
		public void OnPropertyChanged(string name) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// メインウインドウ (Handle プロパティのために必要)
		/// </summary>
		public MainWindow MainWin { get; set; }

		/// <summary>
		/// Starts true so that events raised while the constructor fills the controls are not
		/// written back to the image; cleared at the end of the constructor.
		/// </summary>
		private bool IgnoreEvent = true;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="mw">MainWindow オブジェクト</param>
		internal RotateImg(MainWindow mw) {
			InitializeComponent();
			StgsRot = mw.StgsRot;
			MainWin = mw;
			Owner = mw;
			Title = "画像回転" + (mw.Number == 0 ? null : $"{mw.Number}");
			// 枠の分を xaml の値に加える
			MinWidth = Width + 8 * 2;
			// Adds the window frame to the XAML size so the client area keeps the designed size;
			// height is fixed by setting MaxHeight equal to MinHeight.
			MinHeight = MaxHeight = Height + (25 - 2);

			TbAngleBg = TbAngle.Background;

			LoadStgs();
			AngPrev = mw.RtWinImg.Angle;
			DataContext = this;

			IgnoreEvent = false;
		}

		/// <summary>
		/// 設定読込
		/// </summary>
		internal void LoadStgs() {
			// 背景、説明のツールチップ
			bool ignEvnt = IgnoreEvent;
			// LoadStgs can be called while events are already suppressed, so the previous state is
			// restored afterwards instead of being forced to false.
			IgnoreEvent = true;
			if (StgsRot.Width != 0)
				Width = StgsRot.Width;
			CmbBg.SelectedIndex = (int)StgsRot.EBg;
			TbBg.Text = MainWindow.ColorVal(StgsRot.BgRgb, true);
			BtBgHelp.ToolTip = new TextBlock() { Text = MainWindow.ArgbDsc(), FontFamily = FontFamily, MaxWidth = 220,
			  FontSize = FontSize, TextWrapping = TextWrapping.Wrap };

			SetScale();
			double ang = MainWin.RtWinImg.Angle;
			SlAngle.Value = ang;
			TbAngle.Text = ang.ToString(csFmtAngle);
			SetBtApplyCancelIsEnabled(ang);
			IgnoreEvent = ignEvnt;
		}

		/// <summary>
		/// ウインドウ ロード後
		/// </summary>
		/// <param name="sender"><see cref="object"/></param>
		/// <param name="e"><see cref="RoutedEventArgs"/></param>
		private void WinLoaded(object sender, RoutedEventArgs e) {
			MainWindow.SetDialogLoc(this, MainWin, StgsRot.Loc);
		}

		/// <summary>
		/// ウィンドウ クローズ
		/// </summary>
		/// <param name="sender"><see cref="object"/></param>
		/// <param name="e"><see cref="System.ComponentModel.CancelEventArgs"/></param>
		private void WinClosing(object sender, System.ComponentModel.CancelEventArgs e) {
			double ang = MainWin.RtWinImg.Angle;
			// Bt is null when the window is closed without one of the three buttons; the status
			// line then reports the angle if it differs from the one at opening.
			if (Bt == null && ang != AngPrev)
				MainWin.WriteStatusRot(ang, double.NaN, double.NaN, true, true);
			Point pt = new Point(Left, Top);
			StgsRot.Loc = pt;
			MainWindow.Stgs.LocCom = pt;
			StgsRot.Width = ActualWidth;
			// Clears the main window's reference so it no longer treats this dialog as open.
			MainWin.Rot = null;
		}

		/// <summary>
		///  ボタンクリック
		/// </summary>
		/// <param name="sender"><see cref="Button"/>
		///   <see cref="BtApply"/>-<see cref="BtCancel"/>-<see cref="BtClose"/></param>
		/// <param name="e"><see cref="RoutedEventArgs"/></param>
		private void BtClick(object sender, RoutedEventArgs e) {
			ModifierKeys modKeys = Keyboard.Modifiers;
			double mm = MainWin.MagMagnify;
			bool shft = modKeys.HasFlag(ModifierKeys.Shift);
			bool ctrl = modKeys.HasFlag(ModifierKeys.Control);

			Bt = sender;
			double ang = MainWin.RtWinImg.Angle;
			if (sender == BtApply) {
				MainWin.RotApply();
				// Shift without Ctrl also closes the magnifier window, if one is open.
				if (shft && !ctrl)
					MainWin.Mag?.Close();
			} else if (sender == BtCancel) {
				MainWin.RotCancel();
				if (shft && !ctrl)
					MainWin.Mag?.Close();
			} else {
				if (ang != AngPrev)		// ダイアログ開いてから角度が変わっていたら表示
					MainWin.WriteStatusRot(ang, double.NaN, shft && mm != 1 ? mm : double.NaN, true, true);
			}

			// With Ctrl held, Apply or Cancel keeps the dialog open; Close always closes.
			if (sender == BtClose || !ctrl)
				Close();
		}

		/// <summary>
		/// 回転角スライダの値更新後
		/// </summary>
		/// <param name="sender"><see cref="Slider"/> SlAngle</param>
		/// <param name="e"><see cref="RoutedPropertyChangedEventArgs{T}"/></param>
		private void SlAngleValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (IgnoreEvent)
				return;

			SetRotValue(ESetValue.Stgs | ESetValue.TextBox, SlAngle.Value);
		}

		/// <summary>
		/// 回転角 TextBox テキスト更新後
		/// </summary>
		/// <param name="sender"><see cref="TextBox"/> TbAngle</param>
		/// <param name="e"><see cref="TextChangedEventArgs"/></param>
		private void TbAngleTextChanged(object sender, TextChangedEventArgs e) {
			if (IgnoreEvent)
				return;

			string txt = TbAngle.Text;
			string str = txt == null ? "" : NormalizeString(txt.Trim());
			bool ok = str.Length > 0;
			string info = $"入力がありません。";
			try {
				if (!ok)
					return;

				info = $"値を読み取れません。";
				ok = double.TryParse(str, out double ang);
				if (!ok)
					return;

				info = $"値が範囲外です。";
				ok = ang >= SlAngle.Minimum && ang <= SlAngle.Maximum;
				if (!ok)
					return;

				SetRotValue(ESetValue.Stgs | ESetValue.Slider, ang);
			} finally {
				// Runs on every exit path, including the early returns, so the background and
				// message always match the latest text; a value is applied only when it is
				// non-empty, numeric and within the current slider range.
				SetTbAngleBgAndInfo(!ok, ok? null: info);
			}
		}

		/// <summary>
		/// TbAngle (回転角 TextBox) 背景色, Info テキスト 設定
		/// </summary>
		/// <param name="err">エラー true/false</param>
		/// <param name="inf">エラーメッセージ (err == false なら null)</param>
		private void SetTbAngleBgAndInfo(bool err, string inf) {
			TbAngle.Background = err ? Brushes.Pink : TbAngleBg;
			TblkInfo.Text = inf;
		}

		/// <summary>
		/// 背景 複数選択リスト 選択項目変更後
		/// </summary>
		/// <param name="sender"><see cref="ComboBox"/> CmbBg</param>
		/// <param name="e"><see cref="SelectionChangedEventArgs"/></param>
		private void CmbBgSelectionChanged(object sender, SelectionChangedEventArgs e) {
			ref ERotBg bg = ref StgsRot.EBg;
			bg = (ERotBg)((ComboBox)sender).SelectedIndex;
			bool on = bg == ERotBg.Input;
			TbBg.IsEnabled = on;
			BtBgHelp.IsEnabled = on;
		}

		/// <summary>
		/// 背景色 TextBox テキスト更新後
		/// </summary>
		/// <param name="sender"><see cref="TextBox"/> TbBg</param>
		/// <param name="e"><see cref="TextChangedEventArgs"/></param>
		private void TbBgTextChanged(object sender, TextChangedEventArgs e) {
			if (IgnoreEvent)
				return;

			string txt = TbBg.Text.Trim();

			// 末尾が ":" なら ColorInputHex を切替えて色を再表示する
			if (txt.EndsWith(":")) {
				// Rewriting TbBg.Text would re-enter this handler; suppression prevents the
				// reformatted text from being parsed and the ":" toggle from firing twice.
				bool ignEvnt = IgnoreEvent;		// TbBgTextChanged を抑止
				IgnoreEvent = true;
				ref bool inputHex = ref MainWindow.Stgs.ColorInputHex;
				// A trailing ":" is a command, not a color: it flips hex/decimal display and
				// redisplays the stored color instead of the typed text.
				inputHex = !inputHex;
				TbBg.Text = MainWindow.ColorVal(StgsRot.BgRgb, true);
				IgnoreEvent = ignEvnt;
				return;
			}

			// 色文字列を正規化
			txt = NormalizeString(txt);
			string info = $"色が入力されていません。";
			bool ok = !string.IsNullOrEmpty(txt);
			if (ok) {
				info = $"色が不正または色辞書にありません。";
				// BgRgb is updated only when parsing succeeds; on failure the last valid color
				// stays in the settings.
				ok = MainWindow.ParseColor(txt, ref StgsRot.BgRgb, true);
			}

			TbBg.Background = ok ? Brushes.White : Brushes.Pink;
			TblkInfo.Text = ok ? null : info;
		}

		/// <summary>
		/// 背景色TextBox 隣のヘルプアイコンボタン クリック
		/// </summary>
		/// <param name="sender"><see cref="Button"/> BtBgHelp</param>
		/// <param name="e"><see cref="RoutedEventArgs"/></param>
		private void BtBgHelpClick(object sender, RoutedEventArgs e) {
			MBox(this, MainWindow.ArgbDsc(), "色指定説明", MBBtns.OK, MBImage.None);
		}

		/// <summary>
		/// MouseLeftButtonUp。角度目盛 TextBlock LeftButton up 個別処理
		/// </summary>
		/// <param name="sender"><see cref="TextBlock"/> 目盛の TextBlock</param>
		/// <param name="e"><see cref="MouseButtonEventArgs"/></param>
		private void TblkAngleMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			if (!(sender is TextBlock tbk) || !double.TryParse(tbk.Text, out double ang))
				return;

			SlAngle.Value = ang;
			SlAngle.Focus();
		}

		/// <summary>
		/// BtApply, BtCancel の IsEnabled 変更
		/// </summary>
		/// <param name="ang">回転角 (値なし: double.NaN)</param>
		private void SetBtApplyCancelIsEnabled(double ang) {
			// 0 and 360 both mean no rotation, so there is nothing to apply or cancel. NaN
			// compares false and leaves the buttons enabled.
			bool is0 = ang == 0 || ang == 360;
			BtApply.IsEnabled = !is0;
			BtCancel.IsEnabled = !is0;
		}

		/// <summary>
		/// BtAngle クリック
		/// </summary>
		/// <param name="sender"><see cref="Button"/> BtAngle</param>
		/// <param name="e"><see cref="RoutedEventArgs"/></param>
		internal void BtAngleClick(object sender, RoutedEventArgs e) {
			MainWin.SwitchRotScale360();
			SetScale();
		}

		/// <summary>
		/// 目盛の値設定
		/// </summary>
		private void SetScale() {
			// 角度目盛設定
			UIElementCollection tickItems = GrTicks.Children;
			int cnt = tickItems.Count;
			bool scl360 = StgsRot.Scale360;
			// The tick TextBlocks split 360° evenly over cnt-1 gaps, so the GrTicks child count
			// sets the step: 7 children give 60, i.e. 0,60,…,360 or -180,-120,…,180. A count of 1
			// would divide by zero.
			int interval = 360 / (cnt - 1);		// cnt 7 なら 60, 9 なら 45
			for (int i = 0; i < cnt; i++) {
				((TextBlock)tickItems[i]).Text = scl360 ? $"{i * interval}" : $"{-180 + interval * i}";
			}

			((TextBlock)tickItems[0]).Margin = new Thickness(scl360 ? -5 : -12, 0, 0, 0);

			// 目盛の範囲に合わせて Slider の値を補正
			double slval = SlAngle.Value;
			// Switching scale keeps the same direction: on the 0–360 scale -90 becomes 270, on the
			// ±180 scale 270 becomes -90. 360 stays 360 on the 0–360 scale, but becomes 0 when
			// switched to ±180.
			if (scl360) {
				if (slval < 0) slval += 360;
			} else {
				if (slval > 180) slval -= 360;
			}

			// Slider, TextBox 変更によるイベントを抑止
			bool ignEvnt = IgnoreEvent;
			// Changing Minimum/Maximum can coerce Value and raise ValueChanged before the new
			// value is set; suppressing events keeps that from being written back to the image
			// angle.
			IgnoreEvent = true;

			SlAngle.Minimum = scl360 ? 0 : -180;
			SlAngle.Maximum = scl360 ? 360 : 180;
			SlAngle.Value = slval;
			TbAngle.Text = slval.ToString(csFmtAngle);

			SetTbAngleBgAndInfo(false, null);		// SlAngle.Value 変更による TbAngle 更新に対応

			IgnoreEvent = ignEvnt;
		}

		/// <summary>
		/// マウスホイール (角度変更)
		/// </summary>
		/// <param name="sender"><see cref="object"/> this <see cref="RotateImg"/></param>
		/// <param name="e"><see cref="MouseWheelEventArgs"/></param>
		internal void WinMouseWheel(object sender, MouseWheelEventArgs e) {
			if (StgsRot.Wheel == EWheel.None)
				return;

			double multi = MainWin.WheelMulti();
			// Clamped to the slider range so a large wheel delta stops at the end of the scale
			// instead of wrapping.
			SlAngle.Value = Min(Max(SlAngle.Value + e.Delta * multi, SlAngle.Minimum), SlAngle.Maximum);

			e.Handled = true;
		}

		/// <summary>
		/// PreviewKeyUp イベントハンドラ
		/// </summary>
		/// <param name="sender"><see cref="object"/> this <see cref="RotateImg"/></param>
		/// <param name="e"><see cref="KeyEventArgs"/></param>
		private void RotateImgPreviewKeyUp(object sender, KeyEventArgs e) {
			ModifierKeys md = Keyboard.Modifiers;
			Key key = e.Key;
			var src = e.Source;
			// Letter and "/" shortcuts are ignored while typing in a TextBox or on the menu; F1
			// works regardless of focus.
			if (key != Key.F1)		// Menu,TextBox にフォーカスがあるとき以外に処理対象
				if (src is TextBox || src is MenuItem)
					return;

			switch (key) {
			case Key.F1:
			case Key.OemQuestion:		// 日本語キーボードの / キー
				MainWindow.ShowHelp(EHelp.Rotate);
				break;
			case Key.R:
				// Shift のみ押下なら拡大もリセット
				bool shft = md == ModifierKeys.Shift;
				MainWin.ResetImage(shft ? EResetImage.Rotate | EResetImage.Magnify : EResetImage.Rotate);
				MainWin.WriteStatus(shft ? "回転と拡大リセット" : "回転リセット", false, true);
				break;
			default:
				return;
			}
			e.Handled = true;
		}

		/// <summary>
		/// ヘルプ メニュー クリック
		/// </summary>
		/// <param name="sender"><see cref="MenuItem"/></param>
		/// <param name="e"><see cref="RoutedEventArgs"/></param>
		private void MenuHelpClick(object sender, RoutedEventArgs e) {
			MainWindow.ShowHelp(EHelp.Rotate);
		}

		/// <summary>
		/// ダイアログから変更された回転角設定
		/// </summary>
		/// <param name="esv"><see cref="ESetValue"/> ダイアログから変更された Stgs, TextBox, Slider</param>
		/// <param name="ang"><see cref="double"/> 回転角</param>
		internal void SetRotValue(ESetValue esv, double ang) {
			if (esv.HasFlag(ESetValue.Stgs))
				MainWin.SetRtWinImgAngle(ang);

			bool tb = esv.HasFlag(ESetValue.TextBox);
			bool sl = esv.HasFlag(ESetValue.Slider);
			if (tb | sl) {
				bool ignEvnt = IgnoreEvent;
				IgnoreEvent = true;

				if (tb) {
					TbAngle.Text = ang.ToString(csFmtAngle);
					SetTbAngleBgAndInfo(false, null);		// 入力中の値の補正に対応
				}
				if (sl)
					SlAngle.Value = ang;

				IgnoreEvent = ignEvnt;
			}

			SetBtApplyCancelIsEnabled(ang);
		}

		protected override void OnSourceInitialized(EventArgs e) {
			base.OnSourceInitialized(e);
			Magnify.SetControlBox(this);
			((HwndSource)PresentationSource.FromVisual(this)).AddHook(WndHook);
		}

		/// <summary>
		/// 角度スライダ 矢印キーダウン (角度加減)
		/// </summary>
		/// <param name="sender"><see cref="Slider"/> SlAngle</param>
		/// <param name="e"><see cref="KeyEventArgs"/></param>
		private void SlAnglePreviewKeyDown(object sender, KeyEventArgs e) {
			ModifierKeys modKey = Keyboard.Modifiers;
			Key key = e.Key;

			// Relies on Left, Up, Right, Down being consecutive values in the Key enumeration.
			if (key < Key.Left || key > Key.Down)
				return;

			// Only no modifier, Ctrl alone or Shift alone adjust the angle; other combinations
			// keep the slider's default key handling.
			switch (modKey) {
			case ModifierKeys.None:
			case ModifierKeys.Control:
			case ModifierKeys.Shift:
				break;
			default:
				return;
			}

			// Up/Right increase and Left/Down decrease the angle by the step for the modifier; the
			// step is added to the current image angle, not to the slider value.
			double angle = (key == Key.Up || key == Key.Right ? 1 : -1) * MainWindow.MultiKeyModifiers(modKey);
			double rotAngle = MainWin.RtWinImg.Angle + angle;
			rotAngle = Min(Max(rotAngle, SlAngle.Minimum), SlAngle.Maximum);
			SlAngle.Value = rotAngle;

			e.Handled = true;
		}

		/// <summary>
		/// 背景色 PreviewDragOver ドロップ可否によるカーソル設定
		/// </summary>
		/// <param name="sender"><see cref="TextBox"/> TbBg</param>
		/// <param name="e"><see cref="DragEventArgs"/></param>
		/// <remarks>
		/// ドラッグ元のデータの書式については、画面色 Ctrl+C/V の MainWindow.BasicColors.cs の
		/// ドキュメント コメント参照
		/// </remarks>
		private void TbBgPreviewDragOver(object sender, DragEventArgs e) {
			e.Handled = true;
			Type stringType = typeof(string);
			e.Effects = DragDropEffects.None;			// カーソルを「禁止」にする

			if (!e.Data.GetDataPresent(stringType))
				return;
			string data = (string)e.Data.GetData(stringType);
			if (string.IsNullOrEmpty(data))
				return;
			string[] lines = data.Split('\n');
			// Data without the identifier line is accepted only as a single line, taken as a color
			// string.
			if (lines[0] != CcColorGuid) {
				if (lines.Length == 1)
					e.Effects = DragDropEffects.Copy;	// 1 行の色文字列用
				return;
			}

			// Assumes a second line follows the identifier; data consisting of the identifier
			// alone would make lines[1] throw.
			string id = lines[1];
			// With the identifier, only source kinds "0", "1" and "2" may be dropped; any other
			// leaves the "not allowed" cursor.
			if (id == "0" || id == "1" || id == "2")
				e.Effects = DragDropEffects.Copy;		// カーソルを「Copy」にする
		}

		/// <summary>
		/// 背景色 PreviewDrop ドロップされた色を設定
		/// </summary>
		/// <param name="sender"><see cref="TextBox"/> TbBg</param>
		/// <param name="e"><see cref="DragEventArgs"/></param>
		/// <remarks>
		/// ドラッグ元のデータの書式については、画面色 Ctrl+C/V の MainWindow.BasicColors.cs の
		/// ドキュメント コメント参照
		/// </remarks>
		private void TbBgPreviewDrop(object sender, DragEventArgs e) {
			e.Handled = true;
			Type stringType = typeof(string);
			if (!e.Data.GetDataPresent(stringType))
				return;

			string data = (string)e.Data.GetData(stringType);
			if (string.IsNullOrEmpty(data))
				return;

			string[] lines = data.Split('\n');
			string colValue;
			var firstLine = lines[0];
			if (firstLine == CcColorGuid) {
				var id = lines[1];
				bool srcIsHSB = id == "2";
				if (id != "0" && id != "1" && !srcIsHSB)
					return;
				// The hex ARGB value is on line 2 for kind "2" and on line 6 for kinds "0" and
				// "1"; shorter data is rejected.
				int idx = srcIsHSB ? 2 : 6;
				if (lines.Length <= idx) {
					if (CMy.DevEnv)
						MBox(this, "TbBgPreviewDrop(): Data の長さ、または、ID 不正。", "DEVENV");
					return;
				}

				string target = lines[idx];
				bool ok = int.TryParse(target, NumberStyles.HexNumber, null, out int argb);
				if (!ok) {
					if (CMy.DevEnv)
						MBox(this, $"TbBgPreviewDrop(): int.TryParse({target}) failed.", "DEVENV");
					return;
				}
				colValue = MainWindow.ColorVal(argb);	// ARGB 値から色文字列
			} else {
				if (lines.Length != 1)
					return;
				colValue = firstLine;					// 色文字列そのまま
			}
			// Setting the text goes through TbBgTextChanged, so a dropped color is validated and
			// stored like a typed one.
			TbBg.Text = colValue;
		}

		/// <summary>
		/// WndHook
		/// </summary>
		/// <param name="hwnd"><see cref="IntPtr"/> hWnd</param>
		/// <param name="msg"><see cref="int"/> メッセージ</param>
		/// <param name="wParam"><see cref="IntPtr"/> wParam</param>
		/// <param name="lParam"><see cref="IntPtr"/> 未使用</param>
		/// <param name="handled"><see cref="bool"/> 処理済み</param>
		/// <returns><see cref="IntPtr"/> 常に IntPtr.Zero</returns>
		private IntPtr WndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
			// The low four bits of wParam are used by the system, so they are masked off before
			// comparing with SC_CONTEXTHELP, the title-bar "?" button.
			if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xfff0) == SC_CONTEXTHELP)
				MainWindow.ShowHelp(EHelp.Rotate, true);

			// Returns without setting handled, so the message still gets default processing.
			return IntPtr.Zero;
		}
	}
}
