/*
 * Drives the main window's colour-value text, clipboard output, capture save/restore and on-screen
 * rotation of the captured image. Colour text is built from the current Pixel under a set of
 * EColorV flags, either from the command line or from the monitor settings, and goes to the
 * clipboard or the bound monitor properties. Rotation flows through NormalizeAngle into
 * SetRtWinImgAngle, which also aligns the overlay path and the scaling mode. State is shared
 * through static settings (Stgs, StgsRot), the list of open main windows LsMain, PcDirect and the
 * colour dictionary LsColorDict, so many methods act on every window at once.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Library;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Rect = System.Windows.Rect;
using Media = System.Windows.Media;
using SrcDc = System.Drawing;
using DrawDc = System.Windows.Media;
using TextDc = System.Windows.Documents;
using Forms = System.Windows.Forms;
using Tasks = System.Threading.Tasks;
using Imaging = System.Windows.Media.Imaging;
using WS = System.Windows.SystemParameters;
using Interop = System.Windows.Interop;
using static System.Windows.WindowStyle;
using static WinImage.ColorList;
using static WinImage.MakeColor;
using static Library.Util;
using Pen = System.Windows.Media.Pen;
using Path = System.Windows.Shapes.Path;
using Brush = System.Windows.Media.Brush;
using System.Windows.Threading;

namespace WinImage {
    public partial class MainWindow : Window, INotifyPropertyChanged, ICommand, IComponentConnector {

        /// <summary>
        /// Copies the colour text from ColorMoniText(true) to the clipboard, showing a message box
        /// if that fails, then turns pick-measure mode off. The process exits unless the command
        /// line asked to pick again.
        /// </summary>
        private static void ArgCmdPickColor() {
            ClipboardSetText(ColorMoniText(true), "値のコピー失敗。", null, true);
            Stgs.PickMeasure = EPickMeasure.Off;

            if (!CArg.RePick) { Exit(); }
        }

        /// <summary>
        /// Returns null when no value flags are set; otherwise fills MoniItems from index 0 in the
        /// fixed order below. Only the first cnt entries are read later, so entries left over from
        /// an earlier, longer call are ignored.
        /// </summary>
        internal static string? ColorValue() {
            var val = ArgCmdPickColorVal;
            if (val == EColorV.None) { return null; }

            var cnt = 0;
            void Add(string hdr, string val1) {
                MoniItems[cnt++] = (hdr, val1);
            }
            if (val.HasFlag(EColorV.RgbHex)) { Add("RGB", MakeColor.TextRgb(Pixel, EMakeColorRgb.Hex)); }
            if (val.HasFlag(EColorV.Rgb255)) { Add("RGB255", MakeColor.TextRgb(Pixel, EMakeColorRgb.Dec255)); }
            if (val.HasFlag(EColorV.RgbDec)) { Add(Stgs.Range1 ? "RGB1" : "RGB100", MakeColor.TextRgb(Pixel, EMakeColorRgb.Dec100)); }
            if (val.HasFlag(EColorV.HSL)) { Add("HSL", MakeColor.TextHsl(Pixel)); }
            if (val.HasFlag(EColorV.HSV)) { Add("HSV", MakeColor.TextHsv(Pixel)); }
            if (val.HasFlag(EColorV.CMYK)) { Add("CMYK", MakeColor.TextCmyk(Pixel)); }
            if (val.HasFlag(EColorV.Xyz)) { Add("XYZ", MakeColor.TextXyz(Pixel)); }
            if (val.HasFlag(EColorV.Lab)) { Add("Lab", MakeColor.TextLab(Pixel)); }
            // Munsell text needs both the flag and the Munsell setting to be on.
            if (Stgs.MunsellEnabled && val.HasFlag(EColorV.Munsell)) { Add("マンセル", MakeColor.TextMunsell(Pixel)); }
            if (val.HasFlag(EColorV.Name)) { Add("色名称", ColorName(Pixel.FromArgb(), true)); }
            if (val.HasFlag(EColorV.Position)) { Add("位置", $"{PixelX:0}, {PixelY:0}"); }

            string? str = null;
            string hdr, val1;
            // The two header flags work in opposite ways: one value shows its header only with
            // ShowHeader, while several values show headers unless HideHeader is set. For example
            // RgbHex alone gives just the hex text, but RgbHex plus HSL gives two lines, "RGB …"
            // and "HSL …". If no item was added, the result is null even though the flags were not
            // None.
            switch (cnt) {
                case 0:
                    break;
                case 1:
                    (hdr, val1) = MoniItems[0];
                    str = val.HasFlag(EColorV.ShowHeader) ? hdr + " " + val1 : val1;
                    break;
                default:
                    for (var i = 0; i < cnt; i++) {
                        (hdr, val1) = MoniItems[i];
                        // The separator goes before every item except the first, so the text never
                        // ends with a line break.
                        if (str != null) { str += "\r\n"; }
                        str += val.HasFlag(EColorV.HideHeader) ? val1 : hdr + " " + val1;
                    }
                    break;
            }

            return str;
        }

        /// <summary>
        /// Moves the cursor one pixel right and down, or left and up where that would pass the
        /// monitor's right or bottom edge, then moves it back after 100 ms. If the position cannot
        /// be read, nothing moves.
        /// </summary>
        internal static void UpdateCursor() {
            if (!Library.NativeMethods.GetCursorPos(out var pt)) { return; }

            int x = pt.X, y = pt.Y;
            int x1 = x + 1 > MoniInfo.Rc.Right ? x - 1 : x + 1;
            int y1 = y + 1 > MoniInfo.Rc.Bottom ? y - 1 : y + 1;
            Library.NativeMethods.SetCursorPos(x1, y1);
            Library.Util.Delay(100).ContinueWith(_ => Library.NativeMethods.SetCursorPos(x, y));
        }

        /// <summary>
        /// Refreshes PiP state before saving. On success the menu tooltip records when the save
        /// happened; on failure the returned message is shown.
        /// </summary>
        private void MenuStgsUpdateClick(object sender, RoutedEventArgs e) {
            UpdatePip(false);
            SaveStgs(out var mes);
            if (mes == null) {
                ((MenuItem)sender).ToolTip = $"前回 {DateTime.Now:MM/dd HH:mm}";
            } else {
                MsgBoxB.MBox(this, mes ?? "");
            }
        }

        /// <summary>
        /// Closes at most one context menu, the first open one found in this fixed order, and
        /// returns the control that owned it. It returns null when no menu was open. For each main
        /// window the window's own menu is checked before its three buttons.
        /// </summary>
        private static Control? CloseContextMenu() {
            bool CloseIfOpen(Control? cont) {
                if (cont?.ContextMenu?.IsOpen != true) { return false; }
                cont.ContextMenu.IsOpen = false;
                return true;
            }
            if (CloseIfOpen(PcDirect)) { return PcDirect; }
            if (MakeColor != null && CloseIfOpen(MakeColor)) { return MakeColor; }
            if (ColorList != null && CloseIfOpen(ColorList.LVColor)) { return ColorList.LVColor; }
            foreach (MainWindow mw in LsMain) {
                if (CloseIfOpen(mw)) { return mw; }
                if (CloseIfOpen(mw.BtPickColor)) { return mw.BtPickColor; }
                if (CloseIfOpen(mw.BtMakeColor)) { return mw.BtMakeColor; }
                if (CloseIfOpen(mw.BtMeasure)) { return mw.BtMeasure; }
            }
            return null;
        }

        internal void MenuCloseMenuClick(object sender, RoutedEventArgs e) {
            CloseContextMenu();
        }

        /// <summary>
        /// Warns only when colour names are part of the monitor values. It refreshes the dictionary
        /// first, then returns true if a warning about a missing or empty dictionary was shown.
        /// </summary>
        private static bool ShowWarnColorDictIf(Window owner) {
            var val = Stgs.ColorMoni.Value;
            if (!val.HasFlag(EColorV.Name)) { return false; }

            UpdateLsColorDictIf();
            var warn = LsColorDict == null ? "色辞書が選択されていません。"
                     : LsColorDict.Count == 0 ? "色辞書に項目がありません。" : null;
            if (warn == null) { return false; }

            MsgBoxB.MBox(owner, "（注意）" + warn + "色名称は表示できません。");
            return true;
        }

        /// <summary>
        /// Font size is the system menu font size times the configured factor, with the factor
        /// clamped to at least 1. With a 12 pt menu font, a factor of 0.5 gives 12 and a factor of
        /// 2 gives 24. A null argument applies the size to PcDirect and to every main window.
        /// </summary>
        private static void SetMoniFont(TextBlock? tb) {
            var size = SystemFonts.MenuFontSize * Math.Max(1, Stgs.ColorMoni.FontSize);
            if (tb == null) {
                PcDirect.TbPick.FontSize = size;
                foreach (MainWindow mw in LsMain) { mw.TbPick.FontSize = size; }
            } else {
                tb.FontSize = size;
            }
        }

        internal void MenuMeasMoniClick(object sender, RoutedEventArgs e) {
            InputMoni(sender, false);
        }

        /// <summary>
        /// Collapses the pick monitor border on PcDirect and on every main window.
        /// </summary>
        private static void HideMoniAll() {
            PcDirect.BdPick.Visibility = Visibility.Collapsed;
            foreach (MainWindow mw in LsMain) { mw.BdPick.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Windows that are open are resized to their defaults. For the colour windows that are
        /// closed, only the saved width in settings is set to zero. The magnifier and rotation
        /// windows are closed and their saved widths zeroed, as is the save dialog's width.
        /// </summary>
        private void MenuResetSizeClick(object sender, RoutedEventArgs e) {
            Width = SizeDefault.Width;
            Height = SizeDefault.Height;
            if (MakeColor != null) { WinImage.MakeColor.This.Width = WinImage.MakeColor.SizeDefault.Width; }
            else { Stgs.MakeColor.Width = 0; }
            if (ColorList != null) {
                WinImage.ColorList.This.Width = WinImage.ColorList.SizeDefault.Width;
                WinImage.ColorList.This.Height = WinImage.ColorList.SizeDefault.Height;
            }
            else { Stgs.ColorList.Width = 0; }
            Mag?.Close();
            StgsMag.Bounds.Width = 0;
            Rot?.Close();
            StgsRot.Width = 0;
            StgsSave.Bounds.Width = 0;
        }

        /// <summary>
        /// With save true, writes the current image as PNG to SaveLoadCapturePath; with save false,
        /// restores it from there. Returns true only when the write or read succeeded.
        /// </summary>
        private bool SaveLoadCapture(bool save) {
            if (save) {
                // An image captured before this process started is left on disk untouched, because
                // this return comes before the delete.
                if (ReadyWinImg && TgtDate < CMy.Proc.StartTime) { return false; }
                if (File.Exists(SaveLoadCapturePath)) {
                    DeleteFile(SaveLoadCapturePath, this, true, default);
                }

                // With no image ready, the old file has already been deleted, so nothing from
                // before is left to be restored later.
                if (!ReadyWinImg) { return false; }
                // SavingCapture stops a second save from starting while one is running. The catch
                // below handles every exception, so the flag is always reset.
                if (SavingCapture) {
                    if (CMy.DevEnv) { MsgBoxB.MBox("SaveLoadCapture(): 既に保存中。", "DEVENV"); }
                    return false;
                }
                SavingCapture = true;
                var ok = false;
                try {
                    var bmpS = (BitmapSource)WinImg.Source;
                    using (var st = new FileStream(SaveLoadCapturePath, FileMode.Create)) {
                        var p = new PngBitmapEncoder();
                        p.Frames.Add(BitmapFrame.Create(bmpS));
                        p.Save(st);
                        st.Close();
                        // The bitmap rectangles are copied to settings only after the PNG has been
                        // written, so settings and file describe the same capture.
                        Stgs.RectBmp = RectBmp;
                        Stgs.RectBmpPos = RectBmpPos;
                        ok = true;
                    }
                } catch (Exception ex) {
                    MsgBoxB.MBox($"画像の保存に失敗しました。\r\n\r\n{SaveLoadCapturePath}\r\n{ex.Message}", MsgBoxB.MBImage.Error);
                }
                SavingCapture = false;
                return ok;
            }

            // Load path: OnLoad caching decodes the whole image before the stream is disposed, and
            // the saved rectangles are restored from settings. The result, success or failure, is
            // written to the status line.
            if (!File.Exists(SaveLoadCapturePath)) { return false; }
            var err = true;
            DateTime dtS;
            string mes;
            try {
                using (var st = File.OpenRead(SaveLoadCapturePath)) {
                    var bmpI = new BitmapImage();
                    bmpI.BeginInit();
                    bmpI.CacheOption = BitmapCacheOption.OnLoad;
                    bmpI.StreamSource = st;
                    bmpI.EndInit();
                    WinImg.Source = bmpI;

                    // The same stream is read a second time for the System.Drawing copy, so it
                    // must be rewound after the WPF decoder has read it. That image needs its
                    // stream open, so a copy that does not is kept.
                    st.Seek(0, SeekOrigin.Begin);
                    using (var img = SrcDc.Image.FromStream(st)) { BmpLast = new SrcDc.Bitmap(img); }
                    RectBmp = Stgs.RectBmp;
                    RectBmpPos = Stgs.RectBmpPos;
                    st.Close();
                }
                dtS = DateTime.Now;
                mes = "画像復元 " + StatusDateText(dtS, TgtDate) + " 取得 " + RectBmpText();
                err = false;
            } catch (Exception ex) {
                dtS = DateTime.Now;
                mes = "取得画像復元失敗。" + ex.Message;
            }

            WriteStatus(dtS, mes, err, true);
            return !err;
        }

        /// <summary>
        /// Gives a colour as its dictionary name if one matches the RGB part, otherwise as hex with
        /// the configured prefix ("#" when none is set). The first matching entry wins. When alpha
        /// is kept, the name lookup happens only if the alpha byte is 0xFF. For example 0x80FF0000
        /// with alpha gives "#80FF0000", while 0x00FF0000 without alpha is looked up as FF0000.
        /// With ColorInputHex the result is "Name:#RRGGBB", and ParseColor reads that form back.
        /// </summary>
        internal static string ColorVal(int rgb) { return ColorVal(rgb, false); }
        internal static string ColorVal(int rgb, bool alpha) {
            int rgb1 = alpha ? rgb : rgb & 0xffffff;
            string Hex() { return (Stgs.ColorPrefixStr ?? "#") + rgb1.ToString(alpha ? "X8" : "X6"); }
            var a = rgb1 & unchecked((int)0xff000000);
            if (LsColorDict != null && (!alpha || a == unchecked((int)0xff000000))) {
                var rgb2 = rgb & 0xffffff;
                foreach (CColor cc in LsColorDict) {
                    if ((cc.Argb & 0xffffff) == rgb2) {
                        // The "Transparent" entry of the ColorDcWin dictionary is skipped, so an
                        // RGB value shared with it is resolved to another name or to hex.
                        if (cc.Dict != ColorDcWin || cc.Name != "Transparent") {
                            return Stgs.ColorInputHex ? cc.Name + ":" + Hex() : cc.Name;
                        }
                    }
                }
            }
            return Hex();
        }

        internal static bool ParseColor(string str, ref int rgb) { return ParseColor(str, ref rgb, false); }
        /// <summary>
        /// Returns false for empty input and leaves rgb unchanged whenever parsing fails. A
        /// trailing ':' does not parse anything; it toggles ColorInputHex and returns true without
        /// changing rgb. Otherwise only the text after the last ':' is parsed as a number.
        /// </summary>
        internal static bool ParseColor(string str, ref int rgb, bool alpha) {
            if (string.IsNullOrEmpty(str)) { return false; }

            var s0 = str;
            var i = s0.LastIndexOf(":");
            if (i == s0.Length - 1) { // ":"が末尾にあったら値を16進数から10進数
                Stgs.ColorInputHex = !Stgs.ColorInputHex;
                return true;
            }
            if (i != -1) { s0 = s0.Substring(i + 1); }

            var c = s0[0];
            var hex = false;
            // '#', '&' and "0x"/"0X" prefixes mark hex. Text without a prefix is tried as decimal,
            // so "FF8000" falls through to the name lookup while "#FF8000" and "16744448" both
            // give 0xFF8000. Eight hex digits fill all 32 bits, and the alpha byte is kept only
            // when alpha is true.
            if (c == '#' || c == '&') {
                hex = true;
                s0 = s0.Substring(1);
            } else if (s0.StartsWith("0X") || s0.StartsWith("0x")) {
                hex = true;
                s0 = s0.Substring(2);
            }

            if (hex) {
                if (!int.TryParse(s0, NumberStyles.HexNumber, null, out var n1)) { return false; }
                rgb = alpha ? n1 : n1 & 0xffffff;
                return true;
            }
            if (int.TryParse(s0, NumberStyles.Integer, null, out var n)) {
                rgb = alpha ? n : n & 0xffffff;
                return true;
            }

            if (LsColorDict == null) { return false; }
            // Name lookup uses the whole original string, not just the part after ':'. One of
            // three trailing colour suffixes is removed before comparing.
            s0 = str.Substring(0, str.Length - (str.EndsWith("色") ? 1 : str.EndsWith("いろ") ? 2 : str.EndsWith("しょく") ? 3 : 0));
            foreach (CColor cc in LsColorDict) {
                var name = UpcZenToHan(cc.Name.Trim());
                TrimColorSuffix(ref name);
                // The full normalised name is compared ignoring case. A name of the form "A(B)"
                // can also match as "A" or as "B", and those two comparisons are case-sensitive. A
                // colour found by name is returned opaque when alpha is kept.
                if (string.Compare(s0, name, true) == 0) {
                    rgb = alpha ? cc.Argb | unchecked((int)0xff000000) : cc.Argb & 0xffffff;
                    return true;
                }
                var j = name.IndexOf('(');
                string name1;
                if (j != -1) {
                    var k = name.IndexOf(')');
                    // The bracket forms are tried only when ')' comes after '('; without a ')' k
                    // is -1 and they are skipped.
                    if (k >= j) {
                        name1 = name.Substring(0, j) + name.Substring(k + 1);
                        TrimColorSuffix(ref name1);
                        if (string.Compare(s0, name1) == 0) {
                            rgb = alpha ? cc.Argb | unchecked((int)0xff000000) : cc.Argb & 0xffffff;
                            return true;
                        }
                        name1 = name.Substring(j + 1, k - j - 1);
                        TrimColorSuffix(ref name1);
                        if (string.Compare(s0, name1) == 0) {
                            rgb = alpha ? cc.Argb | unchecked((int)0xff000000) : cc.Argb & 0xffffff;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Raises change notifications for every colour monitor property on every main window, so
        /// all bound monitor texts are read again after a value or format change.
        /// </summary>
        private void UpdateColorMoniValue() {
            foreach (MainWindow mw in LsMain) {
                mw.OnPropertyChanged(nameof(MenuRgbHeader));
                mw.OnPropertyChanged(nameof(ColorMoniRgb));
                mw.OnPropertyChanged(nameof(ColorMoniRgbHex));
                mw.OnPropertyChanged(nameof(ColorMoniRgb255));
                mw.OnPropertyChanged(nameof(ColorMoniRgbDec));
                mw.OnPropertyChanged(nameof(ColorMoniHsl));
                mw.OnPropertyChanged(nameof(ColorMoniHsv));
                mw.OnPropertyChanged(nameof(ColorMoniCmyk));
                mw.OnPropertyChanged(nameof(ColorMoniXyz));
                mw.OnPropertyChanged(nameof(ColorMoniLab));
                mw.OnPropertyChanged(nameof(ColorMoniMunsell));
                mw.OnPropertyChanged(nameof(ColorMoniName));
                mw.OnPropertyChanged(nameof(ColorMoniAll));
                mw.OnPropertyChanged(nameof(ColorMoniPos));
            }
        }

        // 計測モード時の現在値モニタ表示用
        private void UpdateMeasMoniValue() {
            // Unlike the colour monitor update, this notifies only the window it is called on.
            OnPropertyChanged(nameof(MeasMoniLocation));
            OnPropertyChanged(nameof(MeasMoniDistance));
            OnPropertyChanged(nameof(MeasMoniDelta));
            OnPropertyChanged(nameof(MeasMoniCoef));
            OnPropertyChanged(nameof(MeasMoniPixel));
            OnPropertyChanged(nameof(MeasMoniIntegInfo));
        }

        /// <summary>
        /// Command-line pick flags win unless they are Last; in every other case, including any
        /// command other than PickColor, the saved monitor setting is used.
        /// </summary>
        internal static EColorV ColorMoniValue() {
            return CArg.Cmd != ECmd.PickColor || CArg.PickColorV == EColorV.Last
                ? Stgs.ColorMoni.Value : CArg.PickColorV;
        }

        internal static bool ClipboardSetText(string? text, string? erMsg, Window? win, bool mbox) {
            var str = text;

            // 複数行の場合、最後を"\r\n"にしておかないと次回貼り付けた時に前の行にくっついてしまう
            var lastNl = str.LastIndexOf('\n');
            // For example "a\r\nb" gets "\r\n" appended, while "abc" and "a\r\n" are copied as
            // they are.
            if (lastNl >= 0 && lastNl != str.Length - 1) { str += "\r\n"; }

            try {
                Clipboard.SetText(str);
            } catch (Exception ex) {
                // Without an error message, a failure returns false silently, except in the
                // development environment. A message box is used when one is requested, when no
                // MainWindow owner is given, or in development; otherwise the error goes to that
                // window's status line.
                if (erMsg == null && !CMy.DevEnv) { return false; }
                var mw = win as MainWindow;
                if (mbox || mw == null || CMy.DevEnv) {
                    var msg = erMsg == null ? ex.Message : erMsg + "\r\n\r\n" + ex.Message;
                    MsgBoxB.MBox(mw, msg, MsgBoxB.MBImage.Error);
                } else {
                    mw.WriteStatus(erMsg + " " + ex.Message, true, true);
                }
                return false;
            }
            return true;
        }

        private void MenuCaptureClick(object sender, RoutedEventArgs e) {
            var mod = Keyboard.Modifiers;
            if (sender == MenuCaptureWindow) {
                GetWinImageAndShowActive(mod);
                return;
            }
            if (sender != MenuCaptureArea) { return; }

            // Shift and Control are passed separately; note that Control is passed negated.
            GetImgArea(null, mod.HasFlag(ModifierKeys.Shift), !mod.HasFlag(ModifierKeys.Control));
        }

        private void BtRotateClick(object sender, RoutedEventArgs e) {
            // Shift alone rotates by 90° without applying; any other click opens the rotation
            // window, or closes it if it is open.
            if (Keyboard.Modifiers == ModifierKeys.Shift) {
                RotateWinImg(90, false);
            } else {
                if (Rot == null) {
                    Rot = new(this);
                    Rot.Show();
                } else { Rot.Close(); }
            }
        }

        /// <summary>
        /// Adds ang to the current angle and normalises the sum. apply bakes the rotation into the
        /// image. The status gets the new angle only when it differs from the step: from 0° a 90°
        /// step passes NaN, while 90° plus 90° passes 180.
        /// </summary>
        private void RotateWinImg(double ang, bool apply) {
            var oldA = RtWinImg.Angle;
            var newA = NormalizeAngle(oldA + ang);
            SetRtWinImgAngle(newA);
            if (apply) {
                ApplyWinImg(false, true);
            }
            TblkError.Visibility = Visibility.Collapsed;
            WriteStatusRot(ang, ang == newA ? double.NaN : newA, double.NaN, !apply, true);
        }

        /// <summary>
        /// The brush is created once and reused, with its colour forced opaque. When a back plate
        /// exists, it is laid as a 1×1 rectangle 10 px inside the window's top-left corner and
        /// hidden after WindowDelay. The hide runs in a task continuation that may be off the UI
        /// thread, so it is marshalled through Dispatcher.Invoke.
        /// </summary>
        private void SetBrBackPlate() {
            (BrBackPlate_ ??= new()).Color = (ShadowBackColor | unchecked((int)0xff000000)).FromArgb();
            if (BackPlate != null) { BackPlate.Background = BrBackPlate_; }
            OnPropertyChanged(nameof(BrBackPlate));
            OnPropertyChanged(nameof(TipShadow));
            OnPropertyChanged(nameof(ShadowBackColorTip));

            if (BackPlate == null) { return; }

            var winHd = new WindowInteropHelper(this).Handle;
            var rc = new Library.NativeMethods.RECT {
                Left = (int)Left + 10,
                Top = (int)Top + 10,
                Width = 1,
                Height = 1,
            };
            BackPlate.Lay(winHd, rc, out var _);

            Library.Util.Delay(Stgs.WindowDelay).ContinueWith(_ => {
                Dispatcher.Invoke(BackPlate.Hide);
            });
        }

        /// <summary>
        /// The scaling mode is chosen for the new angle before the angle is set. SetRtPath reads
        /// RtWinImg.Angle, so it must come after the assignment. Apply and cancel are enabled for
        /// any angle other than 0, including 360.
        /// </summary>
        internal void SetRtWinImgAngle(double angle) {
            SetWinImgScalingMode(GetScalingModePixel(null, null, angle));
            RtWinImg.Angle = angle;
            SetRtPath();
            OnPropertyChanged(nameof(BrBtRotate));
            var ch = angle != 0;
            MenuRotClrPendA.IsEnabled = ch;
            MenuRotClrPendC.IsEnabled = ch;
            HideQrBarLoc(false);
            SetControlMagFit(MenuMagFit);
            if (Mag != null) { SetControlMagFit(Mag.BtFit); }
        }

        /// <summary>
        /// Rounds the transformed size to whole units.
        /// </summary>
        internal (int Wd, int Ht) ViewSizeWinImgInt(Media.Matrix mat) {
            var (d1, d2) = ViewSizeWinImg(mat);
            return ((int)Math.Round(d1), (int)Math.Round(d2));
        }

        /// <summary>
        /// Converts the transformed size with DpiUnS.
        /// </summary>
        internal (double Wd, double Ht) ViewSizeWinImgDpiUnS(Media.Matrix mat) {
            var (d1, d2) = ViewSizeWinImg(mat);
            return (DpiUnS(d1), DpiUnS(d2));
        }

        private (double X, double Y) ViewSizeWinImg(Media.Matrix mat) {
            return ViewSize((BitmapSource)WinImg.Source, mat);
        }

        // 回転と拡大の変換行列から拡大後の表示サイズを得る
        internal static (double X, double Y) ViewSize(BitmapSource bmpS, Media.Matrix mat) {
            // For example, a 100×50 bitmap rotated 90° maps its corners to (0,0), (0,100),
            // (-50,100) and (-50,0), so the bounding box is 50 wide and 100 high.
            var bmpWd = bmpS.PixelWidth;
            var bmpHt = bmpS.PixelHeight;
            Point[] ary = new Point[] {
                mat.Transform(new Point(0, 0)),
                mat.Transform(new Point(bmpWd, 0)),
                mat.Transform(new Point(bmpWd, bmpHt)),
                mat.Transform(new Point(0, bmpHt)),
            };
            var xMin = double.MaxValue;
            var yMin = double.MaxValue;
            var xMax = double.MinValue;
            var yMax = double.MinValue;
            foreach (Point pos in ary) {
                var x = pos.X;
                var y = pos.Y;
                xMin = Math.Min(xMin, x);
                xMax = Math.Max(xMax, x);
                yMin = Math.Min(yMin, y);
                yMax = Math.Max(yMax, y);
            }
            return (xMax - xMin, yMax - yMin);
        }

        // 回転時の余白の色
        private Brush BgRotate() {
            // Any value not handled here falls through to a new brush in the custom BgRgb colour,
            // created on every call.
            switch (StgsRot.EBg) {
                case ERotBg.MainWin: return GridWinImg.Background;
                case ERotBg.Transparent: return Brushes.Transparent;
                case ERotBg.Black: return Brushes.Black;
                case ERotBg.White: return Brushes.White;
            }
            return new SolidColorBrush(StgsRot.BgRgb.FromArgb());
        }

        private void MenuRotateClick(object sender, RoutedEventArgs e) {
            if (sender is not MenuItem mi) { return; }

            var mod = Keyboard.Modifiers;
            var str = mi.Header.ToString();
            // The second token of the menu header picks the angle; only "90", "180" and "270" are
            // recognised, and any other token gives NaN. Shift alone also applies the rotation.
            var strs = str.Split(Seps0, 3, StringSplitOptions.RemoveEmptyEntries);
            var ang = strs[1] == "90" ? 90
                    : strs[1] == "180" ? 180
                    : strs[1] == "270" ? 270
                    : double.NaN;
            RotateWinImg(ang, mod == ModifierKeys.Shift);
        }

        private void MenuRotClrPendClick(object sender, RoutedEventArgs e) {
            // MenuRotClrPendA applies; every other sender cancels.
            if (sender == MenuRotClrPendA) {
                RotApply();
            } else {
                RotCancel();
            }
        }

        internal void RotApply() {
            var mkey = Keyboard.Modifiers;
            var angOld = RtWinImg.Angle;
            var magI = MagMagnify;
            // Magnification is applied with the rotation only for Shift alone and a factor other
            // than 1. The status records the angle that was applied.
            var mag = mkey == ModifierKeys.Shift && magI != 1;
            ApplyWinImg(mag, true);
            WriteStatusRot(angOld, double.NaN, mag ? magI : double.NaN, false, true);
        }

        internal void RotCancel() {
            var mkey = Keyboard.Modifiers;
            var magI = MagMagnify;
            // Unlike RotApply, this uses HasFlag, so Shift combined with other keys also resets
            // magnification to 1. The rotation window's slider and text box are set to 0 as well.
            var mag = mkey.HasFlag(ModifierKeys.Shift) && magI != 1;
            SetRtWinImgAngle(0);
            Rot?.SetRotValue(ESetValue.Slider | ESetValue.TextBox, 0);
            if (mag) {
                SetMagValue(1);
                Mag?.SetMagValue(ESetValue.Slider | ESetValue.TextBox, 1);
            }
            WriteStatusRot(0, double.NaN, mag ? magI : double.NaN, false, true);
            SetScalingMode(WinImg, GetScalingModePixel());
        }

        // 左端と上端がゼロになっているので、回転変換行列を反転してそれらをゼロにする
        private void SetRtPath() {
            // The rotated path's bounding box has to start at the origin. With a 100×50 bitmap at
            // 90°, xMin is -50 and yMin is 0, so the translation becomes (50, 0). At 0°, at 360°
            // or with no image, the translation stays zero.
            double xInv = 0;
            double yInv = 0;
            var a = RtWinImg.Angle;
            RtPath.Angle = a;
            if (a != 0 && a != 360 && ReadyWinImg) {
                var mat = RtPath.Value;
                var bmpS = (BitmapSource)WinImg.Source;
                var bmpWd = bmpS.PixelWidth;
                var bmpHt = bmpS.PixelHeight;
                Point[] ary = new Point[] {
                    mat.Transform(new Point(0, 0)),
                    mat.Transform(new Point(bmpWd, 0)),
                    mat.Transform(new Point(bmpWd, bmpHt)),
                    mat.Transform(new Point(0, bmpHt)),
                };
                var xMin = double.MaxValue;
                var yMin = double.MaxValue;
                foreach (Point pos in ary) {
                    xMin = Math.Min(xMin, pos.X);
                    yMin = Math.Min(yMin, pos.Y);
                }
                xInv = -xMin;
                yInv = -yMin;
            }
            TrPath.X = xInv;
            TrPath.Y = yInv;
        }

        private void BtRotateMouseWheel(object sender, MouseWheelEventArgs e) {
            // When the rotation window is open, it handles the wheel. Otherwise the angle changes
            // by Delta times WheelMulti, without applying and unless wheel rotation is off.
            if (Rot != null) {
                Rot.WinMouseWheel(sender, e);
            } else {
                if (StgsRot.Wheel == EWheel.None) { return; }

                var ang = NormalizeAngle(RtWinImg.Angle + e.Delta * WheelMulti());
                SetRtWinImgAngle(ang);
                WriteStatusRot(ang, double.NaN, double.NaN, true, false);
            }
        }

        internal double WheelMulti() {
            var mkey = Keyboard.Modifiers;
            var ew = StgsRot.Wheel;
            // A notch of 120 gives 0.1°, 1° or 5° for Low, Medium and High, times the modifier
            // factor, and the sign flips when WheelPolar is off. For example Medium with no keys
            // gives +1° per notch, and Control with High gives 25°.
            return (ew == EWheel.Medium ? 1.0
                       : ew == EWheel.High ? 5.0
                       : 0.1)
                  * MultiKeyModifiers(mkey)
                  / 120
                  * (StgsRot.WheelPolar ? 1 : -1);
        }

        /// <summary>
        /// Only exact combinations count: Shift alone gives 0.1, Control alone gives 5, and
        /// anything else gives 1.
        /// </summary>
        internal static double MultiKeyModifiers(ModifierKeys mod) {
            return mod == ModifierKeys.Shift ? 0.1
                 : mod == ModifierKeys.None ? 1
                 : mod == ModifierKeys.Control ? 5 : 1;
        }

        private void MenuWheelClick(object sender, RoutedEventArgs e) {
            if (sender is not MenuItem mi || mi.Header is not string str) { return; }

            EWheel ew;
            // The level is chosen by the header's third character; a header shorter than three
            // characters, or with an unknown character there, throws.
            var c = str[2];
            switch (c) {
                case 'し': ew = EWheel.None; break;
                case '高': ew = EWheel.High; break;
                case '中': ew = EWheel.Medium; break;
                case '低': ew = EWheel.Low; break;
                default: throw new Exception($"{nameof(MenuWheelClick)}(): {c}, {str}");
            }

            StgsRot.Wheel = ew;
            SetMenuWheel();
        }

        private void SetMenuWheel() {
            var ew = StgsRot.Wheel;
            // The parent item is checked whenever any level other than None is chosen.
            MenuWheel.IsChecked = ew != EWheel.None;
            MenuWheelN.IsChecked = ew == EWheel.None;
            MenuWheelH.IsChecked = ew == EWheel.High;
            MenuWheelM.IsChecked = ew == EWheel.Medium;
            MenuWheelL.IsChecked = ew == EWheel.Low;
        }

        private void MenuScale360Click(object sender, RoutedEventArgs e) {
            if (Rot != null) {
                Rot.BtAngleClick(Rot.BtAngle, null);
            } else {
                SwitchRotScale360();
            }
        }

        internal void SwitchRotScale360() {
            // After the range is toggled, the current angle is normalised again so it fits the new
            // range; for example -90° becomes 270° when 0–360 is switched on. Angles of 0 and 360
            // are left as they are.
            StgsRot.Scale360 = !StgsRot.Scale360;
            MenuScale360.IsChecked = StgsRot.Scale360;
            var angI = RtWinImg.Angle;
            var angS = NormalizeAngle(angI);
            if (angI != 0 && angI != 360 && angI != angS) { SetRtWinImgAngle(angS); }
        }

        internal double NormalizeAngle(double ang) {
            // The % operator keeps the sign, so ang1 lies strictly between -360 and 360. With
            // Scale360 the result lies in [0, 360): -90 gives 270 and 360 gives 0. Otherwise the
            // result lies in [-180, 180]: 270 gives -90, -200 gives 160 and 540 gives 180.
            var ang1 = ang % 360.0;
            if (StgsRot.Scale360) {
                if (ang1 < 0) { ang1 += 360.0; }
            } else {
                if (ang1 > 180.0) { ang1 -= 360; }
                else if (ang1 < -180.0) { ang1 += 360; }
            }
            return ang1;
        }

        private void MenuRoundCornerClick(object sender, RoutedEventArgs e) {
            var mkey = Keyboard.Modifiers;
            // Only no modifier, Shift alone or Control alone round the corners; any other
            // combination does nothing.
            switch (mkey) {
                case ModifierKeys.None:
                case ModifierKeys.Shift:
                case ModifierKeys.Control:
                    RoundCorner(mkey);
                    break;
                default:
                    return;
            }
        }
    }
}
