/*
 * Handles the status-bar image summary, the fit-to-window zoom command, the save, splash and
 * settings-file menus, and the drawing of measurement lines and integration polylines. Measurement
 * state is static: Stgs, LsMeasInteg and IntegLineIndex are shared by PcDirect and the main
 * windows in LsMain, and each window draws its own copy of that state. Static methods such as
 * SetLine, AddPolylinePoint and MeasIntegBack update PcDirect first and then each main window that
 * shows an image, mapping coordinates through PosWinImg. LsMeasInteg[i] pairs index for index with
 * each window's LsIntegLine[i] polyline, so points are added and removed in all of them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Media;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Linq;
using System.Windows.Markup;
using System.Numerics;
using static Library.NativeMethods;
using static Library.Util;
using static Library.MsgBoxB;
using static WinImage.Magnify;
using static WinImage.CMy;
using Library;
using System.Windows.Media.Converters;
using System.ComponentModel.Design;

namespace WinImage
{
    public partial class MainWindow : Window
    {
        #region メソッド

        #region ステータスバー
        /// <summary>
        /// Builds one line from the capture time, the target handle in hex (left out when it is
        /// zero), the process name, the bitmap rectangle, the scale and the rotation. When winDbg
        /// is set the line goes to debug output; otherwise it goes to the status bar.
        /// </summary>
        void ShowImgInfo(bool winDbg)
        {
            // G4 keeps four significant digits, so 1.23456 becomes "1.235".
            static string V(double v) => v.ToString("G4");

            if (!ReadyWinImg) { System.Media.SystemSounds.Beep.Play(); return; }  // Assert

            var tgtD = TgtHWnd == IntPtr.Zero ? null : $" 0x{TgtHWnd.ToInt64():X}";
            double sclX = SctWinImg.ScaleX, sclY = SctWinImg.ScaleY;
            // When the two scales differ, both are shown, for example "1.5,2"; otherwise a single
            // value is shown.
            var scl = sclX != sclY ? V(sclX) + "," + V(sclY) : V(sclX) ?? "";

            var s = $"{StatusDateText(DateTime.Now, TgtDate)}{tgtD} {TgtProcName} {RectBmpText()} 拡大 {scl} 回転 {V(RtWinImg.Angle)}";
            if (winDbg) WriteDbg(s, true); else WriteStatus(s, false, true);
        }
        #endregion

        #region メニュー

        #region 編集
        void MenuMagFitClick(object sender, RoutedEventArgs e) => MagFit(this, true);

        /// <summary>
        /// Fits the image to the scroll viewer along the fixed axis (XyIndex), or along the tighter
        /// axis for XY or KeepRatio. Running the same fit twice undoes it: FitPrev holds the zoom
        /// from before the fit, and a second identical fit restores that zoom. The status bar gets
        /// the action label and the resulting scale.
        /// </summary>
        internal void MagFit(Window owner, bool log)
        {
            // Both values are captured before SetMagValue(1) resets the zoom, so mem is the zoom
            // from before the fit and is what FitPrev stores for the undo.
            int idxFixed = StgsMag.XyIndex; double mem = MagMagnify;
            // SetMagV replaces this label with the revert text when a fit undoes the previous one.
            string fit = "フィット";    // loop 内から読んでいる
            double scl;

            double d;
            var ratioEna = StgsMag.KeepRatio;   // 比保存にして方向を変えた時は比で
            // The zoom is reset to 1 before any viewer size is read; mem still holds the earlier
            // value for the undo test inside SetMagV.
            SetMagValue(1);

            // Checks scl, applies the undo rule, and applies scl while scroll bars are disabled.
            // It then syncs the scale range and the magnifier controls and lays the viewer out
            // again, so callers can read ScrollableWidth and ScrollableHeight for the new size. It
            // returns false after a message when scl is NaN or infinite, for example when a source
            // size is zero in the divisions below.
            bool SetMagV()
            {
                if (double.IsNaN(scl) || Double.IsInfinity(scl))
                { MBox(owner, "倍率が小さ過ぎるか、または、倍率の比が極端であるためフィットできません。"); StgsMag.FitPrev = Double.NaN; return false; }

                // The comparison is exact. Example: current zoom 0.5, FitPrev 2 and a computed fit
                // of 0.5 give scl 2 and clear FitPrev. Any other result stores mem in FitPrev for
                // a later undo.
                if (scl == mem && !Double.IsNaN(StgsMag.FitPrev))
                { scl = StgsMag.FitPrev; fit = "フィット前に戻す"; StgsMag.FitPrev = Double.NaN; }
                else
                { StgsMag.FitPrev = mem; }

                // 不要なスクロールバー表示がされて画像が自動縮小されないように。後で戻している
                SViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                SViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                SViewer.InvalidateScrollInfo();
                SViewer.UpdateLayout();

                SetMagValue(scl);
                SViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                SViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                // With ValueScale and Extend, the scale range follows scl directly. Otherwise the
                // range index is only raised, never lowered: scl above 1 selects 2, above 0.1
                // selects 1, and anything else selects 0. For example, 0.5 gives 1, which replaces
                // 0 but leaves 2 as it is.
                if (StgsMag.ValueScale && StgsMag.Extend) { SetMagValueScale(scl); }
                else
                {
                    int i = scl > 1 ? 2 : scl > 0.1 ? 1 : 0;
                    if (i > StgsMag.ScaleIndex)
                    { StgsMag.ScaleIndex = i; if (Mag != null) Mag.CmbScale.SelectedIndex = i; }
                }
                // Mag is null when the magnifier window is not open; when it is open, its slider
                // and text box get the same value.
                Mag?.SetMagValue(ESetValue.Slider | ESetValue.TextBox, scl);

                // This second layout pass lets the loops below test the scrollable extent at the
                // new zoom.
                SViewer.InvalidateScrollInfo();
                SViewer.UpdateLayout();
                return true;
            }

            switch (ratioEna ? 0 : idxFixed)
            {
                // Applying a zoom can add or remove scroll bars, which changes the viewport. The
                // fit is therefore recomputed up to three times and stops early when SetMagV took
                // the undo path or no vertical scrolling is left.
                case (int)EXy.Y:
                {
                    var (_, srcHi) = ViewSizeWinImgDpiUnS(RtPath.Value);
                    int j = 0;  // 倍率 200 など尋常でないのに回すと倍率が大きくなるを繰り返すらしきことが
                    while (true)
                    {
                        // Example: a viewport height of 600 and a source height of 1200 give 0.5,
                        // which becomes 0.4995 after the shrink below.
                        scl = Math.Min(SViewer.ViewportHeight / srcHi, 10);
                        scl *= 0.999; // 1.0 フィットしきらないことがある
                        if (!SetMagV()) return;
                        if (++j == 3 || Double.IsNaN(StgsMag.FitPrev) || SViewer.ScrollableHeight == 0) break;
                        // Clearing FitPrev makes the next SetMagV store mem again, so a retry that
                        // hits the same value is not taken as an undo.
                        StgsMag.FitPrev = Double.NaN;    //  リトライ帰着なし
                    }
                    // In DevEnv, a message reports that all three attempts were used.
                    if (CMy.DevEnv && j == 3) MBox(this, "Fit 3 回", "DEVENV");
                    break;
                }
                // Same as the Y case, using widths and ScrollableWidth.
                case (int)EXy.X:
                {
                    var (srcWd, _) = ViewSizeWinImgDpiUnS(RtPath.Value);
                    int j = 0;
                    while (true)
                    {
                        scl = Math.Min(SViewer.ViewportWidth / srcWd, 10);
                        scl *= 0.999; // 1.0 フィットしきらないことがある
                        if (!SetMagV()) return;
                        if (++j == 3 || Double.IsNaN(StgsMag.FitPrev) || SViewer.ScrollableWidth == 0) break;
                        StgsMag.FitPrev = Double.NaN;    //  リトライ帰着なし
                    }
                    if (CMy.DevEnv && j == 3) MBox(this, "Fit 3 回", "DEVENV");
                    break;
                }
                default:
                {
                    // 比、方向共に保持できるのは XY のみ
                    if (idxFixed == (int)(EXy.XY) && !ratioEna)
                    {
                        // Unequal axis scales are first made equal through ScaleX, so one common
                        // factor is measured.
                        if (SctWinImg.ScaleX != SctWinImg.ScaleY) { SetMagValue(SctWinImg.ScaleX); }
                    }

                    var (srcWd, srcHi) = ViewSizeWinImgDpiUnS(TgPath.Value);
                    // ズーム可能な最大値は 1,000%
                    var (sWd, sHi) = ( Math.Min(SViewer.ActualWidth / srcWd, 10)
                                     , (d = Math.Min(SViewer.ActualHeight / srcHi, 10)) );   // fit
                    // The smaller capped ratio marks the limiting side. Example: a viewer of
                    // 800x600 and a source of 400x600 give ratios 2 and 1, so the height limits
                    // and the vertical label is used.
                    var isW = sWd < d;
                    fit = isW ? "横フィット" : "縦フィット";
                    // Unlike sWd and d, this ratio is not capped at 10, and it is multiplied by
                    // MagMagnify.
                    scl = MagMagnify * (isW ? SViewer.ActualWidth / srcWd : SViewer.ActualHeight / srcHi);

                    scl *= 0.999; // 1.0 フィットしきらないことがある
                    if (!SetMagV()) { return; }
                    // A new fit (not an undo) that still leaves scrolling in either direction is
                    // reported as a failure. The zoom stays applied and no status text is written.
                    if (!Double.IsNaN(StgsMag.FitPrev) && (SViewer.ScrollableWidth != 0 || SViewer.ScrollableHeight != 0))
                    {
                        MBox(owner, "フィットに失敗しました。倍率が小さ過ぎるか、または、倍率の比が極端です。");
                        return;
                    }
                    break;
                }
            }

            // XY adds no direction suffix. The suffix comes from XyIndex even when KeepRatio chose
            // the tighter axis.
            var s1 = idxFixed switch { (int)EXy.X => "横方向",
                                       (int)EXy.Y => "縦方向",
                                       (int)EXy.XY => null,
                                       _ => "??方向",
            };
            // Example: a Y fit of 0.4995 gives the fit label, the vertical suffix and the value
            // formatted by FmtMag.
            var s2 = $"{fit}{s1} {scl.ToString(FmtMag(StgsMag))} 倍";
            WriteStatus(s2, false, log);
        }
        // フィットの有効/無効
        internal void SetControlMagFit(System.Windows.Controls.Control cont)
        {
            // Fit is disabled only when the fixed axis is not XY, the angle is neither 0 nor 360,
            // and KeepRatio is off. DevEnv with FitEnable set skips this check. Example: Y axis,
            // 90 degrees and ratio off give a disabled control with the csMagFitTipDis tooltip.
            bool fitEnable = true;
            if (!CMy.DevEnv || !StgsMag.FitEnable)
            {
                if (StgsMag.XyIndex != (int)EXy.XY)
                {
                    var deg = RtWinImg.Angle;
                    if (deg != 0 && deg != 360 && !StgsMag.KeepRatio)
                    { fitEnable = false; }   
                }
            }
            cont.IsEnabled = fitEnable;
            cont.ToolTip = fitEnable ? null : csMagFitTipDis;
        }
        #endregion

        #region 保存
        void SpSaveMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The path is resolved once, when the menu opens, and kept in the menu's Tag.
            // MenuSaveClick uses that path rather than computing it again.
            GetSavePath(out var path, out var dir, out _);
            bool exist = File.Exists(path);
            SpSave.ContextMenu.Tag = path;
            MenuSaveShell.IsEnabled = exist;
            // Items for a missing file or folder are disabled, and their tooltips show the missing
            // path.
            MenuSaveShell.ToolTip = exist ? path : $"ファイルがありません。\r\n{path}";
            MenuSavePath.ToolTip = path;

            exist = Directory.Exists(dir);
            MenuSaveOpen.IsEnabled = exist;
            MenuSaveOpen.ToolTip = exist ? dir : $"フォルダがありません。\r\n{dir}";
        }
        void MenuSaveClick(object sender, RoutedEventArgs e)
        {
            var path = (string)SpSave.ContextMenu.Tag;

            if (sender == MenuSaveShell)
            {
                // The shell menu is anchored to this window's native handle.
                var h = new WindowInteropHelper(this).Handle;
                if (!Util.ShowShellMenu(path, h)) WriteStatus($"シェル・メニュー表示失敗。{path}", true, true);
            }
            else if (sender == MenuSavePath)
            {
                ClipboardSetText(path, "パスのコピー失敗", this, false);
            }
            else if (sender == MenuSaveOpen)
            {
                // bOpenFolderSelect is given the file path, not the folder.
                if (!bOpenFolderSelect(path)) WriteStatus($"フォルダを開けません。{path}", true, true);
            }
        }
        #endregion

        #region その他
        void MenuSplashClick(Object sender, RoutedEventArgs e)
        {
            // Keeps Splash and the check mark of each main window's menu item in step.
            void Update(bool sp)
            { 
                Splash = sp;
                foreach (var item in LsMain) { item.MenuSplash.IsChecked = sp; }
            }

            // In MakeColor command mode, message boxes are owned by the MakeColor window.
            Window owner = CArg.Cmd != ECmd.MakeColor ? this : (Window)MakeColor;

            string txtA = null;
            // The setting is read again because another process may have changed it. A read error
            // is shown, but the returned value is still used.
            var sp = App.ReadSplashConfig(out var err); if (err != null) MBox(owner, err);
            if (sp != Splash) { Update(sp); txtA = "（注意）他のプロセスによりスプラッシュ・スクリーン設定が変更されました。"
                                                 + $"現在は「{(sp ? "表示" : "非表示")}」です。\r\n\r\n"; }

            // s names the target state, which is the opposite of sp.
            var s = $"{(sp ? "「非表示」" : "「表示」")}";
            var txt = txtA + $"スプラッシュ・スクリーンを{s}に切り替えます。";
            if (!CMy.Administrator) txt += "\r\n\r\nこの切り替えには管理者権限が必要です。\r\n［OK］を押すと管理者権限で設定プロセスの起動を試みます。"
                                         + "\r\n「ユーザアカウント制御…」が表示された場合は［はい］(許可) を選びます。";
            // Cancel leaves the setting and the check marks unchanged.
            if (MBox(owner, txt, MBBtns.OKCancel) != MBResult.OK) return;

            if (CMy.Administrator)
                App.SwitchSplashScreen(sp, out err);    // Admin 直の場合 
            else
                StartAs(ERestartOpt.Admin, sp ? "SplashScreenOFF" : "SplashScreenON", false, out err);

            if (err != null)
            { SystemSounds.Asterisk.Play(); txt = $"スプラッシュ・スクリーンの{s}切り替えに失敗しまた。\r\n\r\n" + err;
              MBox(owner, txt, MBImage.Error); return; }
        
            // The check marks flip only after the switch reports no error.
            Update(!sp);
            WriteStatus($"スプラッシュ・スクリーンを{s}に切り替え", false, true);
        }
        #endregion

        #region 保存
        internal void SetBtSaveTip()
        {
            // GetSavePath writes the current base name straight into StgsSave.NameBase, and the
            // tooltip shows it.
            GetSavePath(out _, out _, out StgsSave.NameBase);
            RunNameBase.Text = StgsSave.NameBase;

            SaveFile.GetRunAddText(this, out var h, out var t);
            RunAddH.Text = h; RunAddT.Text = t;

            RunExt.Text = $".{StgsSave.Encode}";
            // The Runs are added to the TextBlock and attached as the tooltip only on the first
            // call, while ToolTip is null. Later calls only change the Run texts above.
            if (BtSave.ToolTip == null)
            { 
                RunUsg.Text = "画像をファイルに保存\r\nShift+ 前回内容で保存\r\n";
                TblkSaveTip.Inlines.AddRange(new[] { RunUsg, RunAddH, RunNameBase, RunAddT, RunExt });
                BtSave.ToolTip = TblkSaveTip;
            }
        }
        #endregion

        void MenuShellClick(object sender, RoutedEventArgs e)
        {
            // Opens the shell context menu for the settings file, owned by the MakeColor window in
            // that mode. A missing file gets a message instead.
            string path = CMy.DataPathWithExt;
            Window owner = CArg.Cmd != ECmd.MakeColor ? this : (Window)MakeColor;
            if (!File.Exists(path)) { MBox(owner, $"設定ファイルがありません（未作成です）。\r\n\r\n{path}"); return; }

            var h = new WindowInteropHelper(owner).Handle;
            if (!Util.ShowShellMenu(path, h)) WriteStatus("シェル・メニュー表示失敗。" + path, true, true);
            return;
        }
        #endregion

        #region UI, 測長
        // PickColorDirect からも, 画像から読んだ測長値セットもこれと SetLineImg() のみ
        internal static void SetLine(double x1, double y1, double x2, double y2, EMeasMarkPos mark)
        {
            // Draws in PcDirect with the coordinates as given, then in each main window showing an
            // image through SetLineImg, which maps them into that window's image. PcDirect is read
            // without a null check.
            SetLine(PcDirect.LnWin, PcDirect.ElWin, x1, y1, x2, y2, mark);

            foreach (var w in LsMain) 
            { if (w.WinImg.Source != null) w.SetLineImg(x1, y1, x2, y2, mark); }
        }
        void SetLineImg(double x1, double y1, double x2, double y2, EMeasMarkPos mark)
        {
            // Maps bitmap-relative coordinates into this window's displayed image before drawing.
            PosWinImg(ref x1, ref y1, ref x2, ref y2);

            SetLine(LnWin, ElWin, x1, y1, x2, y2, mark);
        }
        void PosWinImg(ref double x1, ref double y1, ref double x2, ref double y2)
        {
            // Offsets are first made relative to RectBmp, then scaled by displayed size over
            // bitmap size according to Stretch. Example with Fill: RectBmp 100x50 at (10,20) shown
            // at 200x100 maps (60,45) to (50,25) and then to (100,50). With None, only the offset
            // is applied.
            x1 -= RectBmp.Left; y1 -= RectBmp.Top; x2 -= RectBmp.Left; y2 -= RectBmp.Top;
            var bmp = (BitmapSource)WinImg.Source;
            var (wdWin, hiWin) = (DpiScl(WinImg.ActualWidth), DpiScl(WinImg.ActualHeight));
            var (wdPx, hiPx) = ((double)RectBmp.Width, (double)RectBmp.Height);
            switch (WinImg.Stretch) {
                case Stretch.Fill:
                    var (sclWd, sclHi) = (wdWin / wdPx, hiWin / hiPx);
                    x1 *= sclWd; y1 *= sclHi; x2 *= sclWd; y2 *= sclHi;
                    return;
                case Stretch.Uniform:
                case Stretch.UniformToFill:
                    // アスペクト比を保ったまま拡大すると縦横どちらかが先に限界になるので、その方向の比を使う
                    (sclWd, sclHi) = (wdWin / wdPx, hiWin / hiPx);
                    // With Uniform, the side that reaches its limit first sets one common factor.
                    // For example, a 200x100 bitmap shown in 300x300 gives factors 1.5 and 3, and
                    // 1.5 is used; UniformToFill fills both sides and uses 3.
                    var rsl = WinImg.Stretch == Stretch.Uniform ? Math.Min(sclWd, sclHi) : Math.Max(sclWd, sclHi);
                    x1 *= rsl; y1 *= rsl; x2 *= rsl; y2 *= rsl;
                    return;
            default: throw new Exception("OnPickMeasure()");
                case Stretch.None: return;
            }
        }
        // 記録値を反映。Direct, 通常が同一計算だから 1 箇所に
        internal static void SetLine(Line ln, Ellipse el, double x1, double y1, double x2, double y2, EMeasMarkPos mark)
        {
            // With DPI scaling, inputs are converted back with DpiUnS before they are set on the
            // Line; stored mark points get the same conversion. The mark ellipse depends on mark:
            // None hides it and Stay leaves it as it is. X1y1 and X2y2 centre it on an end, while
            // Last1, Last2 and Origin centre it on points stored in Stgs. Values not listed return
            // without touching it.
            if (DpiScaling) { x1 = DpiUnS(x1); y1 = DpiUnS(y1); x2 = DpiUnS(x2); y2 = DpiUnS(y2); }
            ln.X1 = x1; ln.Y1 = y1; ln.X2 = x2; ln.Y2 = y2;
            // 解消できない Opacity 0.9999 だと二重に見えたりもするので、Collapsed/Visible
            switch (mark)
            {
                default: return;
                case EMeasMarkPos.None: el.Visibility = Visibility.Collapsed; return;
                case EMeasMarkPos.X2y2: (x1, y1) = (x2, y2); break;
                case EMeasMarkPos.Last1: x1 = DpiScaling ? DpiUnS(Stgs.MeasLastX1) : Stgs.MeasLastX1;
                                         y1 = DpiScaling ? DpiUnS(Stgs.MeasLastY1) : Stgs.MeasLastY1; break;
                case EMeasMarkPos.Last2: x1 = DpiScaling ? DpiUnS(Stgs.MeasLastX2) : Stgs.MeasLastX2;
                                         y1 = DpiScaling ? DpiUnS(Stgs.MeasLastY2) : Stgs.MeasLastY2; break;
                case EMeasMarkPos.Origin: x1 = DpiScaling ? DpiUnS(Stgs.MeasOrgX) : Stgs.MeasOrgX;
                                          y1 = DpiScaling ? DpiUnS(Stgs.MeasOrgY) : Stgs.MeasOrgY; break;
                case EMeasMarkPos.Stay: return;
                case EMeasMarkPos.X1y1: break;
            }
            // Centring subtracts half the width from both coordinates. Example: width 10 at
            // (50,30) gives the margin (45,25). ElWinPos is a single static Thickness shared by
            // these calls.
            var arm = el.Width / 2; ElWinPos.Left = x1 - arm; ElWinPos.Top = y1 - arm;
            el.Margin = ElWinPos;
            el.Visibility = Visibility.Visible;
        }
        // 記録値を反映。PickColorDirect と共通
        internal static void SetMeasLine()
        {
            // Applies the current colour, thickness and mark size to PcDirect's line first, then
            // to each main window's line.
            SetMeasLine(PcDirect.LnWin, PcDirect.ElWin);
            foreach (var w in LsMain) { SetMeasLine(w.LnWin, w.ElWin); }
        }
        // PickColorDirect と、メインウィンドウ各画像で共通
        internal static void SetMeasLine(Line ln, Ellipse el)
        {
            int rgb = Stgs.MeasLineColor;
            // Alpha が 0 なら不透明にする
            if ((rgb & 0xFF000000) == 0) { rgb |= unchecked((int)0xFF000000); }
            ln.Stroke = new SolidColorBrush(FromArgb(rgb));

            var owner = GetWindow(ln);
            double sclX = 1, sclY = 1;
            if (owner is MainWindow mw) 
            {
                sclX = mw.SctWinImg.ScaleX; sclY = mw.SctWinImg.ScaleY;
                // A zero scale is treated as 1 so the divisions stay finite.
                if (sclX == 0) { sclX = 1; } if (sclY == 0) { sclY = 1; }
            }
            // Thickness is divided by the smaller image scale so the line keeps its on-screen
            // width under SctWinImg. Example: thickness 2 with scales 4 and 2 gives 1. Owners
            // other than MainWindow keep scale 1.
            ln.StrokeThickness = Stgs.MeasLineThickness / (sclX > sclY ? sclY : sclX);

            // 普通に Margin すると中央が矢じりの中央より少し右下にずれた感じ
            var wd = el.Width; var hi = el.Height;
            // Mark size is divided per axis, so size 12 at scales 2 and 3 gives a 6x4 ellipse.
            var wd2 = Stgs.MeasLineMarkSize / sclX;
            var hi2 = Stgs.MeasLineMarkSize / sclY;
            (el.Width, el.Height) = (wd2, hi2);

            // A NaN width means the ellipse has not been sized yet, so there is no old centre to
            // keep.
            if (Double.IsNaN(wd)) return; // 初回リセット時
            // Shifting by half the size change keeps the centre in place. Example: width going
            // from 10 to 6 moves Left by 2.
            ElWinPos.Left += (wd - wd2) / 2; ElWinPos.Top += (hi - hi2) / 2; 
            try { el.Margin = ElWinPos; }
            catch { } // LineX と MarkX がずれることがあったによる保険
        }
        #endregion

        #region UI, 積算
        // 線が引かれていないなら引かない
        internal static void NewIntegLine()
        {
            // Returns without change while the current segment has no points, so empty segments do
            // not pile up. Otherwise a new segment is appended, and PcDirect and each main window
            // showing an image get a polyline at the new index.
            if (IntegLineIndex >= 0 && LsMeasInteg[IntegLineIndex].Count == 0) return;

            IntegLineIndex++;
            LsMeasInteg.Add(new List<CMeasInteg>()); 
            if (PcDirect != null) NewIntegLine(PcDirect, IntegLineIndex);
            foreach (var mw in LsMain)
            { if (mw.WinImg.Source != null) NewIntegLine(mw, IntegLineIndex); }
        }
        // SetMeasLine() と異なって、PickColorDirect なら直接の測長結果でなく積算ごとなので、他のインスタンスも
        static Polyline NewIntegLine(Window win, int index)
        {
            // Returns the window's polyline at index, creating one and adding it to the grid and
            // to LsIntegLine when the list is too short. Existing polylines are reused and only
            // made visible again. PcDirect.LsIntegLine is read for the brush in every case, so all
            // segments share the first polyline's brush when one exists.
            bool isPcd = (win == PcDirect);
            var mw = isPcd ? null : (MainWindow)win;
            var lsp = PcDirect.LsIntegLine;
            int rgb = Stgs.MeasIntegColor;
            // Alpha が 0 なら不透明にする
            if ((rgb & 0xFF000000) == 0) { rgb |= unchecked((int)0xFF000000); }
            var brush = lsp.Count > 0 ? lsp[0].Stroke : new SolidColorBrush(FromArgb(rgb));

            if (!isPcd) lsp = mw.LsIntegLine;
            Polyline pl;
            if (index < lsp.Count) pl = lsp[index];
            else 
            {
                // Main-window polylines take TgPath as their render transform so they follow the
                // image; PcDirect uses identity.
                var trans = isPcd ? Transform.Identity : mw.TgPath;
                // 普通に描くと 3 は 2 と同じ太さになることがある
                double th = Stgs.MeasIntegThickness;
                // Thickness is divided by ScaleX to keep the on-screen width. Example: thickness 3
                // at scale 2 gives 1.5, and a zero scale gives 0.
                if (mw != null) { var r = mw.SctWinImg.ScaleX; th = r == 0 ? 0 : Stgs.MeasIntegThickness / r; } 
                pl = new Polyline() { StrokeThickness = th, Stroke = brush,
                                      StrokeLineJoin = PenLineJoin.Round, RenderTransform = trans };
                (isPcd ? PcDirect.GridWin : mw.GridWinImg).Children.Add(pl);
                (isPcd ? PcDirect.LsIntegLine : mw.LsIntegLine).Add(pl);
            }

            pl.Visibility = Visibility.Visible;
            return pl;

        }
        // MouseButton.Left の場合について
        // リストで保持するのは,、直接測長では画像座標ただし積算区間が座標の右側でかつ境界線状。画像なら独立測定のサイズのウィンドウ座標
        // ポリラインに使用するのは、直接測長では画面左上からのピクセル座標、画像なら独立測定のサイズのウィンドウ座標
        // PickColorDirect でももともと倍率も回転もなくスケールだけだが DpiScaling はスケーリングされていてよいので、他と合わせて
        internal static void AddPolylinePoint(Point point)
        {
            double x = point.X, y = point.Y;
            // The first point of a new integration creates the first segment, so IntegLineIndex is
            // at least 0 below.
            if (IntegLineIndex == -1) { NewIntegLine(); }  // 新規の積算

            // The raw point is stored, and PcDirect gets it after DpiUnS only. Each main window
            // showing an image gets it after PosWinImg, which relies on NewIntegLine having
            // created a polyline at IntegLineIndex there.
            LsMeasInteg[IntegLineIndex].Add(new CMeasInteg { X = x, Y = y });
            PcDirect.LsIntegLine[IntegLineIndex].Points.Add(new Point(DpiUnS(x), DpiUnS(y)));
            double x1 = 0, y1 = 0;
            foreach (var w in LsMain)
            { 
                if (w.WinImg.Source != null) 
                {
                    (x, y) = (point.X, point.Y);
                    // PosWinImg takes two points; x1 and y1 are a throwaway second pair.
                    w.PosWinImg(ref x, ref y, ref x1, ref y1);
                    w.LsIntegLine[IntegLineIndex].Points.Add(new Point(DpiUnS(x), DpiUnS(y)));
                }
            }
            // MeasIntegBackable counts how many steps MeasIntegBack may undo with known
            // coefficients.
            Stgs.MeasIntegBackable++;
            Stgs.MeasIntegDate = DateTime.Now;
            foreach (var w in LsMain) w.OnPropertyChanged("MenuIntegResumeEnable");
        }
        // PickColorDirect と MainWindow 各画像で共通
        internal static void SetVisIntegLine(List<Polyline> lsp, Visibility vis)
        {
            for (int i = 0; i < lsp.Count; i++) { lsp[i].Visibility = vis; }
            // After hiding, pending UI work is processed before returning.
            if (vis != Visibility.Visible) { Util.DoEvents(); }
        }
        // PickColorDirect と MainWindow 各画像で共通
        internal static int MeasIntegPoints()
        {
            // Example: segments with 3 and 2 points give 5.
            int pts = 0;
            for (int i = 0; i < LsMeasInteg.Count; i++) { pts += LsMeasInteg[i].Count; }
            return pts;
        }
        internal static void MeasIntegBack()
        { 
            // Undoes the last integration step. A multi-point segment loses its last point, and
            // that piece's lengths are subtracted from the running sums. A single-point segment is
            // removed entirely. The measurement line and mark are then redrawn from the remaining
            // points, and the status and MeasCount are updated.
            var owner = Stgs.PickMeasure.HasFlag(EPickMeasure.Direct) ? (Window)PcDirect : MainWinPm;

            // When no counted undo steps remain but points exist, only the No answer continues. In
            // that case the undo count is reset to the total number of points, assuming the
            // current coefficients.
            if (Stgs.MeasIntegBackable == 0)
            { if (MeasIntegPoints() == 0) { MBox(owner, "まだ積算を開始していないか、これ以上戻せません。"); return; }

                var txt = "これ以前の換算係数が分かりません。単位や換算係数を変更した可能性があります。戻すのを止めますか？" 
                        + "\n\n［いいえ］の場合、現在と同じ換算係数とみなして戻します。";
                if (MBox(owner, txt, MBBtns.YesNo, MBDBtn.Bt1) != MBResult.No) return;

                Stgs.MeasIntegBackable = MeasIntegPoints();
            }
            var ind = IntegLineIndex == -1 ? null : LsMeasInteg[IntegLineIndex];
            var cnt = ind == null ? 0 : ind.Count;
            // The current segment must hold at least one point at this stage.
            if (cnt == 0) throw new Exception("lsPl.Count 0");

            double pix = 0, user = 0;
            CMeasInteg cmi;
            string txt2 = null;
            if (cnt == 1)
            {
                // どちらか一方だけ減らすというのは出来ないようにしている
                cmi = ind[0];
                // The segment and every matching polyline's points are removed together, keeping
                // the indexes aligned.
                LsMeasInteg.RemoveAt(IntegLineIndex);
                PcDirect.LsIntegLine[IntegLineIndex].Points.Clear();
                foreach (var w in LsMain) { if (w.WinImg.Source != null) w.LsIntegLine[IntegLineIndex].Points.Clear(); }
                IntegLineIndex--;
                // Removing the only segment resets integration fully, and the status then uses the
                // start message.
                if (IntegLineIndex == -1) { ResetMeasInteg(false); txt2 = "積算開始前に戻りました。"; }
                else
                { 
                    ind = LsMeasInteg[IntegLineIndex]; cnt = ind.Count;
                    // When the previous segment is empty, cmi stays as the removed point.
                    if (cnt != 0) { cmi = ind[cnt - 1]; }
                }
            }
            else
            {
                if (MeasTrace) { MeasTrace = false; MainWinPm.WriteStatus(MeasTraceText(false), false, true); }

                int i = ind.Count - 1;
                cmi = ind[i - 1];
                var cur = ind[i];
                // Example: points (0,0) and (30,40), unchanged by DpiScl, give pix 50.
                // Coefficients of 0.1 on both axes then give user 5.
                var (w, h) = (DpiScl(cur.X - cmi.X), DpiScl(cur.Y - cmi.Y));
                pix = Math.Sqrt(w * w + h * h);
                Stgs.MeasIntegSumPix -= pix;
                (w, h) = (w * Stgs.MeasCoefXA, h * Stgs.MeasCoefYA);
                user = Math.Sqrt(w * w + h * h);
                Stgs.MeasIntegSumUser -= user;
                LsMeasInteg[IntegLineIndex].RemoveAt(i);
                PcDirect.LsIntegLine[IntegLineIndex].Points.RemoveAt(i);
                foreach (var _w in LsMain) 
                { if (_w.WinImg.Source != null) _w.LsIntegLine[IntegLineIndex].Points.RemoveAt(i); }
            }
            cnt = ind.Count;
            // After removal, the marker is the removed point when the segment is empty, the only
            // point when one remains, and otherwise the second-last point. The line therefore runs
            // from the second-last point to the new last point, or to the origin in origin mode.
            var marker = cnt == 0 ? cmi : ind[cnt == 1 ? 0 : cnt - 2];

            // The stored end is truncated to int.
            Stgs.MeasLastX2 = (int)cmi.X; Stgs.MeasLastY2 = (int)cmi.Y;
            var org = Stgs.MeasOrigin;
            SetLine(marker.X, marker.Y, org ? Stgs.MeasOrgX : cmi.X, org ? Stgs.MeasOrgY : cmi.Y, EMeasMarkPos.X2y2);

            // Status details are written only while segments remain. In the single-point branch,
            // pix and user stay 0.
            if (IntegLineIndex != -1)
            {
                Stgs.MeasIntegBackable--; Stgs.MeasIntegDate = DateTime.Now;
                var dsp = Stgs.Measure.HasFlag(EMeasure.Pixel);
                var txt = VInteg(user) + (dsp ? $" ({VInteg(pix)})" : null);
                txt2 = $"積算戻し {txt}、結果 {IntegSumText()}、{Stgs.MeasCoefUnit(true, true)}、{MeasIntegInfoS()}";
            }

            MainWinPm.WriteStatus(txt2, false, true);
            UpdateCursor();

            Stgs.MeasCount--;
        }
        #endregion

        #region 積算座標 json 2023.06-

        internal static string MeasIntegInfoS()
        {
            // Example: segments with 2, 4 and 5 points give "積算線 3, 点 5(計 11)". One segment leaves
            // out the total, and none gives only "積算線 0".
            var wk = LsMeasInteg.Count;
            var txt = $"積算線 {wk}";
            if (wk > 0)
            { 
                wk = LsMeasInteg[LsMeasInteg.Count - 1].Count;
                txt += $", 点 {wk}";
                if (LsMeasInteg.Count > 1) txt += $"(計 {MeasIntegPoints()})";
            }
            return txt;
        }
        // SaveMeasInteg の点記録ありを示す（始点の記録を含む）
        internal static bool MeasExistPoint()
        {
            // True with more than one segment, or with one segment holding its start point plus at
            // least one more.
            int n = LsMeasInteg.Count;
            return n > 1 || (n == 1 && LsMeasInteg[0].Count > 1);
        }
        // 記録時と現在の DPI が異なれば記録座標を換算してから積算リストに読み込む
        internal static void MeasDpiScaling()
        {
            // When the stored DpiScale differs from the current DpiScaleV, the origin, the last
            // points and every saved integration point pass through ScaleInt or ScaleMeasInteg
            // with the ratio (for example 1.5 / 1.0 = 1.5). The stored arrays are changed in
            // place, then copied as new lists appended to LsMeasInteg.
            var mii = Stgs.MeasIntegValue;
            if (Stgs.DpiScale != DpiScaleV)
            {
                var multi = new ScaleFactor { multi = Stgs.DpiScale / DpiScaleV };
                ScaleInt(ref Stgs.MeasOrgX, ref multi); ScaleInt(ref Stgs.MeasOrgY, ref multi);
                ScaleInt(ref Stgs.MeasLastX1, ref multi); ScaleInt(ref Stgs.MeasLastY1, ref multi);
                ScaleInt(ref Stgs.MeasLastX2, ref multi); ScaleInt(ref Stgs.MeasLastY2, ref multi);
                if (mii != null)
                { 
                    for (int i = 0; i < mii.Length; i++)
                    {
                        var mi = mii[i];
                        for (int j = 0; j < mi.Length; j++) ScaleMeasInteg(ref mi[j], ref multi);
                    }
                }
            }

            if (mii != null)
            { 
                for (int i = 0; i < mii.Length; i++)
                {
                    LsMeasInteg.Add(new List<CMeasInteg>(mii[i]));
                }
            }
        }
        internal static void ReproduceLineAndInteg(Window win, bool onlyLast)
        {
            bool isPcd = (win == PcDirect);
            var mw = isPcd ? null : (MainWindow)win;

            // Queued layout work runs first; PcDirect is checked after the pump.
            Util.DoEvents(DispatcherPriority.Background);
            if (isPcd && PcDirect == null) return;

            var ln = isPcd ? PcDirect.LnWin : mw.LnWin;
            // The line needs two measured points and the mark needs one, so MeasCount 1 shows only
            // the mark.
            var vis = Stgs.MeasCount <= 1 ? Visibility.Collapsed : Visibility.Visible;
            ln.Visibility = vis;

            var el = (isPcd ? PcDirect.ElWin : mw.ElWin);
            el.Visibility = Stgs.MeasCount == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Main windows without an image, and states with nothing measured, stop after setting
            // visibility.
            if ((mw != null && mw.WinImg.Source == null) || Stgs.MeasCount == 0) return;

            // In origin mode, the mark sits on the stored second point rather than on the line
            // end.
            var mark = Stgs.MeasOrigin ? EMeasMarkPos.Last2 : EMeasMarkPos.X2y2;
            if (isPcd) SetLine(ln, el, Stgs.MeasLastX1, Stgs.MeasLastY1, Stgs.MeasLastX2, Stgs.MeasLastY2, mark);
            else mw.SetLineImg(Stgs.MeasLastX1, Stgs.MeasLastY1, Stgs.MeasLastX2, Stgs.MeasLastY2, mark);
        
            if (onlyLast) return; // 積算戻しで使用
        
            // 積算再現
            var lsp = isPcd ? PcDirect.LsIntegLine : mw.LsIntegLine;
            // Old points are cleared, and NewIntegLine creates any polyline the list lacks before
            // it is indexed.
            foreach (var pl in lsp) { pl.Points.Clear(); }
        
            double x, y;
            var (x1, y1) = (0.0, 0.0);
            for (int i = 0; i < LsMeasInteg.Count; i++)
            {
                var lmi = LsMeasInteg[i];
                NewIntegLine(win, i);
                var pl = lsp[i];
                for (int j = 0; j < lmi.Count; j++)
                {
                    // 保存値は Direct なら画面全体、他は独立ウィンドウのサイズで換算して Polyline に加える
                    var cmi = lmi[j];
                    (x, y) = (cmi.X, cmi.Y);
                    // Main windows map each point through PosWinImg; PcDirect uses the stored
                    // screen coordinates directly.
                    if (!isPcd) mw.PosWinImg(ref x, ref y, ref x1, ref y1);
                    if (DpiScaling) { x = DpiUnS(x); y = DpiUnS(y); }
                    var point = new Point { X = x, Y = y };
                    pl.Points.Add(point);
                }
                pl.Visibility = Visibility.Visible;
            }
        }
        // 今回追加したい線や点の開始位置
        internal static Point MeasIntegLast()
        {
            // Returns the current segment's last point, or the stored MeasLastX2/Y2 when no
            // segment exists or it is empty.
            var ind = IntegLineIndex == -1 ? null : LsMeasInteg[IntegLineIndex];
            double x, y;
            if (ind == null || ind.Count == 0) { x = Stgs.MeasLastX2; y = Stgs.MeasLastY2; }
            else { var cmi = ind[ind.Count - 1]; x = cmi.X; y = cmi.Y; }
            return new Point(x, y);
        }
        // 基本的には積算表示中と表示のリセット
        static void ResetMeasure(bool sts)
        {
            // Clears the measurement count, origin mode and last values, then resets integration
            // without its own status line. It writes a status line only when sts is set and
            // notifies each main window's reset menu.
            Stgs.MeasCount = 0;
            Stgs.MeasOrigin = false;
            Stgs.MeasLast = null;
            Stgs.MeasLastLength = null;   // 前回値が出来なくなったときステータスバー表示前回に残るのを防ぐ

            Stgs.OnPropertyChanged(nameof(Stgs.MenuReadScaleEnabled));

            ResetMeasInteg(false);
            if (sts) MainWinPm?.WriteStatus($"測長リセット", false, true);

            foreach (var w in LsMain) { w.OnPropertyChanged("MenuMeasResetEnable"); }
        }
        #endregion
        #endregion
    }
}
