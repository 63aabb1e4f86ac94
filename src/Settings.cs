using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using Library;

namespace WinImage
{
	/// <summary>色・測長モニターの外観</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CMoni
	{
		// 既定値「B, 60, A, H, 1, 5」「D, C, C, 3, 0, 1, P, 1」
		[DataMember]	internal bool					Front;
		/// <summary>
		/// DataContractSerializer does not run field initializers, so a member missing from saved
		/// data loads as 0, false or null, not the default written here. Field names are the stored
		/// names, so renaming one loses its saved value.
		/// </summary>
		[DataMember]	internal bool					Back = true;
		[DataMember]	internal double				Width = 60;
		/// <summary>
		/// 60 / √2 ≈ 42.43, so the box is √2 : 1 wide to high.
		/// </summary>
		[DataMember]	internal double				Height = 60 / Math.Sqrt(2);
		[DataMember]	internal double				Distance = 30;
		[DataMember]	internal double				Border = 1;
		[DataMember]	internal double				Radius = 5;
		[DataMember]	internal HorizontalAlignment	HoriAlgn = HorizontalAlignment.Center;
		[DataMember]	internal VerticalAlignment		VertAlgn = VerticalAlignment.Center;
		[DataMember]	internal Thickness			Margin = new Thickness(3, 0, 0, 0);
		[DataMember]	internal double				FontSize = 1;
		[DataMember]	internal EMoniBgColor		BgColor = EMoniBgColor.Pixel;
		[DataMember]	internal int					BgColorRgb;
		[DataMember]	internal double				BgOpacity = 1;
		/// <summary>
		/// unchecked is needed because 0xff000000 exceeds int.MaxValue. It becomes -16777216, with
		/// only the top (alpha) byte set.
		/// </summary>
		[DataMember]	internal int					BgAlpha = unchecked((int)0xff000000);
	}

	/// <summary>色モニター</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CColorMoni : CMoni
	{
		[DataMember]	internal EColorV		Value = EColorV.DefValue;
		[DataMember]	internal EColorV		ValueNotAll = EColorV.DefValue;		// 「すべて」の前
		[DataMember]	internal EColorV		ValueRgbAll = EColorV.RgbHex;			// 「すべて」の RGB
	}

	/// <summary>測長モニター</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CMeasMoni : CMoni
	{
		[DataMember]	internal EMeasure		Value = EMeasure.Location | EMeasure.Distance | EMeasure.Delta | EMeasure.Pixel | EMeasure.UnitCoef;
	}

	/// <summary>色の履歴</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CColorHist
	{
		[DataMember]	internal int				Argb;
		[DataMember]	internal DateTime		Date;
		[DataMember]	internal bool				Keep;
		[DataMember]	internal EMakeColor	Kind;
		[DataMember]	internal int				X, Y;		// 採取位置
	}

	/// <summary>作成色</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CMade
	{
		[DataMember]	internal EMakeColor		Make;
		[DataMember]	internal string			Input;
		[DataMember]	internal int				Argb;
		[DataMember]	internal EMakeColorRgb	RgbType;
		[DataMember]	internal DateTime			Date;
		[DataMember]	internal string			Memo;
		[DataMember]	internal DateTime			MemoDate;
		/// <summary>
		/// Points to another CMade, which can carry its own Adjust, so serializing saves the whole
		/// chain.
		/// </summary>
		[DataMember]	internal CMade			Adjust;		// 調整前
	}

	/// <summary>パレット</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CPalette
	{
		[DataMember]	internal List<CMade>	LsMade;
		[DataMember]	internal int				MadeIndex;
	}

	/// <summary>元に戻す色</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CPrevColor
	{
		[DataMember]	internal CMade			Made;
		[DataMember]	internal List<CMade>	LsMade;
		[DataMember]	internal int				MadeIndex;
	}

	/// <summary>QR/BAR の設定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CQrBar
	{
		// 読取位置の表示
		internal enum ELoc { Normal, Raw, Corner }

		// 読取
		[DataMember]	internal bool		Detail, ShowLoc = true, Show2DDup, AutoRotate, TryHarder, TryInverted, PureBarcode;
		[DataMember]	internal bool		AssumeCode39CheckDigit, AssumeGS1, AssumeMSICheckDigit, ReturnCodabarStartEnd;
		[DataMember]	internal bool		UseCode39ExtendedMode, UseCode39RelaxedExtendedMode;
		[DataMember]	internal int		CharSet;
		[DataMember]	internal int		LocColor = 0xFFC0CB;
		[DataMember]	internal double	LocWidth = 5;
		[DataMember]	internal ELoc		Loc;
		/// <summary>
		/// X starts as NaN. NaN equals nothing, itself included, so detecting it needs
		/// double.IsNaN.
		/// </summary>
		[DataMember]	internal Point	DecLoc = new Point(double.NaN, 0), DecLocErr = new Point(double.NaN, 0);

		// 余白
		[DataMember]	internal string	MarginS = "10";
		[DataMember]	internal NativeMethods.MARGINS MarginM = new NativeMethods.MARGINS(10);
		[DataMember]	internal int		MarginRgb = -1;

		// トリミング
		[DataMember]	internal string	TrimStr = "A";
		[DataMember]	internal bool		ShowTrim;
		/// <summary>
		/// The top byte is 0, so this value holds no alpha.
		/// </summary>
		[DataMember]	internal int		TrimRgb = 0x00FFFF;
		[DataMember]	internal double	TrimOpacity = 0.6;
		/// <summary>
		/// Same NaN-in-X start as DecLoc.
		/// </summary>
		[DataMember]	internal Point	TrimLoc = new Point(double.NaN, 0), TrimLocA = new Point(double.NaN, 0);

		// 作成
		[DataMember]	internal string	EncContent;
		[DataMember]	internal ZXing.BarcodeFormat EncFormat = ZXing.BarcodeFormat.QR_CODE;
		[DataMember]	internal int		EncWidth = 200, EncHeight = 200, EncMargin;
		[DataMember]	internal EQrEcl	EncQrEcl;
		[DataMember]	internal bool		EncEscape, EncGS1Format, EncNoPadding, EncPureBarcode;
		/// <summary>
		/// Same NaN-in-X start as DecLoc.
		/// </summary>
		[DataMember]	internal Point	EncLoc = new Point(double.NaN, 0);

		/// <summary>
		/// MemberwiseClone is shallow. Value-type fields are copied, while reference-type fields
		/// are shared with the original.
		/// </summary>
		internal CQrBar Clone() {return (CQrBar)this.MemberwiseClone();}
	}

	/// <summary>画像範囲のメモリ</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CGiaMemory
	{
		[DataMember]	internal Rect			Rect;			// Width 0 は未登録
		[DataMember]	internal DateTime	Date;
		[DataMember]	internal string		Name;
		[DataMember]	internal int			OrderIni, OrderPrev;
		/// <summary>
		/// Without DataMember it is not saved and is 0 after loading.
		/// </summary>
		internal int								OrderPrevW;		// 並べ替え中

		/// <summary>
		/// Each part is rounded to a whole number, so Rect(10.4, 20.6, 100, 50) gives "10,21
		/// 100x50".
		/// </summary>
		public override string ToString() => $"{Rect.Left:0},{Rect.Top:0} {Rect.Width:0}x{Rect.Height:0}";
	}

	/// <summary>スプラッシュ(丸み)の設定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CSplash
	{
		/// <summary>
		/// Same NaN-in-X start as CQrBar's points.
		/// </summary>
		[DataMember]	internal double	LocX = double.NaN, LocY;
		[DataMember]	internal double	SpRadius = 9;

		/// <summary>
		/// All fields are doubles, so this shallow copy shares nothing with the original.
		/// </summary>
		internal CSplash Clone() {return (CSplash)this.MemberwiseClone();}
	}

	/// <summary>四隅の丸みの設定</summary>
	[DataContract(Namespace="http://schemas.datacontract.org/2004/07/WinImage")]
	class CCornerRadius
	{
		[DataMember]	internal double	Value = 9;			// 入力値（画素または %）
		[DataMember]	internal double	Radius = 9;			// 画素
		[DataMember]	internal int		ScaleIndex;
		[DataMember]	internal bool		ExtendView;
		/// <summary>
		/// Same NaN-in-X start as CQrBar's points.
		/// </summary>
		[DataMember]	internal Point	Loc = new Point(double.NaN, 0);

		/// <summary>
		/// Every field is a value type, so the copy is independent of the original.
		/// </summary>
		internal CCornerRadius Clone() {return (CCornerRadius)this.MemberwiseClone();}
	}
}
