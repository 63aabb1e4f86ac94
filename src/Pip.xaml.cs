/*
 * Shows one captured image per window as a movable picture-in-picture (PIP) window, with drag and
 * arrow-key moving, shadow and corner rounding, and an info dialog. Settings shared by every PIP
 * window sit in the static StgsPip, whose List is walked by UpdateSyncItem and UnSync. Each
 * window's own state lives in Data, and IgnoreEvent mutes the position announcement while code
 * itself moves the window. Short announcements go through ShowAck and are hidden again by a
 * five-second timer. UnSync clears the bindings that tie a synced PIP's image, scale and angle to
 * its main window, then copies in the current image and resets the PIP's transforms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

using static System.Math;

using Library;

namespace WinImage
{
    #region Pip
    /// <summary>
    /// Pip.xaml の相互作用ロジック
    /// </summary>
    public partial class Pip : Window, INotifyPropertyChanged
    {
        #region 変数

        /// <summary>
        /// このクラスに関する設定
        /// </summary>
        internal static CPip StgsPip = null!;

        /// <summary>
        /// 対応する CPipItem
        /// </summary>
        internal CPipItem Data = null!;

        /// <summary>
        /// 本体画像に同期チェック
        /// </summary>
        internal bool IgnoreEvent = true;

        /// <summary>
        /// マウスドラッグ移動用
        /// </summary>
        static Point? MouseDownPos;

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised for RectPip from ImgSizeChanged, so bindings against this window, which is its
        /// own DataContext, re-read the property.
        /// </summary>
        internal void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region 起動、終了

        /// <summary>
        /// PIP ウインドウを開く
        /// </summary>
        public Pip()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this window's own properties, such as RectPip.
            DataContext = this;
        }

        /// <summary>
        /// 閉じる
        /// </summary>
        internal void PipClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close path (key, menu, or the delete button in ShowInfo), so the item
            // is removed whenever its window closes; any error is shown with this window as owner.
            MainWindow.RemoveAndDeletePip(Data, out string? errMsg);
            if (errMsg != null)
                MsgBoxB.MBox(this, errMsg);
        }

        #endregion

        #region 移動

        /// <summary>
        /// マウス左ボタン押下、移動に備えて Capture
        /// </summary>
        void PipMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MouseDownPos = e.GetPosition(this);
            // Capture keeps MouseMove coming while the pointer is outside the window during a fast
            // drag.
            Mouse.Capture(this);
        }

        /// <summary>
        /// マウス左ボタン放す、Capture 解除
        /// </summary>
        void PipMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            MouseDownPos = null;
            Mouse.Capture(null);
        }

        /// <summary>
        /// マウスドラッグ移動
        /// </summary>
        void PipMouseMove(object sender, MouseEventArgs e)
        {
            // The window follows the pointer, so the pointer's position relative to the window
            // returns to about the press point after each step and only the latest delta is added.
            // Example: pressed at (10,10), now at (13,8) moves the window 3 right and 2 up. When
            // no press is recorded or the button is up, capture is released.
            if (MouseDownPos.HasValue
                && e.LeftButton == MouseButtonState.Pressed)
            {
                Point org = MouseDownPos.Value;
                Point now = e.GetPosition(this);

                Left += now.X - org.X;
                Top += now.Y - org.Y;
            } else
                Mouse.Capture(null);
        }

        #endregion

        #region キー

        /// <summary>
        /// キー操作
        /// </summary>
        void PipPreviewKeyDown(object sender, KeyEventArgs e)
        {
            ModifierKeys mod = Keyboard.Modifiers;
            // Holds the announcement text; keys that set none show nothing, but are still marked
            // handled.
            string? ack = null;
            Point org = new(Left, Top);

            switch (e.Key) {
            case Key.Escape:
                // Hides the announcement at once; a pending timer tick later only hides it again.
                TbkInfo.Visibility = Visibility.Hidden;
                break;

            case Key.Delete:
            case Key.D:
                // Closing runs PipClosing, which deletes the item, not just the window.
                Close();
                break;

            case Key.H:
            case Key.N:
                Hide();
                // The item records the hidden state, separately from the window itself.
                Data.Visible = false;
                break;

            case Key.I:
                ShowInfo(Data, this);
                break;

            case Key.S:
                SwitchShadow();
                // SwitchShadow has already flipped Data.Shadow, so the text reports the new state.
                ack = "「影を付ける」" + (Data.Shadow ? "設定" : "解除");
                break;

            case Key.R:
            case Key.D4:
                SwitchCornerRadius();
                ack = "「四隅の角を丸める」" + ( Data.CornerR ? "設定" : "解除");
                break;

            case Key.P:
                // The modifiers pick whether this PIP, the defaults or both are edited.
                InputAndSetShadowParam(mod);
                break;

            case Key.T:
                MenuTopmost.IsChecked = !MenuTopmost.IsChecked;
                // IsChecked is read after flipping, so the text reports the new state.
                ack = "「常に最前面」" + (MenuTopmost.IsChecked ? "設定" : "解除");
                break;

            case Key.Up:
            case Key.Down:
            case Key.Left:
            case Key.Right:
                // Step per key press: none 1, Shift 5, Ctrl 20, Shift+Ctrl 100. Any other
                // combination, such as Alt, gives -1 and returns before Handled is set, so the key
                // passes on.
                double mv = mod == ModifierKeys.None ? 1
                    : mod == ModifierKeys.Shift ? 5
                    : mod == ModifierKeys.Control ? 20
                    : mod == ( ModifierKeys.Shift | ModifierKeys.Control ) ? 100
                    : -1; // キャンセル
                if (mv < 0)
                    return;

                // The step goes through MainWindow.DpiUnS before it is added to Left or Top, while
                // the text shows mv itself and LocStr's DpiScl-scaled position.
                double dmv = MainWindow.DpiUnS(mv);
                string moveLoc()
                {
                    // Evaluated after the move, so the text carries the new position.
                    return $" {mv}：{LocStr()}";
                }

                bool tempIgn = IgnoreEvent;
                // Keeps PipLocationChanged from replacing this directional message with a bare
                // position.
                IgnoreEvent = true;
                switch (e.Key) {
                case Key.Left:
                    Left -= dmv;
                    ack = "左へ" + moveLoc();
                    break;

                case Key.Right:
                    Left += dmv;
                    ack = "右へ" + moveLoc();
                    break;

                case Key.Up:
                    Top -= dmv;
                    ack = "上へ" + moveLoc();
                    break;

                case Key.Down:
                    Top += dmv;
                    ack = "下へ" + moveLoc();
                    break;
                }
                IgnoreEvent = tempIgn;
                break;

            case Key.Oem2: // ?
            case Key.F1:
                MainWindow.ShowHelp(EHelp.Pip);
                ack = $"説明書を開く {EHelp.Pip}";
                break;

            default:
                // Unlisted keys leave Handled false and go on to normal processing.
                return; // ここで処理を打ち切る
            }

            // The key counts as handled whether or not StgsPip.Ack allows the message to be shown.
            if (ack != null && StgsPip.Ack)
            {
                ShowAck(ack);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Created on the first ShowAck and reused after that.
        /// </summary>
        DispatcherTimer TmInfo = null!;

        /// <summary>
        /// 成功を喧伝する
        /// </summary>
        void ShowAck(string ack)
        {
            TbkInfo.Text = ack;
            TbkInfo.Visibility = Visibility.Visible;

            // The tick stops the timer, so it fires once per message.
            if (TmInfo == null)
            {
                TmInfo = new () { Interval = TimeSpan.FromSeconds (5), };
                TmInfo.Tick +=  (s, _) =>
                {
                    TmInfo?.Stop();
                    TbkInfo.Visibility = Visibility.Hidden;
                };
            }

            // Restarting on each call gives every new message a full five seconds, even when
            // messages arrive quickly.
            TmInfo?.Stop();
            TmInfo?.Start();
        }

        /// <summary>
        /// 現在の位置情報表示
        /// </summary>
        /// <returns></returns>
        string LocStr()
        {
            string dv(double v)
            {
                // Positions are passed through MainWindow.DpiScl and rounded to whole numbers.
                return $"{Round(MainWindow.DpiScl(v))}";
            }

            // When the angle's remainder over 90 is at least MainWindow.cdAng, only the window
            // corner is given, marked as including the shadow when it is on. Otherwise the border,
            // which equals the shadow width while the shadow is shown, is added so the image
            // corner is reported. Example before scaling: Left 100 and border 8 with the shadow on
            // gives "108, …" followed by "(影含む 100, …)".
            if ((RtImg.Angle % 90) >= MainWindow.cdAng) // 角度あり
            {
                return (Data.Shadow ? "影含む " : null)
                    + $" {dv (Left)}, {dv (Top)}";
            }
            return $"{dv (Left + BorderThickness.Left)}, {dv (Top + BorderThickness.Top)}"
                + (Data.Shadow ? $" (影含む {dv (Left)}, {dv (Top)})" : null);
        }

        #endregion

        #region メニュー項目のクリック

        void MenuCloseClick(object sender, RoutedEventArgs e) => Close();

        void MenuHideClick(object sender, RoutedEventArgs e)
        {
            Data.Visible = false;
            // Same effect as the H key, but sets Visibility directly instead of calling Hide.
            Visibility = System.Windows.Visibility.Hidden;
        }

        void MenuInfoClick(object sender, RoutedEventArgs e)
        {
            ShowInfo(Data, this);
        }

        /// <summary>
        /// 取得画像の情報を表示
        /// </summary>
        internal static void ShowInfo(CPipItem item, Window owner)
        {
            // Static, so it also serves items with no window (pip null); then image size and
            // position are left out and stored scale and angle are used instead.
            Pip? pip = item.Pip;

            // Captured once and refreshed on each timer tick; both infoMsg and interval read it.
            DateTime now = DateTime.Now;
            DispatcherTimer? tm = null;

            // Builds the whole text from scratch on each call, so the timer can replace the
            // message with current values.
            string infoMsg(in CPipItem item, in Pip? pip)
            {
                bool isNew = pip == null;
                var img = isNew ? null : (System.Windows.Media.Imaging.BitmapSource)pip.Img.Source;
                var procId = item.TgtProcId;
                var procName = item.TgtProcName;
                var procNS = item.TgtInfo == null ? null : $" ({item.TgtInfo})";
                var dateGot = item.TgtDate;
                var sync = item.Sync;
                var mainWin = item.MainWin;
                var scaleX = isNew ? item.ScaleX : pip.StImg.ScaleX;
                var scaleY = isNew ? item.ScaleY : pip.StImg.ScaleY;
                var angle = isNew ? item.Angle : pip.RtImg.Angle;
                var hWnd = item.TgtHWnd;

                string syncStr = sync ? $"する{ (mainWin.Number == 0 ? null : $" {mainWin.Title}") }\r\n" : "しない\r\n";
                string? syncWk = sync && mainWin.Number != 0 ? $"\r\n\r\n（参考）{mainWin.Title} を閉じると同期は解除されます。" : null;
                // Shown only when MainWindow.IsMag or IsRot reports a change. When the X and Y
                // scales differ, both are listed. Pixel mode comes from the item when it is not
                // synced or has no window, and otherwise from the main window's StgsMag.
                string? mag = MainWindow.IsMag(scaleX, scaleY) || MainWindow.IsRot(angle)
                    ? $"拡大：{(scaleY != scaleX ? "縦 " + Magnify.MagStr(scaleY) + " 横 " + Magnify.MagStr(scaleX) : Magnify.MagStr(scaleX) ?? "")} 倍"
                      + $"{((!sync || isNew ? item.ModePixel : mainWin.StgsMag.ModePixel) ? "、画素モード" : MainWindow.Stgs!.StgsMagnify.Extend ? "、画像モード" : null)}"
                      + $"、回転：{angle.ToString ("0.#")} 度\r\n"
                    : null;
                string? errStr = item.Error == null ? null : $"エラー内容：{item.Error}\r\n\r\n";
                // A synced item whose window shows no image gets a single line in place of capture
                // time, handle and process.
                string getStr = (sync && img == null ? "現在画像はありません。\r\n"
                    : $"画像取得：{Util.DateAgoStr(dateGot, now, false)}"
                      + $"\r\n{(hWnd == IntPtr.Zero ? null : $"hWnd：0x{(hWnd).ToInt64():X}、")}"
                      + $"プロセス：{procName} {procId}{procNS}\r\n"
                      + (img == null ? null
                        : $"{$"画像サイズ：{img.PixelWidth} x {img.PixelHeight}、"
                        }PIP 位置：{pip!.LocStr()}\r\n"));

                return
                    (errStr
                    + getStr
                    + mag
                    + $"本体画像に同期：{syncStr}"
                    + $"PIP 初回表示：{Util.DateAgoStr(item.Date, now, false)}{syncWk}"
                    );
            }

            /// <summary>
            /// 日付の新しさを表示するタイマーの間隔
            /// </summary>
            TimeSpan interval()
            {
                // Age runs from the newer of the capture date (only when synced) and the
                // first-show date. Refresh is every 3 s under a minute, 6 s under an hour, 6 min
                // under a day, and hourly beyond that, so the relative-time text stays roughly
                // current.
                TimeSpan em = now - (item.Sync && item.TgtDate > item.Date ? item.TgtDate : item.Date);
                return em < TimeSpan.FromMinutes (1) ? TimeSpan.FromSeconds (3)
                    : em < TimeSpan.FromHours (1) ? TimeSpan.FromMinutes (0.1)
                    : em < TimeSpan.FromDays (1) ? TimeSpan.FromHours (0.1)
                    : TimeSpan.FromHours (1);
            }

            var mData = new MsgBoxB.MBData
            {
                Owner = owner,
                Msg = infoMsg (item, pip),
                Title = TitleStr(item),
                Btns = MsgBoxB.MBBtns.Custom,
                BtnsS = new string[] { "削除", "表示切替", "閉じる" },
                BtnD = MsgBoxB.MBDBtn.Bt3,
                MsgImg = MsgBoxB.MBImage.None,
                OnNew = mb =>
                {
                    // The toggle dereferences pip, so it must stay disabled when there is no
                    // window.
                    mb.BtB.IsEnabled = pip != null; // ウインドウ非表示の場合は編集不可
                    tm = new DispatcherTimer
                    {
                        Interval = interval(),
                        IsEnabled = true,
                    };
                    tm.Tick += (s2, e2) =>
                    {
                        now = DateTime.Now;
                        mb.MsgA.Text = infoMsg(item, pip);
                        tm.Interval = interval();
                    };
                    // Stops the refresh once the box closes; for Pip owners the Pos handler stops
                    // it too, and a second Stop does no harm.
                    mb.Closing += (s3, e3) => tm?.Stop();
                },
                OnBtClick = (mb, sender, e) =>
                {
                    if (sender is Button sbtn && sbtn.Tag is MsgBoxB.MBResult res)
                    {
                        // Yes toggles the window and the item's Visible flag and leaves the box
                        // open; any other result closes it with that result.
                        if (res == MsgBoxB.MBResult.Yes)
                        {
                            bool pipShow = pip!.Visibility == Visibility.Visible;
                            pip.Visibility = pipShow ? Visibility.Hidden : Visibility.Visible;
                            item.Visible = !pipShow;
                        }
                        else
                        {
                            mb.MessageBoxResult = res;
                            mb.Close();
                        }
                    }
                },
                Pos = owner is Pip ? (MsgBoxB.MBDlg)(mb =>
                    {
                        // The box starts far off screen, at Top = cdOutScreen. It is placed by
                        // SetDialogLoc only after its first render, so it is never seen at its
                        // default position.
                        mb.Top = MainWindow.cdOutScreen;
                        mb.ContentRendered +=  (s1, e1) => { MainWindow.SetDialogLoc (mb, mb.Data.Owner, StgsPip.InfoPos); };
                        // The final box position is stored both for the next info box and in the
                        // common location setting.
                        mb.Closing += (s1, e1) =>
                        {
                            tm?.Stop();

                            Point p = new(mb.Left, mb.Top);
                            StgsPip.InfoPos = p;
                            MainWindow.Stgs!.LocCom = p;
                        };
                    }) : null,
            };
            // With a window, Close runs PipClosing, which deletes the item; without one, the item
            // is deleted directly.
            if (MsgBoxB.MBox(mData) == MsgBoxB.MBResult.OK)
            {
                if (pip != null)
                    pip.Close();
                else
                {
                    MainWindow.RemoveAndDeletePip(item, out string? errMsg);
                    if (errMsg != null)
                        MsgBoxB.MBox(errMsg, MsgBoxB.MBImage.Error);
                }
            }
        }
        #endregion

        #region 取得画像を本体画像に同期する処理

        /// <summary>
        /// 同期チェックのある PIP について更新作業を行う
        /// </summary>
        /// <returns></returns>
        internal static int UpdateSyncItem()
        {
            // Counts the synced items with windows that UpdateItem actually changed.
            int cnt = 0;
            foreach (CPipItem item in StgsPip.List)
            {
                if (item.Sync && item.Pip != null)
                {
                    if (UpdateItem(item))
                        cnt++;
                }
            }
            return cnt;
        }

        /// <summary>
        /// 同期チェックのある PIP について更新作業を行う
        /// </summary>
        /// <param name="item">対象</param>
        /// <returns>更新した？</returns>
        internal static bool UpdateItem(CPipItem item)
        {
            var mainWin = item.MainWin;
            // A missing window counts as the same image, so then only the capture date decides.
            bool isSameImg = item.Pip == null || item.Pip.Img.Source == mainWin.WinImg.Source;

            // Nothing changes when both the capture date and the image source already match the
            // main window.
            if ((item.TgtDate == mainWin.TgtDate) && isSameImg)
                return false;

            item.TgtDate = mainWin.TgtDate;
            item.TgtHWnd = mainWin.TgtHWnd;
            item.TgtProcId = mainWin.TgtProcId;
            item.TgtProcName = mainWin.TgtProcName;
            item.TgtInfo = mainWin.TgtInfo;
            item.Pip!.Title = TitleStr(item);
            return true;
        }

        #endregion

        /// <summary>
        /// PIP タイトルバーの文字列
        /// </summary>
        internal static string TitleStr(CPipItem item)
        {
            // "*" marks a synced item. Example: synced, hWnd 0x1A2B, process "app" gives "PIP*
            // 0x1A2B app", and an empty synced image gives the "no current image" title.
            string head = item.Sync ? "PIP*" : "PIP";
            if (item.Sync && item.Pip!.Img.Source == null)
                return $"{head} 現在画像なし";
            return $"{head} 0x{(item.TgtHWnd).ToInt64():X} {item.TgtProcName}";
        }

        #region メニュー

        void MenuHelpClick(object sender, RoutedEventArgs e) => MainWindow.ShowHelp(EHelp.Pip);

        void MenuShadowClick(object sender, RoutedEventArgs e) => SwitchShadow();

        void SwitchShadow()
        {
            // ApplyShadowAndCornerRadius(true) shifts the window, and muting IgnoreEvent keeps
            // that shift from being announced as a move.
            bool temp = IgnoreEvent;
            IgnoreEvent = true;
            bool ss = (Data.Shadow = !Data.Shadow);
            ApplyShadowAndCornerRadius(true);
            IgnoreEvent = temp;
            MenuShadow.IsChecked = ss;
        }

        void MenuCornerRadiusClick(object sender, RoutedEventArgs e) => SwitchCornerRadius();

        void SwitchCornerRadius()
        {
            bool cr = Data.CornerR = !Data.CornerR;
            // Passes false, so no fade or window shift is done for this toggle.
            ApplyShadowAndCornerRadius(false);
            MenuCornerR.IsChecked = cr;
        }

        void MenuShadowStgsClick(object sender, RoutedEventArgs e) => InputAndSetShadowParam(Keyboard.Modifiers);

        /// <summary>
        /// 数値入力
        /// </summary>
        void InputAndSetShadowParam(ModifierKeys mod)
        {
            // Shift edits this PIP only, Ctrl the defaults only, no modifier both; any other
            // combination does nothing.
            bool? thisShd = null;
            switch (mod) {
            case ModifierKeys.Shift:
                thisShd = true;
                break;
            case ModifierKeys.Control:
                thisShd = false;
                break;
            case ModifierKeys.None:
                break;
            default:
                return;
            }
            InputAndSetShadowParam(thisShd);
        }

        /// <summary>
        /// 影の設定値を入力。thisShd が null ならこの PIP と既定値、true ならこの PIP だけ、false なら既定値だけ
        /// </summary>
        void InputAndSetShadowParam(bool? thisShd)
        {
            // The prefilled values are the defaults when only the defaults are edited, and this
            // PIP's settings otherwise.
            CShadow src = thisShd == false ? StgsPip.Shadow : Data.ShdStgs;
            var mData = new MsgBoxB.MBData
            {
                Owner = this,
                Title = "影の設定",
                Msg = $"{(thisShd == null ? "この PIP と既定値" : thisShd == true ? "この PIP" : "既定値")}の影の設定値を入力します。\r\n\r\n"
                    + "書式は「不透明度、ぼかし半径、深さ、方向、幅、色、角の丸み」です。省略した項目は変更しません。\r\n"
                    + "すべて空白にすると既定値に戻します。",
                TBox = $"{src.Opacity:G3}, {src.BlurRadius:G3}, {src.Depth:G3}, {src.Direction:G3}, {src.Width:G3}, {MainWindow.ColorVal(src.Rgb)}, {src.CornerRadius:G3}",
                Btns = MsgBoxB.MBBtns.OKCancel,
                MsgImg = MsgBoxB.MBImage.None,
                Pos = new MsgBoxB.MBDlg(mb =>
                    {
                        mb.Top = MainWindow.cdOutScreen;
                        mb.ContentRendered += (s1, e1) => { MainWindow.SetDialogLoc(mb, mb.Data.Owner, StgsPip.InputPos); };
                        mb.Closing += (s1, e1) =>
                        {
                            Point p = new(mb.Left, mb.Top);
                            StgsPip.InputPos = p;
                            MainWindow.Stgs!.LocCom = p;
                        };
                    }),
                OnBtClick = (mb, sender, e) =>
                {
                    // Any button but OK closes without setting a result, so MBox does not return
                    // OK and nothing is applied.
                    if (!(sender is Button sbtn && sbtn.Tag is MsgBoxB.MBResult res && res == MsgBoxB.MBResult.OK))
                    {
                        mb.Close();
                        return;
                    }
                    string txt = Util.NormalizeString(mb.TbMsg.Text).Trim();
                    // Empty input resets to a new CShadow. Otherwise a clone of src is edited, so
                    // blank fields keep their values; example "0.5,,,,12" changes only opacity and
                    // width.
                    CShadow shd = txt.Length == 0 ? new CShadow() : src.Clone();
                    // Splits on both the ASCII comma and the Japanese comma "、".
                    string[] sa = txt.Length == 0 ? new string[0] : txt.Split(',', '、');
                    double[] va = { shd.Opacity, shd.BlurRadius, shd.Depth, shd.Direction, shd.Width, 0, shd.CornerRadius };
                    // More than seven fields shows an error and leaves the input box open.
                    if (sa.Length > va.Length)
                    {
                        MsgBoxB.MBox(mb, "値が多過ぎます。");
                        return;
                    }
                    for (int i = 0; i < sa.Length; i++)
                    {
                        string s = sa[i].Trim();
                        // Index 5 is the colour, parsed straight into shd.Rgb, so its slot in va
                        // is only a placeholder; an error names the 1-based field.
                        if (s.Length != 0 && !(i == 5 ? MainWindow.ParseColor(s, ref shd.Rgb) : double.TryParse(s, out va[i])))
                        {
                            MsgBoxB.MBox(mb, $"{i + 1} 番目の値（{s}）が不正です。");
                            return;
                        }
                    }
                    (shd.Opacity, shd.BlurRadius, shd.Depth, shd.Direction, shd.Width, shd.CornerRadius) = (va[0], va[1], va[2], va[3], va[4], va[6]);
                    // The result is handed back through Data.Tag, and read as mData.Tag after MBox
                    // returns OK.
                    mb.Data.Tag = shd;
                    mb.MessageBoxResult = MsgBoxB.MBResult.OK;
                    mb.Close();
                },
            };
            if (MsgBoxB.MBox(mData) != MsgBoxB.MBResult.OK)
                return;
            CShadow ns = (CShadow)mData.Tag;
            if (thisShd != true)
                StgsPip.Shadow = ns.Clone();
            if (thisShd != false)
            {
                Data.ShdStgs = ns;
                // true allows the window to shift, since a new width can change the border.
                ApplyShadowAndCornerRadius(true);
            }
        }

        #endregion

        #region ウインドウの影

        /// <summary>
        /// 四隅の角を丸める
        /// </summary>
        internal void ApplyShadowAndCornerRadius(bool adjLoc)
        {
            bool shadow = Data.Shadow;
            var stgs = Data.ShdStgs;

            double borderBef = BorderThickness.Left;
            // The border is the shadow width while the shadow is on and 0 when it is off.
            double borderAft = shadow ? stgs.Width : 0;

            if (borderAft != borderBef)
            {
                if (adjLoc)
                {
                    // Made transparent and pumped with DoEvents so the relayout after the border
                    // change is not seen before the shift below.
                    Opacity = 0;
                    Util.DoEvents();
                }
                BorderThickness = new Thickness (borderAft);

                if (adjLoc)
                { // 影を表示する、しないの場合
                    // Shifting by the border difference keeps the image at the same place on
                    // screen. Example: turning a width-10 shadow on gives sa = -10, so the window
                    // moves 10 up and left; turning it off moves it 10 back.
                    double sa = borderBef - borderAft;
                    bool tempIgn = IgnoreEvent;
                    IgnoreEvent = true;
                    Left += sa;
                    Top += sa;
                    IgnoreEvent = tempIgn;

                    Opacity = 1;
                }
            }

            RectGeo.RadiusX = Data.CornerR ? stgs.CornerRadius : 0;
            RectGeo.RadiusY = Data.CornerR ? stgs.CornerRadius : 0;

            // The shadow is hidden by zero opacity while the other effect values are still
            // applied.
            DsePip.Opacity = shadow ? stgs.Opacity : 0;
            DsePip.BlurRadius = stgs.BlurRadius;
            DsePip.ShadowDepth = stgs.Depth;
            DsePip.Direction = stgs.Direction;

            // Rgb is packed as 0xRRGGBB; example 0x336699 gives R 0x33, G 0x66, B 0x99.
            int rgb = Data.ShdStgs.Rgb;
            DsePip.Color = Color.FromRgb (
                (byte) ((rgb >> 16) & 0xff),
                (byte) ((rgb >> 8) & 0xff),
                (byte) (rgb & 0xff));
        }

        #endregion
        #region Property

        /// <summary>
        /// RectGeo 用
        /// </summary>
        public Rect RectPip => new(0, 0, Img.ActualWidth, Img.ActualHeight);

        #endregion

        #region 移動アナウンス

        /// <summary>
        /// 移動アナウンス
        /// </summary>
        void PipLocationChanged(object sender, EventArgs e)
        {
            // Announces only user moves: code moves set IgnoreEvent, and StgsPip.Ack can turn all
            // announcements off.
            if (IgnoreEvent || !StgsPip.Ack)
                return;
            ShowAck (LocStr());
        }

        /// <summary>
        /// 画像サイズが変更されたら
        /// </summary>
        void ImgSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            OnPropertyChanged("RectPip");
        }

        #endregion

        #region 同期解除

        /// <summary>
        /// 同期解除
        /// </summary>
        internal static void UnSync (MainWindow mainWin)
        {
            // Acts only on synced items that belong to the given main window.
            var list = StgsPip.List;
            for (int k = list.Count - 1; k >= 0; k--)
            {
                var item = list[k];
                if (item.Sync && item.MainWin == mainWin)
                {
                    Pip pip = item.Pip!;
                    // Bindings are cleared first so the direct assignments below are not replaced
                    // by bound values.
                    BindingOperations.ClearBinding(pip.Img, Image.SourceProperty);
                    BindingOperations.ClearBinding(pip.StImg, ScaleTransform.ScaleXProperty);
                    BindingOperations.ClearBinding(pip.StImg, ScaleTransform.ScaleYProperty);
                    BindingOperations.ClearBinding(pip.RtImg, RotateTransform.AngleProperty);

                    var mw = item.MainWin;
                    item.Sync = false;
                    // The item takes over the main window's pixel mode, because it no longer reads
                    // it through sync.
                    item.ModePixel = mw.StgsMag.ModePixel;

                    bool scale = mw.SctWinImg.ScaleX != 1 || mw.SctWinImg.ScaleY != 1;
                    // An angle of 360 counts as unrotated, the same as 0.
                    bool angle = ( mw.RtWinImg.Angle != 0 && mw.RtWinImg.Angle != 360 );
                    // When the main window is scaled or rotated, MainWindow.ApplyWinImg runs
                    // before WinImg.Source is copied.
                    if (scale || angle)
                        mw.ApplyWinImg (scale, angle);

                    pip.Img.Source = mw.WinImg.Source;
                    // The PIP's own transforms are reset to identity, so it shows WinImg.Source as
                    // it is after the step above.
                    pip.StImg.ScaleX = 1;
                    pip.StImg.ScaleY = 1;
                    pip.RtImg.Angle = 0;

                    // Without a new capture UpdateItem leaves the title, which still shows the
                    // synced mark.
                    if (!UpdateItem (item))
                        pip.Title = TitleStr(item);
                }
            }
        }

        #endregion
    }
    #endregion
}
