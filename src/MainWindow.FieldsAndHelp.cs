/*
 * Holds the shared and per-window state of the main window, plus two jobs: capturing a chosen
 * screen area and showing help. Static fields are shared by every MainWindow in LsMain, and
 * instance fields belong to one window. GetImgArea gets an area either from the selection dialog
 * or from its caller. It clips the area to the monitor, converts it to integer device pixels, and
 * captures it from the desktop, either at once or after a delay. ShowHelp either opens the PDF
 * manual through ShowHelpBody or shows a non-modal message box built once and cached in a static
 * MBData field. OnNewMBox must run for each new box, because it stores the box in its data; the
 * reuse path and the F1 handling depend on that link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using static Library.NativeMethods;
using Library;
using Microsoft.Win32;
using ColorMine.ColorSpaces.Comparisons;
using ColorMine.ColorSpaces;

namespace WinImage
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged, ICommand
    {
        /// <summary>
        /// Read once when the type is initialized. It is declared earlier in this file than
        /// ColorDcJapan, so it is already filled when that dictionary's initializer uses it.
        /// </summary>
        internal static readonly CColor[] ColorsJapan = CColorDict.ReadNames("japanese-traditional.json");
        /// <summary>
        /// An empty, non-null array, so code that iterates it sees zero colours rather than a null.
        /// </summary>
        internal static readonly CColor[] ColorsJis = new CColor[0];
        /// <summary>
        /// The last requested area in the units GetImgArea receives, before DpiScl scaling. It
        /// starts with zero size at (-1,-1) until a first area is chosen.
        /// </summary>
        private static Rect TgtAreaD = new Rect(-1, -1, 0, 0);
        private static RECT TgtArea;
        /// <summary>
        /// Set by GetImgArea and read later by its nested Next, which may run after a delay. It is
        /// static, so the last window that started a capture decides it.
        /// </summary>
        private static bool TgtAreaHide;
        public const string csWinColor
            = "X11 の色を基にしており内容は CSS3、\r\nSVG 1.0 の色とも実質的に同じ";
        internal const int ciWinOffset = 20;    // 新規の Full のウインドウUの左上位置はオリジナルの少し右下
        internal const double cdOutScreen = 20000;
        internal const string csMore = "…… 他";
        internal const int ciShowMax = 15;
        internal const int ciMoveShift = 5;
        internal const int ciMoveCtrl = 30;
        internal const int ciMeasLineColorDefault = 0xFFC0CB;
        internal const double cdMeasLineMarkSizeDefault = 8;
        internal const double cdMeasLineThicknessDefault = 2;
        internal const int ciMeasIntegColorDefault = 0xADFF2F;
        internal const float cfStdDpi = 96f;
        internal const double cdBright = 0.7;
        internal const ModifierKeys ceNewMain = ModifierKeys.Shift;
        /// <summary>
        /// Static readonly fields with no initializer, so these two keep their default all-zero
        /// values.
        /// </summary>
        private static readonly Point Point0;
        private static readonly RECT RcZero;

        #region    // Help 用データ

        private static MsgBoxB.MBData HelpData;
        private static MsgBoxB.MBData HelpDataMakeColor;
        private static MsgBoxB.MBData HelpDataColorList;
        private static MsgBoxB.MBData HelpDataTest;
        private static MsgBoxB.MBData HelpDataPickColor;
        private static MsgBoxB.MBData HelpDataPickColorArg;
        private static MsgBoxB.MBData HelpDataMeasure;
        private static MsgBoxB.MBData HelpDataGia;

        #endregion // Help 用データ

        #region    // History に関して

        /// <summary>
        /// One history list shared by all main windows, since it is static.
        /// </summary>
        internal static readonly List<CHistory> History = new List<CHistory>();
        private static int MenuEnumWinIndex;
        /// <summary>
        /// Win32 window-style bits, with the same values as the Windows SDK constants of these
        /// names.
        /// </summary>
        private const uint WS_CHILD    = 0x40000000;
        private const uint WS_MINIMIZE = 0x20000000;
        private const uint WS_MAXIMIZE = 0x01000000;

        internal CQrBar StgsQrBar;
        private bool ReadStgs;

        private int Delay;
        private DispatcherTimer TimerActive;
        private int TimerDelayCount;

        internal IntPtr TgtHWnd;
        internal bool First;

        internal List<CStatus> LsStatus;

        private static CGetImageArea StgsGia;

        #endregion // History

        #region    // CRead.Show() 用

        internal System.Drawing.Bitmap BmpLast;
        internal Stretch Stretch;
        internal int delayIndex;
        internal int DelayIndexSave;
        internal ECapture Capture;
        internal ECapture CapturePrev;
        internal bool WithCursor_   = false;
        internal bool WithShadow_   = false;
        internal bool WithStack_;
        internal bool Process_      = false;
        internal bool ClientArea_   = false;
        internal bool ActivateS_    = false;
        internal bool CancelMagRot_;
        internal bool Desktop_      = false;
        internal int RepeatIndex_   = 0;
        internal int RepeatIndexSave;
        internal bool enumNoTitle   = false;
        internal bool enumHidden    = false;
        internal bool enumSize0     = false;
        internal bool enumError     = false;
        internal bool enumKeep      = false;

        internal bool Expand        = false;

        internal RECT Shadow;
        internal RECT ShadowMax;
        internal EShadowTrim ShadowTrim;
        internal int shadowTrimStep;
        internal bool shadowTrimToIn;

        internal double BackPanelDelay;
        internal EInActiveBdr InActiveBorder;
        internal EDirectBorder directBorder;

        internal int ShadowBackColor;
        public SolidColorBrush BrBackPlate_;

        #endregion // CRead.Show() 用

        #region    // 総 MainWindow 数

        private static int MainWinCount;
        internal int Number;
        public static string[] DirectBdrs { get; set; }
        #endregion // 総 MainWindow 数

        #region    // 色文字カラー関係

        internal static List<CColor> LsColorDict = new List<CColor>();
		internal static CColorDict ColorDcJapan = new CColorDict { Id = 'J', Name = "日本の伝統色", Data = ColorsJapan };
        internal static CColorDict ColorDcJis;  // UpdateLsColorDictIf() が作る（ColorJisMunsell）
        internal static Brush BrButtonBack;
        internal static Brush BrButtonOn = Brushes.LightSkyBlue;
        internal static Brush BrButtonOnSp = Brushes.Orange;

        #endregion // 色文字カラー関係

        #region    // StgsChanged() で使用

        private DispatcherTimer TimerLocChanged;

        #endregion // StgsChanged() で使用

        #region    // 性能測定用

        internal static bool MeasTrace;

        #endregion // 性能測定用

        #region    // WriteStatus 関係

        private bool[] Conts;
        private bool[] ContsNotAll;
        private readonly UIElement[] Uies;
        private readonly UIElement[] UiesExpand;

        #endregion // WriteStatus 関係

        #region    // PickColor, PickMeasure

        private static IntPtr Power;
        private string MeasLastNotLog;

        #endregion // PickColor, PickMeasure

        #region    // 初期化

        internal static MainWindow MainWin0;

        /// <summary>
        /// There is no initializer here. A static readonly field can be assigned only in a static
        /// constructor, so this stays false unless one sets it.
        /// </summary>
        internal static readonly bool OsVer10;
        /// <summary>
        /// Compares the running OS version with 10.0.22000, the first Windows 11 build. For
        /// example, version 10.0.19045 gives false and 10.0.22631 gives true.
        /// </summary>
        internal static readonly bool OsVerGe11 = Environment.OSVersion.Version >= new Version(10, 0, 22000);

        private static Size SizeDefault;
        private static string ImageFileDir;

        internal CStgsMagnify StgsMag;
        internal CStgsRotate StgsRot;
        internal CSplash StgsSp;
        internal CCornerRadius StgsCrnr;
        internal CStgsSave StgsSave;

        internal int TgtProcId;
        internal string TgtProcName;
        internal DateTime TgtDate;
        internal string TgtInfo;

        internal CFixBtPos FixBtPos;
        internal static double MinWidthDef;
        internal static bool Splash;

        #endregion // 初期化

        #region    // ロード時 やり直し対応

        internal static double BdrWidth;
        internal static double BdrHeight;

        #endregion // ロード時 やり直し対応

        #region    // 読込終了を示すもの

        private bool MainWinIsLoaded;

        #endregion // 読込終了を示すもの

        #region    // 引数対応

        private static bool InitStgs;
        private static int ArgIndex;

        internal static bool WriteStatusDisable;

        #endregion // 引数対応

        #region  // .Stgs.Status 関係

        internal static WinDebug WinDbg;

        #endregion // .Stgs.Status 関係

        internal RECT RectBmp;
        internal bool RectBmpPos;
        /// <summary>
        /// True only when an image has been put into WinImg and the window has finished loading;
        /// either one alone is not enough.
        /// </summary>
        public bool ReadyWinImg
        {
            get { return WinImg.Source != null && MainWinIsLoaded; }
        }

        #region    // ファイル保存関係

        private SaveFile SvF;

        private int MenuEnumCount;
        internal static Key DownKey;
        internal static DateTime DownKeyD;
        internal const double cdDownKey = 3;

        #endregion // ファイル保存関係

        #region    // ウインドウ取得関係

        private bool InheritImg;
        internal MainWindow NewMainBy;
        private static bool SaveStgsExit = true;
        private List<CWin> LsWin;
        private DateTime LsWinDate;
        private IntPtr LsWinHandle;
        private bool TopLevel;
        private RECT? RcExf;
        internal static Util.MoniInfo MoniInfo;
        private bool TgtDesktop;
        private BackPlate BackPlate;
        private DateTime TimerActiveTimeout;
        private int TimerActiveCount;
        private const string csTimerActive = "アクティブ・ウインドウ待ち";
        private IntPtr MyHandle;
        private bool DelayActive;

        #endregion // ウインドウ取得関係

        #region    // DPI 関係

        internal static double DpiScaleV;
        internal static int DpiRaw;
        internal static int DpiRawStartX;
        internal static int DpiRawStartY;
        internal static int DpiEffective;
        private static readonly string[] CosGiaAnim = { "停止秒", "速度", "動き", "緩急", "遠距離", "小面積", "経過秒" };
        private static readonly char[] Seps2 = { ',' };

        #endregion // DPI 関係

        /// <summary>
        /// Captures a rectangle of the screen. With rc null, the user picks the area in the
        /// selection dialog; otherwise rc is used as given. With newMw, the work moves to a freshly
        /// shown window. With hide, windows are hidden around the capture. The area is clipped to
        /// the monitor, scaled by DpiScl and rounded to whole pixels. It is then captured as a
        /// desktop image, either now or when the delay chosen in CmDelay runs out.
        /// </summary>
        private void GetImgArea(Rect? rc, bool newMw, bool hide)
        {
            // Math.Round rounds halves to the even neighbour by default. So a scaled 10.5 becomes
            // 10 and 11.5 becomes 12.
            int ToI(double v) => (int)Math.Round(DpiScl(v));

            // Stops any timer still running before a new capture starts.
            StopTimer();
            if (PickMeasure.HasFlag(EPickMeasure.Direct))   // アプリケーションで使用中なので
            {
                SetPickMeasureOff();
            }

            // The new window gets the same request with newMw false, so the forwarding happens
            // only once. This window takes no further part.
            if (newMw)
            {
                var mw = NewMainWindow();
                mw.Show();
                mw.GetImgArea(rc, false, hide);
                return;
            }

            TblkError.Visibility = Visibility.Collapsed;
            // show is true when no rectangle was passed, meaning the area comes from the dialog.
            var show = !rc.HasValue;
            if (show)
            {
                TgtAreaHide = hide;
                var ret = GetImageArea.ShowGia(this, hide);
                // ret is compared with true, so both a false result and a null (cancelled) result
                // end here without capturing.
                if (ret != true)
                {
                    if (hide)
                    {
                        // This is the same HideAll(false, true, false) call that Next makes after
                        // capturing, so a hidden selection is undone even when no capture follows.
                        HideAll(false, true, false);
                    }
                    return;
                }

                TgtAreaD = GetImageArea.This.RectImage();
            }
            else
            {
                // For a given rectangle, hiding is dropped in Direct and PrintWindow capture
                // modes. For example, hide true with Capture == Direct gives TgtAreaHide false.
                TgtAreaHide = hide && Capture != ECapture.Direct
                    && Capture != ECapture.PrintWindow;
                TgtAreaD = (Rect)rc;
            }

            // Clipping keeps the area on the monitor. For example, x = -50 with width 200 against
            // a monitor starting at 0 becomes x = 0 with width 150.
            var rcInt = Rect.Intersect(TgtAreaD, MoniInfo.RectMoni);    // 念のため
            var area = new RECT
            {
                Left = ToI(rcInt.Left),
                Right = ToI(rcInt.Right),
                Top = ToI(rcInt.Top),
                Bottom = ToI(rcInt.Bottom),
            };

            // Clipping or rounding can leave nothing to capture. For example, Left 10.2 and Right
            // 10.4 both round to 10 when the scale is 1. In that case the user gets a status
            // message and the method stops.
            if (area.Width <= 0 || area.Height <= 0)
            {
                WriteStatus("範囲外です。", true, true);
                return;
            }
            // Does the capture itself. It is called directly when there is no delay, or passed to
            // StartDelay as the callback to run later.
            void Next()
            {
                // The condition reduces to !show || DelayIndex != 0. With the dialog and no delay,
                // nothing is hidden here. With the dialog and a delay, or with a given rectangle,
                // the windows are hidden first.
                if (TgtAreaHide && (!show && DelayIndex == 0 || DelayIndex != 0))
                {
                    HideAll(true, Stgs.MakeColor.TsStgs.HideCapture, false);
                    // Waits synchronously for Stgs.WindowDelay on the calling thread, so hiding
                    // has taken effect before the screen is read.
                    Util.Delay((double)Stgs.WindowDelay).Wait();
                }
                ResetImage(EResetImage.Default);
                // The handle is set to the desktop because the area is captured from the whole
                // desktop, not from one window.
                TgtHWnd = Util.HDesktop.hWnd;
                // The desktop capture of the area writes the status, BmpLast and the history entry.
                GetWinImageAndShowBody(out _, area);
                if (TgtAreaHide)
                {
                    // Restores the windows hidden above once the capture has been taken.
                    HideAll(false, true, false);
                }
            }

            if (DelayIndex == 0)
            {
                Next();
            }
            else
            {
                // On bools, & gives the same result as && but evaluates both sides. With a delay
                // after the dialog, windows are shown again during the wait, and Next hides them
                // again when the delay ends.
                if (TgtAreaHide & show)
                {
                    HideAll(false, true, false);
                }

                // The delay is the first space-separated token of the selected CmDelay item's
                // text. For example, an item reading "3 …" stores 3 into the Delay field before
                // StartDelay is called.
                if (!int.TryParse(((ComboBoxItem)CmDelay.SelectedItem).Content.ToString().Split(' ')[0], out Delay))
                {
                    throw new Exception("GetImgArea()");    // ありえない
                }
                StartDelay(true, Next);
            }
        }

        /// <summary>
        /// A shorthand that always opens the detailed manual.
        /// </summary>
        internal static bool ShowHelp(EHelp eHelp)
            => ShowHelp(eHelp, true);

        /// <summary>
        /// With detail, opens the manual at a named destination equal to the enum name, and shows
        /// any error in a message box. Without detail, shows the short help box for the value.
        /// Values not listed below return false and show nothing.
        /// </summary>
        internal static bool ShowHelp(EHelp eHelp, bool detail)
        {
            bool ret = true;
            if (detail)
            {
                if (PickMeasure.HasFlag(EPickMeasure.Direct))   // アプリケーションで使用中なので
                {
                    SetPickMeasureOff();
                }

                // Passed as object holding a string, so ShowHelpBody takes the named-destination
                // branch. For example, EHelp.Measure becomes nameddest=Measure.
                object oPageOrBm = eHelp.ToString();
                ret = ShowHelpBody(oPageOrBm, out string sErr);
                if (!ret)
                {
                    MsgBoxB.MBox(sErr);
                }
            }
            else
            {
                switch (eHelp)
                {
                    case EHelp.None:
                    case EHelp.Main:
                    case EHelp.MakeColor:
                        ShowHelpMBoxMainMake(eHelp);
                        break;
                    case EHelp.Color:
                    case EHelp.PickColor:
                    case EHelp.PickColorArg:
                    case EHelp.Measure:
                    case EHelp.ColorList:
                    case EHelp.WinTest:
                    case EHelp.ImageArea:
                        ShowHelpMBox(eHelp);
                        break;
                    default:
                        ret = false;
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Shows the short help for the main window or for colour making. None is treated as Main.
        /// The box data is built on first use and kept in a static field, and later calls reuse or
        /// re-activate the same box.
        /// </summary>
        static void ShowHelpMBoxMainMake(EHelp eHelp)
        {
            if (eHelp == EHelp.None)
            {
                eHelp = EHelp.Main;
            }

            bool page0 = true;
            if (!GetCursorPos(out POINT p))
            {
                var err = Marshal.GetLastWin32Error();
                var s0 = "GetCursorPos() " + Util.sWin32Error(err);
                // Where the failure is reported depends on context: a message box when the debug
                // window exists, otherwise the status line of the first main window.
                if (WinDbg != null)  // DevEnvTest()
                {
                    MsgBoxB.MBox("ShowHelpMBoxMainMake(): " + s0);
                }
                else
                {
                    MainWin0.WriteStatus(s0, true, true);
                }
                return;
            }

            #region MBData初期化, listのnewは遅いため

            // A ref local pointing at the chosen static field, so the assignment below fills
            // HelpData or HelpDataMakeColor itself. That is why the data is built only once per
            // kind.
            ref MsgBoxB.MBData mbData =
                ref (eHelp == EHelp.Main ? ref HelpData : ref HelpDataMakeColor);
            if (mbData == null)
            {
                // The width is capped at 600 and at the work-area width minus cdDragMin. For
                // example, a 1920-wide work area gives 600, and a 500-wide one gives 470.
                var wi = Math.Min(MoniInfo.RectWork.Width - cdDragMin, 600);
                bool isMain = (eHelp == EHelp.Main);
                mbData = new MsgBoxB.MBData()
                {
                    Msg = isMain ? HelpMainText() : "概要： 色を作成し表示する。\r\n\r\n" +
"・ テキストボックスに値を入力し Enter を押すか［作成］を押すと色を作成・表示する。\r\n" +
"・［貼付］または Shift+［作成］で、クリップボードの値から色を作成・表示する。\r\n" +
"・［コピー］または Control+［作成］で、値をクリップボードにコピーする。\r\n" +
"\r\n" +
"・ 作成色を表示する場所のクリックで、次に色を表示する場所、色を調整する対象を指定する。\r\n" +
"   クリック後などフォーカス時は矢印キーでも移動する。\r\n" +
"\r\n" +
"・ 色を調整するには、対象を選択し、スライダーの左で調整項目を選んで行う。\r\n" +
"   スライダーの値は矢印キーで微調整でき、マウスホイールでも増減する。\r\n" +
"\r\n" +
"・ 作成した色を試しに配置して確認することができる（キー T で表示）。\r\n" +
"\r\n" +
"・ 色を表示する場所のドラッグ＆ドロップで色を複製する。色一覧からも可。Shift+ ドロップでは\r\n" +
"   挿入する。\r\n" +
"・ 連色は、連続的に変化する色を作成する。開始色、終了色、他を設定後、作成先を指定\r\n" +
"  （クリック）して連色の［作成］を押す（既存の色に上書き）。Shift+ では挿入する。\r\n" +
"・ 右クリックするとメニューを表示する。テキストボックス内かそれ以外かで内容が異なる。",
                    Title = (isMain ? "WinImage 本体" : "色作成") + " 簡易説明",
                    Btns = MsgBoxB.MBBtns.Custom,
                    BtnsS = new string[] { isMain ? "起動時の引数 (_A)" : "キー操作 (_K)", "もっと詳細に (_D)", "閉じる (_C)" },
                    ResS = new MsgBoxB.MBResult[]
                        { MsgBoxB.MBResult.OK, MsgBoxB.MBResult.Yes, MsgBoxB.MBResult.No },
                    OnBtClick = (mb, sndr, ea) => OnHelpBtClick(((CHelp)mb.Data.Tag).Page0, mb, sndr),
                    OnNew = OnNewMBox,
                    Tag = new CHelp {Help=eHelp, Page0=page0},
                    Modal = false,
                    MsgImg = MsgBoxB.MBImage.None,
                    WiMax = wi,
                    Pos = MsgBoxB.MBPos.CenterScreen,
                };
            }
            else
            {
                // MsgBoxB is set by OnNewMBox and cleared when the box closes. A box still open is
                // brought to the front instead of being shown again.
                var mb = mbData.MsgBoxB;
                if (mb != null)
                {
                    OnHelpBtClick(page0, mb, null);
                    if (mb.IsVisible)
                    {
                        mb.Activate();
                        return;
                    }
                }
            }
            // The box gets an owner only while direct pick-measure mode is on. Otherwise it has no
            // owner.
            mbData.Owner = (PickMeasure.HasFlag(EPickMeasure.Direct) ? MainWinPm : null);
            MsgBoxB.MBox(mbData);
            #endregion

            // Handles the box's buttons through the MBResult stored in each button's Tag. Index 2
            // closes the box. Index 0 flips between the two pages, relabels that button, and then
            // opens the manual like index 1. For example, on the Main box with page0 true,
            // pressing button 0 sets page0 to false, shows the label "キー操作 (_K)" and opens
            // CmdLineOpt.
            void OnHelpBtClick(bool page0, MsgBoxB mb, object sndr)
            {
                // A null sender or a button without an MBResult tag gives -1, and the method then
                // returns without doing anything.
                var index = sndr is Button { Tag: MsgBoxB.MBResult res } ? Array.IndexOf(mb.ResS, res) : -1;
                if (index == -1)
                {
                    return;
                }

                if (index == 2)     // 「閉じる」
                {
                    mb.Close();
                    return;
                }

                if (index == 0)
                {
                    page0 = !page0;
                    mb.BtnsS[0] = page0 ? "起動時の引数 (_A)" : "キー操作 (_K)";
                }

                var tag = (CHelp)mb.Data.Tag;
                var eHelp = tag.Help;
                // The page is stored in the shared tag so that the next click and the F1 handler
                // see the current page.
                tag.Page0 = page0;

                if (eHelp == EHelp.Main && !page0)
                {
                    eHelp = EHelp.CmdLineOpt;
                }

                ShowHelp(eHelp, true);
            }
        }

        /// <summary>
        /// Opens the manual: the .pdf with the same name as the executable, or the target of a
        /// .pdf.lnk shortcut next to it when the .pdf is missing. An association for .pdf must
        /// exist even in the shortcut case. It returns false with sError filled on every failure.
        /// </summary>
        static bool ShowHelpBody(object oPageOrBm, out string sError)
        {
            string url = System.IO.Path.ChangeExtension(CMy.ExePath, ".pdf"); // exe と同じフォルダの同名 .pdf
            sError = null;

            string viewer = Util.AssociatedExecutable(".pdf");
            if (viewer == null)
            {
                sError = "ヘルプ・ファイルに関連付けられたプログラムがありません。\r\n" + url;
                return false;
            }
            var viewName = System.IO.Path.GetFileName(viewer);
            string args = null;

            // PDF ファイルが見つかればそれを、なければリンク・ファイルを読む
            if (!File.Exists(url))
            {
                // リンク・ファイル（名前は .pdf.lnk)
                var urlLnk = url + ".lnk";
                if (!File.Exists(urlLnk))
                {
                    sError = "ヘルプ・ファイルが見つかりません。\r\n" + url
                        + (oPageOrBm == null ? null : $"\r\n{oPageOrBm}");
                    return false;
                }

                var sl = Util.ShortcutFile.Read(urlLnk);
                if (sl.Error != null)
                {
                    sError = $"{sl.Error}\r\n{urlLnk}";
                    return false;
                }
                url = sl.TargetPath;
            }

            // A page number or bookmark selects the viewer together with /A arguments plus the
            // quoted path. For example, "Measure" gives /A "nameddest=Measure" followed by the
            // quoted file path. Any other object type throws.
            if (oPageOrBm != null)
            {
                if (oPageOrBm is int pageIndex)
                {
                    args = $"/A \"page={pageIndex}=OpenActions\"";
                    viewName += $" Page {pageIndex}";
                }
                else if (oPageOrBm is string bookmark)
                {
                    args = "/A \"nameddest=" + bookmark + "\"";
                    viewName += $" {bookmark}";
                }
                else
                {
                    throw new ArgumentException(@"oPageOrBm はページ番号(int)またはBookmark(string)でなくてはいけない。");
                }
                args += " \"" + url + "\"";
            }
            else
            {
                // Without a target, the document itself is started, so the shell opens it with its
                // associated program.
                viewer = url;
            }

            // The status is written before starting, so it shows even if the start fails.
            MainWin0.WriteStatus("説明書を開いています。" + viewName, false, Stgs.StatusDetail);
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = viewer,
                    UseShellExecute = true,
                    Arguments = args,
                };
                // Disposing only releases this process's Process object; the viewer it started
                // keeps running.
                System.Diagnostics.Process.Start(psi).Dispose();
            }
            catch (Exception ex)
            {
                sError = "ヘルプのビューアを起動できません。\n" + ex.Message + "\r\n" + viewer;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs for each newly created help box. It stores the box in its data so
        /// ShowHelpMBoxMainMake can find and reuse it. It maps F1 and ? to the matching manual
        /// section. It clears the link when the box closes, so the next request builds a new box
        /// from the same data.
        /// </summary>
        static void OnNewMBox(MsgBoxB mb)
        {
            mb.Data.MsgBoxB = mb;

            mb.PreviewKeyDown += (sndr, kea) =>
            {
                switch (kea.Key)
                {
                    case Key.OemQuestion:
                    case Key.F1:
                    {
                        EHelp eHelp;
                        var mbData = mb.Data;
                        // Tells boxes apart by comparing with the cached data objects. Every other
                        // box is expected to carry a CHelp tag.
                        if (mbData == HelpDataColorList)
                        {
                            eHelp = EHelp.ColorList;
                        }
                        else if (mbData == HelpDataTest)
                        {
                            eHelp = EHelp.WinTest;
                        }
                        else
                        {
                            var tag = (CHelp)mb.Data.Tag;
                            eHelp = tag.Help;
                            var page0 = tag.Page0;

                            if (eHelp == EHelp.Main && !page0)
                            {
                                eHelp = EHelp.CmdLineOpt;
                            }
                        }
                        ShowHelp(eHelp, true);
                        // Marked handled so the key press goes no further inside the box.
                        kea.Handled = true;
                        break;
                    }
                }
            };

            mb.Closed += (s, e) =>
            {
                mb.Data.MsgBoxB = null;
            };
        }

        #region    // INotifyPropertyChanged メンバー

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills name with the calling member, so a property setter can call this
        /// without arguments.
        /// </summary>
        internal void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region    // ICommand メンバー
        public event EventHandler CanExecuteChanged;
        #endregion // ICommand メンバー

        #region    // Stgs 関連 バインディング 非同期

        /// <summary>
        /// One settings object shared by all windows.
        /// </summary>
        public static CStgs Stgs { get; set; }
        /// <summary>
        /// Raises the change on every window in LsMain, so bindings in all open windows refresh,
        /// not only the one whose setter ran.
        /// </summary>
        private static void OnPropertyChangedAllMw([System.Runtime.CompilerServices.CallerMemberName] string prop = null)
        {
            foreach (var mw in LsMain)
            {
                mw.OnPropertyChanged(prop);
            }
        }
        /// <summary>
        /// Writes through to the shared settings and then notifies every window.
        /// </summary>
        public bool PickContinue
        {
            get { return Stgs.PickContinue; }
            set
            {
                Stgs.PickContinue = value;
                OnPropertyChangedAllMw(nameof(PickContinue));
            }
        }
        #endregion

        #region    // PickColor 関連

        private static readonly string ParseMeasDesc = "測長値は内部に表示する値で、D(既定)、A(すべて)、E(なし)、空白(前回設定) の何れか、"
            + "または、次の文字の組み合わせを指定します。L(位置)、S(距離)、F(差分)、U(単位、係数)、P(画素)、B(積算情報)。";
        private const int ciHistMax = 16;
        internal static List<CColorHist> LsColorHistP = new List<CColorHist>();
        internal static List<CColorHist> LsColorHistM = new List<CColorHist>();
        internal static DateTime LsColorHistPD;
        internal static DateTime LsColorHistMD;
        private const string csKeepColorHist = "✓";
        internal static EColorV ArgCmdPickColorVal;

        private static readonly (string, string)[] MoniItems = new (string, string)[11];
        private static bool PickMeasureInitial;
        private string PickColorLast;
        internal int PickColorLastArgb;
        private string PickColorResult;
        private string PickColorResultNotLog;
        internal static PickColorDirect PcDirect;
        private static DateTime SetPickMeasureLast;
        internal static MainWindow MainWinPm;
        internal static ColorList ColorList;
        /// <summary>
        /// Both dictionaries are built by ColorsOf from the WPF Colors and SystemColors types when
        /// the class is initialized.
        /// </summary>
        internal static CColorDict ColorDcWin = new CColorDict { Id = 'W', Name = "Windows 色", Data = ColorsOf(typeof(Colors)) };
        internal static CColorDict ColorDcSys = new CColorDict { Id = 'G', Name = "Windows システム色", Data = ColorsOf(typeof(SystemColors)) };
        internal static ColorMine.ColorSpaces.Comparisons.CieDe2000Comparison CompCieDe2000;

        #endregion // PickColor 関連

        #region    // マルチ・モニタ用
        public const string csTipRgbAdd = "Shift+ 追加\r\nControl+ 単一";
        public const string csTipMoniOne = "Control+ 単一";
        public const string csTipMoniAll = "すべて→すべて解除→その他→ 切替\r\nShift+ 既定に戻す\r\nControl+ マンセル有効/無効を切替";
        #endregion // マルチ・モニタ用

        internal static int Pixel;
        internal static double PixelX;
        internal static double PixelY;
        internal static double PixelXR;
        internal static double PixelYR;
        private static Point MousePosLast;

        #region    // SaveCapture
        internal static string SaveLoadCapturePath;
        private static bool SavingCapture;

        #endregion // SaveCapture

        #region    // OpenFileDialog
        private Microsoft.Win32.OpenFileDialog OpenFileDialog;
        #endregion // OpenFileDialog

        #region    // 設定変更時に実行
        private bool Shown;
        #endregion // 設定変更時に実行

        #region    // 作色実行
        internal static MakeColor MakeColor;
        #endregion // 作色実行

        #region  // ColorInput

        internal const string csColorInputHex = ":";

        #endregion // ColorInput

        #region    // 回転領域計算など

        /// <summary>
        /// Computed once as the marshalled size of RECT, for use where native calls need that byte
        /// count.
        /// </summary>
        internal readonly static int SzRECT = Marshal.SizeOf(typeof(RECT));
        internal RotateImg Rot;
        /// <summary>
        /// Separators are the ASCII space and the ideographic space U+3000, so full-width spaces in
        /// Japanese input also split tokens.
        /// </summary>
        private static readonly char[] Seps0 = { ' ', '\u3000' };
        #endregion // 回転領域計算など

        #region    // 色の表示関係

        internal RenderTargetBitmap ShowSpResult;
        internal bool RadiusCornerImed;
        internal bool RadiusCornerDef;

        #endregion // 色の表示関係

        internal Magnify Mag;

        internal const string csMagFitTipDis = "拡大方向が「縦横」以外で回転時は\r\n比を保持時を除きフィット不可";

        #region    // DragDrop

        /// <summary>
        /// Extensions are separated by '/', each with its leading dot.
        /// </summary>
        private const string csImageFileExts = ".png/.jpg/.jpeg/.gif/.giff/.tif/.tiff/.bmp";

        private static readonly char[] Seps1 = { ',' };
        private Point CcStatusMouseDownPos;
        #endregion // DragDrop

        #region    // Window_MouseLeftButtonUp()

        private Point? MouseLeftDownPos;

        #endregion // Window_MouseLeftButtonUp()

        internal const double cdDragMin = 30;
        #region    // QueryContinueDrag
        QueryContinueDragEventArgs DragEventArg;
        #endregion // QueryContinueDrag

        #region    // 周辺拡大用
        /// <summary>
        /// Starts as NaN. NaN compares unequal to every value, itself included, so a test for it
        /// must use double.IsNaN.
        /// </summary>
        private static double ExtFrmX = double.NaN;
        private static double ExtFrmY;
        /// <summary>
        /// Equals 1/32768, about 0.0000305.
        /// </summary>
        internal const double cdMag = 1d / (1 << 15);
        internal const double cdAng = 0.00174852842861;

        #endregion // 周辺拡大用

        #region    // 白枠

        internal static Thickness ElWinPos;

        #endregion // 白枠

        #region    // Hide 用
        /// <summary>
        /// Each entry pairs a window with a bool flag; the list is static, so it is shared by all
        /// main windows.
        /// </summary>
        private static readonly List<(Window HideWin, bool TaskBar)> LsHide = new List<(Window HideWin, bool TaskBar)>();
        private static Window HideAllActive;
        private static int HideAllCount;
        private Thickness ThPickMargin;
        #endregion // Hide 用

        #region    // メニュー・イベント

        private MenuItem MenuCieDe2000KLCH;
        private MenuItem MenuShowDeltaMethod;
        #endregion // メニュー・イベント

        #region drop
        private bool DragDropping;
        private bool DropSelf;
        private string DragPath;
        private static DateTime ColorMoniStg;

        internal static int IntegLineIndex;
        internal static List<List<CMeasInteg>> LsMeasInteg = new List<List<CMeasInteg>>();

        private ZXing.Presentation.BarcodeReader QrBarReader;
        private ZXing.Common.DecodingOptions QrBarOpts;
        /// <summary>
        /// The first entry is the default choice; the others are encoding names.
        /// </summary>
        internal static readonly string[] CharSets = { "既定", "UTF-8", "Shift_JIS", "EUC-JP", "ISO-2022-JP", "ISO-8859-1", "UTF-16" };

        #endregion // drop

        #region  // 二次元コードを読む

        private Library.MsgBoxB QrBarMBox;
        internal const string csQrBarEsc = "(エスケープ)";
        private bool QrBarDecodeBusy;
        private bool QrBarLocVis;
        private static Brush QrBarLocBr;
        private static Brush QrBarLocTextBr;

        #endregion // 二次元コードを読む

        #region    // SizeWin

        private static SolidColorBrush BrMargin_;
        private static NativeMethods.MARGINS PaddingTotal;
        private static int PaddingCount;

        #endregion // SizeWin

        #region EdgeTrim 関連
        private static SolidColorBrush BrTrim_;
        private static string MenuQrBarTrimStgTip_;

        #endregion EdgeTrim 関連

        private CRepeat Repeat;

        #region    // 作成したウインドウ イメージ

        private byte[] MemImage;

        #endregion // 作成したウインドウ イメージ

        #region    // ColorList 関連

        /// <summary>
        /// Walked by OnPropertyChangedAllMw with foreach, so it must not be changed while that loop
        /// runs.
        /// </summary>
        internal static System.Collections.Generic.List<MainWindow> LsMain = new System.Collections.Generic.List<MainWindow>();

        internal static EColorDict LsColorDictDict;
        /// <summary>標準色</summary>
        private static CColor[] ColorsJisMunsell;
        #endregion // ColorList 関連
    }
}
