/*
 * Main-window helpers for layout, drag and drop, resetting, and hiding windows during capture
 * tests. Status text and color data are dragged out as strings through one DoDragDrop wrapper,
 * which turns off drops on the app's own input fields for the length of the drag. Dialogs are
 * placed beside a parent rectangle inside the monitor work area. Buttons switch between icon and
 * text, and images switch between nearest-neighbor and smooth scaling based on scale and angle.
 * HideAll, HideAllBody and ReShowIf share the static LsHide list, HideAllActive and HideAllCount
 * to shift every app window down off screen and later put each one back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Library;

namespace WinImage
{
    using System;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Threading;
    using static System.Math;
    using static Library.NativeMethods;
    using static Library.Util;
    using static Library.MsgBoxB;
    using static MainWindow;

    public partial class MainWindow
    {
        /// <summary>
        /// Ends any mouse capture the status control holds when a button is released.
        /// </summary>
        void CcStatusMouseUp(object sender, MouseButtonEventArgs e) => CcStatus.ReleaseMouseCapture();

        /// <summary>
        /// Starts a text drag from the status area once a pressed button has moved at least
        /// cdDragMin from CcStatusMouseDownPos.
        /// </summary>
        void CcStatusMouseMove(object sender, MouseEventArgs e)
        {
            if (DragDropping)
                return; // ドラッグドロップ中。

            bool left = e.LeftButton == MouseButtonState.Pressed,
                right = e.RightButton == MouseButtonState.Pressed,
                middle = e.MiddleButton == MouseButtonState.Pressed;
            if (!left && !right && !middle)
                return; // マウスボタンを押してない。

            Point p = e.GetPosition(CcStatus);
            var xx = p.X - CcStatusMouseDownPos.X;
            var yy = p.Y - CcStatusMouseDownPos.Y;
            // Straight-line distance: a move of 3 right and 4 down gives 5, which is then compared
            // with cdDragMin.
            if (Sqrt(xx * xx + yy * yy) < cdDragMin)
                return; // ドラッグ動作の最小距離に満たない。

            // Middle or right button, or left with exactly Shift held, drags the whole log. A
            // plain left drag takes only the visible error and status text.
            bool log = middle || right || (Keyboard.Modifiers == ModifierKeys.Shift);
            var str = StatusText(log);
            if (String.IsNullOrEmpty(str))
                return;

            // While DoDragDrop runs, further MouseMove events on this control return early at the
            // DragDropping test above.
            DragDropping = true;
            // The string is passed through the wrapper DoDragDrop, which turns off drops on the
            // app's own text boxes for the length of the drag. A failed drag is ignored here.
            try { DoDragDrop(SpStatus, str, DragDropEffects.Copy); } catch { }
            DragDropping = false;
        }

        /// <summary>表示やログの文字をテキストで返す。</summary>
        string StatusText(bool log)
        {
            // Stays null when the log is asked for but LsStatus is empty, so the caller's
            // IsNullOrEmpty check skips the drag.
            string text = null;
            if (log)
            {
                if (LsStatus.Count > 0)
                {
                    var list = new List<string>();
                    // One time string, built from CMy.Start and the current time, is shared by
                    // every per-entry StatusText call.
                    string time = StatusDateFormat(CMy.Start, DateTime.Now);
                    foreach (CStatus st in LsStatus)
                        list.Add(StatusText(st, time));
                    text = String.Join("\r\n", list);
                    if (list.Count > 1)
                        text += "\r\n"; // 最後の行も分かるように。
                }
            }
            else
            {
                string err = TblkError.Visibility == Visibility.Visible && TblkError.Text != "" ? TblkError.Text : null;
                string stt = TblkStatus.Visibility == Visibility.Visible && TblkStatus.Text != "" ? TblkStatus.Text : null;
                // A null part concatenates as empty text. Only err gives err, both give err, CRLF,
                // stt, and neither gives "", which the caller rejects.
                text = err + (err != null && stt != null ? "\r\n" : null) + stt;
            }
            return text;
        }

        /// <summary>ダイアログをテンキーの向きに貼り付ける。</summary>
        /// <param name="parent">親ウィンドウ等の位置・サイズ。</param>
        /// <param name="dialog">貼り付けるダイアログ。</param>
        internal void SetDialogLocation(RECT parent, Window dialog)
        {
            // None turns placement off completely, including the one-time frame measurement below.
            if (Stgs.Layout == EDialogLayout.None)
                return;

            // NaN means the invisible frame margin has not been measured yet. It is read once from
            // this window's DWM extended frame bounds and cached. On failure it stays NaN, so the
            // next call tries again.
            if (double.IsNaN(ExtFrmX))
            {
                int res = DwmGetWindowAttribute(
                    new System.Windows.Interop.WindowInteropHelper(this).Handle,
                    DWMWA.EXTENDED_FRAME_BOUNDS, out RECT rc, SzRECT);
                if (res == 0)
                {
                    // Margin is the WPF Left minus the visible frame's left edge after DpiUnS
                    // conversion.
                    ExtFrmX = Left - DpiUnS(rc.Left);
                    ExtFrmY = Top - DpiUnS(rc.Top);
                }
                else
                    WriteStatus("DwmGetWindowAttribute(): " + sWin32Error(res), true, true);
            }

            // A zero-width parent leaves the dialog where it is.
            if (parent.Width == 0)
                return;

            double w = dialog.Width, h = dialog.Height;
            // For Touch, the size used for the fit tests includes the frame margin on both sides,
            // and the chosen position is later shifted by one margin.
            if (Stgs.Layout == EDialogLayout.Touch)
            {
                w += ExtFrmX * 2;
                h += ExtFrmY * 2;
            }
            int pl = parent.Left, pt = parent.Top, pw = parent.Width, ph = parent.Height;
            // ref aliases the work-area Rect in MoniInfo instead of copying it.
            ref Rect rw = ref MoniInfo.RectWork;
            double x, y;
            // Positions are tried in order: right of the parent with tops aligned, then left of
            // it, then below it with lefts aligned, then above it. If none fits, the dialog is not
            // moved. Example: work area right 1920, parent left 1000 and width 600, dialog 400:
            // 2000 is not below 1920, so the left test gives x = 600.
            if (pl + pw + w < rw.Right && pt > rw.Top && h < rw.Bottom) // 右上。
            {
                x = pl + pw;
                y = pt;
            }
            else if (pl - w > rw.Left && pt > rw.Top && h < rw.Bottom) // 左上。
            {
                x = pl - w;
                y = pt;
            }
            else if (pl > rw.Left && pl + w < rw.Right) // 左下または右下。
            {
                // The below and above cases keep the parent's left edge and test only the vertical
                // room.
                if (pt + ph + h < rw.Bottom)
                {
                    x = pl;
                    y = pt + ph;
                }
                else if (pt - h > rw.Top)
                {
                    x = pl;
                    y = pt - h;
                }
                else return;
            }
            else return;

            // Example: parent right edge 800 and ExtFrmX 7 give x = 807 for a right-side Touch
            // placement.
            if (Stgs.Layout == EDialogLayout.Touch)
            {
                x += ExtFrmX;
                y += ExtFrmY;
            }
            dialog.Left = x;
            dialog.Top = y;
        }

        /// <summary>リセット処理を行う。</summary>
        private void BtResetClick(object sender, RoutedEventArgs e)
        {
            // Ctrl alone restarts through InitializeRestart(true). None or Shift resets options,
            // and any other modifier combination is reported as an error.
            ModifierKeys m = Keyboard.Modifiers;
            if (m == ModifierKeys.Control)
            {
                InitializeRestart(true);
                return;
            }
            switch (m)
            {
                case ModifierKeys.None:
                case ModifierKeys.Shift:
                    bool ri = m == ModifierKeys.Shift;
                    // A plain click keeps the picked image, and Shift clears it too.
                    ResetImage(EResetImage.All & ~(ri ? 0 : EResetImage.Image));
                    WriteStatus(ri ? "画像取得リセット 画像消去" : "画像取得リセット", false, true);
                    MsgBoxB.ClearResource();
                    SetPickMeasureOff();
                    MakeColor?.Close();
                    ColorList?.Close();
                    TbWinHandle.Text = null;
                    // The fields below return capture, magnifier, rotation and corner-radius
                    // options to fixed defaults. LoadStgs pushes the new magnifier and rotation
                    // values into those windows when they are open.
                    DelayIndex = 0;
                    WithCursor = false;
                    WithShadow = true;
                    WithStack = false;
                    Process = false;
                    ClientArea = false;
                    CaptureIndex = 0;
                    EncodeIndex = 0;
                    InActiveBdrIndex = 1;
                    SetPanelExpand(Stgs.ExpandDefault);
                    ActivateS = true;
                    CancelMagRot = true;
                    Desktop = true;
                    SaveCapture = true;
                    StgsMag.ModePixel = false;
                    StgsMag.XyIndex = 0;
                    StgsMag.ScaleIndex = 2;
                    MenuMagModePixel.IsChecked = StgsMag.ModePixel;
                    StgsMag.ValueScale = true;
                    StgsMag.TextScale = true;
                    MenuMagValueScl.IsChecked = StgsMag.ValueScale;
                    Mag?.LoadStgs();
                    // Recomputes the scaling mode from the current scale and angle, now that
                    // ModePixel has been forced off above.
                    SetWinImgScalingMode(null);
                    StgsRot.Scale360 = false;
                    StgsRot.WheelPolar = false;
                    StgsRot.BgRgb = 0x00FFFFFF;
                    StgsRot.EBg = ERotBg.Transparent;
                    StgsRot.Wheel = EWheel.Medium;
                    MenuScale360.IsChecked = false;
                    MenuWheelPolar.IsChecked = StgsRot.WheelPolar;
                    SetMenuWheel();
                    Rot?.LoadStgs();
                    Stgs.ShowSp.SpRadius = 9;
                    var cr = Stgs.StgsCornerRadius;
                    cr.Radius = 9;
                    cr.ScaleIndex = 0;
                    cr.ExtendView = false;
                    ClearStatus(false);
                    break;
                default:
                    // A flags value such as "Control, Shift" is shown as "Control | Shift".
                    WriteStatus("［リセット］で修飾キー（" + m.ToString().Replace(", ", " | ") + "）が不正です。", true, false);
                    break;
            }
        }

        /// <summary>メニューを閉じる直後なら、少し遅らせてから指定した動作を行うデリゲートを動かす。</summary>
        /// <param name="act">動かすデリゲート。</param>
        /// <param name="prio">優先度、省略ならバックグラウンド。</param>
        internal static void DelayMenuClose(Action act, DispatcherPriority? prio)
        {
            // A null priority becomes Background. This overload always targets MainWin0 after a
            // fixed 250 ms.
            var pri = prio ?? DispatcherPriority.Background;
            // The continuation runs off the UI thread, so the action is queued on the window's
            // Dispatcher rather than called directly.
            Library.Util.Delay(250).ContinueWith(_ => MainWin0.Dispatcher.BeginInvoke(act, pri));
        }
        /// <summary>ウィンドウを閉じる直後なら、少し遅らせて動作を行うデリゲートを動かす。</summary>
        /// <param name="act">動かすデリゲート。</param>
        /// <param name="win">メッセージボックス等の何れか、省略ならメインウィンドウ。</param>
        /// <param name="delay">遅らす時間(ミリ秒)。</param>
        /// <param name="prio">優先度、省略ならバックグラウンド。</param>
        internal static void DelayMenuClose(Action act, Window win = null, double delay = 250, DispatcherPriority prio = DispatcherPriority.Background)
        {
            // No window given means MainWin0's dispatcher. The delay is in milliseconds and
            // defaults to 250.
            win = win ?? MainWin0;
            Library.Util.Delay(delay).ContinueWith(_ => win.Dispatcher.BeginInvoke(act, prio));
        }

        private void MenuLayClick(object sender, RoutedEventArgs e)
        {
            // The layout setting lives in shared Stgs, so every window in LsMain refreshes its
            // menu checks. Any sender other than None or Touch selects Border.
            ref EDialogLayout d = ref Stgs.Layout;
            d = sender == MenuLayNone ? EDialogLayout.None : sender == MenuLayTouch ? EDialogLayout.Touch : EDialogLayout.Border;
            foreach (MainWindow mw in LsMain)
                mw.SetMenuLay();
        }
        /// <summary>ダイアログ配置方法をメニューに設定する。</summary>
        private void SetMenuLay()
        {
            // Exactly one of the three layout items ends up checked.
            EDialogLayout d = Stgs.Layout;
            MenuLayNone.IsChecked = d == EDialogLayout.None;
            MenuLayTouch.IsChecked = d == EDialogLayout.Touch;
            MenuLayBorder.IsChecked = d == EDialogLayout.Border;
        }

        /// <summary>メインパネル(src)の横幅が変わったときの処理</summary>
        private void MainGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A NaN width makes WrPanelSizeChanged recompute the spacer, because its early return
            // needs a numeric width.
            if (!FixBtPos.Fixed && e.WidthChanged)
                // スペーサーの幅をリセットして再度自動で合わせる。
                GrSpace.Width = double.NaN;
        }

        /// <summary>ボタンパネル(WrPanel)の横幅が変わったときのスペーサー(GrSpace)幅の調整。</summary>
        private void WrPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            bool IsVis(UIElement uie) => uie.Visibility == Visibility.Visible;

            // Nothing is done while minimized. A NaN spacer is always recomputed, even when fixed.
            // Otherwise it is recomputed only on a width change when not fixed, and a null e
            // counts as a change.
            if (WindowState == WindowState.Minimized ||
                (!double.IsNaN(GrSpace.Width) && (FixBtPos.Fixed || (e != null && !e.WidthChanged))))
                return; // 横幅の変更でない場合や、固定してる場合。

            // スペーサの右に並ぶ一番右のボタン。
            Button btR = IsVis(BtExpand) ? BtExpand : IsVis(BtHelp) ? BtHelp : IsVis(BtReset) ? BtReset : null;
            if (btR == null)
            {
                // With none of those buttons visible, the spacer collapses to zero width.
                GrSpace.Width = 0;
                return;
            }

            double w0 = WrPanel.ActualWidth;
            var pt = btR.TranslatePoint(new Point(btR.ActualWidth, 0), WrPanel);
            double w2 = pt.X;
            try // なんか正常にレイアウトが終了してないタイミングで呼ばれるみたい。
            {
                // New width = spacer width + panel width − right edge of that button − 5. Example:
                // panel 600, button edge 540, spacer 100 gives 155, leaving the button 5 px from
                // the edge.
                GrSpace.Width = GrSpace.ActualWidth + w0 - w2 - 5;
                GrSpace.UpdateLayout();
            }
            catch (Exception ex)
            {
                // The exception is shown only in the development environment and otherwise
                // ignored.
                if (CMy.DevEnv)
                    MBox(this, "WrPanelSizeChanged(): " + ex.Message, "DEVENV");
            }
        }

        /// <summary>サスペンド・レジュームのときの処理</summary>
        private void OnSuspendResume(bool suspend)
        {
            // On suspend only AboutD is told. On resume, MakeColor's date refresh is also queued
            // to the UI thread.
            Library.AboutD.SuspendResume(suspend);
            if (MakeColor != null && !suspend) // 新規スレッド内なのでインボークする。
                Dispatcher.BeginInvoke(new Action(MakeColor.UpdateDate));
        }

        /// <summary>ボタンパネルの画像ボタン／文字ボタン切り替えの処理。</summary>
        private void SetButtonIconText()
        {
            // Tool buttons collapse the unused child and use fixed widths of 35 (icon) or 55
            // (text). The other controls go through SetContent, which hides children and takes the
            // text width from a Tag.
            bool icon = Stgs.ControlIcon;

            void SetContentTool(ContentControl cc)
            {
                var gr = (Panel)cc.Content;
                gr.Children[0].Visibility = icon ? Visibility.Collapsed : Visibility.Visible;
                gr.Children[1].Visibility = icon ? Visibility.Visible : Visibility.Collapsed;
                cc.Width = icon ? 35 : 55;
            }

            SetContent(CcHwnd);
            SetContent(CcDelay);
            SetContent(CxCursor);
            SetContent(CxShadow);
            SetContent(CxStack);
            SetContent(CxProcess);
            SetContent(CxClientArea);
            CxClientArea.ToolTip = icon ? "内部" : null;
            SetContent(CcUpdate);
            SetContent(BtMagnify);
            SetContent(BtCopy);
            SetContent(BtSave);
            SetContent(BtReset);
            SetContent(BtHelp);
            SetContent(BtRotate);
            SetContentTool(BtPickColor);
            SetContentTool(BtMakeColor);
            // Updates the color-maker button for whether that window is visible, after its content
            // has been switched.
            SetBtMakeColor(MakeColor != null && MakeColor.Visibility == Visibility.Visible);
            SetContentTool(BtMeasure);
            SetContentTool(BtQrBar);
            SetBtMeasure();
        }

        /// <summary>文字と画像を切り替えるコンテンツを設定して文字なら幅を調整する。</summary>
        /// <param name="cc">文字と画像コンテンツコントロール。</param>
        internal static void SetContent(ContentControl cc)
        {
            // Child 0 is shown in text mode and child 1 in icon mode. Hidden keeps both children
            // in layout, unlike Collapsed.
            bool icon = Stgs.ControlIcon;

            var gd = (Panel)cc.Content;
            if (gd == null)
                return;

            var fex0 = (FrameworkElement)gd.Children[0];
            var fex1 = (FrameworkElement)gd.Children[1];
            fex0.Visibility = icon ? Visibility.Hidden : Visibility.Visible;
            fex1.Visibility = icon ? Visibility.Visible : Visibility.Hidden;
            // A double Tag on child 0 holds the text-mode width. Icon widths are 20 for a Button,
            // 35 for a CheckBox and 16 otherwise. Without such a Tag, the width is left unchanged.
            object o = fex0.Tag;
            if (o is double)
            {
                double w = (double)o;
                cc.Width = icon ? (cc is Button ? 20 : cc is CheckBox ? 35 : 16) : w;
            }
        }

        /// <summary>倍率と閾値に合わせて表示モードを切り替える。</summary>
        /// <param name="pixel">省略: 倍率と回転角から判定する、
        /// true: ドット表示にする、
        /// false: ドット表示にしない。</param>
        internal void SetWinImgScalingMode(bool? pixel)
        {
            CPipItem pip;
            // null lets the current scale and angle decide through GetScalingModePixel.
            bool b = pixel ?? GetScalingModePixel();
            SetScalingMode(WinImg, b);
            OnPropertyChanged("BrBtMagnify");
            OnPropertyChanged("BrBtRotate");
            // Picture-in-picture entries synced to this window get the same mode.
            for (int i = 0; i < Stgs.Pip.List.Count; i++)
            {
                pip = Stgs.Pip.List[i];
                if (pip.Sync && pip.MainWin == this && pip.Pip != null)
                    SetScalingMode(pip.Pip.Img, b);
            }
        }
        /// <summary>倍率と閾値に合わせて表示モード(PixelMode)を判定する。</summary>
        bool GetScalingModePixel(double? magX = null, double? magY = null, double? ang = null)
        {
            double mx = magX.GetValueOrDefault(SctWinImg.ScaleX),
                my = magY.GetValueOrDefault(SctWinImg.ScaleY),
                md = ang.GetValueOrDefault(RtWinImg.Angle);
            // && binds tighter than ||. Pixel mode is used when ModePixel is set, or when both
            // scales are within cdMag of 1 and the angle's remainder modulo 90 is within cdAng of
            // 0 (for example 180 or -270).
            return StgsMag.ModePixel ||
                Abs(mx - 1) < cdMag && Abs(my - 1) < cdMag && Abs(md % 90) < cdAng;
        }

        /// <summary>倍率が等倍でなければ true を返す。</summary>
        internal static bool IsMag(double v) => Abs(v - 1) > cdMag;
        /// <summary>水平垂直の何れかの倍率が等倍でなければ true を返す。</summary>
        internal static bool IsMag(double x, double y) => Abs(x - 1) > cdMag || Abs(y - 1) > cdMag;
        /// <summary>水平垂直の何れかの倍率が等倍でなければ true を返す。</summary>
        internal static bool IsMag(MainWindow mw) => Abs(mw.SctWinImg.ScaleX - 1) > cdMag || Abs(mw.SctWinImg.ScaleY - 1) > cdMag;
        /// <summary>回転角が　0+-Lim でなければ true を返す。</summary>
        internal static bool IsRot(double v) => Abs(v % 360) > cdAng;

        /// <summary>ドットの表示モードを設定する。</summary>
        internal static void SetScalingMode(DependencyObject obj, bool pix)
        {
            // NearestNeighbor keeps hard pixel edges, and HighQuality smooths them.
            RenderOptions.SetBitmapScalingMode(obj, pix ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
        }

        /// <summary>データをDragDrop.DoDrag()で、指定したオブジェクトからドラッグする。</summary>
        /// <param name="dobj">データのドラッグ元オブジェクト。</param>
        /// <param name="data">データ、このアプリケーションが生成する Color か int か IList&lt;ColorList.CLVItem&gt;。</param>
        /// <param name="dde">移動の種類。</param>
        /// <returns>メッセージボックスで警告したならfalse。</returns>
        internal static bool DoDragDropColor(DependencyObject dobj, object data, DragDropEffects dde)
        {
            // The payload is lines joined by \n. The first line is the kind: 0 for one color, 1
            // for a made color, 2 for a list. A Color keeps only its low 24 bits as six hex
            // digits, so red gives "0\nFF0000".
            string str;
            if (data is Color)
            {
                var c = (Color)data;
                str = $"0\n{ToArgb(c) & 0xFFFFFF:X6}";
            }
            else if (data is int)
            {
                var m = (int)data;
                CMade cm = WinImage.MakeColor.GetMade(m);
                // Made color: CMy.Proc.Id, the index m, then the CMade fields. The date is written
                // with ToBinary, which DateTime.FromBinary reverses.
                str = $"1\n{CMy.Proc.Id}\n{m}\n{cm.Make}\n{cm.Input}\n{cm.Argb:X}\n{cm.RgbType}\n" +
                    $"{cm.Date.ToBinary()}\n{cm.Memo}\n{cm.MemoDate}";
            }
            else if (data is IList<object>)
            {
                var ls = (IList<object>)data;
                str = "2";
                for (int i = 0; i < ls.Count; i++)
                    str += $"\n{ToArgb(((ColorList.CLVItem)ls[i]).Color) & 0xFFFFFF:X6}";
            }
            else throw new NotImplementedException($"DoDragDrop(): {data.GetType()}");

            bool ok = true;
            try
            {
                // A fixed first line is placed before the payload. Drop fields are already
                // re-enabled by the wrapper if this throws.
                DoDragDrop(dobj, "DDB0A085-3963-4CD4-9B09-3D35B64BAFDD\n" + str, dde);
            }
            catch (Exception e)
            {
                // A failure is shown in a message box and reported to the caller as false.
                MBox("DragDrop.DoDragDrop() に失敗しました。" +
                    "\n\nType: " + data.GetType().FullName + '\n' + e.Message);
                ok = false;
            }
            return ok;
        }

        /// <summary>開いてるすべてのウインドウを隠す。試験窓（WinTest）の取得試験の時に使う。</summary>
        /// <param name="hide">true: すべて隠す、false: ウィンドウの位置を戻す。</param>
        /// <param name="winTest">試験画面も処理する。</param>
        /// <param name="active">ウインドウの位置を戻した後で処理する方法。true: hide()で隠される前にアクティブだったウインドウをアクティブに戻す。</param>
        internal static void HideAll(bool hide, bool winTest, bool active)
        {
            // Resets the retry counter. Hiding also forgets the previously active window.
            // HideAllBody does the work and recurses on retry.
            HideAllCount = 0;
            if (hide)
                HideAllActive = null;
            HideAllBody(hide, winTest, active);
        }
        internal static void HideAllBody(bool hide, bool winTest, bool active)
        {
            void HideIf(Window win)
            {
                // Skips windows that are null, not visible, or already fully left of x = 0.
                if (win == null || win.Visibility != Visibility.Visible || win.Left + win.ActualWidth < 0)
                    return;
                bool b = win.ShowInTaskbar;
                // The first active window met is kept in HideAllActive so a restore can reactivate
                // it.
                if (HideAllActive == null && win.IsActive)
                {
                    HideAllActive = win;
                }
                // Adds cdOutScreen only when Top is below it. The restore subtracts only when Top
                // is at or above it, so one shift is undone by one restore.
                if (win.Top < cdOutScreen)
                    win.Top = win.Top + cdOutScreen;
                // タスクバーの表示も消す。
                if (b)
                    win.ShowInTaskbar = false;
                // Each entry keeps whether the window was in the taskbar, so only those windows
                // get their taskbar button back.
                LsHide.Add((win, b));
            }

            if (hide)
            {
                // A failed pass rebuilds LsHide from empty and is retried at most 3 more times.
                // Windows already shifted are put back first, so the retry records them afresh
                // with their own taskbar state.
                LsHide.Clear();
                try
                {
                    // Order: message boxes, MakeColor, ColorList, each main window with its Mag
                    // and Rot, PcDirect, then, with winTest, test windows from last to first.
                    foreach (MsgBoxB mb in MsgBoxB.OpenMsgBoxes)
                        HideIf(mb);
                    HideIf(MakeColor);
                    HideIf(ColorList);
                    foreach (MainWindow mw in LsMain)
                    {
                        HideIf(mw);
                        HideIf(mw.Mag);
                        HideIf(mw.Rot);
                    }
                    HideIf(PcDirect);
                    if (winTest)
                    {
                        List<WinTest> wt = WinTest.LsWinTest;
                        for (int i = wt.Count - 1; i >= 0; i--)
                            HideIf(wt[i]);
                    }
                }
                catch (Exception e)
                {
                    if (CMy.DevEnv)
                        WriteDbg($"HideAllBody({hide}): failed. {e.Message}", true);
                    // Once HideAllCount reaches 3, a failed pass returns and leaves the windows it
                    // shifted in LsHide for a later restore.
                    if (HideAllCount >= 3)
                        return;
                    ++HideAllCount;
                    // The restore uses active = false so no window is reactivated between
                    // attempts.
                    HideAllBody(false, winTest, false);
                    HideAllBody(hide, winTest, active);
                    return;
                }
            }
            else
            {
                // Entries are taken from the front, and each is removed even if restoring it
                // threw.
                while (LsHide.Count > 0)
                {
                    var (win, b) = LsHide[0];
                    try
                    {
                        if (win.Top >= cdOutScreen)
                            win.Top -= cdOutScreen;
                        if (b)
                            win.ShowInTaskbar = true;
                    }
                    catch (Exception e)
                    {
                        if (CMy.DevEnv)
                            WriteDbg($"HideAllBody({hide}): failed. {e.Message}", true);
                    }
                    LsHide.RemoveAt(0);
                }
                // Reactivation is queued through DelayMenuClose on the main dispatcher after 250
                // ms at Background priority.
                if (active && HideAllActive != null)
                {
                    try
                    {
                        Action act = () => HideAllActive.Activate();
                        DelayMenuClose(act, null);
                    }
                    catch {}
                }
            }
        }

        /// <summary>指定したウインドウを取得試験で隠す処理中なら元の位置とタスクバー表示に戻してtrueを返す。</summary>
        internal static bool ReShowIf(Window win)
        {
            // Brings back one hidden window ahead of the others. A window not in LsHide returns
            // false.
            int i = LsHide.FindIndex(t => t.HideWin == win);
            if (i < 0)
                return false;

            bool tb = LsHide[i].TaskBar;
            LsHide.RemoveAt(i);
            if (win.Top >= cdOutScreen)
                win.Top -= cdOutScreen;
            if (tb)
                win.ShowInTaskbar = true;
            // A window that was active is activated now, and HideAllActive is cleared so a later
            // full restore does not activate it again.
            if (HideAllActive == win)
            {
                win.Activate();
                HideAllActive = null;
            }
            return true;
        }

        /// <summary>バージョン情報を表示する。</summary>
        /// <param name="owner">オーナーウィンドウ。</param>
        internal void ShowAbout(Window owner = null)
        {
            // Direct pick or measure mode is turned off first, except when the program runs as the
            // PickColor command.
            if (CArg.Cmd != ECmd.PickColor && PickMeasure.HasFlag(EPickMeasure.Direct))
                SetPickMeasureOff();
            Library.AboutD.SetSettings(CMy.DataPathWithExt, ReadStgs, false);
            // The hook is set only while no About exists. It binds each new message box's context
            // menu FontWeight and Foreground one-way to this window.
            if (Library.AboutD.About == null)
            {
                Library.AboutD.OnNewMBox = mb =>
                {
                    var bind = new Binding { Source = this, Mode = BindingMode.OneWay, Path = new PropertyPath("FontWeight") };
                    mb.ContextMenu.SetBinding(Control.FontWeightProperty, bind);
                    bind = new Binding { Source = this, Mode = BindingMode.OneWay, Path = new PropertyPath("Foreground") };
                    mb.ContextMenu.SetBinding(Control.ForegroundProperty, bind);
                };
            }
            // The PickColor command shows About modally, and the normal app shows it modeless.
            if (CArg.Cmd == ECmd.PickColor)
            {
                Library.AboutD.ShowDialog(owner);
                return;
            }
            Library.AboutD.Show(owner);
        }

        /// <summary>値の表示枠 bdPick の色と文字を設定し、(x, y) の横で幅 vw、高さ vh の表示域に収まる左上を返す（PickColorDirect も使う）。</summary>
        internal static Point PixelPickBoxPos(Border bdPick, TextBlock tbPick, CMoni moni, double x, double y, double vw, double vh, string text)
        {
            // With BgColor 0, the box takes the picked pixel's RGB combined with BgAlpha. Border
            // and text become black when the perceived brightness exceeds cdBright, and white
            // otherwise.
            if (moni.BgColor == 0)
            {
                int argb = Pixel & 0xFFFFFF | moni.BgAlpha;
                bdPick.Background = new SolidColorBrush(FromArgb(argb));
                bdPick.BorderBrush = PerceivedBrightness(argb) > cdBright ? Brushes.Black : Brushes.White;
                tbPick.Foreground = bdPick.BorderBrush;
            }
            tbPick.Text = text;

            // Uses the box's current ActualWidth and ActualHeight, measured in the last layout
            // pass.
            double bw = bdPick.ActualWidth,
                dist = moni.Distance,
                bh = bdPick.ActualHeight,
                half = bh / 2;
            // Positive Distance puts the box right of x, flipping left if it would pass vw.
            // Negative Distance puts it left, flipping right if it would go below 0. Example: x
            // 700, Distance 20, width 150, vw 800: 870 exceeds 800, so left = 530.
            double left = dist >= 0 ?
                (x + dist + bw > vw ? x - bw - dist : x + dist) :
                (x + dist - bw < 0 ? x - dist : x + dist - bw);
            // Centers on y, clamped to the range 0 to vh − bh. Example: vh 400, bh 40, y 390 gives
            // 360.
            double top = y < half ? 0 : y > vh - half ? vh - bh : y - half;
            return new Point(left, top);
        }

        /// <summary>取得した値の表示枠をマウスの横に移動する。</summary>
        /// <param name="e">マウスのイベント。</param>
        /// <param name="text">表示する文字列。</param>
        internal void PixelPickShowMove(MouseEventArgs e, string text)
        {
            // The position is relative to the viewport. Scroll offsets are added below to turn it
            // into a content margin.
            Point pos = e.GetPosition(SViewer);
            bool meas = PickMeasure.HasFlag(EPickMeasure.Measure);
            CMoni moni = meas ? Stgs.MeasMoni : Stgs.ColorMoni;
            Point lt = PixelPickBoxPos(BdPick, TbPick, moni, pos.X, pos.Y, SViewer.ViewportWidth, SViewer.ViewportHeight, text);
            ThPickMargin.Left = lt.X + SViewer.HorizontalOffset;
            ThPickMargin.Top = lt.Y + SViewer.VerticalOffset;
            BdPick.Margin = ThPickMargin;
            BdPick.Visibility = VisibilityMoni(meas);
            // Only one pick box shows across the app, so PcDirect's box and those of other main
            // windows are hidden.
            PcDirect.BdPick.Visibility = Visibility.Hidden;
            foreach (MainWindow mw in LsMain)
            {
                if (mw != this)
                    mw.BdPick.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>値の表示枠を表示するかを返す。</summary>
        /// <param name="meas">true: 測長、false: 色取得。</param>
        internal static Visibility VisibilityMoni(bool meas)
        {
            // Always Visible when BgColor is 0. With a set background, it is hidden when the
            // measure Value is 0 or no listed color-value flag is on.
            Visibility vis = Visibility.Visible;
            CMoni moni = meas ? Stgs.MeasMoni : Stgs.ColorMoni;
            if (moni.BgColor != 0)
            {
                if (meas)
                {
                    if (Stgs.MeasMoni.Value == 0)
                        vis = Visibility.Hidden;
                }
                else if ((ColorMoniValue() & (EColorV.RgbHex | EColorV.Rgb255 | EColorV.RgbDec | EColorV.HSL | EColorV.HSV |
                    EColorV.CMYK | EColorV.Xyz | EColorV.Lab | EColorV.Munsell | EColorV.Name | EColorV.Position)) == 0)
                    vis = Visibility.Hidden;
            }
            return vis;
        }

        /// <summary>測長結果をクリップボードにコピーする。</summary>
        internal void MenuCopyMeasureClick(object sender, RoutedEventArgs e)
        {
            // The Tag text selects which stored measurement string is copied. An unknown tag
            // throws only in the development environment and otherwise returns silently.
            var mi = (MenuItem)sender;
            string tag = (string)mi.Tag;
            string text;
            switch (tag)
            {
                case "長さ":
                    text = Stgs.MeasLastLength;
                    break;
                case "積算値":
                    text = Stgs.MeasLastInteg;
                    break;
                case "積算データ":
                    text = MeasIntegData();
                    break;
                case "測長結果":
                    text = Stgs.MeasLast;
                    break;
                default:
                    if (CMy.DevEnv)
                        throw new Exception($"{nameof(MenuCopyMeasureClick)}(): {mi.Header}, Tag {tag}");
                    return;
            }
            // With nothing stored, a status message is shown instead of copying.
            if (text == null)
            {
                WriteStatus("コピーすべき値がありません。", true, true);
                return;
            }
            ClipboardSetText(text, "コピー失敗。", this, false);
        }

        /// <summary>開発環境用の設定に切り替える。</summary>
        private void MenuDevEnvClick(object sender, RoutedEventArgs e)
        {
            // Ctrl hides the development menu. Shift turns the development settings off, and no
            // modifier or any other combination turns them on.
            ModifierKeys m = Keyboard.Modifiers;
            if (m == ModifierKeys.Control)
            {
                MenuDev.Visibility = Visibility.Collapsed;
                return;
            }
            bool on = m != ModifierKeys.Shift;
            MunsellEnabled = on;
            StgsBinary = !on;
            StgsPrev = on;
            WithShadow = true;
            // The shadow margin is 0 on every side when on and 30 when off.
            int sh = on ? 0 : 30;
            Shadow.Left = sh;
            Shadow.Top = sh;
            Shadow.Right = sh;
            Shadow.Bottom = sh;
            ShadowTrim = on ? EShadowTrim.None : EShadowTrim.Common;
            SetMenuShadowTrim();
            OnPropertyChanged("TipShadow");
            OnPropertyChanged("ShadowTip");
            CursorWhite = on;
            Stgs.StgsCornerRadius.ExtendView = true;
            StgsMag.Extend = true;
            // Copies the current ValueScale into the menu check without changing the setting.
            MenuMagValueScl.IsChecked = StgsMag.ValueScale;
            StgsMag.TextScale = true;
            Mag?.LoadStgs();
        }

        /// <summary>ドラッグ中は自分の入力欄へのドロップを止めてドラッグする。</summary>
        /// <param name="src">ドラッグ元。</param>
        /// <param name="data">データ。</param>
        /// <param name="dde">移動の種類。</param>
        internal static DragDropEffects DoDragDrop(DependencyObject src, object data, DragDropEffects dde)
        {
            // Sets AllowDrop on TbWinHandle in every main window, on MakeColor's six text fields
            // and ColorList's search box when those windows exist, and on each open message box's
            // text.
            void SetAllow(bool allow)
            {
                foreach (MainWindow mw in LsMain)
                    mw.TbWinHandle.AllowDrop = allow;
                var mc = WinImage.MakeColor.This;
                if (mc != null)
                {
                    mc.TbRgb.AllowDrop = allow;
                    mc.TbHsl.AllowDrop = allow;
                    mc.TbHsv.AllowDrop = allow;
                    mc.TbCmyk.AllowDrop = allow;
                    mc.TbMunsell.AllowDrop = allow;
                    mc.TbMemo.AllowDrop = allow;
                }
                if (WinImage.ColorList.This != null)
                    WinImage.ColorList.This.TbSearch.AllowDrop = allow;
                foreach (MsgBoxB mb in MsgBoxB.OpenMsgBoxes)
                    mb.TbMsg.AllowDrop = allow;
            }

            // Drops on the app's own input fields are turned off during the drag so dragged data
            // does not land on the fields it came from. Drop is always turned back on, and errors
            // from the drag are passed on to the caller.
            SetAllow(false);
            DragDropEffects effects = DragDropEffects.None;
            try
            {
                effects = DragDrop.DoDragDrop(src, data, dde);
            }
            catch { SetAllow(true); throw; }
            SetAllow(true);
            return effects;
        }

        /// <summary>色差の計算方式を切り替える。</summary>
        private void MenuDeltaClick(object s, RoutedEventArgs e)
        {
            // Tag holds the EDelta set by AddItem.
            var delta = (EDelta)((MenuItem)s).Tag;
            ref EDelta d = ref Stgs.Delta;
            EDelta old = d;
            d = delta;
            // Only a real change refreshes the menu, MakeColor's delta values and buttons, and
            // ColorList's tooltip. The top item is rebuilt from the last color when a name is
            // stored.
            if (d != old)
            {
                SetMenuDelta();
                if (MakeColor != null)
                {
                    MakeColor.UpdateDelta();
                    MakeColor.SetButtonIconText();
                }
                if (ColorList != null)
                {
                    CColorList cl = WinImage.ColorList.ClStgs;
                    ColorList.SetChDiffTip();
                    if (cl.LastName != null)
                        ColorList.SetTopItem(null, cl.LastArgb, cl.LastName, false);
                }
            }
        }

        /// <summary>色差の計算方式のメニューを作成してチェックを設定する。</summary>
        internal void SetMenuDelta()
        {
            // Items are built only on the first call, and later calls just update the checks.
            if (!MenuDelta.HasItems)
            {
                // sck numbers the six method items 0 to 5 for their sSck access keys.
                int sck = 0;
                void AddItem(EDelta delta)
                {
                    string head = WinImage.MakeColor.DeltaText(delta);
                    string tip = delta == EDelta.CIE94T ? "KL 2, K1 0.048, K2 0.014" :
                        delta == EDelta.CIE94G ? "KL 1, K1 0.045, K2 0.015" : null;
                    var item = new MenuItem
                    {
                        Header = head + " (_" + sSck(sck++, true) + ")",
                        Tag = delta,
                        ToolTip = tip,
                    };
                    item.Click += MenuDeltaClick;
                    MenuDelta.Items.Add(item);
                }

                AddItem(EDelta.CIEDE2000);
                AddItem(EDelta.CIE94G);
                AddItem(EDelta.CIE94T);
                AddItem(EDelta.CIE76);
                AddItem(EDelta.RgbN);
                AddItem(EDelta.RgbR);
                string text = WinImage.MakeColor.DeltaText(EDelta.CIEDE2000) + " 重み係数  (_K) …";
                MenuCieDe2000KLCH = new MenuItem { Header = text, ToolTip = CieDe2000KLCHTip };
                MenuCieDe2000KLCH.Click += CieDe2000KLCHClick;
                MenuDelta.Items.Add(new Separator());
                MenuDelta.Items.Add(MenuCieDe2000KLCH);
                MenuShowDeltaMethod = new MenuItem { Header = "計算方式を色作成に表示する (_S)" };
                // Flips the stored setting, mirrors it in the check, and refreshes MakeColor's
                // buttons.
                MenuShowDeltaMethod.Click += (s, e) =>
                {
                    ref bool show = ref Stgs.MakeColor.ShowDeltaMethod;
                    show = !show;
                    MenuShowDeltaMethod.IsChecked = show;
                    MakeColor?.SetButtonIconText();
                };
                MenuDelta.Items.Add(MenuShowDeltaMethod);
            }

            EDelta cur = Stgs.Delta;
            // The parent menu item is checked only while CIEDE2000 is the current method.
            MenuDelta.IsChecked = cur == EDelta.CIEDE2000;
            foreach (object o in MenuDelta.Items)
            {
                // The separator and the two extra items have no EDelta tag, so they are skipped.
                if (o is MenuItem mi && mi.Tag is EDelta d)
                    mi.IsChecked = cur == d;
            }
            MenuShowDeltaMethod.IsChecked = Stgs.MakeColor.ShowDeltaMethod;
        }

        /// <summary>
        /// A left press on the image goes to OnPickMeasure with true as its third argument.
        /// </summary>
        private void GdImgMouseLeftButtonDown(object sender, MouseButtonEventArgs e) => OnPickMeasure(sender, e, true);
    }
}
