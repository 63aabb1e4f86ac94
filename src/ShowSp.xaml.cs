/*
 * Shows a draggable preview window with rounded corners whose radius the mouse wheel changes. It
 * then renders the window into a bitmap for the main window and, if a save path was given, writes
 * that bitmap as PNG. The constructor restores the window position and radius from the shared
 * splash settings, and closing stores the position back. Enter or the apply menu runs the
 * render-and-save step and closes the window on success. The bound rectangle reads its size
 * through a static reference to the most recently constructed instance.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Library.MsgBoxB;

namespace WinImage;

public partial class ShowSp : Window, INotifyPropertyChanged {

  private MainWindow MainWin;
  /// <summary>
  /// Null means Enter only hands the rendered image to the main window; otherwise the image is also
  /// saved as PNG here.
  /// </summary>
  private string? SavePath;

  internal void OnPropertyChanged(string name)
    => PropertyChanged?.Invoke(this, new(name));
  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>
  /// Reads through the static This, so it follows the latest window; ShowSpSizeChanged raises the
  /// notification that makes bindings fetch it again.
  /// </summary>
  public Rect RectShowSp => new(0, 0, This.ImgSp.ActualWidth, This.ImgSp.ActualHeight);

  private static ShowSp This = null!;
  internal CSplash StgsSp;

  /// <summary>
  /// Window-relative point where the left-button drag began; null while no drag is active.
  /// </summary>
  private static Point? MouseDownPos;


  public ShowSp(MainWindow mw, string? path) {
    InitializeComponent();

    StgsSp = mw.StgsSp;
    MainWin = mw;
    Owner = mw;
    // A Number of 0 gives plain "ShowSp"; 2 gives "ShowSp2".
    Title = "ShowSp" + (mw.Number == 0 ? null : string.Format("{0}", mw.Number));
    // Cleared first, so the main window sees null unless this window renders a result.
    mw.ShowSpResult = null;
    this.SavePath = string.IsNullOrEmpty(path) ? null : path;
    This = this;
    this.DataContext = this;

    // A NaN LocX means no position has been saved yet, so the default startup location is kept.
    if( !double.IsNaN( StgsSp.LocX ) ) {
      WindowStartupLocation = WindowStartupLocation.Manual;
      this.Left = StgsSp.LocX;
      this.Top  = StgsSp.LocY;
    }
    SetRadiusAndTip(StgsSp.SpRadius);
  }

  private void ShowSpClosing(object sender, CancelEventArgs e) {
    if( WindowState == WindowState.Normal ) {
      // Maximized になっていてもここを通るので Normal の時だけ限定（Min でもここは通らない）
      StgsSp.LocX = this.Left;
      StgsSp.LocY = this.Top;
    }
  }

  private void ShowSpSizeChanged(object sender, SizeChangedEventArgs e)
    => OnPropertyChanged("RectShowSp");

  private void ShowSpPreviewKeyUp(object sender, KeyEventArgs e) {
    switch( e.Key ) {
      case Key.Escape: Close(); break;
      case Key.Return:
        if( MakeResultImgAndSaveIf() ) Close();
        break;
      default: return;
    }
    // Reached only for Escape and Return, so other keys stay unhandled.
    e.Handled = true;
  }

  private void ShowSpMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
    MouseDownPos = e.GetPosition(this);
    Mouse.Capture(this);
  }

  private void ShowSpMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
    MouseDownPos = null;
    Mouse.Capture(null);
  }

  private void ShowSpMouseMove(object sender, MouseEventArgs e) {
    if( MouseDownPos != null && e.LeftButton == MouseButtonState.Pressed ) {
      // （“この”ではなく）MouseDownPos を基準とするのが正解。この前提が崩れたら Canceled イベント作って対応する。
      var start = MouseDownPos.Value;
      // Pressing at (10,10) and moving to (15,12) shifts the window by (5,2), which puts the
      // cursor back at (10,10) in window coordinates.
      var now = e.GetPosition(this);
      Left += now.X - start.X;
      Top  += now.Y - start.Y;
    } else
      Mouse.Capture(null);
  }

  private void ShowSpMouseWheel(object sender, MouseWheelEventArgs e) {
    double rad = StgsSp.SpRadius;
    // The radius is clamped at zero, so scrolling down past a square corner has no further effect.
    rad += e.Delta * MainWin.WheelMulti();
    if( rad < 0 ) rad = 0;
    SetRadiusAndTip(rad);
  }

  private void SetRadiusAndTip(double rad) {
    StgsSp.SpRadius = rad;
    RectRectGeo.RadiusX = rad;
    RectRectGeo.RadiusY = rad;
    // Shows the radius to three significant digits, marks 9 as the default, and names the Enter
    // action from SavePath.
    ToolTip =
      string.Format("丸み {0:G3}{1}\r\nEnter ", rad, rad == 9 ? "（既定値）" : null) +
        (this.SavePath == null ? "適用" : "画像保存") + "、Escape キャンセル\r\nドラッグで移動、ホイールで丸み増減" +
            (this.SavePath == null ? null : string.Format("\r\n{0}", this.SavePath));
  }

  /// <returns>保存して終了なら true</returns>
  private bool MakeResultImgAndSaveIf() {
    // The size comes from the main window and the DPI from its displayed image. The result is
    // published before rendering, so it stays set even if the save is later cancelled.
    var (w, h) = MainWin.ViewSizeWinImgInt(MainWin.TgPath!.Value);
    var src = (BitmapSource)MainWin.WinImg.Source;
    var result = new RenderTargetBitmap(w, h, src.DpiX, src.DpiY, PixelFormats.Default);
    MainWin.ShowSpResult = result;
    result.Render(this);

    var path = SavePath;
    if( path == null ) return true;

    string? msg = null;
    // Each pass first shows any pending message. OK forces an overwrite, Yes takes the edited path
    // from Tag, and any other result returns false, so the window stays open.
    for(;;) {
      bool OkOver = false;
      if( msg != null ) {
        var dat = new MBData() { Owner=this, Msg=msg, TBox=path, Tag=path, OnNew=OnNewSaveBox,
          Btns=MBBtns.Custom, BtnsS=["上書き","変更","キャンセル"], };
        var mr = MBox(dat);
        msg = null;
        switch( mr ) {
          case MBResult.OK:  OkOver = true; break;
          case MBResult.Yes: path = (string)dat.Tag; break;
          default: return false;// No or Cancel
        }
      }
      try {
        // An existing file without overwrite consent sets a message and loops back to ask.
        if( !OkOver && File.Exists(path) ) { msg = "保存ファイルが既に存在します。"; continue; }
        using var fs = new FileStream(path, FileMode.Create);
        var img = new PngBitmapEncoder() { Frames = { BitmapFrame.Create(result) } };
        img.Save(fs);
        fs.Close();
        return true; // save
      } catch( Exception ex ) {
        // The exception text is added to the message, and the loop offers overwrite, change or
        // cancel again.
        msg ="保存に失敗しました。" + "\r\n\r\n" + ex.Message; }
    }
  }

  private void MenuApplyClick(object sender, RoutedEventArgs e) {
    if( MakeResultImgAndSaveIf() ) Close();
  }

  private void MenuCancelClick(object sender, RoutedEventArgs e) => Close();

  /// <summary>
  /// Copies the edited text into Data.Tag when the box closes, which is how a changed path reaches
  /// the Yes branch.
  /// </summary>
  internal static void OnNewSaveBox(Library.MsgBoxB mb) {
    mb.TbMsg.MinWidth = 350;
    mb.Closing += delegate(object? s, CancelEventArgs e) { mb.Data.Tag = mb.TbMsg.Text; };
  }
}
