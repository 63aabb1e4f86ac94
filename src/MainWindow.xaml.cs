/*
 * Exposes WPF binding properties for the main window that mostly read and write the shared
 * settings object Stgs, plus some per-window capture fields, and raise change notifications.
 * Because Stgs is shared, most setters store the value and then call OnPropertyChangedAllMw or
 * loop over LsMain, so every open main window refreshes its menus and checks. Some setters also
 * push the change on to the color list, the MakeColor window, open message boxes, the color-name
 * dictionaries or the saved data path. The capture setters keep option combinations consistent:
 * turning on shadow, stack or process capture moves capture away from Direct or PrintWindow and
 * clears ClientArea, and turning on ClientArea clears those three. Getters paired with an empty
 * setter ignore writes, so their value comes only from the getter.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Library;
using static Library.NativeMethods;
using static Library.Util;
using static System.Environment;
using static System.Math;
using static System.Net.WebUtility;
using static System.Windows.Input.Key;
using static System.Windows.Input.Keyboard;
using static System.Windows.Input.ModifierKeys;
using static System.Windows.MessageBoxButton;
using static System.Windows.MessageBoxImage;
using static System.Windows.SystemCommands;
using static System.Windows.Visibility;

namespace WinImage;


// MW クラス ※プロパティバインドなど

public partial class MainWindow {
  #region プロパティ バインド 取得側 ; Bind.Path=***

  // ***Text は操作される側 (通常コンボボックス)

  // ***モコ 結果表示の MW 最前面／最背面
  public bool PickHide { get => Stgs.PickHide;        set { Stgs.PickHide          = value; OnPropertyChangedAllMw(); } }
  // ***モコ 結果表示を元に戻したときの最前面／最背面
  public bool PickShowCurrent { get => Stgs.PickShowCurrent; set { Stgs.PickShowCurrent = value; OnPropertyChangedAllMw(); } }

  // ***モコ 結果表示の MW 最前面／最背面
  public bool MeasContinue { get => Stgs.MeasContinue;        set { Stgs.MeasContinue          = value; OnPropertyChangedAllMw(); } }
  public bool MeasHide { get => Stgs.MeasHide;        set { Stgs.MeasHide          = value; OnPropertyChangedAllMw(); } }
  // ***モコ 結果表示を元に戻したときの最前面／最背面
  public bool MeasShowCurrent { get => Stgs.MeasShowCurrent; set { Stgs.MeasShowCurrent = value; OnPropertyChangedAllMw(); } }

  // ***モコ 色リスト表示
  public bool ShowColorListPick {
    // Returning early on an unchanged value keeps repeated binding writes from reopening the list
    // or notifying again.
    get => Stgs.ShowColorListPick;
    set {
      if( value == Stgs.ShowColorListPick ) return;
      Stgs.ShowColorListPick = value;

      if( value ) {
        if( PickMeasure.HasFlag( EPickMeasure.Color ) ) {
          // Showing is posted at Background priority. The area from this window and MakeColor is
          // computed when the post runs, and only while color picking is active.
          Dispatcher.BeginInvoke( DispatcherPriority.Background, new Action( () => {
            // 単色化隠し中は単色化のみ
            var recArea = RectArea( this, MakeColor );
            ShowPickColorList( this, recArea );
          } ) );
        }
      } else { // false -> 隠す
        // ColorList may be null; the null-conditional with == true skips hiding when there is no
        // list or it is already hidden.
        if( ColorList?.IsVisible == true ) HideColorListIf();
      }

      OnPropertyChangedAllMw();
    }
  }

  // ***モコ 色リスト表示 単色化
  public bool ShowColorListMake {
    get => Stgs.ShowColorListMake;
    set {
      // Unlike ShowColorListPick there is no early return, so every write either shows or hides
      // the list again.
      Stgs.ShowColorListMake = value;

      OnPropertyChanged();
      if( value ) {
        // While the running command is MakeColor, the list area comes from MakeColor alone;
        // otherwise it is taken from this window and MakeColor.
        var recArea = CArg.Cmd == ECmd.MakeColor ? RectArea( MakeColor ) : RectArea( this, MakeColor );
        ShowPickColorList( this, recArea );
      } else {
        if( ColorList?.IsVisible == true ) HideColorListIf();
      }
    }
  }

  // ***モコ 色リスト カラー名解像度 カラー名表示の有無
  public bool ShowColorName { get => Stgs.ColorName != EColorName.None; set { } }

  // ***ヘデ 色リストのカラー名表示
  public bool ColorNameNone {
    // ColorNameNone, ColorNameMatch and ColorNameNear act as one radio group over Stgs.ColorName.
    // Clearing None selects Near, while clearing Match or Near falls back to None.
    get => Stgs.ColorName == EColorName.None;
    set {
      Stgs.ColorName = value ? EColorName.None : EColorName.Near;
      // All four group flags and the pick-color tip are refreshed in every main window, since they
      // all read the same Stgs.ColorName.
      foreach( var mw in LsMain ) {
        mw.OnPropertyChanged( nameof( ShowColorName ) );
        mw.OnPropertyChanged( nameof( ColorNameNone ) );
        mw.OnPropertyChanged( nameof( ColorNameMatch ) );
        mw.OnPropertyChanged( nameof( ColorNameNear ) );
        mw.OnPropertyChanged( nameof( BtPickColorTip ) ); // 「ある色」の更新
      }
    }
  }

  // ***ヘデ 色リストのカラー名表示「一致」
  public bool ColorNameMatch {
    get => Stgs.ColorName == EColorName.Match;
    set {
      Stgs.ColorName = value ? EColorName.Match : EColorName.None;
      foreach( var mw in LsMain ) {
        mw.OnPropertyChanged( nameof( ShowColorName ) );
        mw.OnPropertyChanged( nameof( ColorNameNone ) );
        mw.OnPropertyChanged( nameof( ColorNameMatch ) );
        mw.OnPropertyChanged( nameof( ColorNameNear ) );
        mw.OnPropertyChanged( nameof( BtPickColorTip ) ); // 「ある色」の更新
      }
    }
  }

  // ***ヘデ 色リストのカラー名表示「近似」
  public bool ColorNameNear {
    get => Stgs.ColorName == EColorName.Near;
    set {
      Stgs.ColorName = value ? EColorName.Near : EColorName.None;
      foreach( var mw in LsMain ) {
        mw.OnPropertyChanged( nameof( ShowColorName ) );
        mw.OnPropertyChanged( nameof( ColorNameNone ) );
        mw.OnPropertyChanged( nameof( ColorNameMatch ) );
        mw.OnPropertyChanged( nameof( ColorNameNear ) );
        mw.OnPropertyChanged( nameof( BtPickColorTip ) ); // 「ある色」の更新
      }
    }
  }

  // ***ヘデ 日本の伝統色
  public bool ColorDictJapan {
    // Setting true ORs the Japan bit in and false masks it out; with Japan|Windows, clearing this
    // leaves Windows. The same pattern applies to the other dictionary flags below.
    get => Stgs.ColorDict.HasFlag( EColorDict.Japan );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.Japan ) : ( Stgs.ColorDict & ~EColorDict.Japan );
      // The dictionary list is rebuilt first and the color list refreshed after it. Then this
      // window's own check and every window's pick-color tip are notified.
      UpdateLsColorDictIf( );
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ JISの色名
  public bool ColorDictJis {
    get => Stgs.ColorDict.HasFlag( EColorDict.Jis );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.Jis ) : ( Stgs.ColorDict & ~EColorDict.Jis );
      UpdateLsColorDictIf( );
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ Windows色
  public bool ColorDictWin {
    get => Stgs.ColorDict.HasFlag( EColorDict.Windows );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.Windows ) : ( Stgs.ColorDict & ~EColorDict.Windows );
      UpdateLsColorDictIf();
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ WindowsシステムGDI色
  public bool ColorDictSys {
    get => Stgs.ColorDict.HasFlag( EColorDict.WinSys );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.WinSys ) : ( Stgs.ColorDict & ~EColorDict.WinSys );
      UpdateLsColorDictIf();
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ ユーザ カラー名緑ファイル
  public bool ColorDictUserA {
    get => Stgs.ColorDict.HasFlag( EColorDict.UserA );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.UserA ) : ( Stgs.ColorDict & ~EColorDict.UserA );
      UpdateLsColorDictIf();
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ ユーザ カラー名青ファイル
  public bool ColorDictUserB {
    get => Stgs.ColorDict.HasFlag( EColorDict.UserB );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.UserB ) : ( Stgs.ColorDict & ~EColorDict.UserB );
      UpdateLsColorDictIf();
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ ユーザ カラー名赤ファイル
  public bool ColorDictUserC {
    get => Stgs.ColorDict.HasFlag( EColorDict.UserC );
    set {
      Stgs.ColorDict = value ? ( Stgs.ColorDict |  EColorDict.UserC ) : ( Stgs.ColorDict & ~EColorDict.UserC );
      UpdateLsColorDictIf();
      UpdateColorListIf();
      OnPropertyChanged(); OnPropertyChangedAllMw( nameof( BtPickColorTip ) ); // 「ある色」の更新
    }
  }

  // ***ヘデ メニューの説明
  public string TipUserDictA { get => TipUserDict( Stgs.ColorDictA ); set { } }

  // ***ヘデ メニューの説明
  public string TipUserDictB { get => TipUserDict( Stgs.ColorDictB ); set { } }

  // ***ヘデ メニューの説明
  public string TipUserDictC { get => TipUserDict( Stgs.ColorDictC ); set { } }

  /// <summary>
  /// Range1 switches the decimal RGB range between 0-1 and 0-100, as MenuRgbDecHeaderNotStay shows
  /// with "1" or "100".
  /// </summary>
  public bool Range1 {
    get => Stgs.Range1;
    set {
      Stgs.Range1 = value;
      // Every window refreshes the flag and its RGB menu header. MakeColor is told of the change,
      // and an open color list redraws its items and refits its column widths.
      foreach( var mw in LsMain ) {
        mw.OnPropertyChanged( nameof( Range1 ) );           // メインWのRGBメニュー 1が付く
        mw.OnPropertyChanged( nameof( MenuRgbDecHeader ) ); // RGX DECメニュー RGB 0-1
      }
      MakeColor.Range1Changed();
      if( ColorList != null ) {
        ColorList.RefreshLVItems();
        ColorList?.UpdateGridViewColumnsAutoWidth( ColorList.GVColor );
      }
    }
  }

  // ***ヘデ ユーザカラー名1
  public string HdrUserDictA { get => "・" + Stgs.ColorDictA.Name + " (_A)"; set { } }
  // ***ヘデ ユーザカラー名2
  public string HdrUserDictB { get => "・" + Stgs.ColorDictB.Name + " (_B)"; set { } }
  // ***ヘデ ユーザカラー名3
  public string HdrUserDictC { get => "・" + Stgs.ColorDictC.Name + " (_C)"; set { } }

  // ***ヘデ JIS色名からのマンセル値表示
  public bool ColorJisMunsell {
    get => Stgs.ColorJisMunsell;
    set {
      Stgs.ColorJisMunsell = value;
      OnPropertyChangedAllMw();
      // Only with the JIS dictionary active: the dictionary markers and the cached JIS table are
      // cleared first. The update calls then run from that cleared state rather than reusing lists
      // built with the old Munsell setting.
      if( Stgs.ColorDict.HasFlag( EColorDict.Jis ) ) { // JIS色名なら、マンセルのLs更新
        LsColorDictDict = EColorDict.None;
        ColorDcJis = null;
        UpdateLsColorDictIf();
        ColorList.LVItemsColorDict = EColorDict.None;
        UpdateColorListIf();
      }
    }
  }

  // メインウィンドウ以外の他ウィンドウ（他ウィンドウの入出力）
  public bool MediumFont {
    get => Stgs.MediumFont;
    set {
      Stgs.MediumFont = value;
      // Each main window takes Medium or Normal weight directly, not only through binding.
      foreach( var mw in LsMain ) {
        mw.OnPropertyChanged();
        mw.FontWeight = value ? FontWeights.Medium : FontWeights.Normal;
      }

      // This window's FontWeight, set by the loop above when this window is in LsMain, becomes the
      // message-box default and is applied to any message boxes already open.
      MsgBoxB.MBFontWeight = FontWeight;
      if( MsgBoxB.OpenMsgBoxes != null )
        foreach( var md in MsgBoxB.OpenMsgBoxes ) md.FontWeight = FontWeight;
    }
  }

  public bool ExpandDefault {
    get => Stgs.ExpandDefault;
    set {
      Stgs.ExpandDefault = value;
      OnPropertyChangedAllMw();
    }
  }

  public bool MeasLocation {
    get => Stgs.Measure.HasFlag( EMeasure.Location );
    // Setting true ORs the flag in; setting false XORs it, which removes a set flag. Every window
    // then refreshes. The same applies to the other Meas flags below.
    set { Stgs.Measure = value ? Stgs.Measure |  EMeasure.Location : Stgs.Measure ^  EMeasure.Location; OnPropertyChangedAllMw(); }
  }

  public bool MeasDistance {
    get => Stgs.Measure.HasFlag( EMeasure.Distance );
    set { Stgs.Measure = value ? Stgs.Measure |  EMeasure.Distance : Stgs.Measure ^  EMeasure.Distance; OnPropertyChangedAllMw(); }
  }

  public bool MeasDelta {
    get => Stgs.Measure.HasFlag( EMeasure.Delta );
    set { Stgs.Measure = value ? Stgs.Measure |  EMeasure.Delta : Stgs.Measure ^  EMeasure.Delta; OnPropertyChangedAllMw(); }
  }

  public bool MeasCoef {
    get => Stgs.Measure.HasFlag( EMeasure.UnitCoef );
    set { Stgs.Measure = value ? Stgs.Measure |  EMeasure.UnitCoef : Stgs.Measure ^  EMeasure.UnitCoef; OnPropertyChangedAllMw(); }
  }

  public bool MeasPixel {
    get => Stgs.Measure.HasFlag( EMeasure.Pixel );
    set { Stgs.Measure = value ? Stgs.Measure |  EMeasure.Pixel : Stgs.Measure ^  EMeasure.Pixel; OnPropertyChangedAllMw(); }
  }

  public bool MeasIntegInfo {
    get => Stgs.Measure.HasFlag( EMeasure.IntegInfo );
    set { Stgs.Measure = value ? Stgs.Measure |  EMeasure.IntegInfo : Stgs.Measure ^  EMeasure.IntegInfo; OnPropertyChangedAllMw(); }
  }

  public bool MeasMoniLocation {
    get => Stgs.MeasMoni.Value.HasFlag( EMeasure.Location );
    set {
      // A ref local, so the assignment below updates Stgs.MeasMoni.Value in place.
      ref var eMeas = ref Stgs.MeasMoni.Value;
      eMeas = value ? eMeas |  EMeasure.Location : eMeas ^  EMeasure.Location;
      OnPropertyChangedAllMw();
      // Once no monitor item remains, for example after clearing Location when it was the only
      // one, all monitor displays are hidden.
      if( eMeas == EMeasure.None ) HideMoniAll();
    }
  }

  public bool MeasMoniDistance {
    get => Stgs.MeasMoni.Value.HasFlag( EMeasure.Distance );
    set {
      ref var eMeas = ref Stgs.MeasMoni.Value;
      eMeas = value ? eMeas |  EMeasure.Distance : eMeas ^  EMeasure.Distance;
      OnPropertyChangedAllMw();
      if( eMeas == EMeasure.None ) HideMoniAll();
    }
  }

  public bool MeasMoniDelta {
    get => Stgs.MeasMoni.Value.HasFlag( EMeasure.Delta );
    set {
      ref var eMeas = ref Stgs.MeasMoni.Value;
      eMeas = value ? eMeas |  EMeasure.Delta : eMeas ^  EMeasure.Delta;
      OnPropertyChangedAllMw();
      if( eMeas == EMeasure.None ) HideMoniAll();
    }
  }

  public bool MeasMoniCoef {
    get => Stgs.MeasMoni.Value.HasFlag( EMeasure.UnitCoef );
    set {
      ref var eMeas = ref Stgs.MeasMoni.Value;
      eMeas = value ? eMeas |  EMeasure.UnitCoef : eMeas ^  EMeasure.UnitCoef;
      OnPropertyChangedAllMw();
      if( eMeas == EMeasure.None ) HideMoniAll();
    }
  }

  public bool MeasMoniPixel {
    get => Stgs.MeasMoni.Value.HasFlag( EMeasure.Pixel );
    set {
      ref var eMeas = ref Stgs.MeasMoni.Value;
      eMeas = value ? eMeas |  EMeasure.Pixel : eMeas ^  EMeasure.Pixel;
      OnPropertyChangedAllMw();
      if( eMeas == EMeasure.None ) HideMoniAll();
    }
  }

  public bool MeasMoniIntegInfo {
    get => Stgs.MeasMoni.Value.HasFlag( EMeasure.IntegInfo );
    set {
      ref var eMeas = ref Stgs.MeasMoni.Value;
      eMeas = value ? eMeas |  EMeasure.IntegInfo : eMeas ^  EMeasure.IntegInfo;
      OnPropertyChangedAllMw();
      if( eMeas == EMeasure.None ) HideMoniAll();
    }
  }

  // ***メは 測長ボタンの説明
  public string BtMeasureTip {
    get {
      string strText = "測長";
      // With button icons off the base text is null, so the tooltip is empty unless status lines
      // are added.
      if( !Stgs.ControlIcon ) strText = null;

      // Status lines are added only while measuring and only for the window that is MainWinPm.
      if( !MeasOn || MainWinPm != this ) return strText;

      var lo = new List<string>();
      // Active integration reports "積算中". A stopped integration with a nonzero pixel sum reports
      // "積算中断中". Both are followed by MeasIntegInfoS.
      if( Stgs.MeasInteg_ ) lo.Add( "積算中、" + MeasIntegInfoS() );
      else if( Stgs.MeasIntegSumPix != 0 ) lo.Add( "積算中断中、" + MeasIntegInfoS() );

      if( Stgs.MeasOrigin_ ) lo.Add( "起点設定中" );

      if( lo.Count <= 0 ) return strText;

      // With integration running and an origin being set, the tooltip is two lines joined by a
      // newline.
      return String.Join( "\n", lo );
    }
  }

  public bool MunsellEnabled {
    get => Stgs.MunsellEnabled;
    set {
      // Ignoring an unchanged value avoids repeating the cascade below.
      if( value == Stgs.MunsellEnabled ) return;
      Stgs.MunsellEnabled = value;
      // Disabling Munsell also turns off the Munsell display and, in each window, the JIS Munsell
      // option, notifying each explicitly.
      if( !value ) {
        Stgs.Munsell = false;
        Stgs.OnPropertyChanged( nameof( Stgs.Munsell ) );
        foreach( var mw in LsMain )  // MWここ
          if(mw.ColorJisMunsell) {
            mw.ColorJisMunsell = false;
            mw.OnPropertyChanged( nameof( ColorJisMunsell ) );
          }
      }
      foreach( var mw in LsMain ) {
        // メイン画面のマンセルメニュー
        mw.OnPropertyChanged();
        mw.OnPropertyChanged( nameof( PcOnMunsellEnabled ) );
      }

      // The MakeColor series type is updated immediately, while the MakeColor and color-list
      // Munsell updates are handed to DelayMenuClose instead of running inline.
      MakeColor?.SetCmSeriesType();
      var dlt = new Action( () => {
        MakeColor?.SetMunsellEnabled();
        ColorList?.UpdateMunsell();
      } );
      DelayMenuClose( dlt );
    }
  }

  /// <summary>
  /// Munsell menu items need both color picking and Munsell enabled.
  /// </summary>
  public bool PcOnMunsellEnabled { get => PickColorOn && MunsellEnabled; }

  // ***メは オプション設定 ファイル形式 ; メインウィンドウMBinaryStgsXしてるので注意！(他は省略)
  public bool StgsBinary {
    get => CMy.DataBinary;
    set {
      // Switching the data format changes the data file's extension, so the path is recomputed
      // before the About view is refreshed with the new file name.
      CMy.DataBinary = value;
      CMy.SetDataPathWithExt();

      // プレビューのaboutの場合もアップデート
      var aboutD = AboutD.About;
      if( aboutD != null &&  aboutD.IsVisible ) ShowAbout( null ); // ファイル名対応

      OnPropertyChangedAllMw();
    }
  }

////////////////////////////////////////////////////////////////////////////////
// ***メは メインメニュー 設定同様、このファイルでバインド設定はせず、CXAMLで設定

  // アイテム表示などの変更のため
  public bool StgsPrev {
    get => Stgs.SavePrev;
    set {
      Stgs.SavePrev = value;
      OnPropertyChangedAllMw();
    }
  }

  /// <summary>
  /// Pause is offered while measuring with integration on, and resume is offered while measuring
  /// with it off, so exactly one of them is true while MeasOn.
  /// </summary>
  public bool MenuMeasurePause => MeasOn && Stgs.MeasInteg;
  public bool MenuMeasureResume => MeasOn && !MenuMeasurePause;

  /// <summary>
  /// Integration can resume only when it is stopped and a measured point exists.
  /// </summary>
  public bool MenuIntegResumeEnable => !Stgs.MeasInteg && MeasExistPoint();

  /// <summary>
  /// An IntegLineIndex of -1 means there is no integration line to reset.
  /// </summary>
  public bool MenuIntegResetEnable => IntegLineIndex != -1;

  public bool MenuMeasResetEnable => Stgs.MeasCount != 0;

  public bool MenuButtonIcon {
    get => Stgs.ControlIcon;
    set {
      // Every main window rebuilds its buttons, refreshes the icon flag and both button tooltips,
      // and resets the spacer width to NaN, meaning automatic size.
      Stgs.ControlIcon = value;
      foreach( var mw in LsMain ) {
        mw.SetButtonIconText(); // メインW以外では通常処理なし
        mw.OnPropertyChanged();
        mw.OnPropertyChanged( nameof( BtPickColorTip ) );
        mw.OnPropertyChanged( nameof( BtMeasureTip ) );

        mw.GrSpace.Width = double.NaN;           // WrapPanel空白
        var dlt = new Action( () => {
          // The panel re-layout is queued on each window's own dispatcher, then the color list and
          // MakeColor update their buttons as well.
          mw.WrPanelSizeChanged( null, null );   // ボタンをメニューと名称を入れ替え処理 センタリングも
        } );
        // メインウィンドウは倍率変更で幅が拡大されて、拡大されきってからWSizeChanged()されるので、ContextIdle
        mw.Dispatcher.BeginInvoke( dlt, DispatcherPriority.ContextIdle );
      }
      ColorList?.SetButtonIconText();
      MakeColor?.SetButtonIconText();
    }
  }

  public ECopyColor PickColorCopy {
    get => Stgs.PickColorCopy;
    set {
      Stgs.PickColorCopy = value;
      // Each copy mode flag below is derived from PickColorCopy, so all of them and CopyColorOn
      // are refreshed together in every window.
      foreach( var mw in LsMain ) {
        mw.OnPropertyChanged( nameof( PickColorCopy ) );
        mw.OnPropertyChanged( nameof( CopyColorNone ) );
        mw.OnPropertyChanged( nameof( CopyColorMoni ) );
        mw.OnPropertyChanged( nameof( CopyColorHex ) );
        mw.OnPropertyChanged( nameof( CopyColor255 ) );
        mw.OnPropertyChanged( nameof( CopyColorDec ) );
        mw.OnPropertyChanged( nameof( CopyColorResult ) );
        mw.OnPropertyChanged( nameof( CopyColorOn ) );
      }
    }
  }

  // 測長か色コピー中のみ、前回からの起点をコピー可能
  public bool PcOrMeasOn { get => (Stgs.PickMeasure & ( EPickMeasure.Color | EPickMeasure.Measure )) != 0; }

  // ***メは RGBコピー Rangeが変わったら名称変更OnPropertyChangedメ
  public string MenuRgbDecHeaderNotStay { get => "RGB 0-" + ( Stgs.Range1 ? "1" : "100" ) + " (_1)"; } 

  // ***メは メインメニュー RGBコピー メニュー先頭 【ホバー追従】OnPropertyChanged(メ
  public string MenuRgbDecHeader { get => "・" + MenuRgbDecHeaderNotStay; }

  /// <summary>
  /// Stored in Stgs and refreshed in every main window.
  /// </summary>
  public bool ResumeStart {
    get => Stgs.ResumeStart;
    set {
      Stgs.ResumeStart = value;
      OnPropertyChangedAllMw();
    }
  }

#endregion

  #region 画像の伸縮と保存形式 ; Bind.Path=***

  // 「画像を拡大縮小する」場合の方式
  public int StretchIndex {
    // The combo index is cast directly to the WPF Stretch enum, so item order must match enum
    // values; index 2 becomes Stretch.Uniform.
    get => (int)Stretch;
    set {
      Stretch = (Stretch)value;
      OnPropertyChanged();
    }
  }

  // 画像の保存形式
  public int EncodeIndex {
    // The combo index maps straight onto EEncode by value, so the item order must follow the enum.
    get => (int)StgsSave.Encode;
    set {
      StgsSave.Encode = (EEncode)value;
      OnPropertyChanged();

      // 保存ウィンドウおよびメインウィンドウのボタンのアイコンが変わるけど省略
      // 終了時 OnClosePrev 中、*.StgsSaveでプレビュー画面のtES破棄後の場合を考慮　省略
      if( CArg.Cmd != ECmd.Save && IsLoaded ) SetBtSaveTip();
    }
  }

#endregion

  #region キャプチャ設定 ; Bind.Path=***

  public int DelayIndex { get => delayIndex;    set { delayIndex = value;  OnPropertyChanged(); } }
  public int CaptureIndex {
    get => (int)Capture;
    set {
      var eCapture = (ECapture)value;
      // Before switching to PrintWindow, the current mode is kept in CapturePrev.
      if( eCapture == ECapture.PrintWindow )
        CapturePrev = Capture;

      Capture = eCapture;
      // Direct and PrintWindow capture turn off shadow and stack capture through their setters,
      // and only when set, so those setters notify.
      if( Capture == ECapture.Direct || Capture == ECapture.PrintWindow ) {
        if( WithShadow_ ) WithShadow = false;
        if( WithStack_  ) WithStack  = false;
      }
      // Direct capture forces client-area capture; the ClientArea setter in turn clears shadow,
      // stack and process.
      if( Capture == ECapture.Direct ) ClientArea = true;

      OnPropertyChanged();
      OnPropertyChanged( nameof( InActiveBdrEnable ) );
      OnPropertyChanged( nameof( DirectBdrEnable ) );
    }
  }
  public bool WithCursor {
    get => WithCursor_;
    set {
      WithCursor_ = value;
      OnPropertyChanged();
    }
  }
  public bool WithShadow {
    get => WithShadow_;
    set {
      WithShadow_ = value;
      if( value ) {
        // Shadow capture is not possible with Direct or PrintWindow, so capture moves to index 0
        // and client-area capture is turned off.
        if( Capture == ECapture.Direct || Capture == ECapture.PrintWindow )
          CaptureIndex = 0;            // プリントウィンドウはグラフィックアクセス不能
        ClientArea = false;
        OnPropertyChanged( nameof( ClientArea ) );
      }
      OnPropertyChanged();
      OnPropertyChanged( nameof( InActiveBdrEnable ) );
      // The shadow tooltip text depends on WithShadow, so it is refreshed too.
      OnPropertyChanged( nameof( TipShadow ) );
    }
  }

  public bool WithStack {
    get => WithStack_;
    set {
      WithStack_ = value;
      if( value ) {
        if( Capture == ECapture.Direct || Capture == ECapture.PrintWindow )
          CaptureIndex = 0;             // プリントウィンドウはグラフィックアクセス不能

        ClientArea = false;

        // When ActivateS is on and the window is loaded, the user is asked after a 100 ms delay
        // whether to turn it off.
        if( ActivateS && IsLoaded ) {
          var msg = "「" + SplitMenuText( MenuActivateS, out _ ) + "」を解除しますか？" +
            "\r\n\r\n通常、オーナー関係がない場合はアクティブにすると重なりが変わります。";

          // The ContinueWith callback is moved back to the UI thread with Dispatcher.Invoke before
          // the message box is shown.
          Util.Delay( 100 ).ContinueWith( _ => Dispatcher.Invoke( () => {
            if( MsgBoxB.MBox( this, msg, MsgBoxB.MBBtns.YesNo ) == MsgBoxB.MBResult.Yes )
              ActivateS = false; // ここまわりくどい
          } ) );
        }
      }
      OnPropertyChanged();
      OnPropertyChanged( nameof( InActiveBdrEnable ) );
    }
  }

  public bool Process {
    get => Process_;
    set {
      Process_ = value;
      if( value ) {
        // Process capture follows the same rule as shadow and stack capture: it leaves Direct or
        // PrintWindow for index 0 and drops client-area capture.
        if( Capture == ECapture.Direct || Capture == ECapture.PrintWindow )
          CaptureIndex = 0;            // プリントウィンドウはグラフィックアクセス不能
        ClientArea = false;
      }
      OnPropertyChanged();
      OnPropertyChanged( nameof( InActiveBdrEnable ) );
    }
  }

  public bool ClientArea {
    get => ClientArea_;
    set {
      ClientArea_ = value;
      // Enabling clears shadow, stack and process capture. Their setters act only on true, so this
      // does not loop back into ClientArea.
      if( value ) {
        WithShadow = false;
        WithStack  = false;
        Process    = false;
      }
      OnPropertyChanged();
      OnPropertyChanged( nameof( InActiveBdrEnable ) );
    }
  }
  public bool ActivateS {
    get => ActivateS_;
    set {
      ActivateS_ = value;
      OnPropertyChanged();
    }
  }
  public bool CancelMagRot {
    get => CancelMagRot_;
    set {
      CancelMagRot_ = value;
      OnPropertyChanged();
    }
  }
  public bool Desktop {
    get => Desktop_;
    set {
      Desktop_ = value;
      OnPropertyChanged();
    }
  }
  public int RepeatIndex { get => RepeatIndex_; set { RepeatIndex_ = value; OnPropertyChanged(); } }
  public bool EnumNoTitle { get => enumNoTitle; set { enumNoTitle   = value; OnPropertyChanged(); } }
  public bool EnumHidden { get => enumHidden;   set { enumHidden    = value; OnPropertyChanged(); } }
  public bool EnumSize0 { get => enumSize0;     set { enumSize0     = value; OnPropertyChanged(); } }

  public int BdPickZIndex {
    get {
      // Stgs is still null during startup, so 0 is returned then.
      if( Stgs == null ) return 0; // 起動時

      // Measure mode reads MeasMoni and color picking reads ColorMoni. A monitor marked Front
      // raises the pick border to z-index 1.
      CMoni moni = PickMeasure.HasFlag( EPickMeasure.Measure ) ? Stgs.MeasMoni : Stgs.ColorMoni;
      return moni.Front ? 1 : 0;
    }
  }

  public bool EnumError { get => enumError;     set { enumError     = value; OnPropertyChanged(); } }
  public bool EnumKeep { get => enumKeep;       set { enumKeep      = value; OnPropertyChanged(); } }

  public string ShadowTip => ShadowText( Shadow ) + " 画素";
  public string ShadowMaxTip => ShadowText( ShadowMax ) + " 画素";
  /// <summary>
  /// The step also appears in the shadow tooltip, so TipShadow is notified with it.
  /// </summary>
  public int ShadowTrimStep { get => shadowTrimStep; set { shadowTrimStep = value; OnPropertyChanged(); OnPropertyChanged( nameof( TipShadow ) ); } }
  public string ShadowTrimStepTip => $"{ShadowTrimStep} 画素";
  /// <summary>
  /// Only TipShadow is notified here, not the property itself.
  /// </summary>
  public bool ShadowTrimToIn { get => shadowTrimToIn; set { shadowTrimToIn = value; OnPropertyChanged( nameof( TipShadow ) ); } }

  public int InActiveBdrIndex { get => (int)InActiveBorder; set { InActiveBorder = (EInActiveBdr)value; OnPropertyChanged(); } }
  public bool InActiveBdrEnable {
    // Enabled only when capture is not PrintWindow and none of the four options is on; Direct
    // capture with nothing else leaves it enabled.
    get => Capture != ECapture.PrintWindow && !WithShadow_ && !WithStack_ && !Process_ && !ClientArea_;
    set { }
  }
  public int DirectBdrIndex { get => (int)directBorder; set { directBorder = (EDirectBorder)value; OnPropertyChanged(); } }
  /// <summary>
  /// Enabled for Direct and PrintWindow capture, exactly where InActiveBdrEnable is tied to the
  /// opposite case for PrintWindow.
  /// </summary>
  public bool DirectBdrEnable => Capture == ECapture.Direct || Capture == ECapture.PrintWindow;

  public string TipShadow { // 開始前 FixProcessIfNeed()で
    get {
      // Null until the main window has loaded.
      if( !MainWinIsLoaded ) return null;

      var trimModeNone = ShadowTrim == EShadowTrim.None;
      var strTip = "影用パネルを敷く";
      if( !WithShadow ) return strTip;

      // Without trimming the fixed shadow width is shown; with trimming, the maximum width.
      strTip += "\r\n" + ( trimModeNone ? "影幅 " + ShadowText( Shadow ) : "最大影幅 " + ShadowText( ShadowMax ) );

      // Trimming adds common or individual mode, the step only when it differs from
      // CStgs.ShadowTrimStepDef, and "内へ" when trimming inward.
      if( !trimModeNone ) {
        strTip += ShadowTrim == EShadowTrim.Common ? " 共通" : " 個別";
        if( shadowTrimStep != CStgs.ShadowTrimStepDef ) strTip += $" 間隔 {shadowTrimStep}";
        if( shadowTrimToIn ) strTip += " 内へ";
      }

      // The 0.### format drops trailing zeros, so a 1.50 second wait reads "1.5".
      if( BackPanelDelay > 0 ) strTip += $" 待ち {BackPanelDelay:0.###} 秒";

      // The backing color is appended only when it differs from 0xFFFFFF.
      if( ShadowBackColor != 0xFFFFFF ) strTip += " " + ColorVal( ShadowBackColor );

      return strTip;
    }
  }

  public SolidColorBrush BrBackPlate { get => BrBackPlate_; set => BrBackPlate_ = value; }

  /// <summary>
  /// These copy-mode flags are derived from PickColorCopy and ignore writes; the PickColorCopy
  /// setter refreshes them.
  /// </summary>
  public bool CopyColorNone { get => PickColorCopy == ECopyColor.None; set { } }
  public bool CopyColorMoni { get => PickColorCopy == ECopyColor.Monitor; set { } }
  public bool CopyColorHex { get => PickColorCopy == ECopyColor.ColorHex; set { } }
  public bool CopyColor255 { get => PickColorCopy == ECopyColor.Color255; set { } }
  public bool CopyColorDec { get => PickColorCopy == ECopyColor.ColorDec; set { } }
  public bool CopyColorResult { get => PickColorCopy == ECopyColor.Result; set { } }
  public bool CopyColorOn { get => PickColorCopy != ECopyColor.None; set { } }

  /// <summary>
  /// The RGB and color-space display flags below are stored in Stgs and refreshed in every main
  /// window.
  /// </summary>
  public bool RgbHex {
    get => Stgs.RgbHex;
    set {
      Stgs.RgbHex = value;
      OnPropertyChangedAllMw();
    }
  }

  public bool Rgb255 {
    get => Stgs.Rgb255;
    set {
      Stgs.Rgb255 = value;
      OnPropertyChangedAllMw();
    }
  }

  public bool RgbDec {
    get => Stgs.RgbDec;
    set { Stgs.RgbDec = value; OnPropertyChangedAllMw(); }
  }

  /// <summary>
  /// Stored in Stgs and refreshed in every main window, like the display flags around it.
  /// </summary>
  public bool ColorNameDictId {
    get => Stgs.ColorNameDictId;
    set { Stgs.ColorNameDictId = value; OnPropertyChangedAllMw(); }
  }

  public bool Hsl {
    get => Stgs.Hsl;
    set {
      Stgs.Hsl = value;
      OnPropertyChangedAllMw();
    }
  }

  public bool Hsv {
    get => Stgs.Hsv;
    set {
      Stgs.Hsv = value;
      OnPropertyChangedAllMw();
    }
  }

  public bool Cmyk {
    get => Stgs.Cmyk;
    set {
      Stgs.Cmyk = value;
      OnPropertyChangedAllMw();
    }
  }

  public bool Xyz { get => Stgs.Xyz; set { Stgs.Xyz = value; OnPropertyChangedAllMw(); } }
  public bool Lab { get => Stgs.Lab; set { Stgs.Lab = value; OnPropertyChangedAllMw(); } }

#endregion
}
