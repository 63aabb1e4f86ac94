/*
 * Ten memory slots in StgsGia.Memory each hold an image rectangle, an optional name and a
 * registration time. The window menu gets one item per slot plus clear-all and sort submenus, and
 * both menu clicks and digit keys reach Memory, whose modifier chooses restore, register, clear or
 * rename. A slot is empty when its rectangle width is zero, a rule shared by the menu, sort and
 * count code. The file also holds size helpers for the current ratio, minimum size, and wheel
 * moves and zooms.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Library;
using static WinImage.MainWindow;

namespace WinImage;
/// <summary>
/// メモリ
/// </summary>
partial class GetImageArea: Window {
  #region メモリ
  // ウインドウメニュー作成時
  private void SetMenuMemory() {
    for (int i= 0; i< 10; i++) {
      // Items 0–9 are the slots in order, and SetMenuMemoryItem looks them up by the same index.
      var item= new MenuItem() { Tag= i }; item.Click+= (sndr, rea) => Memory(Keyboard.Modifiers, (int)((MenuItem)sndr).Tag); MenuMemory.Items.Add(item);
    }
    MenuMemory.Items.Add(new Separator());
    MenuMemClearAll= new() { Header= "すべて消去 (_E) …" };
    MenuMemClearAll.Click+= (s, e) => {
      MemoryCount(out int areaCount, out int nameCount);
      var hasArea= areaCount!= 0; var hasName= nameCount!= 0;
      var both= hasArea && hasName;
      // With both areas and names, Yes clears both and No clears areas only; otherwise OK clears
      // whichever kind exists.
      var msgA= hasArea&& hasName? $"すべてのメモリの値を消去します。（範囲 {areaCount} 件、名前 {nameCount} 件）\r\n"+"名前を含めて消去しますか？":
                hasArea? $"すべての登録済みメモリの範囲（{areaCount} 件）を消去します。":
                     $"すべての登録済みメモリの名前（{nameCount} 件）を消去します。";
      var btns= both? MsgBoxB.MBBtns.YesNoCancel: MsgBoxB.MBBtns.OKCancel;
      var res= MsgBoxB.MBox(this, msgA, btns, MsgBoxB.MBImage.Question, MsgBoxB.MBDBtn.Bt2);
      bool clearName;
      switch (res) {
        case MsgBoxB.MBResult.OK: case MsgBoxB.MBResult.Yes: clearName= true; break;
        case MsgBoxB.MBResult.No: clearName= false; break;
        default: return;  // Cancel または閉じた
      }
      // Zero width empties a slot while its position and date remain.
      for (int i= 0; i< StgsGia.Memory.Length; i++) { ref var it2= ref StgsGia.Memory[i]; it2.Rect.Width= 0; if (clearName) it2.Name= null; }
    };
    MenuMemory.Items.Add(MenuMemClearAll);
    var sortMenu= new MenuItem() { Header= "並べ替え (_S)", ToolTip= "（注意）キーも変わる" };
    MenuMemory.Items.Add(sortMenu);
    void add(string hdr, char cs, string tp) { var itm= new MenuItem() { Header= $"・{hdr} (_{cs})", Tag= cs, StaysOpenOnClick= true, ToolTip= tp }; itm.Click+= SortClick; sortMenu.Items.Add(itm); }
    var tpcr= "Shift+ 逆順";
    add("位置 X", 'X', tpcr);
    add("位置 Y", 'Y', tpcr);
    add("距離", 'L', "画面左上隅からの\r\n"+ tpcr);
    add("幅", 'W', tpcr);
    add("高さ", 'H', tpcr);
    add("面積", 'S', tpcr);
    add("登録日時", 'D', tpcr);
    add("名前", 'N', tpcr);
    sortMenu.Items.Add(new Separator());
    add("元に戻す", 'R', tpcr+ "、Control+ 最初の並び");
    var closeItem= new MenuItem() { Header= "メニューを閉じる (_C)" };
    closeItem.Click+= (s, e) => { sortMenu.IsSubmenuOpen= false; ContextMenu.IsOpen= false; };
    sortMenu.Items.Add(closeItem);

    void SortClick(object sndr, RoutedEventArgs rea) {  // 並べ替え。Control+ R で初回の並びに
      var mdf= Keyboard.Modifiers;
      MemSortInvert= mdf.HasFlag(ModifierKeys.Shift);
      MemSortKind = (char)((MenuItem)sndr).Tag;
      var mems= StgsGia.Memory;
      // Control+R sorts by the initial order ('I') instead of the order before the last sort.
      if (MemSortKind== 'R' && mdf.HasFlag(ModifierKeys.Control)) MemSortKind = 'I';
      // Each entry's index is stashed before sorting, because the sort moves the entries
      // themselves; a later 'R' compares these values. Menu items are refreshed afterwards, since
      // slot keys follow positions.
      for (int i= 0; i< mems.Length; i++) { ref var it= ref mems[i]; it.OrderPrevW= i; }
      Array.Sort(StgsGia.Memory, MemComp);
      for (int i= 0; i< mems.Length; i++) { ref var it= ref mems[i]; it.OrderPrev= it.OrderPrevW; SetMenuMemoryItem(i); } // 並べなおす前の位置を次の並びにも反映
    }
  }
  // メニュー項目、表示状態
  private bool SetMenuMemoryItem(int idx) {
    var itms= MenuMemory.Items;
    var mem= StgsGia.Memory[idx];
    var named= !string.IsNullOrEmpty(mem.Name);
    var name= named? mem.Name: null;
    var empty= mem.Rect.Width== 0;
    var itm= (MenuItem)itms[idx];
    // The header shows the name if any, then the unregistered text for an empty slot or the
    // rectangle for an unnamed one, then the slot digit as access key.
    itm.Header= (named? name+ " ": null)+ (empty? "未登録": named? null: mem.ToString())+ $" (_{idx})";
    itm.Tag = idx;
    var tp= "Shift+ 登録";
    if (!empty) {  
      DateTime now= DateTime.Now, date= mem.Date;
      // The date drops parts shared with today: time only for today, month and day within this
      // year, and the full date otherwise.
      var ap= date.Date== now.Date? "HH:mm": date.Year== now.Year? "M/dd HH:mm": "yyyy/MM/dd HH:mm";
      tp= (named ? $"{mem}\r\n" : null) + "復元します。\r\nShift+ 更新、Control+ 消去\r\n登録 " + Util.Ago(mem.Date, now) + " " + date.ToString(ap);
    }
    itm.ToolTip = tp;
    // An item is checked when its area matches, within 0.1, the one recorded as the menu opened.
    itm.IsChecked = !empty&& SameArea(mem.Rect, MenuOpeningRect);
    return itm.IsChecked;
  }
  private int MemComp(CGiaMemory mA, CGiaMemory mB) {
    int CompName() {
      var nA = string.IsNullOrEmpty(mA.Name)? null: mA.Name;
      var nB = string.IsNullOrEmpty(mB.Name)? null: mB.Name;
      // Named entries come before unnamed ones; two unnamed entries compare equal.
      return nA== null? nB== null? 0: 1: nB== null? -1: mA.Name.CompareTo(mB.Name);
    }
    // Squared distance from the screen origin orders the same as true distance without needing a
    // root.
    static double Loc(double va, double vb) => va* va+ vb* vb;
    static double Siz(double va, double vb) => va* vb;

    int b= 0; // サイズの無い登録は最後に固める
    if (MemSortKind!= 'R'&& MemSortKind!= 'I') {
      var emptyA= mA.Rect.Width== 0; var emptyB= mB.Rect.Width== 0;
      // Except for 'R' and 'I', empty slots go last regardless of inversion and are ordered among
      // themselves by name.
      if (emptyA) { if (!emptyB) return 1; else return CompName(); } else { if (emptyB) return -1; }
    }
    switch (MemSortKind) {
      case 'X': b= mA.Rect.Left.CompareTo(mB.Rect.Left); break;
      case 'Y': b= mA.Rect.Top.CompareTo(mB.Rect.Top); break;
      case 'L': b= Loc(mA.Rect.Left, mA.Rect.Top).CompareTo(Loc(mB.Rect.Left, mB.Rect.Top)); break;
      case 'W': b= mA.Rect.Width.CompareTo(mB.Rect.Width); break;
      case 'H': b= mA.Rect.Height.CompareTo(mB.Rect.Height); break;
      case 'S': b= Siz(mA.Rect.Width, mA.Rect.Height).CompareTo(Siz(mB.Rect.Width, mB.Rect.Height)); break;
      case 'D': b= mA.Date.CompareTo(mB.Date); break;
      case 'N': b= CompName(); break;
      case 'R': b= mA.OrderPrev.CompareTo(mB.OrderPrev); break;
      case 'I': b= mA.OrderIni.CompareTo(mB.OrderIni); break;
      default: if (CMy.DevEnv) MsgBoxB.MBox($"{nameof(MemComp)}(): Illegal ID. {MemSortKind}", "DEVENV"); return 0;
    }
    // Ties fall back to name order, which inversion does not reverse.
    return (b== 0 && MemSortKind!= 'N')? CompName(): (MemSortInvert? b* -1: b);
  }
  // 各メモリの登録処理
  private bool Memory(ModifierKeys mod, int idx) {
    ref var mem= ref StgsGia.Memory[idx];
    var empty= mem.Rect.Width== 0;
    CGiaMemory memCopy= mem;  // 参照変数は、ローカル関数内で適用できない
    string MemH() => string.IsNullOrEmpty(memCopy.Name)? $"メモリ {idx}": memCopy.Name;
    switch (mod) {
      case ModifierKeys.None:
        if (empty) {
          System.Media.SystemSounds.Beep.Play();
          string h= MemH();
          UpdateInfo(h+ "\r\n未登録");
          string msgN= "「"+ h+ "」は未登録です。\r\n現在の範囲を登録しますか？";
          // Yes registers through the Shift path, and that path's result is returned.
          return MsgBoxB.MBox(this, msgN, MsgBoxB.MBBtns.YesNo, MsgBoxB.MBImage.Question)!= MsgBoxB.MBResult.Yes? false: Memory(ModifierKeys.Shift, idx);
        }
        RestoreArea(mem.Rect, MemH());
        break;
      case ModifierKeys.Shift:
        var th= StgsGia.BdrThickness;
        var thth= th+ th;
        // The stored rectangle is the inner area in screen units, with the border excluded.
        var rc2= new Rect(Left+ th, Top+ th, Border0.ActualWidth- thth, Border0.ActualHeight- thth);
        if (!empty) { 
          var rc1= mem.Rect;
          var now= DateTime.Now;
          var date= mem.Date;
          var ap= date.Date== now.Date? "HH:mm": date.Year== now.Year? "M/dd HH:mm": "yyyy/MM/dd HH:mm";
          // Re-registering asks for confirmation, showing the old rectangle and its age; Cancel
          // leaves the slot unchanged and returns false.
          string msgN= $"「"+ MemH()+ $"」は登録済みです。更新します。\r\n\r\n"+ (rc1== rc2? "範囲は登録済みと同じです。\r\n": null) + "登録済みの範囲 " + V(rc1.Left) + ", " + V(rc1.Top) + "  " + V(rc1.Width) + " x " + V(rc1.Height) + "\r\n登録 " + Util.Ago(mem.Date, now) + " " + date.ToString(ap);
          if (MsgBoxB.MBox(this, msgN, MsgBoxB.MBBtns.OKCancel)!= MsgBoxB.MBResult.OK) return false;
        }
        UpdateInfo(MemH()+ "\r\n"+ (empty? "登録": mem.Rect== rc2? "同値": "更新"));
        mem.Rect= rc2;
        mem.Date= DateTime.Now;
        break;
      case ModifierKeys.Control:
        // The name and date stay; only the area is emptied.
        mem.Rect.Width= 0;
        UpdateInfo(MemH()+ "\r\n"+ (empty? "既未登録": "消去"));
        break;
      case ModifierKeys.Control| ModifierKeys.Shift:
        string msg= $"メモリ {idx} に付ける名前を入力します。\r\n"+ "（参考）名前は単に使用者が識別しやすくするためのものです。";
        MsgBoxB.MBData mbd= new() { Owner= this, Msg= msg,
                                    TBox= mem.Name?? "",
                                    Btns= MsgBoxB.MBBtns.OKCancel, MsgImg= MsgBoxB.MBImage.None,
                                    OnBtClick= BtClick,
                                    TopZ= MsgBoxB.MBTopZ.None,
                                  };
        // Tag is filled by BtClick only on an accepted OK of at most 10 characters.
        if (MsgBoxB.MBox(mbd)== MsgBoxB.MBResult.OK) mem.Name= (string)mbd.Tag;
        static void BtClick(MsgBoxB mb, object? sndr, RoutedEventArgs rea) {
          const int cNamMax= 10;
          var ok= sndr== mb.BtA;
          if (ok) { // 文字数の不正は、入力を促して終了させず
            string txt= mb.TbMsg.Text; if (txt.Length> cNamMax) { MsgBoxB.MBox(mb, $"長過ぎます。最大文字数は {cNamMax} です。"); return; }
            mb.Data!.Tag= txt;
          }
          mb.MessageBoxResult= ok? MsgBoxB.MBResult.OK: MsgBoxB.MBResult.Cancel;
          mb.Close();
        }

        break;
      // Other modifier sets beep and return false.
      default: System.Media.SystemSounds.Beep.Play(); return false;
    }
    return true;
  }
  // メモリの並べ替え式
  private char MemSortKind;
  private bool MemSortInvert;

  private MenuItem? MenuMemClearAll;
  // メニューを開いた時の範囲
  private Rect MenuOpeningRect;

  // メッセージ用の整数文字列
  private static string V(double v) => $"{v:0}";
  #endregion
  #region サイズ
  // 現比率
  private double CurrentRatio() {
    var th= StgsGia.BdrThickness* 2;
    var hButton= StgsGia.ShowButton? cdGdButtonHeight: 0;
    // E.g. a 304x204 window with thickness 2 and no buttons gives 300/200 = 1.5.
    return (ActualWidth- th)/ (ActualHeight- th- hButton);
  }
  /// <summary>
  /// With clear, both minimums drop to zero so a resize is not blocked. Otherwise one unit must
  /// stay inside the borders, plus the strip.
  /// </summary>
  private void SetMinSize(bool clear= false) {
    double mWidth= 0, mHeight= 0;
    if (!clear) {
      mWidth= StgsGia.BdrThickness* 2+ 1;
      mHeight = StgsGia.ShowButton ? mWidth + cdGdButtonHeight : mWidth;
    }
    MinWidth= mWidth;
    MinHeight= mHeight;
  }

  internal static string Num1(double v) => v.ToString("0.#");
  // ホイールで上下左右へ移動、または中央に固定して拡大縮小
  private void GiaPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
    var md= Keyboard.Modifiers;
    // Integer division means a 120 notch moves 1 unit and deltas under 100 move nothing.
    var del= e.Delta/ 100;
    ref var mrc= ref MoniInfo.RectMoni;
    var th= StgsGia.BdrThickness;
    var thtw= th+ th;
    switch (md) {
      case ModifierKeys.None:
        // The plain wheel moves up or down and Shift moves sideways, each only while the inner
        // area stays on the monitor.
        if (Top- del+ th>= mrc.Top && Top- del+ Border0.ActualHeight- th<= mrc.Bottom) Top-= del;
        break;
      case ModifierKeys.Shift:
        if (Left- del+ th>= mrc.Left && Left- del+ ActualWidth- th<= mrc.Right) Left-= del;
        break;
      case ModifierKeys.Control:  // Wheel の移動で中央にして上下左右に変更
        var bh= StgsGia.ShowButton;

        var wi= ActualWidth- thtw;
        var heBody= bh? ActualHeight- cdGdButtonHeight: Height;
        var he= heBody- thtw;

        var le= Left+ th;
        var tp= Top+ th;
        ref var wheelRatio= ref StgsGia.AspectRatioWheel;
        // The zoom ratio comes from StgsGia.AspectRatioWheel when it is set, else from the current
        // area, and is stored after the step; GiaSizeChanged clears it.
        var ar= wheelRatio?? wi/ he;

        double ww, wh, wl, wt;
        // The longer side grows by twice the delta and the other follows the ratio, centred, e.g.
        // area 300x200 with delta 1 gives 302x201.33, left 1 less and top 0.67 less.
        if (wi> he) {
          ww= wi+ del+ del;
          wh= ww/ ar;
          wl= le- del;
          wt= tp- (wh- he)/ 2;
        }
        else {
          wh= he+ del+ del;
          ww= wh* ar;
          wl= le- (ww- wi)/ 2;
          wt= tp- del;
        }
        if (ww> 0 && wh> 0) {
          EventUpdateInfo= false;
          if (wl>= mrc.Left && wl+ ActualWidth<= mrc.Right) Left= wl- th;
          if (wt>= mrc.Top && wt- th+ Border0.ActualHeight- th<= mrc.Bottom) Top= wt- th;

          Width= ww+ thtw;
          Height= (bh? wh+ cdGdButtonHeight: wh)+ thtw;

          // Afterwards the window is pushed back so the inner area lies within the monitor.
          if (Left+ th< mrc.Left) Left= mrc.Left- th;
          else if (Left+ ActualWidth- th> mrc.Right) Left= mrc.Right- ActualWidth+ th;

          if (Top+ th< mrc.Top) Top= mrc.Top- th;
          else if (Top+ Border0.ActualHeight- th> mrc.Bottom) Top= mrc.Bottom- Border0.ActualHeight+ th;

          EventUpdateInfo= true;
          UpdateInfo(true);
        }
        wheelRatio= ar;
        break;
      case ModifierKeys.Control| ModifierKeys.Shift:
        // Control+Shift changes only the width, by the delta units.
        Width= ActualWidth+ del;
        break;
      default: return;
    }
    e.Handled= true;
  }
  #endregion
}
