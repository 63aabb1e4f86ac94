/*
 * Handles on-image length measurement, running sums of measured segments (integration and trace),
 * a scale dialog that derives unit coefficients from the last segment, and picture-in-picture
 * (PIP) windows. MeasureProc is the hub for each mouse move or click: it reads modifier keys,
 * updates the shared Stgs fields (last segment, origin, sums, counters), draws lines and
 * polylines, and formats text through MeasureString. Almost all state sits in the static Stgs and
 * is shared by every MainWindow in LsMain, so each state change raises property-changed events on
 * every window to refresh menus and tooltips. PIP items live in Stgs.Pip.List. Each item owns one
 * Pip window, and UpdatePip either saves items or deletes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Polyline = System.Windows.Shapes.Polyline;

namespace WinImage {
  using System.Windows;
  using System.Windows.Input;
  using static Library.Util;
  using static Library.MsgBoxB;
  using X = MainWindow;

  public partial class MainWindow: Window, System.ComponentModel.INotifyPropertyChanged, ICommand {
    #region 関数 ----------
    /// <summary>
    /// Builds tab-separated text: a title, a header, one row of coefficients and counts, then a
    /// line/point table with 1-based indexes and DPI-scaled coordinates. Each null entry becomes an
    /// empty line when the list is joined.
    /// </summary>
    static string MeasIntegData() {
      int n = LsMeasInteg.Count;
      List<string> ls = new List<string>();
      ls.Add($"{CMy.Name} 積算データ（X, Y は画素位置。単位への換算は Ax*X+Bx, Ay*Y+By）");
      ls.Add(null);
      ls.Add("Ax\tBx\tAy\tBy\t単位\t係数有効点数\t線数\t点数\t点更新日時\tDPIスケール");
      int np = MeasIntegPoints();
      // An unset date (DateTime.MinValue) leaves the date column empty instead of printing year 1.
      string st = Stgs.MeasIntegDate == DateTime.MinValue ? null : string.Format("{0:yyyy/MM/dd HH:mm:ss}", Stgs.MeasIntegDate);
      ls.Add(
        $"{Stgs.MeasCoefXA}\t{Stgs.MeasCoefXB}\t{Stgs.MeasCoefYA}\t{Stgs.MeasCoefYB}\t" +
        $"{Stgs.MeasCoefUnit(false, false)}\t{Stgs.MeasIntegBackable}\t{n}\t{np}\t{st}\t" +
        $"{DpiScaleV}"
      );
      // The point table is written only when MeasIntegPoints reports at least one point. With zero
      // points the text ends after the coefficient row.
      if(np > 0) {
        ls.Add(null);
        ls.Add("線\t点\tX\tY");
        for(int i = 0; i < n; i++) {
          List<CMeasInteg> lsSub = LsMeasInteg[i];
          for(int j = 0; j < lsSub.Count; j++) {
            CMeasInteg p = lsSub[j];
            ls.Add($"{i + 1}\t{j + 1}\t{DpiScl(p.X):0.#}\t{DpiScl(p.Y):0.#}");
          }
        }
      }
      ls.Add(null);
      // The trailing null entry makes the joined text end with a CRLF.
      return string.Join("\r\n", ls);
    }
    /// <summary>
    /// The early return makes repeated pause or resume calls do nothing, so the notifications and
    /// the status message are not repeated.
    /// </summary>
    void PauseMeasInteg(bool pause) {
      if(Stgs.MeasInteg == !pause) return;              // 既に同じ状態の場合
      Stgs.MeasInteg = !pause;
      if(pause) MeasTrace = false;                      // 中断（積算スキップ）に使われる。
      // On resume, any origin is cleared and the pen is moved to the last integrated point, so the
      // next click measures from where integration stopped.
      if(!pause) {                                      // 積算再開に使われる。直前線の終了点を取る。
        if(Stgs.MeasOrigin) ClearMeasOrg();             // 起点の中断
        var pt = MeasIntegLast();
        // Math.Round uses banker's rounding by default: 12.5 becomes 12 and 13.5 becomes 14.
        int ix2 = (int)Math.Round(pt.X), iy2 = (int)Math.Round(pt.Y);
        // Both calls draw a zero-length line at the resume point with the mark at the X2y2 end.
        // The first call targets PcDirect's line and ellipse.
        SetLine(PcDirect.LnWin, PcDirect.ElWin, ix2, iy2, ix2, iy2, EMeasMarkPos.X2y2);  // 再開したため表示する。
        SetLine(ix2, iy2, ix2, iy2, EMeasMarkPos.X2y2);
        // MeasureProc reads MeasLastX2/Y2 as the next start point, which is how the resume point
        // takes effect.
        Stgs.MeasLastX2 = ix2; Stgs.MeasLastY2 = iy2;
      }
      // Pause state is shared through Stgs, so every open window must refresh its menu items and
      // button tooltip.
      foreach(MainWindow mw in LsMain) {                // 再開可能状態の変化がメニューと右上ボタンのツールチップに反映される。
        mw.OnPropertyChanged("MenuMeasurePause");
        mw.OnPropertyChanged("MenuMeasureResume");
        mw.OnPropertyChanged("MenuIntegResumeEnable");
        mw.OnPropertyChanged("BtMeasureTip");
      }
      string sts = "積算 " + (Stgs.MeasInteg ? "再開" : "中断") + " " + IntegSumText() + "、" + Stgs.MeasCoefUnit(true, true) +
        "、" + MeasIntegInfoS();
      WriteStatus(sts, false, true);
    }
    /// <summary>
    /// Clears every piece of integration state: sums, the backable count, the stored integration
    /// text, trace mode, the point lists, and the polyline points in PcDirect and in every window.
    /// When sts is true, each window also writes a status line.
    /// </summary>
    internal static void ResetMeasInteg(bool sts) {
      Stgs.MeasInteg = false;
      Stgs.MeasIntegSumUser = Stgs.MeasIntegSumPix = 0;
      Stgs.MeasIntegBackable = 0;
      // The timestamp is set even though the data is now empty, so the reset time is recorded.
      Stgs.MeasIntegDate = DateTime.Now;                // 積算「クリア」「リセット」両方の時刻チェックが終了されることに使う。
      Stgs.MeasLastInteg = null;                        // 積算の倍数取得についてのリセット。
      MeasTrace = false;
      LsMeasInteg.Clear();
      // Only the points are cleared. The Polyline objects stay in their lists for reuse.
      void ClearPolyLine(List<Polyline> lsp) {
        foreach(Polyline pl in lsp) {
          pl.Points.Clear();
        }
      }
      // The value -1 marks that no integration line is current.
      IntegLineIndex = -1;
      double x2 = Stgs.MeasLastX2, y2 = Stgs.MeasLastY2;
      // Collapses the visible line to a zero-length line at the last end point, with no mark.
      SetLine(x2, y2, x2, y2, EMeasMarkPos.None);       // Point を参照しないように。
      ClearPolyLine(PcDirect.LsIntegLine);
      foreach(MainWindow mw in LsMain) {
        ClearPolyLine(mw.LsIntegLine);
      }
      foreach(MainWindow mw in LsMain) {                // 積算再開ボタンのメニュー項目が反映される。
        mw.OnPropertyChanged("MenuIntegResumeEnable");
        mw.OnPropertyChanged("MenuMeasurePause");       // 積算中断なので、ツールチップ用も。何もメッセージを表示していなくても更新しよう。
        mw.OnPropertyChanged("MenuMeasureResume");
        mw.OnPropertyChanged("BtMeasureTip");
        if(sts) mw.WriteStatus("積算リセット", false, true);
      }
    }
    /// <summary>
    /// Takes the last measured segment and asks for its real length and unit, then replaces the
    /// coefficients with a uniform scale and zero offsets.
    /// </summary>
    void MenuReadScale(object sender, RoutedEventArgs e) {
      string V(double v) => v.ToString("0.#");
      // For example, X1=10, X2=40, Y1=20, Y2=60 gives dxp=30, dyp=40 and pixDist=50.
      int dxp = Stgs.MeasLastX2 - Stgs.MeasLastX1, dyp = Stgs.MeasLastY2 - Stgs.MeasLastY1;
      double userDx = dxp * Stgs.MeasCoefXA, userDy = dyp * Stgs.MeasCoefYA;
      double pixDist = Math.Sqrt(dxp * dxp + dyp * dyp), userDist = Math.Sqrt(userDx * userDx + userDy * userDy);
      string msg = "最後に行った測長結果を縮尺として換算係数を設定します。" + "\n\n" + 
        "測長結果は次の通りでした。\n" +
        "位置 " + V(Stgs.MeasLastX2 * Stgs.MeasCoefXA + Stgs.MeasCoefXB) + "," + V(Stgs.MeasLastY2 * Stgs.MeasCoefYA + Stgs.MeasCoefYB) +
        "、長さ " + V(userDist) + "、ΔX " + V(userDx) + "、ΔY " + V(userDy) + "\n" +
        $"画素単位: 位置 {Stgs.MeasLastX2},{Stgs.MeasLastY2}、長さ {pixDist:0.#}、ΔX {dxp}、ΔY {dyp}" + "\n\n" +
        "入力書式は「長さ、単位、XY」です。XY は縮尺が横向きの場合は X、縦向きは Y、他の場合は XY または空白にします。" + 
        "例えば「10, km, X」は、横向きの縮尺 10 km の指定です。単位を除いて半全角、大小文字の区別はありません。";
      // Runs when a dialog button is clicked. Any validation failure shows a message and returns
      // without closing, so the user can correct the text.
      MBDlgOnBtClick onBtClick = (mb, sndr, ea) => {
        Button btn = sndr as Button; if(!(btn?.Tag is MBResult s)) return;
        if(s != MBResult.OK) { mb.Close(); return; }
        // Accepts ASCII, fullwidth, ideographic and halfwidth ideographic commas as separators.
        string[] a = mb.TbMsg.Text.Trim().Split(',', '、', '，', '､');     // 全角の ，, ､ ｡ はフォントで判別できない。
        int an = a.Length;
        // "10, km" gives 2 parts. "10, km, X" gives 3 parts. "10" alone is rejected. "10," gives
        // an empty unit, which selects pixel coefficients further on.
        if(an != 2 && an != 3) { MBox(mb, "値の数が 2, 3 以外です。"); return; }
        string sLen = a[0].Trim();
        if(!double.TryParse(NormalizeString(sLen), NumberStyles.Float, null, out double dLen) ||
          dLen <= 0 || double.IsInfinity(dLen) || double.IsNaN(dLen)) { MBox(mb, $"長さ（{sLen}）が不正です。"); return; }
        string sUnit = a[1].Trim();
        string sXY = an > 2 ? a[2].Trim() : null, nXY = an > 2 ? NormalizeString(a[2]).Trim().ToLower() : null;
        // The axis code is 1 for X, 2 for Y, and 3 for both. Both is chosen by a missing, empty,
        // "xy" or "yx" value after normalization and lower-casing.
        int iXY = nXY == "x" ? 1 : nXY == "y" ? 2 : nXY == null || nXY == "" || nXY == "xy" || nXY == "yx" ? 3 : -1;
        if(iXY == -1) { MBox(mb, $"XY（{sXY}）が不正です。"); return; }
        // The pixel span used for the scale depends on the axis: the |ΔX|, the |ΔY| or the
        // diagonal.
        double dEn = iXY == 2 ? Math.Abs(dyp) : iXY == 1 ? Math.Abs(dxp) : pixDist;
        if(dEn == 0) { string m = "指定された長さ（画素間隔）が 0 です。入力を確認するか、測長のし直しが必要です。"; MBox(mb, m); return; }
        // A span shorter than cdDragMin needs confirmation. Cancel keeps the dialog open.
        if(dEn < cdDragMin) {
          string m = $"指定された長さ（画素間隔）が {dEn:0.#} と短く、精度が充分でない恐れがあります。" + "継続しますか。";
          if(MBox(mb, m, MBBtns.OKCancel) != MBResult.OK) return;
        }
        double oAx = Stgs.MeasCoefXA, oBx = Stgs.MeasCoefXB, oAy = Stgs.MeasCoefYA, oBy = Stgs.MeasCoefYB;
        // Example: "10, km, X" with dxp=-200 gives dEn=200 and Ax=Ay=0.05. Both axes get the same
        // factor, and both offsets become 0.
        Stgs.MeasCoefXA = dLen / dEn; Stgs.MeasCoefYA = Stgs.MeasCoefXA; Stgs.MeasUserUnit = sUnit; Stgs.MeasCoefXB = Stgs.MeasCoefYB = 0;
        Stgs.MeasCoef = sUnit == "" ? EMeasCoef.Pixel : EMeasCoef.User;
        // When any coefficient changes, MeasIntegBackable is set to 0.
        if(Stgs.MeasCoefXA != oAx || Stgs.MeasCoefXB != oBx || Stgs.MeasCoefYA != oAy || Stgs.MeasCoefYB != oBy) Stgs.MeasIntegBackable = 0;
        // Setting the result before Close keeps Close from overriding it.
        mb.MessageBoxResult = MBResult.OK;    // Close で自動設定されることを抑止する。
        mb.Close();
      };
      // In pixel mode the unit default is null, so the text box shows only the length, e.g. "50,
      // ".
      string def = (Stgs.MeasCoef == EMeasCoef.Pixel ? null : Stgs.MeasCoefUnit(false, false));
      string sXYDef = null;
      // An axis is suggested only when one delta is more than 20 times the other. For dxp=300,
      // dyp=10: 300 > 200, so the default is "|userDx|, unit, X".
      if(Math.Abs(dxp) > Math.Abs(dyp * 20)) { userDist = Math.Abs(userDx); sXYDef = ", X"; }
      else if(Math.Abs(dyp) > Math.Abs(dxp * 20)) { userDist = Math.Abs(userDy); sXYDef = ", Y"; }
      MBox(new MBData() { Owner = this, Msg = msg, TBox = V(userDist) + ", " + def + sXYDef, Btns = MBBtns.OKCancel, MsgImg = MBImage.None, OnBtClick = onBtClick });
    }
    // 測長のクリック確定・マウスの移動・ドラッグによる矩形の移動中に呼ばれる。
    internal void MeasureProc(object sender, MouseEventArgs e, int x2, int y2, bool log) {
      // log is true only for a committing click. It advances MeasCount, and reaching 1 enables the
      // reset menu in every window.
      if(log) {
        Stgs.MeasCount++;
        if(Stgs.MeasCount == 1) {                       // 初回測長の後に、表示メニューの測長値クリアが操作可能になる。
          foreach(MainWindow mw in LsMain) mw.OnPropertyChanged("MenuMeasResetEnable");
        }
      }
      // By default a segment starts at the previous end point. The branches below may replace this
      // start with the click itself (Shift) or with a set origin.
      int ix1 = Stgs.MeasLastX2, iy1 = Stgs.MeasLastY2;
      bool bSt = false, bIntegSt = false, bTraceSt = false, bTrace = false;
      // Modifiers count only on clicks. Shift sets an origin and Ctrl toggles integration. Alt
      // starts a trace only when none is running. A plain click during a trace ends it (bTrace).
      if(log) {
        var mod = Keyboard.Modifiers;
        bSt = mod.HasFlag(ModifierKeys.Shift);        // 起点をセットする。
        bIntegSt = mod.HasFlag(ModifierKeys.Control); // 積算を開始/中断する。
        if(!bSt && !bIntegSt) {
          bTraceSt = !MeasTrace && mod.HasFlag(ModifierKeys.Alt);   // 積算トレースを開始
          bTrace = MeasTrace;
        }
      }
      // bT is true on every call during a trace except the ending click, so mouse moves also add
      // segments while tracing.
      bool bT = MeasTrace && !bTrace;
      // コールドスタートで、マウスが動いていないのに移動が発生すると、動いていないと扱うことに注意。しかし悪影響なし。
      bool bIntegadd = !bSt && !bTrace && (log && Stgs.MeasInteg || bT) && !(Stgs.MeasInteg && bTraceSt);
      // この下で新規の起点（始点）を原点として採用するのか記録しておく。その処理に使われる前の起点。
      if(bIntegadd) {
        // A Ctrl click is excluded, so toggling adds no segment. Example: dx=3, dy=4, Ax=Ay=2 adds
        // 5 to the pixel sum and 10 to the user sum.
        if((log && Stgs.MeasInteg && !bSt && !bIntegSt || bT)) {
          int dx = x2 - ix1, dy = y2 - iy1;
          double dhx = dx * Stgs.MeasCoefXA, dhy = dy * Stgs.MeasCoefYA;
          Stgs.MeasIntegSumPix += Math.Sqrt(dx * dx + dy * dy);
          Stgs.MeasIntegSumUser += Math.Sqrt(dhx * dhx + dhy * dhy);
        }
      } else if(bSt) { ix1 = x2; iy1 = y2; }            // 直前始点を新規の起点または相対移動することに設定する。
      else if(Stgs.MeasOrigin) { ix1 = Stgs.MeasOrgX; iy1 = Stgs.MeasOrgY; }                // 起点設定済みなら起点とする。
      // 線の更新（始点・終点・マーク）
      bool bIFirst = Stgs.MeasCount == 0 || (Stgs.MeasCount == 1 && log);     // 起点が始点。表示メニュー左上のマークの座標を指していることに注意。
      // The trace-ending click draws nothing new. The mark is None before any count, X2y2 for a
      // click without origin or with Shift, and X1y1 otherwise.
      if(!bTrace) {
        EMeasMarkPos be = Stgs.MeasCount == 0 ? EMeasMarkPos.None : log && (!Stgs.MeasOrigin || bSt) ? EMeasMarkPos.X2y2 : EMeasMarkPos.X1y1;
        // On the very first measurement the line starts and ends at the cursor, giving a
        // zero-length line.
        int xs = bIFirst ? x2 : ix1, ys = bIFirst ? y2 : iy1, xe = x2, ye = y2;
        SetLine(xs, ys, xe, ye, be);
        // When the count is exactly 1, the line is revealed in windows that have an image.
        if(Stgs.MeasCount == 1) {
          foreach(MainWindow mw in LsMain) {
            if(mw.WinImg.Source != null) {
              mw.LnWin.Visibility = Visibility.Visible;
            }
          }
        }
        // Recording the segment on clicks and trace moves chains the segments, because the next
        // call starts at MeasLastX2/Y2.
        if(log || bT) {                               // 積算により「直線を引くこと」と「入力履歴への登録」を分けたことに伴い、記録を変える。
          Stgs.MeasLastX1 = ix1;
          Stgs.MeasLastY1 = iy1;
          Stgs.MeasLastX2 = xe;
          Stgs.MeasLastY2 = ye;
          Stgs.OnPropertyChanged("MenuReadScaleEnabled");
        }
      }
      // 積算と積算トレースの直線作成・点追加
      if(!bTrace && !bSt && ((Stgs.MeasInteg && log || bT) || bIntegSt || bTraceSt)) {          // 積算開始・終了も、引くことに伴い、直線の要る条件に変える。
        // A Ctrl click or a trace start opens a new polyline. Other qualifying calls append the
        // point to the current polyline.
        if(bIntegSt || (!MeasTrace && bTraceSt)) NewIntegLine();
        AddPolylinePoint(new Point() { X = x2, Y = y2 });
      }
      // トポメッセージと（ファイル単位操作・可視画像座標のメッセージ表示処理で使う）タブ区結合用の数値群を作る
      string tipMsg = null;
      List<string> lsMsg = null;
      // The tooltip text is built only when the monitor setting asks for any items.
      if(Stgs.MeasMoni.Value != EMeasure.None) {
        lsMsg = MeasureString(Stgs.MeasMoni.Value, x2, y2, ix1, iy1, log, bSt, bIntegSt, bTraceSt, bTrace, ", ");
        tipMsg = string.Join("\r\n", lsMsg);
      }
      // PcDirect shows the pick with raw coordinates. Other senders go through the mouse event.
      if(sender == PcDirect) PcDirect.PixelPickShowMove(x2, y2, tipMsg);
      else PixelPickShowMove(e, tipMsg);
      // ステータスバーと起点設定
      if(log || Stgs.MeasShowCurrent || bSt || bIntegSt || bTraceSt || bTrace) {
        // The status line uses Stgs.Measure, so the list is rebuilt when that set differs from the
        // monitor set or when no list was built.
        if(Stgs.Measure != Stgs.MeasMoni.Value || lsMsg == null) lsMsg = MeasureString(Stgs.Measure, x2, y2, ix1, iy1, log, bSt, bIntegSt, bTraceSt, bTrace, ", ");
        // A Shift click pauses any running integration or trace and then stores the origin.
        // MeasureString was already called above, so its text still reflects the state before the
        // origin was stored.
        if(bSt) {                          // 起点設定（状態反転型）の設定
          if(log && (Stgs.MeasInteg || MeasTrace)) PauseMeasInteg(true);    // 起点設定時に起動・積算を中断する。
          Stgs.MeasOrgX = x2; Stgs.MeasOrgY = y2; Stgs.MeasOrigin = true;
        }
        if(lsMsg.Count > 0) {
          bool bLog = log;
          // On the first click, the status history records the line only when Location is
          // selected.
          if(bLog && Stgs.MeasCount <= 1) bLog = Stgs.Measure.HasFlag(EMeasure.Location);   // ステータスバー履歴には初回は位置のみられればよい。
          string ret = WriteStatus(string.Join("、", lsMsg), false, bLog);
          // Logged text goes to MeasLast. Text from moves goes to MeasLastNotLog.
          if(bLog) Stgs.MeasLast = ret; else MeasLastNotLog = ret;
        }
      }
      // 積算・積算トレースの中断設定状態反転処理
      if(bIntegSt || bTraceSt || bTrace) {
        // A Ctrl click always leaves integration on. Because it starts a new polyline without
        // adding a segment, the gap is skipped. Ending a trace leaves integration off unless Ctrl
        // is also held.
        if(Stgs.MeasOrigin) ClearMeasOrg();
        if(bTraceSt) MeasTrace = true;
        if(bTrace) MeasTrace = false;
        Stgs.MeasInteg = bIntegSt || MeasTrace;
        foreach(MainWindow mw in LsMain) {
          mw.OnPropertyChanged("MenuMeasurePause"); mw.OnPropertyChanged("MenuMeasureResume"); mw.OnPropertyChanged("MenuIntegResumeEnable");
        }
      }
      // Raised on this window only. Pause and reset raise it on every window.
      if(Stgs.MeasInteg || bSt || bIntegSt || bTraceSt) OnPropertyChanged("BtMeasureTip");
      // １回操作で終了
      if(!Stgs.MeasContinue && Stgs.MeasCount == 2 && !Stgs.MeasInteg && !Stgs.MeasOrigin) SetPickMeasureOff();
    }
    internal static string MeasTraceText(bool setTrace) => "積算トレース" + (setTrace ? "開始" : "終了");
    /// <summary>
    /// For example, 0.05 prints as "0.05" and 12.34 prints as "12.3". A negative value that rounds
    /// to zero would print as "-0", so it is returned as "0".
    /// </summary>
    internal static string VInteg(double v) {        // 0.1 未満は小数 3 桁まで表示する。
      double av = Math.Abs(v);
      string s = v.ToString(av > 0 && av < 0.1 ? "0.###" : "0.#");
      return s == "-0" ? "0" : s;
    }
    /// <summary>
    /// With the Pixel flag, the pixel sum is shown (DPI-unscaled if ShowDpiScaled). If Measure is
    /// exactly Pixel, only that sum is returned. Otherwise the user sum is shown, with the pixel
    /// sum in parentheses when Pixel is set and MeasCoef10 is false, e.g. "12.5 (250)".
    /// </summary>
    internal static string IntegSumText() {
      bool p = Stgs.Measure.HasFlag(EMeasure.Pixel);
      string sP = p ? VInteg(Stgs.ShowDpiScaled ? DpiUnS(Stgs.MeasIntegSumPix) : Stgs.MeasIntegSumPix) + "" : null;
      if(Stgs.Measure == EMeasure.Pixel) return sP;
      string sU = VInteg(Stgs.MeasIntegSumUser) + "";
      return !p || Stgs.MeasCoef10() ? sU : sU + " (" + sP + ")";
    }
    // setTrace, unsetTrace は（測長の）積算中に積算トレースの開始ならば積算開始を、積算トレースの終了ならば積算中断を、
    // setInteg は（測長の）積算開始中断操作を伝える。
    #endregion
    #region ローカル関数
    static List<string> MeasureString(EMeasure me, int x1, int y1, int x0, int y0, bool log, bool setOrg, bool setInteg, bool setTrace, bool unsetTrace, string sep) {
      // Builds the labelled parts in a fixed order: trace text, integration toggle, sum, origin,
      // position, length, delta, unit, integration info, origin-set note. (x1, y1) is the current
      // point and (x0, y0) is the start point.
      List<string> ret = new List<string>();
      // When MeasCoef10 is true, only pixel values are printed and user conversion is skipped.
      bool p = Stgs.MeasCoef == EMeasCoef.Pixel || me.HasFlag(EMeasure.Pixel), u10 = Stgs.MeasCoef10();
      int dx = x1 - x0, dy = y1 - y0;
      // 単位計算は括弧内の計算より遅いので、積算数値はあらかじめ単位計算されていることで計算しないで放置している。
      bool scl = Stgs.ShowDpiScaled;
      bool ig = Stgs.MeasInteg || setTrace;         // 積算トレース時は積算開始を行うので、その表示もする。
      int cn = Stgs.MeasCount;
      if(setTrace || unsetTrace) ret.Add(MeasTraceText(setTrace));
      if(setInteg) ret.Add(Stgs.MeasInteg ? "積算スキップ" : "積算開始");
      if(ig || log) {
        string st = IntegSumText();
        if(Stgs.MeasInteg || setTrace) {
          ret.Add("積算 " + st);
        }
        // The sum text is stored for each logged click even when it is not shown.
        if(log) Stgs.MeasLastInteg = st;
      }
      if(Stgs.MeasOrigin) {
        string sP = p ? $"{(scl ? DpiUnSInt(x0) : x0)}" + sep + (scl ? DpiUnSInt(y0) : y0) : null;
        // User coordinates are A*pixel+B for each axis. For example, x0=100, Ax=0.5, Bx=2 gives
        // 52.
        double ox = u10 ? 0 : x0 * Stgs.MeasCoefXA + Stgs.MeasCoefXB, oy = u10 ? 0 : y0 * Stgs.MeasCoefYA + Stgs.MeasCoefYB;
        ret.Add("起点 " + (u10 ? sP : VInteg(ox) + sep + VInteg(oy) + (p ? " (" + sP + ")" : null)));
      }
      // Counts as the initial case when nothing has been measured yet. A click has already
      // incremented the count, so the limit is 1 for clicks and 0 for moves. In that case the
      // position is always shown, and length and Δ appear as bare labels.
      bool ini = cn <= (log ? 1 : 0);
      if(me.HasFlag(EMeasure.Location) || ini) {
        string sP = p ? $"{(scl ? DpiUnSInt(x1) : x1)}" + sep + (scl ? DpiUnSInt(y1) : y1) : null;
        double ux = u10 ? 0 : x1 * Stgs.MeasCoefXA + Stgs.MeasCoefXB, uy = u10 ? 0 : y1 * Stgs.MeasCoefYA + Stgs.MeasCoefYB;
        ret.Add("位置 " + (u10 ? sP : VInteg(ux) + sep + VInteg(uy) + (p ? " (" + sP + ")" : null)));
      }
      if(ini) {
        if(me.HasFlag(EMeasure.Distance)) ret.Add("長さ");
        if(me.HasFlag(EMeasure.Delta)) ret.Add("Δ");
      } else {
        bool disP = me.HasFlag(EMeasure.Distance);
        if(disP || log) {
          string ldt;
          // The pixel length uses DPI-unscaled deltas when ShowDpiScaled. User values always use
          // the raw pixel deltas.
          double dx0 = scl ? DpiUnS(dx) : dx, dy0 = scl ? DpiUnS(dy) : dy;
          string slP = p || u10 ? $"{Math.Sqrt(dx0 * dx0 + dy0 * dy0):0.#}" : null;
          if(u10) ldt = slP;
          else {
            // For example, dx=30, dy=40 and Ax=Ay=0.1 give "5 (50)".
            double udx = dx * Stgs.MeasCoefXA, udy = dy * Stgs.MeasCoefYA, ul = Math.Sqrt(udx * udx + udy * udy);
            ldt = VInteg(ul) + (p ? " (" + slP + ")" : null);
          }
          if(disP) ret.Add("長さ " + ldt);
          // The length text is stored for each logged click even when Distance is not shown.
          if(log) Stgs.MeasLastLength = ldt;
        }
        if(me.HasFlag(EMeasure.Delta)) {
          string sP = p || u10 ? $"{(scl ? DpiUnSInt((x1 - x0)) : x1 - x0)}" + sep + (scl ? DpiUnSInt(y1 - y0) : y1 - y0) : null;
          string sDlt;
          if(u10) sDlt = sP;
          else {
            double udx = dx * Stgs.MeasCoefXA, udy = dy * Stgs.MeasCoefYA;
            sDlt = VInteg(udx) + sep + VInteg(udy) + (sP == null ? null : " (" + sP + ")");
          }
          ret.Add("Δ " + sDlt);
        }
      }
      if(me.HasFlag(EMeasure.UnitCoef)) ret.Add(Stgs.MeasCoefUnit(me, true, true));
      if(setTrace || unsetTrace || me.HasFlag(EMeasure.IntegInfo)) ret.Add(MeasIntegInfoS());
      if(setOrg) ret.Add("起点設定");
      return ret;
    }
    /// <summary>
    /// Drops the origin and redraws the last recorded segment with its end mark, so the origin line
    /// no longer shows.
    /// </summary>
    private void ClearMeasOrg() {        // ステータスバー表示のログは外部の処理でされている。
      Stgs.MeasOrigin = false;
      int x0 = Stgs.MeasLastX1, y0 = Stgs.MeasLastY1, x1 = Stgs.MeasLastX2, y1 = Stgs.MeasLastY2;
      // 解除やコールドスタートで線を作らないように。
      SetLine(x0, y0, x1, y1, EMeasMarkPos.X2y2);
      foreach(MainWindow mw in LsMain) {
        mw.OnPropertyChanged("BtMeasureTip");
      }
      WriteStatus("起点解除", false, true);
    }
    /// <summary>
    /// The button is highlighted only in the window that is MainWinPm while measuring is on.
    /// </summary>
    void SetBtMeasure() => BtMeasure.Background = MeasOn && MainWinPm == this ? BrButtonOn : BrButtonBack;
    public bool PipSave {
      get => Stgs.Pip.Save;
      set => Stgs.Pip.Save = value;
    }
    public bool PipTaskbar {
      get => Stgs.Pip.ShowInTaskbar;
      // The setting is also pushed to every PIP window that is currently open.
      set { Stgs.Pip.ShowInTaskbar = value; foreach(CPipItem item in Stgs.Pip.List) if(item.Pip != null) item.Pip.ShowInTaskbar = value; }
    }
    public bool PipAck {
      get => Stgs.Pip.Ack;
      set => Stgs.Pip.Ack = value;
    }
    private void BtPipClick(object sender, RoutedEventArgs e) {
      // Shift makes a synced PIP that follows this window live. Otherwise the PIP gets the current
      // bitmap and transform values.
      if(!ReadyWinImg) { WriteStatus("PIP 表示すべき画像がありません。", true, true); return; }
      bool sync = Keyboard.Modifiers == ModifierKeys.Shift;
      var src = (BitmapSource)WinImg.Source;
      Point pos = PointToScreen(Mouse.GetPosition(this));
      (double rw, double rh) = ViewSizeWinImg(TgPath.Value);
      // Centres the PIP on the mouse, e.g. a 400×300 view moves the corner 200 left and 150 up.
      pos.Offset(-rw / 2, -rh / 2);
      if(DpiScaling) pos = new Point(DpiUnS(pos.X), DpiUnS(pos.Y));
      CPipItem item = new CPipItem() {
        Sync = sync, TgtHWnd = TgtHWnd, TgtProcId = TgtProcId, TgtProcName = TgtProcName, TgtInfo = TgtInfo, TgtDate = TgtDate,
        Date = DateTime.Now, Loc = pos, ModePixel = StgsMag.ModePixel,
        ScaleX = SctWinImg.ScaleX, ScaleY = SctWinImg.ScaleY, Angle = RtWinImg.Angle
      };
      // The item is added to the list before its window is created.
      Stgs.Pip.List.Add(item);
      ShowPip(sync ? (object)this : src, item, true);
      SetBtPipBg();
    }
    /// <summary>
    /// Creates the Pip window for an item and links the item and the window both ways. act controls
    /// whether the window takes focus when shown.
    /// </summary>
    static void ShowPip(object srcOrMw, CPipItem item, bool act) {
      Pip pip = new Pip() { ShowActivated = act };
      item.Pip = pip; pip.Data = item;
      // An item without shadow settings gets the result of Clone on the global default, which is
      // created first if absent.
      if(item.ShdStgs == null) {
        if(Stgs.Pip.Shadow == null) Stgs.Pip.Shadow = new CShadow();
        item.ShdStgs = Stgs.Pip.Shadow.Clone();
      }
      MainWindow mw = null;
      // A synced item binds image source, scale and angle one-way to the main window, so the PIP
      // mirrors later zoom and rotation.
      if(item.Sync) {
        mw = (MainWindow)srcOrMw;
        item.MainWin = mw;
        var bii = new Binding() { Source = mw.WinImg, Mode = BindingMode.OneWay, Path = new PropertyPath("Source") };
        pip.Img.SetBinding(Image.SourceProperty, bii);
        var bs0 = new Binding() { Source = mw.SctWinImg, Mode = BindingMode.OneWay, Path = new PropertyPath("ScaleX") };
        BindingOperations.SetBinding(pip.StImg, ScaleTransform.ScaleXProperty, bs0);
        var bs1 = new Binding() { Source = mw.SctWinImg, Mode = BindingMode.OneWay, Path = new PropertyPath("ScaleY") };
        BindingOperations.SetBinding(pip.StImg, ScaleTransform.ScaleYProperty, bs1);
        var brt = new Binding() { Source = mw.RtWinImg, Mode = BindingMode.OneWay, Path = new PropertyPath("Angle") };
        BindingOperations.SetBinding(pip.RtImg, RotateTransform.AngleProperty, brt);
      } else {
        pip.Img.Source = (BitmapSource)srcOrMw;
        pip.StImg.ScaleX = item.ScaleX; pip.StImg.ScaleY = item.ScaleY;
        pip.RtImg.Angle = item.Angle;
      }
      pip.Title = Pip.TitleStr(item);
      pip.MenuTopmost.IsChecked = item.Topmost;
      pip.MenuShadow.IsChecked = item.Shadow;
      pip.MenuCornerR.IsChecked = item.CornerR;
      pip.Left = item.Loc.X; pip.Top = item.Loc.Y;
      pip.ApplyShadowAndCornerRadius(false);
      pip.ShowInTaskbar = Stgs.Pip.ShowInTaskbar;
      // mw is set only in the synced branch, and the ternary reads it only then.
      SetScalingMode(item.Pip.Img, item.Sync ? mw.GetScalingModePixel() : item.ModePixel);      // 初期表示時とモードを合わせる
      // Hidden items still get a window but are not shown. IgnoreEvent is cleared only after every
      // property is applied.
      if(item.Visible) pip.Show();
      pip.IgnoreEvent = false;
    }
    private void MenuPipShowHideAllClick(object sender, RoutedEventArgs e) {
      // item.Visible is updated too, so a later save records the chosen state.
      bool show = sender == MenuPipShowAll;
      Visibility v = show ? Visibility.Visible : Visibility.Hidden;
      foreach(CPipItem item in Stgs.Pip.List) {
        Pip pip = item.Pip; item.Visible = show;
        if(pip != null) pip.Visibility = v;
      }
    }
    private void MenuPipAdjustAllClick(object sender, RoutedEventArgs e) {
      foreach(CPipItem item in Stgs.Pip.List) {
        Pip pip = item.Pip;
        if(pip != null) {
          Point loc = new Point(pip.Left, pip.Top);
          // A window is moved only when AdjustLocation returns true.
          if(AdjustLocation(loc, new Size(pip.ActualWidth, pip.ActualHeight), MoniInfo.RectWork, out Point loc2)) {
            pip.Left = loc2.X; pip.Top = loc2.Y;
          }
        }
      }
    }
    private void MenuPipCloseAllClick(object sender, RoutedEventArgs e) {
      List<CPipItem> ls = Stgs.Pip.List;
      // Runs backwards because the list shrinks during the loop. Items without a window are
      // removed directly, and windows that exist are closed.
      for(int i = ls.Count - 1; i >= 0; i--) {
        Pip w = ls[i].Pip;
        if(w == null) {
          RemoveAndDeletePip(ls[i], out string msg);
          if(msg != null) MBox(msg, MBImage.Error);
        } else {
          w.Close();
        }
      }
    }
    // pip が閉じられる時・再利用などによって表示が消される時に完了する処理の時刻は差が小さいわけではなく、
    // pip.IsVisible が 0 の時とは限らないので、再び表示できない場合があることに注意。
    // item.Pip は参照が外れて表示されなくなっても、item.Pip.IsVisible には一瞬 Visible にされた状態が残されている。
    // item.Pip.Img.Source も残されているため、プロセスの存在などで判断するロジックを使った方が健全。
    // 終了時に全て Pip を終了させて、個別の条件で item を外している。
    internal static void UpdatePip(bool close) {
      // With Save on, items that have a window keep their state (visibility, location, topmost),
      // and unsynced items get their image saved as PNG if the file is missing. With Save off,
      // every item is removed. When close is true, open windows are closed.
      List<CPipItem> ls = Stgs.Pip.List;
      bool s = Stgs.Pip.Save;
      string err;
      for(int i = ls.Count - 1; i >= 0; i--) {
        CPipItem item = ls[i];
        Pip pip = item.Pip;
        if(s) {
          // Items without a window are skipped and stay in the list.
          if(pip == null) continue;   // エラーで表示されていない
          if(!item.Sync) {
            string path = PipPath(item);
            // An existing file is kept, so an item's image is written once per file name.
            if(!File.Exists(path)) {
              SaveImage((BitmapSource)pip.Img.Source, EEncode.png, path, out err, out _);   // エンコードは png
              if(err != null) MBox(err, MBImage.Error);
            }
          }
          item.Visible = pip.Visibility == Visibility.Visible;
          item.Loc = new Point(pip.Left, pip.Top);
          item.Topmost = pip.Topmost;
        } else {
          RemoveAndDeletePip(item, out err);                        // 存在しないファイルの削除要求をすると例外が出る。
          if(err != null) MBox(err, MBImage.Error);
        }
        if(close && pip != null) {
          // The Closing handler is detached first, so PipClosing does not run for this shutdown
          // close.
          pip.Closing -= pip.PipClosing;
          item.Pip.Close();
        }
      }
    }
    internal static void RemoveAndDeletePip(CPipItem item, out string err) {
      err = null;
      // A file is deleted only for items dated before this process started. In every case the item
      // is removed from the list and the button background is refreshed.
      if(item.Date < CMy.Proc.StartTime) {
        string path = PipPath(item);
        if(File.Exists(path)) {
          try { File.Delete(path); } catch(Exception e) { err = "不要になった PIP 保存ファイルの削除に失敗しました。\r\n" + e.Message; }
        }
      }
      Stgs.Pip.List.Remove(item);
      SetBtPipBg();
    }
    /// <summary>
    /// The file name is the item's creation time to a tenth of a second, stored under AppData\pip.
    /// </summary>
    internal static string PipPath(CPipItem item) => Path.Combine(CMy.AppData, "pip", $"{item.Date:yyMMdd-HHmmssf}.png");   // エンコードは png にした。
    #endregion
  }
}
