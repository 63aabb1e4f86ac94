/*
 * Lists windows in a menu, turns key presses into image commands, pastes images from the
 * clipboard, opens more main windows, finds the window under the cursor and relaunches the
 * program. EnumWindow fills LsWin through CEnumWindows. UpdateEnumMenu then turns LsWin into menu
 * items, and each item's click sends its hex handle string to ShowImage, which writes it into
 * TbWinHandle. Key commands are split in two: MainPreviewKeyDown records the key and a deadline,
 * and MainPreviewKeyUp acts only if the same key comes up in time. StartAs can close every main
 * window before starting a new process as the desktop user, as admin, or plainly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Serialization;
using System.Xml.Schema;
using Library;
using System.Windows.Media.Effects;
using Microsoft.Win32;


namespace WinImage
{
    #region MainWindow

    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged, ICommand
    {
        /// <summary>
        /// Returns how many windows are shown. Menu slots from MenuEnumWinIndex onward are reused
        /// or appended, and unused ones are collapsed. If LsWin is null, no item is touched and 0
        /// is returned.
        /// </summary>
        int UpdateEnumMenu()
        {
            MenuEnumCount = 0;
            bool ready = ReadyWinImg;

            if (LsWin != null)
            {
                bool isChild = LsWinHandle != IntPtr.Zero;
                // Items show a leading marker and keep the menu open only for a child list with
                // enumKeep set.
                bool keep = enumKeep && isChild;
                MenuEnumTop.ToolTip = MenuEnumChild.ToolTip = null;

                for (int i = 0; i < LsWin.Count; i++)
                {
                    CWin win = LsWin[i];
                    ref NativeMethods.RECT rect = ref win.Rect;
                    if (!EnumHidden && !win.Visible) continue; // EnumHidden.Visible
                    // Untitled windows are filtered only in top-level lists; child lists always
                    // keep them, which is why MenuEnumNoTitle is disabled below for child lists.
                    if (!isChild && !EnumNoTitle && win.Text == null) continue; // win.Text
                    if (!EnumSize0 && (rect.Width == 0 || rect.Height == 0)) continue; // rect
                    if (!EnumError && win.Error != null) continue; // win.Error

                    MenuItem mi;
                    // Maps the visible count to a menu slot: with MenuEnumWinIndex 5, the third
                    // shown window goes to slot 7.
                    int index = MenuEnumWinIndex + MenuEnumCount;
                    if (index < MenuEnum.Items.Count)
                    {
                        mi = (MenuItem)MenuEnum.Items[index];
                        mi.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        mi = new MenuItem();
                        // The handler is attached once, when the item is created, and reads Tag at
                        // click time, so a reused item opens whatever handle it holds now. Shift
                        // opens the window in a new main window, and the rebuild moves the check
                        // mark.
                        mi.Click += (sndr, ea) =>
                        {
                            MenuItem mic = sndr as MenuItem;
                            if (mic == null) return;
                            if (!(mic.Tag is string tag)) return;
                            ShowImage(tag, Keyboard.Modifiers == ModifierKeys.Shift);
                            UpdateEnumMenu();
                        };
                        MenuEnum.Items.Add(mi);
                    }
                    string hStr = $"0x{win.hWnd.ToInt64():X}";
                    // One arrow per Level, so a level-2 window reads "➔➔0x1A2B proc title"; a
                    // window with an Error shows "(error)" instead of its title.
                    string header = (keep ? "・" : null) + new string('➔', win.Level) + hStr + " " + win.ProcName + " " + (win.Error == null ? win.Text : "(error)");
                    // The hidden note appears only while hidden windows are being listed. A
                    // minimized window gets a marker instead of the {left,top,order  WxH} block,
                    // and the error text is added on a new line.
                    string toolTip = $"PID {win.ProcId}" + 
                        (EnumHidden && !win.Visible ? "、非表示" : null) + 
                        ((win.Style & WS_MINIMIZE) != 0 ? "、最小化" : $"、{{{rect.Left},{rect.Top},{win.Order}  {rect.Width}x{rect.Height}}}"+ (win.Error == null ? null : "\n" + win.Error));

                    // Long headers are cut to 48 through LimitWidth, then an access-key suffix
                    // built from MenuEnumCount and the given character set is appended.
                    mi.Header = Util.LimitWidth(header, 48, "..") + $" (_{Util.sSck(MenuEnumCount, "ABDEFGIJKLMOPQUVWXYZ1234567890")})";
                    mi.ToolTip = toolTip;
                    mi.Tag = hStr;
                    mi.StaysOpenOnClick = keep;
                    // Only the current target is checked, and only while an image is ready.
                    mi.IsChecked = ready && win.hWnd == TgtHWnd;
                    MenuEnumCount++;
                }

                UpdateEnumMenuHeader();
                MenuEnumNoTitle.IsEnabled = !isChild;

                // Collapses slots left over from an earlier, longer list.
                for (int i = MenuEnumWinIndex + MenuEnumCount; i < MenuEnum.Items.Count; i++)
                    ((MenuItem)MenuEnum.Items[i]).Visibility = Visibility.Collapsed;
            }

            return MenuEnumCount;
        }

        /// <summary>
        /// Does nothing while the header is hidden; otherwise shows the scope, shown versus total
        /// count, and the age and time of the last enumeration.
        /// </summary>
        void UpdateEnumMenuHeader()
        {
            if (MenuEnumHeader.Visibility != Visibility.Visible) return;

            MenuEnumHeader.Header =
                (LsWinHandle != IntPtr.Zero ?
                    $"0x{LsWinHandle.ToInt64():X} 子ウインドウ" : "トップレベル") +

                $"  全 {LsWin.Count} 中 {MenuEnumCount}、{Util.Ago(LsWinDate)}（{LsWinDate:MM/dd HH:mm}）";
        }

        /// <summary>
        /// With newMain, the image is shown in a freshly created window by calling this method
        /// again there with newMain false. Otherwise the target is set by writing a handle string
        /// into TbWinHandle.
        /// </summary>
        void ShowImage(object obj, bool newMain)
        {
            if (newMain)
            {
                MainWindow nwin = NewMainWindow();
                nwin.Show();
                nwin.ShowImage(obj, false);
            }
            else
            {
                HideQrBarLoc(true);
                if (PickMeasure.HasFlag(EPickMeasure.Direct))
                    SetPickMeasureOff();

                string hStr;

                if (obj is CHistory his)
                {
                    // A desktop history entry with an area is captured again directly and never
                    // goes through TbWinHandle.
                    if (his.Desktop && his.Area != null)
                    {
                        GetImgArea(his.Area, false, his.Hide);
                        return;
                    }

                    hStr = his.HandleStr;
                }
                else if (obj is string str1)
                {
                    hStr = str1;
                }
                else throw new Exception("ShowImage(): ojb 不正。" + obj.GetType().Name);

                // Clearing first makes the text-change handling run even when the same handle is
                // entered again.
                TbWinHandle.Text = null; // 同じでも発火
                TbWinHandle.Text = hStr;
            }
        }

        /// <summary>
        /// Does nothing in PickColor command mode.
        /// </summary>
        void MainPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (CArg.Cmd == ECmd.PickColor) return;

            ModifierKeys mod = Keyboard.Modifiers;
            Key key = e.Key;

            HandleKeyDown(); return;
            void HandleKeyDown()
            {
                if (key == Key.F1)
                {
                    // F1 help is handled before the TextBox check, so it works even while typing.
                    ShowHelp(EHelp.Main, mod == ModifierKeys.Shift); e.Handled = true; return;
                }

                if (e.Source is System.Windows.Controls.TextBox) return;
                if (e.Source is MenuItem) return; // とりあえず回避

                // Back, arrows and B are used only by pick/measure mode and are marked handled
                // there. Every other key is only recorded with a deadline cdDownKey seconds ahead
                // and left unhandled, so MainPreviewKeyUp decides.
                if (key.In(Key.Back, Key.Left, Key.Right, Key.Up, Key.Down, Key.B))
                {
                    if (PickMeasure == EPickMeasure.Off) return;
                    PickMeasurePreviewKeyDown(sender, e);
                }
                else { DownKey = key; DownKeyD = DateTime.Now.AddSeconds(cdDownKey); return; }
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// 押したキーと離したキーが同じで、押してから 3 秒以内の時のみ処理する。
        /// </summary>
        void MainPreviewKeyUp(object sender, KeyEventArgs e)
        {
            DateTime now = DateTime.Now;
            ModifierKeys mod = Keyboard.Modifiers;
            Key key = e.Key;

            if (e.Source is System.Windows.Controls.TextBox) return;
            if (e.Source is MenuItem) return; // とりあえず回避
            // Ignores a key-up that doesn't match the recorded key or comes after DownKeyD.
            if (DownKey != key || now > DownKeyD) return;

            // Pick/measure processing gets the first chance, and a key it handles goes no further.
            if (Stgs.PickMeasure != EPickMeasure.Off)
            {
                PickMeasurePreviewKeyProc(false, sender, e);
                if (e.Handled) return;
            }

            // In PickColor command mode, only the pick/measure processing above applies.
            if (CArg.Cmd == ECmd.PickColor) return;

            // Cases that act end with break and reach the final Handled; a return leaves the key
            // unhandled, mostly for unsupported modifiers.
            switch (key)
            {
                case Key.D4: // 四隅の角を丸める
                    // None, Shift and Control are passed on to RoundCorner; other modifiers do
                    // nothing.
                    if (!ReadyWinImg) WriteStatus("四隅の角を丸める画像がありません。", true, false);
                    else if (mod == ModifierKeys.None || mod == ModifierKeys.Shift || mod == ModifierKeys.Control)
                        RoundCorner(mod);
                    else return;
                    break;

                case Key.E: // メジャー
                    BtMeasureClick(null, null);
                    break;

                case Key.M: // マウス位置ウインドウ画像
                {
                    // Stops the timer and leaves direct pick mode before capturing. Passing true
                    // lets titled windows of this process be chosen.
                    StopTimer();
                    if (PickMeasure.HasFlag(EPickMeasure.Direct)) SetPickMeasureOff();

                    IntPtr hWnd = GetMouseLocWindow(Desktop, true); // マウス位置にあるウインドウ
                    if (hWnd == IntPtr.Zero)
                    {
                        WriteStatus("マウス位置にウインドウがありません。", true, true);
                        return;
                    }

                    // Shift: 新しいウインドウで表示。
                    ShowImage($"0x{hWnd.ToInt64():X}", mod == ModifierKeys.Shift);
                }
                break;

                case Key.K: // カラー
                    BtMakeColorClick(null, null);
                    break;

                case Key.P: // ピクセル位置の RGB 取得
                    BtPickColorClick(null, null);
                    break;

                case Key.R: // 矩形画像取得
                    // Shift and the absence of Control become the two flags of GetImgArea.
                    GetImgArea(null, mod.HasFlag(ModifierKeys.Shift), !mod.HasFlag(ModifierKeys.Control));
                    break;

                case Key.G: // マージン付加
                    if (mod == ModifierKeys.Control) MenuInputClick(MenuQrBarMarginStg, null);
                    else if (mod == ModifierKeys.None || mod == ModifierKeys.Shift)
                    {
                        if (!ReadyWinImg) WriteStatus("マージン付加すべき画像がありません。", true, false);
                        else if (mod == ModifierKeys.None)
                        {
                            // Plain G adds a fixed 10-pixel margin on all four sides.
                            int m = 10; QrBarApplyMargin(m, m, m, m);
                            WriteStatus($"上下左右に {m} 画素分マージン付加", false, true);
                        }
                        else MenuInputClick(MenuQrBarMarginInput, null); // インプット
                    }
                    else return;
                    break;

                case Key.T: // トリミング
                    if (mod == ModifierKeys.Control) MenuInputClick(MenuQrBarTrimStg, null);
                    else if (mod == ModifierKeys.None || mod == ModifierKeys.Shift)
                    {
                        if (!ReadyWinImg) WriteStatus("トリミングすべき画像がありません。", true, false);
                        else if (mod == ModifierKeys.None) ImgTrimAuto(false);
                        else MenuInputClick(MenuQrBarTrim, null); // インプット
                    }
                    else return;
                    break;

                case Key.OemQuestion: // ステータスタイトルのヘルプ
                {
                    if (mod != ModifierKeys.Shift) return;
                    // The help topic follows the active mode: Color first, then Measure, else
                    // Main.
                    ShowHelp(PickMeasure.HasFlag(EPickMeasure.Color) ? EHelp.Color : PickMeasure.HasFlag(EPickMeasure.Measure) ? EHelp.Measure : EHelp.Main, false);
                }   break;

                case Key.A: // アクティブを尊重。非アクティブの保持
                    GetWinImageAndShowActive(mod);
                    break;

                case Key.C: // copy
                    if (mod != ModifierKeys.Control && mod != ModifierKeys.None) return;
                    CopyImage();
                    break;

                case Key.L: // カラーリスト表示切替
                    SwitchShowHideColorList(sender);
                    break;

                case Key.V: // 貼り付け
                    if (mod != ModifierKeys.Control && mod != ModifierKeys.None) return;
                    // When the handle box has focus, V is left for it to paste text.
                    if (TbWinHandle.IsFocused) return; // コード：ペースト
                    PasteImage();
                    break;

                case Key.Escape:
                    // Escape stops the timer, resets the repeat index, asks any BackPlate to
                    // cancel, and leaves pick/measure mode.
                    StopTimer(); RepeatIndex = 0;
                    if (BackPlate != null) BackPlate.Cancel = true; // 切替時キャンセル

                    if (Stgs.PickMeasure != EPickMeasure.Off)
                        SetPickMeasureOff(); // これで終わる
                    break;

                case Key.I:
                    MenuButtonIcon = !MenuButtonIcon;
                    break;

                case Key.Q: // QR バーをデコード、Shift: エンコード
                    if (mod == ModifierKeys.Shift)
                        EncodeQrBar();
                    else
                        DecodeQrBar();
                    break;

                case Key.N: // 画像情報
                    // Only in the development environment.
                    if (CMy.DevEnv) ShowImgInfo(Keyboard.Modifiers == ModifierKeys.Shift);
                    break;

                default:
                    return;
            };

            // Reached only through a case's break.
            e.Handled = true; // ここに来る場合 return;
        }

        /// <summary>
        /// Returns false after reporting when the clipboard yields an error; a warning is appended
        /// to the success message.
        /// </summary>
        bool PasteImage()
        {
            var imgSrc = Util.GetImageFromClipboard(out string error, out string warn);
            if (error != null) { WriteStatus(error, true, true); return false; }

            ResetImage(EResetImage.Timer | EResetImage.Image | EResetImage.Default);

            WinImg.Source = imgSrc;

            // The previous bitmap is disposed before it is replaced.
            BmpLast?.Dispose();
            BmpLast = Util.BitmapFromBitmapSource(imgSrc);
            // The area covers the whole image: a 640x480 paste gives {0,0,640,480}.
            RectBmp = new NativeMethods.RECT() { Left = 0, Right = (int)imgSrc.Width, Top = 0, Bottom = (int)imgSrc.Height };
            RectBmpPos = false;

            // A paste is recorded as this process with a zero handle, so it is treated as an image
            // with no source window.
            TgtDate = DateTime.Now;
            TgtProcName = CMy.Name; // 貼り付け
            TgtHWnd = IntPtr.Zero;
            TgtProcId = CMy.Proc.Id;
            TgtInfo = "paste";
            OnPropertyChanged("ReadyWinImg");

            // The save tooltip is refreshed only when a file-name mode is set.
            if (StgsSave.Name != EFileName.Empty && StgsSave.Name != EFileName.None) SetBtSaveTip();

            WriteStatus("貼り付け " + RectBmpText() + (warn == null ? null : " " + warn), false, true);

            Pip.UpdateSyncItem();
            return true;
        }

        /// <summary>
        /// Static toggle: hides the shared ColorList if it is visible; otherwise shows it next to
        /// MainWinPm or, without it, the sender's window.
        /// </summary>
        static void SwitchShowHideColorList(object sender)
        {
            if (ColorList != null && ColorList.IsVisible)
            {
                ColorList.Hide();
                return;
            }

            MainWindow ow = MainWinPm ?? (MainWindow)GetWindow((DependencyObject)sender);
            ShowPickColorList(ow, RectArea(ow));
        }

        void MenuNewWindowClick(object sender, RoutedEventArgs e)
        {
            // Shift carries the current image to the new window only if one is ready.
            InheritImg = ReadyWinImg && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            NewMainWindow().Show();
        }

        /// <summary>
        /// Settings are saved first; a save error is shown, but the window is still created.
        /// </summary>
        MainWindow NewMainWindow()
        {
            SaveStgs(out string error);
            if (error != null) ShowError(error, "NewMainWindow() SaveStgs()");
            return new MainWindow(this, out _);
        }

        void MenuExitClick(object sender, RoutedEventArgs e)
        {
            // Shift skips saving settings on exit.
            if (Keyboard.Modifiers == ModifierKeys.Shift) SaveStgsExit = false;
            Exit();
        }

        /// <summary>
        /// With no registered main windows, MainWin0 is closed and any exception is ignored.
        /// Otherwise windows are closed from the last index down, so entries leaving LsMain during
        /// Close can't cause one to be skipped.
        /// </summary>
        internal static void Exit() // 全終了
        {
            if (LsMain.Count == 0)
            {
                try { MainWin0.Close(); } catch { } // InitializeComponent(); で終了した場合
                return;
            }
            for (int i = LsMain.Count - 1; i >= 0; i--) LsMain[i].Close();
        }

        void MenuEnumClick(object sender, RoutedEventArgs e)
        {
            bool child = sender == MenuEnumChild;
            // A child list needs a live target window; a stale handle is named in the message.
            if (child && (TgtHWnd == IntPtr.Zero || !NativeMethods.IsWindow(TgtHWnd)))
            {
                MsgBoxB.MBox(this, "子ウインドウ列挙の前に、親ウインドウを指定する必要があります。" +
                    (TgtHWnd != IntPtr.Zero ? $"\n（現在保持している親ウインドウ 0x{TgtHWnd.ToInt64():X} は無効です）" : null));
                return;
            }

            MenuEnumHeader.Visibility = Visibility.Visible;
            MenuEnumHeader.Header = (child ? "子ウインドウ" : "トップレベル") + "列挙中 …";
            // Lets the "enumerating" header render before the blocking enumeration.
            Util.DoEvents(DispatcherPriority.Background);
            EnumWindow(child, ref LsWin);
            UpdateEnumMenu();
        }

        /// <summary>
        /// Reuses the caller's list, or creates it if null. LsWinHandle records the parent handle
        /// for child lists and zero for top-level lists, which is how the menu code tells them
        /// apart.
        /// </summary>
        void EnumWindow(bool child, ref List<CWin> lsWindow)
        {
            CEnumWindows c = new CEnumWindows()
            {
                child = child, order = -1,
                hDesktop = child ? IntPtr.Zero : Util.HDesktop.hWnd,
                backDt = false
            };

            if (lsWindow == null) lsWindow = new List<CWin>(); else lsWindow.Clear();
            c.lsWin = lsWindow;

            LsWinHandle = c.child ? TgtHWnd : IntPtr.Zero;
            c.pcDirect = PcDirect != null ? new WindowInteropHelper(PcDirect).Handle : IntPtr.Zero;

            // 列挙
            if (!c.child) NativeMethods.EnumWindows(c.EnumProc, 0);
            else NativeMethods.EnumChildWindows(TgtHWnd, c.EnumProc, 0);

            LsWinDate = DateTime.Now;
            {
                ItemCollection ics = MenuEnum.Items;
                // Walks up from the last item and collapses everything below MenuEnumHeader, so
                // stale entries vanish until UpdateEnumMenu runs.
                for (int i = ics.Count - 1; i >= 0; i--)
                {
                    MenuItem mi = ics[i] as MenuItem;
                    if (mi == MenuEnumHeader) break;

                    mi.Visibility = Visibility.Collapsed;
                }
            }
        }


        /// <summary>
        /// マウス位置にあるウインドウのハンドルを返す。
        /// </summary>
        internal IntPtr GetMouseLocWindow(bool dt, bool my)
        {
            // Reports a Win32 error and returns zero if the cursor position can't be read.
            if (!NativeMethods.GetCursorPos(out NativeMethods.POINT pt))
            {
                ShowError("マウス位置を取得できません。\n" + Util.sWin32Error(), "GetMouseLocWindow()");
                return IntPtr.Zero;
            }
            int x = pt.X, y = pt.Y;

            // With dt true the desktop check can never match. With dt false, reaching the desktop
            // window stops the search and returns zero.
            IntPtr hDesktop = dt ? IntPtr.Zero : Util.HDesktop.hWnd;

            IntPtr hPcDirect = PcDirect != null ? PickColorDirect.WinIntopHelper.Handle : IntPtr.Zero;
            IntPtr win = IntPtr.Zero;

            // The callback saves the first window that passes every check in win and stops the
            // enumeration by returning false.
            NativeMethods.EnumWindows(EnumProc, 0);
            return win;

            bool EnumProc(IntPtr hWnd, int lParam)
            {
                //--------------- ピック直接 除外
                if (hWnd == hPcDirect) return true;

                //--------------- 不可視
                if (!NativeMethods.IsWindowVisible(hWnd)) return true;

                //--------------- Library.Util.HDesktop 除外
                if (hWnd == hDesktop) return false;

                //--------------- クローク
                if (NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA.CLOAKED, out int val, NativeMethods.SizeOfInt) != 0 || val != 0)
                    return true;

                if (!NativeMethods.GetWindowRect(hWnd, out NativeMethods.RECT r)) return true;
                // Bounds are inclusive, so a cursor on the right or bottom edge still counts.
                if (!(x >= r.Left && x <= r.Right && y >= r.Top && y <= r.Bottom)) return true; // マウス位置を含まない

                //--------------- 自プロセス
                if (NativeMethods.GetWindowThreadProcessId(hWnd, out uint pId) == 0) return true;
                // Windows of this process are skipped unless my is true, and even then only titled
                // ones are allowed.
                if (pId == CMy.Proc.Id)
                {
                    if (!my) return true;

                    // タイトルのない自ウインドウを除外。
                    if (Util.GetWinText(hWnd, out string text) != 0 || string.IsNullOrEmpty(text)) return true;
                } //---------------
                
                win = hWnd;
                return false;
            }
        }

        internal void Restart(out string error)
        {
            // Plain relaunch with the current arguments, after closing every window.
            StartAs(ERestartOpt.None, string.Join(" ", App.Args), true, out error);
        }

        /// <summary>
        /// Admin or desktop-user relaunch. On failure, shows the error, adds an exit notice when
        /// exit is set, and returns false.
        /// </summary>
        bool StartAs(bool adm, bool exit)
        {
            ERestartOpt opt = adm ? ERestartOpt.Admin : ERestartOpt.DtUser;
            StartAs(opt, string.Join(" ", App.Args), exit, out string error);

            if (error == null) return true;

            System.Windows.MessageBox.Show(error + (exit ? "\r\n\r\n" + CMy.Name + " を終了します。" : null),
                CMy.Name, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return false;
        }

        internal void StartAs(ERestartOpt opt, string arg, bool exit, out string error)
        {
            error = null;
            // Windows are closed before the launch is tried, so a failed launch still leaves them
            // closed.
            if (exit) Exit();

            if (opt == ERestartOpt.DtUser)
            {
                if (!Principal.RunAsDesktopUser(CMy.ExePath, arg))
                {
                    error = Util.sWin32Error();
                    // Falls back to the method name when no Win32 error text is available.
                    if (string.IsNullOrEmpty(error)) error = "RunAsDesktopUser()";
                }
            }
            else
            {
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = CMy.ExePath,
                    Arguments = arg
                };
                if (opt == ERestartOpt.Admin)
                {
                    // The RunAs verb needs shell execution to ask for elevation.
                    psi.Verb = "RunAs";
                    psi.UseShellExecute = true;
                }

                System.Diagnostics.Process proc = null;
                try { proc = System.Diagnostics.Process.Start(psi); }
                catch (Exception e) { error = e.Message; }
                finally { proc?.Dispose(); }
            }
            // Marks the run as failed whenever an error was produced.
            CMy.Error = error != null;
        }

        void MenuAdminUserClick(object sender, RoutedEventArgs e)
        {
            // MenuAdmin relaunches as admin; any other sender relaunches as the desktop user. Both
            // exit.
            StartAs(sender == MenuAdmin, true);
        }
    }
    #endregion
}
