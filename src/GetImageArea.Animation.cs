/*
 * Controls the animated placement of the area window. StgsGia.Animate holds the EGiaAnimate flags;
 * menu clicks rewrite them and call SetMenuAnim to redraw the check marks. SetAniEasing puts the
 * chosen easing on the shared storyboard's animations, and StopAniIf halts that storyboard while
 * it runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Library;
using static WinImage.MainWindow;

namespace WinImage;
/// <summary>
/// アニメーション
/// </summary>
partial class GetImageArea: Window {
  #region アニメーション
  // ウインドウメニュー項別
  private void MenuAnimClick(object sender, RoutedEventArgs e) {
    var mod= Keyboard.Modifiers;
    if (sender is MenuItem mit && mit.Tag is EGiaAnimate val) {
      var noneOrEvery= val is EGiaAnimate.None or EGiaAnimate.Every;
      ref var animate= ref StgsGia.Animate;
      // None or Every replaces all flags, and with Shift held the First|Far|Small|Out|Elapse set
      // is chosen instead. Any other item clears Every and toggles its own bit, e.g. Far|Every
      // clicked on Small gives Far|Small.
      animate= noneOrEvery? mod== ModifierKeys.Shift? EGiaAnimate.First| EGiaAnimate.Far| EGiaAnimate.Small| EGiaAnimate.Out| EGiaAnimate.Elapse: 
             val: animate& ~EGiaAnimate.Every^ val;
      SetMenuAnim(false);
    }
    else if (sender== MenuClose) { MenuAnim.IsSubmenuOpen= false; ContextMenu!.IsOpen= false; }
  }

  // アニメーション中なら停止
  private bool StopAniIf(bool inf) {
    var cst= StryHere?.GetCurrentState(this);
    // Returns false when nothing is running, which lets Escape fall through to cancelling the
    // dialog.
    if (StryHere== null || cst!= ClockState.Active) return false;
    StryHere.Stop(this);
    if (inf) UpdateInfo("中止");
    if (Here) {
      Here= false;
      if (HideOthers) HideAll(true, Stgs.MakeColor.TsStgs.HideCapture, false);
    }
    // Event-driven info updates resume only after 200 ms, so the message just shown is not
    // replaced at once.
    Util.Delay(200).ContinueWith(t1=> EventUpdateInfo= true);
    return true;
  }

  internal void SetAniEasing() {
    var ky= StgsGia.Easing;
    if (StryHere== null) return;
    IEasingFunction? easing= null;
    var md= StgsGia.Mode;
    switch (ky) {
      case 'E': easing= new ElasticEase() { EasingMode= md, Oscillations= 2, Springiness= 8 }; break;
      case 'P': easing= new PowerEase() { EasingMode= md }; break;
      case 'L': easing= null; break;
      case 'S': easing= new SineEase() { EasingMode= md }; break;
      case 'B': easing= new BackEase() { EasingMode= md, Amplitude= 0.3 }; break;
      default: if (CMy.DevEnv) MsgBoxB.MBox($"{nameof(SetAniEasing)}(): {ky} は不正。", "DEVENV"); return;
    }
    // With 'L' the easing stays null, which makes the motion linear.
    foreach (DoubleAnimation tl in StryHere.Children) tl.EasingFunction= easing;
  }

  /// <summary>
  /// ウインドウメニューに項目を登録する
  /// </summary>
  /// <param name="tip">真ならチップを設定する</param>
  internal void SetMenuAnim(bool tip) {
    var ani= StgsGia.Animate;
    bool none= ani== EGiaAnimate.None;
    bool every= !none&& ani.HasFlag(EGiaAnimate.Every);
    bool noneOrEvery= none|| every;
    ItemCollection? itms= MenuAnim.Items;
    for (int i= 0; i< itms.Count; i++) { if (itms[i] is MenuItem itm) {
      if (itm.Tag is EGiaAnimate val) {
        // None and Every are checked only on an exact match; other items reflect their own bit and
        // stay unchecked under None or Every.
        itm.IsChecked= val switch {
          EGiaAnimate.Every=> every,
          EGiaAnimate.None=> none,
          _=> noneOrEvery? false: ani.HasFlag(val) };
        if (tip) {
          string? s=null;
          switch (val) {
            case EGiaAnimate.Far: s= $"本体から {StgsGia.Far} 画素以上"; break;
            // The square hint is the root of the area limit, e.g. 10000 gives 100.
            case EGiaAnimate.Small: s= $"面積が {StgsGia.Small} 平方画素\r\n正方では {Math.Sqrt(StgsGia.Small):G4} 四方以下"; break;
            case EGiaAnimate.Elapse: s= $"最後に閉じた時から {StgsGia.HereElapse} 時間以上"; break;
          }
          if (s!= null)
            itm.ToolTip= s;
        }
      }
    }}
  }
  #endregion
}
