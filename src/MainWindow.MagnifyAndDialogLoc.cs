/*
 * Rounds the displayed image's corners, shows magnify and rotate state, steps and applies
 * magnification, bakes view transforms into a new bitmap, places dialogs around their owner, and
 * handles layout and visibility menus. Magnification flows from the wheel through MagIncDec to
 * SetMagValue, which writes the same scale to SctWinImg and SctPath and keeps the Mag dialog in
 * step. ApplyWinImg and the corner paths render WinImg into a RenderTargetBitmap, which replaces
 * WinImg.Source, BmpLast and TgtDate, and then reset the transforms they baked in. All of this
 * shares the StgsMag and StgsRot settings and the optional Mag and Rot dialogs.
 */
namespace WinImage
{
	using Library;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using System.Windows.Shapes;
	using System.Windows.Threading;

	partial class MainWindow
	{
		/// <summary>丸み効果</summary>
		private void RoundCorner(ModifierKeys mod)
		{
			StopTimer();
			// With Ctrl, the ShowSp dialog gets the current image and leaves its outcome in
			// ShowSpResult and StgsSp.SpRadius. A missing result or a zero radius leaves the image
			// untouched.
			if (mod == ModifierKeys.Control) {
				new ShowSp(this, null) { ImgSp = { Source = WinImg.Source } }.ShowDialog();
				double rad = StgsSp.SpRadius;
				if (ShowSpResult is null || rad == 0d) return;

				HideQrBarLoc(true);
				// The old BmpLast is disposed before it is replaced, and the new one is built from
				// the same result, so BmpLast always matches the shown source.
				BmpLast?.Dispose();
				BmpLast = null;
				WinImg.Source = ShowSpResult;
				BmpLast = Util.BitmapFromBitmapSource(ShowSpResult);
				TgtDate = DateTime.Now;
				// G3 keeps three significant digits and 9 is marked as the default value, so 9
				// gives "9 (既定値)" and 12.345 gives "12.3".
				string st = $"{rad:G3}{(rad == 9d ? " (既定値)" : null)}";
				WriteStatus($"四隅の角を丸み {st} で丸め透明化", false, true);
				Pip.UpdateSyncItem();
				return;
			}

			// Shift starts the dialog in immediate mode, and keyboard focus is reset after the
			// dialog closes.
			RadiusCornerImed = mod == ModifierKeys.Shift;
			HideQrBarLoc(true);
			RadiusCorner dlg = new RadiusCorner(this);
			// The clip geometry is sized to the image's rendered size, so radius changes in the
			// dialog preview live through RadCrnrGeo. The clip is removed after the dialog whether
			// it was accepted or cancelled.
			RadCrnrGeo.Rect = new (0d, 0d, WinImg.ActualWidth, WinImg.ActualHeight);
			WinImg.Clip = RadCrnrGeo;
			if (dlg.ShowDialog() == true) {
				double rad = StgsCrnr.Value;
				if (rad != 0d) {
					(int wiw, int wih) = ViewSizeWinImgInt(TgPath.Value);
					BitmapSource bs = (BitmapSource)WinImg.Source;
					// Renders WinImg together with its rounded clip at view size, so the clipped
					// corners become part of the new bitmap.
					var rtbmp = new RenderTargetBitmap(wiw, wih, bs.DpiX, bs.DpiY, PixelFormats.Default);
					rtbmp.Render(WinImg);
					BmpLast?.Dispose();
					BmpLast = null;
					WinImg.Source = rtbmp;
					BmpLast = Util.BitmapFromBitmapSource(rtbmp);
					TgtDate = DateTime.Now;
					string st = rad.ToString("0.#");
					int ind = StgsCrnr.ScaleIndex;
					// For the two scale indices just past the Rads table, the status shows the
					// radius followed by the percentage: Radius 24 with value 5 reads "24 (5 %)".
					string stx = (ind == RadiusCorner.Rads.Length || ind == RadiusCorner.Rads.Length + 1)
						? $"{StgsCrnr.Radius:0.#} ({st} %)" : st;
					if (RadiusCornerDef) stx += " (既定値)";
					WriteStatus($"四隅の角を丸み {stx} で丸め透明化", false, true);
					Pip.UpdateSyncItem();
				}
			}
			WinImg.Clip = null;
			if (RadiusCornerImed) {
				Keyboard.ClearFocus();
				Keyboard.Focus(this);   // WPFで[alt+F4]を切り替えが効くように
			}
		}

		///<summary>回転極座標</summary>
		private void MenuWheelPolarClick(object sender, RoutedEventArgs e)
		{
			// Toggles the setting field in place through the ref and mirrors it to the menu check.
			ref bool b = ref StgsRot.WheelPolar;
			b = !b;
			MenuWheelPolar.IsChecked = b;
		}

		/// <summary>拡大下げ</summary>
		private void BtMagnifyClick(object sender, RoutedEventArgs e)
		{
			// Toggles the magnify dialog: it opens when Mag is null and closes otherwise.
			if (Mag == null) {
				new Magnify(this);
				Mag.Show();
			} else {
				Mag.Close();
			}
		}

		/// <summary>メッセージログに拡大状態を、メニューの解除に反映</summary>
		internal void WriteStatusMag(double scl, double ang, bool pnd, bool log)
		{
			bool ModePixel = StgsMag.ModePixel;
			// XyIndex 0 yields null, which concatenates as empty, so the text stays "画像拡大" or
			// "画素拡大".
			string XYInd = StgsMag.XyIndex switch { 0 => null!, 1 => "縦方向", 2 => "横方向", _ => "??方向" };
			string st = (ModePixel ? "画素" : "画像") + XYInd + "拡大";
			string deg;
			// An angle of NaN, 0 or 360 counts as no rotation.
			bool hasAng = !double.IsNaN(ang) && ang != 0d && ang != 360d;
			if (!IsMag(this)) {
				if (hasAng) st += "と回転を";
				st += "解除";
			} else {
				// Example: scale 2, angle 30 and pnd false give "画像拡大適用 2 倍、回転適用 30 度", with the
				// scale formatted by FmtMag. With pnd true the same values read "画像拡大 2 倍、回転 30
				// 度（拡大回転未適用）".
				string mag = scl.ToString(Magnify.FmtMag(StgsMag));
				st = st + (pnd ? null : "適用") + " " + mag + " 倍";
				deg = hasAng ? ang.ToString("0.#") : null!;
				if (hasAng) st = st + "、回転" + (pnd ? null : "適用") + " " + deg + " 度";
				if (pnd) st += hasAng ? "（拡大回転未適用）" : "（未適用）";
			}
			WriteStatus(st, default, log);
		}

		/// <summary>メッセージログに回転状態を、メニューの解除に反映</summary>
		internal void WriteStatusRot(double ang, double ttl, double scl, bool pnd, bool log)
		{
			string Ang(double ang)
			{
				return $"{ang:0.#} 度";
			}

			string st = "画像回転";
			// A scale of NaN or 1 counts as no magnification.
			bool hasScl = !double.IsNaN(scl) && scl != 1d;
			if (!IsRot(ang)) {
				if (hasScl) st += "と拡大を";
				st += "解除";
			} else {
				st = st + (pnd ? null : "適用") + " " + Ang(ang);
				// A NaN total omits the "計" part.
				if (!double.IsNaN(ttl)) st = st + "、計 " + Ang(ttl);
				if (hasScl) st = st + "、拡大 " + scl.ToString(Magnify.FmtMag(StgsMag)) + " 倍";
				if (pnd) st += hasScl ? "（回転拡大未適用）" : "（未適用）";
			}
			WriteStatus(st, default, log);
		}

		private void BtMagnifyMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Wheel steps report a pending state and are not written to the log.
			if (MagnifyWheel(e))
				WriteStatusMag(MagMagnify, double.NaN, true, false);
		}

		internal bool MagnifyWheel(MouseWheelEventArgs e)
		{
			// EWheel.None disables wheel magnification. Otherwise the wheel delta is scaled by
			// WheelMulti before it is applied.
			if (StgsRot.Wheel == EWheel.None) return false;
			return MagIncDec(e.Delta * WheelMulti());
		}

		///<summary>拡大更新</summary>
		/// <returns>変更有りならtrue</returns>
		internal bool MagIncDec(double inc)
		{
			double mag = MagMagnify;
			ref int ii = ref StgsMag.ScaleIndex;
			bool mdPx = StgsMag.ModePixel;
			bool valueScale = StgsMag.ValueScale && StgsMag.Extend;
			double d;
			// Pixel-step mode forces scale index 2 and moves by exactly ±1 whatever the size of
			// inc, rounding the result: 2.4 with a positive inc becomes 3.
			if (mdPx && StgsMag.PixelStep) {
				if (Mag != null) Mag.CmbScale.SelectedIndex = 2;
				else StgsMag.ScaleIndex = 2;
				mag = Math.Round(mag + (inc > 0d ? 1d : -1d));
			} else if (valueScale) {
				// Value-scale mode picks the step from the current value, dividing by 10 at 1 or
				// more, by 100 from 0.1 and by 1000 below that. Example: 0.5 with inc 12 becomes
				// 0.62, and SetMagValueScale may then move the scale index.
				int ind = mag switch { >= 1d => 2, >= 0.1 => 1, _ => 0 };
				double mg = ind switch { 2 => 10d, 1 => 100d, _ => 1000d };
				mag += inc / mg;
				SetMagValueScale(mag);
			} else {
				// Otherwise the divisor follows the current scale index.
				d = ii switch { 2 => 10d, 1 => 100d, _ => 1000d };
				mag += inc / d;
			}
			// Clamps the value to between 0 and a per-index maximum. Index 0 outside pixel mode
			// caps at 0.1, index 1 at 1 and anything else at 10, so index 0 in pixel mode caps at
			// 10. ii is a ref, so it already reflects any change made by SetMagValueScale.
			if (mag < 0d) {
				mag = 0d;
			} else {
				double max = (!mdPx && ii == 0) ? 0.1d : (ii == 1) ? 1d : 10d;
				if (mag > max) mag = max;
			}
			// Returns false without updating anything when the clamped value equals the current
			// one.
			if (mag == MagMagnify) return false;

			SetMagValue(mag);
			if (Mag != null) {
				Mag.SetMagValue(ESetValue.Slider | ESetValue.TextBox, mag);
				Mag.SetTbMagnifyBgAndInfo(false, default);
			}
			return true;
		}

		///<summary>値候補（拡大下げ）</summary>
		/// <returns>変更有りならtrue</returns>
		internal bool SetMagValueScale(double val)
		{
			ref int ii = ref StgsMag.ScaleIndex;
			// 1 and 0.1 sit on the border of two ranges, so a value on a border the current index
			// already covers keeps that index. Index 1 with 1 stays 1, while index 2 with 0.5
			// becomes 1.
			if ((ii == 2 && val == 1d) || (ii == 1 && (val == 0.1d || val == 1d))
				|| (ii == 0 && val == 0.1d)) return false;

			int iOld = ii;
			// Above 1 gives index 2, above 0.1 gives index 1, and anything else gives index 0.
			ii = val > 1d ? 2 : val > 0.1d ? 1 : 0;
			if (ii != iOld && Mag != null)
				Mag.CmbScale.SelectedIndex = ii;
			return ii != iOld;
		}

		///<summary>ベース画像更新</summary>
		private void MenuMagApplyClick(object sender, RoutedEventArgs e)
		{
			MagApply();
		}

		///<summary>ベース画像更新</summary>
		internal void MagApply()
		{
			ModifierKeys md = Keyboard.Modifiers;
			double mag = MagMagnify;
			double ang = RtWinImg.Angle;
			// Rotation is baked in only when Shift alone is held and there is a real angle.
			bool rot = md == ModifierKeys.Shift && ang != 0d && ang != 360d;
			WriteStatusMag(mag, rot ? ang : double.NaN, false, true);
			ApplyWinImg(true, rot);
		}

		///<summary>拡大解除</summary>
		private void MenuMagCancelClick(object sender, RoutedEventArgs e)
		{
			MagCancel();
		}

		internal void MenuMagValueSclClick(object sender, RoutedEventArgs e)
		{
			ref bool b = ref StgsMag.ValueScale;
			b = !b;
			MenuMagValueScl.IsChecked = b;
			if (Mag != null) Mag.MenuValueScl.IsChecked = b;
		}

		///<summary>拡大解除</summary>
		internal void MagCancel()
		{
			ModifierKeys md = Keyboard.Modifiers;
			double ang = RtWinImg.Angle;
			// Unlike MagApply, this test accepts Shift combined with other modifiers.
			bool rot = md.HasFlag(ModifierKeys.Shift) && ang != 0d && ang != 360d;
			ref int xyIndex = ref StgsMag.XyIndex;
			// XyIndex and KeepRatio are cleared for a moment so that SetMagValue(1) resets both
			// axes. They are then restored, while Ratio stays at 1.
			int xyIndX = xyIndex;
			xyIndex = 0;
			ref bool keepRatio = ref StgsMag.KeepRatio;
			bool keepRatX = keepRatio;
			keepRatio = false;
			StgsMag.Ratio = 1d;
			SetMagValue(1d);
			Mag?.SetMagValue(ESetValue.Slider | ESetValue.TextBox, 1d);
			xyIndex = xyIndX;
			keepRatio = keepRatX;
			if (rot) {
				SetRtWinImgAngle(0d);
				Rot?.SetRotValue(ESetValue.Slider | ESetValue.TextBox, 0d);
			}
			WriteStatusMag(1d, rot ? ang : double.NaN, false, true);
			SetScalingMode(WinImg, GetScalingModePixel());
		}

		///<summary>値とベース拡大の比率を固定</summary>
		internal void SetMagValue(double val)
		{
			bool kpR = StgsMag.KeepRatio;
			double scaRt = StgsMag.Ratio;
			bool rtGt = false;
			// Index 0, and any unexpected value through default, scales both axes. With KeepRatio,
			// y is val/Ratio capped at 10: val 4 with Ratio 0.25 gives 16, which is capped to 10
			// and sets rtGt.
			switch (StgsMag.XyIndex) {
			default:
				double x = val;
				double y = kpR ? RatioGt(val / scaRt) : val;
				// Switch sections share one scope, so x, y and these local functions declared
				// under default are also used by cases 1 and 2.
				double RatioGt(double val1) { if (val1 > 10d) { rtGt=true; return 10d; } return val1; };
				void SetScalingMd()
				{
					bool md = GetScalingModePixel(x, y);
					SetWinImgScalingMode(md);
				}
				SetScalingMd();
				SctWinImg.ScaleX = x;
				SctWinImg.ScaleY = y;
				SctPath.ScaleX = x;
				SctPath.ScaleY = y;
				break;
			// Index 1 treats val as Y. X follows as val*Ratio only under KeepRatio and otherwise
			// keeps its current scale.
			case 1:
				x = kpR ? RatioGt(val * scaRt) : SctWinImg.ScaleX;
				y = val;
				SetScalingMd();
				SctWinImg.ScaleY = val;
				SctPath.ScaleY = val;
				if (kpR) {
					SctWinImg.ScaleX = x;
					SctPath.ScaleX = x;
				}
				break;
			// Index 2 treats val as X. Y follows as val/Ratio only under KeepRatio.
			case 2:
				x = val;
				y = kpR ? RatioGt(val / scaRt) : SctWinImg.ScaleY;
				SetScalingMd();
				SctWinImg.ScaleX = val;
				SctPath.ScaleX = val;
				if (kpR) {
					SctWinImg.ScaleY = y;
					SctPath.ScaleY = y;
				}
				break;
			}
			// Tells the dialog whether the ratio cap was hit.
			Mag?.SetTextTblkUnit(rtGt);
			SetMeasLine(LnWin, ElWin);
			foreach (Polyline lin in LsIntegLine) {
				// Dividing by the magnification keeps the on-screen line width constant. A zero
				// magnification gives a thickness of 0 instead of infinity.
				lin.StrokeThickness = val == 0d ? 0d : Stgs.MeasIntegThickness / val;
			}
			OnPropertyChanged(nameof(BrBtMagnify));
			HideQrBarLoc(false);

			// Apply and cancel stay enabled only while either axis differs from 1.
			bool b = SctWinImg.ScaleX != 1d || SctWinImg.ScaleY != 1d;
			MenuMagApply.IsEnabled = b;
			MenuMagCancel.IsEnabled = b;
		}

		///<summary>画素等倍、補間なしモード</summary>
		private void MenuMagModePixelClick(object sender, RoutedEventArgs e)
		{
			ref bool b = ref StgsMag.ModePixel;
			// While the dialog is open, checking its opposite radio button hands the toggle to the
			// dialog, and this method leaves ModePixel alone.
			if (Mag != null) (!b ? Mag.RbModePixel : Mag.RbModeImage).IsChecked = true;
			else {
				b = !b;
				MenuMagModePixel.IsChecked = b;
				SetWinImgScalingMode(default);
				SetMagValue(MagMagnify);
			}
		}

		///<summary>拡大縮小のモード拡張</summary>
		internal void SetMagExtend()
		{
			bool b = StgsMag.Extend;
			// Turning Extend off also forces pixel mode off, and the two extended menus are
			// hidden.
			if (!b) {
				StgsMag.ModePixel = false;
				MenuMagModePixel.IsChecked = false;
			}
			Visibility vis = b ? Visibility.Visible : Visibility.Collapsed;
			MenuMagModePixel.Visibility = vis;
			MenuMagValueScl.Visibility = vis;
		}

		///<summary>画像に拡大を適用</summary>
		/// <param name="mag">拡大</param>
		/// <param name="rot">回転</param>
		internal void ApplyWinImg(bool mag, bool rot)
		{
			double magn = SctWinImg.ScaleX;
			double ang = RtWinImg.Angle;
			// Keeps the values to restore after rendering. When only rotation is applied the
			// scales are kept, and when only magnification is applied the angle is kept. Example:
			// rotation only with ScaleX 2 renders at 1x and then restores ScaleX to 2.
			double scl1 = !mag && rot ? magn : 1d;
			double scl1Y = !mag && rot ? SctWinImg.ScaleY : 1d;
			double ang1 = mag && !rot ? ang : 0d;
			BitmapSource? bs = (BitmapSource)WinImg.Source;
			if (scl1 != 1d || scl1Y != 1d) { // 回転のみ適用は、拡大を仮に解除してレンダリング
				SctWinImg.ScaleX = 1d;
				SctWinImg.ScaleY = 1d;
			}
			if (ang1 != 0d)
				RtWinImg.Angle = 0d;
			// A layout pass is needed so that ViewSizeWinImgInt sees the temporarily changed
			// transforms.
			WinImg.UpdateLayout();
			(int wiw, int wih) = ViewSizeWinImgInt(TgWinImg.Value);
			if (wiw == 0) wiw = 1;  // 空画像回避
			if (wih == 0) wih = 1;
			RenderTargetBitmap rtbmp = new RenderTargetBitmap(wiw, wih, bs.DpiX, bs.DpiY, PixelFormats.Pbgra32);
			// PixelFormats.Pbgra32 は無いと透明が塗りに見える。

			bool hasAng = rot && ang != 0d && ang != 360d;
			// The rectangle covers the whole bitmap, so corners the rotated image leaves empty
			// show the BgRotate brush instead of transparency.
			if (hasAng) {
				// 回転時、背景を先行描画
				DrawingVisual dv = new ();
				Rect imr = new (0d, 0d, rtbmp.Width, rtbmp.Height);
				using (DrawingContext dc = dv.RenderOpen()) {
					dc.DrawRectangle(BgRotate(), null, imr);
				}
				rtbmp.Render(dv);
			}
			rtbmp.Render(WinImg);
			if (scl1 != 1d || scl1Y != 1d) {   // 回転のみ適用時、拡大を仮に解除してレンダリングによるその戻し
				SctWinImg.ScaleX = scl1;
				SctWinImg.ScaleY = scl1Y;
			}
			if (ang1 != 0d)  // 拡大のみ適用時、回転を仮に解除してレンダリングによるその戻し
				RtWinImg.Angle = ang1;
			WinImg.Source = rtbmp;
			BmpLast?.Dispose();
			BmpLast = Util.BitmapFromBitmapSource(rtbmp);
			// After rotation RectBmpPos is cleared, so RectBmpText reports only the size.
			if (hasAng) RectBmpPos = false;
			RectBmp.Width = wiw;
			RectBmp.Height = wih;
			TgtDate = DateTime.Now;
			Pip.UpdateSyncItem();
			// Transforms that were baked into the bitmap reset to identity so they are not applied
			// twice.
			if (mag) {
				SetMagValue(1d);
				Mag?.SetMagValue(ESetValue.Slider | ESetValue.TextBox, 1d);
			}
			if (rot) {
				SetRtWinImgAngle(0d);
				Rot?.SetRotValue(ESetValue.Slider | ESetValue.TextBox, 0d);
			}
		}

		#region ダイアログ表示位置

		/// <summary>ダイアログ表示位置メニュー</summary>
		private void MenuDlgLocClick(object s, RoutedEventArgs e)
		{
			// Each menu item maps to its location, and any other sender falls back to Circuit. The
			// checks are then refreshed.
			ref EDlgLoc loc = ref Stgs.DialogLoc;
			if (s == MenuDlgLocPrevE) loc = EDlgLoc.PrevE;
			else if (s == MenuDlgLocPrevC) loc = EDlgLoc.PrevC;
			else if (s == MenuDlgLocCircuit) loc = EDlgLoc.Circuit;
			else if (s == MenuDlgLocTop) loc = EDlgLoc.Top;
			else if (s == MenuDlgLocBottom) loc = EDlgLoc.Bottom;
			else if (s == MenuDlgLocLeft) loc = EDlgLoc.Left;
			else if (s == MenuDlgLocRight) loc = EDlgLoc.Right;
			else if (s == MenuDlgLocCenter) loc = EDlgLoc.Center;
			else if (s == MenuDlgLocCenterW) loc = EDlgLoc.CenterW;
			else loc = EDlgLoc.Circuit;
			SetMenuDlgLoc();
		}
		#endregion ダイアログ表示位置

		///<summary>ダイアログ表示位置メニューのチェック</summary>
		private void SetMenuDlgLoc()
		{
			EDlgLoc loc = Stgs.DialogLoc;
			MenuDlgLocPrevE.IsChecked = (loc == EDlgLoc.PrevE);
			MenuDlgLocPrevC.IsChecked = (loc == EDlgLoc.PrevC);
			MenuDlgLocCircuit.IsChecked = (loc == EDlgLoc.Circuit);
			MenuDlgLocTop.IsChecked = (loc == EDlgLoc.Top);
			MenuDlgLocBottom.IsChecked = (loc == EDlgLoc.Bottom);
			MenuDlgLocLeft.IsChecked = (loc == EDlgLoc.Left);
			MenuDlgLocRight.IsChecked = (loc == EDlgLoc.Right);
			MenuDlgLocCenter.IsChecked = (loc == EDlgLoc.Center);
			MenuDlgLocCenterW.IsChecked = (loc == EDlgLoc.CenterW);
		}

		///<summary>ダイアログ位置決め</summary>
		/// <param name="win">ダイアログ本体</param>
		/// <param name="owner">呼び出し元、普通はnullでよい</param>
		/// <param name="each">個別位置オフセット値</param>
		internal static void SetDialogLoc(Window win, Window owner, System.Windows.Point each)
		{
			// Uses the stored location mode and the common offset.
			SetDialogLoc(win, owner, Stgs.DialogLoc, each, Stgs.LocCom);
		}

		///<summary>ダイアログ位置決め</summary>
		/// <param name="win">ダイアログ本体</param>
		/// <param name="loc">表示位置</param>
		/// <param name="each">個別位置オフセット値</param>
		/// <param name="comm">共通位置オフセット値</param>
		private static void SetDialogLoc(Window win, Window owner, EDlgLoc loc, System.Windows.Point each, System.Windows.Point comm)
		{
			// Converts WPF units to device pixels when DpiScaling is on, rounding to int.
			int P(double p) { return (int)Math.Round(DpiScaling ? DpiScl(p) : p); }
			NativeMethods.RECT rc, rc1;
			NativeMethods.RECT rcWork = MoniInfo.rcWork;
			rc = default;
			// PrevE reuses the per-dialog offset and PrevC the common one. A NaN X means no saved
			// position, so placement falls back to Circuit.
			bool repeat = loc == EDlgLoc.PrevE || loc == EDlgLoc.PrevC;
			if (repeat) {
				double left = loc == EDlgLoc.PrevE ? each.X : comm.X;
				if (double.IsNaN(left)) {
					loc = EDlgLoc.Circuit;
					repeat = false;
				} else {
					double top = loc == EDlgLoc.PrevE ? each.Y : comm.Y;
					// The saved position is converted to device pixels and pulled into the work
					// area, and no search is run.
					rc = Util.WinRealLoc.RealFromWin(left, top, win.Width, win.Height);
					Util.bAdjustLocation(ref rc, rcWork);
				}
			}

			// 再配置対象ウインドウリスト作り
			EDlgLoc loc1 = loc;
			// Collects the windows to avoid. These are the visible Mag, Rot and SvF of a
			// MainWindow owner, plus open message boxes with no Data or the same owner. The dialog
			// itself is never included.
			var ls = new List<Window>();
			void AddIf(Window win1)
			{
				if (win1 != null && win1 != win && win1.IsVisible) ls.Add(win1);
			}
			MainWindow main = owner as MainWindow;
			if (main != null) {
				AddIf(main.Mag);
				AddIf(main.Rot);
				AddIf(main.SvF);
			}
			foreach (MsgBoxB msb in MsgBoxB.OpenMsgBoxes) {
				if (msb.Data == null || msb.Data.Owner == owner) AddIf(msb);
			}

			rc1 = default;
			if (!repeat) {
				// A null owner means MainWin0. A borderless owner is measured from its WPF bounds
				// minus the border thickness.
				Window owr = owner ?? MainWin0;
				NativeMethods.RECT rcOw;
				if (owr.WindowStyle == WindowStyle.None) {
					rcOw = new NativeMethods.RECT {
						Left = P(owr.Left + owr.BorderThickness.Left), Top = P(owr.Top + owr.BorderThickness.Top),
						Width = P(owr.ActualWidth - owr.BorderThickness.Left - owr.BorderThickness.Right),
						Height = P(owr.ActualHeight - owr.BorderThickness.Top - owr.BorderThickness.Bottom) };
				} else {
					rcOw = Util.WinRealLoc.RealFromWin(owr);
				}
				rc = Util.WinRealLoc.RealFromWin(win);
				int wi = rc.Width, he = rc.Height;
				bool ok;
				// Tries one candidate, which counts only when bAdjustLocation returns false for
				// it. The candidate is then checked against each listed window, and if one sits
				// exactly in that slot, alternative spots are tried recursively. rc, rc1 and ok
				// are shared with the enclosing scope, so the last attempt is what remains in rc.
				bool IsOk(int left2, int top2, EDlgLoc loc2)
				{
					rc.Left = left2;
					rc.Top = top2;
					rc.Width = wi;
					rc.Height = he;
					ok = !Util.bAdjustLocation(ref rc, rcWork);
					if (!ok) return false;

					while (true) {
						foreach (var win1 in ls) {
							rc1 = Util.WinRealLoc.RealFromWin(win1);

							switch (loc2) {
							case EDlgLoc.Top:
								// A window occupying the same top slot forces a retry: first to
								// the right of that window, then to the left of the owner.
								if (left2 != rc1.Left || top2 + he != rc1.Bottom
									|| IsOk(rc1.Right, rcOw.Top - he, loc2) || IsOk(rcOw.Left - wi, rcOw.Top - he, loc2)) continue;
								ok = false;
								break;

							case EDlgLoc.Bottom:
								if (left2 != rc1.Left || top2 != rc1.Top
									|| IsOk(rc1.Right, rcOw.Bottom, loc2) || IsOk(rcOw.Left - wi, rcOw.Bottom, loc2)) continue;
								ok = false;
								break;

							case EDlgLoc.Left:
								if (left2 + wi != rc1.Right || top2 != rc1.Bottom - he
									|| IsOk(rc1.Right - wi, rc1.Top - he, loc2)) continue;
								ok = false;
								break;

							case EDlgLoc.Right:
								if (left2 != rc1.Left || top2 != rc1.Bottom - he
									|| IsOk(rc1.Left, rc1.Top - he, loc2)) continue;
								ok = false;
								break;

							case EDlgLoc.Center: case EDlgLoc.CenterW:
								if (left2 + wi / 2 != rc1.Left + rc1.Width / 2 || top2 + he / 2 != rc1.Top + rc1.Height / 2
								|| IsOk(rc1.Left + rc1.Width, rc1.Top, loc2) || IsOk(rc1.Left - wi, rc1.Top, loc2)) continue;
								ok = false;
								break;
							default:
								throw new Exception($"{nameof(SetDialogLoc)}(): loc2 {loc2}");
							}
							if (!ok) break;
						}
						// Only Circuit mode cycles a failing direction, going Bottom, Top, Right
						// and then Left, and stops after Left.
						if (ok || loc != EDlgLoc.Circuit || loc2 == EDlgLoc.Left) break;

						loc2 = (loc2 == EDlgLoc.Bottom) ? EDlgLoc.Top : ((loc2 == EDlgLoc.Top) ? EDlgLoc.Right : EDlgLoc.Left);
					}
					return ok;
				}
				switch (loc) {
				case EDlgLoc.Circuit:	// 下＞上＞右＞左
					// 四方ともだめなら下
					if (IsOk(rcOw.Left, rcOw.Bottom, EDlgLoc.Bottom) || IsOk(rcOw.Left, rcOw.Top - he, EDlgLoc.Top)) break;
					int rcow_bottom = rcOw.Bottom - he;
					if (IsOk(rcOw.Right, rcow_bottom, EDlgLoc.Right) || IsOk(rcOw.Left - rc.Width, rcow_bottom, EDlgLoc.Left)) break;
					loc1 = EDlgLoc.Bottom;
					goto case EDlgLoc.Bottom;
				case EDlgLoc.Top:
					IsOk(rcOw.Left, rcOw.Top - he, loc1);
					break;
				case EDlgLoc.Bottom:
					IsOk(rcOw.Left, rcOw.Bottom, loc1);
					break;
				case EDlgLoc.Left:
					IsOk(rcOw.Left - rc.Width, rcOw.Bottom - he, loc1);
					break;
				case EDlgLoc.Right:
					IsOk(rcOw.Right, rcOw.Bottom - he, loc1);
					break;
				case EDlgLoc.Center:
					IsOk(rcOw.Left + rcOw.Width / 2 - wi / 2, rcOw.Top + rcOw.Height / 2 - he / 2, loc1);
					break;
				case EDlgLoc.CenterW:
					// CenterW centres on the monitor work area instead of on the owner.
					IsOk(rcWork.Left + rcWork.Width / 2 - wi / 2,
						rcWork.Top + rcWork.Height / 2 - he / 2, loc1);
					break;
				default:
					throw new Exception($"{nameof(SetDialogLoc)}(): loc1 {loc1}");
				}
				rc.Width = wi;
				rc.Height = he;
				// When nothing fit and a colliding window was recorded, the dialog cascades by
				// ciWinOffset from that window and is pulled into the work area.
				if (!ok && rc1.Width != 0) {
					rc.Left = rc1.Left + ciWinOffset;
					rc.Top = rc1.Top + ciWinOffset;
					Util.bAdjustLocation(ref rc, rcWork);
				}
			}
			// rcをダイアログに適用
			(double lef, double tp, _, _) = Util.WinRealLoc.WinFromReal(rc);
			win.Left = lef;
			win.Top = tp;
		}
		#region 設定ファイル用フォルダを開く
		/// <summary>メニュー 設定ファイル用フォルダを開く</summary>
		private void MenuOpenStgsDirClick(object sender, RoutedEventArgs e)
		{
			// In MakeColor mode, messages are owned by the MakeColor window.
			Window owner = CArg.Cmd == ECmd.MakeColor ? MakeColor : this;
			if (!Directory.Exists(CMy.AppData)) {       // 無いのが普通
				MsgBoxB.MBox(owner, "設定ファイル用フォルダがありません（未作成です）。\r\n\r\n" + CMy.AppData);
				return;
			}
			string path = CMy.DataPath;
			// Non-binary settings carry an .xml extension, and a false return from
			// bOpenFolderSelect is reported.
			if (!CMy.DataBinary) path += ".xml";
			if (!Util.bOpenFolderSelect(path)) {
				MsgBoxB.MBox(owner, "設定ファイル用フォルダを開けません。\r\n\r\n" + path);
			}
		}
		#endregion 設定ファイル用フォルダを開く
		#region 左ドラッグコピー対応
		/// <summary>画像マウスダウン マウスアップで左ドラッグコピー対応</summary>
		private void WinImgMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// While a measure pick is active, the drag origin is cleared and the mouse is not
			// captured, so no drag copy can start.
			if (PickMeasure != EPickMeasure.Off) {  // 線分作成中は左ドラッグコピー対象側のトレースを外す
				MouseLeftDownPos = default;
				return;
			}
			// Capture ensures the button-up event arrives even when the pointer leaves the image.
			WinImg.CaptureMouse();
			MouseLeftDownPos = e.GetPosition(this);
		}
		/// <summary>画像マウスアップ 左ドラッグコピー対応</summary>
		private void WinImgMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			WinImg.ReleaseMouseCapture();
			MouseLeftDownPos = default;
		}
		/// <summary>左ドラッグコピー対応</summary>
		private void WinImgQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			DragEventArg = e;
		}
		#endregion 左ドラッグコピー対応
		#region ボタン配置
		private void MenuFixBtPosClick(object sender, RoutedEventArgs e)
		{
			// Shift does not toggle. It resets GrSpace to auto width and reruns WrPanelSizeChanged
			// at ContextIdle, after layout has caught up.
			if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) {
				GrSpace.Width = double.NaN;
				Action ac = () => { WrPanelSizeChanged(default, default); };
				Dispatcher.BeginInvoke(ac, DispatcherPriority.ContextIdle);
				return;
			}
			ref bool fbp = ref FixBtPos.Fixed;
			fbp = !fbp;
			SetFixPos(fbp);
		}

		/// <summary>配置固定を設定</summary>
		private void RestoreFixPos()
		{
			bool fbp = FixBtPos.Fixed;
			// Restores the saved widths, whereas SetFixPos captures the current actual widths when
			// fixing. Unfixed means the default minimum width, auto width and stretch.
			MinWidth = fbp ? FixBtPos.WinWidth : MinWidthDef;
			WrPanel.Width = fbp ? FixBtPos.WrapPanelWidth : double.NaN;
			WrPanel.HorizontalAlignment = fbp ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
			MenuFixPos.IsChecked = fbp;
		}

		/// <summary>配置固定を設定</summary>
		private void SetFixPos(bool fbp)
		{
			if (fbp) {
				FixBtPos.WinWidth = ActualWidth;
				FixBtPos.WrapPanelWidth = WrPanel.ActualWidth;
			}
			MinWidth = fbp ? ActualWidth : MinWidthDef;
			WrPanel.Width = fbp ? WrPanel.ActualWidth : double.NaN;
			WrPanel.HorizontalAlignment = fbp ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
			MenuFixPos.IsChecked = fbp;
		}

		/// <summary>メニュー項目のチェック状態をセット</summary>
		private void SetMenuConts()
		{
			var menui = MenuOpe.Items;
			// Conts and Uies are parallel arrays, and their menu items start at index 6 of
			// MenuOpe.
			for (int ii0 = 0; ii0 < Uies.Length; ii0++) {
				((MenuItem)menui[ii0 + 6]).IsChecked = Conts[ii0];
			}
		}

		/// <summary>メニュー項目の表示切り替え</summary>
		private void MenuContsClick(object sender, RoutedEventArgs e)
		{
			var mi = (MenuItem)sender;
			// The item's Tag holds its index into Conts and Uies.
			int ind = (int)mi.Tag;
			ref bool b = ref Conts[ind];
			b = !b;
			SetUieVisibility(Uies[ind]);
			mi.IsChecked = b;
			GrSpace.Width = double.NaN;
			Action ac = () => { WrPanelSizeChanged(default, default); };
			Dispatcher.BeginInvoke(ac, DispatcherPriority.ContextIdle);
		}

		/// <summary>メニュー全体表示</summary>
		private void MenuContsAllClick(object sender, RoutedEventArgs e)
		{
			// Cycles three states. A mixed state is saved to ContsNotAll and everything is shown;
			// all shown becomes all hidden; all hidden restores the saved mix. Example: [T,F] goes
			// to [T,T], then [F,F], then [T,F].
			bool anyShown = false, anyHidden = false;
			foreach (bool b in Conts) {
				if (b) anyShown = true; else anyHidden = true;
				if (anyShown & anyHidden) break;
			}
			if (anyShown & anyHidden) {
				for (int ii = 0; ii < Conts.Length; ii++) { ContsNotAll[ii] = Conts[ii]; Conts[ii] = true; }
			} else if (anyShown) {
				for (int ii = 0; ii < Conts.Length; ii++) { Conts[ii] = false; }
			} else {
				for (int ii = 0; ii < Conts.Length; ii++) { Conts[ii] = ContsNotAll[ii]; }
			}
			foreach (var uie in Uies) { SetUieVisibility(uie); }
			SetMenuConts();

			GrSpace.Width = double.NaN;
			Action ac = () => { WrPanelSizeChanged(default, default); };
			Dispatcher.BeginInvoke(ac, DispatcherPriority.ContextIdle);
		}

		/// <summary>別起動時、画像とその他情報、引き継ぎ</summary>
		private void InheritImgAndInfo(MainWindow from)
		{
			// Both the image and BmpLast are cloned, so each window owns its own copies.
			WinImg.Source = from.WinImg.Source.Clone();
			BmpLast = (Bitmap)from.BmpLast.Clone();
			RectBmp = from.RectBmp;
			RectBmpPos = from.RectBmpPos;
			TgtDate = from.TgtDate;
			TgtHWnd = from.TgtHWnd;
			TgtProcName = from.TgtProcName;
			TgtProcId = from.TgtProcId;
			TgtInfo = from.TgtInfo;
			string? fromText = default;
			// The source window's name and number are prefixed only when it is not the first
			// instance.
			if (!from.First) fromText = $"{CMy.Name}{from.Number} より";
			DateTime now = DateTime.Now;
			string st = $"{fromText}画像引き継ぎ {StatusDateText(now, TgtDate)} {RectBmpText()}";
			WriteStatus(now, st, false, true);
		}

		/// <summary>取り込み画像の大きさステータス表示用の文字列</summary>
		internal string RectBmpText()
		{
			// With RectBmpPos the full rectangle text is shown, otherwise only "WxH".
			return RectBmpPos ? $"{RectBmp}" : $"{RectBmp.Width}x{RectBmp.Height}";
		}

		/// <summary>情報スクリプト表示メニュー</summary>
		private void MenuCurInfoClick(object sender, RoutedEventArgs e)
		{
			// Shift selects the alternate info display.
			ShowImgInfo(Keyboard.Modifiers == ModifierKeys.Shift);
		}
		#endregion 配置
	}
}
