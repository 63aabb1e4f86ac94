/*
 * Re-applies the border colour and thickness from StgsGia, moving and resizing the window by the
 * thickness change so the inner image area keeps its place and size.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Library;

namespace WinImage;
/// <summary>
/// 枠
/// </summary>
public partial class GetImageArea: Window {
  #region 枠色
  /// <summary>
  /// 枠色を再設定
  /// </summary>
  internal void SetBorder() {
    // Alpha is clamped to 1–255, so the border is never fully transparent.
    var bdrColor= (int)Math.Max(1, Math.Min(255, StgsGia.BdrAlpha* 255)) << 24 | StgsGia.BdrColor;
    Border0.BorderBrush= new SolidColorBrush(Util.FromArgb(bdrColor));
    // The minimums are cleared first so the resize below is not blocked.
    SetMinSize(true);
    var delta= StgsGia.BdrThickness- Border0.BorderThickness.Left;
    var delta2= delta+ delta;
    Border0.BorderThickness= new Thickness(StgsGia.BdrThickness);

    var th= StgsGia.BdrThickness;
    WinChrome.ResizeBorderThickness= StgsGia.ShowButton? new Thickness(th, th, th, 8): new Thickness(th); // ボタン部があれば変更
    
    Left-= delta;
    Top-= delta;
    Width= ActualWidth+ delta2;
    Height= ActualHeight+ delta2;
    SetMinSize();
  }
  #endregion
}
