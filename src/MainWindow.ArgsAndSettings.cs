/*
 * Reads the startup arguments in two passes, loads settings into this window's fields and saves
 * them back, and turns window-handle text into a delayed or immediate capture of that window.
 * ReadArgPre is static and runs before the window exists: it consumes the splash and settings-file
 * options, detects the colour commands, and leaves the shared ArgIndex on the first argument it
 * did not consume. ReadArg continues from ArgIndex for the command-specific arguments and fills
 * the static CArg. LoadAndReproduceStgs fills missing setting objects with defaults, or takes them
 * from the window in NewMainBy. Setting TbWinHandle.Text starts WinHandleTextChangedBody, which
 * resets the image, parses the handle and then starts capture, directly or through TimerDelay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Library;
using System.Media;
using System.Windows.Media.Media3D;

namespace WinImage {
	public partial class MainWindow : Window, INotifyPropertyChanged, ICommand {
		/// <summary>
		/// Returns false only when the -sf value is invalid, after showing a message box. Every
		/// other case returns true, with the result stored in CArg and ArgIndex.
		/// </summary>
		internal static Boolean ReadArgPre() {
			String arg = null;
			String[] ss = App.Args;

			// With inc false it re-reads ss[ArgIndex] without moving, so the first call picks up
			// the argument at the current index. Past the end, arg becomes null.
			void NextArg(Boolean inc) {
				if (inc != false) ArgIndex++;
				if (ArgIndex >= ss.Length) arg = null; else arg = ss[ ArgIndex ];
			}

			// A lone SplashScreenON or SplashScreenOFF argument sets CArg.SplashOnOff and ends
			// parsing at once. ReadArg later sees the non-null value and skips its own pass.
			if (ss.Length == 1) {
				arg = ss[ 0 ];
				switch (arg) {
					case "SplashScreenON":
						CArg.SplashOnOff = false;
						break;
					case "SplashScreenOFF":
						CArg.SplashOnOff = true;
						break;
				}
				if (CArg.SplashOnOff != null) return true;
			}

			NextArg(false);
			if (arg == null) return true;
			// The comparisons ignore case, so "+SP" and "-Sp" are also accepted. Only one of the
			// two is consumed, and only as the first argument.
			if (String.Compare(arg, "+sp", true) == 0) {
				CArg.Splash = true;
				NextArg(true);
			} else if (String.Compare(arg, "-sp", true) == 0) {
				CArg.Splash = false;
				NextArg(true);
			}

			// The -sf value must be 1 to 10 characters long and contain no invalid file-name
			// characters. Its first letter is upper-cased, so "abc" becomes "Abc".
			if (String.Compare(arg, "-sf", true) == 0) {
				String option = arg;
				void ErrInfo(String err) {
					String s = "起動時の引数 " + option + " の指定が不正です。\r\n" + err;
					MsgBoxB.MBox(s, CMy.Name, MsgBoxB.MBBtns.OK, MsgBoxB.MBImage.Error);
				}
				NextArg(true);
				String error = null;
				if (String.IsNullOrEmpty(arg)) error = "文字列の指定が必要です。";
				if (error == null && arg.Length > 10) error = String.Format("文字数が {0} を超えています。", 10);
				if (error == null) {
					Char[] cs = Path.GetInvalidFileNameChars();
					Int32 n = arg.IndexOfAny(cs);
					if (n >= 0) error = String.Format("文字 {0} は使用できません。", cs[ n ]);
				}
				if (error != null) {
					ErrInfo(error);
					return false;
				}
				CArg.StgsFileNameApp = arg.Substring(0, 1).ToUpper() + arg.Substring(1);
				NextArg(true);
			}

			// A colour command ends the pre-pass with ArgIndex still on the command itself.
			// ReadArg relies on this to find its value.
			if (CArg.ArgIsMakeColor(arg)) {
				CArg.Cmd = ECmd.MakeColor;
				return true;
			}
			if (CArg.ArgIsPickColor(arg)) {
				CArg.Cmd = ECmd.PickColor;
				return true;
			}
			return true;
		}

		/// <summary>
		/// Runs after ReadArgPre. It shows its own errors, returns false on any invalid or extra
		/// argument, and returns true when the arguments simply run out.
		/// </summary>
		private Boolean ReadArg() {
			String arg = null;
			String[] ss = App.Args;
			// A lone SplashScreenON/OFF that App.Main did not carry out (not an administrator) starts normally.
			if (ss == null || ss.Length == 0 || CArg.SplashOnOff != null) return true;

			// NextArg starts one past ArgIndex, which is the correct place for the PickColor
			// value. Other commands step back with index-- further down.
			Int32 index = ArgIndex + 1;
			String NextArg() {
				if (ss.Length > index) return ss[ index++ ];
				return null;
			}
			// The optional last token must be exactly "error", which sets CArg.ShowError. A
			// missing token is fine.
			Boolean ReadError() {
				arg = NextArg();
				if (arg == null) return true;
				if (arg != "error") {
					ShowEr("error 以外が指定されています。");
					return false;
				}
				CArg.ShowError = true;
				return true;
			}
			void ShowEr(String er) => ShowError("起動時の引数に誤りがあります。" + arg + "\n" + (er != null ? er + "\n" : null) +
				"\n" + String.Join(" ", ss), "ReadArg()");

			// All remaining arguments are joined with single spaces, so "255", "0", "0" become
			// "255 0 0" before ParseColorValue reads them. A missing value reaches the parser as
			// null.
			if (CArg.Cmd == ECmd.PickColor) {
				String s = NextArg();
				if (s != null) {
					for (; ; ) {
						String t = NextArg();
						if (t == null) break;
						s += " " + t;
					}
				}
				if (ParseColorValue(UpcZenToHan(s), out CArg.PickColorV)) return true;
				String s1 = "起動時の引数 {0} の指定（{2}）が不正です。\r\n\r\n{1}";
				MsgBoxB.MBox(String.Format(s1, ss[ ArgIndex ], ParseColorDescArg, s), CMy.Name,
					MsgBoxB.MBBtns.OK, MsgBoxB.MBImage.Error);
				return false;
			}
			if (CArg.Cmd == ECmd.MakeColor) return true;

			// Steps back to ss[ArgIndex], the first argument ReadArgPre left unconsumed. It is the
			// window handle, or "-" to keep the current one.
			index--;
			arg = NextArg();
			if (arg == null) return true;
			if (arg != "-") {
				// The handle must parse and name an existing window. Otherwise the error is shown
				// and startup stops.
				ReadWinHandle(arg, out String error); if (error != null) { ShowEr(error); return false; }
				TbWinHandle.Text = arg;
			}

			arg = NextArg();
			if (arg == null) return true;
			switch (arg.ToLower()) {
				case "copy":
					CArg.Cmd = ECmd.Copy;
					if (!ReadError()) return false;
					break;
				case "save":
					CArg.Cmd = ECmd.Save;
					arg = NextArg();
					if (arg == null) break;
					// An empty or "-" path keeps the saved defaults. Otherwise the extension alone
					// picks the encoder, so "a.PNG" gives png and "a.jpeg" is rejected.
					if (arg != "" && arg != "-") {
						String x = Path.GetExtension(arg).ToLower();
						EEncode? ed = x switch {
							".png" => EEncode.png,
							".jpg" => EEncode.jpg,
							".gif" => EEncode.gif,
							".tif" => EEncode.tif,
							".bmp" => EEncode.bmp,
							_ => null,
						};
						if (ed == null) { ShowEr("ファイル拡張子が不正です。"); return false; }
						CArg.Encode = (EEncode)ed;
						CArg.SavePath = arg;
					}
					if (!ReadError()) return false;
					break;
				case "show":
					CArg.Cmd = ECmd.Show;
					arg = NextArg();
					if (arg == null) break;
					if (arg != "-" && arg != "") {
						// Enum.TryParse without ignoreCase is case-sensitive here, so "Uniform"
						// works but "uniform" does not. A numeric string is also accepted.
						if (!Enum.TryParse(arg, out Stretch stretch)) { ShowEr("画像が表示より大きい場合の縮小方法が不正です。"); return false; }
						StretchIndex = (Int32)stretch;
					}
					arg = NextArg();
					if (arg != null) {
						const String ERR = "表示位置、サイズが不正です。";
						// Position is "x,y" or "x,y,w,h", checked against the monitor work area.
						// With a work area of 0,0 to 1920,1040, "100,50,800,600" passes because
						// 100+800 < 1920 and 50+600 < 1040.
						String[] cs = arg.Split(',');
						switch (cs.Length) {
							case 2:
							case 4: {  // 左上座標、[幅、高さ].
								Int32[] iv = new Int32[ cs.Length ];
								NativeMethods.RECT rc = MoniInfo.rcWork;
								Boolean isOk = false;
								for (Int32 i = 0; i < cs.Length; i++) {
									if (!Int32.TryParse(cs[ i ].NormalizeString(), out Int32 n)) { ShowEr(ERR); return false; }
									switch (i) {
										case 0: isOk = n >= rc.Left; break;
										case 1: isOk = n >= rc.Top; break;
										case 2: isOk = n > 0 && n < rc.Width && iv[ 0 ] + n < rc.Right; break;
										case 3: isOk = n > 0 && n < rc.Height && iv[ 1 ] + n < rc.Bottom; break;
									}
									if (!isOk) { ShowEr(ERR); return false; }
									iv[ i ] = n;
								}
								CArg.Left = iv[ 0 ];
								CArg.Top = iv[ 1 ];
								if (cs.Length == 4) {
									CArg.Width = iv[ 2 ];
									CArg.Height = iv[ 3 ];
								} else CArg.Width = 0;
								break;
							}
							default:
								ShowEr(ERR);
								return false;
						}
					}
					break;
				default:
					ShowEr("実行内容が不正です。");
					return false;
			}
			// Every command ends the list, so any further argument is an error.
			arg = NextArg();
			if (arg == null) return true;
			ShowEr("余分な引数があります。");
			return false;
		}

		/// <summary>
		/// Each tick adds one. While the count is below Delay, the remaining seconds are shown. For
		/// Delay 3, the status reads 2 and then 1, and the third tick runs the action.
		/// </summary>
		private void TimerDelayTick(Object sender, EventArgs e) {
			TimerDelayCount++;                                      // （1 秒後～）.
			if (TimerDelayCount < Delay) {
				WriteStatus(DelayText(), false, false);             // 待機中.
				return;
			}
			TimerDelay.Stop();                                      // 終了.
			// In active-window mode the capture target becomes whatever window is in front now. If
			// that is the desktop and Desktop is off, the capture is cancelled.
			if (DelayActive) {                                      // アクティブ.
				DelayActive = false;                                // Cancel.
				IntPtr hWnd = NativeMethods.GetForegroundWindow();
				if (hWnd == Util.HDesktop.hWnd && !Desktop) {
					WriteStatus("アクティブ・ウインドウ、キャンセル", false, true);
					return;
				}
				// Disabling the box makes TbWinHandleTextChanged ignore this assignment, so the
				// new text does not start a second capture.
				TbWinHandle.IsEnabled = false;
				TbWinHandle.Text = String.Format("0x{0:X}", hWnd.ToInt64());
				TbWinHandle.IsEnabled = true;
				TgtHWnd = hWnd;
			}
			((Action)TimerDelay.Tag)();
		}

		/// <summary>
		/// Returns false only when the user cancels after the settings file fails to load.
		/// CMy.Error is set in that case.
		/// </summary>
		private Boolean LoadAndReproduceStgs() {

			// Only the first window reads the file. If it is unreadable and the user presses OK,
			// the window continues with a fresh CStgs.
			if (First) {
				String dir = Path.GetDirectoryName(CMy.DataPath);
				String name = Path.GetFileName(CMy.DataPath);
				Stgs = (CStgs)CDataAndSettings.Load(dir, name, typeof(CStgs), out CMy.DataBinary, out String error);
				if (error != null) {
					if (System.Windows.MessageBox.Show(error + "\n\n" + 
						CMy.Name + " 2.3.1.6 と互換性がないか、破損した可能性があります。\n\n" +
						"初期化状態で継続します。", CMy.Name, MessageBoxButton.OKCancel) != MessageBoxResult.OK) {
						CMy.Error = true;
						return false;
					}
					Stgs = null;
				}
				ReadStgs = Stgs != null;
				if (!ReadStgs) {
					Stgs = new CStgs() { ColorMoni = new CColorMoni(), MeasMoni = new CMeasMoni() };
					if (OsVerGe11)
						Stgs.ShadowMax = new NativeMethods.RECT() { Left = CStgs.ShadowMaxDef11, Right = CStgs.ShadowMaxDef11, Top = CStgs.ShadowMaxDef11, Bottom = CStgs.ShadowMaxDef11 };
				}

				// These are ref locals, so assigning bAll or bNotAll writes straight into
				// Stgs.Conts and Stgs.ContsNotAll. An array whose length differs from the ECont
				// count is replaced with an all-true array.
				ref Boolean[] bAll = ref Stgs.Conts;
				ref Boolean[] bNotAll = ref Stgs.ContsNotAll;
				if (bAll == null || bAll.Length != Enum.GetNames(typeof(ECont)).Length) {
					bAll = new Boolean[ Enum.GetNames(typeof(ECont)).Length ];
					for (Int32 i = 0; i < bAll.Length; i++) bAll[ i ] = true;
					bNotAll = (Boolean[])bAll.Clone();
				}
				Conts = bAll;
				ContsNotAll = bNotAll;
				// Each missing sub-object is created and stored back into Stgs, so the rest of the
				// code can use these fields without null checks.
				StgsMag = Stgs.StgsMagnify ?? (Stgs.StgsMagnify = new CStgsMagnify());
				StgsRot = Stgs.StgsRotate ?? (Stgs.StgsRotate = new CStgsRotate());
				StgsSp = Stgs.ShowSp ?? (Stgs.ShowSp = new CSplash());
				StgsCrnr = Stgs.StgsCornerRadius ?? (Stgs.StgsCornerRadius = new CCornerRadius());
				var ss = Stgs.StgsSave ?? (Stgs.StgsSave = new CStgsSave());
				if (ss.Dir == null) ss.Dir = CStgsSave.DirDef();
				if (ss.NameBase == null) ss.NameBase = CStgsSave.NameBaseDef();
				if (ss.LsHistory == null) ss.LsHistory = new List<CSaveHist>();
				StgsSave = ss;
				if (Stgs.QrBar == null) Stgs.QrBar = new CQrBar();
				StgsQrBar = Stgs.QrBar;
				GetImageArea.Stgs = Stgs;
				if (Stgs.Gia == null) Stgs.Gia = new CGetImageArea();
				StgsGia = Stgs.Gia;
				GetImageArea.StgsGia = StgsGia;
				var cs = StgsGia.Memory;
				// Saved arrays of the wrong length are replaced with fresh ones of a fixed size:
				// 10 memory slots, 22 input locations and 5 palettes.
				if (cs == null || cs.Length != 10) {
					cs = new CGiaMemory[ 10 ];
					for (Int32 i = 0; i < cs.Length; i++) cs[ i ] = new CGiaMemory() { OrderIni = i, OrderPrev = i };
					StgsGia.Memory = cs;
				}
				if (Stgs.FixBtPos == null) Stgs.FixBtPos = new CFixBtPos();
				FixBtPos = Stgs.FixBtPos;
				LsStatus = Stgs.LsStatus ?? new List<CStatus>();
				var ps = Stgs.LocInputs;
				const Int32 PS_LEN = 22;
				if (ps == null || ps.Length != PS_LEN) Stgs.LocInputs = new Nullable<Point>[ PS_LEN ];
				var pip = Stgs.Pip ?? new CPip();
				if (pip.List == null) pip.List = new List<CPipItem>();
				Pip.StgsPip = Stgs.Pip = pip;
			}
			else {
				// A window opened from another one takes each setting object through its Clone()
				// from the window in NewMainBy. It starts with an empty status log.
				Conts = (Boolean[])NewMainBy.Conts.Clone();
				ContsNotAll = (Boolean[])NewMainBy.ContsNotAll.Clone();
				StgsMag = NewMainBy.StgsMag.Clone();
				StgsRot = NewMainBy.StgsRot.Clone();
				StgsSp = NewMainBy.StgsSp.Clone();
				StgsCrnr = NewMainBy.StgsCrnr.Clone();
				StgsSave = NewMainBy.StgsSave.Clone();
				StgsQrBar = NewMainBy.StgsQrBar.Clone();
				FixBtPos = NewMainBy.FixBtPos.Clone();
				LsStatus = new List<CStatus>();
				if (NewMainBy.InheritImg) InheritImgAndInfo(NewMainBy);  // WinHandle, TgtHWnd, Width, Height のセーブ後.
			}
			Stgs.LoadSave(this, load: true);

			if (First) {
				PickColorDirect.Stgs = Stgs;
				CompCieDe2000 = new ColorMine.ColorSpaces.Comparisons.CieDe2000Comparison(Stgs.CieDe2000KL, Stgs.CieDe2000KC, Stgs.CieDe2000KH);
				CMy.SetDataPathWithExt();
				if (Stgs.ColorList == null) Stgs.ColorList = new CColorList();
				WinImage.ColorList.ClStgs = Stgs.ColorList;
				if (Stgs.ColorHistP != null) LsColorHistP.AddRange(Stgs.ColorHistP);
				if (Stgs.ColorHistM != null) LsColorHistM.AddRange(Stgs.ColorHistM);
				var mc = Stgs.MakeColor ?? (Stgs.MakeColor = new CMakeColor() { LsTestData = new List<CTestData>(), TsStgs = new CTestStgs() { LsShowDate = new List<DateTime>() } });
				WinImage.MakeColor.Stgs = Stgs;
				WinImage.MakeColor.McStgs = mc;
				if (mc.Adjust == null) mc.Adjust = new EAdjust[ mc.ShowAdjustMax ];
				Int32 n = Math.Abs(mc.ShowAdjustV);
				// ShowAdjustV is clamped to ±ShowAdjustMax and keeps its sign, so -9 with a
				// maximum of 5 becomes -5.
				if (n > mc.ShowAdjustMax) mc.ShowAdjustV = (mc.ShowAdjustV > 0) ? mc.ShowAdjustMax : -mc.ShowAdjustMax;
				var cs = mc.Palettes;
				const Int32 CS_LEN = 5;
				if (cs == null || cs.Length != CS_LEN) {
					cs = new CPalette[ CS_LEN ];
					for (Int32 i = 0; i < CS_LEN; i++) cs[ i ] = new CPalette();
					mc.Palettes = cs;
				}
				mc.SetPalette(mc.PaletteIndex);  // LsMade.
				if (mc.PickColorCancel == null) mc.PickColorCancel = new CMade() { Adjust = new CMade() };
				var pc = mc.PrevColor;
				if (pc == null) {
					pc = new CPrevColor[ 5 ];
					for (Int32 i = 0; i < 5; i++) pc[ i ] = new CPrevColor() { Made = new CMade() { Adjust = new CMade() } };
					mc.PrevColor = pc;
				}
				if (Stgs.ColorDictA == null) Stgs.ColorDictA = new CColorDict() { Name = "指定色 A", Id = 'A' };
				if (Stgs.ColorDictB == null) Stgs.ColorDictB = new CColorDict() { Name = "指定色 B", Id = 'B' };
				if (Stgs.ColorDictC == null) Stgs.ColorDictC = new CColorDict() { Name = "指定色 C", Id = 'C' };
			}

			// W.
			Nullable<Point> np = null;
			Nullable<Size> os = null;
			ref Rect wr = ref MoniInfo.RectWork;
			// A new window opens ciWinOffset below and to the right of its opener, at the same
			// size. Otherwise the saved position, which is relative to the work area, is used when
			// the saved width is finite and non-zero.
			if (NewMainBy != null) {
				np = new Point(NewMainBy.Left + ciWinOffset, NewMainBy.Top + ciWinOffset);
				os = new Size(NewMainBy.ActualWidth, NewMainBy.ActualHeight);
			} else if (!Double.IsNaN(Stgs.Width) && !Double.IsInfinity(Stgs.Width) && Stgs.Width != 0) {
				np = new Point(wr.Left + Stgs.Left, wr.Top + Stgs.Top);
				os = new Size(Stgs.Width, Stgs.Height);
			}
			if (os != null) {
				Size sz = (Size)os;
				// Util.AdjustLocation gets the proposed point, the size and the work area, and
				// returns the position that is applied.
				Util.AdjustLocation((Point)np, sz, wr, out Point p);
				Left = p.X; Top = p.Y; Width = sz.Width; Height = sz.Height;
			}

			// WinHandle 関連読込.
			TgtHWnd = new IntPtr(Stgs.TgtHWnd);
			TbWinHandle.Text = Stgs.WinHandle;  // TextChanged() で WinHandleTextChangedBody(text) を実行.

			if (First) {
				if (Stgs.History != null) History.AddRange(Stgs.History);
				CColorDict[] dicts = { Stgs.ColorDictA, Stgs.ColorDictB, Stgs.ColorDictC };
				foreach (CColorDict cd in dicts) {
					// Each colour is linked back to the dictionary that holds it.
					if (cd.Data != null) foreach (CColor c in cd.Data) c.Dict = cd;
				}
				TgtDate = Stgs.TgtDate;
				TgtProcId = Stgs.TgtProcId;
				TgtInfo = Stgs.TgtInfo;
				TgtProcName = Stgs.TgtProcName;
				// Assigning TbWinHandle.Text above runs the handle parser, which overwrites
				// TgtHWnd. The saved handle is restored here.
				TgtHWnd = new IntPtr(Stgs.TgtHWnd);
			}
			return true;
		}
		/// <summary>
		/// Shows the remaining seconds as Delay minus TimerDelayCount, with a thousands separator.
		/// </summary>
		private String DelayText() => String.Format("{0}{1:#,0} 秒後開始", DelayActive ? "アクティブ・ウインドウ、" : null, Delay - TimerDelayCount);

		/// <summary>
		/// Does nothing when SaveStgsExit is false. Window bounds are stored relative to the work
		/// area, so a window at Left 140 on a work area starting at 40 is saved as 100.
		/// </summary>
		private void SaveStgs(out String error) {
			if (!SaveStgsExit) { error = null; return; }
			Stgs.LoadSave(this, load: false);
			ref Rect wr = ref MoniInfo.RectWork;
			if (CArg.Cmd != ECmd.MakeColor && CArg.Cmd != ECmd.PickColor) {
				if (CArg.Cmd == ECmd.Copy || CArg.Cmd == ECmd.Save) { }	// 画面外 (cdOutScreen) の位置は記録しない
				else if (WindowState == WindowState.Normal) {
					Stgs.Left = Left - wr.Left;
					Stgs.Top = Top - wr.Top;
					Stgs.Width = ActualWidth;
					Stgs.Height = ActualHeight;
				}
				else if (RestoreBounds is Rect rc && !rc.IsEmpty) {  //「最小化・最大化」で終了
					Stgs.Left = rc.Left - wr.Left;
					Stgs.Top = rc.Top - wr.Top;
					Stgs.Width = rc.Width;
					Stgs.Height = rc.Height;
				}

				Stgs.WinHandle = TbWinHandle.Text;
				Stgs.TgtHWnd = TgtHWnd.ToInt64();
				Stgs.TgtProcName = TgtProcName;
				Stgs.TgtDate = TgtDate;
				Stgs.TgtProcId = TgtProcId;
				Stgs.TgtInfo = TgtInfo;
				Stgs.History = History.ToArray();
				CMeasInteg[][] ms = Stgs.MeasIntegValue = new CMeasInteg[ LsMeasInteg.Count ][];
				for (Int32 i = 0; i < ms.Length; i++) ms[ i ] = LsMeasInteg[ i ].ToArray();
				StgsMag.MagnifyX = SctWinImg.ScaleX;
				StgsMag.MagnifyY = SctWinImg.ScaleY;
				StgsRot.Angle = RtWinImg.Angle;
				Stgs.StgsMagnify = StgsMag;
				Stgs.StgsRotate = StgsRot;
			}
			Stgs.ColorHistP = LsColorHistP.ToArray();
			Stgs.ColorHistM = LsColorHistM.ToArray();
			if (CArg.Cmd == ECmd.MakeColor || MakeColor != null) {
				var mc = Stgs.MakeColor;
				if (mc.LsMade != null) {
					mc.Palettes[ mc.PaletteIndex ].MadeIndex = mc.MadeIndex;
					for (Int32 i = 0; i < 5; i++) {
						var ls = mc.Palettes[ i ].LsMade;
						if (ls != null) {
							// A palette whose entries are all EMakeColor.None is saved as null.
							if (!ls.Exists(m => m.Make != EMakeColor.None)) mc.Palettes[ i ].LsMade = null;
						}
					}
				}
				var ls2 = mc.TsStgs.LsShowDate;
				// Removes show dates that no longer have matching test data. Walking backwards
				// keeps RemoveAt from skipping an element.
				for (Int32 i = ls2.Count - 1; i >= 0; i--) {
					DateTime dt = ls2[ i ];
					if (!mc.LsTestData.Exists(d => d.Date == dt)) ls2.RemoveAt(i);
				}
			}

			// If the settings folder cannot be created, the error is shown and nothing is saved.
			CreateDirAppDataIf(out error);
			if (error != null) {
				MsgBoxB.MBox(error);
				return;
			}
			CDataAndSettings.Save(CMy.DataPath, Stgs, CMy.DataBinary, Stgs.SavePrev, out error);
		}
		/// <summary>
		/// XyIndex 1 means the vertical scale. Every other value uses the horizontal scale.
		/// </summary>
		internal Double MagMagnify => (StgsMag.XyIndex != 1) ? SctWinImg.ScaleX : SctWinImg.ScaleY;

		private static void CreateDirAppDataIf(out String error) {
			CreateDirIf(CMy.AppData, out error);
			if (error != null) error = "設定保存用フォルダを作成できません。\r\n" + error;
		}
		/// <summary>
		/// Directory.CreateDirectory also succeeds when the folder already exists. Any exception is
		/// returned as its message instead of being thrown.
		/// </summary>
		private static void CreateDirIf(String dir, out String error) {
			try {
				Directory.CreateDirectory(dir);
				error = null;
			} catch (Exception ex) {
				error = ex.Message;
			}
		}

		/// <summary>
		/// Does nothing unless ShError is set. The developer text is appended only when CMy.DevEnv
		/// is true and devMsg is not empty.
		/// </summary>
		private void ShowError(String msg, String devMsg) {
			if (!ShError) return;
			if (MsgBoxB.MBTitleDefault == null) {
				System.Windows.MessageBox.Show(msg + ((CMy.DevEnv && !String.IsNullOrEmpty(devMsg)) ? "\n\nDEV " + devMsg : null), CMy.Name);
				return;
			}
			var data = new MsgBoxB.MBData() { Title = CMy.Name, Msg = msg, MsgB = (CMy.DevEnv && !String.IsNullOrEmpty(devMsg)) ? "\nDEV " + devMsg : null };
			MsgBoxB.MBox(data);
		}

		/// <summary>
		/// Scroll bars are enabled only for Stretch.None, the only mode in which the image can be
		/// larger than the view. The finally block redraws measurement lines even if applying the
		/// stretch throws.
		/// </summary>
		private void StretchChanged(Object sender, SelectionChangedEventArgs e) {
			HideQrBarLoc(false);
			try {
				WinImg.Stretch = Stretch;
				Boolean b = Stretch == Stretch.None;
				SViewer.VerticalScrollBarVisibility = b ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
				SViewer.HorizontalScrollBarVisibility = b ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
			} finally {
				if (WinImg.Source != null && MeasOn)
					ReproduceLineAndInteg(this, false);
			}

		}

		/// <summary>
		/// Default expands to timer, background, error text, stretch and QR/bar location. Magnify
		/// and Rotate are added only when CancelMagRot is set.
		/// </summary>
		internal void ResetImage(EResetImage rst) {
			var rst2 = rst;
			if (rst2.HasFlag(EResetImage.Default)) {
				rst2 |= EResetImage.Timer;
				rst2 |= EResetImage.HwndBg | EResetImage.StatusError | EResetImage.Stretch | EResetImage.QrBarLoc;
				if (CancelMagRot) rst2 |= EResetImage.Magnify | EResetImage.Rotate;
			}
			if (rst2.HasFlag(EResetImage.Timer)) StopTimer();
			if (rst2.HasFlag(EResetImage.HwndBg)) ((Panel)CcHwnd.Content).Background = null;
			// Status clears the whole status. Without it, StatusError hides only the error line.
			if (rst2.HasFlag(EResetImage.Status)) ClearStatus(false);
			else if (rst2.HasFlag(EResetImage.StatusError)) TblkError.Visibility = Visibility.Hidden;
			if (rst2.HasFlag(EResetImage.QrBarLoc)) HideQrBarLoc(true);
			if (rst2.HasFlag(EResetImage.Image)) {
				WinImg.Source = null;
				if (CancelMagRot) {
					Mag?.Close();
					Rot?.Close();
				}
				TgtDate = DateTime.Now;
				OnPropertyChanged("ReadyWinImg");
				BmpLast?.Dispose();
				BmpLast = null;
				Pip.UpdateSyncItem();
			}
			if (rst2.HasFlag(EResetImage.Magnify)) {
				StgsMag.ModePixel = false;
				StgsMag.XyIndex = 0;
				StgsMag.KeepRatio = false;
				StgsMag.ScaleIndex = CStgsMagnify.ScaleIndexDef;       // SetMagValue(double) で XyIndex を 0 に戻すが.
				// Per the existing notes, this forces a change notification and resets the fit
				// state.
				SetMagValue(1);               // 必ず pp.Xy... が発生するように 0 以外をセット。
				StgsMag.FitPrev = Double.NaN; // 1 (Up2) にならない時は、0(1/2,Down3) をセット。
				if (Mag != null) {
					Mag.LoadStgs();
					Mag.OnPropertyChanged(nameof(Mag.KeepRatio));
				}
			}
			if (rst2.HasFlag(EResetImage.Rotate)) {
				SetRtWinImgAngle(0);
				StgsRot.Scale360 = false;
				StgsRot.EBg = ERotBg.Transparent;
				StgsRot.BgRgb = CStgsRotate.BgRgbDef;
				Rot?.LoadStgs();
			}
			if (rst2.HasFlag(EResetImage.Stretch) && StretchIndex != 0) StretchIndex = 0;
		}

		private void TbWinHandleTextChanged(Object sender, TextChangedEventArgs e) {
			String text = TbWinHandle.Text;
			// IsEnabled works as a guard against re-entry: WinHandleTextChangedBody may assign
			// TbWinHandle.Text itself, and that nested event returns here.
			if (!TbWinHandle.IsEnabled || text == "") return;  // 複数ハンドル時、代入すると呼ばれる（ 0x123 0x456）.
			TbWinHandle.IsEnabled = false;
			WinHandleTextChangedBody(text);
			TbWinHandle.IsEnabled = true;
		}
		private void WinHandleTextChangedBody(String text) {
			ResetImage(EResetImage.Default);
			ReadWinHandle(text, out String error);
			Boolean b = error == null;
			// If the whole text is not one handle, it is split. "0" and "x" prefixes get a space
			// in front, so "0x1230x456" splits into "0x123" and "0x456". The first token that
			// names a window is used.
			if (!b) {  // 半角スペース、部分削除等で複数のハンドル。
				Char[] cc = { ' ', '　', '\t', '\r', '\n', ',', '、', '，', '(', ')', '（', '）' };  // 0x123, 456
				String[] ss = text.Replace("0X", " 0X").Replace("0x", " 0x").Split(cc, StringSplitOptions.RemoveEmptyEntries);
				Int32 n = ss.Length;
				for (Int32 i = 0; i < n; i++) {
					String s = ss[ i ];
					ReadWinHandle(s, out String err);
					b = err == null;
					if (b) {
						// With several tokens, the text is replaced by the usable token and the
						// cyan background marks the substitution. A single token leaves the text
						// unchanged.
						if (n <= 1) break;
						TbWinHandle.Text = s;
						((Panel)CcHwnd.Content).Background = Brushes.Cyan;
						break;
					}
				}
			}
			// If no token works, the error from the first, whole-text attempt is shown.
			if (!b) WriteStatus(error, true, true);
			if (b) GetWinImageAndShow();
		}

		private void ReadWinHandle(String text, out String error) {
			TgtHWnd = IntPtr.Zero;
			error = null;
			NumberStyles ns;
			// "0x", a leading '0' or any letter a to f means hexadecimal, so "1a" is 26 and "123"
			// is decimal 123.
			String s = text.Trim().ToLower();
			if (s.StartsWith("0x")) {
				s = s.Substring(2);
				ns = NumberStyles.HexNumber;
			}
			else if (s != "" && (s[ 0 ] == '0' || s.IndexOfAny("abcdef".ToCharArray()) >= 0))
				ns = NumberStyles.HexNumber;
			else
				ns = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands;
			// TgtHWnd keeps the parsed value even when no window has that handle. error is null
			// only when parsing succeeds and IsWindow confirms the window.
			if (!Int64.TryParse(s.NormalizeString(), ns, null, out Int64 rt)) { error = "ウインドウ・ハンドルを読み取れません。"; return; }
			TgtHWnd = new IntPtr(rt);
			if (!NativeMethods.IsWindow(TgtHWnd)) error = "ウインドウが見つかりません。";
		}

		private void GetWinImageAndShow() {
			// The target is brought to the front only when activation is enabled, the target is
			// not the desktop, and it is not already in front.
			Boolean active = ActivateS_ && TgtHWnd != Util.HDesktop.hWnd && NativeMethods.GetForegroundWindow() != TgtHWnd;
			if (active) {
				IntPtr hWndAnc = NativeMethods.GetAncestor(TgtHWnd, NativeMethods.GA.ROOT);
				// Only a top-level window is brought to the front.
				if (hWndAnc == TgtHWnd) {
					Util.ForegroundWin(TgtHWnd, out String err);           // TBar で警告音がすることがある.
					if (err != null) WriteStatus((CMy.DevEnv ? "Util.ForegroundWin(): " : null) + err + " " + Util.sWin32Error(), true, true);
				}
			}
			// The delay is the leading number of the selected item's text, so "3 秒" gives 3.
			// Non-numeric text gives 10 in active-window mode and 0 otherwise.
			if (!Int32.TryParse(((String)((ComboBoxItem)CmDelay.SelectedItem).Content).Split(' ')[ 0 ], out Delay))
				Delay = DelayActive ? 10 : 0;
			Boolean delay = Delay > 0;
			// With no delay and no activation, the capture runs at once. Otherwise it waits on
			// TimerDelay so an activated window can come to the front first.
			if (!delay && !active) {
				GetWinImageAndShowBody(out _, null);
				return;
			}
			StartDelay(delay, () => GetWinImageAndShowBody(out _, null));
			if (delay) WriteStatus(DelayText(), false, true);
		}
		/// <summary>
		/// With a delay the timer ticks every second. Without one, it fires once after
		/// Stgs.WindowDelay milliseconds, and the first tick runs the action because the count
		/// already reaches Delay 0.
		/// </summary>
		private void StartDelay(Boolean delay, Action act) {
			TimerDelayCount = 0;
			TimerDelay.Tag = act;
			TimerDelay.Interval = TimeSpan.FromMilliseconds(delay ? 1000 : Stgs.WindowDelay);
			TimerDelay.Start();
		}

		/// <param name="log">ログリストに書込む場合 true.</param>
		/// <returns>ステータス文字列.</returns>
		internal String WriteStatus(String sts, Boolean err, Boolean log) {
			return WriteStatus(DateTime.Now, sts, err, log);
		}
		/// <param name="log">ログリストに書込む場合 true.</param>
		/// <returns>ステータス文字列.</returns>
		internal String WriteStatus(DateTime now, String sts, Boolean err, Boolean log) {
			// Returns null while writing is disabled. Line breaks are turned into spaces, and the
			// time format is chosen by StatusDateFormat from the start and current times.
			if (WriteStatusDisable) return null;
			String s1 = sts.Replace("\r\n", " ").Replace("\n", " ");
			String s2 = now.ToString(StatusDateFormat(CMy.Start, now)) + " " + s1;
			// Errors go to TblkError with a beep. Normal messages replace the status line.
			if (err) {
				TblkError.Text = s2;
				TblkError.Visibility = Visibility.Visible;
				SystemSounds.Beep.Play();
				if (String.IsNullOrEmpty(TblkStatus.Text)) TblkStatus.Visibility = Visibility.Hidden;
			}
			else
				SetTblkStatusText(s2);
			// An entry is logged only when log or StatusLogAll is set and StatusLog is not 0.
			// StatusLog caps the list, so at 100 of 100 entries the oldest is dropped before the
			// new one is added.
			if (!log && !Stgs.StatusLogAll || Stgs.StatusLog == 0) return s2;
			if (LsStatus.Count + 1 > Stgs.StatusLog) LsStatus.RemoveAt(0);  // 最初を削除。
			LsStatus.Add(new CStatus() { Date = now, Status = s1, Error = err, Log = log });
			return s2;
		}
	}
}
