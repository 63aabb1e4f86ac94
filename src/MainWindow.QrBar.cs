/*
 * Restores saved picture-in-picture items, keeps QR/barcode reader and writer settings, runs
 * encode and decode, draws outlines around found codes, pads the shown image with margins, and
 * starts auto-trim. Decoded results in QrBarResults go through QrBarOrientation, which turns their
 * points into the bitmap's pixel frame. DrawQrBarLoc then scales those points to display units and
 * may reduce them to four corners with PointsRect. It draws them as polygons kept in LsQrBarLoc
 * and reused between runs, and HideQrBarLoc hides them again. Each setting property writes through
 * to StgsQrBar and raises change notices in all main windows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows; // System.Windows.Window
using System.Windows.Input; // ApplicationCommands
using System.Windows.Controls.Primitives; // ToggleButton
using System.Windows.Forms; // Screen
using WinForms = System.Windows.Forms;
using System.Windows.Media.Imaging; // BitmapSource
using System.Windows.Media; // PixelFormats
using System.Windows.Shapes; // Polygon
using System.Runtime.InteropServices; // DllImport
using System.Drawing.Imaging;

using Bitmap = System.Drawing.Bitmap;
using System.Diagnostics;
using System.Windows.Threading;

using Library;
using static Library.Util;
using static Library.NativeMethods;
using System.Windows.Controls;
using ZXing;
using System.CodeDom;
using System.Drawing;

namespace WinImage
{
  public partial class MainWindow : Window, INotifyPropertyChanged, ICommand
  {
    #region PIP
    /// <summary>
    /// Goes through every item in Stgs.Pip.List that has no recorded error. A non-Sync item gets
    /// its saved image file loaded, and each such item is then passed to ShowPip. Failures are
    /// written into the item's Error field. Outside DevEnv, every item with an error is removed
    /// from the list at the end, including items that already had an error before this call.
    /// </summary>
    private void RePip()
    {
      List<CPipItem> ls = Stgs.Pip.List;
      foreach(CPipItem item in ls)
      {
        // The ref local means assigning err writes straight into item.Error. Items that already
        // carry an error are skipped, so ShowPip is never called for them.
        ref string err = ref item.Error;
        if(err != null) continue;
        BitmapImage bmp = null;
        if(!item.Sync)
        {
          string path = PipPath(item);
          if(!File.Exists(path))
          {
            err = "RePip(): PIP 保存ファイルが見つかりません。\r\n" + path;
            if(CMy.DevEnv) MsgBoxB.MBox(this, err, "DEVENV");
            continue;
          }
          bmp = new BitmapImage();
          try
          {
            // With BitmapCacheOption.OnLoad the image is fully decoded during EndInit, so the
            // using block can close the file. Without OnLoad, the bitmap would still depend on the
            // closed stream.
            using(var fs = new FileStream(path, FileMode.Open))
            {
              bmp.BeginInit();
              bmp.CacheOption = BitmapCacheOption.OnLoad;
              bmp.StreamSource = fs;
              bmp.EndInit();
            }
          }
          catch(Exception exc)
          {
            err = "RePip(): PIP 保存ファイル(画像)を読めません。\r\n" + exc.Message;
            if(CMy.DevEnv) MsgBoxB.MBox(this, err, "DEVENV");
            continue;
          }
        }
        // Sync items pass the window itself, and bmp stays null for them. Non-Sync items pass the
        // bitmap just loaded.
        ShowPip(item.Sync ? (object)this : bmp, item, false);
      }
      if(!CMy.DevEnv)
      {
        // The loop walks backwards so that RemoveAt does not shift indices it has not visited yet.
        for(int i = ls.Count - 1; i >= 0; i--)
        {
          if(ls[i].Error != null) ls.RemoveAt(i);
        }
      }
    }
    /// <summary>
    /// Sets BtPip's background in every main window. An empty list gives BrButtonBack everywhere.
    /// Otherwise a window that owns a Sync item gets BrButtonOnSp, and the rest get BrButtonOn.
    /// </summary>
    private static void SetBtPipBg()
    {
      List<CPipItem> ls = Stgs.Pip.List;
      bool empty = ls.Count == 0;
      System.Windows.Media.Brush br = empty ? BrButtonBack : BrButtonOn;
      foreach(MainWindow mw in LsMain)
      {
        mw.BtPip.Background = empty ? br :
          ls.Exists(p => p.Sync && p.MainWin == mw) ? BrButtonOnSp : br;
      }
    }
    #endregion
    #region 自動回転
    /// <summary>
    /// Each property here stores its value in StgsQrBar and raises PropertyChanged through
    /// OnPropertyChangedAllMw, so bound controls in every main window follow the change.
    /// </summary>
    public bool QrBarDetail { get => StgsQrBar.Detail; set {StgsQrBar.Detail = value; OnPropertyChangedAllMw(nameof(QrBarDetail));} }
    /// <summary>
    /// Turning ShowLoc off hides the outlines already drawn at once. It passes false, so the result
    /// message box stays open.
    /// </summary>
    public bool QrBarShowLoc { get => StgsQrBar.ShowLoc; set {StgsQrBar.ShowLoc = value; if(!value)HideQrBarLoc(false); OnPropertyChangedAllMw(nameof(QrBarShowLoc));} }
    public bool QrBar2DDup { get => StgsQrBar.Show2DDup; set {StgsQrBar.Show2DDup = value; OnPropertyChangedAllMw(nameof(QrBar2DDup));} }
    public bool AutoRotate { get => StgsQrBar.AutoRotate; set {StgsQrBar.AutoRotate = value; OnPropertyChangedAllMw("AutoRotate");} }
    public bool TryHarder { get => StgsQrBar.TryHarder; set {StgsQrBar.TryHarder = value; OnPropertyChangedAllMw("TryHarder");} }
    public bool TryInverted { get => StgsQrBar.TryInverted; set {StgsQrBar.TryInverted = value; OnPropertyChangedAllMw("TryInverted");} }
    public bool AssumeCode39CheckDigit { get => StgsQrBar.AssumeCode39CheckDigit; set {StgsQrBar.AssumeCode39CheckDigit = value; OnPropertyChangedAllMw("AssumeCode39CheckDigit");} }
    public bool AssumeGS1 { get => StgsQrBar.AssumeGS1; set {StgsQrBar.AssumeGS1 = value; OnPropertyChangedAllMw("AssumeGS1");} }
    public bool AssumeMSICheckDigit { get => StgsQrBar.AssumeMSICheckDigit; set {StgsQrBar.AssumeMSICheckDigit = value; OnPropertyChangedAllMw("AssumeMSICheckDigit");} }
    public bool PureBarcode { get => StgsQrBar.PureBarcode; set {StgsQrBar.PureBarcode = value; OnPropertyChangedAllMw("PureBarcode");} }
    public bool ReturnCodabarStartEnd { get => StgsQrBar.ReturnCodabarStartEnd; set {StgsQrBar.ReturnCodabarStartEnd = value; OnPropertyChangedAllMw("ReturnCodabarStartEnd");} }
    public bool UseCode39ExtendedMode { get => StgsQrBar.UseCode39ExtendedMode; set {StgsQrBar.UseCode39ExtendedMode = value; OnPropertyChangedAllMw("UseCode39ExtendedMode");} }
    public bool UseCode39RelaxedExtendedMode { get => StgsQrBar.UseCode39RelaxedExtendedMode; set {StgsQrBar.UseCode39RelaxedExtendedMode = value; OnPropertyChangedAllMw("UseCode39RelaxedExtendedMode");} }
    #endregion
    #region QR/BAR
    /// <summary>
    /// Besides storing the flag, this refreshes the content of the open encode dialog when
    /// QrBarEncode.This is not null.
    /// </summary>
    public bool EncEscape { get => StgsQrBar.EncEscape; set {StgsQrBar.EncEscape = value; OnPropertyChangedAllMw("EncEscape"); QrBarEncode.This?.UpdateQrBarContent();} }
    public bool EncGS1Format { get => StgsQrBar.EncGS1Format; set {StgsQrBar.EncGS1Format = value; OnPropertyChangedAllMw("EncGS1Format");} }
    public bool EncNoPadding { get => StgsQrBar.EncNoPadding; set {StgsQrBar.EncNoPadding = value; OnPropertyChangedAllMw("EncNoPadding");} }
    public bool EncPureBarcode { get => StgsQrBar.EncPureBarcode; set {StgsQrBar.EncPureBarcode = value; OnPropertyChangedAllMw("EncPureBarcode");} }
    /// <summary>
    /// Shift+click encodes and a plain click decodes. The explicit new Action gives both branches
    /// of the conditional a common delegate type.
    /// </summary>
    private void BtQrBarClick(object sender, RoutedEventArgs e)
    {
      (Keyboard.Modifiers == ModifierKeys.Shift ? new Action(EncodeQrBar) : DecodeQrBar).Invoke();
    }
    private void MenuDecodeClick(object sender, RoutedEventArgs e) {DecodeQrBar();}
    private void MenuEncodeClick(object sender, RoutedEventArgs e) {EncodeQrBar();}
    /// <summary>
    /// QrBarDecodeBusy makes a request that arrives while a decode is still running return at once
    /// instead of starting a second decode.
    /// </summary>
    private void DecodeQrBar()
    {
      if(QrBarDecodeBusy)return;
      QrBarDecodeBusy = true;
      DecodeQrBarBody();
      QrBarDecodeBusy = false;
    }
    /// <summary>
    /// Launches the file through Process.Start and disposes the returned Process at once, since
    /// only the launch matters. Start can return null, hence the ?. call. Exceptions are caught and
    /// handed back through exc, and a null exc means the launch succeeded.
    /// </summary>
    internal static void ExecuteCmd(string file, out Exception exc)
    {
      try
      {
        System.Diagnostics.Process.Start(file)?.Dispose();
        exc = null;
      }
      catch(Exception exc1) { exc = exc1; }
    }
    /// <summary>
    /// Shows the encode dialog modally and puts its output, read from the static
    /// QrBarEncode.Result, into this window or a new one. The image, its rectangle, status text and
    /// target fields are all reset to describe the generated code.
    /// </summary>
    private void EncodeQrBar()
    {
      ResetImage(EResetImage.Timer);
      QrBarEncode dialog = new QrBarEncode(this);
      bool? ok = dialog.ShowDialog();
      // Modifiers are read after the dialog closes, so holding Shift at the moment of confirming
      // sends the image to a new main window.
      ModifierKeys mod = Keyboard.Modifiers;
      if(ok != true)return;
      MainWindow mw = this;
      if(mod == ModifierKeys.Shift)
      {
        mw = NewMainWindow();
        mw.Show();
      }
      mw.ResetImage(EResetImage.Image | EResetImage.Default);
      WriteableBitmap wbmpOrg = QrBarEncode.Result;
      // BmpLast holds a System.Drawing copy of the unconverted image, and the old one is disposed
      // before it is replaced.
      mw.BmpLast?.Dispose();
      mw.BmpLast = BitmapFromBitmapSource(wbmpOrg);
      // Only the displayed source is converted to Bgr32. The status line still reports wbmpOrg's
      // own pixel format.
      var wbmp = new FormatConvertedBitmap(wbmpOrg, PixelFormats.Bgr32, null, 0d);
      mw.WinImg.Source = wbmp;
      // With RectBmpPos false, RectBmp is just the image size at origin 0,0. QrBarApplyMargin
      // checks this flag before shifting the origin.
      mw.RectBmpPos = false;
      mw.RectBmp = new RECT
      {
        Left = 0, Right = (int)wbmp.Width,
        Top = 0, Bottom = (int)wbmp.Height
      };
      mw.WriteStatus($"QR/BAR 作成 {mw.StgsQrBar.EncFormat} {mw.RectBmpText()} {wbmpOrg.Format}", false, true);
      // The target fields record this process as the source, with no window handle.
      mw.TgtDate = DateTime.Now;
      mw.TgtHWnd = IntPtr.Zero;
      mw.TgtProcName = CMy.Name;
      mw.TgtProcId = CMy.Proc.Id;
      mw.TgtInfo = "QR/BAR";
      Pip.UpdateSyncItem();
      mw.OnPropertyChanged("ReadyWinImg");
      // The save tooltip is refreshed only when a file-name mode is set, meaning it is neither
      // Empty nor the enum's default.
      if(mw.StgsSave.Name != EFileName.Empty && mw.StgsSave.Name != default(EFileName)) mw.SetBtSaveTip();
    }
    private void MenuQrEclClick(object sender, RoutedEventArgs e)
    {
      // Maps the clicked menu item to an error-correction level. Any sender other than the H, Q or
      // M items falls through to L.
      EQrEcl ecl = (sender == MenuQrEclH) ? EQrEcl.H :
        (sender == MenuQrEclQ) ? EQrEcl.Q :
        (sender == MenuQrEclM) ? EQrEcl.M : EQrEcl.L;
      StgsQrBar.EncQrEcl = ecl;
      SetMenuQrEcl();
    }
    /// <summary>
    /// Checks exactly one of the four level menu items, the one that matches the stored level.
    /// </summary>
    internal void SetMenuQrEcl()
    {
      var ecl = StgsQrBar.EncQrEcl;
      MenuQrEclH.IsChecked = ecl == EQrEcl.H;
      MenuQrEclQ.IsChecked = ecl == EQrEcl.Q;
      MenuQrEclM.IsChecked = ecl == EQrEcl.M;
      MenuQrEclL.IsChecked = ecl == EQrEcl.L;
    }
    /// <summary>
    /// For each entry in QrBarResults, copies the ORIENTATION metadata into res.Orientation. It
    /// then rotates every non-null result point about the origin by that angle and shifts it by
    /// (dist, diff), storing the result in res.Points. The single-result overload below uses the
    /// same math.
    /// </summary>
    private void QrBarOrientation(RenderTargetBitmap bmp)
    {
      for(int ci = 0, cj = QrBarResults.Count; ci < cj; ci++)
      {
        CQrResult res = QrBarResults[ci];
        var result = res.Result;
        var rps = result.ResultPoints;
        var rpsn = rps.Length;
        // Through the ref local, assignments land in res.Orientation. If no ORIENTATION entry
        // exists, whatever value it already held stays, and a null reaches the default branch of
        // the switch.
        ref string ori = ref res.Orientation;
        var barformat = result.BarcodeFormat;
        foreach(var meta in result.ResultMetadata)
        {
          if(meta.Key == ZXing.ResultMetadataType.ORIENTATION)
          {
            object val = meta.Value;
            if(val == null)
            {
              if(CMy.DevEnv) MsgBoxB.MBox(this, "DEVENV DrawQrBarLoc(): ORIENTATION null");
              break;
            }
            if(val is string sp)
            {
              ori = sp;
              break;
            }
            // A non-string value is turned into text with ToString, so a boxed 90 becomes "90" and
            // matches its case below.
            ori = val.ToString();
            break;
          }
        }
        double dist, diff;
        dist = diff = 0;
        double width  = bmp.PixelWidth;
        double height = bmp.PixelHeight;
        int angle = 0;
        // Worked example: with "90" on a 400×300 bitmap, sin is 1 and cos is 0, so point (10,20)
        // maps to (−20+400, 10) = (380,10).
        switch(ori)
        {
          case "90":
            angle = 90;
            dist = width;
            break;
          case "180":
            // Only PDF_417 gets the 180° turn, which maps (x,y) to (width−x, height−y). Other
            // formats keep angle 0 and their points are left unchanged.
            if(barformat != BarcodeFormat.PDF_417) break;
            angle = 180;
            dist = width;
            diff = height;
            break;
          case "270":
            // For formats other than PDF_417, 270 is handled exactly like 90.
            if(barformat != BarcodeFormat.PDF_417) goto case "90";
            // For PDF_417 at 270°, sin is −1 and cos is 0. With height 300, point (10,20) becomes
            // (20, −10+300) = (20,290).
            angle = 270;
            diff = height;
            break;
          case "0": break;
          default:
            if(CMy.DevEnv) MsgBoxB.MBox($"DEVENV QrBarOrientation(): index {ci}, ORIENTATION {ori}");
            break;
        }
        var pts = new List<System.Windows.Point>();
        double ang = Math.PI * angle / 180;
        double sin = Math.Sin(ang);
        double cos = Math.Cos(ang);
        for(int ri = 0; ri < rpsn; ri++)
        {
          ResultPoint rp = rps[ri];
          // Null points are skipped, so Points can hold fewer entries than ResultPoints.
          if(rp != null)
          {
            double x = rp.X;
            double y = rp.Y;
            pts.Add(new System.Windows.Point(
              cos * x - sin * y + dist,
              sin * x + cos * y + diff));
          }
        }
        res.Points = pts.ToArray();
      }
    }
    /// <summary>
    /// Does the same work as the list overload for one given result. Its DevEnv message leaves out
    /// the index.
    /// </summary>
    private void QrBarOrientation(RenderTargetBitmap bmp, CQrResult qrBarRes)
    {
      var result = qrBarRes.Result;
      var rps = result.ResultPoints;
      var rpsn = rps.Length;
      ref string ori = ref qrBarRes.Orientation;
      var barformat = result.BarcodeFormat;
      foreach(var meta in result.ResultMetadata)
      {
        if(meta.Key == ZXing.ResultMetadataType.ORIENTATION)
        {
          object val = meta.Value;
          if(val == null)
          {
            if(CMy.DevEnv) MsgBoxB.MBox(this, "DEVENV DrawQrBarLoc(): ORIENTATION null");
            break;
          }
          if(val is string sp)
          {
            ori = sp;
            break;
          }
          ori = val.ToString();
          break;
        }
      }
      double dist, diff;
      dist = diff = 0;
      double width  = bmp.PixelWidth;
      double height = bmp.PixelHeight;
      int angle = 0;
      switch(ori)
      {
        case "90":
          angle = 90;
          dist = width;
          break;
        case "180":
          if(barformat != BarcodeFormat.PDF_417) break;
          angle = 180;
          dist = width;
          diff = height;
          break;
        case "270":
          if(barformat != BarcodeFormat.PDF_417) goto case "90";
          angle = 270;
          diff = height;
          break;
        case "0": break;
        default:
          if(CMy.DevEnv) MsgBoxB.MBox("DEVENV QrBarOrientation(): ORIENTATION " + ori);
          break;
      }
      var pts = new List<System.Windows.Point>();
      double ang = Math.PI * angle / 180;
      double sin = Math.Sin(ang);
      double cos = Math.Cos(ang);
      for(int ri = 0; ri < rpsn; ri++)
      {
        ResultPoint rp = rps[ri];
        if(rp != null)
        {
          double x = rp.X;
          double y = rp.Y;
          pts.Add(new System.Windows.Point(
            cos * x - sin * y + dist,
            sin * x + cos * y + diff));
        }
      }
      qrBarRes.Points = pts.ToArray();
    }
      /// <summary>
      /// Shows the outline and, when there are several results, a numbered label for
      /// QrBarResults[index]. The controls are made on first use and reused later. A new entry is
      /// appended to LsQrBarLoc, so index must not exceed its count, and calls have to come in
      /// ascending order.
      /// </summary>
      private void DrawQrBarLoc(int index, RenderTargetBitmap bmp)
    {
      CQrBarLoc loc;
      System.Windows.Shapes.Polygon polyg;
      if(LsQrBarLoc.Count <= index)
      {
        polyg = new System.Windows.Shapes.Polygon
        {
          StrokeThickness = StgsQrBar.LocWidth,
          Stroke = QrBarLocBr,
          StrokeStartLineCap = PenLineCap.Round,  // 終端
          StrokeLineJoin = PenLineJoin.Round      // 角
        };
        loc = new CQrBarLoc{Polyg = polyg};
        // The polygon sits inside a ContentControl, which carries the double-click handler that
        // calls ToRaw.
        var cc = new ContentControl{Content = polyg};
        cc.PreviewMouseDoubleClick += (s, e)=>ToRaw(e);
        LsQrBarLoc.Add(loc);
        GridWinImg.Children.Add(cc);
      }
      else
      {
        loc = LsQrBarLoc[index];
        polyg = loc.Polyg;
        polyg.Points.Clear();
      }
      System.Windows.Point [] orgpts = QrBarResults[index].Points;
      int orgptsn = orgpts.Length;
      // These ratios turn pixels into device-independent units. For example, a 192-dpi bitmap 800
      // pixels wide has Width 400, which gives a ratio of 0.5.
      double xratio = bmp.Width  / bmp.PixelWidth;
      double yratio = bmp.Height / bmp.PixelHeight;
      double cx = 0;
      double cy = 0;
      var pts = new System.Windows.Point[orgptsn];
      for(int i = 0; i < orgptsn; i++)
      {
        System.Windows.Point pt = orgpts[i];
        pts[i] = new System.Windows.Point(
          pt.X * xratio,
          pt.Y * yratio);
      }
      // Three or fewer points, such as a linear barcode's two end points, or Raw mode, are drawn
      // as they are. Otherwise PointsRect reduces them to four corners.
      var rect = orgptsn <= 3 || StgsQrBar.Loc == CQrBar.ELoc.Raw ? pts : PointsRect(pts);
      orgptsn = rect.Length;
      for(int i = 0; i < orgptsn; i++)
      {
        System.Windows.Point pt = rect[i];
        polyg.Points.Add(pt);
        cx += pt.X;
        cy += pt.Y;
      }
      polyg.Visibility = Visibility.Visible;
      // The centroid of the drawn points places the label and serves as the target for scrolling.
      double mid_x = cx / orgptsn;
      double mid_y = cy / orgptsn;
      // A label is shown only when there is more than one result. With a single result, the
      // outline alone marks the code.
      if(QrBarResults.Count != 1)
      {
        // The ref local means the newly created TextBlock is stored in loc.Tblk and reused on
        // later calls.
        ref TextBlock tblk = ref loc.Tblk;
        if(tblk == null)
        {
          tblk = new TextBlock
          {
            Text = $"（{index + 1}）",
            Background = polyg.Stroke,
            Foreground = QrBarLocTextBr,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,               
            VerticalAlignment = VerticalAlignment.Top
          };  // 生成場所に座標置き場
          var cc = new ContentControl{Content = tblk};
          cc.PreviewMouseDoubleClick += (s, e)=>ToRaw(e);
          GridWinImg.Children.Add(cc);
        }
        // These offsets put the label roughly centred on the centroid.
        tblk.Margin = new Thickness(mid_x - 15, mid_y - 10, 0, 0);
        tblk.Visibility = Visibility.Visible;
      }
      QrBarLocVis = true;
      // Only the first result scrolls the view. If its centroid lies outside the visible range on
      // a scrollable axis, every scrollable axis is centred on it, with offsets clamped at 0.
      if(index == 0)
      {
        bool vh = SViewer.ScrollableWidth  != 0;
        bool vv = SViewer.ScrollableHeight != 0;
        bool thh = vh && (mid_x < SViewer.HorizontalOffset || mid_x > SViewer.HorizontalOffset + SViewer.ViewportWidth);
        bool thv = vv && (mid_y < SViewer.  VerticalOffset || mid_y > SViewer.  VerticalOffset + SViewer.  ViewportHeight);
        if(thh || thv)
        {
          if(vh)
          {
            double l = mid_x - SViewer.ViewportWidth / 2;
            SViewer.ScrollToHorizontalOffset(l < 0 ? 0 : l);
          }
          if(vv)
          {
            double t = mid_y - SViewer.ViewportHeight / 2;
            SViewer.ScrollToVerticalOffset(t < 0 ? 0 : t);
          }
        }
      }
    }
    /// <summary>
    /// Reduces four or more points to four. Corner mode returns the bounding box clockwise from
    /// top-left. Otherwise it returns the leftmost, topmost, rightmost and bottommost points when
    /// all four are distinct points. Failing that, it picks the point nearest each box corner.
    /// </summary>
    private System.Windows.Point[] PointsRect(System.Windows.Point[] pts)
    {
      int ptsn = pts.Length;
      if(ptsn < 4 || StgsQrBar.Loc == CQrBar.ELoc.Raw) return pts;
      double 
        minx = double.MaxValue,
        maxx = double.MinValue,
        miny = double.MaxValue,
        maxy = double.MinValue;
      int 
        minx_i = -1,
        maxx_i = -1,
        miny_i = -1,
        maxy_i = -1;
      // The strict comparisons keep the first index on ties. For the square
      // (0,0),(10,0),(10,10),(0,10), minx_i and miny_i are both 0, so the distinctness test fails
      // and the nearest-corner search returns the points in order 0,1,2,3.
      for(int i = 0; i < ptsn; i++)
      {
        System.Windows.Point pt = pts[i];
        if(pt.X < minx)
        {
          minx = pt.X;
          minx_i = i;
        }
        if(pt.X > maxx)
        {
          maxx = pt.X;
          maxx_i = i;
        }
        if(pt.Y < miny)
        {
          miny = pt.Y;
          miny_i = i;
        }
        if(pt.Y > maxy)
        {
          maxy = pt.Y;
          maxy_i = i;
        }
      }
      var rc = new System.Windows.Point[4];
      if(StgsQrBar.Loc == CQrBar.ELoc.Corner)
      {
        rc[0] = new System.Windows.Point(minx, miny);
        rc[1] = new System.Windows.Point(maxx, miny);
        rc[2] = new System.Windows.Point(maxx, maxy);
        rc[3] = new System.Windows.Point(minx, maxy);
        return rc;
      }
      // Four distinct extreme points fit a tilted shape, whose corners lie at the far ends of the
      // axes, and they come out in order left, top, right, bottom.
      if(minx_i != -1 && miny_i != -1 && maxx_i != -1 && maxy_i != -1 && 
        minx_i != maxx_i && minx_i != miny_i && minx_i != maxy_i &&
        maxx_i != miny_i && maxx_i != maxy_i &&
        maxy_i != miny_i
      )
      {
        rc[0] = pts[minx_i];
        rc[1] = pts[miny_i];
        rc[2] = pts[maxx_i];
        rc[3] = pts[maxy_i];
        return rc;
      }
      // Fallback for when the extreme points share indices: squared distances to each bounding-box
      // corner choose one point per corner. A single point may fill more than one corner.
      int ltmin_i, rtmin_i, lbmin_i, rbmin_i;
      ltmin_i = rtmin_i = lbmin_i = rbmin_i = -1;
      double ltmin_d, rtmin_d, lbmin_d, rbmin_d;
      ltmin_d = rtmin_d = lbmin_d = rbmin_d = double.MaxValue;
      for(int i = 0; i < ptsn; i++)
      {
        System.Windows.Point pt = pts[i];
        double dx = minx - pt.X;
        double dy = miny - pt.Y;
        double d = dx * dx + dy * dy;
        if(d < ltmin_d)
        {
          ltmin_i = i;
          ltmin_d = d;
        }
        dx = maxx - pt.X;
        d = dx * dx + dy * dy;
        if(d < rtmin_d)
        {
          rtmin_i = i;
          rtmin_d = d;
        }
        // dx still holds maxx - pt.X here, so rbmin measures distance to (maxx, maxy). After dx is
        // reset below, lbmin measures distance to (minx, maxy). Together the four entries go
        // around the box in the order top-left, top-right, bottom-right, bottom-left.
        dy = maxy - pt.Y;
        d = dx * dx + dy * dy;
        if(d < rbmin_d)
        {
          rbmin_i = i;
          rbmin_d = d;
        }
        dx = minx - pt.X;
        d = dx * dx + dy * dy;
        if(d < lbmin_d)
        {
          lbmin_i = i;
          lbmin_d = d;
        }
      }
      rc[0] = pts[ltmin_i];
      rc[1] = pts[rtmin_i];
      rc[2] = pts[rbmin_i];
      rc[3] = pts[lbmin_i];
      return rc;
    }
    /// <summary>
    /// Optionally closes the result message box first, then hides the outlines and labels for the
    /// first QrBarResults.Count entries. While QrBarLocVis is true, LsQrBarLoc must hold at least
    /// that many entries. The QrBarLocVis flag makes repeated calls return early.
    /// </summary>
    private void HideQrBarLoc(bool closeMbox)
    {
      if(closeMbox && QrBarMBox != null)
      {
        QrBarMBox.Close();
        QrBarMBox = null;
      }
      if(!QrBarLocVis) return;
      int ci = QrBarResults.Count;
      for(int i = 0; i < ci; i++)
      {
        CQrBarLoc loc = LsQrBarLoc[i];
        loc.Polyg.Visibility = Visibility.Hidden;
        if(loc.Tblk != null)
          loc.Tblk.Visibility = Visibility.Hidden;
      }
      QrBarLocVis = false;
    }
    /// <summary>
    /// Builds the outline brush from LocColor, with text that is white on a dark colour (perceived
    /// brightness below cdBright) and black otherwise. Both brushes are applied to every outline
    /// and label already created.
    /// </summary>
    private void SetQrBarLocControl(MainWindow mw)
    {
      // OR-ing in 0xff000000 forces the alpha byte to fully opaque whatever LocColor holds there.
      // The unchecked cast is needed because that constant exceeds int.MaxValue.
      QrBarLocBr = new System.Windows.Media.SolidColorBrush(FromArgb(StgsQrBar.LocColor | unchecked((int)0xff000000)));
      QrBarLocTextBr = new System.Windows.Media.SolidColorBrush(FromArgb(
        (PerceivedBrightness(StgsQrBar.LocColor) < cdBright ? 0xffffff : 0) | unchecked((int)0xff000000)
        ));
      foreach(CQrBarLoc onLoc in LsQrBarLoc)
      {
        onLoc.Polyg.Stroke = QrBarLocBr;
        onLoc.Polyg.StrokeThickness = StgsQrBar.LocWidth;
        if(onLoc.Tblk != null)
        {
          onLoc.Tblk.Background = QrBarLocBr;
          onLoc.Tblk.Foreground = QrBarLocTextBr;
        }
      }
    }
    private void MenuQrShowLocClick(object sender, RoutedEventArgs e)
    {
      QrBarShowLoc = !QrBarShowLoc;
    }
    #endregion
    #region 画像マージン過去登録
    /// <summary>
    /// SetQrBarMargin creates the brush once and afterwards only changes its Color, so bindings
    /// keep the same brush instance.
    /// </summary>
    public SolidColorBrush BrMargin {get=>BrMargin_; set=>BrMargin_ = value;}
    private void SetQrBarMargin(bool allMw)
    {
      if(null == BrMargin_)
      {
        BrMargin_ = new SolidColorBrush();
      }
      BrMargin_.Color = FromArgb(StgsQrBar.MarginRgb);
      (allMw ? new Action<string>(OnPropertyChangedAllMw) : OnPropertyChanged).Invoke(nameof(BrMargin));
    }
    /// <summary>
    /// Control gives 100 pixels, no modifier gives 10, and Shift gives 30. Any other
    /// combination writes an error to the status bar and returns 0, which still goes through the
    /// margin steps with nothing added.
    /// </summary>
    private int QrBarMargin(ModifierKeys mod)
    {
      int m;
      switch(mod)
      {
        case ModifierKeys.Control: m = 100; break;
        case ModifierKeys.None: m = 10; break;
        case ModifierKeys.Shift: m = 30; break;
        default:
          WriteStatus($"マージン量指定の修飾キーが未定義です。修飾キー：{mod}", true, true);
          m = 0;
          break;
      }
      return m;
    }
    /// <summary>
    /// Pads the displayed image with MarginRgb and replaces both the display and BmpLast. When
    /// RectBmpPos is set, the rectangle's origin moves up and left by the margins so the old pixels
    /// stay in place: Left 100 with left=10 gives Left 90 and Right 90 + new width.
    /// </summary>
    private void QrBarApplyMargin(int left, int top, int right, int bottom)
    {
      TblkError.Visibility = Visibility.Hidden;
      // Outlines and the result box are cleared because their positions belong to the image before
      // padding.
      HideQrBarLoc(true);
      var wbmp = ApplyPadding((BitmapSource)WinImg.Source, StgsQrBar.MarginRgb, left, top, right, bottom);
      WinImg.Source = wbmp;
      int x = RectBmpPos ? RectBmp.Left - left : 0;
      int y = RectBmpPos ? RectBmp.Top - top: 0;
      RectBmp = new RECT
      {
        Left = x, Top = y,
        Right = x + wbmp.PixelWidth, Bottom = y + wbmp.PixelHeight
      };
      BmpLast?.Dispose();
      BmpLast = BitmapFromBitmapSource(wbmp);
      TgtDate = DateTime.Now;
      Pip.UpdateSyncItem();
      SetRtPath();
    }
    private void MenuQrBarMarginClick(object sender, RoutedEventArgs e)
    {
      System.Windows.Controls.MenuItem mi = sender as System.Windows.Controls.MenuItem;
      if(mi == null) return;
      int m = QrBarMargin(Keyboard.Modifiers);
      int top, bottom, left, right;
      top = bottom = left = right = 0;
      // After the first character is dropped, the menu text must be one of the five side names.
      // Any other header closes the context menu and changes nothing.
      string mh = SplitMenuText(mi, out _).Substring(1);
      switch(mh)
      {
        case "上下左右":
          top = bottom = left = right = m;
          break;
        case "上":
          top = m;
          break;
        case "下":
          bottom = m;
          break;
        case "左":
          left = m;
          break;
        case "右":
          right = m;
          break;
        default:
          if(CMy.DevEnv) MsgBoxB.MBox($"MenuMarginClick(): MenuItem.Header {mi.Header}", "DEVENV");
          CloseContextMenu();
          return;
      }
      QrBarApplyMargin(left, top, right, bottom);
      // The count and the per-side totals build up across clicks, even when m is 0.
      PaddingCount++;
      PaddingTotal.cxLeftWidth += left;
      PaddingTotal.cyTopHeight += top;
      PaddingTotal.cxRightWidth += right;
      PaddingTotal.cyBottomHeight += bottom;
      WriteStatus($"{mh}に {m} 画素分のマージンを付加", false, false);
    }
    /// <summary>
    /// Writes nothing when all four sides are 0. The total prefix is added when count is true and
    /// PaddingCount is anything other than 1.
    /// </summary>
    private void WriteStatusMarginIf(MARGINS m, bool count)
    {
      ref int left= ref m.cxLeftWidth;
      ref int top = ref m.cyTopHeight;
      ref int right = ref m.cxRightWidth;
      ref int bottom = ref m.cyBottomHeight;
      if(left == 0 && top == 0 && right == 0 && bottom == 0) return;
      string ltrb = LeftTopRightBottomStr(left, top, right, bottom);
      WriteStatus((count && PaddingCount != 1 ? "計" : "") + ltrb + " 画素分のマージンを付加", false, true);
    }
    /// <summary>
    /// All four sides equal give one combined entry. Otherwise equal non-zero left/right and
    /// top/bottom are paired, zero sides are left out, and parts are joined with "、". For example,
    /// left 10, right 10, top 30 and bottom 0 give "左右 10、上 30".
    /// </summary>
    private static string LeftTopRightBottomStr(int left, int top, int right, int bottom)
    {
      string margin;
      if(left == top && left == right && left == bottom)
      {
        margin = $"上下左右 {left}";
      }
      else
      {
        var ls = new List<string>();
        if(left != 0 && left == right)
        {
          ls.Add($"左右 {left}");
        }
        else
        {
          if(left != 0) ls.Add($"左 {left}");
          if(right != 0) ls.Add($"右 {right}");
        }
        if(top != 0 && top == bottom)
        {
          ls.Add($"上下 {top}");
        }
        else
        {
          if(top != 0) ls.Add($"上 {top}");
          if(bottom != 0) ls.Add($"下 {bottom}");
        }
        margin = string.Join("、", ls);
      }
      return margin;
    }
    #endregion
    #region 自動トリミング
    private void MenuTrimClick(object sender, RoutedEventArgs e) {ImgTrimAuto(false);}
    /// <summary>
    /// Calls the fuller overload with a null ref placeholder and 0, and returns its result.
    /// </summary>
    private bool ImgTrimAuto(bool fromInput) {int? unused = null; return ImgTrimAuto(ref unused, 0, fromInput);}
    #endregion
  }
}
