/*
 * Plain settings objects for the save and magnify windows, the save history, the status log and
 * pinned items, shaped for storage by a DataContractSerializer. Only fields marked DataMember are
 * written and read back; unmarked fields stay in memory only. When data is read back, the
 * serializer runs no constructors or field initializers, so any member missing from the stored
 * data comes back as 0, false or null rather than the defaults written here. The Clone methods are
 * shallow copies.
 */
using System;
using System.IO;
using System.Windows;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WinImage
{
	/// <summary>Saveウィンドウの設定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CStgsSave
	{
		/// <summary>
		/// An X of NaN can never equal a real coordinate, so an unset bounds value can be told
		/// apart from a real one at (0,0).
		/// </summary>
		[DataMember]	internal Rect			Bounds = new Rect(double.NaN, 0,0,0);
		[DataMember]	internal string		Dir;
		[DataMember]	internal string		NameBase;
		[DataMember]	internal bool			FileExt = true;			// ファイル名 : 拡張子を表示する
		[DataMember]	internal EEncode		Encode;
		/// <summary>
		/// This has no initializer, so it stays null until something assigns a list.
		/// </summary>
		[DataMember]																							// 履歴
							internal List<CSaveHist>	LsHistory;
		[DataMember]	internal bool			ChangeName;
		[DataMember]																							// ファイル名
							internal EFileName		Name = EFileName.Fixed;
		[DataMember]	internal bool			AddName;																	// 追加情報 : ファイル名
		[DataMember]	internal bool			AddHead;																	// 追加情報 : [Save]
		[DataMember]	internal ESAveAdd		SaveAdd;
		[DataMember]	internal int			DateIndex = 2;															// 日付 : 書式
		[DataMember]	internal int			NumIndex = 2;																// 番号 : 桁数
		[DataMember]	internal int			NumInc = 1;																// 番号 : 増分
		[DataMember]	internal int			Number;
		[DataMember]	internal string		DateCustom = DateCustomDef;							// 日付 : 書式
		[DataMember]	internal Point			LocDateFmt = new Point(double.NaN,0);		// 日付 : 書式 : ウィンドウの座標
		[DataMember]	internal bool			OverWrite;																// 既存上書き

		/// <summary>
		/// This is a compile-time constant that also seeds DateCustom, so the same text can be used
		/// to put the default format back.
		/// </summary>
		internal const string DateCustomDef = "y年M月d日(ddd曜)H時m分s秒";

		private static string	DirDef_;		
		internal static string NameBaseDef() {return "Save";}
		/// <summary>
		/// The Desktop folder is looked up only on the first call; after that the cached combined
		/// path is returned.
		/// </summary>
		internal static string DirDef() {return DirDef_ ?? (DirDef_ = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "WinImage"));}

		/// <summary>
		/// MemberwiseClone copies the reference to LsHistory, so the clone and the original share
		/// one history list.
		/// </summary>
		internal CStgsSave Clone() {return (CStgsSave)this.MemberwiseClone();}
	}

	/// <summary>Magnifyウィンドウの設定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CStgsMagnify
	{
		[DataMember]	internal Rect			Bounds = new Rect(double.NaN, 0,0,0);
		[DataMember]	internal bool			ModePixel;																// スケール単位 : ピクセル数
		[DataMember]	internal bool			FitEnable;																// 自動表示
		[DataMember]	internal bool			KeepRatio;																// 自動表示:縦横比
		[DataMember]	internal double		MagnifyX = 1;															// 拡大率
		[DataMember]	internal double		MagnifyY = 1;
		[DataMember]	internal double		Ratio;																	// 縦横比
		[DataMember]	internal int			ScaleIndex = 2;														// 間隔
		[DataMember]	internal int			XyIndex;
		[DataMember]	internal bool			ValueScale = true;													// 数値
		[DataMember]	internal bool			Extend;					// 画面外の数値
		[DataMember]	internal bool			PixelStep;				// 倍率によっては表示しない
		[DataMember]	internal double		FitPrev = double.NaN;												// 最後の非最大表示
		[DataMember]	internal bool			TextScale = true;														// 画像の数値

		/// <summary>
		/// These constants match the initial values of ScaleIndex, ValueScale and TextScale, so
		/// those fields can be set back to their defaults.
		/// </summary>
		internal const int ScaleIndexDef = 2; internal const bool ValueScaleDef = true, TextScaleDef = true;

		/// <summary>
		/// Every field here is a value type or a double, so the clone is fully independent of the
		/// original.
		/// </summary>
		internal CStgsMagnify Clone() {return (CStgsMagnify)this.MemberwiseClone();}
	}

	/// <summary>Save Window の保存履歴</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CSaveHist
	{
		[DataMember]	internal DateTime	Date;
		[DataMember]	internal string		Path;
		[DataMember]	internal string		NameBase;
		[DataMember]	internal EFileName Name;
	}

	/// <summary>ボタンの説明文の位置の確定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CFixBtPos
	{
		[DataMember]	internal bool			Fixed = true;		// false なら Save
		[DataMember]	internal double		WinWidth;				// ウィンドウの幅
		[DataMember]	internal double		WrapPanelWidth;	// 説明文の幅

		/// <summary>
		/// All three fields are value types, so the copy does not share state with the original.
		/// </summary>
		internal CFixBtPos Clone() {return (CFixBtPos)this.MemberwiseClone();}
	}

	/// <summary>ステータス行のログ</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CStatus
	{
		[DataMember]	internal DateTime		Date;
		[DataMember]	internal string		Status;
		[DataMember]	internal bool			Error;
		[DataMember]	internal bool			Log;
	}

	/// <summary>Helpの設定</summary>
	class CHelp
	{
		/// <summary>
		/// This class has no DataContract, so it cannot be stored the way the other classes are.
		/// </summary>
		internal EHelp Help;
		internal bool Page0;
	}

	/// <summary>Pinningの設定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CPip
	{
		[DataMember]	internal bool				Save;
		[DataMember]	internal bool				ShowInTaskbar=true;
		[DataMember]	internal Point				InfoPos = new Point(double.NaN, 0);
		[DataMember]	internal Point				InputPos = new Point(double.NaN, 0);
		[DataMember]	internal List<CPipItem>	List;
		/// <summary>
		/// A fresh CShadow is created with each new CPip, but a deserialized CPip gets only what
		/// was stored.
		/// </summary>
		[DataMember]	internal CShadow			Shadow = new CShadow();
		[DataMember]	internal bool				Ack = true;
	}


	// 画面 ---------------------------------------------------------

	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
		class CShadow
	{
		[DataMember]	internal double Opacity = OpacityDef;
		[DataMember]	internal double BlurRadius = BlurRadiusDef;
		[DataMember]	internal double Depth = DepthDef;
		[DataMember]	internal double Direction = DirectionDef;
		[DataMember]	internal double Width = WidthDef;
		[DataMember]	internal int		Rgb = RgbDef;
		[DataMember]	internal double CornerRadius = CornerRadiusDef;

		/// <summary>
		/// All fields are values, so a clone can be edited without changing the source.
		/// </summary>
		internal CShadow Clone() {return (CShadow)this.MemberwiseClone();}

		internal const double	CornerRadiusDef = 9,
									OpacityDef = 0.4,
									BlurRadiusDef = 40,
									DepthDef = 5,
									DirectionDef = 270,
									WidthDef = 40;
		internal const int		RgbDef = 0x000000;
	}

	/// <summary>Pinningの内容</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
		class CPipItem
	{
		/// <summary>
		/// These two references have no DataMember, so they are not stored and come back null after
		/// reading.
		/// </summary>
		internal Pip				Pip;
		internal MainWindow		MainWin;

		[DataMember]	internal bool				Sync;
		[DataMember]	internal bool				Topmost;
		[DataMember]	internal bool				Visible=true;
		[DataMember]	internal IntPtr			TgtHWnd;
		[DataMember]	internal int				TgtProcId;
		[DataMember]	internal string			TgtProcName;
		[DataMember]	internal string			TgtInfo;
		[DataMember]	internal DateTime			TgtDate;
		[DataMember]	internal DateTime			Date;
		[DataMember]	internal Point				Loc;
		[DataMember]	internal string			Error;
		[DataMember]	internal bool				ModePixel;
		[DataMember]	internal double			ScaleX;
		[DataMember]	internal double			ScaleY;
		[DataMember]	internal double			Angle;
		[DataMember]	internal bool				Shadow;
		[DataMember]	internal bool				CornerR;
		/// <summary>
		/// This has no initializer, so it is null until assigned, even when Shadow is true.
		/// </summary>
		[DataMember]	internal CShadow			ShdStgs;
	}
}
