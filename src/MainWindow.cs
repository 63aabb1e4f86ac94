/*
 * Menu and button handlers of the main window: dialogs for shadow widths, colours, delays, limits
 * and animation, status copy and clear, a reset-and-restart, and the switch into and out of the
 * colour-pick and measure modes. Each setting handler builds a message and an initial text, then
 * calls MBox with a callback. The callback parses the typed value and sets CanClose to an action
 * that applies it, resets it when the text is blank, or rejects it. SetPickMeasure is the shared
 * state change: the mode lives in Stgs.PickMeasure and the owning window in the static MainWinPm,
 * and every window in LsMain is refreshed from them.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using PATH = System.IO.Path;
using static Library.MsgBoxB;
using static Library.NativeMethods;
using static Library.Util;
using static WinImage.MakeColor;
using static WinImage.MainWindow;

namespace WinImage
{
    public partial class MainWindow : Window, INotifyPropertyChanged, ICommand
    {
        /// <summary>
        /// Opens one input dialog for either the normal shadow width (when sender is
        /// MenuShadowStgs) or the maximum shadow width. The current RECT is shown through
        /// ShadowText. isCurrent travels to the button callback as Tag, so one callback knows
        /// whether to write Shadow or ShadowMax.
        /// </summary>
        private void MenuShadowStgsClick(object sender, RoutedEventArgs e)
        {
            bool isCurrent = sender == MenuShadowStgs;
            string s = ShadowText(isCurrent ? Shadow : ShadowMax);
            // The default text is ShadowMaxDef11 only when editing the maximum and OsVerGe11
            // holds; every other case uses ShadowDef. The same string is shown in the message and
            // parsed back into a RECT on reset.
            string def = $"{(OsVerGe11 && !isCurrent ? CStgs.ShadowMaxDef11 : CStgs.ShadowDef)}";
            string msg = "影の幅（余白を除去"
                         + (isCurrent ? "しない時" : "する時の最大")
                         + "）を画素数で入力します。"
                         + "\r\n\r\n基本書式は「左、上、右、下」ですが、"
                         + "左右と上下をそれぞれ同じ値とする場合は「左右、上下」、全て同じ値にする場合は 1 つだけの入力でも構いません。"
                         + "\r\n\r\n空白にすると既定値 " + def + " に戻します。";
            // InitShadowInputDialog runs when the dialog is created. The callback only decides
            // CanClose, handing over an action that writes the setting when the dialog is allowed
            // to close.
            MBox(
                new MBData
                {
                    Owner = this,
                    Msg = msg,
                    TBox = s,
                    Btns = MBBtns.OKCancel,
                    MsgImg = MBImage.None,
                    OnNew = InitShadowInputDialog,
                    OnBtClick = InputClick(_ =>
                    {
                        // Click 1 with non-blank text means a new value. It must parse with
                        // IsDigitRectOrS, which reads the one, two or four number forms the
                        // message describes; otherwise CanCloseInvalid is set and nothing is
                        // written.
                        if (_.Click == 1 && !string.IsNullOrWhiteSpace(_.TBox))
                        {
                            if (!IsDigitRectOrS(_.TBox, out RECT rect))
                                _.CanClose = CanCloseInvalid;
                            else
                            {
                                _.CanClose = CanCloseX(() =>
                                {
                                    // Tag holds the boxed isCurrent flag. The pattern "is true"
                                    // sends the value to Shadow, and anything else sends it to
                                    // ShadowMax.
                                    if (_.Tag is true)
                                        Shadow = rect;
                                    else
                                        ShadowMax = rect;
                                });
                            }
                        }
                        else
                            _.CanClose = CanClose(() =>
                            {
                                // Blank text resets. The default string chosen above is parsed
                                // into rectDef (a one-number string sets all four sides) and
                                // stored in the same target the dialog was opened for.
                                IsDigitRectOrS(def, out RECT rectDef);
                                if (_.Tag is true)
                                {
                                    Shadow = rectDef;
                                }
                                else
                                {
                                    ShadowMax = rectDef;
                                }
                            });
                    }),
                    Tag = isCurrent,
                }
            );
            // These three tooltip properties are raised after MBox returns, so their bindings
            // re-read Shadow and ShadowMax whichever branch ran.
            OnPropertyChanged(nameof(ShadowTip)); OnPropertyChanged(nameof(ShadowMaxTip)); OnPropertyChanged(nameof(TipShadow));
        }

        /// <summary>
        /// Builds the help text for ARGB entry. When LsColorDict is null or empty, the colour-name
        /// clause is null, which concatenation turns into nothing, so the help lists only the hex
        /// and decimal forms.
        /// </summary>
        internal static string ArgbDsc()
        {
            return "色は" + (LsColorDict == null || LsColorDict.Count == 0 ? null : "、色名称")
                          + "、16 進値（#ARGB 等 ARGB はそれぞれ、不透明度、赤、緑、青、"
                          + "のレベルを 00～FF までの各 2 桁で # は 0x, & でも可）または"
                          + " 10 進値で指定します。"
                          + "最後部を : にすると色名称に 16 進値も表示するかどうかを切り替えます。"
                          + "\r\nその他［色一覧］や［色作成］から色をドラッグ＆ドロップすることもできます。";
        }
        /// <summary>
        /// RGB counterpart of ArgbDsc. It begins with the optional name clause rather than a
        /// subject, so callers prefix it, as in "色は" + ColorDsc() or "値は " + ColorDsc().
        /// </summary>
        internal static string ColorDsc()
        {
            return (LsColorDict == null || LsColorDict.Count == 0 ? null : "、色名称")
                          + "、16 進値（#RGB 等 RGB はそれぞれ赤緑青の色レベルを"
                          + " 00～FF までの各 2 桁で # は 0x, & でも可。不透明度を含めても良いが常に最大とみなす）"
                          + "または 10 進値"
                          + "で指定します。"
                          + "最後部を : にすると色名称に 16 進値も表示するかどうかを切り替えます。"
                          + "\r\n";
        }

        /// <summary>
        /// Single handler for many numeric, colour and composite settings. The EInput in the
        /// MenuItem Tag picks a case that fills in the message, initial text, default and limits.
        /// One shared callback then validates the typed text per case and either applies it, resets
        /// to defaults on blank text, or keeps the dialog open.
        /// </summary>
        internal void MenuInputClick(object sender, RoutedEventArgs e)
        {
            // Formats the background, foreground and image-background triple. f is the automatic
            // contrast colour: black (0) when bg's perceived brightness exceeds cdBright, else
            // white (16777215). When fg equals f and img equals bg, only the background is shown;
            // for example, a bright bg with black fg and the same image background gives one
            // value, and any other mix gives all three, comma-separated.
            string BgFgImg(int bg, int fg, int img)
            {
                int f =
                    Library.Util.PerceivedBrightness(bg) > cdBright ? 0 : 16777215;
                return
                    ColorVal(bg)
                    + (fg == f && img == bg ? null : (", " + ColorVal(fg) + ", " + ColorVal(img)))
                    ;
            }
            // These locals are shared by the switch and by the callback closures, and each case
            // sets only what it needs. val becomes the initial text when text stays null. def goes
            // to SetInput on reset. min and max clamp integer entries. widthMaxD stays -1 unless a
            // case sets a maximum dialog width.
            EInput inp;
            // Menu items without an EInput tag are ignored.
            if (!(sender is MenuItem mi && mi.Tag is EInput))
                return;
            inp = (EInput)mi.Tag;
            int val = 0;
            int min = 0;
            int max = 0;
            int def = 0;
            // emd and eas are loaded from StgsGia before the GiaAnim parse uses them, so these
            // initial values are never written to the settings.
            EasingMode emd = (EasingMode)(-1);
            double widthMaxD = -1;
            double defD = 0;
            double maxD = 0;
            string text = null;
            char eas = '\0';
            string msg;
            switch (inp)
            {
                case EInput.PanelBackColor:
                    // Shows the current ShadowBackColor as colour text; the reset value is white
                    // (16777215).
                    val = ShadowBackColor;
                    text = ColorVal(val);
                    def = 16777215;
                    msg = "✅ 影、✅ 重畳、または、✅ プロセス で、"
                        + "下に敷く背景パネル（ウインドウ）の色を入力します。" + "\r\n\r\n"
                        + "値は " + ColorDsc() + $"\r\n（参考）影の余白を除去する場合は、"
                        + "影に近い色を設定すると余白と区別できなくて余分に除去してしまうことがあります。"
                        + "\r\n\r\n空白にすると既定値 " + ColorVal(def) + " に戻します。"
                        ;
                    break;
                case EInput.BgFgImg:
                    // BgFgImg folds the three colours into one line, so the callback parses them
                    // together with IsColor1.
                    text = BgFgImg(Stgs.Background, Stgs.Foreground, Stgs.ImageBack);
                    msg = "表示の色を入力します。" + "\r\n\r\n"
                        + $"入力書式は「背景の色」"
                        + $"または「背景の色、前景の色」"
                        + $"または「背景の色、前景の色、画像背景の色」です。\r\n"
                        + $"色は{ColorDsc()}\r\n"
                        + $"空白にすると既定値「{BgFgImg(CStgs.ciBackDef, CStgs.ciForeDef, CStgs.ciImgBgDef)}」に戻します。"
                        ;
                    break;
                case EInput.ShadowTrimStep:
                    val = ShadowTrimStep;
                    def = CStgs.ShadowTrimStepDef;
                    msg = $"影の余白を除去する場合の、"
                        + $"余白判定間隔（画素数）を入力します。\r\n\r\n"
                        + string.Format("空白にすると既定値 {0} 画素に戻します。", def);
                    // The entry is clamped to 0..100 when applied; for example, 250 stores 100.
                    min = 0; max = 100;
                    break;
                case EInput.StatusMax:
                    val = Stgs.StatusLog;
                    def = 10;
                    msg = "ステータスの記録する最大数を入力します。\r\n\r\n"
                        + string.Format("空白にすると既定値 {0} に戻します。", def);
                    min = 0; max = 100;
                    break;
                case EInput.DbgMax:
                    val = Stgs.DbgLog;
                    def = 100;
                    msg = "Debug の記憶数（ツールチップで表示）を入力します。\r\n\r\n"
                        + string.Format("空白にすると既定値 {0} に戻します。", def);
                    min = 0; max = 1000;
                    break;
                case EInput.WindowDelay:
                    val = Stgs.WindowDelay;
                    def = 300;
                    msg = $"ウインドウ操作依頼後の待ち時間［ミリ秒］を入力します。\r\n"

                        + $"\r\n値は、"
                        + $"(1) 画像を取得するウインドウをアクティブにする際、"
                        + $"アクティブ・ウインドウ用の影や、縁が描画されるのを待つ時間、"
                        + $"(2) デスクトップ画像取得時に WinImage を非表示にしてから待つ時間、"
                        + $"に使用します。"

                        + "\r\n\r\n" + string.Format("空白にすると既定値 {0} ミリ秒に戻します。", def);
                    // The delay is clamped to 0..999 milliseconds when applied.
                    min = 0; max = 999;
                    break;
                case EInput.MeasLine:
                    val = Stgs.MeasLineColor;
                    msg = $"測長線の色と太さを入力します。" + "\r\n\r\n"
                        + $"入力書式は「色、太さ、マーク幅」または「色」です。\r\n"
                        + $"色は{ColorDsc()}\r\n"
                        + "空白にすると既定値「" + ColorVal(ciMeasLineColorDefault) + ", "
                        + $"{cdMeasLineThicknessDefault:G3}, {cdMeasLineMarkSizeDefault:G3}" + "」に戻します。"
                        ;
                    // The text is "colour, thickness, mark size" with G3 formatting, the same
                    // layout the message asks for, so the user edits it in place.
                    text = $"{ColorVal(Stgs.MeasLineColor)}, {Stgs.MeasLineThickness:G3}, {Stgs.MeasLineMarkSize:G3}";
                    break;
                case EInput.MeasInteg:
                    val = Stgs.MeasIntegColor;
                    msg = $"積算線の色と太さを入力します。" + "\r\n\r\n"
                        + "入力書式は「色、太さ」または「色」です。\r\n"
                        + $"色は{ColorDsc()}\r\n"
                        + $"空白にすると既定値"
                        + $"「{ColorVal(ciMeasIntegColorDefault)}, {cdMeasLineThicknessDefault:G3}」"
                        + "に戻します。";
                    text = $"{ColorVal(Stgs.MeasIntegColor)}, {Stgs.MeasIntegThickness:G3}";
                    break;
                case EInput.BackPanelDelay:
                    // BackPanelDelay is a double in seconds. defD serves both as the lower clamp
                    // and as the reset value, and maxD 600 is the upper clamp.
                    defD = 0;
                    maxD = 600;
                    // 0.### prints at most three decimals, so 1.25 shows as 1.25 and 0 as 0.
                    text = $"{BackPanelDelay:0.###}";
                    msg = $"背景用パネル表示から画像取得までの待ち時間［秒］を入力します。\r\n"

                        + $"\r\n特別な場合を除いて通常は 0 にします。"
                        + $"この時間は対象ウインドウの操作等を想定しています。"

                        + $"\r\n\r\n（参考）待ち時間中に本体への Escape 入力で待ちを中止します。"

                        + $"\r\n\r\n" + string.Format("空白にすると既定値 {0:0.###} 秒に戻します。", defD)
                        ;
                    break;
                case EInput.ShowAdjustMax:
                    val = Stgs.MakeColor.ShowAdjustMax;
                    def = 10;
                    // ShowAdjustMax is clamped to 1..20, so typing 0 stores 1.
                    min = 1;
                    max = 20;
                    msg = $"色調整の最大数を入力します。\r\n"

                        + $"\r\n（注意）設定後再起動します。"

                        + $"\r\n\r\n"
                        + string.Format("空白にすると既定値 {0} に戻します。", def);
                    break;
                case EInput.GridCols:
                    val = Stgs.MakeColor.GridCols;
                    def = 10;
                    min = 1;
                    max = 100;
                    msg = $"1 行当たりの色数を入力します。\r\n"

                        + $"\r\n（注意）設定後再起動します。"
                        + $"\r\n既定値から変更した場合、Shift+[リセット] では再起動します。"
                        + $"\r\n表示のサイズや表示する色の数の調整が必要になる場合があります。"
                        + $"\r\n\r\n"
                        + $"空白にすると既定値 {def} に戻します。";
                    break;
                case EInput.TestWinEdgeC:
                    val = WinTest.TestData.EdgeArgb;
                    // -16777216 is 0xFF000000. When the stored edge colour is fully opaque, the
                    // alpha byte is stripped so the text shows plain RGB; a partly transparent
                    // colour keeps its alpha in the text.
                    if ((val & -16777216) == -16777216) val &= 16777215;
                    def = 16777215;
                    text = ColorVal(val);
                    msg = $"{(WinTest.EdgeAll ? "全ての" : null)}" + "試し表示の縁の色を入力します。"
                        + "\r\n\r\n値は" + $"{ColorDsc()}\r\n"
                        + "空白にすると既定値 " + ColorVal(def) + " に戻します。"
                        ;
                    break;
                case EInput.TestWinEdgeW:
                    // Edge width is a double, so val is unused and the text comes from EdgeWidth;
                    // def 2 matches the 2d quoted in the message.
                    val = 0;
                    def = 2;
                    text = $"{WinTest.TestData.EdgeWidth:G3}";
                    msg = $"{(WinTest.EdgeAll ? "全ての" : null)}" + "試し表示の縁の幅を入力します。"
                        + $"\r\n\r\n"
                        + string.Format("空白にすると既定値 {0:G3} に戻します。", 2d);
                    break;
                case EInput.RepeatMax:
                    val = Stgs.RepeatMax;
                    def = CStgs.RepeatMaxDef;
                    min = 1; max = 10000;
                    text = $"{Stgs.RepeatMax}";
                    msg = "反復数の最大を入力します。" + "\r\n\r\n"
                        + @"反復数が入力した値に到達すると反復を停止します。"
                        + @"なお、反復を「しない」にすることでこの設定に関わらず何時でも停止できます。"
                        + @"(「反復」のクリックや Escape キーを押しても停止できます)"
                        + "\r\n\r\n" + string.Format("空白にすると既定値 {0} に戻します。", def);
                    break;
                case EInput.RepeatFree:
                    val = Stgs.RepeatFree;
                    def = CStgs.RepeatFreeDef;
                    // The free-space limit runs up to 1024*1024 = 1048576 MB.
                    min = 0; max = 1024 * 1024;
                    msg = @"取得画像記録用ドライブの空き容量の最小［MB］を入力します。" + "\r\n\r\n"
                        + @"空き容量が入力より少ない場合は反復を中止します。"
                        + "\r\n\r\n" + string.Format("空白にすると既定値 {0} MB に戻します。", def);
                    break;
                case EInput.QrBarLoc:
                    val = StgsQrBar.LocColor;
                    // "NRC"[0] is 'N', the first of the three form letters, quoted as the default.
                    msg = @"QR/BAR 読み取りの位置表示を設定します。" + "\r\n\r\n"
                        + @"入力書式は「色、太さ、形式」、「色、太さ」または「色」です。"
                        + $"\r\n色は{ColorDsc()}太さは画素単位で指定します。"
                        + "形式は N（通常）、または"
                        + " R（生）、C（四隅）のどちらかを指定します。"
                        + "\r\n\r\n" + string.Format("空白にすると既定値「{0}, {1:G3}, ",
                                                        ColorVal(ciMeasLineColorDefault), 5d)
                        + string.Format("{0}」に戻します。", "NRC"[0])
                        ;
                    // The form letter is found by casting StgsQrBar.Loc to an index into "NRC", so
                    // the enum order must stay N, R, C; for example, index 2 gives 'C'.
                    text = string.Format("{0}, {1:G3}, {2}",
                                            ColorVal(StgsQrBar.LocColor),
                                            StgsQrBar.LocWidth,
                                            "NRC"[(int)StgsQrBar.Loc])
                        ;
                    break;
                case EInput.Padding:
                    val = 0;
                    // c is read only to mention a non-white margin colour in the message; white
                    // (16777215) leaves that clause out.
                    int c = StgsQrBar.MarginRgb;
                    def = 10;
                    msg = @"画像の上下左右の端に帯状に空白" + (c == 16777215 ? null : @"(色 " + ColorVal(c) + @")")
                        + @"を付加します(元の画像は失われます)。"
                        + @"付加する空白の幅を画素単位で指定します。"
                        + "\r\n\r\n"
                        + @"書式は「上下左右」(上下左右同じ値の場合)、"
                        + @"「左右、上下」(左右同じ値、上下同じ値の倍)、"
                        + @"または「左、上、右、下」の何れかです。"
                        + "\r\n\r\n" + string.Format("空白にすると既定値 {0} に戻します。", 10);
                    // The text is the stored margin string, which the callback normalises through
                    // ShadowText before storing it again.
                    text = StgsQrBar.MarginS;
                    break;
                case EInput.PaddingArgb:
                    val = StgsQrBar.MarginRgb;
                    text = ColorVal(val, true);
                    // def -1 is 0xFFFFFFFF, opaque white as ARGB, and is shown with ColorVal(def,
                    // true).
                    def = -1;
                    msg = @"付加するパディングの色を入力します。" + "\r\n\r\n"
                        + ArgbDsc()
                        + "\r\n\r\n" + @"空白にすると既定値 " + ColorVal(def, true) + @" に戻します。";
                    break;
                case EInput.QrBarTrim:
                    val = 0;
                    msg = $"取得済みの画像をトリミングします。\r\n"
                        + @"トリミングする場所を次の何れかで指定します。"
                        + "\r\n"
                        + "\r\n" + @"各値の内、特に説明がないものは画素単位です。"
                        + "\r\n" + @"(1) 残す画像の範囲を指定：「R"
                        + @"、X 位置、Y 位置、幅、高さ」"
                        + "\r\n" + @"(2) 周囲の取り除く量を指定：「E"
                        + @"、上下左右」(上下左右同じ値の場合)、"
                        + @"「E"
                        + @"、左右、上下」(左右同じ値、上下同じ値の場合)、"
                        + @"または「E"
                        + @"、左、上、右、下」。"
                        + @"ここで「上下左右」「左右」「左」等は取り除く量です。"
                        + "\r\n" + @"(3) 自動：「A」(色差 0、色が左上隅の色の場合)、"
                        + @"「A、色差」"
                        + @"(色が左上隅の色の場合)、"
                        + @"または「A、色差、色」。"
                        + @"上下左右の各端から帯状に色との色差("
                        + WinImage.MakeColor.DeltaText(Stgs.Delta)
                        + @")が超えるまで取り除きます。"
                        + @"色は" + ColorDsc()

                        + "\r\n" + @"空白にすると既定値 A に戻します。"
                        ;
                    text = StgsQrBar.TrimStr;
                    // The long trimming help gets a maximum dialog width of SizeDefault.Width
                    // minus 36.
                    widthMaxD = SizeDefault.Width - 18 - 18;
                    break;
                case EInput.QrBartTrimS:
                    val = StgsQrBar.TrimRgb;
                    msg = $"トリミングか所の色、不透明度を入力します。"
                        + $"\r\n\r\n"
                        + $"入力書式は「色、不透明度」または「色」です。"
                        + $"\r\n色は{ColorDsc()}不透明度の範囲は 0.005 ～ 1(不透明) です。"
                        + $"\r\n\r\n"
                        + $"空白にすると既定値"
                        + $"「{ColorVal(65535)}, {0.6:G3}」"
                        + "に戻します。"
                        ;
                    text = $"{ColorVal(StgsQrBar.TrimRgb)}, {StgsQrBar.TrimOpacity:G3}";
                    break;
                case EInput.GiaBorder:
                    val = StgsGia.BdrColor;
                    msg = $"枠線の色、太さ、不透明度を入力します。" + "\r\n\r\n"
                        + $"入力書式は「色、太さ、不透明度」または「色、太さ」または「色」です。"
                        + $"\r\n色は{ColorDsc()}不透明度の範囲は 0.005 ～ 1(不透明) です。"
                        + "\r\n\r\n"
                        + "空白にすると既定値「" + ColorVal(ciMeasLineColorDefault) + ", "
                        + $"{16d:G3}, {0.8:G3}" + "」に戻します。"
                        ;
                    text = $"{ColorVal(StgsGia.BdrColor)}, {StgsGia.BdrThickness:G3}, {StgsGia.BdrAlpha:G3}";
                    break;
                case EInput.GiaAnim:
                    // The seven field names come from CosGiaAnim. Fields after the first two may
                    // be left out, and the callback then keeps their current values.
                    msg = $"位置アニメーションの設定値を入力します。"
                        + $"\r\n\r\n"
                        + $"書式は「{string.Join("、", CosGiaAnim)}」です。"
                        + $"\r\n{CosGiaAnim[2]}は Sine, Power, Back, Linear の何れか("
                        + "先頭の 1, 2, 3 文字でも可)を指定します。"
                        + $"\r\n{CosGiaAnim[3]}は In, Out, InOut の何れかです。"
                        + $"\r\nなお「{CosGiaAnim[1]}」以降は値を変更しない場合は省略できます。"
                        + "\r\n\r\n"
                        + string.Format("空白にすると既定値「{0:G3}, {1}, ", 0.8, 700d)
                        + GetImageArea.EaseName('S') + ", "
                        + string.Format("{0}, {1}, ", $"{EasingMode.EaseInOut}".Replace("Ease", ""), 500d)
                        + string.Format("{0}, {1}」に戻します。", 22500d, 1d)
                        ;
                    // Current values in the same seven-field order the callback parses: pause,
                    // speed, easing name, mode without its "Ease" prefix (EaseInOut shows as
                    // InOut), far, small, elapse.
                    text = string.Format("{0:G3}, {1}, {2}, ",
                                                StgsGia.HerePause, StgsGia.HereSpeed,
                                                GetImageArea.EaseName(StgsGia.Easing))
                                      + string.Format("{0}, {1}, {2}, ",
                                                $"{StgsGia.Mode}".Replace("Ease", ""),
                                                StgsGia.Far, StgsGia.Small)
                                      + string.Format("{0:G3}", StgsGia.HereElapse)
                                      ;
                    break;
                default:
                    // An EInput without a case throws here, so a new menu entry needs a case in
                    // this switch and one in the callback.
                    throw new NotImplementedException("MenuInputIntClick()");
            }
            {
                // Cases that only set val get its decimal form as the initial text.
                text ??= $"{val}";
                // The owner is the window holding the clicked item, which need not be this window.
                Window mbOwner = Window.GetWindow((DependencyObject)sender);
                // This is the saved dialog position for this input; when none is saved, a point
                // with NaN X is handed to SetDialogLoc.
                Point loc = Stgs.LocInputs[(int)inp] ?? new Point(double.NaN, 0);
                // mbPos first sets Top to cdOutScreen and places the dialog with SetDialogLoc only
                // after ContentRendered. On closing, the position is saved both for this input and
                // as the common LocCom.
                MBDlg mbPos = mb =>
                {
                    mb.Top = cdOutScreen;
                    mb.ContentRendered += (s1, e1) => SetDialogLoc(mb, mb.Data.Owner, loc);
                    mb.Closing += (s1, e1) => Stgs.LocInputs[(int)inp] = Stgs.LocCom = new Point(mb.Left, mb.Top);
                };
                // The callback runs on each button click. It sets mb.CanClose to an action that
                // applies or resets the value, sets CanCloseInvalid for unparsable integers, or
                // passes msg and mb by reference to SetCanCloseStr.
                MBDlgOnBtClick mbDlg = InputClick(mb =>
                {
                    if (mb.Click == 1 && !string.IsNullOrWhiteSpace(mb.TBox))
                    {
                        switch (inp)
                        {
                            // All integer settings share one path: parse into u, clamp to
                            // min..max, store with SetInput, then refresh what depends on the
                            // setting.
                            case EInput.ShadowTrimStep:
                            case EInput.StatusMax:
                            case EInput.DbgMax:
                            case EInput.WindowDelay:
                            case EInput.ShowAdjustMax:
                            case EInput.GridCols:
                            case EInput.RepeatMax:
                            case EInput.RepeatFree:
                                if (!IsDigitS(mb.TBox, out uint u))
                                    mb.CanClose = CanCloseInvalid;
                                else
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        // Math.Max(min, u) mixes int and uint, which widens both
                                        // to long, so the clamp works on the full value before the
                                        // cast. For example, DbgMax with 5000 stores 1000, and
                                        // ShowAdjustMax with 0 stores 1.
                                        SetInput(inp, (int)Math.Min(Math.Max(min, u), max));
                                        switch (inp)
                                        {
                                            case EInput.WindowDelay:
                                                OnPropertyChangedAllMw(nameof(WindowDelayTip)); break;
                                            case EInput.ShowAdjustMax:
                                                MakeColor.AdjustMaxChanged(); break;
                                            case EInput.RepeatMax:
                                            case EInput.RepeatFree:
                                                OnPropertyChangedAllMw(nameof(CcUpdateTip)); Repeat?.DisableEnable(); break;
                                            // Settings with nothing depending on them return from
                                            // the action right after SetInput.
                                            default:
                                                return;
                                        }
                                    });
                                break;
                            case EInput.Padding:
                                if (!IsDigitRectOrS(mb.TBox, out RECT margin))
                                    mb.CanClose = CanCloseInvalid;
                                else
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        // ShadowText rewrites the parsed RECT in its shortest
                                        // form, so "4, 4, 4, 4" is stored as "4" before
                                        // ApplyStgsMargin uses it.
                                        StgsQrBar.MarginS = ShadowText(margin);
                                        ApplyStgsMargin();
                                    });
                                break;
                            case EInput.BackPanelDelay:
                                if (!IsDigitZ(mb.TBox, out double a, DigitAll))
                                    mb.CanClose = CanCloseInvalid;
                                else
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        BackPanelDelay = Math.Min(Math.Max(defD, a), maxD);
                                        // The value is clamped to defD..maxD, that is 0..600
                                        // seconds, so 900 stores 600. When OnBackPanelDelayChanged
                                        // reports true and colour pick is on, a synthetic mouse
                                        // move on MainWinPm's image re-runs the pick handler.
                                        if (OnBackPanelDelayChanged() && PickMeasure.HasFlag(EPickMeasure.Color))
                                            PickMeasMouseMove(MainWinPm.WinImg, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
                                    });
                                break;
                            case EInput.MeasLine:
                            case EInput.MeasInteg:
                            case EInput.QrBarLoc:
                            case EInput.QrBartTrimS:
                            case EInput.GiaBorder:
                                {
                                    // Here the text is only pre-checked with IsText1. The setter
                                    // chosen below does the actual parsing when the close action
                                    // runs.
                                    if (!IsText1(mb.TBox, out _))
                                    { SetCanCloseStr(ref msg, ref mb); break; }
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        switch (inp)
                                        {
                                            case EInput.MeasLine:
                                                {
                                                    MeasLineO.SetLine(mb.TBox);
                                                    break;
                                                }
                                            case EInput.MeasInteg:
                                                {
                                                    MeasIntegLO.SetLine(mb.TBox);
                                                    break;
                                                }
                                            case EInput.QrBarLoc:
                                                {
                                                    SetQrBarLoc(mb.TBox);
                                                    break;
                                                }
                                            case EInput.QrBartTrimS:
                                                {
                                                    SetQrBarTrimColor(mb.TBox);
                                                    break;
                                                }
                                            case EInput.GiaBorder:
                                                {
                                                    SetGiaBdr(mb.TBox);
                                                    break;
                                                }
                                        }
                                        return;
                                    });
                                }
                                break;
                            case EInput.TestWinEdgeC:
                            case EInput.PanelBackColor:
                                // Both colour settings share IsColor1Z parsing into argb; a failed
                                // parse goes to SetCanCloseStr.
                                if (IsColor1Z(mb.TBox, out _, out int argb, out _))
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        int colorA;
                                        switch (inp)
                                        {
                                            case EInput.TestWinEdgeC:
                                                colorA = argb;
                                                // The new colour goes through ColorA together with
                                                // the current edge colour, then every open test
                                                // window redraws its edge.
                                                WinTest.TestData.EdgeArgb = ColorA(colorA, WinTest.TestData.EdgeArgb);
                                                ForEachOpenWinTest(_ => _.SetEdge());
                                                break;
                                            case EInput.PanelBackColor:
                                                colorA = argb;
                                                // The panel colour is forced opaque: when the alpha
                                                // byte is not FF it is set, so 0x00336699 becomes
                                                // 0xFF336699, and an already opaque colour is
                                                // unchanged.
                                                if ((colorA & -16777216) != -16777216) colorA |= -16777216;
                                                ShadowBackColor = colorA;
                                                UpdateShadowLine(null);
                                                break;
                                        }
                                    });
                                else
                                    SetCanCloseStr(ref msg, ref mb);
                                break;
                            case EInput.TestWinEdgeW:
                                if (IsDigitZ(mb.TBox, out double wTest, DigitAll))
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        WinTest.TestData.EdgeWidth = wTest;
                                        ForEachOpenWinTest(_ => _.SetEdge());
                                    });
                                else
                                    SetCanCloseStr(ref msg, ref mb);
                                break;
                            case EInput.BgFgImg:
                                // IsColor1 yields all three colours from the one- to three-part
                                // entry. All three are stored, then AfterForeBackChanged refreshes
                                // the display.
                                if (IsColor1(mb.TBox, out _, out int bg, out int fg, out int imgBack))
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        Stgs.Background = bg;
                                        Stgs.Foreground = fg;
                                        Stgs.ImageBack = imgBack;
                                        AfterForeBackChanged();
                                    });
                                else
                                    SetCanCloseStr(ref msg, ref mb);
                                break;
                            case EInput.QrBarTrim:
                                if (!IsText1(mb.TBox, out _))
                                {
                                    SetCanCloseStr(ref msg, ref mb);
                                    break;
                                }
                                // The trim text is stored as typed and then parsed by
                                // SetQrBarMarginTrim, which also receives the dialog's mb.Mb.
                                mb.CanClose = CanClose(() =>
                                {
                                    StgsQrBar.TrimStr = mb.TBox;
                                    SetQrBarMarginTrim(mb.Mb);
                                    return;
                                });
                                break;
                            case EInput.PaddingArgb:
                                if (!IsColor1Z(mb.TBox, out _, out int c2, out _))
                                {
                                    SetCanCloseStr(ref msg, ref mb);
                                    break;
                                }
                                mb.CanClose = CanCloseX(() =>
                                {
                                    StgsQrBar.MarginRgb = c2;
                                    SetQrBarMargin(true);
                                });
                                break;
                            case EInput.GiaAnim:
                                {
                                    // Fields may be separated by ASCII commas or the ideographic
                                    // comma '、', and each field is trimmed.
                                    string[] ary = mb.TBox.Split(',', '、').Select(x => x.Trim()).ToArray();
                                    // Start from the current settings, so any field left out keeps
                                    // its value.
                                    double pause = StgsGia.HerePause;
                                    double speed = StgsGia.HereSpeed;
                                    double far = StgsGia.Far;
                                    double small = StgsGia.Small;
                                    double elapse = StgsGia.HereElapse;
                                    eas = StgsGia.Easing;
                                    emd = StgsGia.Mode;
                                    // Easing may be abbreviated: the first of Sine, Power, Back,
                                    // Linear that starts with the entry, ignoring case, wins, so
                                    // "p" gives Power and "s" gives Sine. An empty third field
                                    // gives null, which the check below rejects.
                                    string easName = ary.Length < 3 || ary[2].Length == 0
                                                     ? null
                                                     : new[] { "Sine", "Power", "Back", "Linear" }
                                                       .FirstOrDefault(x => x.StartsWith(ary[2], StringComparison.OrdinalIgnoreCase));
                                    // Accepts at most seven fields with the first required, and
                                    // each field present must parse. Mode gets the "Ease" prefix
                                    // added, so "InOut" parses as EaseInOut. For example, "0.8,
                                    // 700, B" changes only pause, speed and easing.
                                    bool ok = ary.Length <= 7
                                              && double.TryParse(ary[0], out pause)
                                              && (ary.Length < 2 || double.TryParse(ary[1], out speed))
                                              && (ary.Length < 3 || easName != null)
                                              && (ary.Length < 4 || Enum.TryParse("Ease" + ary[3], true, out emd))
                                              && (ary.Length < 5 || double.TryParse(ary[4], out far))
                                              && (ary.Length < 6 || double.TryParse(ary[5], out small))
                                              && (ary.Length < 7 || double.TryParse(ary[6], out elapse));
                                    if (!ok)
                                    {
                                        SetCanCloseStr(ref msg, ref mb);
                                        break;
                                    }
                                    // Only the first letter is stored: 'S', 'P', 'B' or 'L'.
                                    if (easName != null)
                                        eas = easName[0];
                                    // All seven values are copied together; then an open
                                    // GetImageArea, if there is one, reapplies its easing and
                                    // refreshes its animation menu.
                                    mb.CanClose = CanCloseX(() =>
                                    {
                                        StgsGia.HerePause = pause;
                                        StgsGia.HereSpeed = speed;
                                        StgsGia.Easing = eas;
                                        StgsGia.Mode = emd;
                                        StgsGia.Far = far;
                                        StgsGia.Small = small;
                                        StgsGia.HereElapse = elapse;
                                        GetImageArea.This?.SetAniEasing();
                                        GetImageArea.This?.SetMenuAnim(true);
                                    });
                                }
                                break;
                            default:
                                return;
                        }
                    }
                    else
                        mb.CanClose = CanClose(() =>
                        {
                            // A blank entry with OK resets the setting to its default through
                            // SetInput(inp, def), then the switch refreshes the screens that
                            // depend on it.
                            SetInput(inp, def);
                            // Reset work beyond SetInput for each setting; cases not listed here
                            // rely on SetInput alone.
                            switch (inp)
                            {
                                case EInput.MeasLine:
                                    // The measure line also resets its mark size, which the
                                    // integration line below does not have.
                                    MeasLineO.SetLineDef();
                                    Stgs.MeasLineMarkSize = cdMeasLineMarkSizeDefault;
                                    break;
                                case EInput.MeasInteg:
                                    MeasIntegLO.SetLineDef();
                                    break;
                                case EInput.QrBarLoc:
                                    SetQrBarLocDef();
                                    break;
                                case EInput.QrBartTrimS:
                                    SetQrBarTrimColorDef();
                                    break;
                                case EInput.BgFgImg:
                                    // The three display colours go back to the CStgs defaults
                                    // together before the display is refreshed.
                                    Stgs.Background = CStgs.ciBackDef; Stgs.Foreground = CStgs.ciForeDef; Stgs.ImageBack = CStgs.ciImgBgDef;
                                    AfterForeBackChanged(); break;
                                case EInput.BackPanelDelay:
                                    BackPanelDelay = defD;
                                    OnPropertyChanged(nameof(BackPanelDelayTip));
                                    if (PickMeasure.HasFlag(EPickMeasure.Color))
                                        PickMeasMouseMove(MainWinPm.WinImg, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
                                    break;
                                case EInput.WindowDelay:
                                    OnPropertyChangedAllMw(nameof(WindowDelayTip)); break;
                                case EInput.ShowAdjustMax:
                                    MakeColor.AdjustMaxChanged(); break;
                                case EInput.TestWinEdgeC:
                                case EInput.TestWinEdgeW:
                                    ForEachOpenWinTest(_ => _.SetEdge());
                                    break;
                                case EInput.ShadowTrimStep:
                                    ShadowTrimStep = def;
                                    break;
                                case EInput.RepeatMax:
                                case EInput.RepeatFree:
                                    OnPropertyChangedAllMw(nameof(CcUpdateTip)); Repeat?.DisableEnable();
                                    break;
                                case EInput.PanelBackColor:
                                    ShadowBackColor = def;
                                    UpdateShadowLine(null);
                                    break;
                                case EInput.PaddingArgb:
                                    SetQrBarMargin(true);
                                    break;
                                case EInput.QrBarTrim:
                                    // The trim resets to "A", the automatic form described in the
                                    // message, and is applied to the image at once.
                                    StgsQrBar.TrimStr = "A";
                                    SetQrBarMarginTrim(mb.Mb);
                                    break;
                                case EInput.GiaBorder:
                                    // The border default is rebuilt as the same "colour, 16, 0.8"
                                    // text the message quotes and goes through SetGiaBdr's normal
                                    // parsing.
                                    SetGiaBdr($"{ColorVal(ciMeasLineColorDefault)}, {16d:G3}, {0.8:G3}");
                                    break;
                                case EInput.GiaAnim:
                                    // A fresh CGetImageArea supplies the initial values for all
                                    // seven animation fields.
                                    var gia = new CGetImageArea();
                                    StgsGia.HerePause = gia.HerePause;
                                    StgsGia.HereSpeed = gia.HereSpeed;
                                    StgsGia.Easing = gia.Easing;
                                    StgsGia.Mode = gia.Mode;
                                    StgsGia.Far = gia.Far;
                                    StgsGia.Small = gia.Small;
                                    StgsGia.HereElapse = gia.HereElapse;
                                    GetImageArea.This?.SetAniEasing();
                                    GetImageArea.This?.SetMenuAnim(true);
                                    break;
                            }
                        });
                    // This runs after the CanClose decision: a GridCols dialog that closes after
                    // click 1 also recomputes the minimum window size.
                    if (inp == EInput.GridCols && mb.Click == 1 && mb.Close)
                        MinSizeSet();
                });
                // hexBefore records ColorInputHex so that a change made while the dialog was open
                // can be detected after MBox returns.
                var hexBefore = Stgs.ColorInputHex;
                MBox(
                    new MBData
                    {
                        Owner = mbOwner,
                        Msg = msg, TBox = text, Btns = MBBtns.OKCancel, MsgImg = MBImage.None,
                        WiMax = widthMaxD,
                        Pos = mbPos,
                        OnBtClick = mbDlg,
                    }
                );
                // If ColorInputHex changed, the handler runs again with the same sender and opens
                // a new dialog whose text and message are rebuilt from the current state.
                if (Stgs.ColorInputHex != hexBefore)
                    MenuInputClick(sender, e);
            }
        }

        /// <summary>
        /// Produces the shortest text for a RECT. It gives one value when all four sides match,
        /// "left, top" when left equals right and top equals bottom, and all four otherwise. For
        /// example, (4,4,4,4) gives "4", (3,5,3,5) gives "3, 5" and (1,2,3,4) gives "1, 2, 3, 4".
        /// </summary>
        internal static string ShadowText(RECT rc)
        {
            int c;
            if ((c = rc.Left) != rc.Right || c != rc.Top || c != rc.Bottom)
                return rc.Right == rc.Left && rc.Top == rc.Bottom
                       ? $"{rc.Left}, {rc.Top}"
                       : $"{rc.Left}, {rc.Top}, {rc.Right}, {rc.Bottom}"
                       ;
            else
                return $"{c}";
        }

        /// <summary>
        /// A Tag of exactly "Log" copies StatusText(true); any other tag, or none, copies
        /// StatusText(false).
        /// </summary>
        private void MenuCopyStatusClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem mi))
                return;
            var tag = mi.Tag as string;
            var log = tag != null && tag == "Log";
            ClipboardSetText(StatusText(log), "ステータスのコピーに失敗。", this, false);
        }

        private void MenuClearStatusClick(object sender, RoutedEventArgs e)
        {
            ClearStatus(true);
        }

        private void MenuInitRestartClick(object sender, RoutedEventArgs e)
        {
            InitializeRestart(true);
        }

        /// <summary>
        /// Steps run in order: optional confirmation, then the settings file, its .xml companion
        /// and the saved capture file are handed to DeleteFile, then InitStgs is set before Restart
        /// is called.
        /// </summary>
        internal void InitializeRestart(bool confirm)
        {
            // Missing files are skipped. When Library.Util.DeleteFile returns false, a message
            // names the item and path, and the remaining files are still processed.
            void MoveToRecyBinIf(string path, string desc)
            {
                if (!File.Exists(path)) return;
                if (!Library.Util.DeleteFile(path, null, true, null))
                    MBox(desc + "をごみ箱に移動できません。\r\n\r\n" + path);
            }
            // A colour dictionary counts as registered when its Data is non-null and non-empty.
            bool Reged(CColorDict dc)
            {
                return dc.Data != null && dc.Data.Length != 0;
            }
            if (confirm)
            {
                string m = "画像取得、色採取、色作成、測長、QR/BAR の全ての設定を初期化して再起動します。";
                // The confirmation mentions registered colours only when dictionary A, B or C
                // holds data; any answer other than OK aborts.
                if (Reged(Stgs.ColorDictA) || Reged(Stgs.ColorDictB) || Reged(Stgs.ColorDictC))
                    m += "\n登録済みの指定色もすべて初期化します。";
                if (MBox(this, m, MBBtns.OKCancel) != MBResult.OK)
                    return;
            }
            // The files are touched only when the folder of CMy.DataPath exists.
            if (Directory.Exists(PATH.GetDirectoryName(CMy.DataPath)))
            {
                MoveToRecyBinIf(CMy.DataPath, "設定ファイル");
                MoveToRecyBinIf(CMy.DataPath + ".xml", "設定ファイル");
                MoveToRecyBinIf(SaveLoadCapturePath, "取得画像ファイル");
            }
            InitStgs = true;
            Restart(out _);
        }

        /// <summary>
        /// Static view of the mode stored in Stgs: reading while Stgs is null gives Off, but
        /// writing needs Stgs to be set.
        /// </summary>
        internal static EPickMeasure PickMeasure
        {
            get
            {
                return Stgs?.PickMeasure ?? EPickMeasure.Off;
            }
            set
            {
                Stgs.PickMeasure = value;
            }
        }

        public bool PickColorOn => Stgs.PickMeasure.HasFlag(EPickMeasure.Color);
        public bool MeasOn => Stgs.PickMeasure.HasFlag(EPickMeasure.Measure);
        /// <summary>
        /// The button is highlighted only in the window that owns the mode (MainWinPm), with Color
        /// on and MakeColor off.
        /// </summary>
        public Brush BtPickColorColor
            => PickColorOn && MainWinPm == this
                && !PickMeasure.HasFlag(EPickMeasure.MakeColor)
               ? BrButtonOn : BrButtonBack;

        public bool PickColorReady => PickColorLast != null;

        /// <summary>
        /// While this window owns colour pick, the tip lists the enabled dictionaries as letters
        /// and then the copy mode. For example, Match with A and J and ColorHex copy gives
        /// "名前(AJ)、RGB 16 進をコピー". Otherwise the tip is the control label when ControlIcon is set,
        /// or null.
        /// </summary>
        public string BtPickColorTip
        {
            get
            {
                string s = null;
                if (PickColorOn && MainWinPm == this)
                {
                    if (Stgs.ColorName != EColorName.None)
                    {
                        string t = null;
                        if (ColorDictUserA) t += "A";
                        if (ColorDictUserB) t += "B";
                        if (ColorDictUserC) t += "C";
                        if (ColorDictJis) t += "J";
                        if (ColorDictJapan) t += "H";
                        if (ColorDictWin) t += "W";
                        if (ColorDictSys) t += "S";
                        s = (Stgs.ColorName == EColorName.Match ? "名前" : "近い名前") + "(" + t + ")";
                    }
                    var c = Stgs.PickColorCopy;
                    s = (s == null ? null : s + "、")
                        + (c == ECopyColor.None ? "コピーしない"
                           : (c == ECopyColor.ColorHex ? "RGB 16 進"
                              : c == ECopyColor.ColorDec ? "RGB 10 進"
                              : c == ECopyColor.Color255 ? "RGB 0-255"
                              : "採取結果")
                             + "をコピー")
                        ;
                }
                else
                {
                    s = Stgs.ControlIcon ? "色採取" : null;
                }
                return s;
            }
        }

        internal static void SetPickMeasureOff() { SetPickMeasure(null, EPickMeasure.Off); }
        /// <summary>
        /// Central switch for the colour-pick and measure mode shared by all main windows. It
        /// stores pm in Stgs, picks the owning window MainWinPm and updates every window in LsMain.
        /// It then starts or ends the direct picker, measure lines, colour list and status texts,
        /// as the old and new flags require.
        /// </summary>
        internal static void SetPickMeasure(MainWindow mainWin, EPickMeasure pm)
        {
            // A repeat of the current mode within 0.3 seconds of the last call is dropped, except
            // while PickMeasureInitial is still set.
            if (pm == PickMeasure && !PickMeasureInitial && DateTime.Now < SetPickMeasureLast + TimeSpan.FromSeconds(0.3))
                return;
            MainWindow prevMwPm = MainWinPm;
            if (pm != EPickMeasure.Off && mainWin != null)
                MainWinPm = mainWin;  // EPickMeasure.Off 以外の場合、渡された値を保存
            if (MainWinPm == null)
                MainWinPm = MainWin0;  // 保存値が null になっていたら再度 MainWindow を指定
            // mpOld is read before PickMeasure is overwritten below, and every comparison of old
            // and new flags depends on that order.
            var mpOld = PickMeasure;
            var wasDirect = mpOld.HasFlag(EPickMeasure.Direct);
            var pmMeasure = pm.HasFlag(EPickMeasure.Measure);
            var pmColor = pm.HasFlag(EPickMeasure.Color) || pmMeasure;  // 測長は色採取を含む
            var pmShowMove = pm.HasFlag(EPickMeasure.ShowMove);
            var pmDirect = pm.HasFlag(EPickMeasure.Direct);
            // Moving out of the full Color|ShowMove|Direct|MakeColor combination, into any mode
            // lacking one of the four flags, ends colour creation's pick through PickColorEnd.
            if ((pm & (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct | EPickMeasure.MakeColor))
                != (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct | EPickMeasure.MakeColor))
            {
                if ((mpOld & (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct | EPickMeasure.MakeColor))
                    == (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct | EPickMeasure.MakeColor))
                {
                    MakeColor.PickColorEnd();
                }
            }
            // This timestamp feeds the 0.3-second repeat check at the top.
            SetPickMeasureLast = DateTime.Now;
            PickMeasureInitial = false;
            PickMeasure = pm;  // ここで pm をセット
            // pmPick is the literal Color flag, whereas pmColor is also true for Measure alone;
            // the branches below use the two differently.
            var pmPick = PickMeasure.HasFlag(EPickMeasure.Color);
            // Every main window hides its QR/BAR location marks, re-raises the bindings that
            // depend on the mode, shows the cross cursor while pick or measure is on, and hides
            // its pick border.
            foreach (MainWindow mw in LsMain)
            {
                mw.HideQrBarLoc(true);
                mw.OnPropertyChanged(nameof(PickColorOn));
                mw.OnPropertyChanged(nameof(MeasOn));
                mw.OnPropertyChanged(nameof(PcOrMeasOn));
                mw.OnPropertyChanged(nameof(PcOnMunsellEnabled));
                mw.OnPropertyChanged(nameof(MenuMeasurePause));
                mw.OnPropertyChanged(nameof(MenuMeasureResume));
                mw.OnPropertyChanged(nameof(BtPickColorColor));
                mw.OnPropertyChanged(nameof(BtPickColorTip));
                mw.OnPropertyChanged(nameof(BtMeasureTip));
                mw.OnPropertyChanged(nameof(BdPickZIndex));
                mw.SetBtMeasure();
                mw.WinImg.Cursor = pmColor ? Cursors.Cross : null;
                mw.BdPick.Visibility = Visibility.Hidden;
            }
            PcDirect.BdPick.Visibility = Visibility.Hidden;
            if (pmColor)
            {
                // A plain colour pick, not made for colour creation, may open the colour list. It
                // warns in the status when names are wanted but no dictionary is selected or the
                // dictionary has no entries.
                if (pmPick && !pm.HasFlag(EPickMeasure.MakeColor))
                {
                    if (Stgs.ShowColorListPick && Stgs.PickContinue)
                    {
                        if (ColorList == null || !ColorList.IsVisible)
                        {
                            ShowPickColorList(MainWinPm, RectArea(MainWinPm, MakeColor));
                        }
                    }
                    if (Stgs.ColorName != EColorName.None)
                    {
                        UpdateLsColorDictIf();
                        string m = Stgs.ColorDict == EColorDict.None
                                   ? "色辞書の選択がありません。"
                                   : LsColorDict == null || LsColorDict.Count == 0
                                     ? "色辞書に色項目がありません。"
                                  : null;
                        if (m != null)
                            MainWinPm.WriteStatus("（注意）" + m + "色名称は表示できません。", true, true);
                    }
                }
                // For Measure without Color, the measurement is reset when the settings require
                // it, then lines and integrations are redrawn on the direct picker and on each
                // window.
                if (!pmPick)
                {
                    if (Stgs.MeasResetStart || !Stgs.MeasContinue) ResetMeasure(true);
                    ReproduceLineAndInteg(PcDirect, true);
                    foreach (MainWindow mw in LsMain)
                    {
                        ReproduceLineAndInteg(mw, false);
                    }
                }
                if (pmDirect)
                {
                    // urgent is true when ShowMove is asked for and the old and new modes do not
                    // both hold Color, ShowMove and Direct. For example, going from Off to
                    // Color|ShowMove|Direct gives mpOld & pm = 0, so urgent is true, while
                    // repeating the same mode gives false.
                    bool urgent = pmShowMove
                                  && (mpOld & pm & (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct))
                                     != (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct);
                    PcDirect.Show(MainWinPm, false, urgent, out string mr);
                    // A non-null mr from PcDirect.Show is written to the status of every window.
                    if (mr != null)
                    {
                        var text = "SetPickMeasure(): PcDirect.Show(): " + mr;
                        foreach (MainWindow mw in LsMain)
                            mw.WriteStatus(text, true, true);
                    }
                }
                else if (wasDirect)
                {
                    PcDirect.Hide(false);
                }
                // SetMoniValue runs only when the mode actually changed.
                if (pm != mpOld)
                    SetMoniValue(pmPick);
                // Entering the full four-flag combination calls SavePickColorCancel with the
                // current MadeIndex.
                if ((pm & (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct | EPickMeasure.MakeColor))
                    == (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct | EPickMeasure.MakeColor))
                {
                    WinImage.MakeColor.SavePickColorCancel(Stgs.MakeColor.MadeIndex);
                }
                // UpdateCursor runs after 1000 ms when started by the PickColor command, otherwise
                // after 300 ms.
                Library.Util.Delay(CArg.Cmd == ECmd.PickColor ? 1000 : 300)
                    .ContinueWith(_ => UpdateCursor());
            }
            else
            {
                // Neither Color nor Measure is on here. A PickColor command session without RePick
                // calls Exit and returns, skipping every remaining step.
                if (CArg.Cmd == ECmd.PickColor && !CArg.RePick)
                {
                    Exit();
                    return;
                }
                MeasTrace = false;
                if (wasDirect)
                {
                    PcDirect.Hide(false);
                }
                // && binds tighter than ||, so everything is hidden when the old mode had Color
                // and PickHide is set, or had Measure and MeasHide is set.
                if (mpOld.HasFlag(EPickMeasure.Color) && Stgs.PickHide || mpOld.HasFlag(EPickMeasure.Measure) && Stgs.MeasHide)
                {
                    HideAll(false, true, true);
                }
            }
            // When the mode changes away from one that had Measure, each window's line and ellipse
            // are collapsed and its integration line points are cleared.
            if (pm != mpOld && prevMwPm != null && mpOld.HasFlag(EPickMeasure.Measure))
            {
                foreach (var mw in LsMain)
                {
                    mw.LnWin.Visibility = Visibility.Collapsed;
                    mw.ElWin.Visibility = Visibility.Collapsed;
                    foreach (var integLine in mw.LsIntegLine)
                    {
                        integLine.Points.Clear();
                    }
                }
            }
            // 以前の MainWindow に PickMeasure 時の表示を残させないこととした方が分かりやすい.
            if (prevMwPm != null && LsMain.Exists(mw => mw == prevMwPm))
            {
                // If the previous owner still shows an unlogged pick or measure text, it falls
                // back to the last logged status, or to null when that status equals the error
                // text.
                var statuses = prevMwPm.LsStatus;
                var prevText = prevMwPm.TblkStatus.Text;
                if (prevText == prevMwPm.PickColorResultNotLog || prevText == prevMwPm.MeasLastNotLog)
                {
                    var back = statuses.Count == 0 ? null : statuses[statuses.Count - 1].Status;
                    prevMwPm.SetTblkStatusText(back == prevMwPm.TblkError.Text ? null : back);
                }
            }
            // The colour list is hidden when all of these hold: the old mode had no Color or
            // PickContinue is set, the old mode was not for colour creation, and the call is not
            // Off to Off.
            MakeColor?.SetBtPickColor();
            if (!mpOld.HasFlag(EPickMeasure.Color) || Stgs.PickContinue)
            {
                if (!mpOld.HasFlag(EPickMeasure.MakeColor))
                {
                    if (!(pm == EPickMeasure.Off && mpOld == EPickMeasure.Off))
                    {
                        HideColorListIf();
                    }
                }
            }
            // Message boxes stay topmost while the direct picker is in use.
            MBTopmost = pmDirect ? MBTopZ.TopMost : MBTopZ.Show;
        }

        /// <summary>
        /// A visible list is hidden first, so Show always runs with the new owner window and parent
        /// rectangle.
        /// </summary>
        internal static void ShowPickColorList(MainWindow mainWin, RECT parent)
        {
            if (ColorList.IsVisible) ColorList.Hide();
            ColorList.Show(mainWin, parent);
        }

        /// <summary>
        /// Click and move share OnPickMeasure; the flag tells a button press (true) from a move
        /// (false).
        /// </summary>
        internal static void PickMeasMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OnPickMeasure(sender, e, true);
        }

        internal static void PickMeasMouseMove(object sender, MouseEventArgs e)
        {
            OnPickMeasure(sender, e, false);
        }
        #region 色

        /// <summary>
        /// Shift copies the full PickColorResult; otherwise the last colour is copied with the
        /// configured prefix.
        /// </summary>
        internal void CopyColorLastClick(object sender, RoutedEventArgs e)
        {
            ClipboardSetText(Keyboard.Modifiers == ModifierKeys.Shift
                             ? PickColorResult : Stgs.ColorPrefixStr + PickColorLast,
                             "コピー失敗", this, false);
        }

        /// <summary>
        /// Toggles direct colour pick. It turns Color|ShowMove|Direct on, unless exactly that mode
        /// is already owned by this window, in which case it turns the mode Off. The owner passed
        /// on is the window containing BtPickColor.
        /// </summary>
        internal void BtPickColorClick(object sender, RoutedEventArgs e)
        {
            var pm = PickMeasure != (EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct)
                     || MainWinPm != this
                     ? EPickMeasure.Color | EPickMeasure.ShowMove | EPickMeasure.Direct
                     : EPickMeasure.Off;
            SetPickMeasure((MainWindow)Window.GetWindow(BtPickColor), pm);
        }
        #endregion
    }
}
