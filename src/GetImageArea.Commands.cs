/*
 * Keyboard and menu commands of the area window. GiaPreviewKeyDown sends digits to memory slots
 * and uses arrow keys to move or resize by one DPI-scaled step while the inner area stays on the
 * monitor. Letters map to close, restore, square, copy, ratio, info, window-grab and help actions,
 * and the keys it acts on are marked handled. CopyCurrent puts the inner area's position and size
 * on the clipboard.
 */
using System.Windows;
using System.Windows.Input;
using Library;
using static WinImage.MainWindow;

namespace WinImage;
/// <summary>
/// コマンド類
/// </summary>
partial class GetImageArea: Window {
  private void MenuRegularSquareClick(object sender, RoutedEventArgs e) => RegularSquare(Keyboard.Modifiers== ModifierKeys.Shift);
  #region メニュー
  // 範囲サイズのコピー
  private void MenuCopyClick(object sender, RoutedEventArgs e) => CopyCurrent();
  private void CopyCurrent() {
    var th= StgsGia.BdrThickness;
    var thtw= th+ th;
    var wib= ActualWidth- thtw;
    // The inner size leaves out both borders and the 40-unit strip, e.g. a 300x240 window with
    // thickness 2 and buttons shown gives 296 x 196.
    var heb= StgsGia.ShowButton? ActualHeight- cdGdButtonHeight- thtw: ActualHeight- thtw;
    var posi= $"{Left+ th:0}, {Top+ th:0}\r\n{wib:0} x {heb:0}";
    if (StgsGia.KeepRatio) posi+= "\r\n"+ AspectRatioStr();
    var emg= "現在の位置とサイズ「"+ posi+ "」のコピーに失敗しました。";
    var res= MainWindow.ClipboardSetText(posi, emg, this, true);
    UpdateInfo(res? "コピー": "コピー\r\n失敗");
    if (!res) System.Media.SystemSounds.Beep.Play();
  }

  // 入力用

  private void MenuInputAreaClick(object sender, RoutedEventArgs e) =>
    InputArea(Keyboard.Modifiers== ModifierKeys.Shift);

  // ボタン押下で終了
  private void BtClick(object sender, RoutedEventArgs e) {
    // Only OK yields true; closing without a button leaves the null set by ShowGia.
    GiaResult= (sender== BtOk);
    Close();
  }

  // ヘルプ表示
  private static void ShowHelp(bool detail) {
    // Plain help first stops a running placement animation when other windows are being hidden.
    if (!detail && Here && HideOthers) This?.StopAniIf(true);
    MainWindow.ShowHelp(EHelp.ImageArea, detail);
  }
  // キー操作
  private void GiaPreviewKeyDown(object sender, KeyEventArgs e) {
    var key= e.Key;
    var mod= Keyboard.Modifiers;
    var digit= (key>= Key.D0 && key<= Key.D9);
    var numPad= (key>= Key.NumPad0 && key<= Key.NumPad9);
    if (digit || numPad) {
      // 0–9 are consecutive in both key rows, so NumPad3 minus NumPad0 gives slot 3.
      var idx= key- (digit? Key.D0: Key.NumPad0);
      Memory(mod, idx);
      e.Handled= true;
      return;
    }
    // One press moves or resizes by the DPI scale, or by 1 when that scale is zero.
    var step= MainWindow.DpiScaleV; if (step== 0) step= 1;
    var th= StgsGia.BdrThickness;
    ref var moni= ref MoniInfo.RectMoni;
    switch (key) {
      case Key.O: case Key.Return:
        GiaResult= true; Close(); break;
      case Key.Escape:
        // The first Escape only stops a running animation; the next one cancels.
        if (StopAniIf(true)) break;
        GiaResult= false; Close(); break;
      case Key.Left:
        switch (mod) {
          case ModifierKeys.None:
            // The window moves only while the inner edge stays on the monitor, so the border
            // itself may lie off-screen.
            if (Left- step+ th>= moni.Left) Left-= step; break;
          case ModifierKeys.Shift:
            // Shift widens toward the side pressed: the width grows, then the window shifts left
            // with event updates off, so only the size is reported.
            Width= ActualWidth+ step;
            if (Left- step+ th>= moni.Left) { EventUpdateInfo= false; Left-= step; EventUpdateInfo= true; }
            break;
          case ModifierKeys.Control:
            // Control narrows the window, ignoring any shrink below MinWidth. The window then
            // moves right by the step so the right edge stays fixed, if the inner area still fits.
            var newWidth= ActualWidth- step;
            if (newWidth< MinWidth) break;
            Width= newWidth;
            if (Left+ step+ ActualWidth- th<= moni.Right) { EventUpdateInfo= false; Left+= step; EventUpdateInfo= true; } break;
          default:
            return;
        }
        break;
      case Key.Up:
        switch (mod) {
          case ModifierKeys.None:
            if (Top- step+ th>= moni.Top) Top-= step; break;
          case ModifierKeys.Shift:
            Height= ActualHeight+ step;
            if (Top- step+ th>= moni.Top) { EventUpdateInfo= false; Top-= step; EventUpdateInfo= true; }
            break;
          case ModifierKeys.Control:
            var newHeight= ActualHeight- step;
            if (newHeight< MinHeight) break;
            Height= newHeight;
            // Bottom checks use Border0's height, which leaves out the button strip.
            if (Top+ step+ Border0.ActualHeight- th<= moni.Bottom) { EventUpdateInfo= false; Top+= step; EventUpdateInfo= true; }
            break;
          default:
            return;
        }
        break;
      case Key.Right:
        switch (mod) {
          case ModifierKeys.None:
            if (Left+ step+ ActualWidth- th<= moni.Right) Left+= step; break;
          case ModifierKeys.Shift:
            Width= ActualWidth+ step;
            break;
          case ModifierKeys.Control:
            var newWidth= ActualWidth- step;
            if (newWidth< MinWidth) break;
            Width= newWidth;
            break;
          default:
            return;
        }
        break;
      case Key.Down:
        switch (mod) {
          case ModifierKeys.None:
            if (Top+ step+ Border0.ActualHeight- th<= moni.Bottom) Top+= step; break;
          case ModifierKeys.Shift:
            Height= ActualHeight+ step;
            break;
          case ModifierKeys.Control:
            var newHeight= ActualHeight- step;
            if (newHeight< MinHeight) break;
            Height= newHeight;
            break;
          default:
            return;
        }
        break;
      case Key.B: ShowButton= !ShowButton; break;
      case Key.P: RestoreArea("キー "+ key+ "：", mod== ModifierKeys.Shift); break;
      case Key.S:
        // アニメーション中は、アニメーションの結果となるので、ここでは有り得ない。
        if (mod== ModifierKeys.Shift) RegularSquare(true);
        else RegularSquare(false);
        break;
      case Key.C:
        // Plain C acts as Escape. Other modifiers except Control do nothing but still mark the key
        // handled.
        if (mod== ModifierKeys.None) goto case Key.Escape;
        if (mod== ModifierKeys.Control) CopyCurrent();
        break;
      case Key.Y:
        CopyCurrent();
        break;
      case Key.N:
        if (StopAniIf(false)) Util.DoEvents(); // 停止したが、UpdateInfo は使われないので。
        InputArea(mod== ModifierKeys.Shift); break;
      case Key.K:
        if (mod== ModifierKeys.Shift) ReturnKeepRatio();
        else SetKeepRatio(!StgsGia.KeepRatio, true);
        break;
      case Key.I:
        UpdateInfo(mod== ModifierKeys.Shift? "縦横比\r\n"+ AspectRatioStr(): true);
        break;
      case Key.M:
        string? msgM= null;
        switch (mod) {
          // Only none, Shift or Control choose a rectangle source; any other combination only
          // produces a message.
          case ModifierKeys.None: case ModifierKeys.Shift: case ModifierKeys.Control: break;
          default:
            msgM= "キー M のキー修飾は「なし：Dwm EXTENDED_FRAME_BOUNDS」「Shift：rcWindow」「Control：rcClient」の何れかを指定します。\r\n「"+ mod.ToString().Replace(", ","+")+ "」は未定義です。";
            break;
        }
        if (msgM== null) { SetMouseLocWindowArea(mod, out msgM); if (msgM!= null) msgM= "キー "+ (mod== 0? null: $"{mod}+")+ "M マウス位置のウインドウ範囲\r\n\r\n"+ msgM; }
        if (msgM!= null) MsgBoxB.MBox(new MsgBoxB.MBData() { Owner= this, Msg= msgM, Pos= MsgBoxB.MBPos.MouseCenter });
        break;
        
      case Key.F1: ShowHelp(mod== ModifierKeys.Shift); break;
      case Key.Oem2:
        if (mod!= ModifierKeys.Shift) return;
        ShowHelp(false); break;
      // Passing the restore menu item as sender toggles EGiaAnimate.Restore through the menu
      // handler, which does not read the event args.
      case Key.A: MenuAnimClick(MenuAniRestore, null);
        UpdateInfo($"アニメーション\r\n復元時"+ (StgsGia.Animate.HasFlag(EGiaAnimate.Restore)? "設定": "解除"));
        break;
      // Unlisted keys and modifiers return without Handled, so they pass on normally.
      default: return;
    }
    e.Handled= true;
  }
  #endregion
}
