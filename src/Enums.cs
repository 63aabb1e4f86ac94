using System;

namespace WinImage
{
	// 起動時のコマンド
	public enum ECmd { None, Show, Copy, Save, MakeColor, PickColor }

	// 画像取得方法 ; 0 と CopyFromScreen はスクリーンから
	public enum ECapture { Indirect, CopyFromScreen, Direct, PrintWindow }

	// 色値の表示項目
	[Flags]
	public enum EColorV
	{
		None = 0,
		RgbHex = 0x1, Rgb255 = 0x2, RgbDec = 0x4,
		HSL = 0x8, HSV = 0x10, CMYK = 0x20, Xyz = 0x40, Lab = 0x80, Munsell = 0x100, Name = 0x200, Position = 0x400,
		RgbMask = RgbHex | Rgb255 | RgbDec,
		AllMask = HSL | HSV | CMYK | Xyz | Lab | Munsell | Name | Position,
		DefValue = RgbHex,
		ShowHeader = 0x04000000, HideHeader = 0x08000000,
		HeaderMask = ShowHeader | HideHeader,
		All = 0x10000000,			// A
		Default = 0x20000000,	// D
		Last = 0x40000000,			// L 前回設定
	}

	// 色採取・測長の状態
	[Flags]
	public enum EPickMeasure { Off = 0, Color = 0x1, Measure = 0x2, MakeColor = 0x4, Direct = 0x8, ShowMove = 0x10 }

	// 測長の表示項目
	[Flags]
	public enum EMeasure
	{
		None = 0, Location = 0x1, Distance = 0x2, Delta = 0x4, UnitCoef = 0x8, Pixel = 0x10, IntegInfo = 0x20,
		All = Location | Distance | Delta | UnitCoef | Pixel | IntegInfo
	}

	// 測長の単位 ; 0 は係数のみ
	public enum EMeasCoef { Other, User, Pixel, Milli, Centi, Inchi, Point }

	public enum EMeasMarkPos { None, X1y1, X2y2, Last1, Last2, Origin, Stay }

	// 入力ダイアログの種類 ; Stgs.LocInputs の添字
	public enum EInput
	{
		PanelBackColor, BgFgImg, ShadowTrimStep, StatusMax, DbgMax, WindowDelay, MeasLine, MeasInteg, BackPanelDelay,
		ShowAdjustMax, GridCols, TestWinEdgeC, TestWinEdgeW, RepeatMax, RepeatFree, QrBarLoc, Padding, PaddingArgb,
		QrBarTrim, QrBartTrimS, GiaBorder, GiaAnim
	}

	public enum EColorName { None, Near, Match }

	[Flags]
	public enum EColorDict { None = 0, Windows = 0x1, WinSys = 0x2, Japan = 0x4, Jis = 0x8, UserA = 0x10, UserB = 0x20, UserC = 0x40 }

	public enum ECopyColor { None, Monitor, ColorHex, Color255, ColorDec, Result }

	public enum EColorPrefix { None, Sharp, Amp, X }

	// 色差の計算方式
	public enum EDelta { RgbN, RgbR, CIE76, CIE94G, CIE94T, CIEDE2000 }

	// Direct, PrintWindow 時の枠 ; DirectBdrIndex
	public enum EDirectBorder { None, Remove }

	// 非アクティブウインドウの枠 ; InActiveBdrIndex
	public enum EInActiveBdr { None, Draw, DrawActive, DrawWhite, DrawBlack, Remove }

	public enum EShadowTrim { None, Common, Each }

	// 保存形式 ; 名前は拡張子
	public enum EEncode { png, jpg, gif, tif, bmp }

	// 保存ファイル名 ; 4 は名前変更なし
	public enum EFileName { None, Fixed, ProcName, HWnd, Free, Empty }

	// 保存ファイル名の付加 ; メニュー順
	public enum ESAveAdd { DateGet, DateSave, Number }

	// ヘルプ ; MenuHelpClick の数値 (SaveFile 16, Pip 17)
	public enum EHelp
	{
		None, Main, Main1, About, CmdLineOpt, Color, ColorList, ImageArea, Magnify, MakeColor, Measure, PickColor, PickColorArg,
		QrBarDecode, QrBarEncode, QrBarMake, SaveFile, Pip, Rotate, WinTest
	}

	public enum EDialogLayout { None, Touch, Border, Overlap, SideBySide }

	public enum EWheel { None, Low, Medium, High }

	// 回転の背景 ; CmbBg の順
	public enum ERotBg { Transparent, White, Black, Input, MainWin }

	[Flags]
	public enum EResetImage
	{
		Default = 0x1, Timer = 0x2, HwndBg = 0x4, Status = 0x8, StatusError = 0x10, QrBarLoc = 0x20, Image = 0x40,
		Magnify = 0x80, Rotate = 0x100, Stretch = 0x200,
		All = Timer | HwndBg | Status | StatusError | QrBarLoc | Image | Magnify | Rotate | Stretch
	}

	[Flags]
	public enum ESetValue { Stgs = 0x1, Slider = 0x2, TextBox = 0x4, All = Stgs | Slider | TextBox }

	[Flags]
	public enum EGiaAnimate { None = 0, Every = 0x1, First = 0x2, Far = 0x4, Small = 0x8, Out = 0x10, Elapse = 0x20, Restore = 0x40 }

	// 色作成の方法
	public enum EMakeColor { None, Rgb, Hsl, Hsv, Cmyk, Munsell, Pick, Series, Adjust, Copy }

	public enum EMakeColorRgb { None, Hex, Dec255, Dec100 }

	[Flags]
	public enum EMakeColorShow { None = 0, Series = 0x1 }

	public enum EAdjust { None, R, G, B, H, S, L, Sv, V, LabL, LabA, LabB }

	public enum ESelectMade { None, Select, Scroll, SelectScroll }

	[Flags]
	public enum ETestInfo
	{
		None = 0, Window = 0x1, Taskbar = 0x2, ActiveMark = 0x4, ColorPos = 0x8, FixColorTopmost = 0x10, Memo = 0x20, ColorName = 0x40,
		ShowDate = 0x80
	}

	// 試し表示の縁
	public enum EEdge { None, White, Black, Gray, WhiteBlack, Speced }

	public enum EQrEcl { L, M, Q, H }

	public enum EMoniBgColor { Pixel, Default, Specify, None }

	// 拡大の方向 ; XyIndex
	public enum EXy { XY, Y, X }

	public enum ERestartOpt { None, Admin, DtUser }

	// Stgs.Conts の添字 ; Uies の順
	public enum ECont
	{
		HWnd, Delay, Cursor, Shadow, Stack, Process, ClientArea, Capture, Repeat, InActiveBdr, Magnify, Rotate, Stretch, Copy, Save,
		Pip, PickColor, MakeColor, Measure, QrBar, Reset, Help, Expand
	}
}
