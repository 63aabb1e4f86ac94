/*
 * Keeps the inner area's width-to-height ratio while an edge is dragged, by rewriting native size
 * requests in a window hook. It also lets the user toggle, restore or auto-update the kept ratio.
 * AspectRatioKeep is inner width over inner height, with the border and button strip excluded.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Library;

namespace WinImage;
/// <summary>
/// 比率保持
/// </summary>
partial class GetImageArea: Window {
  #region 比率保持
  // 範囲編集。縦横比固定
  private void MenuKeepRatioClick(object sender, RoutedEventArgs e) {
    if (Keyboard.Modifiers== ModifierKeys.Shift) ReturnKeepRatio();
    else SetKeepRatio(!StgsGia.KeepRatio, true);
  }
  // 縦横比の保持を設定または解除
  private void SetKeepRatio(bool keep, bool setRatio, bool info= true) {
    StgsGia.KeepRatio= keep;
    // The ratio is captured only when turning on with setRatio; turning off keeps the stored value
    // for a Shift restore.
    if (setRatio&& StgsGia.KeepRatio) StgsGia.AspectRatioKeep= CurrentRatio();
    var spr= keep? AspectRatioStr(): null;
    if (info) UpdateInfo("縦横比保持\r\n"+ (StgsGia.KeepRatio? spr: "解除"));
    MenuKeepRatio.IsChecked= StgsGia.KeepRatio;
    MenuKeepRatio.ToolTip= spr;
  }
  // 以前の縦横比にする
  private bool ReturnKeepRatio() {
    var ar= StgsGia.AspectRatioKeep;
    if (StgsGia.KeepRatio || ar== 0) {
      UpdateInfo("既に保持中"); System.Media.SystemSounds.Beep.Play(); return false;
    }

    var th= StgsGia.BdrThickness* 2;
    // Width stays and height follows, e.g. width 404, thickness 2, ratio 2 gives (400/2)+4 = 204,
    // plus 40 with buttons.
    Height= (ActualWidth- th)/ ar+ (ShowButton? cdGdButtonHeight+ th: th);
    SetKeepRatio(true, false);
    return true;
  }

  private static string AspectRatioStr() => $"1：{StgsGia.AspectRatioKeep:0.###}";
  // 縦横比の更新を切り替え
  private void MenuUpdateRatioClick(object sender, RoutedEventArgs e) {
    ref var ur= ref StgsGia.UpdateRatio;
    ur= !ur;
    MenuUpdateRatio.IsChecked= ur;
  }
  private int Sizing;
  private nint WndProc(nint hWnd, int msg, nint wParam, nint lParam, ref bool handled) {
    // https://stackoverflow.com/questions/56659508/specifying-fixed-aspect-ratio-in-wpf-window-when-resizing
    if (!StgsGia.KeepRatio || !IsLoaded || MouseDownPos.HasValue) return 0;
    switch (msg) {
      // WM_SIZING records the dragged edge; WM_MOVING clears it, so plain moves are never resized.
      case 0x0214/* WM_SIZING */: Sizing= (int)wParam; break;
      case 0x0046/* WM_WINDOWPOSCHANGING */: if (Sizing!= 0) { KeepRatioSize(lParam); } break;
      case 0x0216/* WM_MOVING */: Sizing= 0; break;
    }
    return 0;

    void KeepRatioSize(nint lParam) {
      // サイズ変更中は縦横の比を維持する
      var thtw= StgsGia.BdrThickness* 2;
      var btnHeight= StgsGia.ShowButton? cdGdButtonHeight: 0;
      var pos= Marshal.PtrToStructure<NativeMethods.WINDOWPOS>(lParam);
      if (pos.cx== ActualWidth && pos.cy== ActualHeight) return;
      switch (Sizing) {
        case 3/* WMSZ_TOP */: case 5/* WMSZ_TOPRIGHT */: case 6/* WMSZ_BOTTOM */:
          // Top, bottom and top-right drive width from height, e.g. cy 240, thickness 2, no
          // buttons and ratio 1.5 give cx 358.
          pos.cx= (int)(((pos.cy- thtw- btnHeight)* StgsGia.AspectRatioKeep)+ thtw); break;
        case 1/* WMSZ_LEFT */: case 2/* WMSZ_RIGHT */: case 7/* WMSZ_BOTTOMLEFT */: case 8/* WMSZ_BOTTOMRIGHT */:
          pos.cy= (int)(((pos.cx- thtw)/ StgsGia.AspectRatioKeep)+ thtw+ btnHeight); break;
        case 4/* WMSZ_TOPLEFT */:
          // x also moves so the right edge stays put.
          pos.cx= (int)(((pos.cy- thtw- btnHeight)* StgsGia.AspectRatioKeep)+ thtw); pos.x= (int)(Left- pos.cx+ ActualWidth); break;
      }
      // Writing the structure back is what applies the change.
      Marshal.StructureToPtr(pos, lParam, true);
    }
  }
  #endregion
}
