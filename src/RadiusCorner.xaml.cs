/*
 * Sets the corner radius for rounding image corners, writing it into a RectangleGeometry shared
 * with MainWindow so the preview changes immediately. The radius can be entered in a pixel box, a
 * percent box, the slider, the mouse wheel, tick labels or the default menu; each path goes
 * through SetRadValue. SetRadValue clamps to the slider range, stores Value and the pixel Radius
 * in the CCornerRadius settings, updates the geometry, and rewrites the chosen displays under
 * IgnoreEvent so their change handlers do not re-enter. CmbRadius chooses the scale: pixel ranges
 * first, then two percent modes, tracked in RadPer. Percentages are relative to half the image's
 * larger side.
 */
namespace WinImage {
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Library;

public partial class RadiusCorner : Window, INotifyPropertyChanged {

	/// <summary>
	/// Shows at most one decimal: 12.34 gives "12.3", 12 gives "12".
	/// </summary>
	internal const string csRadiusFormat = "0.#";

/// <summary>
/// Slider maximums for the pixel scales, indexed by ScaleIndex; the combo's percent entries follow
/// these.
/// </summary>
internal static readonly double[] Rads = { 100, 200, 500, 1000, 2000 };

/// <summary>
/// Selects which displays SetRadValue rewrites; values are combined with |.
/// </summary>
[Flags]
private enum EUpdate {
	None = 0,
	TbRadius = 1,
	TbRadiusPer = 1 << 1,
	SlRadius = 1 << 2,
	All = TbRadius | TbRadiusPer | SlRadius,
	}

/// <summary>
/// Tooltip for the default radius of 9 pixels.
/// </summary>
private static readonly string MenuRadDefTip = $"既定値 {9d:G3} 画素";

internal CCornerRadius StgsCrnr;

private RectangleGeometry RadCrnrGeo;

/// <summary>
/// false is the "S %" mode (index Rads.Length, one radius for both axes), true the per-axis percent
/// mode (index Rads.Length + 1).
/// </summary>
internal bool? RadPer;	//if(==null) なら画素

/// <summary>
/// Filled once, in SetScale, from the TextBlocks in GrTicks.
/// </summary>
private TextBlock[]? TblkTicks;

public event PropertyChangedEventHandler? PropertyChanged;
internal void OnPropertyChanged(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

//半径の入力欄を展開するか？
public bool ExtendView {
	get {
		return this.StgsCrnr.ExtendView;
		}
	// Collapsing hides SpExtend but keeps its layout space and resets the combo to the first pixel
	// scale.
	set {
		this.StgsCrnr.ExtendView = value;
		this.SpExtend.Visibility = value ? Visibility.Visible : Visibility.Hidden;
		if(!value) this.CmbRadius.SelectedIndex = 0;
		}
	}

//MainWindow それ自体のバインド用
public MainWindow MainWin
	{ get; set; }

//Private data

private bool IgnoreEvent = true;

//_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/

public RadiusCorner(MainWindow mw) {
	this.InitializeComponent();

	//外部参照プロパティ初期化
	this.StgsCrnr = mw.StgsCrnr;
	this.MainWin = mw;
	this.Owner = mw;
	this.DataContext = this;
	this.Title = "角を丸める" + (mw.Number == 0 ? null : $"{mw.Number}");
	this.RadCrnrGeo = mw.RadCrnrGeo;

	ItemCollection items = this.CmbRadius.Items;
	// The item order must match the index-to-RadPer mapping used below and in
	// CmbRadiusSelectionChanged.
	for(int i = 0; i < RadiusCorner.Rads.Length; i++) items.Add($"{RadiusCorner.Rads[i]} 画素");
	items.Add(new ComboBoxItem() { Content = "割合 S %", ToolTip = "丸み半径を縦横同じ値に設定" });
	items.Add(new ComboBoxItem() { Content = "割合 %", ToolTip = "丸み半径を夫々の割合に設定" });
	int ind = this.StgsCrnr.ScaleIndex;
	// With the five Rads entries, index 5 gives false, 6 gives true and 0 to 4 give null.
	this.RadPer = ind == RadiusCorner.Rads.Length ? false : ind == RadiusCorner.Rads.Length + 1 ? true : null;
	this.CmbRadius.SelectedIndex = this.StgsCrnr.ScaleIndex;
	this.ExtendView = this.StgsCrnr.ExtendView;
	this.SetScale();
	// Percent modes read MainWin.WinImg.Source here, so an image must already be shown.
	this.SetRadValue(this.StgsCrnr.Value, EUpdate.All);
	this.SetTblkRadiusPerTip();
	this.MenuRadDef.ToolTip = RadiusCorner.MenuRadDefTip;
	// Until now handlers ignore events, so the setup above does not write values back.
	this.IgnoreEvent = false;
	}

private void WinLoaded(object sender, RoutedEventArgs e) {
	// In immediate mode the dialog applies the stored radius at once; WinClosing is detached first
	// so the location is not saved.
	if(this.MainWin.RadiusCornerImed) {
		this.Closing -= this.WinClosing;
		this.BtClick(this.BtApply, null);
		}
	else
		MainWindow.SetDialogLoc(this, this.MainWin, this.StgsCrnr.Loc);
	}

private void WinClosing(object? sender, CancelEventArgs e) {
	Point pt = new(this.Left, this.Top);
	this.StgsCrnr.Loc = pt;
	MainWindow.Stgs.LocCom = pt;
	}

private void WinKeyUp(object sender, KeyEventArgs e) {
	object src = e.Source;
	// Text boxes and menu items keep Return and Escape for themselves.
	if(src is TextBox || src is MenuItem) return;
	switch(e.Key) {
		case Key.Return:
			this.BtClick(this.BtApply, null);
			break;
		case Key.Escape:
			this.BtClick(this.BtCancel, null);
			break;
		default:
			return;
		}
	e.Handled = true;
	}

//MouseWhell ユーザ事故を防ぐためウィンドウ上のみで動かす；Alt/Shift/Ctrl は無視する
private void WinMouseWheel(object sender, MouseWheelEventArgs e) {
	if(this.MainWin.StgsRot.Wheel == EWheel.None) return;
	double val = this.SlRadius.Value;
	double delta = e.Delta * this.MainWin.WheelMulti();
	// In pixel mode the step scales with the range: scale 500 moves five times farther than scale
	// 100.
	if(!this.RadPer.HasValue) delta *= RadiusCorner.Rads[this.StgsCrnr.ScaleIndex] / 100d;	//%刻みでない場合、デフォルトは４ピクセル刻みだとトラックバーの右側数値を手で入れたのと同じになるので補正
	val += delta;
	this.SetRadValue(val, EUpdate.All);
	this.SetTbRadiusBg(null, true);
	}

private void TbRadiusTextChanged(object sender, TextChangedEventArgs e) {
	if(this.IgnoreEvent) return;
	TextBox tb = (TextBox)sender;
	bool per = tb == this.TbRadiusPer;
	bool rper = this.RadPer.HasValue;
	bool ok = double.TryParse(Util.NormalizeString(tb.Text), out double rad);
	if(ok) {
		// Converts the typed value into the current mode's unit. For an 800x600 image (half side
		// 400), typing 40 in the pixel box while in a percent mode gives 10.
		double rad2 = rper == per ? rad : per ? this.RadiusFromPer(rad) : this.RadiusPer(rad);
		ok = rad2 >= this.SlRadius.Minimum && rad2 <= this.SlRadius.Maximum;
		// Only the other box and the slider are rewritten, so the box being typed in is left
		// untouched.
		if(ok) this.SetRadValue(rad2, per ? EUpdate.TbRadius | EUpdate.SlRadius : EUpdate.TbRadiusPer | EUpdate.SlRadius);
		}
	this.SetTbRadiusBg(tb, ok);
	// On failure only the edited box turns pink; on success both are restored.
	if(ok) this.SetTbRadiusBg(per ? this.TbRadius : this.TbRadiusPer, ok);
	e.Handled = true;
	}

//目盛のクリック値を半径に採る
private void TblkTickMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
	// The label's text is taken as a value in the current unit.
	if(sender is not TextBlock tb || !double.TryParse(tb.Text, out double rad)) return;
	this.SetRadValue(rad, EUpdate.All);
	this.SetTbRadiusBg(null, true);
	}

private void CmbRadiusSelectionChanged(object sender, SelectionChangedEventArgs e) {
	if(this.IgnoreEvent || this.CmbRadius.SelectedItem == null) return;
	bool? rper1 = this.RadPer;
	this.StgsCrnr.ScaleIndex = this.CmbRadius.SelectedIndex;
	double rad = this.StgsCrnr.Radius;
	int ind = this.StgsCrnr.ScaleIndex;
	this.RadPer = ind == RadiusCorner.Rads.Length ? false : ind == RadiusCorner.Rads.Length + 1 ? true : null;
	this.SetScale();
	// A pixel radius is converted only when the mode changes; SetRadValue clamps it to the new
	// slider maximum.
	if(this.RadPer != rper1) this.SetRadValue(!this.RadPer.HasValue ? rad : this.RadiusPer(rad), EUpdate.All);
	this.ExtendView = this.StgsCrnr.ExtendView;
	this.SetTblkRadiusPerTip();
	}

private void SlRadiusValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
	if(this.IgnoreEvent) return;
	this.SetRadValue(e.NewValue, EUpdate.TbRadius | EUpdate.TbRadiusPer);
	}

private void BtClick(object sender, RoutedEventArgs? e) {
	bool ok = sender == this.BtApply;
	this.DialogResult = ok;
	if(ok) {
		// The default is 9 pixels or its percentage equivalent; RadiusCornerDef records whether
		// the applied value equals it exactly.
		double def = !this.RadPer.HasValue ? 9d : this.RadiusPer(9d);
		this.MainWin.RadiusCornerDef = this.StgsCrnr.Value == def;
		}
	}

private void MenuRadDefClick(object sender, RoutedEventArgs e) {
	this.SetRadValue(!this.RadPer.HasValue ? 9d : this.RadiusPer(9d), EUpdate.All);
	}

private void SetRadValue(double val, EUpdate upd) {
	//現在値を設定してから Radius (in pixel) を取り出す
	val = val < this.SlRadius.Minimum ? this.SlRadius.Minimum : val > this.SlRadius.Maximum ? this.SlRadius.Maximum : val;
	this.StgsCrnr.Value = val;
	// A ref local, so the assignments below write straight into StgsCrnr.Radius.
	ref double rad = ref this.StgsCrnr.Radius;
	double radX, radY;
	if(this.RadPer.HasValue) {
		if(!this.RadPer.GetValueOrDefault()) {
			BitmapSource bmp = (BitmapSource)this.MainWin.WinImg.Source;
			// S % mode on 800x600: val 10 gives 0.05 × 800 = 40 pixels for both axes.
			rad = val / 100d / 2d * Math.Max(bmp.PixelWidth, bmp.PixelHeight);
			radX = radY = rad;
			}
		else {
			BitmapSource bmp = (BitmapSource)this.MainWin.WinImg.Source;
			double per = val / 100d / 2d;
			rad = per * Math.Max(bmp.PixelWidth, bmp.PixelHeight);
			// Per-axis mode on 800x600: val 10 gives radX 40 and radY 30, while Radius keeps the
			// larger value, 40.
			radX = per * bmp.PixelWidth;
			radY = per * bmp.PixelHeight;
			}
		}
	else
		rad = radX = radY = val;
	this.RadCrnrGeo.RadiusX = radX;
	this.RadCrnrGeo.RadiusY = radY;
	// None updates only the settings and the geometry.
	if(upd == EUpdate.None) return;
	//以下半径値の表示を変更するとき
	bool old = this.IgnoreEvent;
	// The previous flag is saved and restored, so a nested call does not lift an outer
	// suppression.
	this.IgnoreEvent = true;
	if(upd.HasFlag(EUpdate.TbRadius))
		this.TbRadius.Text = rad.ToString(csRadiusFormat);
	if(upd.HasFlag(EUpdate.TbRadiusPer))
		this.TbRadiusPer.Text = (this.RadPer.HasValue ? val : this.RadiusPer(rad)).ToString(csRadiusFormat);
	if(upd.HasFlag(EUpdate.SlRadius))
		this.SlRadius.Value = val;
	this.IgnoreEvent = old;
	}

private double RadiusPer(double rad) {
	BitmapSource bmp = (BitmapSource)this.MainWin.WinImg.Source;
	// rad0 is half the larger side: 800x600 gives 400, so 40 pixels is 10%.
	double rad0 = Math.Max(bmp.PixelWidth, bmp.PixelHeight) / 2d;
	return rad / rad0 * 100d;
	}

private double RadiusFromPer(double per) {
	BitmapSource bmp = (BitmapSource)this.MainWin.WinImg.Source;
	// Inverse of RadiusPer: 10% of an 800x600 image gives 40 pixels.
	return Math.Max(bmp.PixelWidth, bmp.PixelHeight) / 2d * per / 100d;
	}

//スケール設定
private void SetScale() {
	int ind = this.StgsCrnr.ScaleIndex;
	// Both percent modes use a 0 to 100 range.
	double val = ind < RadiusCorner.Rads.Length ? RadiusCorner.Rads[ind] : 100;
	if(this.TblkTicks == null) {
		UIElementCollection items = this.GrTicks.Children;
		this.TblkTicks = new TextBlock[items.Count];
		int i = 0;
		foreach(TextBlock tb in items) this.TblkTicks[i++] = tb;
		}
	double max = val == 0 ? 100 : val;
	int cntTick = this.TblkTicks.Length;
	// Labels are evenly spaced from 0 to max: with five labels and max 200, the step is 50, giving
	// 0, 50, 100, 150, 200.
	double ofs = max / (cntTick - 1);
	for(int i = 0; i < cntTick; i++) this.TblkTicks[i].Text = $"{ofs * i}";
	this.SlRadius.TickFrequency = ofs;
	this.SlRadius.Maximum = max;
	}

//入力値の可否表示を色で行う；ok = true のとき背景色是正（tb == nul だと全部変更する）
private void SetTbRadiusBg(TextBox? tb, bool ok) {
	if(tb == null) {
		this.SetTbRadiusBg(this.TbRadius, ok);
		this.SetTbRadiusBg(this.TbRadiusPer, ok);
		return;
		}
	// A valid value restores the window's own background.
	tb.Background = ok ? this.Background : Brushes.Pink;
	}

private void SetTblkRadiusPerTip() {
	// Tooltips follow the mode: the radius box refers to the larger side only in S % mode.
	this.TblkRadius.ToolTip = this.RadPer == false ? "幅・高さの大きい方の円の半径" : "円の半径";
	this.TblkPer.ToolTip = this.RadPer == true ? "幅・高さ 1/2 に対する" : "幅・高さの大きい方の 1/2 に対する";
	}

} //end of class RadiusCorner

} //end of namespace WinImage
