/*
 * Lets the user drag the displayed image out of the window as a file, runs the two-step dialogs
 * that configure the color and measurement monitors, and applies those settings to the monitor
 * border and text of every window. A left-button drag on WinImg saves the image to a temporary
 * file under AppData, hands it to DoDragDrop, then deletes it later on the dispatcher. Each
 * monitor dialog step checks every field before writing any of them into the CMoni settings
 * object. ParseColorValue/ColorValueStr and ParseMeasValue/MeasValueStr convert between letter
 * codes and flag values, and SetMoniValue applies the stored settings to the windows. The rest
 * formats color-pick history entries and rebuilds the history menu only when the history or the
 * name-display choice has changed.
 */
using Library;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using static Library.Util;
using static WinImage.CommandLine;

namespace WinImage;

public partial class MainWindow
{
    // mouse move
    private void WinImgPickMeasMouseMove(object sender, MouseEventArgs e)
    {
        // Moves are ignored while DragDropping is true; that flag is only cleared by the deferred
        // file deletion at the end of DragWinImg, so a new drag cannot start before the previous
        // drag file is removed.
        if (DragDropping)
            return;

        // Pick and measure handling runs on every move before any drag test.
        PickMeasMouseMove(sender, e);

        // A drag needs a recorded left-down point, pick/measure off, the event coming from WinImg
        // and only the left button held; the empty branch means "all true".
        if (MouseLeftDownPos is Point dn && PickMeasure == EPickMeasure.Off
            && sender == WinImg && e.LeftButton == MouseButtonState.Pressed
            && e.RightButton != MouseButtonState.Pressed && e.MiddleButton != MouseButtonState.Pressed) { }
        else {
            // Clearing the start point stops later moves from starting a drag until a new
            // left-down records it again.
            MouseLeftDownPos = null;
            return;
        }

        var pt = e.GetPosition(this);
        var dx = dn.X - pt.X; var dy = dn.Y - pt.Y;
        // Straight-line distance from the press point: moving 3 px across and 4 px down gives 5,
        // which starts the drag only when cdDragMin is 5 or less.
        if (Math.Sqrt(dx * dx + dy * dy) < cdDragMin) return;

        DragWinImg(e);
    }

    private void DragWinImg(MouseEventArgs e)
    {
        // Only the save path is used, to give the drag file the same file name a normal save would
        // use.
        GetSavePath(out var path, out var _, out var _);

        // ドラッグ用ファイル作成
        var dir = Path.Combine(CMy.AppData, "drag");
        // The drop target receives this file, in a "drag" subfolder of the app data folder, named
        // like the save file.
        DragPath = Path.Combine(dir, Path.GetFileName(path));
        CreateDirIf(dir, out var err);
        // If the folder cannot be created, the failure is shown in the status bar (plus a message
        // box in the dev environment) and no drag starts.
        if (err != null) {
            WriteStatus("ドラッグ用フォルダの作成失敗。" + dir, true, true);
            if (CMy.DevEnv)
                MsgBoxB.MBox(this, "WinImgPickMeasMouseMove(): CreateDirIf() failed.\r\n" + err, "DEVENV");
            return;
        }
        // The image is written with the current save encoding, so the dragged file matches a
        // normal save.
        SaveImage(StgsSave.Encode, DragPath, out err, out _);
        if (err != null) {
            WriteStatus("ドラッグ画像の保存失敗。" + DragPath, true, true);
            if (CMy.DevEnv)
                MsgBoxB.MBox(this, "WinImgPickMeasMouseMove(): SaveImage() failed.\r\n" + err, "DEVENV");
            return;
        }

        WriteStatus($"画像ドラッグ開始", false, false);

        var dt = new DataObject(DataFormats.FileDrop, new string[] { DragPath });
        // Resetting DragEventArg and DropSelf before the drag means the result read afterwards
        // comes only from this drag.
        DragEventArg = null;
        DragDropping = true;
        DropSelf = false;
        // DoDragDrop does not return until the drop or cancel, so the code below runs after the
        // drag has finished.
        DragDrop.DoDragDrop(WinImg, dt, DragDropEffects.Copy);

        // ドロップ結果
        var msg = "画像ドラッグ終了";
        var arg = DragEventArg;
        if (arg != null) {
            switch (arg.Action) {
            case DragAction.Continue:
                break;
            case DragAction.Drop: {
                var fn = Path.GetFileName(DragPath);
                msg = DropSelf ? "画像ドラッグ キャンセル（自身にドロップ）" : "画像ドラッグ ドロップ " + fn;
                // The save number advances only for a drop onto another target while numbered
                // naming is active; with Number 5 and NumInc 1 the next file gets 6.
                if (DropSelf || StgsSave.SaveAdd != ESAveAdd.Number) break;
                StgsSave.Number += StgsSave.NumInc;
                break;
            }
            case DragAction.Cancel: {
                // Re-recording the current point as the press point lets continued movement with
                // the left button still held start a new drag without another press.
                MouseLeftDownPos = e.GetPosition(this);
                string? status = null;
                // The cancel reason is checked in this order: Escape, then right button, then
                // middle button; if none applies, no reason is added.
                if (arg.EscapePressed) status = "エスケープ・キー";
                else if (arg.KeyStates.HasFlag(DragDropKeyStates.RightMouseButton)) status = "マウス右ボタン";
                else if (arg.KeyStates.HasFlag(DragDropKeyStates.MiddleMouseButton)) status = "マウス中ボタン";
                msg = "画像ドラッグ キャンセル";
                if (status != null) msg += " " + status;
                break;
            }
            }
        }
        WriteStatus(msg, false, true);

        UpdateLayout();
        // Deletion is queued at ContextIdle and waits a further 2000 ms on the dispatcher thread,
        // giving the drop target time to read the file; DragDropping stays true until then.
        Dispatcher.BeginInvoke(() => {
            Util.Delay(2000).Wait();
            try {
                File.Delete(DragPath);
            } catch (Exception x) {
                // A failed delete is reported only in the dev environment, and DragDropping is
                // still reset afterwards.
                if (CMy.DevEnv)
                    MsgBoxB.MBox(this, "File.Delete() failed.\r\n" + x.Message);
            }
            DragDropping = false;
        }, DispatcherPriority.ContextIdle);
    }


    // 全角を半角に変換
    private static string UpcZenToHan(string? str)
    {
        // Null or empty input gives an empty string, so callers always get a non-null result.
        if (String.IsNullOrEmpty(str)) return "";
        // Each character of zenS is replaced by the character at the same index in hanS; both
        // strings hold 49 characters and must stay aligned.
        const string zenS = "、，ー―０１２３４５６７８９．ＡＢＣＤＥＦＧＨＩＪＫＬＭＮＯＰＱＲＳＴＵＶＷＸＹＺ～＃＆（）：；\u3000";
        const string hanS = ",,--0123456789.ABCDEFGHIJKLMNOPQRSTUVWXYZ-#&():; ";
        // Upper-casing first means lower-case letters, including full-width ones, also end up as
        // half-width capitals: "ｈ，６０" becomes "H,60".
        str = str.ToUpper();
        for (int i = 0; i < zenS.Length; i++)
            str = str.Replace(zenS[i], hanS[i]);
        return str;
    }


    //
    // モニター設定
    //
    // モニターメニュー
    internal void MenuColorMonitorClick(object sender, RoutedEventArgs e)
    {
        // The menu always opens the color monitor settings (pc true).
        InputMoni(sender, true);
    }

    // pc:true 色モニター設定  pc:false 測長モニター設定
    private void InputMoni(object sender, bool pc)
    {
        var pcMs = pc ? "色" : "測長";
        var moniPc = Stgs!.ColorMoni;
        var moniMs = Stgs.MeasMoni;
        // The dialog callbacks write the entered values into moni, which is either the color or
        // the measurement monitor settings.
        CMoni moni = pc ? moniPc : moniMs;

        //
        // 外観、位置
        //
        var msg = pcMs + "モニターを設定します。(1/2 外観と位置)\r\n\r\n"
            + "入力書式は「" + (pc ? "" : "前背面、") + "幅、高さ、距離、縁の幅、丸み」です。\r\n"
            + (pc ? "" : "前背面は F(線、マークより前面に表示)、B(背面に表示) の何れかです。\r\n")
            + (pc ? "各値" : "前背面以外の値")
                + "は画素数または、H (幅の 1/2)、A (幅の 1/√2)、S (幅と同じ)で指定します(負の -H 等も可)。"
                + "実際の幅と高さは内部に表示する内容が入りきらない場合は拡大します。\r\n"
                + "距離は正の値ではマウスの右側、負では左側に表示しようとします。\r\n"
                + "丸みは円の半径を指定します。\r\n\r\n"
                + "空白にすると既定値「" + (pc ? "60, A, H, 1, 5" : "B, 60, A, H, 1, 5") + "」に戻します。";
        // Returns Default for blank, Ripple for the width-relative codes H, A and S, otherwise the
        // validity given by ParsePixels.
        static CCommand.EValid valid(string? val)
        {
            // Blank fields are accepted because a blank field keeps its current value.
            if (String.IsNullOrWhiteSpace(val)) return CCommand.EValid.Default;
            // A leading minus is removed before the H/A/S test, so "-H" is accepted like "H".
            if ((val = UpcZenToHan(val).TrimStart('-')) == "H" || val == "A" || val == "S")
                return CCommand.EValid.Ripple;
            if (ParsePixels(val, out var v)) return v.valid;
            return CCommand.EValid.Invalid;
        }
        // The H, A and S widths are taken from the width held before this dialog, so a relative
        // code is never based on a width typed in the same input. With width 60: H = 30, A = 60/√2
        // ≈ 42.4, S = 60, each after Round2.
        var wiH = Round2(moni.Width / 2.0); var wiA = Round2(moni.Width / Math.Sqrt(2)); var wiS = Round2(moni.Width);
        // Only the measurement monitor has the leading front/back field.
        var pfront = pc ? "" : (moni.Front ? "F" : "B") + ", ";
        var text = pfront + Round2(moni.Width) + ", " + FormatPixels(moni.Height) + ", " + FormatPixels(moni.Distance) + ", " + FormatPixels(moni.Border) + ", " + FormatPixels(moni.Radius);
        // The dialog's owner is the window holding the sender, or none when the sender is not a
        // DependencyObject.
        var owner = sender is DependencyObject d ? GetWindow(d) : null;
        var res = MsgBoxB.MBox(new MsgBoxB.MBData { Owner = owner, Msg = msg, Btns = MsgBoxB.MBBtns.OKCancel, MsgImg = MsgBoxB.MBImage.None, TBox = text,
            OnBtClick = (mb, sndr, rea) => {
                // Only buttons tagged with an MBResult are handled; other clicks leave the dialog
                // unchanged.
                if (!(sndr is Button bt && bt.Tag is MsgBoxB.MBResult rs)) return;
                // Any button other than OK closes the dialog without writing settings.
                if (rs != MsgBoxB.MBResult.OK) { mb.Close(); return; }
                var txt = mb.TbMsg.Text;
                txt = UpcZenToHan(txt);
                // A blank entry restores the default list shown in the message.
                if (String.IsNullOrWhiteSpace(txt)) txt = pc ? "60, A, H, 1, 5" : "B, 60, A, H, 1, 5";
                // Fields are not trimmed at this step, unlike in step 2.
                var a = txt.Split(',');
                // The measurement monitor checks fields 1 to 5 and the color monitor fields 0 to
                // 4; every field is checked before any is written.
                if (!pc && (valid(FGet(a, 1)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 2)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 3)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 4)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 5)) == CCommand.EValid.Invalid))
                    goto ErrX;
                if (pc && (valid(FGet(a, 0)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 1)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 2)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 3)) == CCommand.EValid.Invalid
                        || valid(FGet(a, 4)) == CCommand.EValid.Invalid))
                    goto ErrX;

                if (!pc) {
                    var pf = FGet(a, 0); var wistr = FGet(a, 1);
                    // Back is always the opposite of Front: only "F" gives front, and "B" or any
                    // other text gives back.
                    moni.Front = pf == "F";
                    moni.Back = pf == "B" || !moni.Front;
                    // With a previous width of 60, "H" sets 30 and "S" keeps 60; a number is
                    // parsed as pixels; anything else leaves the width as it was.
                    if (wistr == "H") moni.Width = wiH;
                    else if (wistr == "A") moni.Width = wiA;
                    else if (wistr == "S") moni.Width = wiS;
                    else if (ParsePixels(wistr, out var v)) moni.Width = v.Value;
                } else {
                    var wistr = FGet(a, 0);
                    if (wistr == "H") moni.Width = wiH;
                    else if (wistr == "A") moni.Width = wiA;
                    else if (wistr == "S") moni.Width = wiS;
                    else if (ParsePixels(wistr, out var v)) moni.Width = v.Value;
                }
                // H, A and S give the sizes taken from the previous width, as for the width. A
                // field that ParsePixels cannot parse, including a missing one, leaves the current value
                // unchanged rather than failing.
                double? R(string? s) => s != null && s.StartsWith("-") ? -R(s.Substring(1)) : s == "H" ? wiH : s == "A" ? wiA : s == "S" ? wiS : ParsePixels(s, out var v) ? v.Value : null;
                // Field positions shift by one for the measurement monitor because of its
                // front/back field.
                if (R(FGet(a, pc ? 1 : 2)) is double s1) moni.Height = s1;
                if (R(FGet(a, pc ? 2 : 3)) is double s2) moni.Distance = s2;
                if (R(FGet(a, pc ? 3 : 4)) is double s3) moni.Border = s3;
                if (R(FGet(a, pc ? 4 : 5)) is double s4) moni.Radius = s4;
                // Setting the result to OK before closing is what makes MBox return OK to the
                // caller.
                mb.MessageBoxResult = MsgBoxB.MBResult.OK; mb.Close();

                // Exits without closing, which keeps the dialog open so the user can
                // correct the input.
                ErrX: return;
            }
        });
        // Cancelling step 1 also skips step 2.
        if (res != MsgBoxB.MBResult.OK) return;
        // New settings are applied at once only while picking or measuring; the z-order is
        // refreshed because Front/Back may have changed.
        if (PickMeasure != EPickMeasure.Off) {
            SetMoniValue(pc);
            OnPropertyChangedAllMw(nameof(BdPickZIndex));
        }

        //
        // 内容表示
        //
        while (true) {
            msg = pcMs + "モニターを設定します。(2/2 値表示)\r\n\r\n"
                + "入力書式は「" + pcMs + "値、横位置、縦位置、横隙間、縦隙間、文字サイズ、背景色、不透明度」です。\r\n"
                + (pc ? ParseColorDesc : ParseMeasDesc)  + "\r\n"
                + "横位置は L(左)、C(中)、R(右)の何れか、縦位置は T(上)、C(中)、B(下)の何れかです。\r\n"
                + "隙間は丸みが 0 の時の値を画素単位で指定します。\r\n"
                + "文字サイズは倍率で指定します。\r\n"
                + "背景色は P(採取色)、D(既定色)、S(以前の指定色)、指定色("
                    + (LsColorDict == null || LsColorDict.Count == 0 ? "" : "色名称、") + "#RRGGBB 等の 16 進値、または 10進値) の何れかです。\r\n"
                + "不透明度は背景の不透明度で 0～1(不透明)を指定します。\r\n\r\n"
                + "空白にすると既定値「" + (pc ? "D, C, C, 3, 0, 1, P, 1" : "D, C, C, 3, 0, 1, P, 1") + "」に戻します。";
            // Alignments are shown by the first letter of their enum names, for example Left as
            // "L" and Bottom as "B".
            var text4 = (pc ? ColorValueStr(ColorMoniValue()) : MeasValueStr(moniMs.Value)) + ", "
                + moni.HoriAlgn.ToString()[0] + ", " + moni.VertAlgn.ToString()[0] + ", "
                + moni.Margin.Left + ", ";
            // A specified background is shown as its color text ("" if that is null), the others
            // as D or P, and any other state as "?"; opacity uses up to two decimals, for example
            // 0.5 shows as "0.5".
            var text5 = moni.Margin.Top + ", " + moni.FontSize + ", "
                + (moni.BgColor == EMoniBgColor.Specify ? ColorVal(moni.BgColorRgb) ?? "" : moni.BgColor == EMoniBgColor.Default ? "D" :
                    moni.BgColor == EMoniBgColor.Pixel ? "P" : "?") + ", " + $"{moni.BgOpacity:0.##}";
            text = text4 + text5;
            var hex = Stgs.ColorInputHex;
            if (MsgBoxB.MBox(new MsgBoxB.MBData { Owner = owner, Msg = msg, Btns = MsgBoxB.MBBtns.OKCancel, MsgImg = MsgBoxB.MBImage.None, TBox = text,
                OnBtClick = (mb, sndr, rea) => {
                    if (!(sndr is Button bt && bt.Tag is MsgBoxB.MBResult rs)) return;
                    if (rs != MsgBoxB.MBResult.OK) { mb.Close(); return; }
                    var txt = mb.TbMsg.Text;
                    txt = UpcZenToHan(txt)!;
                    if (String.IsNullOrWhiteSpace(txt)) txt = "D, C, C, 3, 0, 1, P, 1";
                    // Fields are trimmed here, so "C , T" is read as "C" and "T".
                    var a = txt.Split(','); for (int i = 0; i < a.Length; i++) a[i] = a[i].Trim();
                    // This first pass only validates, so a bad field returns before anything is
                    // written and the dialog stays open.
                    if (pc && !ParseColorValue(FGet(a, 0), out var _)) goto ErrX;
                    if (!pc && !ParseMeasValue(FGet(a, 0), out var _)) goto ErrX;
                    if (!MoniXY(FGet(a, 1), out var _)) goto ErrX;
                    if (!MoniXY(FGet(a, 2), out var _)) goto ErrX;
                    if (!ParseGap(FGet(a, 3), out var _)) goto ErrX;
                    if (!ParseGap(FGet(a, 4), out var _)) goto ErrX;
                    if (!ParseFactor(FGet(a, 5), out var _, out _)) goto ErrX;
                    var bg = FGet(a, 6);
                    // "D" or "C" means the default color, "P" the picked color, "S" the previous
                    // specified color, and an empty field means the default; anything else (None)
                    // must parse as a color.
                    var bgX = !string.IsNullOrEmpty(bg) ? bg switch
                        { "D" or "C" => EMoniBgColor.Default, "P" => EMoniBgColor.Pixel, "S" => EMoniBgColor.Specify, _ => EMoniBgColor.None } : EMoniBgColor.Default;
                    // Starting from the stored color lets "S" keep the previously specified color
                    // unchanged.
                    int bgRgb = moni.BgColorRgb;
                    if (!string.IsNullOrEmpty(bg) && bgX == EMoniBgColor.None) {
                        if (!ParseColor(bg, ref bgRgb))
                            goto ErrX;
                    }
                    if (!ParseFactor(FGet(a, 7), out var _, out _)) goto ErrX;

                    // 設定
                    if (pc && ParseColorValue(FGet(a, 0), out var cv) && cv != EColorV.Last)
                        moniPc.Value = cv.HasFlag(EColorV.All) ? SetColorMoniAll(cv) : cv.HasFlag(EColorV.Default) ? EColorV.DefValue | (cv & EColorV.HeaderMask) : cv;
                    if (!pc && ParseMeasValue(FGet(a, 0), out var mv)) moniMs.Value = mv;
                    if (!MoniXY(FGet(a, 1), out var v1)) goto ErrX;
                    if (v1 == EMoniXY.X_L) moni.HoriAlgn = HorizontalAlignment.Left;
                    else if (v1 == EMoniXY.X_C) moni.HoriAlgn = HorizontalAlignment.Center;
                    else if (v1 == EMoniXY.X_R) moni.HoriAlgn = HorizontalAlignment.Right;

                    if (!MoniXY(FGet(a, 2), out var v2)) goto ErrX;
                    if (v2 == EMoniXY.Y_T) moni.VertAlgn = VerticalAlignment.Top;
                    else if (v2 == EMoniXY.Y_C) moni.VertAlgn = VerticalAlignment.Center;
                    else if (v2 == EMoniXY.Y_B) moni.VertAlgn = VerticalAlignment.Bottom;

                    if (ParseGap(FGet(a, 3), out var o3)) moni.Margin.Left = o3;
                    if (ParseGap(FGet(a, 4), out var o4)) moni.Margin.Top = o4;
                    if (ParseFactor(FGet(a, 5), out var f5, out _)) moni.FontSize = f5;
                    // None is only a marker for "parse a color" and is turned into Specify with
                    // the parsed RGB just below.
                    if (moni.BgColor != bgX)
                        moni.BgColor = bgX;
                    if (bgX == EMoniBgColor.None) {
                        moni.BgColorRgb = bgRgb;
                        moni.BgColor = EMoniBgColor.Specify;
                    }
                    if (ParseFactor(FGet(a, 7), out var f6, out _)) moni.BgOpacity = f6;

                    mb.MessageBoxResult = MsgBoxB.MBResult.OK; mb.Close();
                    ErrX: return;
                }
            }) != MsgBoxB.MBResult.OK) return;
            // The loop ends normally only when the input-hex setting is the same as before the
            // dialog.
            if (Stgs.ColorInputHex == hex) break;
        } // while
        // Settings are applied only if this monitor's own mode is active; the settings timestamp
        // is updated whenever any pick/measure mode is on.
        if (PickMeasure.HasFlag(pc ? EPickMeasure.Color : EPickMeasure.Measure)) {
            SetMoniValue(pc);
            UpdateCursor();
        }
        if (PickMeasure != EPickMeasure.Off) ColorMoniStg = DateTime.Now;
    }

    // 色モニター「すべて」指定
    private static EColorV SetColorMoniAll()
    {
        var cm = Stgs!.ColorMoni;
        var cv = ColorMoniValue();
        var rgb = cv & EColorV.RgbMask;
        // A value already marked "all" with an RGB form chosen is returned unchanged.
        if (rgb != 0 && cv.HasFlag(EColorV.AllMask)) return cv;    // 指定されていた
        // Otherwise the current value is saved in ValueNotAll and its RGB form (hex if none) in
        // ValueRgbAll, and the result gains AllMask.
        cm.ValueNotAll = cv; if (rgb == 0) rgb = EColorV.RgbHex; cm.ValueRgbAll = rgb;
        return cv | rgb | EColorV.AllMask;
    }
    private static EColorV SetColorMoniAll(EColorV hdr)
    {
        var cm = Stgs!.ColorMoni;
        var cv = ColorMoniValue();
        var rgb = cv & EColorV.RgbMask;
        // The same saving as the overload above, but the result takes its header bits from hdr, so
        // A+ or A- keep the requested header display.
        if (rgb == 0 || !cv.HasFlag(EColorV.AllMask)) { // 明確に指定されていない
            cm.ValueNotAll = cv; if (rgb == 0) rgb = EColorV.RgbHex; cm.ValueRgbAll = rgb;
        }
        return hdr & EColorV.HeaderMask | rgb | EColorV.AllMask;
    }

    // 色値解析
    // A, D, E, L, +, -, HEDS123
    private const string ParseColorDesc_ = "色値は{0}色の値で、D(既定)、A(すべて)、E(なし)、空白(前回設定) の何れか、"
        + "または、次の文字の組み合わせを指定します。H(RGB 16進)、2(RGB 0-255)、1(RGB 10進)、S(HSL)、V(HSV)、C(CMYK)、X(XYZ)、B(Lab)、"
        + "{1}P(位置)。項目の見出しは +(表示する)、または、-(表示しない) を必要により付加します。";

    /// <summary>
    /// {0} gives what the value is for (displayed in the monitor here); the Munsell option is
    /// listed unless the settings exist with Munsell disabled.
    /// </summary>
    private static string ParseColorDesc { get => string.Format(ParseColorDesc_, "内部に表示する", Stgs != null && !Stgs.MunsellEnabled ? "" : "M(マンセル)、"); }
    private static string ParseColorDescArg { get => string.Format(ParseColorDesc_, "採取する", Stgs != null && !Stgs.MunsellEnabled ? "" : "M(マンセル)、"); }

    /// <summary> 色値文字列を解析する。</summary>
    private static bool ParseColorValue(string? valS, out EColorV val)
    {
        // Spaces are removed, so "H 2" is read like "H2".
        if (!String.IsNullOrEmpty(valS))
            valS = valS.Replace(" ", "");

        switch (valS) {
        // Blank or "L" means keep the last setting (Last).
        case null: case "": case "L": val = EColorV.Last; return true;
        case "A": val = EColorV.All; return true;
        // The header sign may come before or after the letter.
        case "A+": case "+A": val = EColorV.All | EColorV.ShowHeader; return true;
        case "A-": case "-A": val = EColorV.All | EColorV.HideHeader; return true;
        case "E": val = EColorV.None; return true;
        case "E+": case "+E": val = EColorV.ShowHeader; return true;
        case "E-": case "-E": val = EColorV.HideHeader; return true;
        case "D": val = EColorV.Default; return true;
        case "D+": case "+D": val = EColorV.Default | EColorV.ShowHeader; return true;
        case "D-": case "-D": val = EColorV.Default | EColorV.HideHeader; return true;
        default:
            val = EColorV.None;
            // Each remaining character adds one flag: "HS+" gives RgbHex, HSL and ShowHeader; any
            // unknown character fails the whole value.
            foreach (var ch in valS!) {
                var bit = ch switch {
                    'H' => EColorV.RgbHex, '2' => EColorV.Rgb255, '1' => EColorV.RgbDec,
                    'S' => EColorV.HSL, 'V' => EColorV.HSV, 'C' => EColorV.CMYK, 'X' => EColorV.Xyz, 'B' => EColorV.Lab,
                    'M' => EColorV.Munsell, 'N' => EColorV.Name, 'P' => EColorV.Position,
                    '-' => EColorV.HideHeader, '+' => EColorV.ShowHeader, _ => EColorV.None
                };
                if (bit == EColorV.None) return false;
                val |= bit;
                // As a side effect, each RGB letter writes the RGB bits collected so far into
                // ValueRgbAll, even on calls that only validate.
                if (Stgs != null) { // RGB 値が 2 つ以上同時指定できないようにする
                    if (bit == EColorV.RgbHex || bit == EColorV.Rgb255 || bit == EColorV.RgbDec)
                        Stgs.ColorMoni.ValueRgbAll = val & EColorV.RgbMask;
                }
            }
            // Asking to both show and hide headers, as in "H+-", is rejected.
            if (val.HasFlag(EColorV.ShowHeader) && val.HasFlag(EColorV.HideHeader)) return false;
            return true;
        }
    }
    private static string? ColorValueStr(EColorV val)
    {
        // Converts back to the codes ParseColorValue reads: any RGB bit together with AllMask
        // gives A, A+ or A-.
        if ((val & EColorV.RgbMask) != 0 && val.HasFlag(EColorV.AllMask))
            return !val.HasFlag(EColorV.ShowHeader) ? (!val.HasFlag(EColorV.HideHeader) ? "A" : "A-") : "A+";
        // No RGB bit and no AllMask bit gives E, E+ or E-.
        if ((val & EColorV.RgbMask) == 0 && (val & EColorV.AllMask) == 0)
            return !val.HasFlag(EColorV.ShowHeader) ? (!val.HasFlag(EColorV.HideHeader) ? "E" : "E-") : "E+";
        // When the item bits equal DefValue exactly, the value is written as D, D+ or D-.
        if ((val & (EColorV.RgbHex | EColorV.Rgb255 | EColorV.RgbDec | EColorV.HSL | EColorV.HSV | EColorV.CMYK | EColorV.Xyz | EColorV.Lab
            | EColorV.Munsell | EColorV.Name | EColorV.Position)) == EColorV.DefValue)
            return !val.HasFlag(EColorV.ShowHeader) ? (!val.HasFlag(EColorV.HideHeader) ? "D" : "D-") : "D+";
        // Otherwise the letters are written in a fixed order with the header sign last; HSL,
        // Position and ShowHeader give "SP+".
        string? str = null;
        if (val.HasFlag(EColorV.RgbHex)) str += "H";
        if (val.HasFlag(EColorV.Rgb255)) str += "2";
        if (val.HasFlag(EColorV.RgbDec)) str += "1";
        if (val.HasFlag(EColorV.HSL)) str += "S";
        if (val.HasFlag(EColorV.HSV)) str += "V";
        if (val.HasFlag(EColorV.CMYK)) str += "C";
        if (val.HasFlag(EColorV.Xyz)) str += "X";
        if (val.HasFlag(EColorV.Lab)) str += "B";
        // M is written only while Munsell is enabled.
        if (Stgs.MunsellEnabled && val.HasFlag(EColorV.Munsell)) str += "M";
        if (val.HasFlag(EColorV.Name)) str += "N";
        if (val.HasFlag(EColorV.Position)) str += "P";
        if (val.HasFlag(EColorV.ShowHeader)) str += "+";
        if (val.HasFlag(EColorV.HideHeader)) str += "-";
        return str;
    }

    /// <summary> 測長値文字列を解析する。</summary>
    private static bool ParseMeasValue(string? valS, out EMeasure val)
    {
        // D is the fixed default set of measurement items; A and E are all and none.
        if (valS == "D") val = EMeasure.Location | EMeasure.Distance | EMeasure.Delta | EMeasure.Pixel | EMeasure.UnitCoef;
        else if (valS == "A") val = EMeasure.All;
        else if (valS == "E") val = EMeasure.None;
        else {
            val = EMeasure.None;
            // Spaces are removed and each letter adds one flag, so "LS" gives Location and
            // Distance; an empty value gives None, and any unknown letter fails.
            var str = valS!.Replace(" ", "");
            foreach (var ch in str) {
                var bit = ch switch { 'L' => EMeasure.Location, 'S' => EMeasure.Distance, 'F' => EMeasure.Delta, 'U' => EMeasure.UnitCoef, 'P' => EMeasure.Pixel, 'B' => EMeasure.IntegInfo, _ => EMeasure.None };
                if (bit == EMeasure.None) return false;
                val |= bit;
            }
        }
        return true;
    }
    private static string? MeasValueStr(EMeasure val)
    {
        // Exact matches with the D, A and E sets are checked first, so those sets round-trip as
        // single letters.
        if (val == (EMeasure.Location | EMeasure.Distance | EMeasure.Delta | EMeasure.Pixel | EMeasure.UnitCoef)) return "D";
        if (val == EMeasure.All) return "A";
        if (val == EMeasure.None) return "E";

        // Other combinations are written as letters in the order L S F U P B; Location and Pixel
        // give "LP".
        var sb = new System.Text.StringBuilder();
        if (val.HasFlag(EMeasure.Location)) sb.Append('L');
        if (val.HasFlag(EMeasure.Distance)) sb.Append('S');
        if (val.HasFlag(EMeasure.Delta)) sb.Append('F');
        if (val.HasFlag(EMeasure.UnitCoef)) sb.Append('U');
        if (val.HasFlag(EMeasure.Pixel)) sb.Append('P');
        if (val.HasFlag(EMeasure.IntegInfo)) sb.Append('B');
        return sb.ToString();
    }


    //
    // モニター表示
    //

    /// <summary> モニター表示設定 </summary>
    private static void SetMoniValue(bool pc)
    {
        CMoni moni = pc ? Stgs!.ColorMoni : Stgs!.MeasMoni;
        var bg = moni.BgColor;
        // The default background uses Stgs.Background and a specified one uses BgColorRgb; any
        // other state uses 0 for the RGB.
        int rgb = bg == EMoniBgColor.Default ? Stgs.Background : bg == EMoniBgColor.Specify ? moni.BgColorRgb : 0;
        // Opacity 0 to 1 becomes an alpha byte, clamped to 0 to 255, in the top 8 bits: 0.5 gives
        // Math.Round(127.5) = 128, stored as 128 << 24.
        int alp = (int)Math.Round(0xff * moni.BgOpacity); moni.BgAlpha = Math.Min(Math.Max(alp, 0), 0xff) << 24;
        // Only the low 24 bits of the RGB are used, combined with the alpha bits.
        var bdbg = new System.Windows.Media.SolidColorBrush(Library.Util.FromArgb(moni.BgAlpha | rgb & 0xffffff));

        // 各ウインドウに対して定義
        void SetM(Window win)
        {
            // PcDirect has its own BdPick and TbPick; every other window is cast to MainWindow to
            // reach its own.
            var isDirect = win == PcDirect; var wd = isDirect ? null : (MainWindow)win;
            var bdPick = isDirect ? PcDirect.BdPick : wd!.BdPick;
            var tbPick = isDirect ? PcDirect.TbPick : wd!.TbPick;
            bdPick.MinWidth = moni.Width;
            bdPick.MinHeight = moni.Height;
            bdPick.BorderThickness = new Thickness(moni.Border);
            bdPick.CornerRadius = new CornerRadius(moni.Radius);
            tbPick.HorizontalAlignment = moni.HoriAlgn;
            tbPick.VerticalAlignment = moni.VertAlgn;
            tbPick.Margin = moni.Margin;
            // The font size setting is a factor of the system menu font size.
            tbPick.FontSize = SystemFonts.MenuFontSize * moni.FontSize;

            // With background None, only size, layout and font are applied; the brushes are left
            // unchanged.
            if (moni.BgColor == EMoniBgColor.None) return;
            bdPick.Background = bdbg;
            // Default and specified backgrounds get a light-gray border; any other state gets a
            // transparent one.
            bdPick.BorderBrush = bg == EMoniBgColor.Default || bg == EMoniBgColor.Specify ? System.Windows.Media.Brushes.LightGray
                : System.Windows.Media.Brushes.Transparent;
            // A specified background gets white text when its perceived brightness is at most
            // cdBright and black text otherwise; the default background uses the first main
            // window's text color.
            tbPick.Foreground = bg == EMoniBgColor.Default ? MainWin0.Foreground
                : bg == EMoniBgColor.Specify ? Library.Util.PerceivedBrightness(moni.BgColorRgb) <= cdBright
                    ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.Transparent;
        }
        // The same brush and settings go to PcDirect and to each main window.
        SetM(PcDirect);
        foreach (MainWindow wd in LsMain) SetM(wd);
    }


    //
    // 色の採取
    //

    // 色値文字列
    internal static string ColorMoniText(bool copy)
    {
        var cm = Stgs.ColorMoni;
        // For the PickColor command line, its own value is used unless it is Last, in which case
        // the monitor value is used.
        if (CArg.Cmd == ECmd.PickColor)
            ArgCmdPickColorVal = CArg.PickColorV == EColorV.Last ? cm.Value : CArg.PickColorV;
        else ArgCmdPickColorVal = cm.Value;
        // When copying a value that has only header flags, hex RGB is used instead, so a copy
        // always includes at least one item.
        if (copy && (ArgCmdPickColorVal & ~(EColorV.ShowHeader | EColorV.HideHeader)) == 0)
            ArgCmdPickColorVal = EColorV.RgbHex;    // 項目指定なし

        return ColorValue();
    }

    // 色採取履歴
    private static void HistColorPick(int x, int y)
    {
        // A pick entry records the current Pixel color, the time and the coordinates it was taken
        // at.
        HistColor(new() { Date = DateTime.Now, Argb = Pixel, Kind = EMakeColor.Pick, X = x, Y = y }, true);
    }

    // 色採取履歴記録 文字列
    internal static string ColorHistStr(CColorHist hist, bool chn)
    {
        // The entry starts with the hex RGB text, or the color name when chn is true, or "" if
        // that is null.
        string s = (!chn ? MakeColor.TextRgb(hist.Argb, EMakeColorRgb.Hex) : ColorName(Library.Util.FromArgb(hist.Argb), true)) ?? "";
        var kind = hist.Kind;
        // Picked entries add their coordinates; other kinds add their kind name, with Munsell
        // shown in Japanese.
        if (kind == EMakeColor.Pick)
            s += $"、{hist.X},{hist.Y}";
        else s += "、" + (kind == EMakeColor.Munsell ? "マンセル" : $"{kind}");
        var d = DateTime.Now; ref var dm = ref hist.Date;
        // The time is shortened by how recent it is: "HH:mm" for today, "M/dd HH:mm" for this
        // year, otherwise the full date and time.
        var fmt = d.Date == dm.Date ? "HH:mm" : d.Year == dm.Year ? "M/dd HH:mm" : "yyyy/MM/dd HH:mm";
        return s += "、" + dm.ToString(fmt);
    }

    // 採取履歴メニュー有効設定
    // 戻値: メニュー項目を作り直した true
    internal static bool MenuColorHist(MenuItem mi, bool pick)
    {
        var lsh = pick ? LsColorHistP : LsColorHistM;
        var chn = pick ? Stgs.ColorHistNameP : Stgs.ColorHistNameM;
        int cnt = lsh.Count;
        // An empty history disables the menu and clears its items and cache tag.
        mi.IsEnabled = cnt != 0;
        if (cnt == 0) {
            mi.ItemsSource = null; mi.Tag = null; return false;
        }

        // メニュー項目設定済みで 履歴日時と色名称表示に変化がないか
        if (mi.Tag != null) {
            (var dt, bool n) = ((DateTime, bool))mi.Tag;
            // Tag holds the history timestamp and name-display flag from the last build; if both
            // are unchanged, the existing items are reused.
            if (dt == (pick ? LsColorHistPD : LsColorHistMD) && n == chn) return false;
        }

        // One item per history entry, then a separator and three option items.
        var items = new Control[cnt + 4];
        for (int i = 0; i < cnt; i++) {
            // Items are placed in reverse: with 3 entries, lsh[0] goes to the last menu slot (j =
            // 2) and gets the access key for 2.
            var j = cnt - 1 - i;
            var hist = lsh[i];
            var key = Library.Util.sSck(j, true);
            var s = string.Format("{0} (_{1})", ColorHistStr(hist, chn), key);
            // The icon shows the entry's color, with a check mark when it is kept and text
            // contrast chosen by brightness.
            var icon = new TextBlock { Text = hist.Keep ? "✓" : null, Foreground = PerceivedBrightness(hist.Argb) > cdBright ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White,
                Background = new System.Windows.Media.SolidColorBrush(Library.Util.FromArgb(hist.Argb)),
                Height = 16, Width = 22.62, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, -7, 0) };
            // StaysOpenOnClick keeps the menu open so several entries can be handled in a row.
            var mic = new MenuItem { Header = s, Icon = icon, Tag = hist, StaysOpenOnClick = true, ToolTip = "Shift+ 消去、Control+ 保持切替\r\nShift+Control+ 値コピー" };
            mic.Click += MenuColorHistItemClick;
            items[j] = mic;
        }
        items[cnt] = new Separator();
        // Tag records which history this is, so the toggle writes the pick or the other
        // name-display setting.
        var mi0 = new MenuItem { Header = "色名称で表示する (_X)", ToolTip = "RGB 16 進値と切替", StaysOpenOnClick = true, IsCheckable = true, IsChecked = chn, Tag = pick };
        mi0.Click += (object sender, RoutedEventArgs e) => {
            var mic = (MenuItem)sender;
            if (!(bool)mic.Tag!) Stgs.ColorHistNameM = mic.IsChecked;
            else Stgs.ColorHistNameP = mic.IsChecked;
        };
        items[cnt + 1] = mi0;
        // The window bound to is the menu's MainWindow; otherwise MainWinPm or MainWin0 outside
        // ColorList, or ColorList's own main window.
        var win = GetWindow(mi)!; var main = win as MainWindow ?? (win != ColorList ? MainWinPm ?? MainWin0 : ColorList!.MainWin);
        mi0 = new MenuItem { Header = "カーソルを移動する (_Y)", ToolTip = "再採取後マウス・カーソルを移動", StaysOpenOnClick = true, IsCheckable = true,
            IsChecked = Stgs.RePickMouse, Visibility = pick ? Visibility.Visible : Visibility.Collapsed };
        // IsChecked is bound to the main window's RePickMouse property, so the checkbox follows
        // that property.
        Binding binding = new() { Source = main, Path = new PropertyPath(nameof(RePickMouse)) };
        mi0.SetBinding(MenuItem.IsCheckedProperty, binding);
        items[cnt + 2] = mi0;
        // The list to clear travels in Tag to the remove handler.
        mi0 = new MenuItem { Header = "記録を消去する (_Z)", Tag = lsh, ToolTip = "Shift+ 確認なしで全消去" };
        mi0.Click += MenuColorHistRemoveClick;
        items[cnt + 3] = mi0;
        mi.ItemsSource = items;
        // This records the same pair that the check above compares against, so the next call can
        // skip rebuilding.
        mi.Tag = (pick ? LsColorHistPD : LsColorHistMD, chn);   // 採取履歴の日時と色名称表示を同時に記録
        return true;
    }


    // コンテキスト メニュー開く前
    private void BtPickColorCtmOpening(object sender, ContextMenuEventArgs e)
    {
        // The re-pick history menu is refreshed before the context menu opens, so it reflects the
        // current history.
        MenuColorHist(MenuRePick2, true);
    }

} // MainWindow
