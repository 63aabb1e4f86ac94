/*
 * A WPF message box window that a static MBox call builds from an MBData record, prepares and
 * shows either modally or modelessly. Prepare combines the record with the static MB* defaults to
 * set the title, topmost state, icon, sound, message blocks, buttons, focus, size and position. A
 * button click or the Return key stores the button's MBResult Tag and closes the box, and Escape
 * closes it with Cancel. Every box sits in the shared OpenMsgBoxes list from construction until it
 * closes, which lets MBIconTitle and ClearResource reach all open boxes. InputText reuses MBox
 * with a text box and a Closing check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using static Library.MsgBoxB;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace Library {
	public partial class MsgBoxB {
		//━━━━━━━━━━━━━━━━━━━━━
		const uint WS_MINIMIZEBOX = 0x00020000;
		/// <summary>
		/// The constructor clears these style bits and WS_EX_CONTEXTHELP adds the title-bar [?]
		/// button. Both happen in OnSourceInitialized, once the window handle exists.
		/// </summary>
		const uint WS_MAXIMIZEBOX = 0x00010000;
		const uint WS_EX_CONTEXTHELP = 0x00000400;

		/// <summary>
		/// Values 1 to 4 index the Sounds, Siids and MsgBmps arrays, and Count sizes MsgBmps.
		/// NoSound is a bit OR'd onto an image, so Warning | NoSound (3 | 1024 = 1027) shows image
		/// 3 without playing a sound.
		/// </summary>
		internal enum MBImage {
			None = 0,
			Error = 1,
			Hand = Error,   // Error と Hand は同じ値。
			Stop = Error,   // Error、Hand、 Stop は同じ値。
			Question = 2,
			Exclamation = 3,
			Warning = Exclamation,
			Information = 4,
			Asterisk = Information,
			Count = 5,
			NoSound = 1024
		}

		/// <summary>
		/// Custom takes its captions and results from MBData.BtnsS and ResS. OK and any unlisted
		/// value fall to the single-OK default in Prepare.
		/// </summary>
		internal enum MBBtns {
			OK = 0,
			OKCancel = 1,
			YesNo = 2,
			YesNoCancel = 3,
			RetryCancel = 4,
			AbortRetryIgnore = 5,
			Custom = 6,
		}
		/// <summary>
		/// The field default None is what a modeless, unshown or title-bar-closed box reports.
		/// </summary>
		internal enum MBResult {
			None = 0,
			OK = 1,
			Cancel = 2,
			Yes = 3,
			No = 4,
			Abort = 5,
			Retry = 6,
			Ignore = 7
		}
		/// <summary>
		/// The index of the button that gets focus. An index at or past the shown button count
		/// falls back to BtA.
		/// </summary>
		internal enum MBDBtn {
			Bt1 = 0,
			Bt2 = 1,
			Bt3 = 2
		}
		/// <summary>
		/// Only CenterOwner is tested as a bit; the low values are one choice. For example,
		/// CenterScreen | CenterOwner (129) becomes CenterOwner when an owner exists and
		/// CenterScreen when none does.
		/// </summary>
		[Flags]
		internal enum MBPos {
			None = 0,
			CenterScreen = 1,
			MouseCenter = 2,
			MouseMiddleRight = 3,
			MouseBottomMiddle = 4,
			MouseBottomRight = 5,
			CenterOwner = 128
		}
		/// <summary>
		/// Show makes the box topmost only until Loaded, so it opens in front but does not stay
		/// above other windows. TopMost keeps it there.
		/// </summary>
		internal enum MBTopZ { None = 0, Show, TopMost }

		internal delegate void MBDlg( MsgBoxB mbox );
		internal delegate void MBDlgOnBtClick( MsgBoxB mbox, object sender, System.Windows.RoutedEventArgs e );

		/// <summary>
		/// The constructor adds each box and its Closed handler removes it.
		/// </summary>
		internal static readonly List<MsgBoxB> OpenMsgBoxes = new List<MsgBoxB>();
		/// <summary>
		/// A lazily filled cache of stock icon bitmaps, one slot per MBImage value, shared by all
		/// boxes.
		/// </summary>
		private static readonly BitmapSource[] MsgBmps = new BitmapSource[(int)MBImage.Count];
		private static readonly int[] Siids = new[] { -1, 80, 23, 78, 79 };
		/// <summary>
		/// Slot 0 is null and is never played, because Prepare skips MBImage.None.
		/// </summary>
		private static readonly SystemSound[] Sounds = new[] { null, SystemSounds.Hand, SystemSounds.Question, SystemSounds.Exclamation, SystemSounds.Asterisk };

		internal static MBImage MBImageDefault = MBImage.Information;
		internal static string MBTitleDefault = null;
		private static ImageSource MBIconTitle_ = null;
		/// <summary>
		/// Setting the icon also pushes it onto every open box when MBIconTitleAll is true. Prepare
		/// applies it to new boxes.
		/// </summary>
		internal static ImageSource MBIconTitle {
			get => MBIconTitle_;
			set {
				MBIconTitle_ = value;
				if( MBIconTitleAll ) {
					foreach( MsgBoxB msg in OpenMsgBoxes ) {
						msg.Icon = value;
					}
				}
			}
		}
		internal static bool MBIconTitleAll = true;     // すべてのウィンドウのアイコンをMBIconTitleにするか。
		/// <summary>
		/// Used when Data.Pos is null. Prepare accepts an MBPos or an MBDlg callback here.
		/// </summary>
		internal static object MBPosDefault = MBPos.CenterScreen | MBPos.CenterOwner;
		internal static bool MBCopySimple = true;
		internal static double MBWiMaxDefault = 350;
		internal static MBTopZ MBTopmost = MBTopZ.Show;
		/// <summary>
		/// When this is null and Data.ShowInTaskbar is null, the window keeps its own ShowInTaskbar
		/// value.
		/// </summary>
		internal static bool? MBShowInTaskbar = true;
		/// <summary>
		/// Invoked in the constructor for every box, before the per-call Data.OnNew.
		/// </summary>
		internal static MBDlg MBOnNew = null;
		/// <summary>
		/// When true, the standard captions carry underscore access keys such as "_OK".
		/// </summary>
		internal static bool MBMnemonic = true;
		internal static System.Windows.Media.FontFamily MBFontFamily = null;
		internal static System.Windows.FontWeight MBFontWeight = System.Windows.FontWeights.Normal;

		//─────────────────────
		internal class MBData {
			internal Window Owner;
			internal Action OnHelp;
			internal string Msg;
			internal string MsgB;
			internal string MsgC;
			internal string MsgD;
			internal string Title;
			internal MBBtns Btns;
			internal MBImage? MsgImg;
			internal MBDBtn BtnD;
			internal object Pos;
			internal double WiMax;
			internal double SViewerWi;
			internal double SViewerHe;
			internal MBDlg OnNew;
			internal string[] BtnsS;
			internal MBResult[] ResS;
			internal string TBox;
			internal MBDlgOnBtClick OnBtClick;
			internal object Tag;

			/// <summary>
			/// MinValue leaves the copied text's title without a timestamp.
			/// </summary>
			internal DateTime DateTitle = DateTime.MinValue;
			internal bool Modal = true;
			/// <summary>
			/// When false, MBox constructs and prepares the box but never shows it, and returns
			/// None.
			/// </summary>
			internal bool Show = true;
			/// <summary>
			/// A null value in this field or in TopZ defers to MBShowInTaskbar or MBTopmost.
			/// </summary>
			internal bool? ShowInTaskbar;
			internal MBTopZ? TopZ;
			internal MsgBoxB MsgBoxB;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		internal bool MBDrag = true;

		//━━━━━━━━━━━━━━━━━━━━━
		// 値の設定。
		internal MBData Data;
		/// <summary>
		/// Stays None unless BtClick finds an MBResult Tag or Escape sets Cancel.
		/// </summary>
		internal MBResult MessageBoxResult;
		private string[] BtnsS_;
		private MBResult[] ResS_;
		/// <summary>
		/// Read-only views of the captions and results Prepare chose, in the order BtA, BtB, BtC.
		/// </summary>
		internal string[] BtnsS { get => BtnsS_; }
		internal MBResult[] ResS { get => ResS_; }

		//━━━━━━━━━━━━━━━━━━━━━
		// コンストラクタ。
		internal MsgBoxB( MBData da ) {
			// InitializeComponent must come first, because the font settings and the OnNew hooks
			// below touch the window.
			this.InitializeComponent();
			this.Data = da;
			OpenMsgBoxes.Add( this );

			if( MBFontFamily != null ) FontFamily = MBFontFamily;
			FontWeight = MBFontWeight;

			// The constructor adds the box to OpenMsgBoxes and this handler removes it, so the list
			// holds only open boxes.
			this.Closed += ( s, e ) => OpenMsgBoxes.Remove( this );
			// Both hooks run before MBox sets Owner and calls Prepare. Anything they set that
			// Prepare also assigns, such as Title or Topmost, gets overwritten.
			MBOnNew?.Invoke(this);
			Data?.OnNew?.Invoke(this);
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// [?] をクリックすると、OnHelp を呼ぶ。
		protected override void OnSourceInitialized( EventArgs e ) {
			// The HWND exists at this point but the window is not yet visible, so style changes
			// take effect before the first paint.
			base.OnSourceInitialized( e );
			IntPtr hwnd = new WindowInteropHelper( this ).Handle;

			// 最小化・最大化ボタンを削除する。
			uint style = Util.GetWindowStyle( hwnd );
			// Removes the minimize and maximize buttons from the style read back from the window.
			style &= ~( WS_MINIMIZEBOX | WS_MAXIMIZEBOX );
			NativeMethods.SetWindowLongPtr( hwnd, NativeConstants.GWL_STYLE, style );   // エラーしない。

			// ヘルプボタンを表示する。
			if( Data.OnHelp != null ) {
				// The help button and the hook are added only when OnHelp is set.
				uint exStyle = Util.GetWindowExStyle( hwnd );
				exStyle |= WS_EX_CONTEXTHELP;
				NativeMethods.SetWindowLongPtr( hwnd, NativeConstants.GWL_EXSTYLE, exStyle );

				( ( HwndSource )System.Windows.PresentationSource.FromVisual( this ) ).AddHook( WndHook );
			}
		}
		/// <summary>
		/// The mask drops the low four bits of wParam, which the system may use, before comparing
		/// with SC_CONTEXTHELP. Setting handled skips the default handling of the [?] click and
		/// runs OnHelp instead.
		/// </summary>
		private IntPtr WndHook( IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled ) {
			if( msg == 0x0112 && ( wParam.ToInt32() & 0xfff0 ) == 0xf180 ) {        // WM_SYSCOMMAND, SC_CONTEXTHELP
				if( Data.OnHelp != null ) {
					Data.OnHelp();
					handled = true;
				}
			}
			return IntPtr.Zero;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		//　メッセージ・ボックスの表示。

		//─────────────────────
		// MBox(MBData)

		// msg              n/null	msgbox に表示するメッセージ。
		// btns				MBBtns.OK	ボタンの種類。
		// icon				MBImageDefault	イメージ。
		// btnD				MBDBtn.Bt1	デフォルトボタン。
		// owner            null	オーナー。
		// wiMax            MBWiMaxDefault		メッセージの幅の最大。
		// title            MBTitleDefault, ""	表題。

		//━━━ 共通の静的関数。 ━━━

		//─────────────────────
		// MBox 静的。
		internal static MBResult MBox( string msg ) => MBox( new MBData { Msg = msg } );
		/// <summary>
		/// Each overload only fills an MBData record. Unset fields keep their defaults: Btns OK,
		/// MsgImg null (so MBImageDefault applies), BtnD Bt1 and Owner null.
		/// </summary>
		internal static MBResult MBox( string msg, MBBtns btns ) => MBox( new MBData { Msg = msg, Btns = btns } );
		internal static MBResult MBox( string msg, MBImage img ) => MBox( new MBData { Msg = msg, MsgImg = img } );
		internal static MBResult MBox( string msg, MBBtns btns, MBImage img ) => MBox( new MBData { Msg = msg, Btns = btns, MsgImg = img } );
		internal static MBResult MBox( string msg, MBBtns btns, MBDBtn btnD ) => MBox( new MBData { Msg = msg, Btns = btns, BtnD = btnD } );
		internal static MBResult MBox( string msg, MBBtns btns, MBImage? img, MBDBtn btnD ) => MBox( new MBData { Msg = msg, Btns = btns, MsgImg = img, BtnD = btnD } );

		internal static MBResult MBox( string msg, string title ) => MBox( new MBData { Msg = msg, Title = title } );
		internal static MBResult MBox( string msg, string title, MBBtns btns ) => MBox( new MBData { Msg = msg, Title = title, Btns = btns } );
		internal static MBResult MBox( string msg, string title, MBBtns btns, MBImage img ) => MBox( new MBData { Msg = msg, Title = title, Btns = btns, MsgImg = img } );
		internal static MBResult MBox( string msg, string title, MBBtns btns, MBDBtn btnD ) => MBox( new MBData { Msg = msg, Title = title, Btns = btns, BtnD = btnD } );
		internal static MBResult MBox( string msg, string title, MBBtns btns, MBImage img, MBDBtn btnD ) => MBox( new MBData { Msg = msg, Title = title, Btns = btns, MsgImg = img, BtnD = btnD } );


		// Owner 指定。
		internal static MBResult MBox( Window owner, string msg ) => MBox( new MBData { Owner = owner, Msg = msg } );
		internal static MBResult MBox( Window owner, string msg, MBBtns btns ) => MBox( new MBData { Owner = owner, Msg = msg, Btns = btns } );
		internal static MBResult MBox( Window owner, string msg, MBImage img ) => MBox( new MBData { Owner = owner, Msg = msg, MsgImg = img } );
		internal static MBResult MBox( Window owner, string msg, MBBtns btns, MBImage img ) => MBox( new MBData { Owner = owner, Msg = msg, Btns = btns, MsgImg = img } );
		internal static MBResult MBox( Window owner, string msg, MBBtns btns, MBDBtn btnD ) => MBox( new MBData { Owner = owner, Msg = msg, Btns = btns, BtnD = btnD } );
		internal static MBResult MBox( Window owner, string msg, MBBtns btns, MBImage? img, MBDBtn btnD ) => MBox( new MBData { Owner = owner, Msg = msg, Btns = btns, MsgImg = img, BtnD = btnD } );

		internal static MBResult MBox( Window owner, string msg, string title ) => MBox( new MBData { Owner = owner, Msg = msg, Title = title } );
		internal static MBResult MBox( Window owner, string msg, string title, MBBtns btns ) => MBox( new MBData { Owner = owner, Msg = msg, Title = title, Btns = btns } );
		internal static MBResult MBox( Window owner, string msg, string title, MBBtns btns, MBImage img ) => MBox( new MBData { Owner = owner, Msg = msg, Title = title, Btns = btns, MsgImg = img } );
		internal static MBResult MBox( Window owner, string msg, string title, MBBtns btns, MBDBtn btnD ) => MBox( new MBData { Owner = owner, Msg = msg, Title = title, Btns = btns, BtnD = btnD } );
		internal static MBResult MBox( Window owner, string msg, string title, MBBtns btns, MBImage img, MBDBtn btnD ) => MBox( new MBData { Owner = owner, Msg = msg, Title = title, Btns = btns, MsgImg = img, BtnD = btnD } );

		/// <summary>
		/// The order matters. The constructor runs the OnNew hooks, and Owner is set before Prepare
		/// because Prepare reads it for topmost and CenterOwner placement.
		/// </summary>
		internal static MBResult MBox( MBData da ) {
			MsgBoxB mbox = new MsgBoxB( da );

			mbox.Owner = da.Owner;

			// ウィンドウの準備。
			mbox.Prepare();

			if( mbox.Data.Show ) {
				if( da.Modal ) {
					// ShowDialog blocks until the box closes, so the result is final when it is
					// returned.
					mbox.ShowDialog();
					return mbox.MessageBoxResult;
				} else {
					// A modeless box returns None at once. Its result can only be read from the
					// box itself, for example through an OnNew hook.
					mbox.Show();
				}
			}
			return MBResult.None;
		}

		//─────────────────────
		bool ShowIcon_;
		/// <summary>
		/// Hiding the icon saves it in IconSave and clears Icon, and showing it restores IconSave
		/// when Icon is null.
		/// </summary>
		bool ShowIcon { get => ShowIcon_; set { if( value ) { if( Icon == null ) this.Icon = IconSave; } else { if( Icon != null ) IconSave = Icon; Icon = null; } ShowIcon_ = value; } }
		ImageSource IconSave;

		//─────────────────────
		// ウィンドウの準備。
		private void Prepare() {

			// The first non-null of the per-call value, the static default and the current window
			// value wins.
			ShowInTaskbar = Data?.ShowInTaskbar ?? MBShowInTaskbar ?? ShowInTaskbar;
			Title = Data.Title ?? MBTitleDefault ?? "";

			// TopMostをするか。
			MBTopZ topZ = Owner != null && Util.IsTopMost( this.Owner ) ? MBTopZ.TopMost : Data != null && Data.TopZ != null ? Data.TopZ.Value : MBTopmost;
			if( topZ == MBTopZ.Show || topZ == MBTopZ.TopMost ) Topmost = true;
			if( topZ == MBTopZ.Show ) {
				Loaded += ( s, e ) => Topmost = false;
			}

			// タイトルバーのアイコンを表示をするか。
			if( MBIconTitle_ != null ) Icon = MBIconTitle_;
			ShowIcon = MBIconTitle_ != null;

			// データ。
			MBImage imgF = Data.MsgImg ?? MBImageDefault;
			// imgF keeps the NoSound bit for the sound test, and img strips it for indexing the
			// arrays.
			MBImage img = imgF & ~MBImage.NoSound;
			if( img != MBImage.None ) {
				int imgI = ( int )img;

				// サウンドを鳴らすか。
				if( !imgF.HasFlag( MBImage.NoSound ) ) {
					Sounds[imgI].Play();
				}

				// ビットマップをまだ作ってなかったら作る。
				ref BitmapSource bs = ref MsgBmps[imgI];
				if( bs == null ) {
					bs = Util.ShStockIconBitmap( Siids[imgI], false );
				}
				MsgImg.Source = bs;

			} else {
				// With no image, the image element is collapsed instead of left empty.
				MsgImg.Visibility = Visibility.Collapsed;
			}

			// メッセージ。
			MsgA.Text = Data.Msg;

			// A null message collapses its block, while an empty string still shows.
			MsgB.Text = Data.MsgB;
			if( Data.MsgB == null ) MsgB.Visibility = Visibility.Collapsed;

			MsgC.Text = Data.MsgC;
			if( Data.MsgC == null ) MsgC.Visibility = Visibility.Collapsed;

			MsgD.Text = Data.MsgD;
			if( Data.MsgD == null ) MsgD.Visibility = Visibility.Collapsed;

			TbMsg.Text = Data.TBox;

			// The text box appears whenever TBox is non-null. InputText passes "" at least, so its
			// box always shows.
			TbMsg.Visibility = Data.TBox != null ? Visibility.Visible : Visibility.Collapsed;

			// ボタン。
			switch( Data.Btns ) {
				case MBBtns.OKCancel:
					// Each standard set pairs captions with results by index, for example
					// YesNoCancel gives Yes, No and Cancel.
					BtnsS_ = MBMnemonic ? new string[] { "_OK", "キャンセル (_C)" } : new string[] { "OK", "キャンセル" };
					ResS_ = new[] { MBResult.OK, MBResult.Cancel };
					break;
				case MBBtns.YesNo:
					BtnsS_ = MBMnemonic ? new string[] { "はい (_Y)", "いいえ (_N)" } : new string[] { "はい", "いいえ" };
					ResS_ = new[] { MBResult.Yes, MBResult.No };
					break;
				case MBBtns.RetryCancel:
					BtnsS_ = MBMnemonic ? new string[] { "再試行 (_R)", "キャンセル (_C)" } : new string[] { "再試行", "キャンセル" };
					ResS_ = new[] { MBResult.Retry, MBResult.Cancel };
					break;
				case MBBtns.YesNoCancel:
					BtnsS_ = MBMnemonic ? new string[] { "はい (_Y)", "いいえ (_N)", "キャンセル (_C)" } : new string[] { "はい", "いいえ", "キャンセル" };
					ResS_ = new[] { MBResult.Yes, MBResult.No, MBResult.Cancel };
					break;
				case MBBtns.AbortRetryIgnore:
					BtnsS_ = MBMnemonic ? new string[] { "中止 (_A)", "再試行 (_R)", "無視 (_I)" } : new string[] { "中止", "再試行", "無視" };
					ResS_ = new[] { MBResult.Abort, MBResult.Retry, MBResult.Ignore };
					break;
				// A Custom set must have one to three captions. A supplied ResS must match that
				// length, or an exception is thrown.
				case MBBtns.Custom:
					BtnsS_ = Data.BtnsS;
					ResS_ = Data.ResS;
					if( BtnsS_ == null ) throw new ArgumentNullException( "MBox(): BtnsS_ が null。" );
					int len = BtnsS_.Length;
					if( len == 0 || len > 3 ) throw new Exception( "MBox(): BtnsS_.Length 不正。" );
					if( ResS_ == null ) {
						// With no ResS, results are assigned by count: one caption gives OK; two
						// give OK and Yes; three give OK, Yes and No.
						ResS_ = len == 1 ? new[] { MBResult.OK } : len == 2 ? new[] { MBResult.OK, MBResult.Yes } : new[] { MBResult.OK, MBResult.Yes, MBResult.No };
					} else {
						if( ResS_.Length != len ) throw new Exception( "MBox(): ResS_.Length != BtnsS_.Length。" );
					}
					break;
				default:
					BtnsS_ = new[] { MBMnemonic ? "_OK" : "OK" };
					ResS_ = new[] { MBResult.OK };
					break;
			}
			// len2 also drives the focus step below. With no text box, BtnD picks the focused
			// button, for example Bt3 with two buttons falls back to BtA. With a text box, the
			// text box takes focus.
			int len2 = BtnsS_.Length;
			ShBt( BtA, 0 );
			ShBt( BtB, 1 );
			ShBt( BtC, 2 );
			// Buttons past len2 are collapsed. A shown button gets its caption and keeps its
			// MBResult in Tag for BtClick.
			void ShBt( Button bt, int n ) {
				bool show = len2 > n;
				bt.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
				if( !show ) return;

				bt.Content = BtnsS_[n];
				bt.Tag = ResS_[n];
			}

			// フォーカスを移す。
			(Data.TBox == null ?
					len2 <= 1 || ( int )Data.BtnD >= len2 ? BtA : new[] { BtA, BtB, BtC }[( int )Data.BtnD]
				:	( UIElement )TbMsg
			).Focus();

			// メッセージの横の長さの最大。
			double wiMax = Data.WiMax > 0 ? Data.WiMax : MBWiMaxDefault;
			MsgA.MaxWidth = wiMax;
			MsgB.MaxWidth = wiMax;
			MsgC.MaxWidth = wiMax;
			MsgD.MaxWidth = wiMax;

			// メッセージの横の長さ、高さ。
			if( Data.SViewerWi > 0 ) {
				// A fixed width or height on the scroll viewer turns on its scroll bar in that
				// direction only.
				SViewer.Width = Data.SViewerWi;
				SViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			}
			if( Data.SViewerHe > 0 ) {
				SViewer.Height = Data.SViewerHe;
				SViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			}

			// 表示する場所。
			Rect wa = SystemParameters.WorkArea;
			object pos = Data.Pos;
			// A Point places the window manually at those coordinates, in WPF units.
			if( pos is System.Windows.Point pos2 ) {
				this.WindowStartupLocation = WindowStartupLocation.Manual;
				Left = pos2.X;
				Top = pos2.Y;
			} else if( ( pos ??= MBPosDefault ) is MBDlg mOnNew ) {
				// An MBDlg position is a callback that receives the box and places it itself.
				mOnNew( this );
			} else if( pos != null ) {
				if( !( pos is MBPos )) throw new Exception( "Pos is not MBPos.");
				MBPos mPos = ( MBPos )pos;

				if( mPos.HasFlag( MBPos.CenterOwner ) ) {
					// The CenterOwner bit wins when an owner exists. Otherwise it is stripped and
					// the remaining choice applies.
					mPos = Owner != null ? MBPos.CenterOwner : mPos & ~MBPos.CenterOwner;
				}
				switch( mPos ) {
					case MBPos.None:
						break;
					case MBPos.CenterScreen:
						this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
						break;
					case MBPos.CenterOwner:
						this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
						break;
					// Mouse-relative cases run here, and the box's size is known only after
					// layout.
					default:
						// ローディング中に座標を変えると、一瞬変な場所に行くのが見えるので、
						// 座標を位置を極端に離して非表示にしておく。
						this.WindowStartupLocation = WindowStartupLocation.Manual;
						// The box is parked far off-screen until Loaded moves it, so it never
						// flashes at a default spot.
						Left = -30000;
						Top = -30000;

						// The Loaded handler reads ActualWidth and ActualHeight, which are valid
						// only once layout has run.
						this.Loaded += ( s, e ) => {
							if( !NativeMethods.GetCursorPos( out NativeMethods.POINT pt ) ) throw new Exception( "Prepare(): GetCursorPos()\r\n" + Util.sWin32Error() );
							// The window is placed from GetCursorPos, turned from screen pixels
							// into WPF units.
							Point pos3 = PresentationSource.FromVisual( this ).CompositionTarget.TransformFromDevice.Transform( new Point( pt.X, pt.Y ) );

							// カーソルの位置を基準にメッセージボックスの位置を決める。
							Point point = mPos switch {
								MBPos.MouseCenter => new( pos3.X - this.ActualWidth / 2d, pos3.Y - this.ActualHeight / 2d ),
								MBPos.MouseMiddleRight => new( pos3.X - this.ActualWidth, pos3.Y - this.ActualHeight / 2d ),
								MBPos.MouseBottomMiddle => new( pos3.X - this.ActualWidth / 2d, pos3.Y - this.ActualHeight ),
								MBPos.MouseBottomRight => new( pos3.X - this.ActualWidth, pos3.Y - this.ActualHeight ),
								_ => throw new Exception( $"{nameof( Prepare )}(): {mPos}" ),
							};

							// ウィンドウがディスプレイに入っているか調べて調整する。
							Util.AdjustLocation( point, new( this.ActualWidth, this.ActualHeight ), wa, out point );
							// Util.AdjustLocation has already fitted the point against the work
							// area captured before loading.
							this.Left = point.X;
							this.Top = point.Y;
						};
						break;
				}
			}
		}

		//─────────────────────
		// ボタンをクリックした。
		private void BtClick( object sender, RoutedEventArgs e ) {
			// 処理が定義されているか。
			MBDlgOnBtClick a = Data.OnBtClick;
			// A custom click handler replaces the default entirely, so the result is not set and
			// the box is not closed. Its event args are null when Return triggered the click.
			if( a != null ) { a( this, sender, e ); return; }

			// Button
			if( !( sender is Button bt ) ) return;

			// Tag
			MBResult result;
			// A sender that is not a button with an MBResult Tag is ignored.
			if( bt.Tag is MBResult a2 ) { result = a2; } else { return; }

			// 結果をセットする。
			MessageBoxResult = result;

			// ウィンドウを閉じる。
			Close();
		}

		//─────────────────────
		internal static void ClearResource() {
			// Each pass closes the first box. The explicit Remove shrinks the list whether or not
			// the Closed handler ran, so the loop ends.
			while( OpenMsgBoxes.Count != 0 ) {
				MsgBoxB mbox = OpenMsgBoxes[0];
				mbox.Close();
				OpenMsgBoxes.Remove( mbox );
			}
		}

		//─────────────────────
		// キー操作。
		// キーボードが押された。
		private void MsgBoxB_KeyDown( object sender, KeyEventArgs e ) {
			KeyDownProc( e );
		}
		/// <summary>
		/// Only the keys listed below are marked handled; any other key passes through.
		/// </summary>
		private void KeyDownProc( KeyEventArgs e ) {
			ModifierKeys mods = Keyboard.Modifiers;
			Key key = e.Key;

			if( key == Key.Return ) {
				// Return runs BtA's click path, whichever button has focus.
				BtClick( BtA, null );
			} else if( key == Key.Escape ) {
				// Escape yields Cancel even when no Cancel button is shown, for example on a plain
				// OK box.
				this.MessageBoxResult = MBResult.Cancel;
				Close();
			} else if( mods == ModifierKeys.Control && key == Key.C ) {
				CopyText( true );		// Ctrl+C
			} else if( mods == ( ModifierKeys.Control | ModifierKeys.Shift ) && key == Key.C ) {
				CopyImage( true );		// Ctrl+Shift+C
			} else if( key == Key.F1 && Data.OnHelp != null ) {
				Data.OnHelp();
			} else {
				return;
			}
			e.Handled = true;
		}

		// メッセージボックスのテキストをコピーする。
		internal void CopyText( bool sound ) {
			// Copies the plain-text layout built by MsgBoxText and then plays the Information
			// sound if asked.
			Clipboard.SetText( MsgBoxText() );
			if( sound ) Sounds[( int )MBImage.Information].Play();
		}
		// メッセージボックスのテキストを返す。
		private string MsgBoxText() {
			// Visible buttons become bracketed captions with underscores removed, for example "はい
			// (_Y)" becomes "［はい (Y)］". Collapsed buttons give null, which adds nothing when
			// concatenated.
			string BtTxt( Button bt ) =>
				bt.Visibility == Visibility.Visible ?
					"［" + bt.Content.ToString() .Replace("_", "") + "］"
				:
					null;

			// 各文のリストに入れていく。
			List<string> ls = new();

			// When DateTitle is set, the copied title gets the date and time, formatted as
			// yyyy/MM/dd HH:mm:ss.
			string titleS = Data.DateTitle == DateTime.MinValue ? Title : $"{Title} ({Data.DateTitle:yyyy/MM/dd HH:mm:ss})";
			int wiMax = 0;

			// Each "\0" marks a separator row. It is replaced by a rule of dashes only after the
			// widest line is known.
			AddLsIf( titleS );
			ls.Add( "\0" );
			AddLsIf( MsgA );
			AddLsIf( MsgB );
			AddLsIf( MsgC );
			AddLsIf( MsgD );
			AddLsIf( TbMsg );
			// TextBlocks are added one wrapped line at a time. The text box is preceded by a
			// separator and added whole, and a string is added as it is.
			void AddLsIf( object obj ) {
				string s = null;
				if( obj is TextBlock tb ) {
					if( tb.Visibility != Visibility.Visible ) return;
					foreach( string a in Util.GetLinesTextBlock( tb ) ) {
						ls.Add( a );
						wiMax = Math.Max( wiMax, Util.StringWidth.MaxCount( a ) );
					}
					return;
				}
				if( obj is TextBox tbx ) {
					if( tbx.Visibility != Visibility.Visible ) return;
					ls.Add( "\0" );
					s = tbx.Text;
				}
				if( obj is string ) s = (string)obj;
				ls.Add( s );
				wiMax = Math.Max( wiMax, Util.StringWidth.MaxCount( s ) );
			}

			// 「[]　[]　[]」
			string btRow = BtTxt( BtA ) + BtTxt( BtB ) + BtTxt( BtC );

			// 右詰めにして、中央にずらす。
			int btRowCount = Util.StringWidth.Count( btRow );
			wiMax = Math.Max( wiMax, Util.StringWidth.MaxCount( btRow ) );
			int wiMaxB = wiMax > 100 ? 100 : wiMax;
			int wiSa = wiMaxB - btRowCount;
			if( wiSa > 0 ) btRow = new string( ' ', wiSa ) + btRow;
			ls.Add( "\0" );
			ls.Add( btRow );

			string hr = new string( '-', wiMaxB );

			// Every separator becomes the same rule, and the text ends with a line break.
			return string.Join( "\r\n", ls ) .Replace( "\0", hr ) + "\r\n";
		}

		// メッセージボックスをコピーする。
		internal void CopyImage( bool sound ) {
			// The bitmap takes the window's size truncated to whole units.
			int width = ( int )this.ActualWidth;
			int height = ( int )this.ActualHeight;
			IntPtr hwnd = new WindowInteropHelper( this ).Handle;
			using( Bitmap bitmap = new Bitmap( width, height ) ) {
				using( Graphics g = Graphics.FromImage( bitmap ) ) {
					IntPtr hdc = g.GetHdc();
					// PrintWindow draws the window into the bitmap's device context. The HDC is
					// released before the bitmap is read, and a failed print leaves the clipboard
					// untouched and plays no sound.
					bool a = NativeMethods.PrintWindow( hwnd, hdc, 0 );
					g.ReleaseHdc( hdc );
					if( !a ) return;

					Clipboard.SetImage( Util.ImageSourceFromBitmap( bitmap ) );
				}
			}
			if( sound ) Sounds[( int )MBImage.Information].Play();
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// マウス。

		// LeftButtonDownイベント。
		private void ControlMouseLeftButtonDown( object sender, MouseButtonEventArgs e ) {
			// ドラッグ開始。
			if( MBDrag ) WinImage.MainWindow.DoDragDrop( this, MsgBoxText(), DragDropEffects.Copy );
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// 文字入力。

		// 文字入力ボックスを開く。
		internal static bool InputText( Window owner, string msg, string tbx, MBImage img, object pos, Func<string, MsgBoxB, bool> test, out string text ) {

			// ダイアログを作成する。
			MBData de = new MBData {
				Owner = owner,
				Msg = msg,
				TBox = tbx ?? "",
				Btns = MBBtns.OKCancel,
				MsgImg = img,
				Pos = pos,
				OnNew = mb => {
					// 結果を入れる。
					mb.Closing += ( sender, e ) => {
						// This Closing handler runs on every close attempt, whatever triggered it.
						MsgBoxB msgbox = ( MsgBoxB )sender;
						string a = msgbox.TbMsg.Text;
						// The text is stored before validation, so the caller receives it even
						// after Cancel or Escape.
						msgbox.Data.Tag = a;
						// Only an OK close is checked, and a test returning false cancels the
						// close so the box stays open for correction.
						if( msgbox.MessageBoxResult == MBResult.OK && test != null ) {
							if( !test.Invoke( a, msgbox ) ) {
								e.Cancel = true;
								return;
							}
						}
					};
				}
			};

			// 文字入力ボックスを開く。
			bool b = MBox( de ) == MBResult.OK;

			// TextBox データを返す。
			text = ( string )de.Tag;

			// True only when the box closed with OK, which means the text passed any test.
			return b;
		}
	}
}
