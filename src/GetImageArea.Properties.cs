/*
 * Supplies change notification, the instance's size as a rectangle at the origin, and the link to
 * the main window.
 */
using System.ComponentModel;
using System.Windows;

namespace WinImage;
/// <summary>GetImageArea の使われ方</summary>
public partial class GetImageArea: Window {
  #region 全コントロール関係
  public event PropertyChangedEventHandler? PropertyChanged;
  public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new(name));

  public Rect RectGia=> new(0, 0, This.ActualWidth, This.ActualHeight);
  #endregion
  #region メインウインドウとの受け渡し
  public MainWindow MainWin{ get; set; }
  #endregion
}
