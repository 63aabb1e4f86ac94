/*
 * Looks up elements by name from the window's name scope, stores each one in a field of this
 * partial class, and attaches event handlers to the window and to many of those elements.
 * ConnectNamedElements has to run once the named content is in the name scope. A missing name
 * makes Named return null, and the first handler attachment on that field then throws
 * NullReferenceException. Many items share one handler, so those handlers must tell the sender
 * apart. Each call adds another subscription to every event, so calling it twice makes each
 * handler run twice per event.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WinImage;

public partial class MainWindow
{
    /// <summary>
    /// Casts the object that FindName returns to T. A name that is not found gives null, which the
    /// class constraint allows, so the failure only shows later when the field is first used. An
    /// element of the wrong type throws InvalidCastException here instead.
    /// </summary>
    private T Named<T>(string name) where T : class => (T)FindName(name);

    /// <summary>
    /// Each field is assigned before its events are attached, because the attachment reads the
    /// field. Items stored without a handler are only kept in their fields.
    /// </summary>
    private void ConnectNamedElements()
    {
        // Window-level events come first and do not depend on any lookup, so they are attached
        // even if a later lookup fails and throws.
        Loaded += MainWinLoaded;
        Closing += MainWinClosing;
        ContextMenuOpening += MainContextMenuOpening;
        PreviewKeyDown += MainPreviewKeyDown;
        PreviewKeyUp += MainPreviewKeyUp;
        LocationChanged += MainLocationChanged;
        DragOver += MainWinDragOver;
        DragLeave += MainWinDragLeave;
        Drop += MainWindowDrop;

        // Menu is looked up first among the menu items and gets its Closed handler straight away,
        // before any item lookup that could throw.
        Menu = Named<ContextMenu>("Menu");
        Menu.Closed += MainMenuClosed;
        // MenuRePick1, MenuDict and MenuIntegInfo1 get no handler here.
        MenuRePick1 = Named<MenuItem>("MenuRePick1");
        MenuDict = Named<MenuItem>("MenuDict");
        MenuIntegInfo1 = Named<MenuItem>("MenuIntegInfo1");
        MenuCaptureWindow = Named<MenuItem>("MenuCaptureWindow");
        // MenuCaptureWindow and MenuCaptureArea both route to MenuCaptureClick, which has to check
        // the sender to know which capture was chosen.
        MenuCaptureWindow.Click += MenuCaptureClick;
        MenuCaptureArea = Named<MenuItem>("MenuCaptureArea");
        MenuCaptureArea.Click += MenuCaptureClick;
        MenuEnum = Named<MenuItem>("MenuEnum");
        MenuEnumTop = Named<MenuItem>("MenuEnumTop");
        // MenuEnumTop and MenuEnumChild share MenuEnumClick, but MenuEnumNoTitle below goes to
        // EnumStgsChanged instead.
        MenuEnumTop.Click += MenuEnumClick;
        MenuEnumChild = Named<MenuItem>("MenuEnumChild");
        MenuEnumChild.Click += MenuEnumClick;
        MenuEnumNoTitle = Named<MenuItem>("MenuEnumNoTitle");
        MenuEnumNoTitle.Click += EnumStgsChanged;
        MenuEnumHeader = Named<MenuItem>("MenuEnumHeader");
        MenuHistory = Named<MenuItem>("MenuHistory");
        MenuActivateS = Named<MenuItem>("MenuActivateS");
        MenuQrBarMarginInput = Named<MenuItem>("MenuQrBarMarginInput");
        // The four margin and trim items here, and MenuWindowDelay further down, all go to
        // MenuInputClick, so that handler sees five possible senders.
        MenuQrBarMarginInput.Click += MenuInputClick;
        MenuQrBarMarginStg = Named<MenuItem>("MenuQrBarMarginStg");
        MenuQrBarMarginStg.Click += MenuInputClick;
        MenuQrBarTrim = Named<MenuItem>("MenuQrBarTrim");
        MenuQrBarTrim.Click += MenuInputClick;
        MenuQrBarTrimStg = Named<MenuItem>("MenuQrBarTrimStg");
        MenuQrBarTrimStg.Click += MenuInputClick;
        MenuAdmin = Named<MenuItem>("MenuAdmin");
        // MenuAdmin and MenuUser share MenuAdminUserClick.
        MenuAdmin.Click += MenuAdminUserClick;
        MenuUser = Named<MenuItem>("MenuUser");
        MenuUser.Click += MenuAdminUserClick;
        MenuOpe = Named<MenuItem>("MenuOpe");
        MenuFixPos = Named<MenuItem>("MenuFixPos");
        MenuFixPos.Click += MenuFixBtPosClick;
        MenuStgs = Named<MenuItem>("MenuStgs");
        MenuWorkingArea = Named<MenuItem>("MenuWorkingArea");
        MenuSaveCapture = Named<MenuItem>("MenuSaveCapture");
        MenuShowDpiScaled = Named<MenuItem>("MenuShowDpiScaled");
        MenuLayNone = Named<MenuItem>("MenuLayNone");
        // The three layout items (None, Touch, Border) share MenuLayClick.
        MenuLayNone.Click += MenuLayClick;
        MenuLayTouch = Named<MenuItem>("MenuLayTouch");
        MenuLayTouch.Click += MenuLayClick;
        MenuLayBorder = Named<MenuItem>("MenuLayBorder");
        MenuLayBorder.Click += MenuLayClick;
        MenuDelta = Named<MenuItem>("MenuDelta");
        MenuWindowDelay = Named<MenuItem>("MenuWindowDelay");
        MenuWindowDelay.Click += MenuInputClick;
        // MenuWheel itself gets no handler. The four items N, H, M and L share MenuWheelClick,
        // while MenuWheelPolar has its own handler.
        MenuWheel = Named<MenuItem>("MenuWheel");
        MenuWheelN = Named<MenuItem>("MenuWheelN");
        MenuWheelN.Click += MenuWheelClick;
        MenuWheelH = Named<MenuItem>("MenuWheelH");
        MenuWheelH.Click += MenuWheelClick;
        MenuWheelM = Named<MenuItem>("MenuWheelM");
        MenuWheelM.Click += MenuWheelClick;
        MenuWheelL = Named<MenuItem>("MenuWheelL");
        MenuWheelL.Click += MenuWheelClick;
        MenuWheelPolar = Named<MenuItem>("MenuWheelPolar");
        MenuWheelPolar.Click += MenuWheelPolarClick;
        // Nine dialog-location items, from PrevE through CenterW, all route to MenuDlgLocClick, so
        // adding a location item means adding another case there.
        MenuDlgLocPrevE = Named<MenuItem>("MenuDlgLocPrevE");
        MenuDlgLocPrevE.Click += MenuDlgLocClick;
        MenuDlgLocPrevC = Named<MenuItem>("MenuDlgLocPrevC");
        MenuDlgLocPrevC.Click += MenuDlgLocClick;
        MenuDlgLocCircuit = Named<MenuItem>("MenuDlgLocCircuit");
        MenuDlgLocCircuit.Click += MenuDlgLocClick;
        MenuDlgLocTop = Named<MenuItem>("MenuDlgLocTop");
        MenuDlgLocTop.Click += MenuDlgLocClick;
        MenuDlgLocBottom = Named<MenuItem>("MenuDlgLocBottom");
        MenuDlgLocBottom.Click += MenuDlgLocClick;
        MenuDlgLocLeft = Named<MenuItem>("MenuDlgLocLeft");
        MenuDlgLocLeft.Click += MenuDlgLocClick;
        MenuDlgLocRight = Named<MenuItem>("MenuDlgLocRight");
        MenuDlgLocRight.Click += MenuDlgLocClick;
        MenuDlgLocCenter = Named<MenuItem>("MenuDlgLocCenter");
        MenuDlgLocCenter.Click += MenuDlgLocClick;
        MenuDlgLocCenterW = Named<MenuItem>("MenuDlgLocCenterW");
        MenuDlgLocCenterW.Click += MenuDlgLocClick;
        // MenuSplash, MenuLatestInfo, MenuExit, MenuDevEnv and MenuResetSize each have a handler
        // of their own. MenuStgsBinary, MenuSavePrev and MenuDev are only stored.
        MenuSplash = Named<MenuItem>("MenuSplash");
        MenuSplash.Click += MenuSplashClick;
        MenuStgsBinary = Named<MenuItem>("MenuStgsBinary");
        MenuSavePrev = Named<MenuItem>("MenuSavePrev");
        MenuLatestInfo = Named<MenuItem>("MenuLatestInfo");
        MenuLatestInfo.Click += MenuLatestInfoClick;
        MenuExit = Named<MenuItem>("MenuExit");
        MenuExit.Click += MenuExitClick;
        MenuDev = Named<MenuItem>("MenuDev");
        MenuDevEnv = Named<MenuItem>("MenuDevEnv");
        MenuDevEnv.Click += MenuDevEnvClick;
        MenuResetSize = Named<MenuItem>("MenuResetSize");
        MenuResetSize.Click += MenuResetSizeClick;

        // Both MainGrid and WrPanel report size changes to separate handlers.
        MainGrid = Named<Grid>("MainGrid");
        MainGrid.SizeChanged += MainGridSizeChanged;
        WrPanel = Named<WrapPanel>("WrPanel");
        WrPanel.SizeChanged += WrPanelSizeChanged;
        SpHWnd = Named<StackPanel>("SpHWnd");
        CcHwnd = Named<ContentControl>("CcHwnd");
        // The clickable ContentControls CcHwnd, CcDelay and CcUpdate react on MouseLeftButtonUp,
        // each with its own handler.
        CcHwnd.MouseLeftButtonUp += TblkWndMouseLeftButtonUp;
        TbWinHandle = Named<TextBox>("TbWinHandle");
        SpDelay = Named<StackPanel>("SpDelay");
        CcDelay = Named<ContentControl>("CcDelay");
        CcDelay.MouseLeftButtonUp += TblkDelayMouseLeftButtonUp;
        CmDelay = Named<ComboBox>("CmDelay");
        // The three combo boxes CmDelay, CmCapture and CmRepeat each have their own
        // SelectionChanged handler. CmEncode further down gets none.
        CmDelay.SelectionChanged += DelaySelectChanged;
        CxCursor = Named<CheckBox>("CxCursor");
        CxShadow = Named<CheckBox>("CxShadow");
        // The three shadow-trim items (None, Comm, Each) share MenuShadowTrimClick.
        MenuShadowTrimNone = Named<MenuItem>("MenuShadowTrimNone");
        MenuShadowTrimNone.Click += MenuShadowTrimClick;
        MenuShadowTrimComm = Named<MenuItem>("MenuShadowTrimComm");
        MenuShadowTrimComm.Click += MenuShadowTrimClick;
        MenuShadowTrimEach = Named<MenuItem>("MenuShadowTrimEach");
        MenuShadowTrimEach.Click += MenuShadowTrimClick;
        MenuShadowStgs = Named<MenuItem>("MenuShadowStgs");
        MenuShadowStgs.Click += MenuShadowStgsClick;
        // MenuShadowStgs and MenuShadowMaxStgs share MenuShadowStgsClick, which must tell them
        // apart by sender.
        MenuShadowMaxStgs = Named<MenuItem>("MenuShadowMaxStgs");
        MenuShadowMaxStgs.Click += MenuShadowStgsClick;
        CxStack = Named<CheckBox>("CxStack");
        CxProcess = Named<CheckBox>("CxProcess");
        CxClientArea = Named<CheckBox>("CxClientArea");
        CmCapture = Named<ComboBox>("CmCapture");
        CmCapture.SelectionChanged += CbCaptureSelectionChanged;
        SpRepeat = Named<StackPanel>("SpRepeat");
        // SpRepeat, SpSave, BtPip and BtPickColor each handle ContextMenuOpening, so code can run
        // as their menus are about to open.
        SpRepeat.ContextMenuOpening += SpRepeatMenuOpening;
        MenuRepeatPath = Named<MenuItem>("MenuRepeatPath");
        // MenuRepeatPath and MenuRepeatOpenDir share MenuRepeatClick.
        MenuRepeatPath.Click += MenuRepeatClick;
        MenuRepeatOpenDir = Named<MenuItem>("MenuRepeatOpenDir");
        MenuRepeatOpenDir.Click += MenuRepeatClick;
        MenuHelpRepeat = Named<MenuItem>("MenuHelpRepeat");
        // MenuHelpRepeat, MenuHelpSave and MenuHelpPip all route to MenuHelpClick, which must use
        // the sender to pick the help topic.
        MenuHelpRepeat.Click += MenuHelpClick;
        CcUpdate = Named<ContentControl>("CcUpdate");
        CcUpdate.MouseLeftButtonUp += TblkRepeatMouseLeftButtonUp;
        CmRepeat = Named<ComboBox>("CmRepeat");
        CmRepeat.SelectionChanged += RepeatSelectChanged;
        SpInActiveBdr = Named<StackPanel>("SpInActiveBdr");

        // BtMagnify and BtRotate each take both Click and MouseWheel, each through its own
        // handler.
        BtMagnify = Named<Button>("BtMagnify");
        BtMagnify.Click += BtMagnifyClick;
        BtMagnify.MouseWheel += BtMagnifyMouseWheel;
        MenuMagApply = Named<MenuItem>("MenuMagApply");
        MenuMagApply.Click += MenuMagApplyClick;
        MenuMagCancel = Named<MenuItem>("MenuMagCancel");
        MenuMagCancel.Click += MenuMagCancelClick;
        MenuMagFit = Named<MenuItem>("MenuMagFit");
        MenuMagFit.Click += MenuMagFitClick;
        MenuMagModePixel = Named<MenuItem>("MenuMagModePixel");
        MenuMagModePixel.Click += MenuMagModePixelClick;
        MenuMagValueScl = Named<MenuItem>("MenuMagValueScl");
        MenuMagValueScl.Click += MenuMagValueSclClick;
        BtRotate = Named<Button>("BtRotate");
        BtRotate.Click += BtRotateClick;
        BtRotate.MouseWheel += BtRotateMouseWheel;
        MenuRotClrPendA = Named<MenuItem>("MenuRotClrPendA");
        // MenuRotClrPendA and MenuRotClrPendC share MenuRotClrPendClick.
        MenuRotClrPendA.Click += MenuRotClrPendClick;
        MenuRotClrPendC = Named<MenuItem>("MenuRotClrPendC");
        MenuRotClrPendC.Click += MenuRotClrPendClick;
        MenuScale360 = Named<MenuItem>("MenuScale360");
        MenuScale360.Click += MenuScale360Click;
        CmStretch = Named<ComboBox>("CmStretch");
        CmStretch.SelectionChanged += StretchChanged;
        BtCopy = Named<Button>("BtCopy");
        BtCopy.Click += ButtonCopyClick;
        SpSave = Named<StackPanel>("SpSave");
        SpSave.ContextMenuOpening += SpSaveMenuOpening;
        MenuSaveShell = Named<MenuItem>("MenuSaveShell");
        // The three save items (Shell, Path, Open) share MenuSaveClick, which is separate from
        // BtSaveClick on the button.
        MenuSaveShell.Click += MenuSaveClick;
        MenuSavePath = Named<MenuItem>("MenuSavePath");
        MenuSavePath.Click += MenuSaveClick;
        MenuSaveOpen = Named<MenuItem>("MenuSaveOpen");
        MenuSaveOpen.Click += MenuSaveClick;
        MenuHelpSave = Named<MenuItem>("MenuHelpSave");
        MenuHelpSave.Click += MenuHelpClick;
        BtSave = Named<Button>("BtSave");
        BtSave.Click += BtSaveClick;
        CmEncode = Named<ComboBox>("CmEncode");
        BtPip = Named<Button>("BtPip");
        BtPip.Click += BtPipClick;
        BtPip.ContextMenuOpening += BtPipMenuOpening;
        MenuPipShowAll = Named<MenuItem>("MenuPipShowAll");
        // MenuPipShowAll and MenuPipHideAll share one handler, so it must check the sender to
        // choose between showing and hiding. MenuPipEach gets no handler.
        MenuPipShowAll.Click += MenuPipShowHideAllClick;
        MenuPipHideAll = Named<MenuItem>("MenuPipHideAll");
        MenuPipHideAll.Click += MenuPipShowHideAllClick;
        MenuPipCloseAll = Named<MenuItem>("MenuPipCloseAll");
        MenuPipCloseAll.Click += MenuPipCloseAllClick;
        MenuPipAdjustAll = Named<MenuItem>("MenuPipAdjustAll");
        MenuPipAdjustAll.Click += MenuPipAdjustAllClick;
        MenuPipEach = Named<MenuItem>("MenuPipEach");
        MenuHelpPip = Named<MenuItem>("MenuHelpPip");
        MenuHelpPip.Click += MenuHelpClick;
        BtPickColor = Named<Button>("BtPickColor");
        BtPickColor.Click += BtPickColorClick;
        BtPickColor.ContextMenuOpening += BtPickColorCtmOpening;
        // MenuColorName and MenuRePick2 are only stored.
        MenuColorName = Named<MenuItem>("MenuColorName");
        MenuRePick2 = Named<MenuItem>("MenuRePick2");
        MenuSetMoniPc = Named<MenuItem>("MenuSetMoniPc");
        MenuSetMoniPc.Click += MenuColorMonitorClick;
        BtMakeColor = Named<Button>("BtMakeColor");
        BtMakeColor.Click += BtMakeColorClick;
        CcMakeColor = Named<ContentControl>("CcMakeColor");
        BtMeasure = Named<Button>("BtMeasure");
        BtMeasure.Click += BtMeasureClick;
        CcMeasure = Named<ContentControl>("CcMeasure");
        // MenuIntegInfo is stored without a handler, like MenuIntegInfo1 above.
        MenuIntegInfo = Named<MenuItem>("MenuIntegInfo");
        MenuSetMoniMs = Named<MenuItem>("MenuSetMoniMs");
        MenuSetMoniMs.Click += MenuMeasMoniClick;
        BtQrBar = Named<Button>("BtQrBar");
        BtQrBar.Click += BtQrBarClick;
        MenuEncStg = Named<MenuItem>("MenuEncStg");
        MenuQrEcl = Named<MenuItem>("MenuQrEcl");
        // The four error-correction items (H, Q, M, L) share MenuQrEclClick.
        MenuQrEclH = Named<MenuItem>("MenuQrEclH");
        MenuQrEclH.Click += MenuQrEclClick;
        MenuQrEclQ = Named<MenuItem>("MenuQrEclQ");
        MenuQrEclQ.Click += MenuQrEclClick;
        MenuQrEclM = Named<MenuItem>("MenuQrEclM");
        MenuQrEclM.Click += MenuQrEclClick;
        MenuQrEclL = Named<MenuItem>("MenuQrEclL");
        MenuQrEclL.Click += MenuQrEclClick;
        MenuCharSet = Named<MenuItem>("MenuCharSet");

        // The control-bar elements follow. Only the buttons and CcStatus get handlers here.
        SpControl = Named<StackPanel>("SpControl");
        GrSpace = Named<Grid>("GrSpace");
        BtReset = Named<Button>("BtReset");
        BtReset.Click += BtResetClick;
        BtHelp = Named<Button>("BtHelp");
        BtHelp.Click += BtHelpClick;
        BtExpand = Named<Button>("BtExpand");
        BtExpand.Click += BtExpandClick;
        CcStatus = Named<ContentControl>("CcStatus");
        // CcStatus gets four mouse handlers. In WPF a double-click also raises MouseDown and
        // MouseUp for each click, so the down, move and up handlers also run during a
        // double-click.
        CcStatus.MouseDown += CcStatusMouseDown;
        CcStatus.MouseMove += CcStatusMouseMove;
        CcStatus.MouseUp += CcStatusMouseUp;
        CcStatus.MouseDoubleClick += CcStatusDoubleClick;
        SpStatus = Named<StackPanel>("SpStatus");
        // The tooltip handler is attached to SpStatus, while SpStatusTt is only stored.
        SpStatus.ToolTipOpening += SpStatusTtToolTipOpening;
        SpStatusTt = Named<StackPanel>("SpStatusTt");
        MenuSaveStatus = Named<MenuItem>("MenuSaveStatus");
        TblkError = Named<TextBlock>("TblkError");
        TblkStatus = Named<TextBlock>("TblkStatus");
        SViewer = Named<ScrollViewer>("SViewer");

        // The image area comes last. GridWinImg and WinImg both handle MouseLeftButtonDown, each
        // with its own handler. Because it is a routed event, a press on the image can reach both.
        GridWinImg = Named<Grid>("GridWinImg");
        GridWinImg.MouseLeftButtonDown += GdImgMouseLeftButtonDown;
        WinImg = Named<Image>("WinImg");
        WinImg.MouseLeftButtonDown += WinImgMouseLeftButtonDown;
        WinImg.MouseLeftButtonUp += WinImgMouseLeftButtonUp;
        // WinImg and BdPick below share WinImgPickMeasMouseMove, so moving over either element
        // runs the same code.
        WinImg.MouseMove += WinImgPickMeasMouseMove;
        WinImg.QueryContinueDrag += WinImgQueryContinueDrag;
        // Transforms, shapes and the geometry are also found through FindName. Since Named only
        // requires a class type, the same cast applies to them. None of them get handlers.
        TgWinImg = Named<TransformGroup>("TgWinImg");
        SctWinImg = Named<ScaleTransform>("SctWinImg");
        RtWinImg = Named<RotateTransform>("RtWinImg");
        BdPick = Named<Border>("BdPick");
        BdPick.MouseMove += WinImgPickMeasMouseMove;
        TbPick = Named<TextBlock>("TbPick");
        TgPath = Named<TransformGroup>("TgPath");
        SctPath = Named<ScaleTransform>("SctPath");
        RtPath = Named<RotateTransform>("RtPath");
        TrPath = Named<TranslateTransform>("TrPath");
        LnWin = Named<Line>("LnWin");
        ElWin = Named<Ellipse>("ElWin");
        PathTrim = Named<Path>("PathTrim");
        CgeoImg = Named<CombinedGeometry>("CgeoImg");
    }
}
