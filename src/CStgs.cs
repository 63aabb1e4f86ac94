/*
 * Holds the program's persisted settings as data-contract classes: CStgs is the root, and it
 * carries nested objects for the colour list, the colour dictionaries, colour making, the image
 * area and the measurement state. LoadSave copies a subset of the capture options between CStgs
 * and MainWindow, in one direction or the other. Several values live in a serialized backing field
 * and are exposed through a property that raises PropertyChanged so bindings refresh. The smaller
 * classes describe colour names, history entries, enumerated windows and test displays, and CArg
 * keeps the command-line options as static state.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Library;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using System.ComponentModel;
using Clipboard = System.Windows.Clipboard;

namespace WinImage
{
  //============================================================================
  #region CStgs

  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
  // 設定の情報
  public class CStgs : INotifyPropertyChanged
  {
    #region 変数

    // マウス座標やサイズ
    [DataMember]
    internal double Left, Top, Width, Height;

    // 選択されたウィンドウ
    [DataMember]
    internal long TgtHWnd;
    [DataMember]
    internal String WinHandle;
    [DataMember]
    internal Stretch Stretch;
    [DataMember]
    internal int DelayIndex;
    [DataMember]
    internal ECapture Capture, CapturePrev;
    [DataMember]
    internal bool WithCursor, CursorWhite, WithStack, Process, ClientArea;
    [DataMember]
    internal CHistory[] History;

    /// <summary>
    /// Wraps the serialized field statusLog, which keeps the contract name "StatusLog", and raises
    /// PropertyChanged on every assignment, including one that repeats the current value.
    /// </summary>
    public int StatusLog { get { return statusLog; } set { statusLog = value; OnPropertyChanged("StatusLog"); } }
    [DataMember]
    public bool StatusLogAll { get; set; }
    [DataMember]
    public bool StatusLogSave { get; set; }
    [DataMember]
    public bool StatusMonthDay { get; set; }
    /// <summary>
    /// If this object comes from DataContract deserialization, constructors and field initializers
    /// do not run. A default like 4 here then applies only to a newly constructed CStgs, and a
    /// member missing from a stored file is left at zero, false or null.
    /// </summary>
    [DataMember]
    internal int DelayIndexSave = 4;
    [DataMember]
    internal bool WithShadow = true;
    [DataMember]
    internal bool Desktop = true;
    [DataMember]
    public int RepeatIndexSave = 4;
    [DataMember]
    internal int RepeatIndex;
    /// <summary>
    /// These constants seed RepeatMax and RepeatFree below, so a fresh settings object starts at
    /// 100 and 1024.
    /// </summary>
    internal const int RepeatMaxDef = 100, RepeatFreeDef = 1024;
    [DataMember]
    internal int RepeatMax = RepeatMaxDef;
    [DataMember]
    internal int RepeatFree = RepeatFreeDef;
    [DataMember]
    internal bool RepeatEmpty;
    [DataMember]
    internal bool EnumNoTitle, EnumHidden, EnumSize0, EnumError, NoConfirmDpiChanged;
    [DataMember]
    public bool EnumKeep = true;
    [DataMember]
    internal bool Expand = true;
    [DataMember]
    internal NativeMethods.RECT Shadow = new NativeMethods.RECT { Left = 0, Top = 0, Right = 0, Bottom = 0 };
    [DataMember]
    internal NativeMethods.RECT ShadowMax = new NativeMethods.RECT { Left = 0, Top = 0, Right = 0, Bottom = 0 };
    internal const int ShadowDef = 0, ShadowMaxDef11 = 80;
    [DataMember]
    internal EShadowTrim ShadowTrim;
    [DataMember]
    internal int ShadowTrimStep = ShadowTrimStepDef;
    internal const int ShadowTrimStepDef = 1;
    [DataMember]
    internal bool ShadowTrimToIn;

    /// <summary>
    /// The contract name is set explicitly, so the stored key stays "StatusLog" while the public
    /// property of that name handles change notification.
    /// </summary>
    [DataMember(Name = "StatusLog")]
    internal int statusLog = 10;
    [DataMember]
    public bool StatusDetail { get; set; } = true;
    [DataMember]
    internal List<CStatus> LsStatus;

    [DataMember]
    internal int DbgLog = 100;

    [DataMember]
    internal EDirectBorder DirectBorder;
    [DataMember]
    internal EInActiveBdr InActiveBorder = EInActiveBdr.Draw;

    [DataMember]
    internal int WindowDelay = 300;

    [DataMember]
    internal ECopyColor PickColorCopy;
    [DataMember]
    internal bool Rgb255, RgbDec;
    [DataMember]
    internal int ShadowBackColor = 0xffffff;
    [DataMember]
    internal bool RgbHex = true;
    [DataMember]
    internal EColorName ColorName = EColorName.Near;
    internal const EColorDict ColorDictDef = EColorDict.Windows;
    /// <summary>
    /// Serialized under the name "ColorDict", while the unserialized ColorDict property adds the
    /// change-detection side effect.
    /// </summary>
    [DataMember(Name = "ColorDict")]
    internal EColorDict ColorDict_ = ColorDictDef;
    internal EColorDict ColorDict
    {
      get => ColorDict_;
      set
      {
        // An assignment of the same dictionary returns early, so the history timestamps below are
        // touched only on a real change.
        if (value == ColorDict_)
          return;
        ColorDict_ = value;
        // Stamps both MainWindow colour-history dates with the current time, so any code comparing
        // against them sees that the dictionary changed.
        MainWindow.LsColorHistMD = MainWindow.LsColorHistPD = DateTime.Now;
      }
    }
    [DataMember]
    public CColorList ColorList { get; set; }
    [DataMember]
    internal EDelta Delta;
    [DataMember]
    internal NativeMethods.RECT RectBmp;
    [DataMember]
    internal bool RectBmpPos;
    [DataMember]
    internal bool SaveCapture = true;
    [DataMember]
    internal bool ColorNameLoc = true;
    [DataMember]
    internal bool ShowColorListPick = true;
    [DataMember]
    internal bool ShowColorListMake = true;
    [DataMember]
    internal bool WorkingArea = true;
    [DataMember]
    internal DateTime TgtDate;
    [DataMember]
    internal EColorPrefix ColorPrefix = EColorPrefix.Sharp;
    /// <summary>
    /// With Range1 set, three fixed decimals are used, e.g. 0.5 gives "0.500"; otherwise it gives
    /// "0.5".
    /// </summary>
    internal string FloatFormat { get { return Range1 ? "0.000" : "0.0"; } }
    /// <summary>
    /// The '#' digits drop trailing zeros, so 0.5 gives "0.5" under both settings and 0.1234 gives
    /// "0.123" with Range1 and "0.1" without it.
    /// </summary>
    internal string FloatFormatN { get { return Range1 ? "0.###" : "0.#"; } }
    /// <summary>
    /// Maps the prefix choice to the text put before a colour code. Any ColorPrefix value other
    /// than the three listed yields null, which string concatenation treats as empty.
    /// </summary>
    public string ColorPrefixStr
    {
      get
      {
        switch (ColorPrefix)
        {
          default: return null;
          case EColorPrefix.Sharp: return "#";
          case EColorPrefix.Amp: return "&";
          case EColorPrefix.X: return "0x";
        }
      }
    }

    [DataMember]
    public bool ShowDpiScaled { get; set; }

    /// <summary>
    /// The three CIEDE2000 weighting factors for lightness, chroma and hue, each starting at 1, the
    /// standard's reference value.
    /// </summary>
    [DataMember]
    internal double CieDe2000KL = 1, CieDe2000KC = 1, CieDe2000KH = 1;

    [DataMember]
    internal bool KanaJisJapan, ColorNameDictId;

    [DataMember]
    internal bool Hsl, Hsv, Cmyk, Xyz, Lab, Munsell, Brightness;
    [DataMember]
    internal bool PickContinue, PickHide, PickShowCurrent;

    [DataMember]
    internal CColorDict ColorDictA;
    [DataMember]
    internal CColorDict ColorDictB;
    [DataMember]
    internal CColorDict ColorDictC;

    [DataMember]
    internal bool Range1;
    [DataMember]
    internal EPickMeasure PickMeasure;

    [DataMember]
    internal bool ColorJisMunsell;
    [DataMember]
    internal CMakeColor MakeColor;
    [DataMember]
    internal CColorMoni ColorMoni;
    [DataMember]
    internal CColorHist[] ColorHistP, ColorHistM;
    [DataMember]
    internal bool ColorHistNameM, ColorHistNameP;
    [DataMember]
    internal int Background = ciBackDef;
    internal const int ciForeDef = 0x000000, ciBackDef = 0xfbfbfb, ciImgBgDef = 0xf0f0f0;
    [DataMember]
    internal bool RePickMouse;
    [DataMember]
    internal bool MediumFont;
    [DataMember]
    internal int Foreground = ciForeDef;
    [DataMember]
    internal int ImageBack = ciImgBgDef;

    [DataMember]
    internal double MeasCoefXA = 1.0;
    [DataMember]
    internal double MeasCoefXB;
    [DataMember]
    internal double MeasCoefYA = 1.0;
    [DataMember]
    internal double MeasCoefYB;
    [DataMember]
    internal EMeasure Measure = EMeasure.Distance | EMeasure.Delta | EMeasure.UnitCoef;
    [DataMember]
    internal EMeasCoef MeasCoef = EMeasCoef.Milli;
    [DataMember]
    internal bool MeasContinue, MeasHide;
    [DataMember]
    internal int MeasCount;
    [DataMember]
    internal bool MeasShowCurrent;
    [DataMember]
    internal CMeasMoni MeasMoni;
    [DataMember]
    internal string MeasUserUnit;
    /// <summary>
    /// This backing field is not serialized itself; the MeasResetStart property carries the
    /// DataMember, so the value round-trips through the property.
    /// </summary>
    internal bool MeasResetStart_;
    [DataMember]
    internal int MeasLastX1, MeasLastY1, MeasLastX2, MeasLastY2;

    [DataMember]
    internal bool Activate = true;
    [DataMember]
    internal bool CancelMagRot = true;
    [DataMember]
    internal int MeasOrgX, MeasOrgY;
    /// <summary>
    /// Stored under "MeasOrigin" as a field so that the public MeasOrigin property can raise
    /// PropertyChanged without being part of the contract.
    /// </summary>
    [DataMember(Name = "MeasOrigin")]
    internal bool MeasOrigin_;
    [DataMember(Name = "MeasInteg")]
    internal bool MeasInteg_;
    [DataMember]
    internal CMeasInteg[][] MeasIntegValue;
    [DataMember]
    internal double MeasIntegSumPix, MeasIntegSumUser;
    [DataMember]
    internal bool MunsellEnabled;
    [DataMember]
    internal int MeasIntegBackable;

    [DataMember]
    internal double BackPanelDelay;
    [DataMember]
    internal bool ControlIcon;
    [DataMember]
    internal bool ResumeStart;

    /// <summary>
    /// Plain backing fields; the MeasLast and MeasLastLength properties carry the DataMember
    /// attributes and are what get stored.
    /// </summary>
    internal string MeasLast_, MeasLastLength_;
    [DataMember]
    internal string MeasLastInteg;

    [DataMember]
    internal double MeasLineThickness = 2.0;
    [DataMember]
    internal int MeasLineColor = 0xffc0cb;
    [DataMember]
    public double MeasLineMarkSize { get; set; } = 8;
    [DataMember]
    internal double MeasIntegThickness = 2.0;
    [DataMember]
    internal int MeasIntegColor = 0xadff2f;
    [DataMember]
    internal DateTime MeasIntegDate = DateTime.MinValue;

    [DataMember]
    internal EDialogLayout Layout = EDialogLayout.Touch;
    [DataMember]
    internal bool ExpandDefault = true;
    [DataMember]
    internal EDlgLoc DialogLoc = EDlgLoc.Circuit;
    [DataMember]
    internal Point LocCom = new(double.NaN, 0), LocInput = new(double.NaN, 0), LocInputShadow = new(double.NaN, 0),
      LocInputCieDe2000 = new(double.NaN, 0);

    // 2.2.4.0
    [DataMember]
    internal double DpiScale;

    // 2.2.10.0
    [DataMember]
    internal bool SavePrev;
    [DataMember]
    internal int TgtProcId;
    [DataMember]
    internal string TgtProcName;
    [DataMember]
    internal string TgtInfo;

    // 2.2.14.0
    [DataMember]
    internal bool ColorInputHex;

    // 2.2.15.0
    [DataMember]
    internal CQrBar QrBar;

    // 2.2.16.0
    [DataMember]
    internal CGetImageArea Gia;
    [DataMember]
    internal CStgsRotate StgsRotate;
    [DataMember]
    internal CSplash ShowSp;

    // 2.2.17.0
    [DataMember]
    internal CCornerRadius StgsCornerRadius;

    // 2.2.21
    [DataMember]
    internal string DropFileLast;

    // 2.2.27
    [DataMember]
    internal CStgsSave StgsSave;

    // 2.2.34
    [DataMember]
    internal Point?[] LocInputs;

    // 2.2.35
    [DataMember]
    internal CStgsMagnify StgsMagnify;

    // 2.2.40
    [DataMember]
    internal CFixBtPos FixBtPos;

    // Ver2.3.1.1
    [DataMember]
    internal bool[] Conts, ContsNotAll;

    // Ver2.3.1.3
    [DataMember]
    internal CPip Pip;

    //--------------------------------------------------------------------------

    /// <summary>
    /// AppCommands 用（使ってない）
    /// </summary>
    public void CommandBindingExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      MsgBoxB.MBox("CommandBindingExecuted()");
    }
    #endregion

    //==========================================================================
    #region プロパティ

    // OnPropertyChanged
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Raises PropertyChanged with the given name; it does nothing when no handler is attached.
    /// </summary>
    internal void OnPropertyChanged(string name)
    { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

    //--------------------------------------------------------------------------
    // メジャー

    internal string MeasCoefUnit(bool hdr, bool pixel)
    { return MeasCoefUnit(Measure, hdr, pixel); }
    /// <summary>
    /// Builds the unit text from MeasCoef. Other formats the coefficients, User uses the free text
    /// in MeasUserUnit (possibly null), and the fixed choices give a literal name. Any unlisted
    /// value gives "???".
    /// </summary>
    internal string MeasCoefUnit(EMeasure me, bool hdr, bool pixel)
    {
      string a;
      switch (MeasCoef)
      {
        case EMeasCoef.Other: a = MeasCoefTextValue(); break;
        case EMeasCoef.User: a = MeasUserUnit; break;
        case EMeasCoef.Pixel: a = "pixel"; break;
        case EMeasCoef.Milli: a = "mm"; break;
        case EMeasCoef.Centi: a = "cm"; break;
        case EMeasCoef.Inchi: a = "inch"; break;
        case EMeasCoef.Point: a = "point"; break;
        default: a = "???"; break;
      }
      // " (pixel)" is appended only when the caller asks for it, the measure flags include Pixel,
      // and the unit is not already pixels. For example, Milli with the Pixel flag gives "mm
      // (pixel)".
      if (pixel && me.HasFlag(EMeasure.Pixel) && MeasCoef != EMeasCoef.Pixel)
        a += " (pixel)";
      // When hdr is true, one of two header words is prefixed: the first when MeasCoef holds the
      // enum's zero value, the second otherwise. When hdr is false, the null prefix leaves only
      // the unit text.
      return (hdr ? (MeasCoef == 0 ? "係数 " : "単位 ") : null) + a;
    }
    /// <summary>
    /// True only when the coefficients hold their starting values: both A terms 1 and both B terms
    /// 0.
    /// </summary>
    internal bool MeasCoef10()
    { return MeasCoefXA == 1 && MeasCoefYA == 1 && MeasCoefXB == 0 && MeasCoefYB == 0; }
    /// <summary>
    /// G4 keeps four significant digits in the current culture, e.g. 0.2645833 becomes "0.2646".
    /// </summary>
    private static string V(double v)
    { return v.ToString("G4"); }
    /// <summary>
    /// Formats the coefficients as compactly as their equality allows. With XA = YA = 0.5 and both
    /// B terms 0 it gives "0.5"; with XA = YA = 0.5 and XB = YB = 3 it gives "0.5, 3"; otherwise
    /// all four values are listed.
    /// </summary>
    internal string MeasCoefTextValue()
    {
      string a = null;
      // The short forms apply only when both axes share the same A coefficient.
      if (MeasCoefXA == MeasCoefYA)
      {
        if (MeasCoefXB == 0 && MeasCoefYB == 0)
          a = V(MeasCoefXA);
        else if (MeasCoefXB == MeasCoefYB)
          a = V(MeasCoefXA) + ", " + V(MeasCoefXB);
      }
      // The fallback covers differing A terms and equal A terms with differing or one-sided B
      // terms, e.g. XB = 2 and YB = 0.
      if (a == null)
        a = V(MeasCoefXA) + ", " + V(MeasCoefXB) + ", " + V(MeasCoefYA) + ", " + V(MeasCoefYB);
      return a;
    }
    [DataMember]
    public bool MeasResetStart { get { return MeasResetStart_; } set { MeasResetStart_ = value; OnPropertyChanged("MeasResetStart"); } }

    /// <summary>
    /// Enabled when the last measured segment has nonzero extent, meaning its two end points differ
    /// in X or in Y.
    /// </summary>
    public bool MenuReadScaleEnabled => MeasLastX1 != MeasLastX2 || MeasLastY1 != MeasLastY2;
    public bool MeasOrigin { get { return MeasOrigin_; } set { MeasOrigin_ = value; OnPropertyChanged(nameof(MeasOrigin)); } }
    public bool MeasInteg { get { return MeasInteg_; } set { MeasInteg_ = value; OnPropertyChanged("MeasInteg"); } }
    [DataMember]
    public string MeasLast
    {
      get { return MeasLast_; }
      // The setter notifies MeasLastOk rather than MeasLast, so controls bound to the availability
      // flag refresh when the text is set or cleared.
      set
      {
        MeasLast_ = value;
        OnPropertyChanged(nameof(MeasLastOk));
      }
    }
    public bool MeasLastOk => MeasLast != null;
    [DataMember]
    public string MeasLastLength
    {
      get { return MeasLastLength_; }
      set
      {
        MeasLastLength_ = value;
        OnPropertyChanged(nameof(MeasLastLengthOk));
      }
    }
    public bool MeasLastLengthOk => MeasLastLength != null;

    #endregion

    //==========================================================================
    internal void LoadSave(MainWindow mw, bool load)
    {
      // With load true, values flow from these settings into the window; with load false, they
      // flow back. The two branches mirror each other, so a field added to one branch needs its
      // counterpart in the other to survive a restart.
      if (load)
      {
        // Several targets are MainWindow backing fields (the underscore and lower-case names)
        // rather than properties, so assigning them here presumably skips whatever a property
        // setter would do.
        mw.Stretch = Stretch;
        mw.DelayIndex = DelayIndex;
        mw.DelayIndexSave = DelayIndexSave;
        mw.Capture = Capture; mw.CapturePrev = CapturePrev;
        mw.WithCursor_ = WithCursor;
        mw.WithShadow_ = WithShadow;
        mw.WithStack_ = WithStack;
        mw.Process_ = Process;
        mw.ClientArea_ = ClientArea;

        mw.ActivateS = Activate;
        mw.CancelMagRot = CancelMagRot;
        mw.Desktop_ = Desktop;
        mw.RepeatIndex_ = RepeatIndex;
        mw.RepeatIndexSave = RepeatIndexSave;
        // The update-tip notification is raised after the repeat indices are restored, so a tip
        // that depends on them is recomputed from the loaded values.
        mw.OnPropertyChanged(nameof(mw.CcUpdateTip));
        mw.enumNoTitle = EnumNoTitle;
        mw.enumHidden = EnumHidden;
        mw.enumSize0 = EnumSize0;
        mw.enumError = EnumError;
        mw.enumKeep = EnumKeep;
        mw.Expand = Expand;
        mw.Shadow = Shadow;
        mw.ShadowMax = ShadowMax;
        mw.ShadowTrim = ShadowTrim;
        mw.shadowTrimStep = ShadowTrimStep;
        mw.shadowTrimToIn = ShadowTrimToIn;
        mw.BackPanelDelay = BackPanelDelay;

        mw.InActiveBorder = InActiveBorder;
        mw.directBorder = DirectBorder;
        mw.ShadowBackColor = ShadowBackColor;
      }
      else
      {
        // The reverse copy also covers Activate and CancelMagRot. The load branch does not restore
        // LsStatus.
        Stretch = mw.Stretch;
        DelayIndex = mw.DelayIndex;
        DelayIndexSave = mw.DelayIndexSave;
        Capture = mw.Capture; CapturePrev = mw.CapturePrev;
        WithCursor = mw.WithCursor_;
        WithShadow = mw.WithShadow_;
        WithStack = mw.WithStack_;
        Process = mw.Process_;
        ClientArea = mw.ClientArea_;
        Activate = mw.ActivateS;
        CancelMagRot = mw.CancelMagRot;
        Desktop = mw.Desktop_;
        RepeatIndex = mw.RepeatIndex_;
        RepeatIndexSave = mw.RepeatIndexSave;
        EnumNoTitle = mw.enumNoTitle;
        EnumHidden = mw.enumHidden;
        EnumSize0 = mw.enumSize0;
        EnumError = mw.enumError;
        EnumKeep = mw.enumKeep;
        Expand = mw.Expand;
        Shadow = mw.Shadow;
        ShadowMax = mw.ShadowMax;
        ShadowTrim = mw.ShadowTrim;
        ShadowTrimStep = mw.shadowTrimStep;
        ShadowTrimToIn = mw.shadowTrimToIn;
        BackPanelDelay = mw.BackPanelDelay;
        InActiveBorder = mw.InActiveBorder;
        DirectBorder = mw.directBorder;
        ShadowBackColor = mw.ShadowBackColor;
        // The status list is kept only when StatusLogSave is on; otherwise it is set to null, so
        // the stored settings carry no list.
        LsStatus = StatusLogSave ? mw.LsStatus : null;
      }
    }
  }

  #endregion

  //============================================================================
  #region CMeasInteg

  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
  // 積分保存
  internal class CMeasInteg
  {
    [DataMember]
    internal double X, Y;
  }
  #endregion

  //============================================================================
  #region CColor

  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
  // 色名称セット
  internal class CColor
  {
    [DataMember]
    internal string Name; // 色名
    [DataMember]
    internal int Argb; // 色
    [DataMember]
    internal string Info; // その他の情報

    /// <summary>
    /// Dict and Line are not data members, so they exist only at run time and are reset after
    /// deserialization.
    /// </summary>
    internal CColorDict Dict; // どの辞書か
    internal int Line; // ログの行

    /// <summary>
    /// MemberwiseClone makes a shallow copy: the clone shares the same Dict reference, while the
    /// strings stay immutable values.
    /// </summary>
    internal CColor Clone()
    { return (CColor)MemberwiseClone(); }
  }
  #endregion

  //============================================================================
  #region CColorDict

  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
  // 色名称辞書
  internal class CColorDict
  {
    [DataMember]
    internal char Id;

    [DataMember]
    internal string Name;

    [DataMember]
    internal DateTime Date;

    [DataMember]
    internal CColor[] Data;

    [DataContract]
    private class CNameHex
    {
      [DataMember(Name = "name")] internal string Name;
      [DataMember(Name = "romanized")] internal string Romanized;
      [DataMember(Name = "hex")] internal string Hex;
    }

    /// <summary>
    /// Reads a colour-name list shipped beside the program (JSON: name, romanized, "#rrggbb").
    /// </summary>
    internal static CColor[] ReadNames(string file)
    {
      // The path is resolved against the application's base directory, not the working directory.
      // A missing file throws from OpenRead.
      using var st = System.IO.File.OpenRead(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file));
      // The JSON is read as an array of name, romanized and hex entries, matching the contract
      // names on CNameHex.
      var ls = (CNameHex[])new DataContractJsonSerializer(typeof(CNameHex[])).ReadObject(st);
      // Substring(1) drops the leading '#', the rest is parsed as base 16, and a full alpha byte
      // is ORed in. For example, "#FF8000" becomes 0xFFFF8000. The romanized text goes into Info,
      // and Dict stays unset.
      return Array.ConvertAll(ls, o => new CColor { Name = o.Name, Info = o.Romanized,
        Argb = unchecked((int)0xFF000000) | Convert.ToInt32(o.Hex.Substring(1), 16) });
    }
  }
  #endregion

  //============================================================================
  #region CColorList

  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
  // ピック色リスト・パネル
  public class CColorList : INotifyPropertyChanged
  {
    /// <summary>
    /// The column key that SortKey starts with, so a new list sorts by number, ascending by
    /// default.
    /// </summary>
    public const string csColNumber = "Number";

    [DataMember]
    internal double Left, Top, Width, Height;
    [DataMember]
    public bool SetSortPicked { get; set; } = true;
    [DataMember]
    internal double[] ColWidth;
    [DataMember]
    internal int[] ColOrder;
    [DataMember]
    internal bool Assend = true;
    [DataMember]
    internal string SortKey = csColNumber;

    [DataMember]
    internal bool Expand = true;

    [DataMember]
    internal bool SearchName = true;
    [DataMember]
    internal bool SearchInfo;
    [DataMember]
    internal string SearchText;
    [DataMember]
    internal bool SearchRegexp;
    [DataMember]
    internal bool SearchRegexpError;

    [DataMember]
    internal int MaxLogCount = 16;

    [DataMember]
    internal bool CopyWithHead = true;

    [DataMember]
    internal Point DialogLoc = new(double.NaN, 0);

    [DataMember]
    internal int LastArgb;
    [DataMember]
    internal string LastName;

    public event PropertyChangedEventHandler PropertyChanged;
    internal void OnPropertyChanged(string name)
    { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
  }
  #endregion

  //============================================================================
  #region CArg

  // 起動時のオプション引数
  internal static class CArg
  {
    internal static bool? Splash, SplashOnOff;
    /// <summary>
    /// Width starts at -1, a value no real window size takes, while the other position values start
    /// at 0.
    /// </summary>
    internal static int Left, Top, Width = -1, Height;
    internal static ECmd Cmd = ECmd.None;
    internal static string StgsFileNameApp = null;
    internal static string SavePath;
    internal static EEncode Encode;
    internal static bool ShowError;
    internal static EColorV PickColorV;
    internal static bool RePick;

    /// <summary>
    /// The comparison ignores case and accepts the full word or its two-letter short form, e.g.
    /// "mc" or "MAKECOLOR". A null arg compares unequal and yields false.
    /// </summary>
    internal static bool ArgIsMakeColor(string arg)
    { return String.Compare(arg, "MakeColor", true) == 0 || String.Compare(arg, "MC", true) == 0; }
    internal static bool ArgIsPickColor(string arg)
    { return String.Compare(arg, "PickColor", true) == 0 || String.Compare(arg, "PC", true) == 0; }
  }
  #endregion

  //============================================================================
  #region CHistory

  [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/WinImage")]
  internal class CHistory
  {
    internal const int Max = 16;

    [DataMember]
    internal string HandleStr;
    [DataMember]
    internal long Handle;
    [DataMember]
    internal string Info;
    [DataMember]
    internal bool Image;
    [DataMember]
    internal NativeMethods.RECT Rect;
    [DataMember]
    internal uint Style;
    [DataMember]
    internal DateTime Date;
    [DataMember]
    internal bool Protect;
    [DataMember]
    internal bool Desktop;
    [DataMember]
    internal Rect? Area;
    [DataMember]
    internal bool Hide;
  }
  #endregion

  //============================================================================
  #region CWin

  // Win情報
  internal class CWin
  {
    internal int Order;
    internal IntPtr hWnd;

    internal uint ProcId;
    internal string ProcName;

    internal string Text;
    internal bool Visible;
    internal uint Style;

    internal NativeMethods.RECT Rect;
    internal int Level;

    //  検出エラー
    internal string Error;
  }
  #endregion

  //============================================================================
  #region CTestData

  /// <summary>試し表示</summary>
  [DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
  class CTestData
  {
    /// <summary>
    /// A run-time link to the open test window; it is not a data member, so it is not stored with
    /// the rest.
    /// </summary>
    internal WinTest WinTest;
    [DataMember] internal DateTime Date;
    [DataMember] internal int PaletteIndex, MadeIndex;
    [DataMember] internal double Left, Top, Width, Height;
    [DataMember] internal WindowState WinState;
    [DataMember] internal bool Topmost;
    [DataMember] internal bool ResizeGrip;
    [DataMember] internal bool FixColor;
    [DataMember] internal int Argb;
    [DataMember] internal DateTime FixColorDate;
    [DataMember] internal double Radius;
    [DataMember] internal EEdge Edge;
    [DataMember] internal int EdgeArgb = 0xFFFFFF;
    [DataMember] internal double EdgeWidth = 2;
  }

  #endregion

  //============================================================================
  #region CTestStgs

  /// <summary>試し表示の共通設定</summary>
  [DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
  public class CTestStgs
  {
    /// <summary>
    /// Run-time only. ActiveLastIndex is what is stored, and its -1 starting value lies outside
    /// every list index.
    /// </summary>
    internal CTestData ActiveLast;
    [DataMember] internal int ActiveLastIndex = -1;
    [DataMember] internal ETestInfo Info;
    [DataMember] internal List<DateTime> LsShowDate;
    [DataMember] internal ESelectMade Select;
    [DataMember] internal bool HideCapture;
  }

  #endregion

  //============================================================================
  #region CMakeColor

  /// <summary>色作成の設定</summary>
  [DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
  class CMakeColor
  {
    [DataMember] internal bool Show;
    [DataMember] internal double Width, Height; // 0 なら既定
    [DataMember] internal int GridCols = 10;
    [DataMember] internal int GridRows = 10;
    [DataMember] internal int Colors = 50;
    [DataMember] internal int ShowAdjustMax = 10;
    [DataMember] internal int ShowAdjustV;
    [DataMember] internal EAdjust[] Adjust;
    [DataMember] internal bool ShowDeltaMethod;
    [DataMember] internal EMakeColorShow ShowItem;
    [DataMember] internal int SeriesN = 5;
    [DataMember] internal int SeriesType;
    [DataMember] internal CPalette[] Palettes;
    [DataMember] internal int PaletteIndex;
    [DataMember] internal int MadeIndex;
    /// <summary>
    /// Not serialized. SetPalette points it at the current palette's own list, so edits made
    /// through it change that palette.
    /// </summary>
    internal List<CMade> LsMade; // Palettes[PaletteIndex].LsMade
    [DataMember] internal CMade PickColorCancel;
    [DataMember] internal CPrevColor[] PrevColor;
    [DataMember] internal List<CTestData> LsTestData;
    [DataMember] internal CTestStgs TsStgs;

    internal const int MadeMax = 102; // 0-99 色、100, 101 連色の開始、終了

    /// <summary>パレットを切り替える</summary>
    internal void SetPalette(int index)
    {
      // Palettes must be non-null and index within range, otherwise the indexing below throws.
      PaletteIndex = index;
      var p = Palettes[index];
      // A palette without a list gets MadeMax empty entries, each with its own empty Adjust
      // object, so every slot index from 0 to 101 is usable at once.
      if (p.LsMade == null) {
        p.LsMade = new List<CMade>(MadeMax);
        for (int i = 0; i < MadeMax; i++) p.LsMade.Add(new CMade() { Adjust = new CMade() });
      }
      // The list is shared by reference rather than copied, and the palette's own MadeIndex
      // becomes the current selection.
      LsMade = p.LsMade;
      MadeIndex = p.MadeIndex;
    }
  }

  #endregion

  //============================================================================
  #region CGetImageArea

  /// <summary>画像範囲の設定</summary>
  [DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
  class CGetImageArea
  {
    /// <summary>
    /// Only LocX starts as NaN; LocY starts at 0, and the first size is 400 by 300.
    /// </summary>
    [DataMember] internal double LocX = double.NaN, LocY, Width = 400, Height = 300; // 初回の大きさ
    [DataMember] internal DateTime LastClose;
    [DataMember] internal bool ShowButton = true;
    [DataMember] internal bool InfoBoth;
    [DataMember] internal bool KeepRatio, UpdateRatio;
    [DataMember] internal double AspectRatioKeep;
    internal double? AspectRatioWheel;
    [DataMember] internal Size Square; // 正方にする前
    [DataMember] internal CHistory HistLast;
    [DataMember] internal CGiaMemory[] Memory;
    [DataMember] internal Point InputPos = new Point(double.NaN, 0);

    // 枠
    [DataMember] internal int BdrColor = 0xFFC0CB;
    [DataMember] internal double BdrThickness = 16;
    [DataMember] internal double BdrAlpha = 0.8;

    // アニメーション
    [DataMember] internal EGiaAnimate Animate = EGiaAnimate.First | EGiaAnimate.Far | EGiaAnimate.Small | EGiaAnimate.Out | EGiaAnimate.Elapse;
    [DataMember] internal double HerePause = 0.8;
    [DataMember] internal double HereSpeed = 700;
    [DataMember] internal char Easing = 'S';
    [DataMember] internal System.Windows.Media.Animation.EasingMode Mode = System.Windows.Media.Animation.EasingMode.EaseInOut;
    [DataMember] internal double Far = 500;
    [DataMember] internal double Small = 22500;
    [DataMember] internal double HereElapse = 1; // 時間

    /// <summary>
    /// Compares the area with the Small threshold: the 400 by 300 default gives 120000, which is
    /// not small, while 150 by 150 gives exactly 22500 and counts as small. OutArea below returns
    /// true unless the stored rectangle lies entirely inside the monitor rectangle.
    /// </summary>
    internal bool IsSmall => Width * Height <= Small;
    /// <summary>前回の範囲がモニターの外に出ているか</summary>
    internal bool OutArea(ref Rect moni) => !moni.Contains(new Rect(LocX, LocY, Width, Height));
  }
  #endregion
}
