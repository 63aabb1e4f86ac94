/*
 * Shows a borderless, topmost window whose inner rectangle marks the screen area to capture. One
 * instance is kept in This: ShowGia creates it once, and ShowDialog decides from the EGiaAnimate
 * flags whether it glides into place or is placed directly. Closing normally hides it while saving
 * position, size and time to StgsGia. Size, move and render events feed UpdateInfo only while
 * EventUpdateInfo is set, which programmatic moves and the animation clear. The file also covers
 * drag-moving, the context menu, squaring, the numeric input box and taking another window's
 * rectangle.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Library;
using static WinImage.MainWindow;

namespace WinImage;
/// <summary>
/// 取得する画像範囲
/// </summary>
public partial class GetImageArea: Window, INotifyPropertyChanged {
  #region 属性等
  internal static CStgs Stgs;
  internal static CGetImageArea StgsGia;
  /// <summary>
  /// Showing or hiding the strip changes the window height by the strip's height, so the image area
  /// keeps its size. MinHeight is zeroed first so the shrink is not refused, then set again.
  /// </summary>
  public bool ShowButton {
    get => StgsGia.ShowButton;
    set {
      StgsGia.ShowButton= value;
      if (value!= (GdButton.Visibility== Visibility.Visible)) {
        GdButton.Visibility= value? Visibility.Visible: Visibility.Collapsed;
        MinHeight= 0;
        var h0= ActualHeight+ (value? cdGdButtonHeight: -cdGdButtonHeight);
        if (h0< 0) return;  // 自動計算中はエラーになる
        Height= h0;
      }
      var th= StgsGia.BdrThickness;
      var mh= th+ th+ 1;
      if (value) mh+= cdGdButtonHeight;
      MinHeight= mh;
      SetBorder();
      OnPropertyChanged("ShowButton");
      if (value) UpdateInfo(true);
    }
  }
  public bool InfoBoth {
    get => StgsGia.InfoBoth;
    set {
      StgsGia.InfoBoth= value;
      if (value) UpdateInfo(true);
    }
  }
  /// <summary>
  /// Height of the button strip below the image area; every size calculation here subtracts it when
  /// ShowButton is on.
  /// </summary>
  public const double cdGdButtonHeight= 40;
  private static nint Handle;
  internal static bool CloseReq;
  #endregion
  #region ウインドウメソッド
  internal static GetImageArea This;
  private bool? GiaResult;
  /// <summary>
  /// Gate for info updates from move, size and render events; it is turned off around programmatic
  /// moves and during the animation.
  /// </summary>
  private static bool EventUpdateInfo;
  /// <summary>
  /// Cursor offset in the window at left-button press. Non-null means a drag is under way, which
  /// also pauses ratio keeping in WndProc.
  /// </summary>
  private static Point? MouseDownPos;
  private static bool HideOthers;
  /// <summary>
  /// Inner area as computed when the window is shown; offered as the previous-area restore target.
  /// </summary>
  private static Rect AreaClose;
  private static MsgBoxB? MBoxInputArea;
  /// <summary>
  /// 画像取得範囲を表示
  /// </summary>
  /// <param name="win">所有者ウインドウ</param>
  /// <param name="hide">真なら ShowCapture 以外の表示中ウインドウを隠す</param>
  /// <returns>OK で真。キャンセルで偽</returns>
  internal static bool? ShowGia(Window win, bool hide) {
    // Finds an open message box showing this window's help, identified by a CHelp tag.
    bool isHelpBox(MsgBoxB mb) {
      if (mb.Data!= null) {
        var h= mb.Data.Tag as CHelp;
        if (h!= null) return h.Help== EHelp.ImageArea;
      }
      return false;
    }
    // The constructor stores itself in This, so only the first call creates a window.
    if (This== null) new GetImageArea(win);
    HideOthers= hide;
    This.GiaResult= null;
    // ウインドウが非活性のまま再表示する場合があったので改めて手数が掛かるけど一旦最前面を無視して遣り直す方法に
    This.Topmost= false;
    This.Topmost= true;
    This.ShowDialog(win);
    var mB= MsgBoxB.OpenMsgBoxes.Find(isHelpBox);
    if (mB!= null) mB.Close();   // 取り残しを閉じる
    return This.GiaResult;
  }
  // インスタンス時
  internal GetImageArea(Window win) {
    InitializeComponent();
    // Alpha 1 keeps the interior almost invisible while still painted, so it still takes mouse
    // input for dragging and the menu.
    Border0.Background= new SolidColorBrush(Color.FromArgb(1, 255, 255, 255));
    SetBorder();
    This= this;
    DataContext= this;
    MainWin= MainWin0;
    SetMenuAnim(true);
    SetMenuMemory();
    MenuKeepRatio.IsChecked= StgsGia.KeepRatio;
    MenuUpdateRatio.IsChecked= StgsGia.UpdateRatio;
    GdButton.Visibility= StgsGia.ShowButton? Visibility.Visible: Visibility.Collapsed;
  }

  private static readonly Point Point0= new(0, 0);

  /// <summary>
  /// True until the first ShowDialog; used for the First animation condition.
  /// </summary>
  private static bool FirstTime= true;
  // 位置を指定するか、win に対して中央とし、MoniInfo.RectMoni に収める
  private void SetLocSize(Window win) {
    Width = StgsGia.Width;
    Height = StgsGia.Height;
    ref var x = ref StgsGia.LocX;
    ref var y = ref StgsGia.LocY;
    // NaN means there is no saved position, so the window is centred on win and the result is
    // stored.
    if (double.IsNaN(x)) {
      x = win.Left + (win.ActualWidth - Width) / 2;
      y = win.Top + (win.ActualHeight - Height) / 2;
    }
    ref var moni = ref MoniInfo.RectMoni;
    var th = StgsGia.BdrThickness;
    // The bounds grow by the border on each side, so only the inner area has to fit the monitor.
    var r = new Rect(moni.Left - th, moni.Top - th, moni.Width + th + th, moni.Height + th + th);
    Util.AdjustLocation(new Point(x, y), new Size(Width, Height), r, out var pnt);
    Left = pnt.X;
    Top = pnt.Y;
  }
  /// <summary>
  /// ダイアログ表示
  /// </summary>
  /// <param name="win">表示する場所を決める参考となるウインドウ</param>
  /// <returns>OKボタン押下なら真</returns>
  private bool? ShowDialog(Window win) {
    var ani = StgsGia.Animate;
    // Animation needs a saved position and one matching condition. Each condition assigns Reason
    // just before its test, so a match leaves Reason naming it. E.g. with Far set, an area farther
    // than StgsGia.Far from win by Util.RectDistance animates.
    Here = !double.IsNaN(StgsGia.LocX) && ani!= (Reason = EGiaAnimate.None) &&
        (ani.HasFlag(Reason = EGiaAnimate.Every) ||
        (ani.HasFlag(Reason = EGiaAnimate.First) && FirstTime) ||
        (ani.HasFlag(Reason = EGiaAnimate.Far) && Util.RectDistance(new Rect(win.Left, win.Top, win.ActualWidth, win.ActualHeight),
          new Rect(StgsGia.LocX, StgsGia.LocY, StgsGia.Width, StgsGia.Height))> StgsGia.Far) ||
        (ani.HasFlag(Reason = EGiaAnimate.Small) && StgsGia.IsSmall) ||
        (ani.HasFlag(Reason = EGiaAnimate.Out) && StgsGia.OutArea(ref MoniInfo.RectMoni)) ||
        (ani.HasFlag(Reason = EGiaAnimate.Elapse) && StgsGia.LastClose!= DateTime.MinValue &&
          DateTime.Now>= StgsGia.LastClose.AddHours(StgsGia.HereElapse)));
    FirstTime= false;
    if (Here) {  // 位置して拡大
      var x= win.Left+ (win.ActualWidth- StgsGia.Width)/ 2;
      var y= win.Top+ (win.ActualHeight- StgsGia.Height)/ 2;
      var rcTo= new Rect(x, y, StgsGia.Width, StgsGia.Height);
      Util.AdjustLocation(rcTo.Location, new Size(Width, Height), MoniInfo.RectMoni, out var pnt);
      rcTo.Location= pnt;
      var rcFm= new Rect(StgsGia.LocX, StgsGia.LocY, StgsGia.Width, StgsGia.Height);
      // The centre of win, adjusted onto the monitor, is passed as the start and the saved
      // rectangle as the end. The window therefore appears over win and glides back to its saved
      // place.
      SetAni(rcTo, rcFm, true);
    }
    else SetLocSize(win);
    var th= StgsGia.BdrThickness;
    var imgHeight= Height- th- th;
    if (StgsGia.ShowButton) imgHeight-= cdGdButtonHeight;
    // Recorded from the saved position and current size, with the border and button strip
    // excluded.
    AreaClose= new(StgsGia.LocX+ th, StgsGia.LocY+ th, Width- th- th, imgHeight);
    // Updates stay off until the window becomes visible; GiaIsVisibleChanged turns them back on
    // unless it is animating.
    EventUpdateInfo= false;
    return ShowDialog();
  }

  // 現画像の範囲
  internal Rect RectImage() {
    var th= StgsGia.BdrThickness;
    var thtw= th+ th;
    return new(Left+ th, Top+ th, Border0.ActualWidth- thtw, Border0.ActualHeight- thtw);
  }
  // 現画像の範囲を、各値で
  internal void RectImage(out double le, out double tp, out double wi, out double he) {
    var th= StgsGia.BdrThickness;
    var thtw= th+ th;
    le= Left+ th;
    tp= Top+ th;
    wi= Border0.ActualWidth- thtw;
    he= Border0.ActualHeight- thtw;
  }
  #endregion
  #region イベントハンドラ
  // ロード時
  private void GiaLoaded(object sender, RoutedEventArgs e) {
    Handle= new System.Windows.Interop.WindowInteropHelper(this).Handle;
    var source= System.Windows.Interop.HwndSource.FromHwnd(Handle);
    // The hook routes native sizing messages to WndProc for ratio keeping.
    source.AddHook(WndProc);
    SetMinSize();
    if (ShowButton) UpdateInfo(null);
  }
  // 閉じる時
  private void GiaClosing(object? sender, System.ComponentModel.CancelEventArgs e) {
    // Normal state comes first, so the saved bounds are not those of a maximised window.
    WindowState= WindowState.Normal;
    StgsGia.LocX= Left; StgsGia.LocY= Top;
    StgsGia.Width= ActualWidth; StgsGia.Height= ActualHeight;
    StgsGia.LastClose= DateTime.Now;  // アニメーション用
    if (MBoxInputArea!= null) { MBoxInputArea.Close(); MBoxInputArea= null; }
    // Unless CloseReq is set, the close is cancelled and the window only hides, keeping the
    // instance for ShowGia to reuse.
    if (CloseReq) return;
    Hide();
    UpdateInfo(null);
    e.Cancel= true;
  }
  // 表示するとき
  private void GiaIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
    if (e.NewValue is bool b && b) {
      // While animating, updates stay off; the storyboard's completion turns them back on.
      EventUpdateInfo= !Here;
      if (Here) {
        StryHere!.Begin(this, true);
      }
      else {
        if (HideOthers) HideAll(true, Stgs.MakeColor.TsStgs.HideCapture, false);  // 全画面表示は時間が掛かるので優先
        if (IsLoaded) UpdateInfo(true);  // 初回表示時は Loaded が生じていないのでスルー
      }
    }
  }
  // レンダリング後
  private void GiaContentRendered(object? sender, EventArgs e) {
    if (EventUpdateInfo) UpdateInfo(true);
  }
  // 移動後
  private void GiaLocationChanged(object? sender, EventArgs e) {
    if (EventUpdateInfo) UpdateInfo(e);
  }
  // サイズ変更後
  private void GiaSizeChanged(object sender, SizeChangedEventArgs e) {
    // Bound consumers of RectGia are told of every size change.
    OnPropertyChanged(nameof(RectGia));
    // Any resize discards the wheel zoom ratio, so the next Control+wheel takes the new shape.
    StgsGia.AspectRatioWheel= null;
    if (EventUpdateInfo) UpdateInfo(e);
  }
  // 画像取得範囲を更新用
  private void UpdateInfo(object? obj) {
    // A string is shown as is, and true or false shows both lines or position only.
    // SizeChangedEventArgs shows the size, or both with InfoBoth, and other event args show the
    // position, or both. Null only clears. The computed cases put both lines in the tooltip.
    string? msg= null;
    string? ttp= null;
    bool both= true;
    if (obj!= null) {  // null ならクリアのみ
      if (obj is string text) { msg= text; ttp= text; }
      else {
        if (!IsLoaded) return;
        bool bySize;  // SizeChanged による
        SizeChangedEventArgs? sarg= null;
        if (obj is bool infoBoth) {
          both= infoBoth;
          bySize= false;
        }
        else {
          both= StgsGia.InfoBoth;
          sarg= obj as SizeChangedEventArgs; bySize= sarg!= null;
        }
        var th= StgsGia.BdrThickness;
        // When the event carries a changed side, its new size is used instead of Border0's, minus
        // the strip for height to match Border0.
        var wib= (bySize && sarg!.WidthChanged? sarg.NewSize.Width: Border0.ActualWidth)- th- th;
        var heb= (bySize && sarg!.HeightChanged? sarg.NewSize.Height- GdButton.ActualHeight: Border0.ActualHeight)- th- th;
        var pos= Border0.PointToScreen(Point0);
        var lex= pos.X+ th;
        var tpy= pos.Y+ th;
        // With ratio keeping, the size reads height：width.
        var size= StgsGia.KeepRatio? $"{heb:0}：{wib:0}": $"{wib:0} x {heb:0}";
        var move= $"{lex:0}, {tpy:0}";
        var moveSize= move+ "\r\n"+ size;
        msg= both? moveSize: bySize? size: move;
        ttp= moveSize;
      }
    }
    if (ShowButton) {
      TblkInfo.Text= msg;
      TblkInfo.UpdateLayout();
      var wi1= TblkInfo.ActualWidth+ TblkInfo.Margin.Left;
      // If the text overflows, it moves to the tooltip and both buttons hide. Otherwise Cancel
      // drops first, then OK, as width runs short.
      if (wi1+ SpButton.Margin.Right> ActualWidth) {  // 収まらなければチップで表示
        TblkInfo.Visibility= Visibility.Hidden;
        ToolTip= ttp;
        BtOk.Visibility= BtCancel.Visibility= Visibility.Collapsed;
      }
      else {
        TblkInfo.Visibility= Visibility.Visible;
        ToolTip= null;
        var wiOk= WiBt(BtOk);
        var wiCancel= WiBt(BtCancel);
        var wi2= wiOk+ wiCancel;
        var has2= wi1+ wi2+ SpButton.Margin.Left+ SpButton.Margin.Right< ActualWidth;
        BtCancel.Visibility= has2? Visibility.Visible: Visibility.Collapsed;
        var has1= wi1+ wiOk+ SpButton.Margin.Left+ SpButton.Margin.Right< ActualWidth;
        BtOk.Visibility= has1? Visibility.Visible: Visibility.Collapsed;
        // The button panel sits at the right while OK fits, otherwise at the left.
        SpButton.HorizontalAlignment= has1? HorizontalAlignment.Right: HorizontalAlignment.Left;
      }

      static double WiBt(Button x) => x.Width+ x.Margin.Left+ x.Margin.Right;
    }
    else ToolTip= ttp;
  }
  // メニュー表示
  private void MenuOpening(object sender, ContextMenuEventArgs e) {
    var cur= RectImage();

    var itms= MenuRestoreArea.Items;
    var history= MainWindow.History;
    int count= history.Count;
    var now= DateTime.Now;
    itms.Clear();
    bool anySame= false;

    for (int i= 0; i< count; i++) {
      // Newest history comes first; only desktop captures with an area are listed.
      var hist= history[count- 1- i];
      if (hist.Desktop && hist.Area is Rect vr) SetItem(vr, hist.Date);
    }
    // Without such entries the last captured area is offered; the area from the last show is
    // always added at the end.
    if (itms.Count== 0 && StgsGia.HistLast is { } hl1) SetItem(hl1.Area!.Value, hl1.Date, "画像範囲");
    SetItem(AreaClose, StgsGia.LastClose, "前回範囲");
    MenuRestoreArea.IsChecked= anySame;

    MenuOpeningRect= cur;
    bool anyMemSame= false;
    for (int i= 0; i< 10; i++) {
      if (SetMenuMemoryItem(i)) anyMemSame= true;
    }
    MenuMemory.IsChecked= anyMemSame;
    MemoryCount(out int areaCount, out int nameCount);
    MenuMemClearAll!.IsEnabled= areaCount!= 0 || nameCount!= 0;

    MenuKeepRatio.ToolTip= StgsGia.KeepRatio? AspectRatioStr(): (StgsGia.AspectRatioKeep!= 0? $"Shift+ 以前の縦横比({AspectRatioStr()})で保持": null);

    void SetItem(Rect ar, DateTime date, string? inf= null) {
      var ap= date.Date== now.Date? "HH:mm": date.Year== now.Year? "M/dd HH:mm": "yyyy/MM/dd HH:mm";
      var mdate= Util.Ago(date)+ $"（{date.ToString(ap)}）";
      var mrc= $"{Num0(ar.Left)},{Num0(ar.Top)} {Num0(ar.Width)}x{Num0(ar.Height)}";
      var sck= Util.sSck(itms.Count, true);
      var same= SameArea(ar, cur);
      anySame|= same;
      var smi= new MenuItem { Header= (inf?? mrc)+ $" (_{sck})", IsChecked= same, ToolTip= inf== null? mdate: mrc+ "\r\n"+ mdate, };
      // Each item captures its own rectangle and restores it with a history label.
      smi.Click+= (_, _) => RestoreArea(ar, inf?? ("履歴 "+ sck));
      itms.Add(smi);
    }
  }
  // 登録の数、内名前付きの数
  private void MemoryCount(out int areaCount, out int nameCount) {
    areaCount= 0; nameCount = 0;
    foreach(var cg in StgsGia.Memory) { if (cg.Rect.Width!= 0) ++areaCount; if (!string.IsNullOrEmpty(cg.Name)) ++nameCount; }
  }
  // ヘルプ
  private void MenuShowHelpClick(object sender, RoutedEventArgs e) => ShowHelp(Keyboard.Modifiers== ModifierKeys.Shift);
  #endregion
  #region 正方形
  private void RegularSquare(bool longSide) {
    var th= StgsGia.BdrThickness* 2;
    var actWi= ActualWidth;
    var actHe= ActualHeight;
    var wi= actWi- th;
    var he= (StgsGia.ShowButton? actHe- cdGdButtonHeight: actHe)- th;
    ref var square= ref StgsGia.Square;
    var kr= StgsGia.KeepRatio;
    if (kr) SetKeepRatio(false, false, false);
    // Toggles between a square and the shape saved in StgsGia.Square. A square whose width or
    // height matches the saved one regains the other side; a square with nothing saved, or not
    // matching, stays as it is. When the shape changes, released ratio keeping returns only with
    // UpdateRatio, taking the new ratio. When nothing changes, it always returns.
    if (wi== he) {  // 現在正方形であり、
      // A square that was never saved by this method has nothing to go back to; the ratio released
      // above is kept again.
      if (square.Width== 0) { if (kr) SetKeepRatio(true, false, false); return; }
      if (wi== square.Width || he== square.Height) { // 保存した値と同じなら、元に戻す
        if (wi== square.Width) Height= square.Height+ th+ (StgsGia.ShowButton? cdGdButtonHeight: 0);
        else Width= square.Width+ th;
        if (kr&& StgsGia.UpdateRatio) {
          StgsGia.AspectRatioKeep= square.Width/ square.Height;
          SetKeepRatio(true, false, false);
        }
      }
      else if (kr) SetKeepRatio(true, false, false);
    }
    else {  // 正方でなければ、現値を保存して正方とし、
      square.Width= wi;
      square.Height= he;
      var wider= wi> he;
      // longSide squares on the longer side: inner 300x200 becomes 300x300 by height, otherwise
      // 200x200 by width.
      if (longSide&& wider || !longSide&& !wider) Height= actHe+ wi- he;
      else Width= actWi+ he- wi;
      if (kr && StgsGia.UpdateRatio) {  // 保持していた縦横比を、正方の比率にする
        StgsGia.AspectRatioKeep= 1;
        SetKeepRatio(true, false, false);
      }
    }
  }
  #endregion
  #region アニメーション
  // 位置して拡大アニメーション
  private static bool Here;
  /// <summary>
  /// Storyboard built once by SetAni, holding the Left then Top animations; StopAniIf and
  /// SetAniEasing share it.
  /// </summary>
  private static Storyboard? StryHere;
  private static EGiaAnimate Reason;
  private static Rect RcTo;
  /// <summary>
  /// Whether the completion handler refreshes the info text.
  /// </summary>
  private static bool InfoCompleted;
  private void SetAni(Rect? st, Rect en, bool inf) {
    EventUpdateInfo= false;
    if (StryHere!= null && StryHere.GetCurrentState(this)== ClockState.Active) StryHere.Stop(this); // 起動中なら停止して各座標に初期値
    double wi= ActualWidth, he= ActualHeight;
    // Without a start, the start point centres the target size on the current window.
    var fm= (st== null)? new Rect(Left+ (wi- en.Width)/ 2, Top+ (he- en.Height)/ 2, wi, he): st.Value;
    // When Util.AdjustLocation reports a change, the start takes the adjusted point within the
    // work area.
    if (Util.AdjustLocation(fm.Location, en.Size, MoniInfo.RectWork, out var pnt)) fm.Location= pnt;
    RcTo= en;
    InfoCompleted= inf;
    // Built on first use only; later calls just set From, To, duration and delay.
    if (StryHere== null) {
      var dbAni1= new DoubleAnimation() { FillBehavior= FillBehavior.Stop };
      var dbAni2= new DoubleAnimation() { FillBehavior= FillBehavior.Stop };
      Name= "GiaHere";
      Storyboard.SetTargetName(dbAni1, "GiaHere");  // Name と同一でなければ報知される。
      Storyboard.SetTargetName(dbAni2, "GiaHere");
      Storyboard.SetTargetProperty(dbAni1, new PropertyPath(LeftProperty));
      Storyboard.SetTargetProperty(dbAni2, new PropertyPath(TopProperty));
      StryHere= new Storyboard();
      StryHere.Children.Add(dbAni1);   // この順序は参照する Children の添字に影響する
      StryHere.Children.Add(dbAni2);
      SetAniEasing();
      // FillBehavior.Stop returns Left and Top to their base values when the clock ends, so the
      // handler sets the final position explicitly.
      void onCompleted(object? s1, EventArgs e1) {
        Here= false;
        Left= RcTo.Left;
        Top= RcTo.Top;
        if (HideOthers) HideAll(true, Stgs.MakeColor.TsStgs.HideCapture, false);
        if (InfoCompleted) UpdateInfo(true);
        EventUpdateInfo= true;
      }
      StryHere.Completed+= onCompleted;
      // 名前空間に登録は、Storyboard.SetTargetName と同じにすべし。
      RegisterName("GiaHere", this);
    }
    // Duration is path length over HereSpeed, e.g. moving 300 across and 400 down at speed 1000
    // takes 0.5 s, starting after HerePause seconds.
    StryHere.BeginTime= TimeSpan.FromSeconds(StgsGia.HerePause);
    var wi2= en.Left- fm.Left; var he2= en.Top- fm.Top;
    var dist= Math.Sqrt(wi2* wi2+ he2* he2);
    var dur= new Duration(TimeSpan.FromSeconds(dist/ StgsGia.HereSpeed));
    var aniLeft= (DoubleAnimation)StryHere.Children[0]; aniLeft.From= fm.Left; aniLeft.To= en.Left; aniLeft.Duration= dur;
    var aniTop= (DoubleAnimation)StryHere.Children[1]; aniTop.From= fm.Top; aniTop.To= en.Top; aniTop.Duration= dur;
    // Only the position animates: the end size is applied at once, and the base position is set to
    // the start.
    Left= fm.Left; Top= fm.Top; Width= en.Width; Height= en.Height;
  }
  #endregion
  #region ドラッグ移動

  // 押した時
  private void GiaMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
    MouseDownPos= e.GetPosition(this);
    Mouse.Capture(this);  // MouseLeftButtonUp を取りこぼさないように
  }
  // 離した時は解除
  private void GiaMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
    MouseDownPos= null;
    Mouse.Capture(null);
  }
  // 押しながら移動。画面内に収める
  private void GiaMouseMove(object sender, MouseEventArgs e) {
    if (MouseDownPos!= null && e.LeftButton== MouseButtonState.Pressed) {
      var pos= MouseDownPos.Value;
      var nw= e.GetPosition(this);
      ref var moni= ref MoniInfo.RectMoni;
      var th= StgsGia.BdrThickness;
      // The window follows the cursor offset, clamped so the inner area stays on the monitor.
      var x= Math.Min(Math.Max(Left+ nw.X- pos.X, moni.Left- th), moni.Right- ActualWidth+ th);
      var y= Math.Min(Math.Max(Top+ nw.Y- pos.Y, moni.Top- th), moni.Bottom- Border0.ActualHeight+ th);
      Left= x; Top= y;
    }
    else Mouse.Capture(null);
  }
  #endregion
  #region 入力
  internal static string EaseName(char eas) => eas.ToString();

  internal static double DpiUnScale(double v) => DpiUnS(v);
  internal static Rect ToRect(ref NativeMethods.RECT r) => new(DpiUnScale(r.Left), DpiUnScale(r.Top), DpiUnScale(r.Width), DpiUnScale(r.Height));
  internal static string PosName(int n1) => n1!= 0? "「位置Y」": "「位置X」";

  internal static void SetInputPos(MsgBoxB mb) {
    mb.Top= cdOutScreen;  // 表示位置を決めるまで画面外に置く
    void onshow(object? s1, EventArgs e1) { SetDialogLoc(mb, mb.Data.Owner, StgsGia.InputPos); }
    // The box's last position is saved for the next input box and also into Stgs.LocCom.
    void onclose(object? s1, System.ComponentModel.CancelEventArgs e1) { var ptmb= new Point(mb.Left, mb.Top); StgsGia.InputPos= ptmb; Stgs.LocCom= ptmb; }
    mb.ContentRendered+= onshow; mb.Closing+= onclose;
  }

  // 画像範囲の入力表示
  private void InputArea(bool endv) {
    // Only one input box exists at a time; an open one is replaced.
    MBoxInputArea?.Close();
    string msg1;
    string cur1;
    Rect rci1;

    cur1= CurMsg(endv, out rci1);
    string? aspr= null;
    if (StgsGia.KeepRatio) {
      var itm= Util.SplitMenuText(MenuUpdateRatio, out var _);
      aspr= $"\r\n現在「{Util.SplitMenuText(MenuKeepRatio, out var _)}」"+ (StgsGia.UpdateRatio? $"と「{itm}」が設定中です。このため範囲を設定すると縦横比を更新します。": $"が設定中ですが「{itm}」は未設定です。このため範囲を設定すると縦横比の保持は解除します。")+ "\r\n";
    }
    msg1= "画像範囲を入力し Enter キー、または［適用］を押すと反映します。\r\n\r\n"+
      "書式は「位置X、位置Y、幅、高さ」です。なお表示中も直接調整できます(この表示に反映するには［更新］を押します)。"+
      "位置X、位置Y に -0 を含め負の値を入力すると画面の右端、下端からの位置にします。\r\n" +
      "幅、高さでは文字 A-G,K,R で比率を指定することもできます。A は白銀比(√2:1)、B は黄金比、C は 4:3、D は 3:2、E は 16:9、F は 1:1、G は画面の比率、K は現在の縦横比、R は元の縦横比です。文字 V を付けると縦長(逆数倍)にします。\r\n"+ aspr+ "\r\n空白にした項目は変更しません。コンマを含めてすべて空白にすると元の値「"+ cur1+"」に戻します。";

    MsgBoxB.MBData m= new() { Owner= this, Msg= msg1, Title= "画像範囲入力",
                      TBox= cur1, Btns= MsgBoxB.MBBtns.Custom,
                      BtnsS= ["適用", "更新", "閉じる"], Modal= false, MsgImg= MsgBoxB.MBImage.None,
                      Pos= new MsgBoxB.MBDlg(SetInputPos),
                      OnNew= new MsgBoxB.MBDlg(SetInputNew),
                      OnBtClick= InputBtClick,
                      Tag= rci1,
                    };

    MsgBoxB.MBox(m);
  }
  // 現範囲の入力文字列。end1 なら右端、下端からの位置
  private string CurMsg(bool end1, out Rect rci) {
    var moni= MoniInfo.RectMoni;
    rci= RectImage();
    // End-relative values put the inner right edge against the monitor's right, e.g. a right edge
    // of 1900 on a monitor ending at 1920 gives -20. Zero is written as -0 to keep that meaning.
    var x= end1? rci.Left+ rci.Width- moni.Right: rci.Left;
    var y= end1? rci.Top+ rci.Height- moni.Bottom: rci.Top;
    return (end1&& x== 0? "-0": Num1(x))+", "+
           (end1&& y== 0? "-0": Num1(y))
              +", "+Num1(rci.Width)+", "+Num1(rci.Height);
  }

  // 範囲入力のボタン。適用、更新(Shift+ 右端下端からの値、Control+ 入力部だけ)、閉じる
  private void InputBtClick(MsgBoxB mb, object sender, RoutedEventArgs e) {
    var mod= Keyboard.Modifiers;
    // The middle button refreshes the box: Control rewrites only the text box, otherwise the box
    // is reopened. Shift picks end-relative values.
    if (sender== mb.BtB) {
      if (mod.HasFlag(ModifierKeys.Control)) mb.TbMsg.Text= CurMsg(mod.HasFlag(ModifierKeys.Shift), out _);
      else InputArea(mod.HasFlag(ModifierKeys.Shift));
      return;
    }
    if (sender!= mb.BtA) { mb.Close(); return; }
    var org= (Rect)mb.Data.Tag;
    var txt= Util.NormalizeString(mb.TbMsg.Text);
    // Input of only commas, ideographic commas and blanks restores the area captured when the box
    // opened.
    if (txt.Replace(",", "").Replace("、", "").Trim().Length== 0) { RestoreArea(org, false); return; }  // すべて空白なら元の値に
    var sa= txt.Split(',', '、');
    if (sa.Length> 4) { MsgBoxB.MBox(mb, "値が多過ぎます。書式は「位置X、位置Y、幅、高さ」です。"); return; }
    var moni= MoniInfo.RectMoni;
    var cur= RectImage();
    // Fields start as the current area, so blank fields keep their value.
    double[] va= [cur.Left, cur.Top, cur.Width, cur.Height];
    var neg= new bool[2];
    double? ratio= null;
    int ri= 0;
    for (int i= 0; i< sa.Length; i++) {
      var s= sa[i].Trim().ToUpper();
      if (s.Length== 0) continue;  // 空白は変更しない
      var name= i< 2? PosName(i): i== 2? "「幅」": "「高さ」";
      // A letter in width or height gives a ratio. Only one of the two may carry one, and V
      // inverts it for portrait.
      if (i>= 2 && char.IsLetter(s[0])) {  // 比率。V で縦長
        var v= s.EndsWith("V");
        double r= (v? s.Substring(0, s.Length- 1): s) switch {
          "A"=> Math.Sqrt(2), "B"=> (1+ Math.Sqrt(5))/ 2, "C"=> 4/ 3d, "D"=> 3/ 2d, "E"=> 16/ 9d, "F"=> 1,
          "G"=> moni.Width/ moni.Height, "K"=> CurrentRatio(), "R"=> org.Width/ org.Height, _=> 0 };
        if (r== 0 || ratio!= null) { MsgBoxB.MBox(mb, $"{name}の比率「{sa[i].Trim()}」が不正です。比率は幅か高さの一方に指定します。"); return; }
        ratio= v? 1/ r: r;
        ri= i;
        continue;
      }
      // Parsed values go straight into va; width and height must be positive.
      if (!double.TryParse(s, out va[i]) || i>= 2 && va[i]<= 0) { MsgBoxB.MBox(mb, $"{name}の値「{sa[i].Trim()}」が不正です。"); return; }
      if (i< 2) neg[i]= s[0]== '-';
    }
    // The ratio derives its own field from the other, e.g. height 300 with E in width gives width
    // 533.3.
    if (ratio is double ra) { if (ri== 2) va[2]= va[3]* ra; else va[3]= va[2]/ ra; }
    // 負の位置は右端、下端から
    if (neg[0]) va[0]= moni.Right+ va[0]- va[2];
    // A negative position counts from the monitor's end, e.g. Y -0 with height 200 and monitor
    // bottom 1080 gives top 880. X above works the same way with the right edge.
    if (neg[1]) va[1]= moni.Bottom+ va[1]- va[3];
    RestoreArea(new Rect(va[0], va[1], va[2], va[3]), false);
  }

  // マウス位置のウインドウの範囲にする。mod なし：Dwm EXTENDED_FRAME_BOUNDS、Shift：rcWindow、Control：rcClient
  private void SetMouseLocWindowArea(ModifierKeys mod, out string? msg) {
    msg= null;
    var hWnd= MainWin.GetMouseLocWindow(false, false);
    if (hWnd== IntPtr.Zero) { msg= "マウス位置にウインドウがありません。"; return; }
    NativeMethods.RECT rc;
    if (mod== ModifierKeys.None) {
      var hr= NativeMethods.DwmGetWindowAttribute(hWnd, NativeMethods.DWMWA.EXTENDED_FRAME_BOUNDS, out rc, SzRECT);
      // A failing HRESULT becomes the message the key handler shows.
      if (hr!= 0) { msg= "DwmGetWindowAttribute(EXTENDED_FRAME_BOUNDS): "+ Util.sWin32Error(hr); return; }
    }
    else {
      var wi= new NativeMethods.WINDOWINFO() { cbSize= NativeMethods.WINDOWINFO.SizeOf };
      if (!NativeMethods.GetWindowInfo(hWnd, ref wi)) { msg= "GetWindowInfo(): "+ Util.sWin32Error(); return; }
      rc= mod== ModifierKeys.Shift? wi.rcWindow: wi.rcClient;
    }
    RestoreArea(ToRect(ref rc), "ウインドウ範囲");
  }

  internal static void SetInputNew(MsgBoxB mb) {
    // On load the box becomes the tracked input box, letting InputArea and GiaClosing close it.
    RoutedEventHandler onload= (s, e) => { // 位置決めと参照のため。
      MBoxInputArea= mb;
      mb.BtB.ToolTip= "Shift+ 右端下端からの値\r\nControl+ 入力部だけ更新";
    };
    mb.Loaded+= onload;
  }

  // 整数の文字列に
  internal static string Num0(double d) => d.ToString("0");
  #endregion
}
