/*
 * Captures a chosen window, process or desktop area as a bitmap, and handles the main window's
 * active-window wait, DPI restart and panel menus. GetWindowBitmap picks the capture method and
 * rectangle from the settings and the target's state, and may lay a background panel under the
 * target. It then calls GetWindowBitmapBody for the pixels, draws or removes the inactive border,
 * clips to the work area, adds the cursor and cuts the shadow margin with TrimRoundBitmap.
 * GetWindowBitmap fills WinInfo, TopLevel and RcExf, and GetWindowBitmapBody reads WinInfo, so the
 * body must run after them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Library;
using Size = System.Drawing.Size;

namespace WinImage
{
    /// <summary>アプリケーションのメインウインドウ</summary>
    public partial class MainWindow : Window, INotifyPropertyChanged,ICommand
    {
		// ウインドウを取得して印刷する
		private Bitmap GetWindowBitmap(out NativeMethods.RECT rc,out NativeMethods.RECT rcBmp,out string error)
		{
			// Both rectangles are set to RcZero up front, so the out values are defined on every
			// early return that yields a null bitmap.
			rc = rcBmp = RcZero;
			error = null;

			IntPtr hWnd = TgtHWnd;

			// デスクトップ
			TgtDesktop = hWnd == Util.HDesktop.hWnd;
			bool tTray = hWnd == Util.HDesktop.hShell_TrayWnd;
			// A desktop target with a non-empty TgtArea means a selected screen area rather than
			// the whole desktop.
			bool tScreen = TgtDesktop && TgtArea.Width > 0;

			//子ウインドウは直に出力する
			bool child = !TgtDesktop && NativeMethods.GetAncestor(TgtHWnd,NativeMethods.GA.ROOT) != TgtHWnd;
			// A child window, whose root ancestor is another window, is always captured with
			// Direct, whatever the Capture setting.
			ECapture capture = child? ECapture.Direct : Capture;
			// Stacking, background panel and process gathering are switched off for the desktop
			// and the taskbar.
			bool stack = WithStack && !TgtDesktop && !tTray;
			bool plate = WithShadow && !TgtDesktop && !tTray;
			bool tProc = Process && !TgtDesktop && !tTray;
			bool tClient = ClientArea;

			// ウィンドウ情報の取得

			if(!NativeMethods.IsWindowVisible(hWnd))
			{
				error = "ウインドウは非表示です。";
				return null;
			}
			Util.MoniInfo m = Util.MoniInfo.MoniInfoWin(hWnd);
			// The prompt appears only when the monitors differ and their scales differ by more
			// than 0.02, for example 1.25 against 1.5. Cancel returns null with error left null,
			// so the caller gets no message.
			if(m != MoniInfo) if(Math.Abs(m.DpiScale - MoniInfo.DpiScale) > 0.02)
				if(MsgBoxB.MBox(this,
					"対象ウインドウのディスプレイの DPI スケール値が、WinImage の DPI スケール値と異なります。"
					+"位置やサイズの表示など一部の機能が制限されます。",MsgBoxB.MBBtns.OKCancel) != MsgBoxB.MBResult.OK)
				{
					error = null;
					return null;
				}

			// WinInfo is a shared field; GetWindowBitmapBody later reads its rcWindow and rcClient
			// as the origin for Direct and PrintWindow.
			if(!NativeMethods.GetWindowInfo(hWnd,ref WinInfo))
			{
				error = "GetWindowInfo(): "+Util.sWin32Error();
				return null;
			}

			IntPtr topLevel = NativeMethods.GetAncestor(hWnd,NativeMethods.GA.ROOT);
			// When no root ancestor is returned, the window is treated as its own top level.
			if(topLevel==IntPtr.Zero) topLevel = hWnd;

			TopLevel = topLevel==hWnd;
			//子ウインドウは背景を敷かない
			if(!TopLevel) plate = false;


            // fore is read before any activation below and is not refreshed, so the
            // inactive-border step later acts on the state the window had on entry.
            bool fore = NativeMethods.GetForegroundWindow() == topLevel;

            // ウインドウは最小化するか？
            if(((TopLevel?WinInfo.dwStyle:Util.GetWindowStyle(topLevel))
					& WS_MINIMIZE) == WS_MINIMIZE)
            {
				error = "ウインドウは最小化しています。";
                return null;
            }

			//ウインドウをアクティブにする
			if(ActivateS_ && !fore && !child)
			{
				// A failed activation only writes a status line and capture continues; WindowDelay
				// is waited only after a successful one.
				Util.ForegroundWin(topLevel,out string err);
				if(err != null)
				{
					string report = (CMy.DevEnv? "Util.ForegroundWin(): " : null)
						+ err+" "+Util.sWin32Error();
					WriteStatus(report,true,true);
				}
				else if(Stgs.WindowDelay > 0)
						Util.Delay(Stgs.WindowDelay,DispatcherPriority.Background);
			}

			// 敷く背景の大きさを決める

			//影をつける時の影・パネルの大きさ
			bool shadow = plate && ShadowTrim != EShadowTrim.None && TopLevel;
			// With trimming on, the margin is the larger ShadowMax, since TrimRoundBitmap later
			// cuts back to the shadow actually found. Without a panel no margin is added.
			NativeMethods.RECT shadowMax = plate? (shadow? ShadowMax : Shadow): RcZero;

			//元になる矩形
			//24/02/14 DPI125,150 時デスクトップをキャプチャ 子ウインドウは左上が 1 ドット余分
			if(TopLevel)
			{
				// For a top-level window the extended frame bounds from the desktop window manager
				// are used, which is the visible frame without the invisible resize border.
				int tHr = NativeMethods.DwmGetWindowAttribute(hWnd,NativeMethods.DWMWA.EXTENDED_FRAME_BOUNDS
						,out NativeMethods.RECT tExf,NativeMethods.RECT.SizeOf);
				if(tHr != 0)
				{
					error = "DwmGetWindowAttribute(EXTENDED_FRAME_BOUNDS): "+Util.sWin32Error(tHr);
					return null;
				}
				RcExf = tExf;
				rc = tExf;
			}
			else
			{
				rc = WinInfo.rcWindow;
				RcExf = rc;
			}

			//出力されるビットマップの矩形はとりあえず rc と同じに
			rcBmp = tScreen? TgtArea
				: tClient? WinInfo.rcClient
				: capture == ECapture.PrintWindow? WinInfo.rcWindow
				: TopLevel? RcExf.Value
				: WinInfo.rcWindow;

			bool tPrintedBack = false;

			// 出力する矩形
			if(plate || stack || tProc)
			{
				//このウインドウの前面にある他プロセスのウインドウを取得する
				if(tProc)
				{
					// An error that still leaves windows in the list is only reported; capture
					// goes on with the windows found.
					List<CWin> tLs = ProcessWin(hWnd,out string err);
					int tCnt = tLs.Count;
					if(err != null)
					{
						error = "プロセスのウインドウ調査: "+err;
						WriteStatus(error,true,true);
						if(tCnt == 0) return null;
					}
					if(tCnt == 0)
					{
						error = "対象のウインドウを見つけられません。";
						return null;
					}
					ref System.Windows.Rect tRMoni = ref MoniInfo.RectMoni;
					// The loop runs backwards so RemoveAt does not shift the entries still to be
					// visited. Windows lying wholly outside the monitor are dropped.
					for(int ii=tCnt-1;ii>=0;ii--)
					{
						CWin win = tLs[ii];
						ref NativeMethods.RECT tRW = ref win.Rect;
						//P	ワーキング領域からはみ出さない
						if( tRW.Left > tRMoni.Right || tRW.Right < tRMoni.Left
							|| tRW.Top > tRMoni.Bottom || tRW.Bottom < tRMoni.Top)
							{ tLs.RemoveAt(ii); continue;}
							
						// rcBmp grows to the union of all kept windows; for example 100..500
						// joined with 400..700 gives 100..700.
						rcBmp.Left = Math.Min(rcBmp.Left,tRW.Left);
						rcBmp.Top = Math.Min(rcBmp.Top,tRW.Top);
						rcBmp.Right = Math.Max(rcBmp.Right,tRW.Right);
						rcBmp.Bottom = Math.Max(rcBmp.Bottom,tRW.Bottom);

						//重なりを調べる
						if(stack)
						{
							StackRect(win.hWnd,win.hWnd,ref rcBmp,out err);
							if(err != null) WriteStatus("重なり調査: "+err,false,true);
						}
					}
					if(tLs.Count == 0)
					{
						error = "対象のウインドウを見つけられません。";
						return null;
					}
					// The last remaining window becomes hWnd, which the panel and the status line
					// use as the target.
					hWnd = tLs[tLs.Count-1].hWnd;
				}
				else if(stack)//このウインドウの前面にある他プロセスのウインドウを調べる
				{
					StackRect(hWnd,topLevel,ref rcBmp,out string err);
					if(err != null)
						WriteStatus("重なり調査: "+err,true,true);
				}

				ref NativeMethods.RECT tRcWork = ref MoniInfo.rcWork;//ワーキング領域

				if(plate)//背景パネルを敷くなら以下
				{
					//	矩形はワーキング領域内にあることにする
					if(rcBmp.Left >= tRcWork.Right || rcBmp.Top >= tRcWork.Bottom
						|| rcBmp.Right <= tRcWork.Left || rcBmp.Bottom <= tRcWork.Top)
					{
						WriteStatus("背景パネルは敷かない。（ワーキングエリア外）",false,true);
						plate = false;
						shadow = false;
						goto L終了;	//背景パネルを敷かない
					}

					//見栄えのために余白を作り、それらの値を覚えておく
					//余白をつけると元通りにならないので、ピクセル削除位置は別に管理する
					rcBmp.Left -= shadowMax.Left;
					rcBmp.Right += shadowMax.Right;
					rcBmp.Top -= shadowMax.Top;
					rcBmp.Bottom += shadowMax.Bottom;
				}

				// 背景パネルを敷く（タイルトレイは背景パネルの対象外）

				if(Stgs.StatusDetail)
				{
					int tRet = Util.GetWinText(hWnd,out string ttw);
					string tStr = string.Format("0x{0:X} ",hWnd.ToInt32())
							+(tRet==0 && !string.IsNullOrEmpty(ttw) ? "「"+Util.LimitWidth(ttw,50,"..")+"」" : " ")
							+"の下に背景パネル "+string.Format("{0},{1} {2}x{3}",rcBmp.Left,rcBmp.Top,rcBmp.Width,rcBmp.Height);
					WriteStatus(tStr,false,true);
				}

				//背景パネルのないバージョンの時　21/09/30
				if(BackPlate == null) return null;
				if(!BackPlate.IsShown) BackPlate.WaitShown(BackPlate);

				//背景パネルをモニター内に収める 21/10/11
				{
					// Only the panel rectangle tRP is clipped to the monitor; rcBmp keeps its full
					// size for the capture.
					ref NativeMethods.RECT tRM = ref MoniInfo.rcMonitor;
					NativeMethods.RECT tRB = rcBmp;
					NativeMethods.RECT tRP = rcBmp;

					int tTrim;

					// The panel rectangle is clipped to the monitor. A left or top cut shortens
					// the width or height by the same amount, so the far edge stays in place.
					tTrim = tRM.Left - tRB.Left;
					// For example a monitor left edge of 0 and a panel starting at -15 with width
					// 300 give Left 0 and width 285; a right edge of 200 then cuts 85 more to
					// width 200.
					if(tTrim > 0) { tRP.Left += tTrim;		tRP.Width = tRB.Width - tTrim; }

					tTrim = tRB.Right - tRM.Right;
					if(tTrim > 0) { tRP.Width -= tTrim; }

					tTrim = tRM.Top - tRB.Top;
					if(tTrim > 0) { tRP.Top += tTrim;		tRP.Height = tRB.Height - tTrim; }

					tTrim = tRB.Bottom - tRM.Bottom;
					if(tTrim > 0) { tRP.Height -= tTrim; }

					// Cancel is reset before each wait so an earlier Escape does not cut this wait
					// short.
					BackPlate.Cancel = false;
					BackPlate.Lay(hWnd,tRP,out error);
					tPrintedBack = error == null;
				}
				// A failed Lay keeps the capture going without the shadow step;
				// GetWindowBitmapBody sets error again, so this message does not end the capture.
				if(error != null)
				{
					WriteStatus(error,true,true);
					shadow = false;
				}

				//敷いた背景パネルにウインドウを印刷する
				if(tPrintedBack && BackPlate != null)
				{
					// Capture now targets the panel window. Direct and PrintWindow are replaced by
					// Indirect, which takes only a screen rectangle, so the image holds the panel
					// and the windows over it.
					hWnd = BackPlate.Handle;
					if(capture == ECapture.Direct || capture == ECapture.PrintWindow)
						capture = ECapture.Indirect;

					//背景パネル表示後の待ち時間
					double tDelay = BackPanelDelay;
					if(tDelay > 0)
					{
						string tMs = string.Format("背景パネル表示後の待ち時間 {0:#,0.###} 秒"
								+"（待ち中止は本体で Escape）",tDelay);
						WriteStatus(tMs,false,Stgs.StatusDetail);
						// Pending UI work is processed so the status text is drawn before the wait
						// blocks.
						Util.DoEvents(DispatcherPriority.Background);
						Util.Delay((int)(tDelay * 1000),null,ref BackPlate.Cancel);
						if(BackPlate.Cancel)
							WriteStatus("背景パネル表示後の待ち中止",false,Stgs.StatusDetail);
					}
				}
			}

		L終了: ;

			// For the whole desktop with a screen-based method, other windows and this window are
			// hidden first and shown again right after the capture.
			if(TgtDesktop && !tScreen
				&& (capture == ECapture.Indirect || capture == ECapture.CopyFromScreen))
			{
				//出力範囲にスクリーン外がある時は最初にすべて隠して見栄えよくする
				//自ウインドウも隠しておかないといけない
				//ボタンは追加で隠す
				HideAll(true,true,true);	//窓
				Util.Delay((double)Stgs.WindowDelay).Wait();
			}

			// ビットマップを出力ウインドウから作る
			Bitmap tSrc = GetWindowBitmapBody(hWnd,capture,ref rcBmp,out error);

			if(TgtDesktop && !tScreen
				&& (capture == ECapture.Indirect || capture == ECapture.CopyFromScreen))
				HideAll(false,true,true);	//窓
			// On a failed capture the panel is hidden before returning, so it does not stay on
			// screen.
			if(error != null) { if(tPrintedBack) BackPlate.Hide(); return null; }

			//非アクティブウインドウの枠を描く、または取り除く
			if(!TgtDesktop && !fore && Capture != ECapture.PrintWindow
				&& !plate && !stack && TopLevel && !tClient)
			{
				// This step applies only to an unframed, top-level, non-client capture of a window
				// that was not foreground on entry.
				EInActiveBdr tBdr = InActiveBorder;
				if(tBdr == EInActiveBdr.Draw || tBdr == EInActiveBdr.DrawActive
					|| tBdr == EInActiveBdr.DrawWhite || tBdr == EInActiveBdr.DrawBlack)
				{
					Pen tPen;
					switch(tBdr)
					{
					case EInActiveBdr.Draw: tPen = SystemPens.ControlDark; break;
					case EInActiveBdr.DrawActive: tPen = SystemPens.Highlight; break;
					case EInActiveBdr.DrawWhite: tPen = Pens.White; break;
					case EInActiveBdr.DrawBlack: tPen = Pens.Black; break;
					default:
						tPen = SystemPens.Highlight;
						break;
					}
					// The rectangle is drawn at width-1 and height-1 because DrawRectangle covers
					// its right and bottom edge pixels.
					using(Graphics tG = Graphics.FromImage(tSrc))
						tG.DrawRectangle(tPen,0,0,tSrc.Width-1,tSrc.Height-1);
				}
				else if(tBdr == EInActiveBdr.Remove)
				{
					// The outer pixel ring is cut; for example 402x302 becomes 400x300, and rcBmp
					// shrinks by one on each side to stay in step with the bitmap.
					Rectangle tR = new Rectangle(1,1,tSrc.Width-2,tSrc.Height-2);
					Bitmap tTmp = Util.TrimBitmap(tSrc,tR);
					tSrc.Dispose();
					tSrc = tTmp;
					rcBmp.Left++;	rcBmp.Right--;
					rcBmp.Top++;	rcBmp.Bottom--;
				}
			}

			if(BackPlate == null) return null;

			// The panel is hidden once the bitmap holds its pixels.
			if(tPrintedBack) BackPlate.Hide();

			//ワーキング領域外を切る
			if(Stgs.WorkingArea && !TgtDesktop && !tTray)
			{
				NativeMethods.RECT tRcWork = MoniInfo.rcWork;
				// Each work-area edge goes through DpiSInt before it is intersected with rcBmp.
				tRcWork.Left = DpiSInt(tRcWork.Left);
				tRcWork.Top = DpiSInt(tRcWork.Top);
				tRcWork.Right = DpiSInt(tRcWork.Right);
				tRcWork.Bottom = DpiSInt(tRcWork.Bottom);

				// tI is the part of rcBmp inside the work area; an empty intersection ends the
				// capture with an error.
				NativeMethods.RECT tI = new NativeMethods.RECT {
					Left = Math.Max(rcBmp.Left,tRcWork.Left),
					Top = Math.Max(rcBmp.Top,tRcWork.Top),
					Right = Math.Min(rcBmp.Right,tRcWork.Right),
					Bottom = Math.Min(rcBmp.Bottom,tRcWork.Bottom)};
				if(tI.Width <= 0 || tI.Height <= 0)
				{
					error = "画像範囲は全てワーキング・エリア外です。「"+Util.SplitMenuText(MenuWorkingArea,out string tx)+"」が設定されています。";
					tSrc?.Dispose();
					return null;
				}
				if(tI != rcBmp)	//ワーキング・エリア外を削除
				{
					if(Stgs.StatusDetail)
						WriteStatus(string.Format("ワーキング・エリア外を削除 {0} → {1}"
								,rcBmp,tI),false,true);

					// The cut is given in bitmap coordinates; for example rcBmp 0,0-800,600 with a
					// work-area bottom of 560 gives the rectangle 0,0,800,560.
					Rectangle tTrim = new Rectangle(tI.Left - rcBmp.Left
							,tI.Top - rcBmp.Top,tI.Width,tI.Height);
					Bitmap tTmp = Util.TrimBitmap(tSrc,tTrim);
					tSrc.Dispose();
					tSrc = tTmp;

					//影つけのための余白だけ削除する
					if(shadow)
					{
						// Remaining keeps the part of each shadow margin that is still left after the
						// work-area cut; for example, a shadow of 10 with 4 pixels cut leaves 6,
						// and a cut of 12 leaves 0.
						int Remaining(int i0,int i1) { if(i0 >= i1) return i0-i1;	return 0; }
						shadowMax.Left = Remaining(shadowMax.Left,tTrim.Left);
						shadowMax.Top = Remaining(shadowMax.Top,tTrim.Top);
						// The right and bottom cuts are taken from rcBmp before it is replaced by
						// tI below, so this must run first.
						shadowMax.Right = Remaining(shadowMax.Right,rcBmp.Right - tI.Right);
						shadowMax.Bottom = Remaining(shadowMax.Bottom,rcBmp.Bottom - tI.Bottom);
					}

					rcBmp = tI;
				}
			}

			// マウス・カーソルをつける
			if(WithCursor) CaptureImage.DrawCursor(tSrc,rcBmp,Stgs.CursorWhite,out error);

			//影をつける
			if(shadow)
			{
				// ORing in 0xff000000 gives the background colour full alpha, so it can equal the
				// opaque pixels TrimRoundBitmap compares it with.
				Color tBg = Color.FromArgb(ShadowBackColor | unchecked((int)0xff000000));

				//トリム設定の調整
				bool tCom = ShadowTrim == EShadowTrim.Common;
				// A step below 1 is written back to the setting as 1, so the change lasts beyond
				// this call.
				if(ShadowTrimStep < 1) ShadowTrimStep = 1;//念のため
				int tStep = ShadowTrimStep;
				// A step not smaller than the bitmap would sample only the first row or column, so
				// it is forced to 1.
				if(tStep >= tSrc.Width || tStep >= tSrc.Height)
				{
					string stp = $"画像サイズが小さいため「余白を除去する時の処理間隔 {tStep}」を 1 に強制調整";
					WriteStatus(stp,false,true);
					tStep = 1;
				}

				//影背景の周囲に実際にトリムされる幅を得る
				Bitmap tTmp = TrimRoundBitmap(tSrc,shadowMax,tBg,tCom,tStep,ShadowTrimToIn,out NativeMethods.RECT tRWin,out NativeMethods.RECT tRShdw);
				if(Stgs.StatusDetail)
				{
					string tStrW = ShadowText(tRShdw);
					string tStrS = ShadowText(tRWin);
					string tStr = $"影測定幅 {tStrS}"
							+$" 余白除去 { (tCom ? "共通" : "個別") } "+tStrW;
					WriteStatus(tStr,false,true);
				}
				tSrc.Dispose();
				tSrc = tTmp;

				//rcBmp.left などを合わせる
				rcBmp.Left += tRShdw.Left;
				rcBmp.Right -= tRShdw.Right;
				rcBmp.Top += tRShdw.Top;
				rcBmp.Bottom -= tRShdw.Bottom;
			}

			return tSrc;
		}

		/// <summary>背景パネルを用意して出す</summary>
		private void NewBackPlate()
		{
			// The new panel is shown at once so later captures can lay it without waiting for
			// creation.
			BackPlate = new BackPlate();
			BackPlate.Show();
		}

		/// <summary>ウインドウを印刷する</summary>
		/// <param name="hWnd">ウインドウを出力するビットマップと関連づけるハンドル</param>
		/// <param name="rcImg">出力範囲（呼出元で領域内にあるとする）</param>
		/// <param name="error">エラー発生時に内容を返す</param>
		/// <returns>出力したビットマップ</returns>
		private Bitmap GetWindowBitmapBody(IntPtr hWnd,ECapture method,ref NativeMethods.RECT rcImg,out string error)
		{
			bool tClient = ClientArea;
			error = null;
			Bitmap tBmp = null;
			switch(method)
			{
			//出力ウインドウに直に出力
			case ECapture.Direct:
				{
					//出力矩形は、DPI 補整するときはここだけ注意が必要
					int tX = rcImg.Left - WinInfo.rcWindow.Left;
					int tY = rcImg.Top - WinInfo.rcWindow.Top;
					tBmp = CaptureImage.CaptureArea(hWnd,tX,tY,rcImg.Width,rcImg.Height
							,out error);
					if(error != null) error = "CaptureImage.CaptuteArea(): "+error;
					break;
				}
			//ビットマップに印刷
			case ECapture.Indirect:
				tBmp = CaptureImage.Rect(rcImg,out error);
				if(error != null) error = "CaptureImage.Rect(): "+error;
				break;
			//スクリーンからコピーする
			case ECapture.CopyFromScreen:
				// The new bitmap is created with the window's Graphics so it takes that device's
				// resolution; the screen pixels at rcImg are then copied to its origin.
				using(Graphics tG = Graphics.FromHwnd(hWnd))
				{
					tBmp = new Bitmap(rcImg.Width,rcImg.Height,tG);
					Size tSize = new Size(rcImg.Width,rcImg.Height);
					const CopyPixelOperation tCopyOp = CopyPixelOperation.SourceCopy;
					using(Graphics tGD = Graphics.FromImage(tBmp))
						tGD.CopyFromScreen(rcImg.Left,rcImg.Top,0,0,tSize,tCopyOp);
				}
				break;
			//ビットマップに印刷
			case ECapture.PrintWindow:
				{
					NativeMethods.RECT tR = tClient? WinInfo.rcClient : WinInfo.rcWindow;
					// PrintWindow draws the whole window or client area into a temporary bitmap
					// sized from WinInfo.
					using(Bitmap tB = new Bitmap(tR.Width,tR.Height))
					using(Graphics tG = Graphics.FromImage(tB))
					{
						IntPtr hdc = tG.GetHdc();
	
						// Windows Vista 以降で使用可能な定数で画面以外のオブジェクトを印刷
						// PW_RENDERFULLCONTENT は Windows 8.1 以降
						uint tUFlag = (uint)NativeMethods.PW.PW_RENDERFULLCONTENT
								| (tClient? (uint)NativeMethods.PW.PW_CLIENTONLY : 0);
						                
						bool tPrinted = NativeMethods.PrintWindow(hWnd,hdc,tUFlag);
						// The device context is released before the result is checked, so the
						// Graphics and bitmap can be disposed on both paths.
						tG.ReleaseHdc(hdc);
						if(!tPrinted)
						{
							error = "PrintWindow(): "+Util.sWin32Error();
							return null;
						}
						// The image is copied out before the using blocks dispose the temporary
						// bitmap.
						tBmp = new Bitmap(tB);
					}
					//23/06/15	125,150 % で PrintWindow() の画像を拡大する
					if(DpiScaleV > 0 && DpiScaleV != 1)
					{
						Bitmap tB = Util.StretchBitmap(tBmp,(float)DpiScaleV);
						tBmp.Dispose();
						tBmp = tB;
					}
					//PrintWindow() で得た画像はそのままだと矩形がズレることがあるのでトリムする
					if(rcImg != tR)
					{
						// When rcImg differs from the printed rectangle, its offset from tR picks
						// the part to keep.
						NativeMethods.RECT tRT = new NativeMethods.RECT {
								Left = rcImg.Left - tR.Left,
								Top = rcImg.Top - tR.Top,
								Width = rcImg.Width,
								Height = rcImg.Height
						};
						Bitmap tB = Util.TrimBitmap(tBmp,tRT);
						tBmp.Dispose();
						tBmp = tB;
					}
				}
				break;
			default:
				// Any method not listed above throws.
				throw new NotImplementedException(String.Format("GetWindowBitmap(): {0}",method));
			}
			return tBmp;
		}

		/// <summary>影背景を周囲からトリムする</summary>
		/// <param name="bmp">トリムするビットマップ</param>
		/// <param name="shadow">トリム範囲の上限（上下左右の最大の使用領域からの差）</param>
		/// <param name="bg">トリムする余白の色</param>
		/// <param name="com">上下左右を共通にトリム</param>
		/// <param name="step">余白除去のために画素を探索する処理の間隔</param>
		/// <param name="find">トリムする幅。上限に届いていない場合もある</param>
		/// <param name="trim">bmp から実際にトリムされた幅</param>
		/// <returns>トリムされた画像</returns>
		internal static Bitmap TrimRoundBitmap(Bitmap bmp
				,NativeMethods.RECT shadow,Color bg,bool com,int step,bool toIn,out NativeMethods.RECT find,out NativeMethods.RECT trim)
		{
			// trim starts at the full margin on each side and is narrowed to the background run
			// actually present.
			trim = shadow;//残りそうなマージン全体の大きさで初期化

			ref int rLeft = ref trim.Left;
			ref int rRight = ref trim.Right;
			ref int rTop = ref trim.Top;
			ref int rBot = ref trim.Bottom;

			int tW = bmp.Width;	int tH = bmp.Height;
			int tWL = tW -1;	int tHL = tH -1;
			bool continued = false;

			if(toIn)
			{
				//左マージン
				for(int jj=0;jj<tH;jj+=step)
				{
					for(int ii=0;ii<rLeft;ii++)
					{
						if(bmp.GetPixel(ii,jj) != bg) { rLeft = ii;	break; }
					}
				}
				//右マージン
				for(int jj=0;jj<tH;jj+=step)
				{
					for(int ii=0;ii<rRight;ii++)
					{
						if(bmp.GetPixel(tWL-ii,jj) != bg) { rRight = ii;	break; }
					}
				}
				//上マージン
				for(int ii=0;ii<tWL;ii+=step)
				{
					for(int jj=0;jj<rTop;jj++)
					{
						if(bmp.GetPixel(ii,jj) != bg) { rTop = jj;	break; }
					}
				}
				//下マージン
				for(int ii=0;ii<tWL;ii+=step)
				{
					for(int jj=0;jj<rBot;jj++)
					{
						if(bmp.GetPixel(ii,tHL-jj) != bg) { rBot = jj;	break; }
					}
				}
			}
			else
			{
				int ii, jj;
				//左マージン
				for(ii=0;ii<rLeft;ii++)
				{
					int tX = rLeft-ii-1;
					continued = false;
					for(jj=0;jj<tH;jj+=step)
					{
						continued = bmp.GetPixel(tX,jj) == bg;
						if(!continued) break;
					}
					if(continued) break;
				}
				// For example rLeft 20 with columns 19 and 18 holding shadow and 17 all background
				// stops at ii 2, giving 18 columns cut. With no all-background column nothing is
				// cut.
				rLeft = continued? rLeft-ii : 0;
				//右マージン
				for(ii=0;ii<rRight;ii++)
				{
					// For ii = 0 this is tW - rRight, the innermost column of the right margin,
					// as on the left side.
					int tX = tW-rRight+ii;
					continued = false;
					for(jj=0;jj<tH;jj+=step)
					{
						continued = bmp.GetPixel(tX,jj) == bg;
						if(!continued) break;
					}
					if(continued) break;
				}
				rRight = continued? rRight-ii : 0;
				//上マージン
				for(jj=0;jj<rTop;jj++)
				{
					int tY = rTop-jj-1;
					continued = false;
					for(ii=0;ii<tW;ii+=step)
					{
						continued = bmp.GetPixel(ii,tY) == bg;
						if(!continued) break;
					}
					if(continued) break;
				}
				rTop = continued? rTop-jj : 0;
				//下マージン
				for(jj=0;jj<rBot;jj++)
				{
					int tY = tH-rBot+jj;
					continued = false;
					for(ii=0;ii<tW;ii+=step)
					{
						continued = bmp.GetPixel(ii,tY) == bg;
						if(!continued) break;
					}
					if(continued) break;
				}
				rBot = continued? rBot-jj : 0;

			}

			//見つけたマージン
			find = new NativeMethods.RECT {
					Left = shadow.Left - trim.Left,
					Right = shadow.Right - trim.Right,
					Top = shadow.Top - trim.Top,
					Bottom = shadow.Bottom - trim.Bottom};

			//共通トリムにする（上下左右のいずれか小さい方に合わせる）
			if(com)
			{
				// Common trim uses the smallest side for all four; for example 18, 15, 20 and 12
				// give 12 on every side.
				int tA = Math.Min(rLeft,Math.Min(rRight,Math.Min(rTop,rBot)));
				trim = new NativeMethods.RECT {
						Left = tA,	Right = tA,	Top = tA,	Bottom = tA};
			}

			//トリム矩形
			Rectangle tR = new Rectangle(trim.Left,trim.Top
					,bmp.Width - trim.Left - trim.Right
					,bmp.Height - trim.Top - trim.Bottom);

			return Util.TrimBitmap(bmp,tR);
		}

		#region GetWinImageAndShowActive --- アクティブ・ウインドウのウインドウ画像を取得して表示する ---

		/// <summary>アクティブ・ウインドウを監視して、切り替わったら取得する</summary>
		private void GetWinImageAndShowActive(ModifierKeys mod)
		{
			// Shift opens a new main window and starts the wait there without Shift, leaving this
			// window as it is.
			if(mod.HasFlag(ModifierKeys.Shift))
			{
				MainWindow mw = NewMainWindow();
				mw.Show();
				mw.GetWinImageAndShowActive(mod & ~ModifierKeys.Shift);
				return;
			}

			StopTimer();
			if(PickMeasure.HasFlag(EPickMeasure.Direct)) SetPickMeasureOff();
			// Control skips the wait and captures at once with DelayActive set.
			if(mod.HasFlag(ModifierKeys.Control))
			{
				DelayActive = true;
				GetWinImageAndShow();
				return;
			}

			//変化を監視
			if(TimerActive == null)
			{
				TimerActive = new DispatcherTimer();
				TimerActive.Interval = TimeSpan.FromMilliseconds(200);
				TimerActive.Tick += (s,e) =>
				{
					TimerActiveCount++;
					//フォアグラウンドが変化してないか
					IntPtr tFore = NativeMethods.GetForegroundWindow();
					// A zero foreground handle, seen while focus is changing, is ignored until the
					// next tick.
					if(tFore == IntPtr.Zero) return;
					if(tFore != MyHandle)//アクティブになった
					{
						//デスクトップは取得しない設定
						if(!Desktop && tFore == Util.HDesktop.hWnd)
						{
							CancelTimerActive();
							return;
						}

						TimerActive.Stop();
						if(DelayIndex == 0 && Stgs.WindowDelay > 0)
							Util.Delay(Stgs.WindowDelay).Wait();

						//ウインドウ・ハンドルを更新する
						TbWinHandle.Text = null;
						// The text is cleared first so that setting it fires a change even when
						// the handle is the same as before.
						TbWinHandle.Text = string.Format("0x{0:X}",tFore.ToInt64());
						return;
					}
					if(DateTime.Now > TimerActiveTimeout)
					{
						CancelTimerActive();
						return;
					}

					// Ticks are 200 ms apart, so every fifth tick is a whole second; for example
					// count 5 gives 1000 ms and shows 29 seconds left.
					int tElapsed = TimerActiveCount *200;//0.2 秒ごと
					//残り時間は 1 秒おきに表示する
					if(tElapsed % 1000 == 0)
						WriteStatus(string.Format("{0} {1:0} 秒",csTimerActive,30-tElapsed/1000.0),false,false);
				};
			}
			TimerActive.Stop();
			TimerActiveTimeout = DateTime.Now.AddSeconds(30);
			TimerActiveCount = 0;
			// The handle is taken before Start so the first tick already compares against this
			// window.
			MyHandle = new WindowInteropHelper(this).Handle;
			TimerActive.Start();
			WriteStatus(string.Format("{0} {1:0} 秒",csTimerActive,30),false,false);
		}

		private void CancelTimerActive()
		{
			// Cancelling a timer that is not running does nothing and leaves DelayActive
			// unchanged.
			if(TimerActive == null || !TimerActive.IsEnabled) return;
			TimerActive.Stop();
			WriteStatus("アクティブ・ウインドウ待ち、キャンセル",false,false);
			DelayActive = false;
		}
		#endregion

		#region 画面 DPI 値の変化を検知

		//これらの値が表示ウインドウのディスプレイと異なると不具合がある
		//	raw DPI value:	Win10 TWOPASS が示す値で Win8 システム DPI
		//	effective DPI:	Win10 TWOPASS だけど高い DPI 補正値なほう

		/// <summary>DPI 値が変更された時に実行し、必要に応じて再起動する</summary>
		/// <returns>再起動する場合 true、しない場合 false</returns>
		private bool RestartIfDpiChanged()
		{
			// A failed DPI query counts as no change, and so does the same raw DPI.
			if(Util.WindowDpi(new WindowInteropHelper(this).Handle
					,NativeMethods.MDT_DPI.RAW,out int tDpi,out _) != 0) return false;
			if(tDpi == DpiRaw) return false;

			int tPrev = DpiRaw;

			// The restart touches the window, so it runs through the dispatcher when called from
			// another thread.
			if(Dispatcher.CheckAccess())
				Restart();
			else
				Dispatcher.Invoke(new Action(Restart));
			return true;

			void Restart()
			{
				// The window moves down in proportion to the DPI change; for example 96 to 144
				// moves it by 25*48/96 = 12.5.
				Top += 25.0 * (tDpi - tPrev) / tPrev;
				System.Windows.MessageBox.Show(GetType().Name+" を再起動します。"+(CsLatest==null? "" : "\n\n"+CsLatest),
						GetType().Name,MessageBoxButton.OK,MessageBoxImage.Information);
				// A new main window is shown before this one closes, so the program keeps an open
				// window.
				MainWindow mw = NewMainWindow();
				mw.Show();
				Close();
			}		
		}

		private void DisplaySettingsChanged(object sender,EventArgs e)
		{
			RestartIfDpiChanged();
		}

		public static bool DpiScaling {get;set;}	//125/150 % なら true

		/// <summary>起動直後の DPI 値を調べる</summary>
		private void PrepareDpiScaling()
		{
			IntPtr tHWnd = new WindowInteropHelper(this).Handle;

			//125,150 % 時にウインドウ位置・サイズが不定になる対策の分岐から

			//RAW
			int tR = Util.WindowDpi(tHWnd
					,NativeMethods.MDT_DPI.RAW,out DpiRawStartX,out DpiRawStartY);
			// A failed raw query is reported only when CMy.DevEnv is set; start-up continues
			// anyway.
			if(tR != 0 && CMy.DevEnv) MsgBoxB.MBox("PrepareDpiScaling(): Util.WindowDpi(RAW) failed. "+Util.sWin32Error(tR));

			string tEx;
			//RAW は縦と横で同じ値になると前提する
			if(DpiRawStartX != DpiRawStartY)
			{
				tEx = "WinImage";
				// Any answer other than No ends the process with exit code 1.
				if(MsgBoxB.MBox($"モニターの DPI 値が縦と横で異なります。（縦 {DpiRawStartY}, 横 {DpiRawStartX}）\r\n"
						+tEx+" は同じことを前提に作成されており不具合を生ずる恐れがあります。終了しますか？",tEx,MsgBoxB.MBBtns.YesNo) != MsgBoxB.MBResult.No)
				{
					Environment.Exit(1);
					return;
				}
			}
			DpiRaw = DpiRawStartX;
			//EFFECTIVE:	ディスプレイの拡大率
			tR = Util.WindowDpi(tHWnd
					,NativeMethods.MDT_DPI.EFFECTIVE,out DpiEffective,out _);
			if(tR != 0 && CMy.DevEnv) MsgBoxB.MBox("PrepareDpiScaling(): Util.WindowDpi(EFFECTIVE) failed. "
					+Util.sWin32Error(tR));

			// DpiScaleV is the effective DPI divided by cfStdDpi; it stays 1 when the query fails
			// or the ratio is 0.
			DpiScaleV = 1;
			if(tR == 0)
			{
				float tL = DpiEffective / cfStdDpi;
				if(tL != 0) DpiScaleV = tL;
			}
			DpiScaling = DpiScaleV != 1;

			//ここからウインドウ作成時に書く設定

			//ウインドウの移動による DPI 補正値の変化を監視する
			//システムのディスプレイ設定の変化の方がメッセージ処理は早かった
			SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
			//24/06/19 四隅を逸脱する画像を表示後に解像度を変更すると異様な動作になり画面が固まる

		}
		#endregion

		private void EnumStgsChanged(object sender,RoutedEventArgs e)
		{
			UpdateEnumMenu();
		}

		private void MenuShadowTrimClick(object sender,RoutedEventArgs e)
		{
			MenuItem tMi = sender as MenuItem;
			if(tMi == null) return;
			object tTg = tMi.Tag;
			// Only menu items whose Tag holds an EShadowTrim change the setting.
			if(!(tTg is EShadowTrim)) return;

			ShadowTrim = (EShadowTrim)tTg;

			SetMenuShadowTrim();

			OnPropertyChanged("TipShadow");
		}

		private void SetMenuShadowTrim()
		{
			EShadowTrim tCur = ShadowTrim;
			MenuShadowTrimNone.IsChecked = tCur == EShadowTrim.None;
			MenuShadowTrimComm.IsChecked = tCur == EShadowTrim.Common;
			MenuShadowTrimEach.IsChecked = tCur == EShadowTrim.Each;
		}

		private void SetPanelExpand(bool exp)
		{
			// Collapsing the panel also switches pick-measure off.
			if(!exp) SetPickMeasureOff();
			Expand = exp;
			foreach(UIElement uie in UiesExpand) SetUieVisibility(uie);
			// NaN returns the width to automatic sizing; the size handler is then queued at
			// ContextIdle so it runs after layout.
			GrSpace.Width = double.NaN;
			Action tAc = () =>{ WrPanelSizeChanged(null,null); };
			Dispatcher.BeginInvoke(tAc,DispatcherPriority.ContextIdle);

			//マテリアルデザイン・カラー

			if(!exp) if(MakeColor != null) if(MakeColor.IsVisible)
				MakeColor.Close();

			// The button content holds two children, the first shown when expanded and the second
			// when collapsed.
			UIElementCollection tCo = ((Panel)BtExpand.Content).Children;
			tCo[0].Visibility = exp? Visibility.Visible : Visibility.Collapsed;
			tCo[1].Visibility = exp? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>パネルの一部の表示、非表示を調整する</summary>
		private void SetUieVisibility(UIElement uie)
		{
			// When collapsed, members of UiesExpand are hidden whatever their own setting.
			if(!Expand) if(Array.Find(UiesExpand,(u) => u == uie) != null)
				{uie.Visibility = Visibility.Collapsed; goto exit;}
			// Conts is read at the element's position in Uies, so uie must be in Uies.
			int ii = Array.FindIndex(Uies,(u) => u == uie);
			uie.Visibility = Conts[ii]? Visibility.Visible : Visibility.Collapsed;

			exit: ;
		}

		private void BtExpandClick(object sender,RoutedEventArgs e)
		{
			SetPanelExpand(!Expand);
		}

		private void BtHelpClick(object sender,RoutedEventArgs e)
		{
			ShowHelp(EHelp.None,Keyboard.Modifiers==ModifierKeys.Shift);
		}

		private void TblkRepeatMouseLeftButtonUp(object sender,MouseButtonEventArgs e)
		{
			int tR = RepeatIndex;
			// Clicking switches repeat off and saves the index, or restores the saved index when
			// it is already 0; for example 3 becomes 0, then 3 again.
			bool tSet = tR != 0;
			if(tSet)
			{
				RepeatIndexSave = tR;
				OnPropertyChanged("CcUpdateTip");
			}
			RepeatIndex = tSet? 0 : RepeatIndexSave;
		}
	}
}
