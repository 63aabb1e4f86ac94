/*
 * Shows the color of one CTestData record in its own window, with the record's color painted on
 * the border Bdr. The color is either bound live to the source from MakeColor.GetBdrBgBindSource
 * or fixed to the ARGB stored in the record. The static list LsWinTest holds every open window.
 * Most menu and key actions therefore apply to this window alone, to all windows when Shift is
 * held, or to windows sharing this record's Date when Control is held. The shared CTestStgs object
 * Stgs holds the info-text flags, the selection mode and the last active record. The constructor
 * applies the stored geometry. The Loaded handler then sets the binding and corner radius and only
 * after that hooks SizeChanged. Closing stores the geometry back and unregisters the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Media;
using System.Xml.Schema;
using System.ComponentModel;
using Library;
using System.Windows.Threading;

namespace WinImage {
	public partial class WinTest: Window, INotifyPropertyChanged {
		//--------
		internal const double cdWidthDef = 192.0;
		internal const double cdHeightDef = 130.0;

		//--------
		internal static MakeColor MakeColor;
		/// <summary>
		/// The record shown by this window; the constructor links it back through Data.WinTest and
		/// Closing clears that link.
		/// </summary>
		internal CTestData Data;
		/// <summary>
		/// Shared re-entrancy guard, true while WinTestSizeChanged resizes other windows. It makes
		/// their own SizeChanged handlers return at once and suspends mouse dragging.
		/// </summary>
		static bool WinTestSizeChanging;
		/// <summary>
		/// Pointer position, relative to the pressed window, at the left-button press; null when no
		/// drag is in progress.
		/// </summary>
		static Point? WinTestMouseLeftButtonDownPos;

		/// <summary>
		/// Set by MenuEdgeClick just before MainWin.MenuInputClick. With Shift held, its EdgeArgb
		/// and EdgeWidth are afterwards copied to the other windows.
		/// </summary>
		internal static CTestData TestData;
		internal static bool EdgeAll;

		//INotifyPropertyChanged
		public event PropertyChangedEventHandler? PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged for the properties that the XAML binds through DataContext =
		/// this.
		/// </summary>
		internal void OnPropertyChanged(string name) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		public MainWindow MainWin { get; set; }

		internal CTestStgs Stgs { get; set; }

		/// <summary>
		/// The getter reads the record, and the setter goes through SetResize, which stores the
		/// value and switches ResizeMode.
		/// </summary>
		public bool ShowResizeGrip {
			get => Data.ResizeGrip;
			set {
				SetResize(value);
				OnPropertyChanged("ShowResizeGrip");
			}
		}

		/// <summary>
		/// The value is derived from Stgs.Select, so the empty setter makes a write-back from the
		/// menu a no-op; SetMenuSelect raises the change notification.
		/// </summary>
		public bool MenuSelectIsChecked {
			get => Stgs.Select != ESelectMade.None;
			set { }
		}

		public Visibility MenuShadowVisibility =>
			CMy.DevEnv ? Visibility.Visible : Visibility.Collapsed;

		public bool MenuRadiusIsChecked {
			get => Data.Radius > 0.0;
			set { }
		}

		/// <summary>
		/// Registry of open windows; the constructor adds to it and WinTestClosing removes from it,
		/// and every group action iterates it.
		/// </summary>
		internal static List<WinTest> LsWinTest = new();
		static readonly Point Point0 = new(0, 0);

		//--------
		internal WinTest(CTestData data) {
			this.InitializeComponent();

			// The window and the record reference each other, so later code can go from a record
			// to its window, as SetActiveLast does.
			Data = data;
			Data.WinTest = this;
			MainWin = MainWindow.MainWin0;
			Stgs = MainWindow.Stgs.MakeColor.TsStgs;
			this.DataContext = this;
			LsWinTest.Add(this);

			//-------- 位置、寸法
			Left = Data.Left;
			Top = Data.Top;
			this.Width = Data.Width;
			this.Height = Data.Height;

			//SetFixColor
			if (Data.FixColor) {
				Bdr.Background = new SolidColorBrush(Util.FromArgb(Data.Argb));
			}
			Topmost = Data.Topmost;
			// SetMenuSelect walks LsWinTest, so it must run after this window was added above.
			SetMenuSelect();
			SetEdge();
			SetMenuInfo();
			SetMenuEdge();
		}

		/// <summary>
		/// SetRadius runs here because a fractional radius needs ActualWidth and ActualHeight.
		/// SizeChanged is hooked last, so sizing done before loading never reaches
		/// WinTestSizeChanged.
		/// </summary>
		private void WinTestLoaded(object sender, RoutedEventArgs e) {
			SetTextAndTitle();
			SetResize(Data.ResizeGrip);
			SetFixColor(Data.FixColor);
			if (BdrBgBind()) {
				SetBdrBgBinding();
			} else {
				Bdr.Background = new SolidColorBrush(Util.FromArgb(Data.Argb));
			}
			SetMenuRadius();
			SetRadius();
			MenuFixColor.IsChecked = Data.FixColor;
			this.SizeChanged += WinTestSizeChanged;
		}

		/// <summary>
		/// Geometry is written back only for the last active record. When maximized or minimized,
		/// RestoreBounds supplies the normal-state bounds so the saved size is not the maximized
		/// one.
		/// </summary>
		private void WinTestClosing(object sender, EventArgs e) {
			if (Data ==Stgs.ActiveLast) {
				bool NotMaxMin = this.WindowState == WindowState.Normal;
				Data.Left = NotMaxMin ? this.Left : RestoreBounds.Left;
				Data.Top = NotMaxMin ? this.Top : RestoreBounds.Top;
				Data.Width = NotMaxMin ? this.ActualWidth : RestoreBounds.Width;
				Data.Height = NotMaxMin ? this.ActualHeight : RestoreBounds.Height;
			}
			Data.WinTest = null;
			LsWinTest.Remove(this);
		}


		internal static void SetRadiusOf(WinTest win, double radius) {
			win.Data.Radius = radius;
			win.SetRadius();
			win.SetMenuRadius();
		}

		/// <summary>
		/// A bank of -1 matches any palette, and a non-null data limits closing to windows with the
		/// same Date. Activated is removed from every target first, so closing one window and
		/// activating another doesn't run SetActiveLast or SelectIf on windows about to close. Both
		/// loops run backwards because Close removes the window from LsWinTest.
		/// </summary>
		internal static void CloseAll(int bank, CTestData? data) {
			bool byDate = data != null;
			//閉じ始めるとき、MWの削除や、現在色の変更で、Data.Dateが変わることがあるから、判定しないように！
			DateTime dt = byDate ? data!.Date : DateTime.MaxValue;
			for (int i = LsWinTest.Count - 1; i >= 0; --i) {
				WinTest win = LsWinTest[i];
				if (bank != -1 && win.Data.PaletteIndex != bank) continue;
				if (byDate && win.Data.Date != dt) continue;
				win.Activated -= win.WinTestActivated;
			}
			for (int i = LsWinTest.Count - 1; i >= 0; --i) {
				WinTest win = LsWinTest[i];
				if (bank != -1 && win.Data.PaletteIndex != bank) continue;
				if (byDate && win.Data.Date != dt) continue;
				win.Close();
			}
		}

		/// <summary>
		/// The grip is the only difference; the window stays resizable either way.
		/// </summary>
		void SetResize(bool resize) {
			Data.ResizeGrip = resize;
			ResizeMode = resize ? ResizeMode.CanResizeWithGrip : ResizeMode.CanResize;
			OnPropertyChanged("ShowResizeGrip");	// キー G、Shift/Control+ メニューでもチェックを合わせる
		}

		/// <summary>
		/// AllSdt fails when Shift and Control are both held, and then nothing happens.
		/// </summary>
		private void MenuCloseClick(object sender, RoutedEventArgs e) {
			if (!AllSdt(Keyboard.Modifiers, out bool all, out bool sdt)) return;
			if (all || sdt) {
				CloseAll(-1, sdt ? Data : null);
				return;
			}
			Close();
		}

		private void MenuResizeClick(object sender, RoutedEventArgs e) {
			if (!AllSdt(Keyboard.Modifiers, out bool all, out bool sdt)) return;
			// The menu item's checked state is taken as the new value for every target.
			bool resize = MenuResize.IsChecked;
			if (all || sdt) {
				DateTime dt = Data.Date;
				foreach (WinTest win in LsWinTest) {
					if (all || sdt && win.Data.Date == dt) {
						win.SetResize(resize);
					}
				}
				return;
			}
			SetResize(resize);
		}

		/// <summary>
		/// The items are built once, on the first call; later calls only sync the checks. Tags of 1
		/// and above are pixel radii, and tags below 1 are fractions of the longer side, shown as
		/// percent, so .05 shows as "5 %". The tag-0 item toggles: it negates the current radius,
		/// so 10 becomes -10 (drawn square), and a second click restores 10. With Shift or Control,
		/// every target receives the value computed from this window's radius.
		/// </summary>
		void SetMenuRadius() {
			if (!MenuRadius.HasItems) {
				double[] radiuss = { 0, 2, 5, 10, 20, 50, 100, .01,.02,.05,.1,.2,.3,.4,.5, };
				for (int i = 0; i < radiuss.Length; ++i) {
					double r = radiuss[i];
					bool sc = r == 0;
					string s = r == 0 ? "丸くしない" :
						r < 1 ? $"{r * 100.0} %" :
						$"{r}";
					s = $"{s} (_{Util.sSck(i, true)})";
					MenuItem mi = new MenuItem() { Header = s, Tag = r };
					if (sc) mi.ToolTip = "丸くする/しない切替";
					mi.Click += (s, e) => {
						double r = (double)(((MenuItem)s).Tag);
						if (r == 0) r = -Data.Radius;
						if (!AllSdt(Keyboard.Modifiers, out bool all, out bool sdt)) return;
						if (all || sdt) {
							foreach (WinTest win in WinTest.LsWinTest) {
								if (all || win.Data.Date == Data.Date) {
									WinTest.SetRadiusOf(win, r);
								}
							}
							return;
						}
						SetRadiusOf(this, r);
					};
					MenuRadius.Items.Add(mi);
				}
			}
			// A negative (disabled) radius is checked as the tag-0 item.
			double rr = Data.Radius < 0 ? 0 : Data.Radius;
			foreach (MenuItem mi in MenuRadius.Items) {
				mi.IsChecked = (double)mi.Tag == rr;
			}
			OnPropertyChanged("MenuRadiusIsChecked");
		}

		/// <summary>
		/// Negative values draw as 0. Values of 1 or more are pixels. Values between 0 and 1 scale
		/// the longer side, so 0.1 on a 192×130 window gives a radius of 19.2.
		/// </summary>
		void SetRadius() {
			double r = Data.Radius < 0 ? 0 : Data.Radius;
			double rr = r == 0 || 1 <= r ? r :
				Math.Max(this.ActualWidth, this.ActualHeight) * r;
			Bdr.CornerRadius = new CornerRadius(rr);
		}

		/// <summary>
		/// Modifiers are compared with ==, so only Shift alone or Control alone widens the resize.
		/// Shift applies the new size to all normal-state windows, and Control limits it to those
		/// with this window's Date. Maximized or minimized windows are skipped, and so is a resize
		/// of this window while it is not normal.
		/// </summary>
		void WinTestSizeChanged(object sender, SizeChangedEventArgs e) {
			if (WinTestSizeChanging || this.WindowState != WindowState.Normal) return;
			ModifierKeys mod = Keyboard.Modifiers;
			bool shift = mod == ModifierKeys.Shift;
			bool ctrl = mod == ModifierKeys.Control;
			double wi = this.ActualWidth;
			double he = this.ActualHeight;
			// This window already has the new size, so only the others get Width and Height set.
			// Every target records the size in its record and recomputes a size-dependent radius.
			void SetSize(WinTest wt) {
				if (wt != this) {
					wt.Width = wi;
					wt.Height = he;
				}
				wt.Data.Width = wi;
				wt.Data.Height = he;
				wt.SetRadius();
			}
			WinTestSizeChanging = true;
			if (shift || ctrl) {
				DateTime dt = Data.Date;
				foreach (WinTest win in LsWinTest) {
					if (win.WindowState != WindowState.Normal) continue;
					if (ctrl && win.Data.Date != dt) continue;
					SetSize(win);
				}
			} else {
				SetSize(this);
			}
			WinTestSizeChanging = false;
		}

		private void WinTestPreviewKeyDown(object sender, KeyEventArgs e) {
			// Every key is marked handled, including unmatched keys, because the default branch
			// returns without clearing it.
			e.Handled = true;
			ModifierKeys mod = Keyboard.Modifiers;
			AllSdt(mod, out bool all, out bool sdt);
			DateTime dt = Data.Date;
			switch (e.Key) {
			case Key.F1: MainWindow.ShowHelp(EHelp.WinTest, mod == ModifierKeys.Shift); break;
			case Key.Oem2:
				if (mod != ModifierKeys.Shift) return;
				MainWindow.ShowHelp(EHelp.WinTest, false);
				break;
			case Key.C:
				if (!(sdt && all)) CopyRgbHex(all, sdt);
				break;
			case Key.G: {
				if (sdt && all) return;
				bool resize = ResizeMode != ResizeMode.CanResizeWithGrip;
				if (all || sdt) {
					foreach (WinTest win in LsWinTest) {
						if (all || sdt && win.Data.Date == dt) {
							win.SetResize(resize);
						}
					}
				} else {
					SetResize(resize);
				}
				} break;
			case Key.F:
				// ConfirmNoneIfAndSetFixColor returns false only when both modifiers are held.
				if (!ConfirmNoneIfAndSetFixColor(!Data.FixColor, mod)) return;
				break;
			case Key.I: {
				switch (mod) {
				case ModifierKeys.None:
					// No modifier toggles the in-window text. Shift turns on every content flag
					// plus Window while keeping the current Taskbar flag. Any other modifier does
					// nothing.
					Stgs.Info ^= ETestInfo.Window;
					break;
				case ModifierKeys.Shift:
					Stgs.Info = ETestInfo.ActiveMark | ETestInfo.ColorPos | ETestInfo.FixColorTopmost |
								ETestInfo.Memo | ETestInfo.ColorName | ETestInfo.ShowDate |
								ETestInfo.Window | (Stgs.Info & ETestInfo.Taskbar);
					break;
				default: return;
				}
				foreach (WinTest win in LsWinTest) {
					win.SetTextAndTitle();
					win.SetMenuInfo();
				}} break;
			case Key.R: {
				if (sdt && all) return;
				// The negated radius of this window, not of each target, is applied to every
				// target, which keeps a group toggle uniform.
				double radius = -Data.Radius;
				if (all || sdt) {
					foreach (WinTest win in LsWinTest) {
						if (sdt && win.Data.Date != dt) continue;
						win.Data.Radius = radius;
						win.SetRadius();
						win.SetMenuRadius();
					}
				} else {
					Data.Radius = radius;
					SetRadius();
					SetMenuRadius();
				}} break;
			case Key.T: {
				if (sdt && all) return;
				bool topmost = !Topmost;
				if (all || sdt) {
					foreach (WinTest win in LsWinTest) {
						if (all || sdt && win.Data.Date == dt) {
							win.SetTopmost(win, topmost);
						}
					}
				} else {
					SetTopmost(this, topmost);
				}} break;
			case Key.X: {
				if (all && sdt) return;
				if (all || sdt) {
					CloseAll(-1, sdt ? Data : null);
				} else {
					Close();
				}} break;
			default: return;
			}
		}

		/// <summary>
		/// Clearing first keeps the binding and the TargetUpdated handler from being attached
		/// twice.
		/// </summary>
		internal void SetBdrBgBinding() {
			ClearBdrBgBinding();
			if (BdrBgBind()) {
				SetBdrBgBindingSet();
			}
		}

		/// <summary>
		/// The border is bound only when the color isn't fixed and the record's palette is the
		/// current one. Its index must also be a regular color below Colors, or a series index of
		/// at least ciStart while Series is shown.
		/// </summary>
		internal bool BdrBgBind() {
			if (Data.FixColor) return false;
			CMakeColor cmc = MainWindow.Stgs.MakeColor;
			int mdIdx = Data.MadeIndex;
			return cmc.PaletteIndex == Data.PaletteIndex &&
				(mdIdx < cmc.Colors || (MakeColor.ciStart <= mdIdx && cmc.ShowItem.HasFlag(EMakeColorShow.Series)));
		}

		/// <summary>
		/// The brush is read before the binding is cleared and then set again as a local value, so
		/// unbinding keeps the last shown color instead of resetting it.
		/// </summary>
		internal void ClearBdrBgBinding() {
			Bdr.TargetUpdated -= OnInfoUpdate;
			Brush? bg = Bdr.Background;
			BindingOperations.ClearBinding(Bdr, Border.BackgroundProperty);
			Bdr.Background = bg;
		}

		/// <summary>
		/// NotifyOnTargetUpdated makes each color change raise TargetUpdated, which runs
		/// OnInfoUpdate.
		/// </summary>
		internal void SetBdrBgBindingSet() {
			object src = MakeColor.GetBdrBgBindSource(Data.MadeIndex);//CMade
			Binding bindColor = new() { Source = src, Path = MakeColor.PropPathBg, Mode = BindingMode.OneWay };
			Bdr.TargetUpdated += OnInfoUpdate;
			bindColor.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

			//メモは異色作りにはない。複色作りでは、メモを先に編集した時は、Bnker.TargetUpdated
			//されるけれど、色を先に編集した時は、TargetUpdatedされない。
			//やむなく、Bindingにするのもあきらめて、素直にOnInfoUpdated。
			bindColor.NotifyOnTargetUpdated = true;
			BindingOperations.SetBinding(
				Bdr, Border.BackgroundProperty, bindColor);

		}

		void OnInfoUpdate(object? sender, DataTransferEventArgs e) {
			SetTextAndTitle();
			// Storing the color keeps Data.Argb current for the brightness-based edge and for
			// later fixing.
			if (Bdr.Background is SolidColorBrush br) Data.Argb = Util.ToArgb(br.Color);	// 白黒自動の縁はこの色による
			SetEdge();
		}

		private void MenuFixColorClick(object sender, RoutedEventArgs e) {
			ConfirmNoneIfAndSetFixColor(!Data.FixColor, Keyboard.Modifiers);
		}

		/// <summary>
		/// Returns false only for Shift and Control together; otherwise the action counts as
		/// handled, even when cancelled in a dialog. Fixing with a modifier reruns this method with
		/// no modifiers on each target, so each one snapshots its own color. Unfixing a group asks
		/// what to do when some targets are fixed to a place whose made color has Make == None. Yes
		/// keeps those fixed, No unfixes them too, and Cancel stops. A single unfix asks for
		/// confirmation in the same case.
		/// </summary>
		bool ConfirmNoneIfAndSetFixColor(bool fc, ModifierKeys mod) {
			if (!AllSdt(mod, out bool all, out bool sdt)) return false;
			DateTime dt = Data.Date;

			bool FixedWithoutColor(WinTest wt) {
				CTestData data = wt.Data;
				if (sdt && data.Date != dt || !data.FixColor) return false;
				return MakeColor.GetMade(data.PaletteIndex, data.MadeIndex).Make == EMakeColor.None;
			}

			if (fc) {
				if (all || sdt) {
					foreach (WinTest win in LsWinTest) {
						if (all || sdt && win.Data.Date == dt) {
							win.ConfirmNoneIfAndSetFixColor(true, ModifierKeys.None);
						}
					}
					return true;
				}
				// The fixed color is a snapshot of the made color's ARGB and Date at this moment.
				Data.FixColorDate = MakeColor.GetMade(Data.PaletteIndex, Data.MadeIndex).Date;
				Data.Argb = MakeColor.GetMade(Data.PaletteIndex, Data.MadeIndex).Argb;
				SetFixColor(true);
				return true;
			}
			if (all || sdt) {
				List<WinTest> fixedWithoutColor = LsWinTest.FindAll(FixedWithoutColor);
				bool setNone = false;
				if (fixedWithoutColor.Count > 0) {
					string msg = $"色固定を解除する試し表示の内、色が設定されていない色場所のものが {fixedWithoutColor.Count} " +
						 "あります。\nこれらの色固定設定は解除しないで継続しますか？" +
						"\n［はい］色が設定されている場所の試し表示だけ解除する" +
						"\n［いいえ］全て解除する（注意）試し表示は透明になる" +
						"\n［キャンセル］操作をキャンセルする";
					MsgBoxB.MBResult rslt = MsgBoxB.MBox(this, msg, MsgBoxB.MBBtns.YesNoCancel);
					if (rslt != MsgBoxB.MBResult.Yes) {
						if (rslt == MsgBoxB.MBResult.No) setNone = true;
						else return true;
					}
				}
				foreach (WinTest win in LsWinTest) {
					if (!sdt || win.Data.Date == dt) {
						if (setNone || !FixedWithoutColor(win)) {
							win.SetFixColor(false);
						}
					}
				}
				return true;
			}
			if (FixedWithoutColor(this)) {
				string msg = $"色表示場所 {MadePosText(Data.PaletteIndex, Data.MadeIndex)}" +
					" は現在色が設定されていません。色の固定を解除すると試し表示は色を設定するまで透明になります。継続しますか？";
				if (MsgBoxB.MBox(this, msg, MsgBoxB.MBBtns.OKCancel, MsgBoxB.MBDBtn.Bt2) != MsgBoxB.MBResult.OK) return true;
			}
			SetFixColor(false);
			return true;
		}

		/// <summary>
		/// FixColor is set first because SetBdrBgBinding checks it through BdrBgBind. The title is
		/// refreshed last so the fixed-color mark matches.
		/// </summary>
		internal void SetFixColor(bool fc) {
			Data.FixColor = fc;
			MenuFixColor.IsChecked = fc;
			SetBdrBgBinding();
			SetTextAndTitle();
		}

		void WinTestMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
			WinTestMouseLeftButtonDownPos = e.GetPosition(this);
			// Capturing the mouse keeps move events coming while the pointer leaves the window
			// during a drag.
			Mouse.Capture(this);
		}

		void WinTestMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			Mouse.Capture(null);
			WinTestMouseLeftButtonDownPos = null;
		}

		/// <summary>
		/// The press point stays fixed relative to the window. Each move shifts the window by the
		/// pointer's offset from it, which brings the pointer back to that point. With a press at
		/// (50,40) and the pointer at (53,38), the window moves by (3,-2). Shift alone moves all
		/// normal-state windows and Control alone those with this Date; other combinations don't
		/// move anything.
		/// </summary>
		void WinTestMouseMove(object sender, MouseEventArgs e) {
			if (WinTestSizeChanging || e.LeftButton != MouseButtonState.Pressed || WinTestMouseLeftButtonDownPos == null) {
				return;
			}
			Point ld = (Point)WinTestMouseLeftButtonDownPos;
			ModifierKeys mod = Keyboard.Modifiers;
			bool non = mod == ModifierKeys.None;
			bool all = mod == ModifierKeys.Shift;
			bool sdt = mod == ModifierKeys.Control;
			Point po = e.GetPosition(this);
			double mx = po.X - ld.X, my = po.Y - ld.Y;
			if (non) {
				this.Left += mx;
				this.Top += my;
				return;
			}
			if (all || sdt) {
				DateTime dt = Data.Date;
				foreach (WinTest win in LsWinTest) {
					if (win.WindowState != WindowState.Normal) continue;
					if (sdt && win.Data.Date != dt) continue;
					win.Left += mx;
					win.Top += my;
				}
			}
		}

		//---- ----
		internal static void Reproduce() {
			CMakeColor mc = MainWindow.Stgs.MakeColor;
			CTestStgs stgs = mc.TsStgs;
			// ActiveLast is restored before any window exists, so each new window's title can
			// already show the active mark.
			if (stgs.ActiveLastIndex >= 0) {
				stgs.ActiveLast = mc.LsTestData[stgs.ActiveLastIndex];
			}
			foreach (CTestData data in mc.LsTestData) {
				WinTest win = new WinTest(data);
				win.Show();
				win.WindowState = data.WinState;
				// Activated is hooked only after Show and the state restore, so activation from
				// showing the window doesn't reach WinTestActivated.
				win.Activated += win.WinTestActivated;
			}
		}

		/// <summary>
		/// Builds the info text from the shared flags. The first line holds the active mark,
		/// position and fixed/topmost marks, separated by spaces; memo, color name and date label
		/// each add their own line. The window text shows only with the Window flag, but the title
		/// always gets the lines joined with ", ". With no content flags, both are empty.
		/// </summary>
		internal void SetTextAndTitle() {
			ETestInfo ti = Stgs.Info;
			string text = "";//nullはダメ！
			if ((ti & ~(ETestInfo.Window | ETestInfo.Taskbar)) != 0) {
				List<string> temp = new();
				if (ti.HasFlag(ETestInfo.ActiveMark) && Data == Stgs.ActiveLast) {
					temp.Add("■");
				}
				if (ti.HasFlag(ETestInfo.ColorPos)) {
					temp.Add(MadePosText(Data.PaletteIndex, Data.MadeIndex));
				}
				if (ti.HasFlag(ETestInfo.FixColorTopmost)) {
					if (Data.FixColor) temp.Add("色固定");
					if (Data.Topmost) temp.Add("最前面");
				}
				string? s = temp.Count > 0 ? string.Join(" ", temp) : null;
				temp.Clear();
				if (s != null) {
					temp.Add(s);
				}
				if (ti.HasFlag(ETestInfo.Memo)) {
					var memo = MakeColor.MemoText(MakeColor.GetMade(Data.PaletteIndex, Data.MadeIndex), Data);
					if (memo != null) {
						temp.Add(memo);
					}
				}
				if (ti.HasFlag(ETestInfo.ColorName) && Bdr.Background != null) {
					Color c = ((SolidColorBrush)Bdr.Background).Color;
					// A zero alpha means no color is set, so no name is added.
					if (c.A != 0) {
						string? si = MainWindow.ColorName(c, true);
						if (si != null) {
							temp.Add(si);
						}
					}
				}
				if (ti.HasFlag(ETestInfo.ShowDate)) {
					DateTime dt = Data.Date;
					// The date's position in the shared LsShowDate list gives its letter label, so
					// windows with the same Date share a label.
					int index = Stgs.LsShowDate.FindIndex(d => d == dt);
					// A date not yet listed gets the next label.
					if (index < 0) { index = Stgs.LsShowDate.Count; Stgs.LsShowDate.Add(dt); }
					temp.Add($"{ShowDateOrderText(index)} {MakeColor.MemoDateText(Data.Date, false)}");
				}
				if (temp.Count > 0) {
					text = string.Join("\n", temp);
				}
			}
			Tblk.Text = ti.HasFlag(ETestInfo.Window) ? text : null;
			Title = text.Replace("\n", ", ");
			ShowInTaskbar = ti.HasFlag(ETestInfo.Taskbar);
		}

		/// <summary>
		/// Bijective base-26 letters: 0 gives A, 25 gives Z, 26 gives AA (26 % 26 = 0 gives A, then
		/// n becomes 26/26-1 = 0, giving A), and 702 gives AAA. The null start concatenates as
		/// empty.
		/// </summary>
		string ShowDateOrderText(int n) {
			const string order = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
			string r = null!;
			for (; ; ) {
				int i = n % (order.Length);
				r = order.Substring(i, 1) + r;
				if (n < order.Length) break;
				n = n / order.Length - 1;
			}
			return r;
		}

		/// <summary>
		/// Palette 0 has no prefix, and other palettes get their number plus one and a hyphen. The
		/// start and end indexes get words, and other indexes count from 1, so bank 1 and index 4
		/// give "2-5".
		/// </summary>
		internal static string MadePosText(int bank, int idx) {
			string rf = bank == 0 ? null! : $"{bank + 1}-";
			return rf + (
				idx == MakeColor.ciStart ? "開始" :
				idx == MakeColor.ciEnd ? "終了" :
				$"{idx + 1}");
		}

		internal static string MadePosText(WinTest wt, bool full) {
			if (!full) return MadePosText(wt.Data.PaletteIndex, wt.Data.MadeIndex);
			// The full form is the title composed by SetTextAndTitle, so it depends on the current
			// info flags.
			return wt.Title;
		}

		private void MenuHelpClick(object sender, RoutedEventArgs e) {
			MainWindow.ShowHelp(EHelp.WinTest, Keyboard.Modifiers == ModifierKeys.Shift);
		}

		private void MenuTopmostClick(object sender, RoutedEventArgs e) {
			// The new state is the opposite of this window's state and is applied uniformly to
			// every target.
			bool topmost = !this.Topmost;
			if (!AllSdt(Keyboard.Modifiers, out bool all, out bool sdt)) return;
			if (all || sdt) {
				foreach (WinTest win in LsWinTest) {
					if (all || win.Data.Date == this.Data.Date) {
						SetTopmost(win, topmost);
					}
				}
				return;
			}
			SetTopmost(this, topmost);
		}

		void MenuCopyClick(object sender, RoutedEventArgs e) {
			if (!AllSdt(Keyboard.Modifiers, out bool all, out bool sdt)) return;
			CopyRgbHex(all, sdt);
		}

		/// <summary>
		/// Packs the color as 24-bit RGB, so R=0x12, G=0x34, B=0x56 give 0x123456. A group copy
		/// writes one CRLF-terminated line per target, with the hex value or a not-set marker
		/// followed by the title. A single window with no color only beeps.
		/// </summary>
		void CopyRgbHex(bool all, bool sdt) {
			string? GetRgbHex(WinTest wt) {
				Brush b = wt.Bdr.Background;
				if (b == null) return null;
				Color c = ((SolidColorBrush)b).Color;
				if (c.A == 0) return null;
				return MakeColor.TextRgb(c.R << 16 | c.G << 8 | c.B, EMakeColorRgb.Hex);
			}
			string s;
			if (all || sdt) {
				List<string> ls = new();
				foreach (WinTest win in LsWinTest) {
					if (!(sdt && win.Data.Date != Data.Date)) {
						string? t = GetRgbHex(win);
						if (t == null) t = "色未設定";
						ls.Add(t + " " + WinTest.MadePosText(win, true));
					}
				}
				s = string.Join("\r\n", ls) + "\r\n";
			} else {
				s = GetRgbHex(this)!;
				if (s == null) {
					SystemSounds.Beep.Play();//ディスプレイが消えてたりするから、確認しない
					return;
				}
			}
			MainWindow.ClipboardSetText(s, "コピー失敗。", this, true);
		}

		void MenuSelectClick(object sender, RoutedEventArgs e) {
			// The menu item's Tag carries the ESelectMade value.
			Stgs.Select = (ESelectMade)((MenuItem)sender).Tag;
			SetMenuSelect();
			SelectIf();
		}

		internal void WinTestActivated(object? sender, EventArgs e) {
			SetActiveLast();
			SelectIf();
			if (this.IsLoaded) {
				// The IME is switched off only once the window has loaded.
				InputMethod.Current.ImeState = InputMethodState.Off;
			}
		}

		void SelectIf() {
			if (Stgs.Select != ESelectMade.None) {
				MakeColor.SelectMade(Data.PaletteIndex, Data.MadeIndex, Stgs.Select);
			}
		}

		/// <summary>
		/// Stgs is shared, so every window's selection menu is resynced, not just this one's.
		/// </summary>
		void SetMenuSelect() {
			foreach (WinTest win in LsWinTest) {
				win.OnPropertyChanged("MenuSelectIsChecked");
				foreach (MenuItem mi in win.MenuSelect.Items) {
					mi.IsChecked = Stgs.Select == (ESelectMade)mi.Tag;
				}
			}
		}

		internal static void UpdateInfo() {
			foreach (WinTest win in LsWinTest) {
				win.SetTextAndTitle();
			}
		}

		/// <summary>
		/// Updates the window, the record and the title together, keeping the topmost mark current.
		/// </summary>
		void SetTopmost(WinTest wt, bool tm) {
			wt.Topmost = tm;
			wt.Data.Topmost = tm;
			wt.SetTextAndTitle();
		}

		/// <summary>
		/// Activated is removed before hiding, so hidden windows can't change ActiveLast or the
		/// selection; showing them again hooks it back.
		/// </summary>
		internal static void HideAll(bool hide) {
			if (hide) {
				foreach (WinTest win in LsWinTest) {
					win.Activated -= win.WinTestActivated;
				}
				for (int i = LsWinTest.Count - 1; i >= 0; --i) {
					LsWinTest[i].Visibility = Visibility.Hidden;
				}
				return;
			}
			foreach (WinTest win in LsWinTest) {
				win.Visibility = Visibility.Visible;
				win.Activated += win.WinTestActivated;
			}
		}

		/// <summary>
		/// Uses HasFlag, so an extra Alt doesn't matter, unlike the == checks in the size and drag
		/// handlers. Shift and Control together set both outputs and return false.
		/// </summary>
		static bool AllSdt(ModifierKeys mod, out bool all, out bool sdt) {
			all = mod.HasFlag(ModifierKeys.Shift);
			sdt = mod.HasFlag(ModifierKeys.Control);
			return !(all && sdt);
		}

		internal void SetActiveLast() {
			// The previous window may be gone, since Closing clears Data.WinTest. When it still
			// exists, its title is refreshed so its active mark disappears.
			WinTest? winLast = Stgs.ActiveLast != null ? Stgs.ActiveLast.WinTest : null;
			Stgs.ActiveLast = Data;
			if (winLast != null) {
				winLast.SetTextAndTitle();
			}
			SetTextAndTitle();
		}

		internal static void UpdateDate() {
			foreach (WinTest win in LsWinTest) {
				win.SetTextAndTitle();
			}
		}

		/// <summary>
		/// A width of 0 hides the edge. WhiteBlack picks black when the fill's perceived brightness
		/// is above 0.7, otherwise white. An unmatched kind leaves the brush null.
		/// </summary>
		internal void SetEdge() {
			bool edge = Data.Edge != EEdge.None;
			Bdr.BorderThickness = new Thickness(edge ? Data.EdgeWidth : 0);
			Brush? b = null;
			switch (Data.Edge) {
			case EEdge.WhiteBlack:
				b = Util.PerceivedBrightness(Data.Argb) > 0.7 ? Brushes.Black : Brushes.White;
				break;
			case EEdge.White: b = Brushes.White; break;
			case EEdge.Black: b = Brushes.Black; break;
			case EEdge.Gray: b = Brushes.Gray; break;
			case EEdge.Speced:
				b = new SolidColorBrush(Util.FromArgb(Data.EdgeArgb)); break;
			}
			Bdr.BorderBrush = b;
		}

		/// <summary>
		/// The color and width items first collect a value through MainWin.MenuInputClick, with
		/// Shift copying that value to every other window.
		/// </summary>
		private void MenuEdgeClick(object s, RoutedEventArgs e) {
			if (!(s is MenuItem)) return;
			bool all = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
			bool col = s == MenuEdgeColor;
			bool wid = s == MenuEdgeWidth;
			if (col || wid) {
				//MainWindow.MenuInputClick内で、このWinをダイアログで隠していた色も変えてしまう。
				//そこで、隠していたものを先に退避させる。
				TestData = Data;
				EdgeAll = all;//枠色とすべて変更を同時にやろうとした
				MainWin.MenuInputClick(s, e);
				if (all) {
					foreach (WinTest wt in LsWinTest) {
						if (wt.Data != Data) {
							if (col) wt.Data.EdgeArgb = TestData.EdgeArgb;
							if (wid) wt.Data.EdgeWidth = TestData.EdgeWidth;
						}
					}
				}
			}
			// Picking width alone keeps the current kind. When there is no edge yet, it switches
			// to WhiteBlack so the width becomes visible. Picking the color item selects Speced,
			// and an unmatched sender gives -1.
			if (!wid || Data.Edge == EEdge.None) {
				Data.Edge =
					s == MenuEdgeNone ? EEdge.None :
					s == MenuEdgeWB ? EEdge.WhiteBlack :
					wid && Data.Edge == EEdge.None ? EEdge.WhiteBlack :
					s == MenuEdgeWhite ? EEdge.White :
					s == MenuEdgeBlack ? EEdge.Black :
					s == MenuEdgeGray ? EEdge.Gray :
					s == MenuEdgeSpec || col ? EEdge.Speced :
					(EEdge)(-1);
				SetMenuEdge();
				if (all) {
					foreach (WinTest wt in LsWinTest) {
						if (wt.Data != Data) {
							wt.Data.Edge = Data.Edge;
							wt.SetMenuEdge();
						}
					}
				}
			}
			SetEdge();
			if (all) {
				foreach (WinTest wt in LsWinTest) {
					if (wt != this) wt.SetEdge();
				}
			}
		}

		void SetMenuEdge() {
			EEdge e = Data.Edge;

			//枠
			MenuEdge.IsChecked = e != EEdge.None;
			MenuEdgeNone.IsChecked = e == EEdge.None;
			MenuEdgeWB.IsChecked = e == EEdge.WhiteBlack;
			MenuEdgeWhite.IsChecked = e == EEdge.White;
			MenuEdgeBlack.IsChecked = e == EEdge.Black;
			MenuEdgeGray.IsChecked = e == EEdge.Gray;
			MenuEdgeSpec.IsChecked = e == EEdge.Speced;
		}

		//----
		void MenuInfoClick(object s, RoutedEventArgs e) {
			if (!(s is MenuItem)) return;

			// The flag is toggled by reference directly in the shared settings; an unmatched item
			// toggles ShowDate. Then every window's text and menu are refreshed.
			ref ETestInfo info = ref Stgs.Info;
			ETestInfo cc =
				s == MenuInfoWindow ? ETestInfo.Window :
				s == MenuInfoTaskbar ? ETestInfo.Taskbar :
				s == MenuInfoActiveMark ? ETestInfo.ActiveMark :
				s == MenuInfoFixColorTopmost ? ETestInfo.FixColorTopmost :
				s == MenuInfoColorPos ? ETestInfo.ColorPos :
				s == MenuInfoMemo ? ETestInfo.Memo :
				s == MenuInfoColorName ? ETestInfo.ColorName :
				ETestInfo.ShowDate;
			info ^= cc;

			foreach (WinTest win in LsWinTest) {
				win.SetTextAndTitle();
				win.SetMenuInfo();
			}
		}

		void SetMenuInfo() {
			ETestInfo info = Stgs.Info;
			bool window = info.HasFlag(ETestInfo.Window);
			bool taskbar = info.HasFlag(ETestInfo.Taskbar);
			// The parent item is checked when the text goes anywhere, that is, to the window or to
			// the taskbar.
			MenuInfo.IsChecked = window || taskbar;
			MenuInfoWindow.IsChecked = window;
			MenuInfoTaskbar.IsChecked = taskbar;
			MenuInfoActiveMark.IsChecked = info.HasFlag(ETestInfo.ActiveMark);
			MenuInfoFixColorTopmost.IsChecked = info.HasFlag(ETestInfo.FixColorTopmost);
			MenuInfoColorPos.IsChecked = info.HasFlag(ETestInfo.ColorPos);
			MenuInfoMemo.IsChecked = info.HasFlag(ETestInfo.Memo);
			MenuInfoColorName.IsChecked = info.HasFlag(ETestInfo.ColorName);
			MenuInfoShowDate.IsChecked = info.HasFlag(ETestInfo.ShowDate);
		}

		private void MenuCloseMenuClick(object sender, RoutedEventArgs e) {
			this.ContextMenu.IsOpen = false;
		}
	}
}
