/*
 * Lists the entries of the selected color dictionaries with RGB, HSL, HSV, CMYK, XYZ, L*a*b*,
 * Munsell and brightness columns. The user can filter, sort, copy and drag the rows, and add,
 * change or delete entries in user dictionaries A, B and C. State is shared through the static
 * ClStgs settings, the static LVItems collection and the static This, so one window instance is
 * expected. Setting changes go through the 500 ms debounce in UpdateLVItemsDelay, which rebuilds
 * LVItems from MainWindow.LsColorDict and then replays the last picked color through SetTopItem.
 * That call pins the color as row 0, fills every row's Diff and sorts through SetSort and CSorter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Library;
using Claunia.PropertyList;
using System.Windows.Data;
using System.Collections.Specialized;
using System.Windows.Threading;
using ColorMine.ColorSpaces;
using ColorMine.ColorSpaces.Conversions;

namespace WinImage
{
  using static CMy;
  using static Library.Util;
  using static Library.MsgBoxB;
  using static NativeMethods;
  using static MakeColor;

  public partial class ColorList: Window, INotifyPropertyChanged
  {
    #region INotifyPropertyChanged

    public event PropertyChangedEventHandler PropertyChanged;
    internal void OnPropertyChanged( string name)
    {
      if( PropertyChanged != null)
        PropertyChanged( this, new PropertyChangedEventArgs( name));
    }
    #endregion INotifyPropertyChanged

    #region LVColor

    //---------------------------------------------------------------------------
    public static ObservableCollection<CLVItem> LVItems { get; set; }
    /// <summary>
    /// Dictionary flags that LVItems was last built from. UpdateLVItems writes the settings'
    /// ColorDict here, and SetTblkDictText reads it for the status text.
    /// </summary>
    internal static EColorDict LVItemsColorDict = (EColorDict) (-1);

    public MainWindow MainWin { get; set; }

    public bool LVSelected => LVColor.SelectedItems.Count != 0;
    public bool LVExistItem => LVItems.Count != 0;

    /// <summary>
    /// Stored in ClStgs and applied to the controls directly instead of through PropertyChanged.
    /// The setter shows or collapses the search bar and swaps BtExpand's two icon children. It then
    /// updates the minimum size, rechecks the regex and schedules a rebuild, because filtering only
    /// applies while expanded.
    /// </summary>
    public bool Expand
    {
      get => ClStgs.Expand;
      set
      {
        ClStgs.Expand = value;
        DpSearch.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        var ch = ((Panel) BtExpand.Content).Children;
        ch[0].Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        ch[1].Visibility = value ? Visibility.Collapsed : Visibility.Visible;
        SetMinWidth();
        TestTbSearchAndSetBackground();
        UpdateLVItemsDelay();
      }
    }

    /// <summary>
    /// A rebuild is scheduled only when the filter is active, that is, when the bar is expanded and
    /// the search text is not empty. Otherwise the list would not change. The search box colors are
    /// refreshed in either case.
    /// </summary>
    public bool SearchName
    {
      get => ClStgs.SearchName;
      set
      {
        ClStgs.SearchName = value;
        OnPropertyChanged( nameof( SearchName));
        if( ClStgs.Expand && !string.IsNullOrEmpty( SearchText))
          UpdateLVItemsDelay();
        SetTbSearchBrush();
      }
    }

    public bool SearchInfo
    {
      get => ClStgs.SearchInfo;
      set
      {
        ClStgs.SearchInfo = value;
        OnPropertyChanged( nameof( SearchInfo));
        UpdateLVItemsDelay();
        SetTbSearchBrush();
      }
    }

    /// <summary>
    /// Each keystroke rechecks the regex and restarts the 500 ms timer, so a burst of typing ends
    /// in a single rebuild.
    /// </summary>
    public string SearchText
    {
      get => ClStgs.SearchText;
      set
      {
        ClStgs.SearchText = value;
        OnPropertyChanged( nameof( SearchText));
        TestTbSearchAndSetBackground();
        UpdateLVItemsDelay();
      }
    }

    public bool SearchRegexp
    {
      get => ClStgs.SearchRegexp;
      set
      {
        ClStgs.SearchRegexp = value;
        OnPropertyChanged( nameof( SearchRegexp));
        TestTbSearchAndSetBackground();
        UpdateLVItemsDelay();
      }
    }

    /// <summary>
    /// Caps the duplicate report in MenuAddColorClick: ciShowMax lines at most, then csMore with
    /// the count of the rest.
    /// </summary>
    internal const string csMore = "…… 他";
    internal const int ciShowMax = 15;

    /// <summary>
    /// Copied from MainWindow in the constructor. They map a user dictionary id 'A', 'B' or 'C' to
    /// its dictionary and its display name.
    /// </summary>
    private Func< char, CColorDict> UserDict;
    private Func< char, string> UserDictName;

    /// <summary>
    /// Fg and Bg are the search box's own brushes, captured in the constructor so SetTbSearchBrush
    /// can restore them after showing the ignored or error colors.
    /// </summary>
    private static Brush BrTbSearchFg, BrTbSearchBg;
    private static Brush BrTbSearchIgn = Brushes.Gray;
    private static Brush BrTbSearchError = Brushes.Yellow;

    /// <summary>
    /// Must be assigned before the constructor runs, which reads it at once.
    /// </summary>
    internal static CColorList ClStgs;
    public CColorList ClStgsP { get; set; } = ClStgs;

    public CStgs Stgs { get; set; } = MainWindow.Stgs;
    /// <summary>
    /// The instance the static UpdateLVItems uses to refresh the status text.
    /// </summary>
    internal static ColorList This;

    internal static Size SizeDefault;
    /// <summary>
    /// While false, closing only hides the window. When true, the close goes ahead and saves bounds
    /// and column widths.
    /// </summary>
    internal bool CloseRequest;
    /// <summary>
    /// Entries scanned by the last UpdateLVItems before filtering. It is the denominator in the
    /// status text.
    /// </summary>
    private static int DictItemsCountTotal;
    /// <summary>
    /// Row built for the last picked color. It is handed to CSorter so it stays first under any
    /// sort.
    /// </summary>
    private CLVItem PickedItem;
    #endregion LVColor

    //---------------------------------------------------------------------------
    public ColorList()
    {
      LVItems = new ObservableCollection< CLVItem>();  // ItemsSource の static バインドは通知がないので、バインドの前に作る
      InitializeComponent();

      // Captured before saved bounds overwrite Width and Height, so Shift+Reset can return to the
      // designed size.
      SizeDefault.Width = Width;
      SizeDefault.Height = Height;
      This = this;
      BrTbSearchFg = TbSearch.Foreground;
      BrTbSearchBg = TbSearch.Background;
      MainWin = MainWindow.MainWin0;
      UserDict = MainWindow.UserDict;
      UserDictName = MainWindow.UserDictName;
      DataContext = this;

      // 初期値が EDA で取得しているかもしれない
      if( ClStgs.Width != 0)
      {
        // A saved width of zero means no bounds were ever stored, so the XAML placement is kept.
        Left = ClStgs.Left;
        Top = ClStgs.Top;
        Width = ClStgs.Width;
        Height = ClStgs.Height;
      }

      // カラムの順序
      var cols = GVColor.Columns;
      int nCols = cols.Count;
      // ColOrder[k] is the current display position of the k-th column as declared in XAML. A
      // missing array, or one of another length, becomes the identity order.
      if( ClStgs.ColOrder == null || ClStgs.ColOrder.Length != nCols)
      {
        ClStgs.ColOrder = new int[ nCols];
        for( int i=0; i < nCols; ++i)
          ClStgs.ColOrder[ i] = i;
      }
      else // 元をなるべく尊重
      {
        // lsCol mirrors the current column collection. For each position n, the column saved at n
        // is moved there, and its entry is replaced by a -1 at the front, matching the shift Move
        // makes. For example, {2, 0, 1} moves column 1 to position 0 and column 2 to 1, leaving
        // column 0 at 2.
        var lsCol = new List< int>( ClStgs.ColOrder);
        for( int n=0; n < nCols; ++n)
        {
          int idx = lsCol.FindIndex( o => o == n);
          cols.Move( idx, n);
          lsCol.RemoveAt( idx);
          lsCol.Insert( 0, -1);
        }
      }
      // カラム幅
      if( ClStgs.ColWidth != null && ClStgs.ColWidth.Length == nCols)
      {
        for( int i=0; i < nCols; ++i)
          cols[ i].Width = ClStgs.ColWidth[ i];
      }
      // Subscribed only after the restore, so the Moves above do not rewrite ColOrder while it is
      // being read.
      GVColor.Columns.CollectionChanged += GVColorCollectionChanged;

      Expand = ClStgs.Expand;
      SetButtonIconText();
      SetChDiffTip();
    }

    #region 初期化

    private void ColorListLoaded( object sender, RoutedEventArgs e)
    {
      MenuDict.Header = "使用する色の辞書";
      MenuCopyWithHead.IsChecked = ClStgs.CopyWithHead;
    }

    private void ColorListClosing( object sender, CancelEventArgs e)
    {
      // On a real close, the pending rebuild is stopped so its Tick cannot run later.
      // RestoreBounds supplies the normal-state bounds while the window is minimized.
      if( CloseRequest)
      {
        if( tmUpdateLVItems != null)
          tmUpdateLVItems.Stop();
        if( WindowState == WindowState.Minimized)
        {
          ClStgs.Left = RestoreBounds.Left;
          ClStgs.Top = RestoreBounds.Top;
          ClStgs.Width = RestoreBounds.Width;
          ClStgs.Height = RestoreBounds.Height;
        }
        else
        {
          ClStgs.Left = Left;
          ClStgs.Top = Top;
          ClStgs.Width = Width;
          ClStgs.Height = Height;
        }
        var cols = GVColor.Columns;
        int nCols = cols.Count;
        // Widths are saved by display position. This matches the constructor, which applies them
        // after reordering.
        if( ClStgs.ColWidth == null || ClStgs.ColWidth.Length != nCols)
          ClStgs.ColWidth = new double[ nCols];
        for( int i=0; i < nCols; ++i)
          ClStgs.ColWidth[ i] = cols[ i].Width;
      }
      else
      {
        // A user close becomes a hide, so the window and its state survive for the next Show.
        Hide();
        e.Cancel = true;
      }
    }

    internal void Hide()
    {
      // Hides Window.Hide. Restoring the normal state first keeps the next Show from opening
      // minimized, where SetTopItem would do nothing.
      WindowState = WindowState.Normal;
      base.Hide();
    }

    #endregion 初期化

    #region LVItems

    internal static void UpdateLVItemsIf()
    {
      MainWindow.UpdateLsColorDictIf();
      UpdateLVItems();
    }

    /// <summary>
    /// Rebuilds LVItems from MainWindow.LsColorDict and numbers the kept rows from 1 in list order.
    /// Clearing also drops any picked row, so SetTopItem must run afterwards to restore it.
    /// </summary>
    private static void UpdateLVItems()
    {
      MainWindow.UpdateLsColorDictIf();
      var dict = MainWindow.Stgs.ColorDict;
      LVItems.Clear();
      int num = 1;
      DictItemsCountTotal = 0;
      if( MainWindow.LsColorDict != null)
      {
        bool inName = ClStgs.SearchName, inInfo = ClStgs.SearchInfo;
        string text = ClStgs.SearchText;
        // An empty search text counts as null, so it disables filtering instead of matching
        // everything.
        if( text == "")
          text = null;
        bool regexp = ClStgs.SearchRegexp, regexpErr = ClStgs.SearchRegexpError;
        // Filtering needs all three: the bar expanded, name or info searched, and text given. For
        // example, name search with text "blue" keeps entries whose Name contains "blue" as
        // IndexOf reports it.
        bool search = ClStgs.Expand && (inName || inInfo) && text != null;
        try
        {
          foreach( var ce in MainWindow.LsColorDict)
          {
            ++DictItemsCountTotal;
            var match = true;
            if( search)
            {
              if( regexp)
              {
                // With a pattern already flagged invalid by TestTbSearchAndSetBackground, match
                // stays true and every entry is shown.
                if( ! regexpErr)
                  match = inName && Regex.IsMatch( ce.Name, text)
                  || inInfo && ce.Info != null && Regex.IsMatch( ce.Info, text);
              }
              else
                match = inName && ce.Name.IndexOf( text) >= 0
                  || inInfo && ce.Info != null && ce.Info.IndexOf( text) >= 0;
            }
            // Numbers count shown rows only, so after filtering a row's Number is its position
            // among the matches.
            if( match)
              LVItems.Add( NewLVItem( ce.Name, FromArgb( ce.Argb), num++, ce.Info, ce.Dict.Id));
          }
        }
        catch( Exception ex)
        {
          // An exception ends the scan, and rows added so far stay. The message appears only in
          // the development environment.
          if( DevEnv)
            MBox( "DEV IsMatch() " +text + " " +ex.Message);
        }
      }
      LVItemsColorDict = dict;
      This.SetTblkDictText();
    }

    /// <summary>
    /// Debounces rebuilds. Each call restarts one lazily created 500 ms timer, and the Tick stops
    /// it, so it fires once per burst. After rebuilding, the Tick replays the last picked color so
    /// the pinned row and differences come back.
    /// </summary>
    private void UpdateLVItemsDelay()
    {
      if( tmUpdateLVItems == null)
      {
        tmUpdateLVItems = new DispatcherTimer();
        tmUpdateLVItems.Interval = TimeSpan.FromMilliseconds( 500);
        tmUpdateLVItems.Tick += ( s, e) =>
        {
          tmUpdateLVItems.Stop();
          UpdateLVItems();
          if( ClStgs.LastName != null)
            SetTopItem( MainWin, ClStgs.LastArgb, ClStgs.LastName, false);
        };
      }
      tmUpdateLVItems.Stop();

      tmUpdateLVItems.Start();
    }
    private DispatcherTimer tmUpdateLVItems;

    /// <summary>
    /// Joins the names of the selected dictionaries and appends the count. For example, UserA and
    /// Jis selected, 120 rows including the picked one, and 300 scanned give both names and "計 119
    /// / 300 色". With nothing filtered out, only one number appears.
    /// </summary>
    internal void SetTblkDictText()
    {
      var dict = LVItemsColorDict;
      var text = "色辞書選択なし";
      if( dict != EColorDict.None)
      {
        var dicts = new List< string>();
        if( dict.HasFlag( EColorDict.UserA))
          dicts.Add( UserDictName( 'A'));
        if( dict.HasFlag( EColorDict.UserB))
          dicts.Add( UserDictName( 'B'));
        if( dict.HasFlag( EColorDict.UserC))
          dicts.Add( UserDictName( 'C'));
        if( dict.HasFlag( EColorDict.Jis))
          dicts.Add( MainWindow.ColorDcJis.Name);
        if( dict.HasFlag( EColorDict.Japan))
          dicts.Add( MainWindow.ColorDcJapan.Name);
        if( dict.HasFlag( EColorDict.Windows))
          dicts.Add( MainWindow.ColorDcWin.Name);
        if( dict.HasFlag( EColorDict.WinSys))
          dicts.Add( MainWindow.ColorDcSys.Name);

        // A row 0 with a null Dict is the picked color, not a dictionary entry, so it is not
        // counted.
        int cnt = LVItems.Count;
        if( cnt != 0 && LVItems[ 0].Dict == null)
          --cnt;

        var countText
          = cnt == DictItemsCountTotal ? string.Format( "{0}", cnt)
          : string.Format( "{0} / {1}", cnt, DictItemsCountTotal);

        text = string.Join( "、", dicts) + "  " + (dicts.Count > 1 ? "計 " : null)
        + countText + " 色";
      }
      TblkDict.Text = text;
    }

    //---------------------------------------------------------------------------
    private static CLVItem NewLVItem( string na, Color co, int num, string info, char id)
    {
      // 比較用。四捨五入できない
      HslFromColor( co, out double ho, out double so, out double lo, double.NaN);
      // Builds one row, computing every color-space value once so sorting and copying use stored
      // numbers. The picked color comes in with num 0 and id zero, which gives an empty Number and
      // a null Dict.
      HsvFromColor( co, out double hv, out double sv, out double vv, double.NaN);
      (double c, double m, double y, double k) = RgbToCmyk( ToArgb( co));
      var rgb = new Rgb{ R=co.R, G=co.G, B=co.B};
      var xyz = rgb.To< Xyz>();
      var lab = xyz.To< Lab>();
      double xx = xyz.X, yy = xyz.Y, zz = xyz.Z;
      var (ll, la, lb) = (lab.L, lab.A, lab.B);
      // Munsell is converted only when enabled. Otherwise the Munsell cells stay null.
      var munsell = MainWindow.Stgs.MunsellEnabled ? rgb.To< Munsell>() : null;
      var bright = PerceivedBrightness( co);
      bool range1 = MainWindow.Stgs.Range1;
      // In 1.0 mode, hue turns from degrees into a fraction (180 becomes 0.5), with NaN kept, and
      // XYZ and L*a*b* are divided by 100. Otherwise saturation, lightness, value, CMYK and
      // brightness are scaled to percent, so 0.25 becomes 25.
      if( range1) // 1.0=100%
      {
        if( ! double.IsNaN( ho))
          ho /= 360;
        xx /= 100;
        yy /= 100;
        zz /= 100;
        ll /= 100;
        la /= 100;
        lb /= 100;
      }
      else
      {
        so *= 100;
        lo *= 100;
        sv *= 100;
        vv *= 100;
        c *= 100;
        m *= 100;
        y *= 100;
        k *= 100;
        bright *= 100;
      }
      // .NET標準で丸める。.35 は .4 になる
      var fmt = MainWindow.Stgs.FloatFormat;
      // If the format ends in '0' or '#', that character is added once more for XYZ and L*a*b*, so
      // "0.00" becomes "0.000". Other formats are used unchanged.
      var fmtXyz = fmt; // 2020.12.16 Lab の変換が6桁を超えるので少し桁数を上げる
      if( ! string.IsNullOrEmpty( fmtXyz))
      {
        char last = fmt[ fmt.Length - 1];
        if( last == '0' || last == '#')
          fmtXyz = fmt + last;
      }
      // Negative Munsell chroma is shown as 0. Diff starts as NaN, displayed "-", until SetTopItem
      // fills it.
      return new CLVItem
      {
        Number = new CNumber( num),
        Color = co,
        Name = na,
        R = new CCellRgb( co.R, range1),
        G = new CCellRgb( co.G, range1),
        B = new CCellRgb( co.B, range1),
        H = new CCellFloat( fmt){ V=ho},
        S = new CCellFloat( fmt){ V=so},
        L = new CCellFloat( fmt){ V=lo},
        s = new CCellFloat( fmt){ V=sv},
        v = new CCellFloat( fmt){ V=vv},
        C = new CCellFloat( fmt){ V=c},
        M = new CCellFloat( fmt){ V=m},
        Y = new CCellFloat( fmt){ V=y},
        K = new CCellFloat( fmt){ V=k},
        x = new CCellFloat( fmtXyz){ V=xx},
        y = new CCellFloat( fmtXyz){ V=yy},
        z = new CCellFloat( fmtXyz){ V=zz},
        LL = new CCellFloat( fmtXyz){ V=ll},
        La = new CCellFloat( fmtXyz){ V=la},
        Lb = new CCellFloat( fmtXyz){ V=lb},
        Munsell = munsell != null ? munsell.ToString() : null,
        MH = munsell != null ? new CCellMunH( munsell.H) : null,
        MV = munsell != null ? new CCellFloat( "0.#"){ V=munsell.V} : null,
        MC = munsell != null ? new CCellFloat( "0.#"){ V=munsell.C < 0 ? 0 : munsell.C} : null,
        Dict = id == 0 ? null : id.ToString(),
        PBright = new CCellFloat( fmt){ V=bright},
        Diff = new CCellFloat( "0.0"){ V=double.NaN},
        Info = info,
      };
    }
    #endregion LVItems

    #region WindowEvent ＠

    /// <summary>
    /// Pins color pix under the given name as the top row, recomputes every row's color difference
    /// to it and reapplies sorting. A null mainWin keeps the current MainWin.
    /// </summary>
    internal void SetTopItem( MainWindow mainWin, int pix, string name, bool delayMouse)
    {
      if( mainWin != null)
        MainWin = mainWin;
      // During a mouse drag, the update is delayed until the button is released. Only the latest
      // (pix, name) in tmSetTopItem.Tag is applied, to the MainWin of the latest call.
      if( delayMouse) // マウスドラッグ中だったらすぐまたドラッグになる
      {
        // A 50 ms timer, created once, polls the left button and applies Tag only after release.
        // Later calls during the same drag just replace Tag and restart it.
        if( tmSetTopItem == null)
        {
          tmSetTopItem = new DispatcherTimer();
          tmSetTopItem.Interval = TimeSpan.FromMilliseconds( 50);
          tmSetTopItem.Tick += ( s, e) =>
          {
            if( Mouse.LeftButton.HasFlag( MouseButtonState.Pressed))
              return;
            tmSetTopItem.Stop();
            (int pix1, string name1) = ((int, string)) tmSetTopItem.Tag;
            SetTopItem( null, pix1, name1, false); // 次の ＠ へ
          };
        }
        tmSetTopItem.Stop();
        tmSetTopItem.Tag = (pix, name);
        tmSetTopItem.Start();
        return;
      }
      // Saved before the visibility check, so a pick made while hidden or minimized is the one
      // Show, WindowStateChanged and the debounce Tick replay.
      ClStgs.LastArgb = pix;
      ClStgs.LastName = name;
      if( ! IsVisible || WindowState == WindowState.Minimized)
        return;

      UpdateLVItemsIf();
      var col = FromArgb( pix);
      // PickedItem must be set before SetSort hands it to CSorter. Its Diff would be zero against
      // itself, so Null hides that cell.
      PickedItem = NewLVItem( name, col, 0, null, '\0');
      PickedItem.Diff.Null = true;
      //---------------------------------------------------------------------------
      if( LVItems.Count != 0 && LVItems[ 0].Dict == null)
        LVItems[ 0] = PickedItem; // 置き換え
      else
        LVItems.Insert( 0, PickedItem);
      //---------------------------------------------------------------------------
      Rgb refRgb = // 参照色情報作成（RGB->CIE L*a*b* は遅い）
        (Stgs.Delta == EDelta.RgbN || Stgs.Delta == EDelta.RgbR)
        ? null
        : new Rgb { R = col.R, G = col.G, B = col.B};
      // Colors are packed as 0xRRGGBB without alpha for ColorDelta. A previous picked row at index
      // 0 is replaced above rather than stacked.
      int refArgb = col.R << 16 | col.G << 8 | col.B;

      // 各行色 ＠
      foreach( var item in LVItems)
      {
        int argb = item.Color.R << 16 | item.Color.G << 8 | item.Color.B;
        // Every row gets its distance to the reference color, the picked row included. Its value
        // is hidden by Diff.Null.
        item.Diff.V = ColorDelta( refArgb, argb, refRgb);
      }
      //---------------------------------------------------------------------------
      if( ClStgs.SetSortPicked)
      {
        // With SetSortPicked, rows sort by ascending difference and the view scrolls to the
        // top-left so the closest colors show. Otherwise the saved sort is reapplied to the new
        // rows.
        SetSort( chDiff, true);
        ScrollToEnd( LVColor, true, true);
      }
      else
        SetSort( ClStgs.SortKey, ClStgs.Assend);
    }
    private DispatcherTimer tmSetTopItem;

    /// <summary>
    /// Each flag is tri-state: true goes to the left or top end, false to the right or bottom end,
    /// and null leaves that axis alone.
    /// </summary>
    private static void ScrollToEnd( Control lv, bool? left, bool? top)
    {
      var sv = FindVisualChild< ScrollViewer>( lv);
      if( left == true)
        sv.ScrollToLeftEnd();
      else
      if( left == false)
        sv.ScrollToRightEnd();
      if( top == true)
        sv.ScrollToTop();
      else
      if( top == false)
        sv.ScrollToBottom();
    }
    //---------------------------------------------------------------------------
    internal static T FindVisualChild< T>( DependencyObject parent) where T : Visual
    {
      // Depth-first search: each child is tested before its descendants, and the first match in
      // child order is returned, or default if there is none.
      var obj = default(T);
      int childCnt = VisualTreeHelper.GetChildrenCount( parent);
      for( int i=0; i < childCnt; ++i)
      {
        var visChild = (Visual) VisualTreeHelper.GetChild( parent, i);
        obj = visChild as T;
        if( obj == null)
          obj = FindVisualChild< T>( visChild);
        if( obj != null)
          break;
      }
      return obj;
    }

    /// <summary>
    /// Used by the per-space copy menus. Unlike CCellFloat.ToString, it ignores Null and formats
    /// zero with Format, so "0.00" turns zero into "0.00" rather than "0".
    /// </summary>
    internal static string FloatText( CCellFloat cf)
    {
      double v = cf.V;
      return double.IsNaN( v) ? "-" : v.ToString( cf.Format);
    }
    #endregion ＠
    #region sort

    private GridViewColumnHeader LastClick;

    /// <summary>
    /// Maps a sort key stored in settings back to the header whose Tag equals it.
    /// </summary>
    private void SetSort( string hdrTag, bool asc)
    {
      GridViewColumnHeader ch = null;
      foreach( var col in GVColor.Columns)
      {
        ch = (GridViewColumnHeader) col.Header;
        if( (string) ch.Tag == hdrTag)
          break;
      }
      SetSort( ch, asc);
    }

    private void SetSort( GridViewColumnHeader ch, bool asc)
    {
      // The old arrow is stripped before ClStgs.Assend is overwritten, because which arrow to
      // remove depends on the old direction.
      if( LastClick != null)
      {
        string cont = (string) LastClick.Content;
        if( cont.EndsWith( ClStgs.Assend ? "▴" : "▾"))
          cont = cont.Substring( 0, cont.Length - 1);
        LastClick.Content = cont;
        LastClick.Background = null;
      }
      // A null header resets to ascending by Number, which Reset relies on.
      ClStgs.SortKey = ch == null ? "Number" : (string) ch.Tag;
      ClStgs.Assend = ch == null ? true : asc;
      ((ListCollectionView) CollectionViewSource.GetDefaultView( LVItems)).CustomSort
        = new CSorter{ Asc=ClStgs.Assend, SortKey=ClStgs.SortKey, PickedItem=PickedItem};
      // Assigning CustomSort re-sorts the view at once, with a new comparer holding the current
      // PickedItem. The chosen header then gets an arrow and a tint for the direction.
      if( ch != null)
      {
        ch.Content = (string) ch.Content + (asc ? "▴" : "▾");
        ch.Background = asc ? Brushes.PaleTurquoise : Brushes.MistyRose;
      }
      LastClick = ch;
    }

    //---------------------------------------------------------------------------
    private void GridViewColumnHeaderClick( object sender, RoutedEventArgs e)
    {
      var ch = e.OriginalSource as GridViewColumnHeader;
      if( ch == null)
        return;

      // Clicking the sorted header again toggles direction. A new header starts ascending, or
      // descending with Shift.
      bool asc = ch == LastClick ? ! ClStgs.Assend : ! Keyboard.Modifiers.HasFlag( ModifierKeys.Shift);
      SetSort( ch, asc);
    }
    #endregion sort
    #region Copy, DnD ＠

    /// <summary>
    /// Repositions against the parent every time. It shows the window and replays the last pick
    /// only when the window was hidden.
    /// </summary>
    internal void Show( MainWindow mainWin, RECT parent)
    {
      try
      {
        MainWin = mainWin;
        MainWin.SetDialogLocation( parent, this);
        if( IsVisible)
          return;
        Show();
        if( ClStgs.LastName != null)
          SetTopItem( null, ClStgs.LastArgb, ClStgs.LastName, false);
      }
      catch{}
    }
    //---------------------------------------------------------------------------
    private void GVColorCollectionChanged( object sender, NotifyCollectionChangedEventArgs e)
    {
      // Keeps ColOrder in step with user column drags. Entries between the old and new positions
      // shift one step toward the freed slot, and the moved column takes the new position. For
      // example, {0, 1, 2, 3} with a move from 3 to 1 becomes {0, 2, 3, 1}.
      if( e.Action == NotifyCollectionChangedAction.Move)
      {
        var cols = GVColor.Columns;
        int nCols = cols.Count;
        var stgCols = ClStgs.ColOrder;
        int nOld = e.OldStartingIndex, nNew = e.NewStartingIndex;
        int idxOld = Array.FindIndex( stgCols, n => n == nOld);
        if( nNew < nOld)
        {
          for( int i=0; i < nCols; ++i)
            if( stgCols[ i] >= nNew && stgCols[ i] < nOld)
              ++stgCols[ i];
        }
        else
        {
          for( int i=0; i < nCols; ++i)
            if( stgCols[ i] > nOld && stgCols[ i] <= nNew)
              --stgCols[ i];
        }
        stgCols[ idxOld] = nNew;
      }
    }
    //---------------------------------------------------------------------------
    private void MenuCopyClick( object sender, RoutedEventArgs e)
    {
      var mi = sender as MenuItem;
      if( mi == null || ! (mi.Tag is string tag))
        return;

      var md = Keyboard.Modifiers;
      var clipLines = new List< string>();
      switch( tag)
      {
      // RGB
      case "RGB":
        // Only the RGB case adds ColorPrefixStr. Each single-format case writes one line per row,
        // in SelectedItems order.
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( Stgs.ColorPrefixStr + it.Rgb);
        break;
      // 色名
      case "Name":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( it.Name);
        break;
      // info
      case "Info":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( it.Info);
        break;
      // HSL
      case "HSL":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( FloatText( it.H) +", "+ FloatText( it.S) +", "+ FloatText( it.L));
        break;
      // HSV
      case "HSV":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( FloatText( it.H) +", "+ FloatText( it.s) +", "+ FloatText( it.v));
        break;
      // CMYK
      case "CMYK":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( FloatText( it.C) +", "+ FloatText( it.M) +", "+ FloatText( it.Y) +", "+ FloatText( it.K));
        break;
      // XYZ
      case "XYZ":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( FloatText( it.x) +", "+ FloatText( it.y) +", "+ FloatText( it.z));
        break;
      // CIE L*a*b*
      case "LAB":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( FloatText( it.LL) +", "+ FloatText( it.La) +", "+ FloatText( it.Lb));
        break;
      // マンセル表色系
      case "Munsell":
        foreach( CLVItem it in LVColor.SelectedItems)
          clipLines.Add( it.Munsell);
        break;
      // 表
      case "Line":
      // Line takes selected rows and Table takes every row in view order. Shift narrows output to
      // RGB, name and info, and Shift without Control switches from tabs to space-padded columns.
      // A header row comes with Shift or CopyWithHead.
      case "Table":
        var shift = md.HasFlag( ModifierKeys.Shift);
        var space = shift && ! md.HasFlag( ModifierKeys.Control);
        // および 見出し取り込み
        bool withHead = shift || ClStgs.CopyWithHead;
        System.Collections.IList lv = tag == "Line" ? LVColor.SelectedItems : LVColor.Items;
        var cntLV = lv.Count;
        if( withHead)
          ++cntLV;
        // Row 0 is reserved for the header. Its names must match the value arrays below in count
        // and order, and both switch on Shift and MunsellEnabled.
        var values = new string[ cntLV][];
        bool munsell = Stgs.MunsellEnabled;
        if( withHead) // カラムの順序と合わせる必要がある
          values[ 0] = shift
          ? new[]{ space ? "; RGB" : "RGB", "名前", "備考"}
          : munsell
          ? new[]{ "番号", "色差", "RGB",   "名前",
            "R", "G", "B", "H", "S", "L", "s", "v", "C", "M", "Y", "K", "x", "y", "z", "L*", "a*", "b*", "マンセル", "MH", "MV", "MC", "明るさ", "ID", "備考"}
          : new[]{ "番号", "色差", "RGB",   "名前",
            "R", "G", "B", "H", "S", "L", "s", "v", "C", "M", "Y", "K", "x", "y", "z", "L*", "a*", "b*", "明るさ", "ID", "備考"};
        for( int i=0; i < lv.Count; ++i)
        {
          var it = (CLVItem) lv[ i];
          //---------------------------------------------------------------------------
          values[ withHead ? i+1 : i] = shift
            ? new[]{ it.Rgb, it.Name, it.Info}
            : munsell
            ? new[]{ $"{it.Number}", $"{it.Diff}", it.Rgb, it.Name,
              $"{ it.R}", $"{ it.G}", $"{ it.B}",
              $"{ it.H}", $"{ it.S}", $"{ it.L}",
              $"{ it.s}", $"{ it.v}",
              $"{ it.C}", $"{ it.M}", $"{ it.Y}", $"{ it.K}",
              $"{ it.x}", $"{ it.y}", $"{ it.z}",
              $"{ it.LL}", $"{ it.La}", $"{ it.Lb}",
              it.Munsell ?? "", $"{ it.MH}", $"{ it.MV}", $"{ it.MC}",
              $"{ it.PBright}", $"{ it.Dict}", it.Info}
            : new[]{ $"{it.Number}", $"{it.Diff}", it.Rgb, it.Name,
              $"{ it.R}", $"{ it.G}", $"{ it.B}",
              $"{ it.H}", $"{ it.S}", $"{ it.L}",
              $"{ it.s}", $"{ it.v}",
              $"{ it.C}", $"{ it.M}", $"{ it.Y}", $"{ it.K}",
              $"{ it.x}", $"{ it.y}", $"{ it.z}",
              $"{ it.LL}", $"{ it.La}", $"{ it.Lb}",
              $"{ it.PBright}", $"{ it.Dict}", it.Info};
        }
        var nRows = values.Length;
        // values is indexed [row][column].
        var nCols = nRows == 0 ? 0 : values[ 0].Length;
        // Pads each column to its widest cell as measured by StringWidth.Count, with wd holding
        // the current column's width per row. The last column is padded only when there is a
        // header. Header cells are centered by splitting the padding, except the last, which gets
        // only the leading half. For example, "RGB" in a column six wide becomes " RGB  ".
        if( space && nCols != 0)
        {
          int[] wd = new int[ nRows];
          int lastCol = nCols - 1;
          for( int y=0; y < nCols; ++y)
          {
            int wdMax = 0;
            for( int x=0; x < nRows; ++x)
              wdMax = Math.Max( wdMax, wd[ x] = StringWidth.Count( values[ x][ y]));
            // Data cells end up left-aligned with trailing padding, since this layout always comes
            // with Shift.
            if( y != lastCol || withHead)
            {
              for( int x=0; x < nRows; ++x)
              {
                ref string v = ref values[ x][ y];
                string sp = new string( ' ', wdMax - wd[ x]);
                if( x == 0 && withHead)
                {
                  int spH = sp.Length / 2;
                  if( y == lastCol)
                    v = sp.Substring( 0, spH) + v;
                  else
                    v = sp.Substring( 0, spH) + v + sp.Substring( spH);
                }
                else
                  v = (shift || y == 2 || y == 3   // RGB 16進, 名前, 備考 の左寄せ
                  || (munsell
                    ? y >= 19 && y <= 22 || y >= 24 // Munsell つづき + ID, 備考
                    : y >= 23)                      // Munsell なしで ID, 備考
                    ? v + sp : sp + v);
              }
            }
          }
        }
        char cDlm = space ? ' ' : '\t';
        for( int i=0; i < nRows; ++i)
          clipLines.Add( string.Join( cDlm.ToString(), values[ i]));
        break;
      // 見出し行
      case "Head":
        // Flips CopyWithHead in place and updates the check mark. No lines are produced, so
        // nothing reaches the clipboard.
        ref var cwh = ref ClStgs.CopyWithHead;
        cwh = ! cwh;
        mi.IsChecked = cwh;
        break;
      }
      if( clipLines.Count == 0)
        return;
      // A trailing null makes Join end with CR LF when several lines are copied. A single line
      // gets none.
      if( clipLines.Count > 1)
        clipLines.Add( null);
      MainWindow.ClipboardSetText( string.Join( "\r\n", clipLines), "コピー失敗。", MainWin, false);
    }

    //---------------------------------------------------------------------------
    private static string CLVItemToStr( CLVItem i)
    {
      // Tab-separated text of all columns for Ctrl+C. The Munsell fields are always included,
      // unlike the Table copy, and null values come out empty.
      return string.Format( "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t",
        i.Number, i.Diff, i.Rgb, i.Name, i.R, i.G, i.B)
        + string.Format( "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}\t{13}\t",
          i.H, i.S, i.L, i.s, i.v, i.C, i.M, i.Y, i.K, i.x, i.y, i.z, i.LL, i.La)
          + string.Format( "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
            i.Lb, i.Munsell, i.MH, i.MV, i.MC, i.PBright, i.Dict, i.Info);
    }

    //---------------------------------------------------------------------------
    private void ColorListPreviewKeyDown( object sender, KeyEventArgs e)
    {
      // F1 works at any focus. Other shortcuts are skipped while a TextBox has focus, so typing in
      // the search box is not taken over. Unmatched keys return early without setting e.Handled.
      var md = Keyboard.Modifiers;
      var key = e.Key;
      if( key == Key.F1)
        MainWindow.ShowHelp( EHelp.ColorList, md == ModifierKeys.Shift);
      else
      {
        if( FocusManager.GetFocusedElement( this) is TextBox)
          return;
        switch( key)
        {
        case Key.Oem2:
          if( md != ModifierKeys.Shift)
            return;
          MainWindow.ShowHelp( EHelp.ColorList, false);
          break;
        // A alone opens the about box and Ctrl+A selects every row. Other modifier combinations
        // pass through.
        case Key.A:
          switch( md)
          {
          case ModifierKeys.None:
            MainWin.ShowAbout( null);
            break;
          case ModifierKeys.Control:
            LVColor.SelectAll();
            break;
          default:
            return;
          }
          break;
        // Ctrl+Shift+C copies only the bare hex RGB, without the menu copy's prefix. Ctrl+C copies
        // every column.
        case Key.C:
          if( ! md.HasFlag( ModifierKeys.Control))
            return;
          var ls = LVColor.SelectedItems;
          if( ls == null || ls.Count == 0)
            return;
          var clipLines = new List< string>();
          if( md.HasFlag( ModifierKeys.Shift))
            foreach( CLVItem it in LVColor.SelectedItems)
              clipLines.Add( it.Rgb);
          else
            foreach( CLVItem it in LVColor.SelectedItems)
              clipLines.Add( CLVItemToStr( it));
          // Adds a final line break when several rows are copied, as MenuCopyClick does.
          if( clipLines.Count != 1)
            clipLines.Add( null);
          MainWindow.ClipboardSetText( string.Join( "\r\n", clipLines), "コピー失敗。", MainWin, false);
          break;
        case Key.I:
          MainWin.MenuButtonIcon = ! MainWin.MenuButtonIcon;
          break;
        default:
          return;
        }
      }
      e.Handled = true;
    }

    /// <summary>
    /// Marks the dictionary state as None and rebuilds. With the window showing and a color picked,
    /// the rebuild goes through SetTopItem so the pinned row returns.
    /// </summary>
    internal void RefreshLVItems()
    {
      LVItemsColorDict = EColorDict.None;
      if( IsVisible && WindowState != WindowState.Minimized && ClStgs.LastName != null)
        SetTopItem( null, ClStgs.LastArgb, ClStgs.LastName, false);
      else
        UpdateLVItemsIf();
      OnPropertyChanged( nameof( LVSelected));
      OnPropertyChanged( nameof( LVExistItem));
    }

    /// <summary>
    /// Setting an auto width to ActualWidth and back to NaN makes WPF re-measure the column to its
    /// current contents. Fixed widths are skipped.
    /// </summary>
    internal void UpdateGridViewColumnsAutoWidth( GridView gv)
    {
      foreach( var gc in gv.Columns)
        if( double.IsNaN( gc.Width))
        {
          gc.Width = gc.ActualWidth;
          gc.Width = double.NaN;
        }
    }

    private void LVSelectionChanged( object sender, SelectionChangedEventArgs e)
    {
      OnPropertyChanged( nameof( LVSelected));
    }
    //---------------------------------------------------------------------------
    internal void UpdateMunsell()
    {
      // Recomputes only the Munsell cells after the option changes. Refresh is needed because
      // CLVItem's setters raise no notifications.
      foreach( var item in LVItems)
      {
        var col = item.Color;
        var munsell = MainWin.MunsellEnabled ? new Rgb { R=col.R, G=col.G, B=col.B }.To< Munsell>() : null;
        item.Munsell = munsell != null ? munsell.ToString() : null;
        item.MH = munsell != null ? new CCellMunH( munsell.H) : null;
        item.MV = munsell != null ? new CCellFloat( "0.#"){ V=munsell.V} : null;
        item.MC = munsell != null ? new CCellFloat( "0.#"){ V=munsell.C < 0 ? 0 : munsell.C} : null;
      }
      CollectionViewSource.GetDefaultView( LVItems).Refresh();
    }

    /// <summary>
    /// Opens one dialog per selected row to register its color in user dictionary A, B or C. Each
    /// accepted edit is written by onBtClk before the next dialog. If any edit was accepted, both
    /// dictionary caches are invalidated and the list is rebuilt.
    /// </summary>
    private void MenuAddColorClick( object sender, RoutedEventArgs e)
    {
      // OK validates and applies the text box, and any other button closes the dialog. Input
      // errors leave the dialog open for correction.
      var onBtClk = new MBDlgOnBtClick( ( mb, sndr, ea) =>
      {
        var item = (CLVItem) mb.Data.Tag;
        var btn = sndr as Button;
        if( btn == null || ! (btn.Tag is MBResult bt))
          return;
        if( bt != MBResult.OK)
        {
          mb.Close();
          return;
        }
        // Input is "ID, name[, info]", split on ASCII, ideographic or full-width commas. The info
        // field is everything after the second separator, commas included. The name was
        // pre-filled with commas replaced by "；" so it splits cleanly.
        var ss = mb.TbMsg.Text.Trim().Split( new[]{ ',', '、', '，'}, 3);
        // Fewer than two parts is rejected. "A、Red、warm, soft" gives three parts, and the last
        // keeps its comma.
        int cnt = ss.Length;
        if( cnt < 2)
        {
          MBox( mb, "項目数が不正です。");
          return;
        }
        // Trimmed and upper-cased, so "a" counts as A. Anything but A, B or C is rejected.
        string sD = ss[ 0].Trim().ToUpper();
        if( sD.Length != 1 || "ABC".IndexOf( sD) < 0)
        {
          MBox( mb, "「辞書 ID」が不正です。指定できるのは A, B, C"
          +"（" + UserDictName( 'A') + "、" + UserDictName( 'B') + "、" + UserDictName( 'C') + "）"
          +" の何れかです。");
          return;
        }
        char idDict = sD[ 0];
        string name = ss[ 1].Trim();
        string msg;
        // An empty name deletes, but only with the row's own dictionary id. Deletion is confirmed
        // first, and declining closes the dialog with No.
        if( name == "")
        {
          if( item.Dict != sD)
          {
            msg = "色の名前が空白です。\n（もし、項目を削除する場合は"
            + "「辞書 ID」を変えずに名前を空白にします）";
            MBox( mb, msg);
            return;
          }
          msg = "「" + UserDictName( idDict) + "」から"
          + "「" + item.Rgb + " " + item.Name + "」を削除します。";
          if( MBox( mb, msg, MBBtns.OKCancel) != MBResult.OK)
          {
            mb.MessageBoxResult = MBResult.No;
            mb.Close();
            return;
          }
        }
        var ceD = UserDict( idDict);
        // Read Modify Write パターン。全体コピー変更して、
        // 出来上がるまでは他スレッドでは変更を見ない。＠UD、他スレの参照
        var lsUserD = new List< CColor>();
        // A dictionary without Data starts from an empty list.
        if( ceD.Data != null)
          lsUserD.AddRange( ceD.Data);

        int argb = ToArgb( item.Color);
        if( name == "")
        {
          // The entry to delete must match both color and name. If none does, the dialog closes
          // with No and nothing is written.
          int idx = lsUserD.FindIndex( c => c.Argb == argb && c.Name == item.Name);
          if( idx == -1)
          {
            if( DevEnv)
              MBox( "idx == -1");
            mb.MessageBoxResult = MBResult.No;
            mb.Close();
            return;
          }
          lsUserD.RemoveAt( idx);
        }
        else
        {
          // Each entry with the same name and each with the same color adds one, so one entry can
          // count twice. For example, 18 duplicates list 15 lines, then csMore and 3.
          var lsDup = new List< string>();
          int dup = 0;
          void Dup( string s)
          {
            if( dup++ < ciShowMax)
              lsDup.Add( s);
          }
          foreach( var c in lsUserD)
          {
            if( name == c.Name)
              Dup( $"名前重複 {c.Argb & 0xFFFFFF:X6} {c.Name}");
            if( argb == c.Argb)
              Dup( $"色重複 {c.Argb & 0xFFFFFF:X6} {c.Name}");
          }
          if( dup != 0)
          {
            if( dup > ciShowMax)
              lsDup.Add( csMore + string.Format( " {0} 件", dup - ciShowMax));
            msg = string.Format( "{0} 件の重複があります。登録しますか。\n{1}", dup, string.Join( "\n", lsDup));
            if( MBox( mb.Data.Owner, msg, MBBtns.YesNo) != MBResult.Yes)
            {
              mb.MessageBoxResult = MBResult.No;
              mb.Close();
              return;
            }
          }
          // The item's own entry in the same dictionary is changed in place; otherwise one is
          // added.
          int idx = item.Dict == sD ? lsUserD.FindIndex( c => c.Argb == argb && c.Name == item.Name) : -1;
          // Info is the third part as split, without its own trim, or null when there is none.
          var cNew = new CColor
            { Argb=argb, Name=name, Info=cnt > 2 ? ss[ 2] : null, Dict=ceD};
          if( idx == -1) lsUserD.Add( cNew); else lsUserD[ idx] = cNew;
        }
        // Data is replaced in one assignment and Date is updated. Every main window then refreshes
        // the tooltip for that dictionary.
        ceD.Data = lsUserD.ToArray();
        ceD.Date = DateTime.Now;
        foreach( var mWin in MainWindow.LsMain)
          mWin.OnPropertyChanged( "TipUserDict" + sD);
        mb.MessageBoxResult = MBResult.OK;
        mb.Close();
      });
      // cntSel counts accepted edits. cntAsked lets every dialog except the last label its cancel
      // button as covering the remaining rows too.
      int cntSel = 0;
      int cntAsked = 0;
      var sel = LVColor.SelectedItems;
      foreach( CLVItem it in sel)
      {
        var dc = it.Dict;
        // Only rows from a user dictionary offer change and delete. The text box is prefilled with
        // their id, or with A for other rows.
        bool withDict = dc != null && dc.Length != 0 && "ABC".IndexOf( dc) >= 0;
        var msg = "色 RGB " + it.Rgb + " を指定辞書に登録"
          + (withDict ? "または変更" : null) + "します。\n"
          + "\n「辞書 ID、名前、備考」の順に「、」（コンマ半全角区別なし）で区切って入力します。"
          +"「、備考」は省略できます。"
          +"「辞書 ID」は、登録する辞書の ID で A, B, C の何れかです。"
          + (withDict ? "\n「名前」を空白にすると、その項目を削除します。" : null)
          + "\n（参考）ファイルから複数色をまとめて行う別の方法もあります。";
        // Any of the three comma kinds in the name becomes a full-width semicolon, so the
        // prefilled text splits into exactly id, name and info.
        var tBox = (withDict ? it.Dict : "A")
          +"、"+ it.Name.Replace( ",", "；").Replace( "、", "；").Replace( "，", "；")
          + (string.IsNullOrEmpty( it.Info) ? null : "、" + it.Info);
        var bt = MBox( new MBData
        {
          Owner = this,
          Msg = msg,
          TBox = tBox,
          Btns = MBBtns.Custom, ResS = new[]{ MBResult.OK, MBResult.Cancel},
          MsgImg = MBImage.None,
          BtnsS = new[]{ "はい (_Y)",
            (++cntAsked == sel.Count ? null : "以降") + "キャンセル (_C)"},
          Tag = it,
          Pos = (MBDlg) (mb =>
          {
            // The dialog opens off-screen and moves to the saved location after its first render.
            // Its final position is stored on close for the next dialog.
            mb.Top = MainWindow.cdOutScreen; // とりあえず画面外
            mb.ContentRendered += (s1, e1) =>
              MainWindow.SetDialogLoc( mb, mb.Data.Owner, ClStgs.DialogLoc);
            mb.Closing += ( s1, e1) =>
            {
              var w1 = (Window) s1;
              var p = new Point( w1.Left, w1.Top);
              ClStgs.DialogLoc = p;
              Stgs.LocCom = p;
            };
          }),
          OnBtClick = onBtClk,
        });
        // OK and No go on to the next row. Any other result stops the loop.
        if( bt != MBResult.OK && bt != MBResult.No)
          break;
        if( bt == MBResult.OK)
          ++cntSel;
      }
      if( cntSel == 0)
        return;
      MainWindow.LsColorDictDict = (EColorDict) (-1);
      LVItemsColorDict = (EColorDict) (-1);
      RefreshLVItems();
    }

    /// <summary>
    /// SetTopItem skips its work while minimized, so any state change replays the last pick to
    /// bring the list up to date.
    /// </summary>
    private void ColorListWindowStateChanged( object sender, EventArgs e)
    {
      if( ClStgs.LastName != null)
        SetTopItem( null, ClStgs.LastArgb, ClStgs.LastName, false);
    }
    #endregion Copy, DnD ＠

    #region Command ＠
    //---------------------------------------------------------------------------
    private void BtExpandClick( object sender, RoutedEventArgs e)
    {
      Expand = ! Expand;
    }

    /// <summary>
    /// Validates the text as a regex by trying one match, and stores the result in
    /// SearchRegexpError, which UpdateLVItems reads. Outside regex mode or when collapsed, the flag
    /// is cleared.
    /// </summary>
    private void TestTbSearchAndSetBackground()
    {
      var txt = ClStgs.SearchText;
      ref var err = ref ClStgs.SearchRegexpError;
      err = false;
      if( txt != null && ClStgs.Expand && ClStgs.SearchRegexp)
      {
        try
        {
          Regex.IsMatch( "abc", txt);
        }
        catch
        {
          err = true;
        }
      }
      SetTbSearchBrush();
    }

    /// <summary>
    /// Gray text marks the search as ignored when neither name nor info is searched. A yellow
    /// background marks an invalid pattern in regex mode.
    /// </summary>
    private void SetTbSearchBrush()
    {
      bool s = ClStgs.SearchName || ClStgs.SearchInfo;
      TbSearch.Foreground = s ? BrTbSearchFg : BrTbSearchIgn;
      TbSearch.Background = s
        ? ClStgs.SearchRegexp && ClStgs.SearchRegexpError ? BrTbSearchError : BrTbSearchBg
        : null;
    }

    private void BtResetClick( object sender, RoutedEventArgs e)
    {
      Reset( Keyboard.Modifiers == ModifierKeys.Shift);
    }

    /// <summary>
    /// Restores the view to defaults: sort by Number, no picked color, default search, original
    /// column order and widths, and top-left scroll. Shift also resets size, dictionaries and
    /// SetSortPicked. The search properties go through their setters, which share one debounced
    /// rebuild.
    /// </summary>
    private void Reset( bool full)
    {
      if( full)
      {
        Width = SizeDefault.Width;
        Height = SizeDefault.Height;
        Stgs.ColorDict = EColorDict.Windows;
        foreach( var mWin in MainWindow.LsMain)
        {
          mWin.OnPropertyChanged( "ColorDictWin");
          mWin.OnPropertyChanged( "ColorDictSys");
          mWin.OnPropertyChanged( "ColorDictJapan");
          mWin.OnPropertyChanged( "ColorDictJis");
          mWin.OnPropertyChanged( "ColorDictUserA");
          mWin.OnPropertyChanged( "ColorDictUserB");
          mWin.OnPropertyChanged( "ColorDictUserC");
        }
        ClStgs.SetSortPicked = true;
        ClStgs.OnPropertyChanged( "SetSortPicked");
      }
      // With LastName cleared after this, the coming rebuild adds no picked row.
      SetSort( (GridViewColumnHeader) null, true);
      ClStgs.LastName = null;
      Expand = Stgs.ExpandDefault;
      SearchName = true;
      SearchInfo = false;
      SearchText = null;
      SearchRegexp = false;

      var cols = GVColor.Columns;
      int nCols = cols.Count;
      var stgCols = ClStgs.ColOrder;

      //ColStgsOrder順に並び変えた
      for( bool did=true; did; )
      {
        // Passes repeat until every position i holds the column saved at i. Each Move updates
        // ColOrder through GVColorCollectionChanged, so the loop ends only when ColOrder is the
        // identity.
        for( int i=0; i < nCols; ++i)
        {
          int j = Array.FindIndex( stgCols, n => n == i);
          if( (did = j != i) != false)
          {
            cols.Move( j, i);
            break;
          }
        }
      }
      // A few positions get fixed widths. The rest get NaN, which WPF treats as auto size.
      for(int i=0; i < nCols; ++i)
        cols[ i].Width = i == 3 ? 60 : i == 2 ? 36 : i == 4 ? 135 : i == 5 ? 80 : i == 21 ? 100 : double.NaN;
      ScrollToEnd( LVColor, true, true);
    }

    private void BtHelpClick( object sender, RoutedEventArgs e)
    {
      MainWindow.ShowHelp( EHelp.ColorList, Keyboard.Modifiers == ModifierKeys.Shift);
    }

    /// <summary>
    /// Refreshes button and checkbox content for the ControlIcon setting. The reset tooltip gains a
    /// title line only in icon mode.
    /// </summary>
    internal void SetButtonIconText()
    {
      bool icon = Stgs.ControlIcon;
      MainWindow.SetContent( BtReset);
      BtReset.ToolTip = (icon ? "リセット\n" : null) + "Shift+ メニューでの設定も";
      BtReset.UpdateLayout();
      MainWindow.SetContent( BtHelp);
      MainWindow.SetContent( CxRegexp);
      CxRegexp.ToolTip = icon ? "正規表現" : null;
      SetMinWidth();
    }

    /// <summary>
    /// The minimum width depends on the expanded state, and when expanded on icon mode too.
    /// Expanding adds 28 to the minimum height.
    /// </summary>
    private void SetMinWidth()
    {
      bool exp = ClStgs.Expand;
      MinWidth = exp ? Stgs.ControlIcon ? 313 : 346 : 175;
      MinHeight = 133 + (exp ? 28 : 0);
    }

    #region LVColorHist

    private void LvColorMenuOpening( object sender, ContextMenuEventArgs e)
    {
      MainWindow.MenuColorHist( MenuHistM, false);
      MainWindow.MenuColorHist( MenuHistP, true);
    }

    /// <summary>
    /// Picked entries show their x, y. Made entries show their kind, and Munsell has its own label.
    /// </summary>
    internal static string ItemName( EMakeColor kind, int x=0, int y=0)
      => kind == EMakeColor.Pick ? $"採取 {x}, {y}"
      : "作成 " + (kind == EMakeColor.Munsell ? "マンセル" : kind.ToString());

    internal static string ItemName( CColorHist hist)
      => ItemName( hist.Kind, hist.X, hist.Y);

    /// <summary>
    /// Starts a copy drag of the selected rows while the left button is held. Drags that start on a
    /// Thumb, such as a column resize grip, are left alone so resizing still works.
    /// </summary>
    private void LVColorMouseMove( object sender, MouseEventArgs e)
    {
      var ls = LVColor.SelectedItems;
      if( ls.Count == 0 || e.LeftButton != MouseButtonState.Pressed
        || e.OriginalSource is System.Windows.Controls.Primitives.Thumb)
        return;

      MainWindow.DoDragDropColor( LVColor, ls, DragDropEffects.Copy);
      e.Handled = true;
    }
    #endregion LVColorHist
    #endregion Command

    #region 色差

    internal void SetChDiffTip()
    {
      chDiff.ToolTip = DeltaText( Stgs.Delta);
    }

    //===========================================================================
    public class CLVItem : INotifyPropertyChanged
    {
      /// <summary>
      /// Row data for LVColor. Diff and the Munsell cells are changed in place without
      /// notifications, so callers re-sort or Refresh the view afterwards.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged;
      private void OnPropertyChanged( string name)
      {
        if( PropertyChanged != null)
          PropertyChanged( this, new PropertyChangedEventArgs( name));
      }

      public CNumber Number { get; set; }
      public CCellFloat Diff { get; set; }
      public Color Color { get; set; }
      public Brush Brush => new SolidColorBrush( Color);

      /// <summary>
      /// The low 24 bits of ToArgb as six uppercase hex digits.
      /// </summary>
      public string Rgb => string.Format( "{0:X6}", ToArgb( Color) & 0xFFFFFF);
      public string Name { get; set; }
      public string Info { get; set; }

      public CCellRgb R { get; set; }
      public CCellRgb G { get; set; }
      public CCellRgb B { get; set; }
      public CCellFloat H { get; set; }
      public CCellFloat S { get; set; }
      public CCellFloat L { get; set; }
      public CCellFloat s { get; set; }
      public CCellFloat v { get; set; }
      public CCellFloat C { get; set; }
      public CCellFloat M { get; set; }
      public CCellFloat Y { get; set; }
      public CCellFloat K { get; set; }
      public CCellFloat x { get; set; }
      public CCellFloat y { get; set; }
      public CCellFloat z { get; set; }
      public CCellFloat LL { get; set; }
      public CCellFloat La { get; set; }
      public CCellFloat Lb { get; set; }
      public string Munsell { get; set; }
      public CCellMunH MH { get; set; }
      public CCellFloat MV { get; set; }
      public CCellFloat MC { get; set; }
      public CCellFloat PBright { get; set; }
      /// <summary>
      /// User dictionary id as text, null for the picked row. The sorter, the count and the edit
      /// dialog all test it.
      /// </summary>
      public string Dict { get; set; }
    }

    /// <summary>
    /// Zero, used for the picked row, shows as empty. Other values get group separators, so 1234
    /// becomes "1,234" in comma cultures.
    /// </summary>
    public class CNumber
    {
      public int V;
      public CNumber( int v) => V = v;
      public override string ToString()
        => V == 0 ? "" : V.ToString( "#,0");
    }

    /// <summary>
    /// ToString gives null when Null is set, "0" for exact zero whatever the Format, and "-" for
    /// NaN. With "0.00", 0.5 shows as "0.50".
    /// </summary>
    public class CCellFloat
    {
      public double V;
      public string Format;
      public bool Null;
      public CCellFloat( string fmt)
      {
        Format = fmt;
      }
      public override string ToString()
      {
        if( Null)
          return null;
        return V == 0 ? "0"
          : double.IsNaN( V) ? "-"
          : V.ToString( Format);
      }
    }

    /// <summary>
    /// In 1.0 mode the value shows as V/255 with three decimals, so 128 becomes "0.502". Zero
    /// always shows as "0".
    /// </summary>
    public class CCellRgb
    {
      public int V;
      public bool Range1;
      public CCellRgb( int v, bool range1)
      {
        V = v;
        Range1 = range1;
      }
      public override string ToString()
        => V == 0 ? "0"
        : Range1  ? string.Format( "{0:0.000}", V/255.0)
        : string.Format( "{0}", V);
    }

    /// <summary>
    /// Shows "-" without a hue and "N" for the neutral base. Otherwise it shows the number with at
    /// most one decimal, followed by the base name.
    /// </summary>
    public class CCellMunH
    {
      public MunsellHue MunH;
      public CCellMunH( MunsellHue hue) => MunH = hue;
      public override string ToString()
        => MunH == null ? "-"
        : MunH.Base == MunsellHueBase.N ? "N" // HV/C
        : $"{MunH.Number:0.#}{MunH.Base}";
    }
    #endregion 色差

    #region IComparer

    /// <summary>
    /// Installed as CustomSort. The parameters are declared as oB then oA, so b is the first
    /// argument, and b compared with a gives ascending order before Asc flips it.
    /// </summary>
    private class CSorter : System.Collections.IComparer
    {
      internal CLVItem PickedItem;
      internal string SortKey;
      internal bool Asc;

      public int Compare( object oB, object oA)
      {
        // The picked row sorts first in either direction, because these returns bypass the Asc
        // negation at the end.
        if( oA == oB)
          return 0;
        // 画面には差分の小さい色としてピックした色が先に出る→内部的にここで差分最小になるのを防ぐ
        if( oA == PickedItem)
          return 1;
        if( oB == PickedItem)
          return -1;

        var a = (CLVItem) oA;
        var b = (CLVItem) oB;
        int r = 0;
        string sD;
        string sE;
        switch( SortKey)
        {
        case "Number":
        case "Color": r = b.Number.V.CompareTo( a.Number.V); break;
        // A null name, info or Munsell text on the first argument sorts first. A null on the
        // second argument is handled by string.CompareTo, which also puts null first.
        case "Name": r = b.Name == null ? -1 : b.Name.CompareTo( a.Name); break;
        case "Info": r = b.Info == null ? -1 : b.Info.CompareTo( a.Info); break;
        case "Rgb": r = ToArgb( b.Color).CompareTo( ToArgb( a.Color)); break;
        case "Diff": r = b.Diff.V.CompareTo( a.Diff.V); break;
        case "R": r = b.R.V.CompareTo( a.R.V); break;
        case "G": r = b.G.V.CompareTo( a.G.V); break;
        case "B": r = b.B.V.CompareTo( a.B.V); break;
        case "H": r = b.H.V.CompareTo( a.H.V); break;
        case "S": r = b.S.V.CompareTo( a.S.V); break;
        case "L": r = b.L.V.CompareTo( a.L.V); break;
        case "s": r = b.s.V.CompareTo( a.s.V); break;
        case "v": r = b.v.V.CompareTo( a.v.V); break;
        case "C": r = b.C.V.CompareTo( a.C.V); break;
        case "M": r = b.M.V.CompareTo( a.M.V); break;
        case "Y": r = b.Y.V.CompareTo( a.Y.V); break;
        case "K": r = b.K.V.CompareTo( a.K.V); break;
        case "x": r = b.x.V.CompareTo( a.x.V); break;
        case "y": r = b.y.V.CompareTo( a.y.V); break;
        case "z": r = b.z.V.CompareTo( a.z.V); break;
        case "LL": r = b.LL.V.CompareTo( a.LL.V); break;
        case "La": r = b.La.V.CompareTo( a.La.V); break;
        case "Lb": r = b.Lb.V.CompareTo( a.Lb.V); break;
        case "Munsell": r = b.Munsell == null ? -1 : b.Munsell.CompareTo( a.Munsell); break;
        // Munsell hue sorts by base, then by number within a base.
        case "MH":
          if( b.MH == null)
            r = -1;
          else
          {
            r = b.MH.MunH.Base.CompareTo( a.MH.MunH.Base);
            if( r == 0)
              r = b.MH.MunH.Number.CompareTo( a.MH.MunH.Number);
          }
          break;

        case "MV": r = b.MV.V.CompareTo( a.MV.V); break;
        case "MC": r = b.MC.V.CompareTo( a.MC.V); break;
        case "PBright": r = b.PBright.V.CompareTo( a.PBright.V); break;
        // Equal Dict values fall back to Number. A null Dict, such as the picked row's, comes
        // before any id, and ids compare as strings.
        case "Dict":
          sD = a.Dict;
          sE = b.Dict;
          r = sD == sE ? b.Number.V.CompareTo( a.Number.V)
          : sD == null ? 1 : sE == null ? -1 : sE.CompareTo( sD);
          break;
        // A key outside this list throws, so every column Tag needs a case here.
        default: throw new NotSupportedException( "CSorter.Compare(): " + SortKey);
        }
        // Ties on the chosen key fall back to Number, giving a repeatable order.
        if( r == 0)
          r = b.Number.V.CompareTo( a.Number.V);
        return Asc ? r : -r;
      }
    }
    #endregion IComparer
  }
}
