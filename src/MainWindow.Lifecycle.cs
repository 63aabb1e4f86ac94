/*
 * Holds the settings-bound properties, fields, constructor and load/close handlers of the main
 * window, one of which may be open several times. Most properties read and write the shared Stgs,
 * StgsMag and StgsRot settings and raise change notifications, either on this window or on every
 * window in LsMain, so that menus in all windows stay in step. The constructor registers the
 * window in LsMain, and the first window also sets up application-wide state. It then restores
 * settings, reads the command line and may end the process. MainWinLoaded finishes setup according
 * to CArg.Cmd and carries out one-shot commands such as copy or save. MainWinClosing tears down
 * per-window resources, and when the last window goes it releases shared resources and saves the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Library;
using DragEventArgs = System.Windows.DragEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Win = Library.NativeMethods;

namespace WinImage
{
    public partial class MainWindow : Window, INotifyPropertyChanged, ICommand
    {
        #region 設定 - メニューにバインド

        /// <summary>
        /// The value lives in the shared Stgs, not in this window, and the change notification is
        /// passed on through OnPropertyChangedAllMw.
        /// </summary>
        public bool Munsell {
            get { return Stgs.Munsell; }
            set {
                Stgs.Munsell = value;
                OnPropertyChangedAllMw("Munsell");
            }
        }

        public bool Brightness {
            get { return Stgs.Brightness; }
            set {
                Stgs.Brightness = value;
                OnPropertyChangedAllMw("Brightness");
            }
        }

        public bool ColorNameLoc {
            get { return Stgs.ColorNameLoc; }
            set {
                Stgs.ColorNameLoc = value;
                OnPropertyChangedAllMw("ColorNameLoc");
            }
        }

        public bool WorkingArea {
            get { return Stgs.WorkingArea; }
            set {
                Stgs.WorkingArea = value;
                OnPropertyChangedAllMw("WorkingArea");
            }
        }

        /// <summary>
        /// Notification goes to every window in LsMain, this one included, because each binds to
        /// the same shared setting.
        /// </summary>
        public bool ShowDpiScaled {
            get { return Stgs.ShowDpiScaled; }
            set {
                Stgs.ShowDpiScaled = value;
                foreach (MainWindow mw in LsMain)
                    mw.OnPropertyChanged("ShowDpiScaled");
            }
        }

        /// <summary>数値の色文字先頭 EColorPrefix</summary>
        internal EColorPrefix ColorPrefix {
            get { return Stgs.ColorPrefix; }
            set {
                // One stored prefix backs the five bool properties below and the tooltip, so every
                // window is told about all six; changing one prefix also changes what the other
                // bools read.
                Stgs.ColorPrefix = value;
                foreach (MainWindow mw in LsMain) {
                    mw.OnPropertyChanged(nameof(ColorPrefixSet));
                    mw.OnPropertyChanged(nameof(ColorPrefixNone));
                    mw.OnPropertyChanged(nameof(ColorPrefix0X));
                    mw.OnPropertyChanged(nameof(ColorPrefixSharp));
                    mw.OnPropertyChanged(nameof(ColorPrefixAmp));
                    mw.OnPropertyChanged(nameof(ShadowBackColorTip));
                }
            }
        }

        public bool ColorPrefixSet {
            // True for any prefix other than None, so it stays checked whichever concrete prefix
            // is selected.
            get { return ColorPrefix != EColorPrefix.None; }
            set { ColorPrefix = EColorPrefix.X; }
        }

        public bool ColorPrefixNone {
            get { return ColorPrefix == EColorPrefix.None; }
            // Clearing a specific prefix falls back to a neighbour: ColorPrefixNone = false
            // selects X, while clearing X, Sharp or Amp selects None. For example,
            // ColorPrefixSharp = false leaves ColorPrefix at None.
            set { ColorPrefix = value ? EColorPrefix.None : EColorPrefix.X; }
        }

        public bool ColorPrefix0X {
            get { return ColorPrefix == EColorPrefix.X; }
            set { ColorPrefix = value ? EColorPrefix.X : EColorPrefix.None; }
        }

        public bool ColorPrefixSharp {
            get { return ColorPrefix == EColorPrefix.Sharp; }
            set { ColorPrefix = value ? EColorPrefix.Sharp : EColorPrefix.None; }
        }

        public bool ColorPrefixAmp {
            get { return ColorPrefix == EColorPrefix.Amp; }
            set { ColorPrefix = value ? EColorPrefix.Amp : EColorPrefix.None; }
        }

        /// <summary>ス影背 ツールチップ用</summary>
        public string ShadowBackColorTip { get { return ColorVal(ShadowBackColor); } }

        /// <summary>背戻時間 ツールチップ用</summary>
        public string BackPanelDelayTip { get { return $"{BackPanelDelay:#,0.###} 秒"; } }

        #endregion

        #region メニュー カスタムー色比較 コントロールにバインド

        public string CieDe2000KLCHTip {
            get {
                // G4 keeps at most four significant digits, so a factor of 1.23456 is shown as
                // 1.235.
                return $"明度差 {Stgs.CieDe2000KL:G4}、彩度差 {Stgs.CieDe2000KC:G4}、色相差 {Stgs.CieDe2000KH:G4}";
            }
        }

        public string WindowDelayTip { get { return $"{Stgs.WindowDelay} ミリ秒"; } }

        #endregion

        #region メニュー 状態にバインド

        public string MenuRgbHeader {
            get {
                // Only the RGB bits of the monitored colour flags decide the header. No RGB bit
                // gives plain "RGB", and a single known flag gives its own text. RgbDec shows 0-1
                // or 0-100 depending on Stgs.Range1, and any other combination is described by
                // ColorValueStr.
                var moni = ColorMoniValue();
                var moniRgb = moni & EColorV.RgbMask;
                string mh;
                switch (moniRgb) {
                    case EColorV.None: mh = "RGB"; break;
                    case EColorV.RgbHex: mh = "RGB 16 進"; break;
                    case EColorV.Rgb255: mh = "RGB 0-255"; break;
                    case EColorV.RgbDec: mh = "RGB 0-" + (Stgs.Range1 ? "1" : "100"); break;
                    default: mh = "RGB " + ColorValueStr(moniRgb); break;
                }
                // In a WPF menu header the underscore marks G as the access key.
                return mh + " (_G)";
            }
        }

        /// <summary>
        /// True when any RGB bit is set, whichever format it is.
        /// </summary>
        public bool ColorMoniRgb { get { return (ColorMoniValue() & EColorV.RgbMask) != 0; } }

        public bool ColorMoniRgbHex { get { return ColorMoniValue().HasFlag(EColorV.RgbHex); } }

        public bool ColorMoniRgb255 { get { return ColorMoniValue().HasFlag(EColorV.Rgb255); } }
        public bool ColorMoniRgbDec { get { return ColorMoniValue().HasFlag(EColorV.RgbDec); } }
        public bool ColorMoniHsl { get { return ColorMoniValue().HasFlag(EColorV.HSL); } }
        public bool ColorMoniHsv { get { return ColorMoniValue().HasFlag(EColorV.HSV); } }
        public bool ColorMoniCmyk { get { return ColorMoniValue().HasFlag(EColorV.CMYK); } }
        public bool ColorMoniXyz { get { return ColorMoniValue().HasFlag(EColorV.Xyz); } }
        public bool ColorMoniLab { get { return ColorMoniValue().HasFlag(EColorV.Lab); } }
        public bool ColorMoniMunsell { get { return ColorMoniValue().HasFlag(EColorV.Munsell); } }
        public bool ColorMoniName { get { return ColorMoniValue().HasFlag(EColorV.Name); } }

        public bool ColorMoniAll {
            get {
                var mp = ColorMoniValue();
                // HasFlag with a multi-bit mask is true only when every bit of AllMask is set, and
                // at least one RGB bit must also be present.
                return (mp & EColorV.RgbMask) != 0 && mp.HasFlag(EColorV.AllMask);
            }
        }

        public bool ColorMoniPos { get { return ColorMoniValue().HasFlag(EColorV.Position); } }

        public bool PcOnAndMunsell { get { return PickColorOn && Stgs.MunsellEnabled; } }

        #endregion

        #region メニュー 状態テスト コントロールにバインド

        public bool DevEnv {
            // Unlike the shared settings above, this raises the notification only on this window.
            get { return CMy.DevEnv; }
            set {
                CMy.DevEnv = value;
                OnPropertyChanged("DevEnv");
            }
        }

        #endregion

        #region メニュー オプション コントロールにバインド

        public bool CursorWhite {
            // Reads false outside the development environment, whatever the stored setting is.
            get { return CMy.DevEnv && Stgs.CursorWhite; }
            set {
                Stgs.CursorWhite = value;
                // This window is skipped because its own binding set the value; only the other
                // windows are told.
                foreach (var mw in LsMain)
                    if (mw != this)
                        mw.OnPropertyChanged("CursorWhite");
            }
        }

        #endregion

        /// <summary>前回値を保存して次回起動時にそれを使用するか</summary>
        public bool SaveCapture {
            get { return Stgs.SaveCapture; }
            set {
                Stgs.SaveCapture = value;
                OnPropertyChanged("SaveCapture");
            }
        }

        public string CcUpdateTip {
            get {
                // RepeatFree is in megabytes and 0x100000 is 1,048,576 bytes, so a value of 500
                // becomes 524,288,000 bytes before BytesStr formats it with three significant
                // digits.
                var free = Stgs.RepeatFree; // 単位 MB
                // The period text is taken from the combo item at RepeatIndexSave, so that index
                // must be within CmRepeat.Items.
                return $"周期「{((ComboBoxItem)CmRepeat.Items[RepeatIndexSave]).Content}」と"
                    + $"「しない」を切替\r\n数最大 {Stgs.RepeatMax}、"
                    + $"空き最小 {Library.Util.BytesStr(free * 0x100000L, "G3")}";
            }
        }

        public bool RePickMouse {
            get { return Stgs.RePickMouse; }
            set {
                Stgs.RePickMouse = value;
                OnPropertyChangedAllMw("RePickMouse");
            }
        }

        /// <summary>ボタンの色 回転</summary>
        public Brush BrBtRotate {
            get {
                // The brush is chosen from the current rotation and magnify mode, with a separate
                // "on" brush for pixel mode.
                if (IsRot(RtWinImg.Angle))
                    return StgsMag.ModePixel ? BrButtonOnSp : BrButtonOn;
                else
                    return BrButtonBack;
            }
            // The empty setter discards any assigned value; the brush is always recomputed by the
            // getter.
            set { }
        }

        /// <summary>ボタンの色 拡大</summary>
        public Brush BrBtMagnify {
            get {
                // IsMag(this) decides whether this window is magnified; otherwise the default
                // button background is used.
                if (IsMag(this))
                    return StgsMag.ModePixel ? BrButtonOnSp : BrButtonOn;
                else
                    return BrButtonBack;
            }
            set { }
        }

        public bool MagFitEnable {
            get { return StgsMag.FitEnable; }
            set {
                StgsMag.FitEnable = value;
                // The menu item is always updated, and the magnifier's fit button only when a
                // magnifier window exists.
                SetControlMagFit(MenuMagFit);
                if (Mag != null)
                    SetControlMagFit(Mag.BtFit);
                OnPropertyChanged("MagFitEnable");
            }
        }

        /// <summary>コード内リソースへのコマンドバインドはできそうにないので、Cmd は Window インスタンスを指し、単位元とした</summary>
        public ICommand Cmd { get; set; }

        /// <summary>
        /// TimerDelayTick is attached in the constructor, so this timer fires once a second while
        /// it is running.
        /// </summary>
        private readonly DispatcherTimer TimerDelay = new DispatcherTimer() {
            Interval = TimeSpan.FromSeconds(1.0) };
        /// <summary>エラーを表示するか</summary>
        private bool ShError = true;

        #region フィールド 反復キャプチャ用

        /// <summary>反復キャプチャ用タイマー</summary>
        private DispatcherTimer TimerRepeat = new DispatcherTimer();

        #endregion

        #region ピクセル-座標相互表示

        /// <summary>
        /// GetWindowInfo needs cbSize set to the structure size before the call, which is why the
        /// initializer fills it in.
        /// </summary>
        Win.WINDOWINFO WinInfo = new Win.WINDOWINFO() { cbSize = Win.WINDOWINFO.SizeOf };
        /// <summary>
        /// A single-element buffer for one pixel value.
        /// </summary>
        readonly int[] PixBuffer = new int[1];

        #endregion

        #region フィールド 拡大

        /// <summary>Rect の再計算をすべき倍率</summary>
        double MagValuePrev = 1;

        #endregion

        #region フィールド マウスドラッグ用 ストーリーボードからアトリビュートするため internal

        internal System.Windows.Media.RectangleGeometry RadCrnrGeo = new System.Windows.Media.RectangleGeometry();

        #endregion

        #region フィールド 「色を作る」用

        /// <summary>名の色補助(追加色なし)</summary>
        private readonly Run RunUsg = new Run();
        /// <summary>名の色補助(上追色あり)</summary>
        private readonly Run RunAddH = new Run() { Background = SystemColors.GradientActiveCaptionBrush };
        /// <summary>名の色基幹</summary>
        private readonly Run RunNameBase = new Run();
        /// <summary>名の色補助(下追色あり)</summary>
        private readonly Run RunAddT = new Run() { Background = SystemColors.GradientActiveCaptionBrush };
        /// <summary>拡張子</summary>
        private readonly Run RunExt = new Run();

        #endregion

        #region フィールド 「保存する」用

        /// <summary>
        /// Text block used for the save button's tooltip.
        /// </summary>
        readonly TextBlock TblkSaveTip = new TextBlock();

        #endregion フィールド 「保存する」用

        #region フィールド 積算線・点用

        /// <summary>積算線のリスト</summary>
        internal List<System.Windows.Shapes.Polyline> LsIntegLine = new List<System.Windows.Shapes.Polyline>();

        #endregion

        #region フィールド 二次元バーコード用

        /// <summary>QRコード 結果</summary>
        readonly List<CQrResult> QrBarResults = new List<CQrResult>();
        /// <summary>QRコードの結果マーク用</summary>
        readonly System.Windows.Media.Pen PenMask = new System.Windows.Media.Pen(Brushes.White, 3);
        /// <summary>
        /// Locations of the QR and bar codes found, kept internal so other code in the assembly can
        /// reach them.
        /// </summary>
        internal List<CQrBarLoc> LsQrBarLoc = new List<CQrBarLoc>();

        #endregion

        #region コンストラクタ ほか

        /// <summary>
        /// Steps run in a fixed order: register the window, do first-window setup, restore
        /// settings, read arguments, then configure the UI. Any failure on the way sets ok to false
        /// and shuts the application down.
        /// </summary>
        public MainWindow(MainWindow by, out bool ok) {
            InitializeComponent();
            ConnectNamedElements();
            ok = true;
            NewMainBy = by;
            // Post-increment gives the first window Number 0, so First is true only for the window
            // created first.
            Number = MainWinCount++;
            First = Number == 0;
            // The window joins LsMain before settings are restored, so loops that notify every
            // window already include it.
            LsMain.Add(this);
            if (First) {
                MinWidthDef = MinWidth;
                MainWin0 = this;
                var app = Application.Current;
                app.MainWindow = this;
                // With OnMainWindowClose, closing this first window ends the application, which is
                // why MainWinClosing hides it instead while other windows stay open.
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                SetMonitor();
                CMy.Set();
                // The saved capture sits beside the data file, with .png appended to CMy.DataPath.
                SaveLoadCapturePath = CMy.DataPath + ".png";
                ImageFileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), CMy.Name);
                BrButtonBack = BtCopy.Background;
                Library.Util.HDesktop.WithShell_TrayWnd = true;
            }
            // The first window's title carries no number; later windows append theirs, for example
            // 1 for the second.
            Title = CMy.Name + (First ? null : $"{Number}") + (CMy.Administrator ? " 管理者" : null);
            TimerDelay.Tick += TimerDelayTick;
            // Uies lists the toolbar elements whose visibility SetUieVisibility sets below;
            // UiesExpand is a subset of them.
            Uies = new UIElement[] {
                SpHWnd, SpDelay, CxCursor, CxShadow, CxStack, CxProcess, CxClientArea, CmCapture, SpRepeat, SpInActiveBdr,
                BtMagnify, BtRotate, CmStretch, BtCopy, SpSave, BtPip, BtPickColor,
                BtMakeColor, BtMeasure, BtQrBar, BtReset, BtHelp, BtExpand };
            UiesExpand = new UIElement[] {
                CxClientArea, CmCapture, SpRepeat, SpInActiveBdr, BtPip,
                BtMagnify, BtRotate, CmStretch, BtCopy, SpSave, BtPickColor,
                BtMakeColor, BtMeasure, BtQrBar };

            if (First) {
                SizeDefault.Width = Width;
                SizeDefault.Height = Height;

                // The direct-pick window is placed off screen with zero size. Show followed by
                // Hide gives it a native window, because WPF refuses an owner that has never been
                // shown and every main window sets it as Owner just below.
                PcDirect = new PickColorDirect() { Top = cdOutScreen, Width = 0, Height = 0 };
                PcDirect.Show();
                PcDirect.Hide();
            }
            Owner = PcDirect;
            if (ok)
                ok = LoadAndReproduceStgs();
            // ReadArg comes after the settings are restored, so a handle or Stretch given on the command line is not overwritten by them.
            if (ok && First) ok = ReadArg();
            // If a colour pick asks for Munsell while it is disabled, the user is asked whether to
            // enable it. Answering No leaves ok false, which ends the run below.
            if (ok && !Stgs.MunsellEnabled && CArg.PickColorV.HasFlag(EColorV.Munsell)) {
                var msg = "マンセルは無効に設定されています。有効に変更しますか？";
                ok = MsgBoxB.MBox(msg, CMy.Name, MsgBoxB.MBBtns.YesNo,
                    MsgBoxB.MBImage.Question) == MsgBoxB.MBResult.Yes;
                if (ok) Stgs.MunsellEnabled = true;
            }
            if (!ok) {
                // Closing here while still in the constructor ends this window, and Shutdown(1)
                // ends the process with exit code 1 when argument parsing or settings loading has
                // failed, or Munsell was not enabled.
                Close();
                Application.Current.Shutdown(1);
                return;
            }

            SetForeBack();
            SetButtonIconText();
            Cmd = this;
            DataContext = this;
            MediumFont = Stgs.MediumFont;
            // A plain start with no command leaves the scaling mode to SetWinImgScalingMode; the
            // other commands adjust placement here.
            switch (CArg.Cmd) {
                case ECmd.None:
                    SetWinImgScalingMode(null);
                    break;
                case ECmd.Show:
                    var w = CArg.Width;
                    // Width -1 means no position was given, 0 means a position without a size, and
                    // any other value sets the size as well.
                    if (w != -1) {
                        Left = CArg.Left;
                        Top = CArg.Top;
                        if (w != 0) {
                            Width = w;
                            Height = CArg.Height;
                        }
                        Win.POINT pt;
                        // The window centre, in pixels, picks the monitor that holds the window. For
                        // example, Left 100 and Width 400 give X = 300, or 450 at a DPI scale of 1.5.
                        pt.X = (int)((Left + Width / 2) * MoniInfo.DpiScale);
                        pt.Y = (int)((Top + Height / 2) * MoniInfo.DpiScale);
                        // MoniInfo is replaced by the monitor that contains that centre point.
                        MoniInfo = Library.Util.MoniInfo.MoniInfoPoint(ref pt);
                    }
                    break;
                case ECmd.Copy:
                case ECmd.Save:
                case ECmd.MakeColor:
                case ECmd.PickColor:
                    // One-shot commands run without a visible window: it is kept out of the
                    // taskbar and moved off screen.
                    ShowInTaskbar = false;
                    Top = cdOutScreen;
                    break;
            }
            TimerRepeat.Tick += TimerRepeatTick;
            // A RepeatIndex of 0 leaves the interval unset; otherwise the interval comes from the
            // selected combo item.
            if (RepeatIndex != 0)
                TimerRepeat.Interval = TimeSpan.FromSeconds(RepeatTimeSec());

            // These static settings are shared by all windows, so only the first window sets them.
            if (First) {
                // static 設定
                AboutD.DevEnv = CMy.DevEnv;
                AboutD.OnHelp = () => ShowHelp(EHelp.About);
                AboutD.LatestInfoUrl = CMy.LatestInfoUrl;
                AboutD.Prepare(CMy.Proc, CMy.VersionDate, 60);
                ColorList = new ColorList() { Owner = PcDirect };
                SetQrBarLocControl(this);
            }
            // 開発環境
            if (CMy.DevEnv) MenuDevEnv.Visibility = Visibility.Visible;
            // ツールチップ設定
            if (CArg.Cmd == ECmd.None) {
                MenuIntegInfo.ToolTip = $"「積算線 L, 点 P(計 T)」を表示\r\nL 線数、P 点数、T 点合計";
                SetMenuConts();
                SetPanelExpand(Expand);
                foreach (var ui in Uies) SetUieVisibility(ui);
                // Fixed button positions are restored only when a window width was recorded with
                // them.
                if (FixBtPos.Fixed && FixBtPos.WinWidth != 0) RestoreFixPos();
                if (First) {
                    MenuSaveCapture.Visibility = Visibility.Visible;
                    if (Stgs.SaveCapture) SaveLoadCapture(false);
                }
                // The image and the overlay path get the same scale so that drawn marks stay
                // aligned with the pixels.
                SctWinImg.ScaleX = StgsMag.MagnifyX;
                SctWinImg.ScaleY = StgsMag.MagnifyY;
                SctPath.ScaleX = StgsMag.MagnifyX;
                SctPath.ScaleY = StgsMag.MagnifyY;
                SetRtWinImgAngle(StgsRot.Angle);
                SetMenuQrEcl();
                SetMagExtend();
                MenuMagModePixel.IsChecked = StgsMag.ModePixel;
                MenuMagValueScl.IsChecked = StgsMag.ValueScale;
                MenuScale360.IsChecked = StgsRot.Scale360;
                MenuSaveStatus.Visibility = First ? Visibility.Visible : Visibility.Collapsed;
                SetControlMagFit(MenuMagFit);
                SetBtSaveTip();
            }
            // MakeColor also uses the delta, wheel and dialog-location menus, so these run for it
            // as well as for a normal start.
            if (CArg.Cmd == ECmd.None || CArg.Cmd == ECmd.MakeColor) {
                SetMenuDelta();
                SetMenuWheel();
                MenuWheelPolar.IsChecked = StgsRot.WheelPolar;
                SetMenuDlgLoc();
                MenuSplash.IsChecked = Splash;
            }
        }

        /// <summary>反復キャプチャ 各設定から間隔秒数を返す</summary>
        internal double RepeatTimeSec() {
            // The selected item's text is a number followed by one unit character. The unit 分
            // multiplies by 60 and any other unit is taken as seconds; for example, 5分 gives 300.
            // double.Parse throws if the part before the unit is not a number.
            string cont = (string)((ComboBoxItem)CmRepeat.SelectedItem).Content;
            string str = cont.Substring(0, cont.Length - 1);
            char unit = cont[cont.Length - 1]; // 単位文字
            double n = double.Parse(str);
            if (unit == '分') n *= 60;
            return n;
        }

        private void MainWinLoaded(object sender, RoutedEventArgs rea) {
            var latest = AboutD.LatestInfoUrl != null;
            // Hidden rather than Collapsed keeps the menu item's space when no latest-info address
            // is known.
            MenuLatestInfo.Visibility = latest ? Visibility.Visible : Visibility.Hidden;
            if (latest) MenuLatestInfo.ToolTip = AboutD.LatestInfoUrl + "\r\nShift+ URL コピー";
            try {
                string err;
                if (First) {
                    PrepareDpiScaling();
                    MeasDpiScaling();
                    // A DpiScaleV of 0 falls back to a scale of 1 for both axes.
                    double hvScl = DpiScaleV == 0 ? 1 : DpiScaleV;
                    var err0 = Library.Util.WinRealLoc.Init(this, hvScl, hvScl);
                    var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    // A failed initialisation is reported only in the development environment;
                    // otherwise it is ignored.
                    if (err0 != 0 && CMy.DevEnv)
                        MsgBoxB.MBox($"WinRealLoc.Init() failed. hWnd 0x{h.ToInt64():X}, hr {err0}\r\n"
                            + Library.Util.sWin32Error(err0), "DEVENV");

                    Application.Current.SessionEnding += (object s, SessionEndingCancelEventArgs ea) => Exit();
                    var winInfo = new Win.WINDOWINFO() { cbSize = Win.WINDOWINFO.SizeOf };
                    // The border size is the window rectangle minus the client rectangle,
                    // converted by DpiUnS; for example, a width of 816 with a client width of 800
                    // gives 16 pixels before conversion. If the call fails, WPF render sizes are
                    // used instead.
                    if (Win.GetWindowInfo(h, ref winInfo)) {
                        BdrWidth = DpiUnS(winInfo.rcWindow.Width - winInfo.rcClient.Width);
                        BdrHeight = DpiUnS(winInfo.rcWindow.Height - winInfo.rcClient.Height);
                    } else { 
                        err = Library.Util.sWin32Error();
                        if (CMy.DevEnv)
                            WriteDbg("MainWindowLoaded(): GetWindowInfo() faiuled. " + err, true);
                        BdrWidth = RenderSize.Width - MainGrid.RenderSize.Width;
                        BdrHeight = RenderSize.Height - MainGrid.RenderSize.Height;
                    }
                    // MakeColor and PickColor close the splash themselves in the switch below,
                    // after their own windows are prepared.
                    if (CArg.Cmd != ECmd.MakeColor && CArg.Cmd != ECmd.PickColor) App.CloseSplashIf();
                    // The registration handle is kept in Power and unregistered when the last
                    // window closes.
                    Power = SuspendResume.RegisterNotification(OnSuspendResume, CMy.DevEnv, out int _);
                    MsgBoxB.MBIconTitle = Icon;
                    MsgBoxB.MBTitleDefault = CMy.Name;
                    MsgBoxB.MBImageDefault = MsgBoxB.MBImage.Information;
                    MsgBoxB.MBShowInTaskbar = false;
                    MsgBoxB.MBFontFamily = FontFamily;
                    MsgBoxB.MBFontWeight = FontWeight;
                    // Each new message box binds its own and its controls' colours one-way to this
                    // window's Foreground and Background, so they follow the window's colours.
                    MsgBoxB.MBOnNew = mb => {
                        var binding = new Binding() {
                            Source = this, Mode = BindingMode.OneWay, Path = new PropertyPath("Foreground") };
                        foreach (Control c in new Control[] { mb, mb.TbMsg, mb.BtA, mb.BtB, mb.BtC })
                            c.SetBinding(Control.ForegroundProperty, binding);
                        binding = new Binding() {
                            Source = this, Mode = BindingMode.OneWay, Path = new PropertyPath("Background") };
                        mb.SetBinding(Control.BackgroundProperty, binding);
                    };
                    // Records how many items MenuEnum has at this point.
                    MenuEnumWinIndex = MenuEnum.Items.Count;

                    SetMeasLine(PcDirect.LnWin, PcDirect.ElWin);
                    ReproduceLineAndInteg(PcDirect, false);
                    // If PcDirect is null after the reproduction, the rest of loading is skipped;
                    // the finally block still runs.
                    if (PcDirect == null) return;
                    // Points at the last measurement entry, or -1 when LsMeasInteg is empty.
                    IntegLineIndex = LsMeasInteg.Count - 1;
                }
                SetMeasLine(LnWin, ElWin);
                if (CArg.Cmd != ECmd.MakeColor) NewBackPlate();
                InitMenu();
                // Units are set from the coefficient only for the predefined kinds, not for Other
                // or User.
                if (Stgs.MeasCoef != EMeasCoef.Other && Stgs.MeasCoef != EMeasCoef.User)
                    SetMeasCoefUnit(Stgs.MeasCoef);
                TbWinHandle.TextChanged += TbWinHandleTextChanged;
                // コマンドラインで指定されたコマンド毎の処理
                switch (CArg.Cmd) {
                    case ECmd.None:
                        var pm = Stgs.PickMeasure;
                        // Pick and measure modes are resumed only when ResumeStart is set;
                        // otherwise the stored mode is cleared to Off.
                        if (Stgs.ResumeStart && pm != EPickMeasure.Off) {
                            var sCLPick = Stgs.ShowColorListPick;
                            // For a later window whose colour list is not visible, showing the
                            // list is turned off for the duration of the resume.
                            if (sCLPick && !First && pm.HasFlag(EPickMeasure.Color))
                                if (ColorList == null || !ColorList.IsVisible)
                                    Stgs.ShowColorListPick = false;
                            // MeasContinue and MeasResetStart_ are forced so that resuming keeps
                            // existing measurements. Their stored values are restored right after,
                            // so the override is never saved.
                            var sMC = Stgs.MeasContinue; Stgs.MeasContinue = true;
                            var sMRS_ = Stgs.MeasResetStart_; Stgs.MeasResetStart_ = false;
                            SetPickMeasure(MainWinPm, pm);
                            Stgs.MeasContinue = sMC; Stgs.MeasResetStart_ = sMRS_;
                            Stgs.ShowColorListPick = sCLPick;
                        } else
                            Stgs.PickMeasure = EPickMeasure.Off;
                        if (First) {
                            if (Stgs.ResumeStart && Stgs.MakeColor.Show) ShowHideMakeColor(true);
                            (pm.HasFlag(EPickMeasure.Direct) ? (Window)PcDirect : (Window)this).Activate();
                            if (!ReadStgs && FixBtPos.Fixed) SetFixPos(true);
                        }
                        SetBrBackPlate();
                        SetQrBarMargin(false);
                        SetQrBarTrim(false);
                        SetMenuCharSetHdr();
                        for (int i = 0; i < CharSets.Length; i++) {
                            var cs = CharSets[i];
                            // Underscores are doubled so WPF shows them literally instead of as
                            // access-key markers; Tag holds the index into CharSets.
                            var mi = new MenuItem() {
                                Header = cs.Replace("_", "__") ?? "",
                                Tag = i,
                                IsChecked = i == StgsQrBar.CharSet
                            };
                            // Clicking stores the index in the shared QR settings through a ref,
                            // refreshes the header and rechecks the items so that only the chosen
                            // one is checked.
                            mi.Click += (object s, RoutedEventArgs e) => {
                                ref int csIndex = ref StgsQrBar.CharSet;
                                csIndex = (int)(s as MenuItem).Tag;
                                SetMenuCharSetHdr();
                                foreach (MenuItem smi in MenuCharSet.Items)
                                    smi.IsChecked = (int)smi.Tag == csIndex;
                            };
                            MenuCharSet.Items.Add(mi);
                        }
                        var enc = Encoding.Default;
                        (MenuCharSet.Items[0] as MenuItem).ToolTip =
                            $"{enc.WebName.ToUpper()}, CodePage {enc.CodePage}";
                        OnPropertyChanged("TipShadow");
                        // ピクチャ in ピクチャ
                        if (Stgs.Pip.Save) {
                            // Only the first window recreates picture-in-picture; every window
                            // updates its button background.
                            if (First) RePip();
                            SetBtPipBg();
                        }
                        break;
                    case ECmd.MakeColor:
                        ShowHideMakeColor(true);
                        App.CloseSplashIf();
                        Hide();
                        break;
                    case ECmd.PickColor:
                        App.CloseSplashIf();
                        // All is expanded by SetColorMoniAll and Default by EColorV.DefValue; in
                        // both cases the header bits from the argument are kept.
                        if (CArg.PickColorV.HasFlag(EColorV.All))
                            CArg.PickColorV = SetColorMoniAll() | (CArg.PickColorV & EColorV.HeaderMask);
                        else if (CArg.PickColorV.HasFlag(EColorV.Default))
                            CArg.PickColorV = EColorV.DefValue | (CArg.PickColorV & EColorV.HeaderMask);
                        PcDirect.MenuMunsell.ToolTip = "Shift+ マンセル無効切替";
                        // Colour picking starts in direct mode with the ShowMove flag, driven by
                        // this window.
                        SetPickMeasure(this, EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct);
                        break;
                    default:
                        var succeeded = true;
                        // Error display follows the command-line option before capturing, so a
                        // one-shot run can suppress dialogs.
                        ShError = CArg.ShowError; GetWinImageAndShowBody(out err);
                        // The assignment also records success. succeeded stays true only when
                        // capture, and any save that follows, produced no error, and it sets the
                        // process exit code to 0 or 1.
                        if (succeeded = err == null) {
                            switch (CArg.Cmd) {
                                // Commands not listed, and Show, return with the window left open.
                                // Copy and Save break out to the Close below.
                                default: return;
                                case ECmd.Show: WindowState = WindowState.Normal; return;
                                case ECmd.Copy: if (!CopyImage()) ShowError("画像コピーに失敗しました。", null); break;
                                case ECmd.Save:
                                    var encode = CArg.Encode; var savePath = CArg.SavePath; // argument
                                    // With no path on the command line, the stored encoding and
                                    // the configured save folder are used.
                                    if (string.IsNullOrEmpty(savePath)) { // store and folder
                                        encode = Stgs.StgsSave.Encode;
                                        GetSavePath(out savePath);
                                    }
                                    this.SaveImage(encode, savePath, out err, out var devInfo);
                                    if (succeeded = err == null) break;
                                    ShowError("保存に失敗しました。\r\n\r\n" + err, devInfo);
                                    break;
                            }
                        } else
                            ShowError(err, "MainWinLoaded() GetWinImageAndShowBody()");
                        Close();
                        // Reached for Copy, Save and failed captures; the window closes and the
                        // exit code reports the result.
                        Environment.ExitCode = succeeded ? 0 : 1;
                        break;
                }
            } finally {
                // Runs even after an exception or an early return, so the ready state and DPI
                // scale are always recorded.
                MainWinIsLoaded = true; OnPropertyChanged("ReadyWinImg");
                Stgs.DpiScale = DpiScaleV;
            }
        }

        private void SetMenuCharSetHdr() {
            // Underscores in the set's name are doubled so they show literally, and A becomes the
            // access key.
            MenuCharSet.Header = "文字セット " + CharSets[StgsQrBar.CharSet].Replace("_", "__")
                + " (_A)";
        }

        private void MainWinClosing(object sender, CancelEventArgs e) {
            // A window closed from inside its constructor never loaded, so teardown is skipped for
            // it.
            if (!IsLoaded) return;
            // The window leaves LsMain first, so last is true only when no other window remains.
            LsMain.Remove(this);
            var last = LsMain.Count == 0;
            if (last) {
                // The static event and the power notification are shared, so they are released
                // only with the last window.
                Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
                if (Power != IntPtr.Zero) NativeMethods.PowerUnregisterSuspendResumeNotification(Power);
                Power = IntPtr.Zero;
            }
            StopTimer();
            TimerRepeat = null;
            BmpLast?.Dispose();
            BmpLast = null;
            // Closing the first window would end the application while others remain, so it is
            // hidden and the close is cancelled. Its own resources below are still released.
            if (!last && First) {
                Visibility = Visibility.Hidden;
                e.Cancel = true;
            }

            Util.DoEvents(DispatcherPriority.ApplicationIdle);
            BackPlate?.Close();
            BackPlate = null;
            Mag?.Close();
            Rot?.Close();
            // A window that is not the last only leaves picture-in-picture sync; application-wide
            // cleanup and saving are left to the last window.
            if (!last) {
                Pip.UnSync(this);
                return;
            }
            MoveMouse.TmMoveMouse?.Dispose();
            MoveMouse.TmMoveMouse = null;
            if (ColorList != null) {
                ColorList.CloseRequest = true;
                ColorList.Close();
                ColorList = null;
            }
            if (MakeColor != null) {
                // Whether MakeColor was visible is saved, so a resumed start can show it again.
                Stgs.MakeColor.Show = MakeColor.IsVisible;
                MakeColor.CloseRequest = 1;
                MakeColor.Close();
            }
            WinTest.CloseAll(-1, null);
            PcDirect?.Close();
            PcDirect = null;
            WinDbg?.Close();
            WinDbg = null;
            SaveFile.DisposeFolderDialogIf();
            GetImageArea.CloseReq = true;
            GetImageArea.This?.Close();
            GetImageArea.This = null;
            AboutD.ReleaseResource();
            MsgBoxB.ClearResource();
            // Settings are written only when InitStgs is false and the application data folder
            // could be created. A failure is shown and flagged in CMy.Error.
            if (!InitStgs) {
                CreateDirAppDataIf(out var err1);
                if (err1 == null) {
                    if (Stgs.SaveCapture && CArg.Cmd == ECmd.None) SaveLoadCapture(true);
                    UpdatePip(true);
                    SaveStgs(out err1);
                }
                if (err1 != null) {
                    ShowError(err1 ?? "", "MainWinClosing() SaveStgs()");
                    CMy.Error = true;
                }
            }
            MakeColor = null;   // SaveStgs の後（パレットと LsShowDate の整理）
            // When a later window is the last to close, it also closes the hidden first window,
            // which ends the application under OnMainWindowClose.
            if (!First) MainWin0.Close();
        }

        private void InitMenu() {
            // The administrator menu shows only when not running as administrator, and the user
            // menu only when elevated.
            MenuAdmin.Visibility = CMy.Administrator ? Visibility.Collapsed : Visibility.Visible;
            MenuUser.Visibility = CMy.Elevated ? Visibility.Visible : Visibility.Collapsed;
            SetMenuShadowTrim();
            SetMenuLay();
        }

        #endregion

    }
}
