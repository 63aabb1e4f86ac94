/*
 * Moves the window so its inner image area matches a rectangle. The key path picks the area
 * recorded at the last show or the last capture, and the named path chooses animation and reports
 * the outcome. The working overload sizes the window, releasing and possibly renewing the kept
 * ratio.
 */
using System;
using System.Windows;
using Library;
using static WinImage.MainWindow;

namespace WinImage;
/// <summary>
/// 範囲の復元
/// </summary>
partial class GetImageArea: Window {
  #region 前回値
  // キー操作等から復元。prevClose が真なら前回閉じた時の範囲から
  private bool RestoreArea(string hdr, bool prevClose) {
    // With no history, the result is an empty rectangle, which the check below rejects.
    var area= prevClose? AreaClose: StgsGia.HistLast?.Area ?? default;
    if (area.Width<= 0 || area.Height<= 0) {
      var msgN= hdr+ $"画像取得範囲を復元できません。\r\n\r\nまだ範囲を指定して画像を取得していません。";
      MsgBoxB.MBox(this, msgN);
      return false;
    }
    return RestoreArea(area, prevClose? "前回範囲": "画像範囲");
  }
  // 各管理対象 rc へ。
  private bool RestoreArea(Rect rc, string name) {
    var act= StgsGia.Animate.HasFlag(EGiaAnimate.Every)|| StgsGia.Animate.HasFlag(EGiaAnimate.Restore);
    var r= RestoreArea(rc, act);
    UpdateInfo(name+ "\r\n"+ (r? "復元": "既値"));
    return r;
  }
  // 実作業。ani が真ならアニメーションで
  private bool RestoreArea(Rect rc, bool ani) {
    if (Here && StopAniIf(true)) Util.DoEvents();
    var th= StgsGia.BdrThickness;
    var thtw= th+ th;
    var left= rc.Left- th;
    var top= rc.Top- th;
    // Window size is the target plus what the window adds around the inner area: the borders and
    // any button strip.
    var width= ActualWidth+ rc.Width- (Border0.ActualWidth- thtw);
    var height= ActualHeight+ rc.Height- (Border0.ActualHeight- thtw);
    var toRc= new Rect(left, top, width, height);
    if (SameArea(toRc, new(Left, Top, ActualWidth, ActualHeight))) return false;  // 同位置同大なら、そのままにする
    var kr= StgsGia.KeepRatio;
    if (kr) {  // 保持中でも保持解除
      SetKeepRatio(false, false, false);
      // With UpdateRatio, the kept ratio takes the target's value and keeping resumes after the
      // move; otherwise keeping stays released.
      if (StgsGia.UpdateRatio) StgsGia.AspectRatioKeep= rc.Width/ rc.Height;
    }
    if (ani) {
      HideOthers= false;
      SetAni(null, toRc, false);
      if (kr && StgsGia.UpdateRatio) SetKeepRatio(true, false, false);
      StryHere!.Begin(this, true);
    }
    else {
      Width= width;
      Height= height;
      Left= left;
      Top= top;
      if (kr && StgsGia.UpdateRatio) SetKeepRatio(true, false, false);
    }
    return true;
  }

  private static bool SameArea(Rect rc0, Rect rc1) {
    // Differences under 0.1 count as equal, which absorbs fractional layout values.
    bool S(double v0, double v1) => Math.Abs(v0- v1)< 0.1;
    return S(rc0.Left, rc1.Left) && S(rc0.Top, rc1.Top) && S(rc0.Width, rc1.Width) && S(rc0.Height, rc1.Height);
  }
  #endregion
  #region 戻すメニューの入力ボタン用
  private void MenuInputIntClick(object sender, RoutedEventArgs e) => MainWin.MenuInputClick(sender, e);
  #endregion
}
