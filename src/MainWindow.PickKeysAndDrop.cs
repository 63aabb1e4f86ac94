/*
 * Handles several MainWindow concerns: the CIEDE2000 weight dialog, showing and hiding the
 * MakeColor window, the screen area beside which dialogs are placed, colour brushes, the status
 * line, keyboard control while picking or measuring, measurement unit coefficients, DPI
 * conversion, cursor hit tests, single image file drops, and a check after the window moves. Much
 * of it is static and shares process-wide state such as Stgs, LsMain, MakeColor, ColorList,
 * MoniInfo and PickMeasure. Key handling is split: PickMeasurePreviewKeyDown acts at once on help,
 * arrow and undo keys, and only records any other key, which PickMeasurePreviewKeyUp passes to
 * PickMeasurePreviewKeyProc if it is released before the recorded deadline.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Win32;
using System.IO;
using Library;

namespace WinImage
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Opens a dialog with the three current weights in its text box. The OK handler parses and
		/// checks them, stores them in Stgs, rebuilds CompCieDe2000 and refreshes the menu tooltip
		/// in every main window. A validation error shows a message and returns without closing, so
		/// the user can correct the input.
		/// </summary>
		void CieDe2000KLCHClick( object sender, RoutedEventArgs e )
		{
			Window owner = ( CArg.Cmd == ECmd.MakeColor ? MakeColor : this );
			string msg = "CIEDE2000 による色差計算での重み係数を入力します。\n\n" +
				"（注意）通常は変更しないこと、変更する場合は算出式を理解した上で行うことを勧めます。" +
				"値の範囲が変わる等、不整合を生じる恐れがあります。\n\n" +
				"重み係数は、明度差、彩度差、色相差、に対する値を順に ,(コンマ) で区切って指定します。\r\n" +
				"空白にすると既定値「1, 1, 1」に戻します。";
			// G4 keeps at most four significant digits, so 1 shows as "1" and 0.123456 as
			// "0.1235".
			string tbox = string.Format( "{0:G4}, {1:G4}, {2:G4}", Stgs.CieDe2000KL, Stgs.CieDe2000KC, Stgs.CieDe2000KH );

			MsgBoxB.MBData data = new()
			{
				Owner			= owner,
				Msg				= msg,
				TBox			= tbox,
				Btns			= MsgBoxB.MBBtns.OKCancel,
				MsgImg			= MsgBoxB.MBImage.None,
				Pos				= CieDe2000KLCHDlgPos,
				OnBtClick		= ( mb, sndr, ea ) =>
									{
										// Only buttons whose Tag holds an MBResult are handled;
										// any other click leaves the dialog open.
										if ( !( sndr is Button bt && bt.Tag is MsgBoxB.MBResult res ) )
											return;
										if ( res != MsgBoxB.MBResult.OK )
										{
											mb.Close();
											return;
										}
										string tboxText = mb.TbMsg.Text.Trim();
										if ( tboxText == "" )
											tboxText = "1,1,1";
										// The text is split on Seps2 first, and on single spaces
										// if that does not give three items, so "0.5 1 1" is also
										// accepted. Two spaces in a row produce an empty fourth
										// item, which fails the count check.
										string[] vals = tboxText.Split( Seps2 );
										int valsLen = vals.Length;
										if ( valsLen != 3 )
										{
											vals = tboxText.Split( ' ' );
											valsLen = vals.Length;
										}
										if ( valsLen != 3 )
										{
											MsgBoxB.MBox( mb, "入力項目数が不正です。" );
											return;
										}
										double[] outs = new double[] { double.NaN, double.NaN, double.NaN };
										for ( int i = 0 ; i < 3 ; i ++ )
										{
											string inStr = vals[ i ];
											string normStr = Library.Util.NormalizeString( inStr.Trim() );
											double outDbl;
											// An empty item inside a list of three never reaches
											// outs, so outs keeps NaN for it and SetIfFinite
											// leaves that weight unchanged.
											if ( normStr == "" )
											{
												outDbl = double.NaN;
											}
											else if ( !double.TryParse( normStr, NumberStyles.Float, null, out outDbl ) || double.IsNaN( outDbl ) )
											{
												MsgBoxB.MBox( mb, $"{i + 1} 番目の値（{inStr}）が不正です。" );
												return;
											}
											else if ( outDbl <= 0 || outDbl > 1 )
											{
												MsgBoxB.MBox( mb, $"{i + 1} 番目の値（{inStr}）が範囲外です。（範囲 0 < 値 ≦ 1）" );
												return;
											}
											else
											{
												outs[ i ] = outDbl;
											}
										}
										SetIfFinite( outs[ 0 ], ref Stgs.CieDe2000KL );
										SetIfFinite( outs[ 1 ], ref Stgs.CieDe2000KC );
										SetIfFinite( outs[ 2 ], ref Stgs.CieDe2000KH );
										// The comparer is built once from the stored weights, so
										// colour differences only use the new weights after this
										// rebuild.
										CompCieDe2000 = new ColorMine.ColorSpaces.Comparisons.CieDe2000Comparison( Stgs.CieDe2000KL, Stgs.CieDe2000KC, Stgs.CieDe2000KH );
										foreach ( MainWindow mainWin in LsMain )
											mainWin.MenuCieDe2000KLCH.ToolTip = CieDe2000KLCHTip;
										// The OK result is recorded on the box before it closes,
										// because returning from this handler does not close it.
										mb.MessageBoxResult = MsgBoxB.MBResult.OK;
										mb.Close();
									}
			};
			MsgBoxB.MBox( data );
		}
		/// <summary>
		/// Toggles MakeColor: first is true when the window does not exist or is hidden. Holding
		/// Shift while opening swaps Overlap and SideBySide for this one show only; Touch also
		/// becomes Overlap, because every layout other than Overlap maps to Overlap.
		/// </summary>
		void BtMakeColorClick( object sender, RoutedEventArgs e )
		{
			bool first = ( MakeColor == null || !MakeColor.IsVisible );
			// メインウインドウの MakeColor パネル非表示・表示に連動する状態をリバースする
			EDialogLayout layoutWas = Stgs.Layout;
			if ( Keyboard.Modifiers == ModifierKeys.Shift && first )
				Stgs.Layout = ( Stgs.Layout == EDialogLayout.Overlap ? EDialogLayout.SideBySide : EDialogLayout.Overlap );

			// RectArea reads Stgs.Layout inside ShowHideMakeColor, so the swap must happen before
			// this call and be undone right after it.
			ShowHideMakeColor( first );
			Stgs.Layout = layoutWas;

			if ( first )
				MakeColor.Activate();
		}
		/// <summary>
		/// Creates MakeColor on first use and updates the button in every main window before
		/// showing or closing it. When showing, the window is placed next to ColorList alone in the
		/// MakeColor command, or next to this window plus ColorList otherwise. The colour list is
		/// then shown next to MakeColor if the settings ask for it.
		/// </summary>
		private void ShowHideMakeColor( bool show )
		{
			if ( MakeColor == null )
				MakeColor = new MakeColor();

			foreach ( MainWindow win in LsMain )
				win.SetBtMakeColor( show );


			// Runs pending dispatcher work down to Background priority, so the button changes are
			// processed before the window is shown.
			Library.Util.DoEvents( DispatcherPriority.Background );

			if ( show )
			{
				MakeColor.Show( CArg.Cmd == ECmd.MakeColor ? RectArea( ColorList ) : RectArea( this, ColorList ) );
				if ( Stgs.ShowColorListMake )
					if ( ColorList == null || !ColorList.IsVisible )
					{
						Library.NativeMethods.RECT rc = CArg.Cmd == ECmd.MakeColor ? RectArea( MakeColor ) : RectArea( this, MakeColor );
						ShowPickColorList( this, rc );
					}
			}
			else
			{
				MakeColor.Close();
			}
		}
		internal void SetBtMakeColor( bool vis )
		{
			// A null Content leaves room for the icon when icons are enabled; the background marks
			// whether MakeColor is shown.
			CcMakeColor.Content = Stgs.ControlIcon ? null : "色作成";
			BtMakeColor.Background = vis ? BrButtonOn : BrButtonBack;
		}
		/// <summary>
		/// Returns the bounding rectangle of all visible, non-minimized windows passed in, or an
		/// empty RECT in the Overlap layout. For example, windows at (0,0)-(400,300) and
		/// (400,0)-(800,600) give (0,0)-(800,600).
		/// </summary>
		internal static Library.NativeMethods.RECT RectArea( params Window[] wins )
		{
			Library.NativeMethods.RECT rcArea = new();
			if ( Stgs.Layout == EDialogLayout.Overlap )
				return rcArea;

			foreach ( Window win in wins )
			{
				if ( win == null || !win.IsVisible || win.WindowState == WindowState.Minimized )
					continue;

				int left = 0, right = 0, top = 0, bottom = 0;
				if ( Stgs.Layout == EDialogLayout.Touch )
				{
					// In the Touch layout the DWM extended frame bounds are used, converted from
					// physical pixels to WPF units by DpiUnSInt. A result of 0 is S_OK; any other
					// value is written to the status line, and the WPF bounds are used instead.
					int res = Library.NativeMethods.DwmGetWindowAttribute( (new WindowInteropHelper(win)).Handle, Library.NativeMethods.DWMWA.EXTENDED_FRAME_BOUNDS, out Library.NativeMethods.RECT rcExtend, SzRECT );
					if ( res == 0 )
					{
						Library.NativeMethods.RECT extend = new()
							{ Left = DpiUnSInt( rcExtend.Left ), Right = DpiUnSInt(rcExtend.Right), Top = DpiUnSInt(rcExtend.Top), Bottom = DpiUnSInt(rcExtend.Bottom) };
						left	= extend.Left;
						top		= extend.Top;
						right	= left + extend.Width;
						bottom	= top + extend.Height;
					}
					else
						MainWin0.WriteStatus( "DwmGetWindowAttribute() " + Library.Util.sWin32Error( res ), true, true );
				}
				// Equal left and right means DWM was not used, failed or returned no width, so the
				// WPF position and size are rounded and used.
				if ( left == right )
				{
					left	= (int)Math.Round(win.Left);
					top		= (int)Math.Round(win.Top);
					right	= (int)Math.Round(win.Left + win.ActualWidth);
					bottom	= (int)Math.Round(win.Top + win.ActualHeight);
				}
				// A zero width marks the area as not yet set, so the first window seeds it and
				// later ones extend it.
				if ( rcArea.Width == 0 )
					rcArea = new() { Left = left, Right = right, Top = top, Bottom = bottom };
				else
				{
					rcArea.Left		= Math.Min( rcArea.Left,	left );
					rcArea.Top		= Math.Min( rcArea.Top,		top );
					rcArea.Right	= Math.Max( rcArea.Right,	right );
					rcArea.Bottom	= Math.Max( rcArea.Bottom,	bottom );
				}
			}
			return rcArea;
		}
		internal static void HideColorListIf()
		{
			if ( ColorList == null || !ColorList.IsVisible )
				return;

			// The list stays visible while colour picking with ShowColorListPick set, or while
			// MakeColor is visible with ShowColorListMake set; otherwise it is hidden.
			if ( !( PickMeasure.HasFlag( EPickMeasure.Color ) && Stgs.ShowColorListPick ) &&
				// 色作成時は
				!( MakeColor?.IsVisible == true && Stgs.ShowColorListMake ) )
					ColorList.Hide();
		}
		private void SetForeBack()
		{
			//(2022/07/24) 万が一、Alpha 値が指定されたら 0xFF に変更する（不透明が前提）
			int foreArgb = Stgs.Foreground | unchecked( (int)0xFF000000 );
			int backArgb = Stgs.Background | unchecked( (int)0xFF000000 );
			int imgBack = Stgs.ImageBack | unchecked( (int)0xFF000000 );
			Foreground = new SolidColorBrush( Library.Util.FromArgb( foreArgb ) );
			Background = new SolidColorBrush( Library.Util.FromArgb( backArgb ) );
			// When the image backdrop equals the window background, the same brush object is
			// shared instead of creating a second one.
			GridWinImg.Background = ( imgBack == backArgb ) ? Background : new SolidColorBrush( Library.Util.FromArgb( imgBack ) );
			MakeColor?.BackgroundChanged();
		}
		void MenuResetStatus( object sender, RoutedEventArgs e )
		{
			ClearStatus( false );
		}
		void CcStatusDoubleClick( object sender, MouseButtonEventArgs e )
		{
			ClearStatus( false );
		}
		/// <summary>
		/// Both handlers above pass false, so they clear the visible status and error icon but keep
		/// LsStatus and the tooltip lines.
		/// </summary>
		void ClearStatus( bool clearLog )
		{
			SetTblkStatusText( null );
			TblkError.Visibility = Visibility.Collapsed;
			if ( clearLog )
			{
				LsStatus.Clear();
				foreach ( TextBlock tblk in SpStatusTt.Children )
					tblk.Visibility = Visibility.Collapsed;
			}
		}
		// ユーザー定義色 ファイル
		internal static CColorDict UserDict( char id )
		{
			// Any id other than 'C', 'B' or 'A' returns null.
			return id == 'C' ? Stgs.ColorDictC :
				id == 'B' ? Stgs.ColorDictB :
				id == 'A' ? Stgs.ColorDictA : null;
		}
		private void CbCaptureSelectionChanged( object sender, SelectionChangedEventArgs e )
		{
			// The warning applies only to PrintWindow capture under DPI scaling, and only after the
			// window is shown, so loading settings does not trigger it.
			if ( CmCapture.SelectedIndex != (int)ECapture.PrintWindow || !DpiScaling || !Shown )
				return;
			// If the user does not confirm, the selection reverts to CapturePrev.
			if ( Library.MsgBoxB.MBox( this, "（注意）DPI スケーリングが設定されています。\nこの場合、PrintWindow では画像は拡大されます。\n継続して良いですか。", Library.MsgBoxB.MBBtns.OKCancel ) != MsgBoxB.MBResult.OK )
				CaptureIndex = (int)CapturePrev;
		}
		internal static string UserDictName( char id )
		{
			// Callers must pass 'A', 'B' or 'C', because a null dictionary is dereferenced here.
			return UserDict( id ).Name;
		}
        /// <summary>
        /// Static handler shared by the windows. Help, arrow and Back/B keys act on key-down and
        /// are marked handled. Any other key is only recorded with a deadline cdDownKey seconds
        /// ahead, and is left unhandled so it still reaches other handlers. Keys typed into text
        /// boxes and menu items are ignored so normal editing works.
        /// </summary>
        internal static void PickMeasurePreviewKeyDown( object sender, KeyEventArgs e )
        {
			EHelp HelpTarget()
			{
				return CArg.Cmd == ECmd.PickColor ? EHelp.PickColorArg : ( PickMeasure.HasFlag( EPickMeasure.Measure ) ? EHelp.Measure : EHelp.PickColor );
			}
            if ( e.Source is TextBox || e.Source is MenuItem )
				return;

            ModifierKeys modkeys = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = ( modkeys == ModifierKeys.Alt ) ? e.SystemKey : e.Key;
			// Status messages go to MainWinPm when it is set, otherwise to the window that
			// contains the sender.
			MainWindow mainWin = MainWinPm ?? ( (MainWindow)Window.GetWindow( (DependencyObject)sender ) );
			switch ( key )
			{
				case Key.F1:
					ShowHelp( HelpTarget(), modkeys == ModifierKeys.Shift );
					break;

				// Shift+Oem2 is the "?" key on US layouts; Oem2 without Shift falls through
				// unhandled.
				case Key.Oem2:
					if ( modkeys != ModifierKeys.Shift )
						return;
					ShowHelp( HelpTarget(), false );
					break;

				case Key.Left:
				case Key.Up:
				case Key.Right:
				case Key.Down:
				{
					// The step per key press is ciMoveShift with Shift, ciMoveCtrl with Ctrl, 1
					// with no modifier, and 0 for any other combination, which leaves the key
					// unhandled. For example, Right with no modifier moves the cursor from
					// (100,200) to (101,200) in screen pixels.
					int offsetXY = (	modkeys == ModifierKeys.Shift	? ciMoveShift :
										modkeys == ModifierKeys.Control	? ciMoveCtrl :
										modkeys == ModifierKeys.None	? 1 : 0 );
					if ( offsetXY == 0 )
						return;
					
					NativeMethods.POINT curPos;
					if ( !NativeMethods.GetCursorPos( out curPos ) )
					{
						int err =  Marshal.GetLastWin32Error();
						string errStr = $"GetCursorPos(): " + Library.Util.sWin32Error( err );
						if ( CMy.DevEnv )
							Library.MsgBoxB.MBox( "DEV PickMeasurePreviewKeyProc(): " + errStr );
						mainWin.WriteStatus( errStr, true, true );
						// break, not return, so the key is still marked handled after the error is
						// reported.
						break;
					}
					int posX = curPos.X;
					int posY = curPos.Y;
					switch ( key )
					{
						case Key.Up:		posY -= offsetXY;	break;
						case Key.Down:		posY += offsetXY;	break;
						case Key.Left:		posX -= offsetXY;	break;
						case Key.Right:		posX += offsetXY;	break;
					}
					NativeMethods.SetCursorPos( posX, posY );
					break;
				}
				case Key.Back:
				case Key.B:
					// Back and B call MeasIntegBack only in measure mode, and not in the PickColor
					// command.
					if ( CArg.Cmd != ECmd.PickColor && PickMeasure.HasFlag( EPickMeasure.Measure ) )
						MeasIntegBack();
					break;

				// Only the last key pressed is remembered, and pressing a key again moves the
				// deadline.
				default:
					DownKey = key;
					DownKeyD = DateTime.Now.AddSeconds( cdDownKey );
					return;
			}
			e.Handled = true;
        }
        internal static void PickMeasurePreviewKeyUp( object sender, KeyEventArgs e )
        {
			if ( e.Source is TextBox || e.Source is MenuItem )
				return;
			// Acts only on release of the same key that was last recorded, and only before its
			// deadline; a held key that is released late does nothing.
			if ( e.Key != DownKey || DateTime.Now > DownKeyD )
				return;
			PickMeasurePreviewKeyProc( false, sender, e );
		}
        private static void PickMeasurePreviewKeyProc( bool down, object sender, KeyEventArgs e )
        {
			MainWindow mainWin = MainWinPm ?? ( (MainWindow)Window.GetWindow( (DependencyObject)sender ) );
			ModifierKeys modkeys = Keyboard.Modifiers;
            Key key = ( modkeys == ModifierKeys.Alt ) ? e.SystemKey : e.Key;

            switch ( key )
			{
				case Key.Escape:
					SetPickMeasureOff();
					break;

				case Key.Return:
				case Key.Space:
					// Return within 0.3 seconds of the ColorMoniStg time is ignored. Otherwise
					// Return or Space sends a left click at the current cursor position.
					if ( key == Key.Return && DateTime.Now < ColorMoniStg.AddSeconds( 0.3 ) )
						break;
					if ( NativeMethods.GetCursorPos( out NativeMethods.POINT menuPoint ) )
						Library.Util.MouseClick( Library.Util.EMouse.Left, menuPoint.X, menuPoint.Y );
					break;

				case Key.C:
				{
					if ( CArg.Cmd == ECmd.PickColor )
						break;
					string status = null;
					bool error = true;
					// Only C and Ctrl+C copy; other modifiers, or a mode without Color or
					// MakeColor, leave the key unhandled.
					if ( modkeys != ModifierKeys.None && modkeys != ModifierKeys.Control )
						return;
					if ( !PickMeasure.HasFlag( EPickMeasure.Color ) && !PickMeasure.HasFlag( EPickMeasure.MakeColor ) )
						return;
					string txt = ColorMoniText( true );
					bool multiLine = ( txt.IndexOf( '\n' ) >= 0 );
					// Multi-line text gets a trailing CRLF so its last line ends like the others;
					// only single-line text is repeated in the status message.
					if ( multiLine )
						txt += "\r\n";
					error = !ClipboardSetText( txt, "色値のコピー失敗。", mainWin, false );
					if ( !error )
					{
						// Masking out the header bits tells whether the monitor shows a position
						// or a colour value, and the message word is chosen from that.
						string what = ( (Stgs.ColorMoni.Value & ~EColorV.HeaderMask ) == EColorV.Position ) ? "位置" : "色値";
						status = $"{what}" + ( multiLine ? null : $" {txt} " ) + "をコピーしました。";
						mainWin.WriteStatus( status, error, true );
					}
				}
				break;

				case Key.E:
					if ( CArg.Cmd == ECmd.PickColor )
						break;
					mainWin.BtMeasureClick( null, null );
					break;

				case Key.L:
					if ( CArg.Cmd == ECmd.PickColor )
						break;
					SwitchShowHideColorList( sender );
					break;

				case Key.P:
					if ( CArg.Cmd != ECmd.PickColor )
					{
						// MakeColor
						RoutedEventHandler hand = PickMeasure.HasFlag( EPickMeasure.MakeColor ) ? new RoutedEventHandler( MakeColor.BtPickColorClick ) : mainWin.BtPickColorClick;
						hand( null, null );
					}
					break;

				case Key.F4:
				// F4 and System are marked handled without any action.
				case Key.System:
					break;

				default:
					return;
			}
			e.Handled = true;
		}
		private void BtMeasureClick( object sender, RoutedEventArgs e )
		{
			// If this window already owns exactly Measure, ShowMove and Direct, measuring is
			// switched off. Otherwise that mode is set on this window, including when another
			// window owns it.
			EPickMeasure status = ( PickMeasure != ( EPickMeasure.Measure | EPickMeasure.ShowMove | EPickMeasure.Direct ) || MainWinPm != this ? EPickMeasure.Measure | EPickMeasure.ShowMove | EPickMeasure.Direct : EPickMeasure.Off );
			SetPickMeasure( this, status );
		}
		private void MenuMeasureClick( object sender, RoutedEventArgs e )
		{
			string mcVal = Stgs.MeasCoefTextValue();
			string unit = Stgs.MeasCoef == EMeasCoef.Other ? "（なし）" : Stgs.MeasCoefUnit( false, false );
			// 長さの単位、ディスプレイの情報
			string msg = "単位、または、指定の長さに換算するための係数を入力します。\r\n\r\n" +

				"(1) 長さを指定単位にする場合\r\n" +
				"    pixel, mm, cm, inch, point の何れかを入力。\r\n" +
				"    先頭の 1 文字でも OK（Point は pt）。下記（参考 1）参照。\r\n" +

				"(2) 長さを「画素数 x A」にする場合\r\n" +
				"    A を入力します。（例えば 5 の場合、10 画素では長さ 50 と表示） \r\n" +

				"(3) 「長さ = 画素数 x A + B」での係数 A, B を指定する場合\r\n" +
				"    A, B を入力します。\r\n" +

				"(4) 上記 (3) で、横(X) と縦(Y) で異なる A, B を指定する場合\r\n" +
				"    Ax, Bx, Ay, By を入力します。\r\n" +

				"\r\n（参考 1）システムが報告したディスプレイのサイズは次の通り。" +
					$"\n{ MoniInfo.Rc.Width:0.#}x{ MoniInfo.Rc.Height:0.#} 画素、{MoniInfo.Width:0.#}x{ MoniInfo.Height:0.#} " +
					$"インチ、対角 { MoniInfo.Diagonal:0.#} インチ\n" +
					$"インチ数の精度はシステムに依存します。事前に確認して必要な場合は (2) 以降で入力することを勧めます。" +
				$"\n（参考 2）現在の値は、係数 " + mcVal + "、単位 " + unit + " です。";
			// For the User and Other coefficients the box starts with the numeric text; for the
			// other kinds it starts with the unit name.
			string tbox = ( Stgs.MeasCoef == EMeasCoef.User || Stgs.MeasCoef == EMeasCoef.Other ) ? Stgs.MeasCoefTextValue() : unit;
			MsgBoxB.MBData msgData = new()
			{
				Owner			= this,
				Msg				= msg,
				TBox			= tbox,
				Btns			= MsgBoxB.MBBtns.OKCancel,
				MsgImg			= MsgBoxB.MBImage.None,
				OnBtClick		= MeasCoefDialogButtonClick
			};
			MsgBoxB.MBox( msgData );
		}
		/// <summary>
		/// Sets the pixel-to-unit factors from the raw DPI at startup, with unit-per-inch divided
		/// by dots per inch. At 96 DPI, Milli gives 25.4/96 ≈ 0.2646 mm per pixel and Point gives
		/// 72/96 = 0.75. Any other kind gives 1, and both offsets become 0.
		/// </summary>
		private static void SetMeasCoefUnit( EMeasCoef mc )
		{
			// 長さ単位を設定する場合の係数。ディスプレイ情報（インチ）に関わらず、既定ディスプレイの解像度情報に従う。

			double xa0 = Stgs.MeasCoefXA, xb0 = Stgs.MeasCoefXB, ya0 = Stgs.MeasCoefYA, yb0 = Stgs.MeasCoefYB;
			double stdA = 1d / DpiRawStartX;
			double stdA2 = 1d / DpiRawStartY;
			Stgs.MeasCoefXA =	mc == EMeasCoef.Inchi	? stdA			:
					mc == EMeasCoef.Point	? stdA * 72		:
					mc == EMeasCoef.Centi	? stdA * 2.54	:
					mc == EMeasCoef.Milli	? stdA * 25.4	: 1;

			Stgs.MeasCoefYA =	mc == EMeasCoef.Inchi	? stdA2			:
					mc == EMeasCoef.Point	? stdA2 * 72	:
					mc == EMeasCoef.Centi	? stdA2 * 2.54	:
					mc == EMeasCoef.Milli	? stdA2 * 25.4	: 1;
			Stgs.MeasCoefXB = Stgs.MeasCoefYB = 0;
			// MeasIntegBackable is reset only when at least one of the four coefficients actually
			// changed.
			if ( Stgs.MeasCoefXA != xa0 || Stgs.MeasCoefXB != xb0 || Stgs.MeasCoefYA != ya0 || Stgs.MeasCoefYB != yb0 )
                Stgs.MeasIntegBackable = 0;
		}
		internal void MenuClearMeasOrgClick( object sender, RoutedEventArgs e )
		{
			ClearMeasOrg();
		}
		/// <summary>
		/// Scale between WPF units and physical pixels when DPI scaling is on. With DpiScaleV 1.5,
		/// DpiSInt(101) gives Math.Round(151.5), which is 152, and DpiUnSInt(150) gives 100.
		/// </summary>
		internal static double DpiScl( double v )		{ return DpiScaling ? v * DpiScaleV : v; }
		internal static int DpiSInt( int v )			{ return DpiScaling ? (int)Math.Round( DpiScl( v ) ) : v; }
		internal static double DpiUnS( double v )		{ return DpiScaling ? v / DpiScaleV : v; }
		internal static int DpiUnSInt( int v )			{ return DpiScaling ? (int)Math.Round( DpiUnS( v ) ) : v; }
		/// <summary>
		/// Returns true when the cursor is inside ColorList, MakeColor or any main window. A failed
		/// GetCursorPos is reported and counted as outside.
		/// </summary>
		internal static bool IsInMouseWinImage( out NativeMethods.POINT pt )
		{
			if ( !NativeMethods.GetCursorPos( out pt ) )
			{
				int err =  Marshal.GetLastWin32Error();
				string errStr = $"GetCursorPos(): " + Library.Util.sWin32Error( err );
				if ( CMy.DevEnv )
					Library.MsgBoxB.MBox( "DEV IsInMouseWinImage(): " + errStr );
				MainWin0.WriteStatus( errStr, true, true );
				return false;
			}

			if ( IsInPoint( ref pt, ColorList ) || IsInPoint( ref pt, MakeColor ) )
				return true;

			foreach ( MainWindow win in LsMain )
				if ( IsInPoint( ref pt, win ) )
					return true;
			return false;
		}
		/// <summary>
		/// The cursor position in physical pixels is converted to WPF units before comparing, with
		/// inclusive edges. With a scale of 1.25, (500,250) becomes (400,200). Hidden, minimized
		/// and maximized windows never match.
		/// </summary>
		internal static bool IsInPoint( ref NativeMethods.POINT pt, Window win )
		{
			if ( win == null || !win.IsVisible || win.WindowState != WindowState.Normal )
				return false;

			double left		= win.Left;
			double right	= win.Left + win.ActualWidth;
			double top		= win.Top;
			double bottom	= win.Top + win.ActualHeight;

			double ptX		= DpiScaling ? DpiUnS( pt.X ) : pt.X;
			double ptY		= DpiScaling ? DpiUnS( pt.Y ) : pt.Y;

			return ( ptX >= left && ptX <= right && ptY >= top && ptY <= bottom );
		}
		private static void SetMonitor()
		{
			// Retries GetCursorPos every 100 ms. After 10 seconds of failures the user is asked
			// whether to continue: No shuts the application down with exit code 1, and Yes starts
			// another 10-second period.
			DateTime expired = DateTime.Now.AddSeconds( 10 );
			NativeMethods.POINT point;
			while ( true )
			{
				if ( NativeMethods.GetCursorPos( out point ) )
					break;
				int err = Marshal.GetLastWin32Error();
				if ( DateTime.Now > expired )
				{
					if ( MsgBoxB.MBox(
						$"マウスカーソルの位置を取得できません。再度試行しますか？\r\n{ 100 } ミリ秒間隔で { 10 } 秒間連続して失敗しました。\r\n\r\nGetCursorPos(): " + Library.Util.sWin32Error( err ),
						MsgBoxB.MBBtns.YesNo ) != MsgBoxB.MBResult.Yes )
					{
						Application.Current.Shutdown( 1 );
						return;
					}
					expired = DateTime.Now.AddSeconds( 10 );
				}
				Library.Util.Delay( 100 ).Wait();
			}
			// Finds the monitor under the cursor and throws if there is none.
			MoniInfo = Library.Util.MoniInfo.MoniInfoPoint( ref point )
							?? throw new Exception( "Monitor not found. (MonitorInfo null)" );
			ref NativeMethods.RECT r = ref MoniInfo.rcMonitor;
			// The speed is a third of the monitor diagonal; for a 1920x1080 monitor that is
			// √4852800 ≈ 2202.9, divided by 3 ≈ 734.3.
			MoveMouse.Speed = Math.Sqrt( r.Width * r.Width + r.Height * r.Height ) / 3;
		}
		//========================================================================================
		// ファイル・ドロップ
		void MainWinDragOver( object sender, DragEventArgs e )
		{
			// While this window is itself the drag source, it returns before setting Effects or
			// Handled.
			if ( DragDropping )
				return;

			string format = DataFormats.FileDrop;
			e.Effects = DragDropEffects.None;
			e.Handled = true;

			if ( !e.Data.GetDataPresent( format ) )
			{
				WriteStatus( "ドラッグオーバー 不可内容", false, false );
				return;
			}
			string[] files = (string[])e.Data.GetData( format, false );
			// Only a single file can be dropped; with several files Effects stays None.
			if ( files.Length != 1 )
				return;
			string file = files[ 0 ];
			string ext = Path.GetExtension( file ).ToLower();

			// A file being dragged out of a main window is accepted and named after that window
			// (CMy.Name, plus its Number unless it is the first window). Any other file is
			// accepted only if its lower-cased extension is in csImageFileExts.
			MainWindow dragWin = LsMain.Find( w => w.DragDropping ); // ドラッグパネルがある場合はそのパネル
			string stat;
			if ( dragWin != null && file == dragWin.DragPath )
			{
				stat = CMy.Name + ( dragWin.First ? null : $"{dragWin.Number}" );
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				bool ok = ( csImageFileExts.IndexOf( ext ) != -1 );
				if ( ok )
					e.Effects = DragDropEffects.Copy;
				stat = ( ok ? null : " 不可形式" ) + " " + file;
			}
			WriteStatus( "ドラッグオーバー " + stat, false, false );
		}
		void MainWinDragLeave( object sender, DragEventArgs e )
		{
			// The status is cleared only when this window is not the drag source and the drag had
			// been accepted.
			if ( DragDropping || e.Effects == DragDropEffects.None )
				return;

			// ステータスが残った場合、クリックで消える
			SetTblkStatusText( null );
		}
		private void MainWindowDrop( object sender, DragEventArgs e )
		{
			// A drop back onto the source window is refused and recorded in DropSelf.
			if ( DragDropping )
			{
				e.Effects = DragDropEffects.None;
				DropSelf = true;
				return;
			}

			string format = DataFormats.FileDrop;
			if ( !e.Data.GetDataPresent( format ) )
				return;

			MainWindow dragWin = LsMain.Find( w => w.DragDropping ); // ドラッグパネルがある場合はそのパネル

			// files: ドロップされたファイルフルパス
			string[] files = (string[])e.Data.GetData( format, false );
			if ( files.Length != 1 )
				return;
			// DropFileLast is stored before the extension check, so it also records files that are
			// then rejected.
			string drop = Stgs.DropFileLast = files[ 0 ];
			string ext = Path.GetExtension( drop ).ToLower();
			if ( csImageFileExts.IndexOf( ext ) == -1 )
				return;

			// Cancels any pending delayed capture, the active timer and the repeat count before
			// the image is replaced.
			StopTimer();

			// A file dragged from a main window is taken over with that window's image and
			// information instead of being read from disk.
			if ( dragWin != null && drop == dragWin.DragPath ) // 自ウインドウからのドロップの場合
			{
				InheritImgAndInfo( dragWin );
				if ( StgsSave.Name != EFileName.Empty && StgsSave.Name != EFileName.None )
					SetBtSaveTip();
				OnPropertyChanged( "ReadyWinImg" );
			}
			else
			{
				MemoryStream mst = null;
				WriteableBitmap bmp = null;
				try
				{
					// The whole file is read into memory first. The WriteableBitmap constructor
					// copies the decoded pixels, so the stream can be disposed when the using
					// block ends.
					using ( mst = new MemoryStream( File.ReadAllBytes( drop ) ) )
					{
						bmp = new WriteableBitmap( BitmapFrame.Create( mst ) );
					}
				}
				catch ( Exception ex )
				{
					WriteStatus( "画像ファイル読み取り失敗。" + ex.Message, true, true );
					return;
				}
				ResetImage( EResetImage.Image | EResetImage.Default );

				BitmapSource fb;
				{ PixelFormat pf = bmp.Format;
					// Formats other than 32 bits per pixel, such as 24-bit RGB or 8-bit indexed,
					// are converted to Bgra32; 32-bit formats are used as they are.
					fb = ( pf.BitsPerPixel != 32 ) ? new FormatConvertedBitmap( bmp, PixelFormats.Bgra32, bmp.Palette, 1 ) : bmp;
				}
				WinImg.Source = fb;
				BmpLast = Library.Util.BitmapFromBitmapSource( fb );
				RectBmp = new() { Left = 0, Right = (int)bmp.Width, Top = 0, Bottom = (int)bmp.Height };
				RectBmpPos = false;

				string status = "画像ファイル・ドロップ " + Path.GetFileName( drop ) + " " +
					( bmp == null ? "null" : $"{RectBmpText()} {bmp.Format}" );
				WriteStatus( status, false, true );

				// The target fields describe the drop as coming from this process, with no window
				// handle and "drop" as its info.
				TgtDate = DateTime.Now;
				TgtHWnd = IntPtr.Zero;
				TgtProcName = CMy.Name;
				TgtProcId = CMy.Proc.Id;
				TgtInfo = "drop";
				OnPropertyChanged( "ReadyWinImg" );
				Pip.UpdateSyncItem();

				if ( StgsSave.Name != EFileName.Empty && StgsSave.Name != EFileName.None )
					SetBtSaveTip();
			}
		}
		/// <summary>
		/// Waits until the window has stayed still for 3 seconds, because each move restarts the
		/// timer. If the window then sits on another monitor whose DPI scale differs by more than
		/// 0.02 (for example 1.0 and 1.5), the user is offered a restart. The timer and its Tick
		/// handler are created only once.
		/// </summary>
		private void MainLocationChanged( object sender, EventArgs e )
		{
			if ( WindowState != WindowState.Normal )
				return;

			if ( TimerLocChanged == null )
			{
				TimerLocChanged = new DispatcherTimer() { Interval = TimeSpan.FromSeconds( 3 ) };
				TimerLocChanged.Tick += ( sndr, ea ) => 
				{
					TimerLocChanged.Stop();

					Library.Util.MoniInfo moniWin = Library.Util.MoniInfo.MoniInfoWin( (new WindowInteropHelper(this)).Handle );
					if ( moniWin != MoniInfo && Math.Abs( moniWin.DpiScale - MoniInfo.DpiScale ) > 0.02 )
					{
						string msg = "ディスプレイの DPI スケールが異なるディスプレイに移動しました。\nウインドウ位置やサイズが正しくないなど機能に制限が生じるため再起動します。";
						if ( Library.MsgBoxB.MBox( this, msg, Library.MsgBoxB.MBBtns.OKCancel ) != MsgBoxB.MBResult.OK )
							return;
						Restart( out string err );
					}
				};
			}
			TimerLocChanged.Stop();
			TimerLocChanged.Start();
		}
		internal void MenuMeasIntegClick( object sender, RoutedEventArgs e )
		{
			PauseMeasInteg( Stgs.MeasInteg );
		}
		internal void MenuMeasResetClick( object sender, RoutedEventArgs e )
		{
			ResetMeasure( true );
		}
		/// <summary>
		/// "Delay cancelled" is written to the status only when the delay timer was actually
		/// running.
		/// </summary>
		private void StopTimer()
		{
			if ( TimerDelay?.IsEnabled == true )
			{
				TimerDelay?.Stop();
				WriteStatus( "「遅れ」中止", false, true );
			}

			CancelTimerActive();

			if ( RepeatIndex != 0 )
				RepeatIndex = 0;
		}
		//========================================================================================
		// CcStatus 上でドラッグしたらエラーアイコン消す
		private void CcStatusMouseDown( object sender, MouseButtonEventArgs e )
		{
			// Records where the press happened and captures the mouse, so later mouse events go to
			// CcStatus even after the pointer leaves it. A left press hides the error icon at
			// once.
			CcStatusMouseDownPos =  e.GetPosition( CcStatus );
			CcStatus.CaptureMouse();
			if ( e.LeftButton == MouseButtonState.Pressed )
				TblkError.Visibility = Visibility.Collapsed;
		}
	}
}
