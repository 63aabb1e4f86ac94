/*
 * Validates and applies the text typed into an input box, where the field inp selects which
 * setting the box edits. OnInputButtonClick works in three stages. It splits the text and checks
 * the item count for kinds that take several values. It then either restores defaults on empty
 * text, or parses the items into val or straight into Stgs, akd.StgsQrBar, StgsGia or TestData.
 * Finally a switch on inp pushes the stored values out to windows and controls, then closes the
 * box with OK. A validation failure shows a message and returns with the box still open.
 * AttachDialogLocation keeps the box off screen until it renders and saves its position on
 * closing; DesktopAreaCapture captures a desktop rectangle into a window.
 */
using Library;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using static WinImage.WinTest;

namespace WinImage {
    public partial class MainWindow {

        private sealed partial class cq {

            /// <summary>
            /// Handles every button of the input box. A click is ignored unless the sender is a
            /// Button whose Tag holds an MBResult. Any result other than OK closes the box without
            /// changing settings. On OK the method either returns early after a message, leaving
            /// the box open, or reaches the end, where it sets MessageBoxResult to OK and closes.
            /// </summary>
            internal void OnInputButtonClick(MsgBoxB mb, object sndr, RoutedEventArgs ea) {
                if (!(sndr is Button button) || !(button.Tag is MsgBoxB.MBResult result)) return;
                if (result != MsgBoxB.MBResult.OK) {
                    mb.Close();
                    return;
                }

                // Trimmed input. An empty string here selects the default-restore branch below
                // instead of parsing.
                string text = mb.TbMsg.Text.Trim();
                // count.len records how many items were typed. count and values are later passed
                // by ref to AdoptValue for the GiaAnim kind.
                ItemCount count = new ItemCount();
                ItemValues values = new ItemValues();
                string[] items;
                // Only these kinds accept several items separated by Seps2. Every other kind
                // treats the whole text as one item. Empty text splits into a single empty item,
                // so it passes every count check here.
                if (inp == EInput.BgFgImg || inp == EInput.MeasLine || inp == EInput.MeasInteg || inp == EInput.QrBarLoc
                    || inp == EInput.Padding || inp == EInput.GiaBorder || inp == EInput.GiaAnim
                    || inp == EInput.QrBarTrim || inp == EInput.QrBartTrimS) {
                    items = text.Split(Seps2);
                    count.len = items.Length;
                    // MeasLine takes either a color alone or color, thickness and mark size, so
                    // two items are rejected.
                    if (inp == EInput.MeasLine) {
                        if (count.len != 1 && count.len != 3) {
                            MsgBoxB.MBox(mb, "値の数が 1 または 3 以外です。");
                            return;
                        }
                    } else if (inp == EInput.BgFgImg || inp == EInput.GiaBorder || inp == EInput.QrBarLoc) {
                        if (count.len != 1 && count.len != 2 && count.len != 3) {
                            MsgBoxB.MBox(mb, "値の数が 1, 2, 3 以外です。");
                            return;
                        }
                    } else if (inp == EInput.GiaAnim) {
                        // GiaAnim takes up to seven items, one per animation field, in the order
                        // given by the comment further down.
                        if (count.len < 1 || count.len > 7) {
                            MsgBoxB.MBox(mb, "値の数が 1 ～ 7 以外です。");
                            return;
                        }
                    } else if (inp == EInput.Padding) {
                        // Padding accepts 1, 2 or 4 margins, matching the three MARGINS
                        // constructors used when the margins are stored.
                        if (count.len != 1 && count.len != 2 && count.len != 4) {
                            MsgBoxB.MBox(mb, "値の数が 1, 2, 4 以外です。");
                            return;
                        }
                    } else if (inp != EInput.QrBarTrim && count.len != 1 && count.len != 2) {
                        MsgBoxB.MBox(mb, "値の数が 1 または 2 以外です。");
                        return;
                    }
                } else {
                    items = new string[] { text };
                    count.len = 1;
                }

                // Empty input restores the defaults for the current kind. Kinds with no specific
                // default reset val to def, and BackPanelDelay uses defd. QrBarTrim is excluded
                // here so that its empty text reaches the final switch, which replaces it with
                // "A".
                if (text == "") {
                    if (inp == EInput.BgFgImg) {
                        Stgs.Foreground = 0;
                        val = 0xFBFBFB;
                        Stgs.Background = val;
                        Stgs.ImageBack = 0xF0F0F0;
                    } else if (inp == EInput.MeasLine) {
                        val = ciMeasLineColorDefault;
                        Stgs.MeasLineColor = val;
                        Stgs.MeasLineThickness = 2d;
                        Stgs.MeasLineMarkSize = 8d;
                    } else if (inp == EInput.MeasInteg) {
                        val = ciMeasIntegColorDefault;
                        Stgs.MeasIntegColor = val;
                        Stgs.MeasIntegThickness = 2d;
                    } else if (inp == EInput.TestWinEdgeW) {
                        TestData.EdgeWidth = 2d;
                    } else if (inp == EInput.QrBarLoc) {
                        val = ciMeasLineColorDefault;
                        akd.StgsQrBar.LocColor = val;
                        akd.StgsQrBar.LocWidth = 5d;
                        akd.StgsQrBar.Loc = CQrBar.ELoc.Normal;
                    } else if (inp == EInput.Padding) {
                        akd.StgsQrBar.MarginS = "10";
                        akd.StgsQrBar.MarginM = new NativeMethods.MARGINS(10);
                    } else if (inp != EInput.QrBarTrim) {
                        if (inp == EInput.QrBartTrimS) {
                            val = 0x00FFFF;
                            akd.StgsQrBar.TrimRgb = 0x00FFFF;
                            akd.StgsQrBar.TrimOpacity = 0.6;
                        } else if (inp == EInput.GiaBorder) {
                            val = ciMeasLineColorDefault;
                            StgsGia.BdrColor = val;
                            StgsGia.BdrThickness = 16d;
                            StgsGia.BdrAlpha = 0.8;
                        } else if (inp == EInput.GiaAnim) {
                            StgsGia.HerePause = 0.8;
                            StgsGia.HereSpeed = 700d;
                            StgsGia.Far = 500d;
                            StgsGia.Small = 22500d;
                            StgsGia.HereElapse = 1d;
                            // eas and emd are only copied into StgsGia by the final switch, and
                            // only when they differ from the current settings.
                            eas = 'S';
                            emd = EasingMode.EaseInOut;
                        } else if (inp == EInput.BackPanelDelay) {
                            akd.BackPanelDelay = defd;
                        } else {
                            val = def;
                        }
                    }
                } else {
                    // Parsing starts from the first item. Multi-item kinds read their later items
                    // further down, reusing raw and norm for each one.
                    string raw = items[0];
                    string norm = Util.NormalizeString(raw);
                    if (inp == EInput.TestWinEdgeW) {
                        // The width must be a positive number, so "0" or "-1" is rejected.
                        if (!double.TryParse(norm, out double width) || width <= 0d) {
                            MsgBoxB.MBox(mb, "値（" + raw + "）が不正です。");
                            return;
                        }
                        TestData.EdgeWidth = width;
                    } else if (inp == EInput.BgFgImg) {
                        string[] names = { "背景", "前景", "画像背景" };
                        // colors starts from the current settings, and each existing value is
                        // passed to ParseColor by ref, so only the colors actually typed are
                        // overwritten.
                        int[] colors = { Stgs.Background, Stgs.Foreground, Stgs.ImageBack };
                        for (int n = 0; n < items.Length; n++) {
                            raw = items[n].Trim();
                            if (!ParseColor(UpcZenToHan(raw), ref colors[n])) {
                                MsgBoxB.MBox(mb, names[n] + "の色（" + raw + "）が不正です。");
                                return;
                            }
                        }
                        // With one item, the foreground is picked for contrast: black (0) when the
                        // background's perceived brightness exceeds cdBright, otherwise white. The
                        // image background follows the background unless a third item is given.
                        int back = colors[0];
                        Stgs.Background = back;
                        Stgs.Foreground = items.Length > 1 ? colors[1]
                            : Util.PerceivedBrightness(back) > cdBright ? 0 : 0xFFFFFF;
                        Stgs.ImageBack = items.Length == 3 ? colors[2] : back;
                    } else if (inp == 0 || inp == EInput.TestWinEdgeC || inp == EInput.MeasLine || inp == EInput.MeasInteg
                        || inp == EInput.QrBarLoc || inp == EInput.PaddingArgb || inp == EInput.QrBartTrimS || inp == EInput.GiaBorder) {
                        if (!ParseColor(UpcZenToHan(norm).Trim(), ref val, true)) {
                            MsgBoxB.MBox(mb, "色の指定（" + raw + "）が不正です。");
                            return;
                        }
                    } else if (inp == EInput.Padding) {
                        // Each margin must be blank or an integer from 0 to 1000, and a blank item
                        // stores -1. The loop stops at the first bad item, so p < count.len
                        // afterwards signals failure. Input where every margin is zero is also
                        // rejected: "0 0" fails, while "0 5" gives margins 0 and 5.
                        int[] margins = new int[count.len];
                        bool allZero = true;
                        int p = 0;
                        while (p < count.len) {
                            int size;
                            if (norm.Trim() == "") {
                                size = -1;
                            } else if (!int.TryParse(norm, out size) || size < 0 || size > 1000) {
                                break;
                            }
                            if (size != 0) allZero = false;
                            margins[p] = size;
                            if (++p < count.len) {
                                raw = items[p];
                                norm = Util.NormalizeString(raw);
                            }
                        }
                        if (p < count.len | allZero) {
                            MsgBoxB.MBox(mb, "マージンの値（" + text + "）が不正です。");
                            return;
                        }
                        // MarginS keeps the typed text while MarginM receives the parsed numbers.
                        // The count check above allows only 1, 2 or 4 items, so the default case
                        // is not reached.
                        akd.StgsQrBar.MarginS = text;
                        switch (count.len) {
                        case 1:
                            akd.StgsQrBar.MarginM = new NativeMethods.MARGINS(margins[0]);
                            break;
                        case 2:
                            akd.StgsQrBar.MarginM = new NativeMethods.MARGINS(margins[0], margins[1]);
                            break;
                        case 4:
                            akd.StgsQrBar.MarginM = new NativeMethods.MARGINS(margins[0], margins[1], margins[2], margins[3]);
                            break;
                        default:
                            throw new Exception("MenuInputIntClick(): Margin faile");
                        }
                    } else if (inp == EInput.GiaAnim) {
                        // Item positions are 0 pause, 1 speed, 2 easing letter, 3 easing mode, 4
                        // far, 5 small, 6 elapse. They must match the CosGiaAnim labels and the AdoptValue
                        // indices below.
                        values.dva = new double[count.len];
                        // u is the item index and also the error position: a break leaves u on the
                        // bad item, and the message after the loop names that item.
                        int u = 0;
                        while (u < count.len) {
                            // Blank numeric items stay NaN. AdoptValue is expected to skip NaN so the
                            // existing value is kept.
                            double v = double.NaN;
                            // Items 2 and 3 are not numbers. They set eas and emd directly and
                            // leave NaN in dva at their positions.
                            if (u == 2) {
                                string easing = norm.Trim().ToUpper();
                                // Any prefix of the five easing names is accepted and reduced to
                                // its first letter, so "Ela" becomes 'E' and "lin" becomes 'L'.
                                switch (easing) {
                                case "S": case "SI": case "SIN": case "SINE":
                                case "B": case "BA": case "BAC": case "BACK":
                                case "P": case "PO": case "POW": case "POWER":
                                case "E": case "EL": case "ELA": case "ELASTIC":
                                case "L": case "LI": case "LIN": case "LINEAR":
                                    eas = easing[0];
                                    break;
                                default:
                                    MsgBoxB.MBox(mb, CosGiaAnim[u] + "（" + raw + "）が不正です。");
                                    return;
                                }
                            } else if (u == 3) {
                                // "OutIn" is treated as "InOut". The text is then matched
                                // case-insensitively against EasingMode names with "Ease"
                                // prefixed, so "out" gives EaseOut.
                                if (string.Compare(norm, "OutIn", true) == 0) norm = "InOut";
                                if (!Enum.TryParse("Ease" + norm.Trim(), true, out EasingMode mode)) {
                                    MsgBoxB.MBox(mb, CosGiaAnim[u] + "（" + raw + "）が不正です。");
                                    return;
                                }
                                emd = mode;
                            } else if (norm.Trim() != "") {
                                if (!double.TryParse(norm, out v)) break;
                                bool inRange;
                                // Ranges by position: pause 0 to 3600, speed 1 to 1e6, far above 1
                                // and below 32767, small from 2 up to but not including 1e6, and
                                // elapse (position 6) from 1/3600 to 720.
                                switch (u) {
                                case 0:
                                    inRange = v >= 0d && v <= 3600d;
                                    break;
                                case 1:
                                    inRange = v >= 1d && v <= 1e+06;
                                    break;
                                case 4:
                                    inRange = v > 1d && v < 32767d;
                                    break;
                                case 5:
                                    inRange = v >= 2d && v < 1e+06;
                                    break;
                                default:
                                    inRange = v >= 1d / 3600d && v <= 720d;
                                    break;
                                }
                                if (!inRange) break;
                            }
                            values.dva[u] = v;
                            if (++u < count.len) {
                                raw = items[u];
                                norm = Util.NormalizeString(raw);
                            }
                        }
                        if (u < count.len) {
                            MsgBoxB.MBox(mb, CosGiaAnim[u] + "（" + raw + "）が不正です。");
                            return;
                        }
                        // Positions 2 and 3 are skipped here because the easing letter and mode
                        // are already held in eas and emd.
                        AdoptValue(0, ref StgsGia.HerePause, ref count, ref values);
                        AdoptValue(1, ref StgsGia.HereSpeed, ref count, ref values);
                        AdoptValue(4, ref StgsGia.Far, ref count, ref values);
                        AdoptValue(5, ref StgsGia.Small, ref count, ref values);
                        AdoptValue(6, ref StgsGia.HereElapse, ref count, ref values);
                    } else if (inp == EInput.BackPanelDelay) {
                        // The delay must lie between 0 and maxd inclusive. The range message shows
                        // maxd with at most three decimals.
                        if (!double.TryParse(norm, out double delay)) {
                            MsgBoxB.MBox(mb, "背景パネル表示後の待ち時間を読み取れません。");
                            return;
                        }
                        if (delay < 0d || delay > maxd) {
                            msg = string.Format("背景パネル表示後の待ち時間（{0}）が範囲外です。\r\n有効範囲 0 ～ {1:0.###}", raw, maxd);
                            MsgBoxB.MBox(mb, msg);
                            return;
                        }
                        akd.BackPanelDelay = delay;
                    } else if (inp != EInput.QrBarTrim) {
                        // Decimal parsing allows a sign, surrounding spaces and thousands
                        // separators. A lowercase 0x, # or & prefix switches to hexadecimal, which
                        // allows no sign, so "#FF" parses as 255.
                        NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                            | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
                        if (norm.StartsWith("0x")) {
                            styles = NumberStyles.HexNumber;
                            norm = norm.Substring(2);
                        } else if (norm.StartsWith("#") || norm.StartsWith("&")) {
                            styles = NumberStyles.HexNumber;
                            norm = norm.Substring(1);
                        }
                        if (!int.TryParse(norm, styles, null, out val)) {
                            MsgBoxB.MBox(mb, "値（" + raw + "）が不正です。");
                            return;
                        }
                        // Equal min and max disable the range check, so with min 0 and max 0 any
                        // integer is accepted.
                        if (min != max && (val < min || val > max)) {
                            MsgBoxB.MBox(mb, string.Format("値（{0}）が範囲外です。（有効範囲 {1}～{2}）", raw, min, max));
                            return;
                        }
                    }

                    // Post-processing shared by the line-color kinds: the color check, then the
                    // optional second and third items, then storing the color.
                    if (inp == EInput.MeasLine || inp == EInput.MeasInteg || inp == EInput.QrBarLoc
                        || inp == EInput.QrBartTrimS || inp == EInput.GiaBorder) {
                        // 0xFEFEFE is reserved as the transparency key. The user can accept
                        // 0xFEFEFD instead, or cancel, which keeps the box open with nothing
                        // stored.
                        if (val == 0xFEFEFE) {
                            string prefix = Stgs.ColorPrefixStr ?? "#";
                            int substitute = 0xFEFEFD;
                            msg = "線の色を " + prefix + Util.ColorHex(0xFEFEFE, true)
                                + " にすることはできません。（透明のキーとして予約済み）\n\n"
                                + prefix + Util.ColorHex(substitute, true) + " に変更します。";
                            if (MsgBoxB.MBox(mb, msg, MsgBoxB.MBBtns.OKCancel) != MsgBoxB.MBResult.OK) return;
                            val = substitute;
                        }
                        // The second item is the opacity for QrBartTrimS and the thickness for the
                        // other kinds.
                        if (count.len >= 2) {
                            raw = items[1];
                            norm = Util.NormalizeString(raw);
                            // For QrBartTrimS a failed parse leaves thickness at 0, which the
                            // 0.005 lower bound then rejects.
                            bool parsed = double.TryParse(norm, NumberStyles.Float, null, out double thickness);
                            if (inp == EInput.QrBartTrimS) {
                                if (thickness < 0.005 || thickness > 1d) {
                                    MsgBoxB.MBox(mb, "不透明度（" + raw + "）が不正です。");
                                    return;
                                }
                                akd.StgsQrBar.TrimOpacity = thickness;
                            } else {
                                // Thickness is capped by the shorter side of the monitor
                                // rectangle, so a 1920 by 1080 monitor allows up to 1080.
                                Rect moni = MoniInfo.RectMoni;
                                if (!parsed || thickness <= 0d || thickness > Math.Min(moni.Width, moni.Height)) {
                                    MsgBoxB.MBox(mb, "太さ（" + raw + "）が不正です。");
                                    return;
                                }
                            }
                            // The third item is the mark size for MeasLine and the opacity for
                            // GiaBorder. QrBarLoc reads its third item as a shape name further
                            // down.
                            if (count.len == 3 && inp != EInput.QrBarLoc) {
                                raw = items[2];
                                norm = Util.NormalizeString(raw);
                                if (inp == EInput.MeasLine) {
                                    if (!double.TryParse(norm, NumberStyles.Float, null, out double markSize) || markSize <= 0d) {
                                        MsgBoxB.MBox(mb, "マーク幅（" + raw + "）が不正です。");
                                        return;
                                    }
                                    Stgs.MeasLineMarkSize = markSize;
                                } else if (inp == EInput.GiaBorder) {
                                    if (!double.TryParse(norm, NumberStyles.Float, null, out double alpha) || alpha < 0.005 || alpha > 1d) {
                                        MsgBoxB.MBox(mb, "不透明度（" + raw + "）が不正です。");
                                        return;
                                    }
                                    StgsGia.BdrAlpha = alpha;
                                }
                            }
                            // Thickness is written only after the third item has passed its check,
                            // so a rejected third item leaves the thickness unchanged.
                            if (inp == EInput.MeasLine) {
                                Stgs.MeasLineThickness = thickness;
                            } else if (inp == EInput.MeasInteg) {
                                Stgs.MeasIntegThickness = thickness;
                            } else if (inp == EInput.QrBarLoc) {
                                if (count.len > 2) {
                                    raw = items[2].Trim();
                                    // Each shape can be given by full name or by its initial, in
                                    // any case.
                                    switch (Util.NormalizeString(raw).ToUpper()) {
                                    case "NORMAL":
                                    case "N":
                                        akd.StgsQrBar.Loc = CQrBar.ELoc.Normal;
                                        break;
                                    case "RAW":
                                    case "R":
                                        akd.StgsQrBar.Loc = CQrBar.ELoc.Raw;
                                        break;
                                    case "CORNER":
                                    case "C":
                                        akd.StgsQrBar.Loc = CQrBar.ELoc.Corner;
                                        break;
                                    default:
                                        MsgBoxB.MBox(mb, "形式 " + raw + " は定義されていません。\r\nN（Normal:通常）、R（Raw:生）または C（Corner:四隅）のどちらかを指定します。");
                                        return;
                                    }
                                }
                                akd.StgsQrBar.LocWidth = thickness;
                            } else if (inp == EInput.GiaBorder) {
                                StgsGia.BdrThickness = thickness;
                            }
                        }
                        // The color goes in last, after every item of the kind has been accepted.
                        if (inp == EInput.MeasLine) {
                            Stgs.MeasLineColor = val;
                        } else if (inp == EInput.MeasInteg) {
                            Stgs.MeasIntegColor = val;
                        } else if (inp == EInput.QrBarLoc) {
                            akd.StgsQrBar.LocColor = val;
                        } else if (inp == EInput.QrBartTrimS) {
                            akd.StgsQrBar.TrimRgb = val;
                        } else if (inp == EInput.GiaBorder) {
                            StgsGia.BdrColor = val;
                        }
                    }
                }

                // Applies the stored values. Most cases refresh the windows or controls that
                // depend on the setting just changed.
                switch (inp) {
                case EInput.PanelBackColor:
                    // Only the RGB bits are kept. The box is hidden before the back plate brush is
                    // rebuilt.
                    akd.ShadowBackColor = val & 0xFFFFFF;
                    mb.Hide();
                    akd.SetBrBackPlate();
                    break;
                case EInput.BgFgImg:
                    foreach (MainWindow mw in LsMain) {
                        mw.SetForeBack();
                    }
                    // A monitor panel that uses the default background is refreshed. The Measure
                    // flag decides whether the measure monitor or the color monitor is checked.
                    if (Stgs.PickMeasure != 0) {
                        bool isColor = !Stgs.PickMeasure.HasFlag(EPickMeasure.Measure);
                        CMoni moni = isColor ? Stgs.ColorMoni : Stgs.MeasMoni;
                        if (moni.BgColor == EMoniBgColor.Default) {
                            SetMoniValue(isColor);
                        }
                    }
                    // An open MakeColor window is closed and recreated through ShowHideMakeColor.
                    // Its size (the restore bounds when the state is not Normal), its window state
                    // and a non-visible visibility carry over. Both the MakeColor field and the
                    // static This are cleared before it is recreated.
                    if (MakeColor != null) {
                        System.Windows.WindowState state = MakeColor.WindowState;
                        System.Windows.Visibility visibility = MakeColor.Visibility;
                        bool normal = state == System.Windows.WindowState.Normal;
                        Stgs.MakeColor.Width = normal ? MakeColor.Width : MakeColor.RestoreBounds.Width;
                        Stgs.MakeColor.Height = normal ? MakeColor.Height : MakeColor.RestoreBounds.Height;
                        MakeColor.Close();
                        MakeColor = null;
                        global::WinImage.MakeColor.This = null;
                        akd.ShowHideMakeColor(visibility == System.Windows.Visibility.Visible);
                        MakeColor.WindowState = state;
                        if (visibility != System.Windows.Visibility.Visible) {
                            MakeColor.Visibility = visibility;
                        }
                    }
                    break;
                case EInput.ShadowTrimStep:
                    akd.ShadowTrimStep = val;
                    akd.OnPropertyChanged("ShadowTrimStepTip");
                    break;
                case EInput.StatusMax:
                    // Each window's status list is trimmed from the front down to the new maximum,
                    // so 50 entries with val 20 removes the first 30. All status tooltip lines are
                    // then collapsed.
                    Stgs.StatusLog = val;
                    foreach (MainWindow mw in LsMain) {
                        while (mw.LsStatus.Count > val) {
                            mw.LsStatus.RemoveAt(0);
                        }
                        foreach (TextBlock tb in mw.SpStatusTt.Children) {
                            tb.Visibility = System.Windows.Visibility.Collapsed;
                        }
                    }
                    break;
                case EInput.DbgMax:
                    Stgs.DbgLog = val;
                    break;
                case EInput.WindowDelay:
                    Stgs.WindowDelay = val;
                    OnPropertyChangedAllMw("WindowDelayTip");
                    break;
                case EInput.MeasLine:
                    SetMeasLine();
                    break;
                case EInput.MeasInteg:
                    // OR with ~0xFFFFFF forces alpha to 0xFF. Lines in PcDirect take the thickness
                    // as is, while each window's lines are divided by the image scale: thickness 2
                    // at scale 4 gives 0.5, and scale 0 falls back to the raw thickness.
                    var brush = new SolidColorBrush(Util.FromArgb(Stgs.MeasIntegColor | ~0xFFFFFF));
                    foreach (Polyline line in PcDirect.LsIntegLine) {
                        line.Stroke = brush;
                        line.StrokeThickness = Stgs.MeasIntegThickness;
                    }
                    double scale = akd.SctWinImg.ScaleX;
                    double scaledThickness = scale == 0d ? Stgs.MeasIntegThickness : Stgs.MeasIntegThickness / scale;
                    foreach (MainWindow mw in LsMain) {
                        foreach (Polyline line in mw.LsIntegLine) {
                            line.Stroke = brush;
                            line.StrokeThickness = scaledThickness;
                        }
                    }
                    break;
                case EInput.BackPanelDelay:
                    akd.OnPropertyChanged("BackPanelDelayTip");
                    akd.OnPropertyChanged("TipShadow");
                    break;
                case EInput.ShowAdjustMax:
                    // A new limit clamps ShowAdjustV into -val..val, so -9 with val 5 becomes -5.
                    // The Adjust array is resized to val entries, keeping existing entries and
                    // padding with default EAdjust, and then akd.Restart runs.
                    if (val != Stgs.MakeColor.ShowAdjustMax) {
                        Stgs.MakeColor.ShowAdjustMax = val;
                        ref int adjustV = ref Stgs.MakeColor.ShowAdjustV;
                        if (Math.Abs(adjustV) > val) {
                            adjustV = adjustV < 0 ? -val : val;
                        }
                        var adjusts = new List<EAdjust>();
                        EAdjust[] oldAdjusts = Stgs.MakeColor.Adjust;
                        for (int n = 0; n < val; n++) {
                            adjusts.Add(n < oldAdjusts.Length ? oldAdjusts[n] : default(EAdjust));
                        }
                        Stgs.MakeColor.Adjust = adjusts.ToArray();
                        akd.Restart(out string _);
                    }
                    break;
                case EInput.GridCols:
                    CMakeColor makeColor = Stgs.MakeColor;
                    // Rows are derived for a 100-color grid, so val 8 gives 12 rows. Colors keeps
                    // the old row count when it fits: 40 colors at 10 columns (4 rows) with val 8
                    // gives min(12, 4) * 8 = 32. MadeIndex resets to 0 when it lies beyond the new
                    // grid but below 100.
                    if (val != Stgs.MakeColor.GridCols) {
                        int rows = makeColor.Colors / makeColor.GridCols;
                        makeColor.GridCols = val;
                        makeColor.GridRows = 100 / val;
                        makeColor.Colors = Math.Min(100 / val, rows) * val;
                        ref int madeIndex = ref makeColor.MadeIndex;
                        if (madeIndex > makeColor.GridCols * makeColor.GridRows && madeIndex < 100) {
                            madeIndex = 0;
                        }
                        akd.Restart(out string _);
                    }
                    break;
                case EInput.TestWinEdgeC:
                    // A value with no alpha bits gets full alpha, so 0x00FF00 becomes 0xFF00FF00.
                    // A value that already has alpha bits is stored unchanged.
                    if ((val & ~0xFFFFFF) == 0) {
                        val |= ~0xFFFFFF;
                    }
                    TestData.EdgeArgb = val;
                    break;
                case EInput.RepeatMax:
                    Stgs.RepeatMax = val;
                    akd.OnPropertyChanged("CcUpdateTip");
                    break;
                case EInput.RepeatFree:
                    Stgs.RepeatFree = val;
                    akd.OnPropertyChanged("CcUpdateTip");
                    break;
                case EInput.QrBarLoc:
                    akd.SetQrBarLocControl(null);
                    akd.QrBarShowLoc = true;
                    break;
                case EInput.Padding:
                    NativeMethods.MARGINS margin = akd.StgsQrBar.MarginM;
                    akd.QrBarApplyMargin(margin.cxLeftWidth, margin.cyTopHeight, margin.cxRightWidth, margin.cyBottomHeight);
                    akd.WriteStatusMarginIf(margin, false);
                    break;
                case EInput.PaddingArgb:
                    akd.StgsQrBar.MarginRgb = val;
                    akd.SetQrBarMargin(true);
                    break;
                case EInput.QrBarTrim:
                    // Empty trim text is replaced by "A" in both text and items before
                    // QrBarTrimInput checks the items. A false result keeps the box open without
                    // storing TrimStr.
                    if (text.Trim() == "") {
                        text = "A";
                        items[0] = text;
                    }
                    if (!akd.QrBarTrimInput(mb, items, out bool silent)) {
                        return;
                    }
                    akd.StgsQrBar.TrimStr = text;
                    if (!silent) {
                        akd.WriteStatus("トリミング " + text, false, true);
                    }
                    break;
                case EInput.QrBartTrimS:
                    akd.SetQrBarTrim(true);
                    break;
                case EInput.GiaBorder:
                    GetImageArea.This?.SetBorder();
                    break;
                case EInput.GiaAnim:
                    GetImageArea.This.SetMenuAnim(true);
                    // An eas of 0 and an emd of -1 count as no choice. SetAniEasing runs only when
                    // the letter or the mode actually changed.
                    bool easingChanged = eas != 0 && eas != StgsGia.Easing;
                    if (easingChanged) {
                        StgsGia.Easing = eas;
                    }
                    bool modeChanged = emd != (EasingMode)(-1) && emd != StgsGia.Mode;
                    if (modeChanged) {
                        StgsGia.Mode = emd;
                    }
                    if (easingChanged | modeChanged) {
                        GetImageArea.This.SetAniEasing();
                    }
                    break;
                }
                mb.MessageBoxResult = MsgBoxB.MBResult.OK;
                mb.Close();
            }

            /// <summary>
            /// Starts the box at cdOutScreen and moves it with SetDialogLoc, using the owner and
            /// the last saved loc, once the content has rendered. On closing, the final position is
            /// stored both per input kind in LocInputs and as the common LocCom.
            /// </summary>
            internal void AttachDialogLocation(MsgBoxB mb) {
                mb.Top = cdOutScreen;
                mb.ContentRendered += (s1, e1) => SetDialogLoc(mb, mb.Data.Owner, loc);
                mb.Closing += (s1, e1) => {
                    loc = new Point(mb.Left, mb.Top);
                    Stgs.LocInputs[(int)inp] = loc;
                    Stgs.LocCom = loc;
                };
            }
        }

        /// <summary>
        /// Holds the arguments for one desktop-area capture. Run reads show, window, area and hide,
        /// so all four are set before it is called.
        /// </summary>
        private sealed class DesktopAreaCapture {
            public bool show;
            public MainWindow window;
            public NativeMethods.RECT area;
            public bool hide;

            internal void Run() {
                if (TgtAreaHide) {
                    // && binds tighter than ||, so the test is (!show && DelayIndex == 0) ||
                    // DelayIndex != 0. It fails only when show is true and DelayIndex is 0. When
                    // it holds, HideAll runs and the WindowDelay wait is blocked on before
                    // capturing.
                    if (!show && window.DelayIndex == 0 || window.DelayIndex != 0) {
                        HideAll(true, Stgs.MakeColor.TsStgs.HideCapture, false);
                        Util.Delay((double)Stgs.WindowDelay).Wait();
                    }
                }
                // The window is reset and pointed at the desktop handle before the capture of
                // area.
                window.ResetImage(EResetImage.Default);
                window.TgtHWnd = Util.HDesktop.hWnd;
                window.GetWinImageAndShowBody(out string _, area);
                // The newest history entry receives the hide flag and is stored as
                // StgsGia.HistLast.
                CHistory last = History[History.Count - 1];
                last.Hide = hide;
                StgsGia.HistLast = last;
                // HideAll is called again with false only when TgtAreaHide is set, mirroring the
                // check made before the capture.
                if (TgtAreaHide) {
                    HideAll(false, true, false);
                }
            }
        }

        private sealed partial class dd {
            public string def;
            public MainWindow akm;
            public string prop;
        }
    }
}
