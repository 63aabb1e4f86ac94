/*
 * Lets the user choose the folder and file name for saving the main window's image, and shows the
 * resulting path in TblkDest as five runs that are refreshed after each setting change. All
 * choices are written into the CStgsSave object shared with MainWindow, and MainWindow.GetSavePath
 * reads them back to build the name and path. A list box offers earlier save paths, newest first,
 * followed by a default entry, an AppData entry and, when there is one, the last dropped file.
 * Context menus edit the date, sequence-number and head/tail options for the text added to the
 * name. Saving goes through MainWindow.SaveImage, and only a successful save advances the sequence
 * number and adds a history entry.
 */
using Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using WForms = System.Windows.Forms;
using static System.Windows.Media.Brushes;
using static WinImage.MainWindow;
using static Library.MsgBoxB;

namespace WinImage
{
	/// <summary>SaveFile.xaml の相互作用ロジック</summary>
	public partial class SaveFile : Window, INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;
		public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		/// <summary>
		/// MainWin and This are exposed as properties so that XAML bindings through DataContext can
		/// reach them.
		/// </summary>
		public	MainWindow	MainWin { get; set; }
		public SaveFile		This	{ get; set; }

	///////////////////////////////////////////////////////////////////////

		private bool	IgnoreEvent	= true;

		internal		CStgsSave	StgsSave;
		/// <summary>
		/// Static, so the same dialog object is reused by every SaveFile instance; BtFileClick
		/// therefore resets its directory, title, name and filter before each use.
		/// </summary>
		private static	Microsoft.Win32.FileDialog	FileDialog;
		/// <summary>
		/// Set only while LbxPathSelectionChanged fills the text boxes, so that the folder and name
		/// TextChanged handlers keep the list selection instead of clearing it.
		/// </summary>
		private			bool		LbPathSelected;

		/// <summary>
		/// Static and disposable; DisposeFolderDialogIf releases it and clears the field so the
		/// next BtFolderClick creates a new one.
		/// </summary>
		private static	WForms.FolderBrowserDialog	FolderDialog;

		/// <summary>
		/// The five runs are added to TblkDest in this order, making the preview read directory,
		/// head addition, name base, tail addition, extension. The two addition runs get a
		/// highlight background. For example, Dir "C:\a", name base "x", addition "007" at the head
		/// and encoding png give "C:\a\007x.png".
		/// </summary>
		private readonly Run	RunDir		= new Run();
		private readonly Run	RunAddH		= new Run { Background = SystemColors.GradientActiveCaptionBrush };
		private readonly Run	RunNameBase	= new Run();
		private readonly Run	RunAddT		= new Run { Background = SystemColors.GradientActiveCaptionBrush };
		private readonly Run	RunExt		= new Run();

		/// <summary>
		/// A DateIndex equal to DateFmts.Length (8) selects the user's DateCustom format instead of
		/// one of these entries.
		/// </summary>
		internal static readonly string[]	DateFmts	= new string[]
			{ "HHmm", "HHmmss", "MMdd-HHmm", "MMdd-HHmmss", "M月d日H時m分", "yyMMdd-HHmm", "yyMMdd-HHmmss", "yyyy年M月d日H時m分" };
		/// <summary>
		/// Indexed by StgsSave.NumIndex; "000" turns 7 into "007".
		/// </summary>
		internal static			  string[]	NumFmts		= new string[] { "0", "00", "000", "0000" };

		public SaveFile(MainWindow mw)
		{
			InitializeComponent();
			StgsSave	= mw.StgsSave;
			MainWin		= mw;
			This		= this;
			Owner		= mw;
			DataContext	= this;

			// LoadStgs must run before TblkDest gets its runs and before IgnoreEvent is cleared,
			// so the texts it sets are already in place and the change handlers skip the writes
			// they trigger.
			LoadStgs();
			SetSize();
			SetContextMenu();
			SetPending();

			TblkDest.Inlines.AddRange(new Run[] {RunDir, RunAddH, RunNameBase, RunAddT, RunExt});
			IgnoreEvent	= false;
		}
		private void SetPending()
		{
			// A scale of 1 and an angle of 0 or 360 count as no pending change; otherwise the info
			// text lists the magnification, the rotation, or both on two lines, and the Apply
			// button is shown.
			double	sw	= MainWin.SctWinImg.ScaleX;
			bool	bm	= sw != 1;
			double	ra	= MainWin.RtWinImg.Angle;
			bool	br	= ra != 0 && ra != 360;

			string	mag	= bm ? "拡大 " + sw.ToString(Magnify.FmtMag(MainWin.StgsMag)) + " 倍" : null;
			string	rot	= br ? "回転 " + ra.ToString("0.#") + " 度" : null;
			string	pnd	= bm & br ? mag + "\r\n" + rot : bm ? mag : br ? rot : null;

			TblkInfo.Text		= pnd;
			BtApply.Visibility	= bm | br ? Visibility.Visible : Visibility.Hidden;

			Top	= cdOutScreen;	// 時折 ContentRendered で Top の修正前に表示されるので避けて置く
		}
		/// <summary>
		/// Places the window at the location saved in StgsSave.Bounds, relative to the main window.
		/// </summary>
		private void WinLoaded(object sender, RoutedEventArgs e) => SetDialogLoc(this, MainWin, StgsSave.Bounds.Location);

		private void WinClosing(object sender, CancelEventArgs e)
		{
			// Restoring the normal state first makes Left, Top and the actual size those of the
			// normal window, so a maximised or minimised state is not stored as the bounds.
			WindowState	= WindowState.Normal;
			var	pl		= new Point(Left, Top);
			StgsSave.Bounds	= new Rect(pl, new Size(ActualWidth, ActualHeight));
			Stgs.LocCom		= pl;	// コンテクストメニューのクローズと連動していないのでここで別途保存
		}
		private void WinKeyDown(object sender, KeyEventArgs e)
		{
			// Only Enter, Escape, F1 and the question-mark key are handled; other keys return
			// before Handled is set, so they continue on.
			if (e.Source is TextBox) return;	// Enter キー入力した時に既定のボタンが動作しないように

			switch (e.Key) {
			  case Key.Return	: BtClick(BtSave, null);	break;
			  case Key.Escape	: BtClick(BtClose, null);	break;
			  case Key.F1		:
			  case Key.OemQuestion	: ShowHelp(EHelp.SaveFile);	break;
			  default			: return;
			}
			e.Handled	= true;
		}
		private void CxFileExtCheckedChanged(object sender, RoutedEventArgs e) => StgsSave.FileExt = CxFileExt.IsChecked ?? false;

		private void BtFileClick(object sender, RoutedEventArgs e)
		{
			// With Shift held, no dialog opens; the current save path is shown in Explorer, and
			// nothing happens if that path is empty.
			if (Keyboard.Modifiers == ModifierKeys.Shift) {		// shift キー 押下時はエクスプローラで場所を見せる
				MainWin.GetSavePath(out string pt);
				if (!string.IsNullOrEmpty(pt)) Util.bOpenFolderSelect(pt);
				return;
			}
			// An open-file dialog with existence checks turned off lets the user type a name that
			// does not exist yet.
			FileDialog		= FileDialog ?? new Microsoft.Win32.OpenFileDialog();
			FileDialog.InitialDirectory	= StgsSave.Dir;
			FileDialog.Title	= "保存先を指定します。";
			FileDialog.FileName	= $"{StgsSave.NameBase}.{StgsSave.Encode}";
			string	eefs	= null;
			// Joins the encoding names into one filter pattern; names "a" and "b" give "*.a;*.b".
			foreach (string ext in Enum.GetNames(typeof(EEncode))) {
				eefs	+= (eefs == null ? null : ";") + $"*.{ext}";
			}
			FileDialog.Filter	= $"画像ファイル|{eefs}|全ファイル|*.*";
			FileDialog.CheckFileExists	= false;
			FileDialog.CheckPathExists	= false;
			if (!(FileDialog.ShowDialog(this) ?? false)) return;

			// Choosing a file switches to a free name, so the picked name is used as typed rather
			// than generated from the name options.
			CxName.IsChecked	= false;
			string	path	= FileDialog.FileName;	// 絶対パス
			TbFolder.Text		= Path.GetDirectoryName	(path);
			TbName	.Text		= Path.GetFileNameWithoutExtension(path);

			// The extension is lower-cased before matching because EncodeFromFileExt compares
			// names exactly; an extension that matches no encoding leaves the current one
			// unchanged.
			if (StgsSave.FileExt) {	// 拡張子取り込みの場合は選択した拡張子で上書き
				var	efx	= EncodeFromFileExt(Path.GetExtension(path).ToLower());
				if (efx != (EEncode)(-1)) {
					MainWin.EncodeIndex	= (int)efx;
					SetRunExtText(efx);
				}
			}
		}
		private void LbxPathSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Ignores selections made during setup and clicks that leave no path entry selected.
			if (IgnoreEvent || !(LbxPath.SelectedItem is ListBoxItem lbi) || !(lbi.Content is CLbxPath lst)) return;
			LbPathSelected	= true;
			string	path	= lst.Path;	// 絶対パス
			StgsSave.Dir	= Path.GetDirectoryName(path);
			// A history entry saved with generated names restores those name options; a free
			// entry, or one of the fixed default, AppData or drop entries, puts its own name into
			// the name box.
			bool	free	= lst.Name == EFileName.Free;
			CxName.IsChecked= !free;

			if (free) {
				// Uses the name base stored in the history entry, or else the file name of the
				// path without its extension.
				string	fnm	= StgsSave.NameBase	= lst.NameBase ?? Path.GetFileNameWithoutExtension(path);
				CxName.IsChecked	= false;
				TbFolder.Text	= StgsSave.Dir;
				TbName	.Text	= fnm;	// ドロップファイルも既定ファイル名扱いにする

				if (StgsSave.FileExt) {	// 拡張子取り込みの場合は選択した拡張子で上書き
					var	efx	= EncodeFromFileExt(Path.GetExtension(path).ToLower());
					if (efx != (EEncode)(-1)) {
						MainWin.EncodeIndex	= (int)efx;
						SetRunExtText(efx);
					}
				}
			} else {
				TbFolder.Text	= StgsSave.Dir;
				SetRbName(lst.Name);
			}
			LbPathSelected	= false;
		}
		private void BtFolderClick(object sender, RoutedEventArgs e)
		{
			string	pt	= TbFolder.Text;
			// With Shift held, the folder in the text box is opened in Explorer instead of showing
			// the picker.
			if (Keyboard.Modifiers == ModifierKeys.Shift) { Util.bOpenFolder(pt); return; }

			FolderDialog = FolderDialog ?? new WForms.FolderBrowserDialog { Description = "保存先のフォルダを指定します。" };
			FolderDialog.SelectedPath = pt;
			if (FolderDialog.ShowDialog() != WForms.DialogResult.OK) return;

			TbFolder.Text = StgsSave.Dir = FolderDialog.SelectedPath;
			SetRunDirText();
		}
		internal static void DisposeFolderDialogIf()
		{
			FolderDialog?.Dispose();
			FolderDialog = null;
		}
		private void TbFolderTextChanged(object sender, TextChangedEventArgs e)
		{
			if (IgnoreEvent) return;
			// Typing into the folder clears the list selection, because the folder no longer
			// matches the selected entry; LbPathSelected keeps the selection while the list itself
			// is filling the box.
			if (!LbPathSelected) LbxPath.SelectedIndex = -1;

			string	fld	= TbFolder.Text;	// 末尾に区切り文字を追加されると前のフォルダが壊れるので自分が使う
			bool	ok	= fld != "";
			if (ok) {
				// Surrounding double quotes, as in a pasted quoted path, are stripped, so
				// "\"C:\a\"" is checked as C:\a. A lone quote character is left as it is.
				if (fld.Length > 1 && fld.StartsWith("\"") && fld.EndsWith("\"")) fld = fld.Substring(1, fld.Length - 2);

				ok		= fld != "";
				if (ok) {
					ok	= fld.IndexOfAny(Path.GetInvalidPathChars()) == -1;
					if (ok) {
						// A relative path has an empty root and is rejected, as is a root, such as
						// a drive, that does not exist. The folder below the root does not have to
						// exist.
						string	rt	= Path.GetPathRoot(fld);
						ok	= rt != "" && Directory.Exists(rt);
					}
				}
			}
			// An invalid folder only turns the box pink; StgsSave.Dir keeps its last valid value.
			TbFolder.Background	= ok ? null : Pink;

			if (IgnoreEvent || !ok) return;

			StgsSave.Dir	= fld;
			SetRunDirText();
		}
		private void CxNameCheckedChanged(object sender, RoutedEventArgs e)
		{
			// When generated names are on, the name option panel is enabled and the free-name text
			// box is disabled; either way the box shows the name GetSavePath now produces.
			StgsSave.ChangeName	= CxName.IsChecked ?? false;
			SpName.IsEnabled	= StgsSave.ChangeName;
			TbName.IsEnabled	= !StgsSave.ChangeName;
			MainWin.GetSavePath(out _, out _, out string nmb);
			TbName.Text			= nmb;
			SetRunNameBaseText();
		}
		private void RbNameChecked(object sender, RoutedEventArgs e)
		{
			if (IgnoreEvent) return;
			// When sender matches no button, Name is set to None.
			StgsSave.Name	= sender == RbNameFixed ? EFileName.Fixed :
							  sender == RbNameProc  ? EFileName.ProcName :
							  sender == RbNameHWnd  ? EFileName.HWnd :
							  sender == RbNameNone  ? EFileName.Empty : EFileName.None;	// RbProc が入れ替わっても大丈夫にしておく
			// The name generated for the chosen option becomes the new name base, which is stored
			// and shown in the preview.
			MainWin.GetSavePath(out _, out _, out string nmb);
			TbName.Text			= nmb;
			StgsSave.NameBase	= nmb;
			SetRunNameBaseText();
		}
		private void TbNameTextChanged(object sender, TextChangedEventArgs e)
		{
			if (!LbPathSelected) LbxPath.SelectedIndex = -1;

			string	nam	= TbName.Text;
			// Same quote stripping as the folder box; the name is then checked against the
			// characters not allowed in a file name.
			if (nam.Length > 1 && nam.StartsWith("\"") && nam.EndsWith("\"")) nam = nam.Substring(1, nam.Length - 2);

			bool	ok	= nam.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
			TbName.Background	= ok ? null : Pink;

			// Validation and the pink background apply even while settings are loading, but the
			// name is stored only after IgnoreEvent is cleared and only when it is valid.
			if (IgnoreEvent) return;
			if (ok) {
				StgsSave.NameBase	= nam;
				SetRunNameBaseText();
			}
		}
		private void CxNameAddCheckedChanged(object sender, RoutedEventArgs e)
		{
			StgsSave.AddName	= IsChecked(CxNameAdd);
			SetRunAddText();
		}
		private void BtDestClick(object sender, RoutedEventArgs e)
		{
			ModifierKeys	mk	= Keyboard.Modifiers;
			MainWin.GetSavePath(out string path);
			// No modifier shows the full path in a message box, Shift copies it to the clipboard,
			// and any other combination only beeps.
			if (mk == ModifierKeys.None) {	// 何もついていない→保存先を表示
				Library.MsgBoxB.MBox(new Library.MsgBoxB.MBData { Owner = this,
					Title = "今保存した場合の保存先", Msg = path,
					Btns  = Library.MsgBoxB.MBBtns.Custom, WiMax = 500,
					BtnsS = new string[] { "閉じる" }, MsgImg = Library.MsgBoxB.MBImage.None } );

			} else if (mk == ModifierKeys.Shift) {	// shift キー 押下時は絶対パスをクリップボードに
				ClipboardSetText(path, "保存先のコピーに失敗しました。", this, true);

			} else {				// 何か押してたら警告音
				SystemSounds.Beep.Play();
			}
		}
		private void BtApplyClick(object sender, RoutedEventArgs e)
		{
			// The scale and angle are read before ApplyWinImg and the resets, so the status
			// message reports the values that were applied, joining both with "と" when both
			// changed.
			double	sw	= MainWin.SctWinImg.ScaleX;
			bool	br	= sw != 1;
			double	ra	= MainWin.RtWinImg.Angle;
			bool	bt	= ra != 0 && ra != 360;
			if (br || bt) {
				MainWin.ApplyWinImg(br, bt);
				if (br) MainWin.SetMagValue(1);
				if (bt) MainWin.SetRtWinImgAngle(0);
			}
			string	mag	= br ? "拡大 " + sw.ToString(Magnify.FmtMag(MainWin.StgsMag)) + " 倍" : null;
			string	rot	= bt ? "回転 " + ra.ToString("0.#")+ " 度" : null;
			MainWin.WriteStatus((br & bt ? mag + "と " + rot : br ? mag : bt ? rot : null) + "を適用", false, true);

			TblkInfo.Text		= null;
			BtApply.Visibility	= Visibility.Hidden;
		}
		private void BtClick(object sender, RoutedEventArgs e)
		{
			// For the save buttons, the path and name base are taken from GetSavePath; BtSaveOv
			// also turns on overwriting. If SaveImage does not return OK, the dialog stays open
			// and no counter or history changes.
			if (sender != BtClose) {
				MainWin.GetSavePath(out string path, out _, out string nmb);
				StgsSave.OverWrite	= sender == BtSaveOv;
				if (MainWin.SaveImage(this, StgsSave.Encode, path) != MBResult.OK) return;
				// The sequence number moves by the increment only after a successful save, so the
				// next save gets the next number; a negative increment counts down.
				if (StgsSave.SaveAdd == ESAveAdd.Number) StgsSave.Number += StgsSave.NumInc;	// 連番にインクリメントして設定
				UpdateSaveHist(path, nmb, StgsSave.ChangeName ? StgsSave.Name : EFileName.Free);
				// Saving to the capture path also records the bitmap rectangle and its position in
				// the settings.
				if (path == SaveLoadCapturePath) {
					Stgs.RectBmp	= MainWin.RectBmp;		// 保存位置は記録しておく
					Stgs.RectBmpPos	= MainWin.RectBmpPos;
				}
			}
			// Setting DialogResult closes a window shown with ShowDialog; it is true for either
			// save button and false for Close.
			DialogResult	= sender == BtSave || sender == BtSaveOv;
		}
		//==============================================================
		#region 私的メソッド

		private void SetSize()
		{
			// The minimum size is the designed size plus a margin, taken before Width and Height
			// are replaced. A stored width of 0 means no saved size, so defaults are used.
			ref Rect	rs	= ref StgsSave.Bounds;
			MinWidth	= Width  + 14;
			MinHeight	= Height + 23;
			if (rs.Width == 0) { Width = 466; Height = 278; } else { Width = rs.Width; Height = rs.Height; }	// ウィンドウサイズ
		}
		private static bool IsChecked(System.Windows.Controls.Primitives.ToggleButton tb) => tb.IsChecked ?? false;
		#endregion
		//==============================================================
		#region コンテキストメニュー

		private class CLbxPath
		{
			/// <summary>
			/// A null name takes the current setting: the chosen name option when generated names
			/// are on, otherwise Free.
			/// </summary>
			internal CLbxPath(string desc, string path, string namb, EFileName? name)
			{
				Desc	= desc;
				Path	= path;
				NameBase= namb;
				Name	= name ?? (MainWindow.Stgs.StgsSave.ChangeName ? MainWindow.Stgs.StgsSave.Name : EFileName.Free);
			}
			/// <summary>
			/// Gives the description, a space and the path, or only the path when there is no
			/// description.
			/// </summary>
			public override string ToString()
			{
				if (!string.IsNullOrEmpty(Desc))	return Desc + " " + Path;
				return Path;
			}
			internal string		Desc;
			internal string		Path;
			internal string		NameBase;
			internal EFileName	Name;
		}
		#endregion
		//==============================================================
		#region 初期化

		private void LoadStgs()
		{
			// Fills the controls from StgsSave, then asks GetSavePath for the folder and name base
			// so the text boxes and preview runs match what a save would use now.
			CxFileExt	.IsChecked	= StgsSave.FileExt;
			
			SetLbxPath();
			bool	b	= StgsSave.ChangeName;
			CxName		.IsChecked	= b;
			SpName		.IsEnabled	= b;
			SetRbName(StgsSave.Name);
			SetCxNameAddContent();
			CxNameAdd	.IsChecked	= StgsSave.AddName;

			MainWin.GetSavePath(out string path, out string dir, out string nmb);
			StgsSave.NameBase		= nmb;
			TbFolder	.Text		= dir ;
			TbName		.Text		= nmb ;
			SetRunDirText();
			SetRunNameBaseText();
			SetRunAddText();
			SetRunExtText(StgsSave.Encode);
			// An increment of 0 is replaced by 1, which keeps the same rule as the number input
			// dialog, where 0 is refused.
			if (StgsSave.NumInc == 0) StgsSave.NumInc = 1;
		}
		/// <summary>
		/// Any value other than Empty, HWnd or ProcName, Free included, checks the fixed-name
		/// button.
		/// </summary>
		private void SetRbName(EFileName nm) => (nm == EFileName.Empty ? RbNameNone : nm == EFileName.HWnd ? RbNameHWnd : nm == EFileName.ProcName ? RbNameProc : RbNameFixed).IsChecked = true;

		/// <summary>
		/// Trailing separators are trimmed and one is appended, so "C:\a\\" and "C:\a" both show as
		/// "C:\a\".
		/// </summary>
		private void SetRunDirText() => RunDir.Text = string.IsNullOrEmpty(StgsSave.Dir) ? null :
			StgsSave.Dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		private void SetRunNameBaseText() => RunNameBase.Text = StgsSave.NameBase;
		private void SetRunAddText()
		{
			GetRunAddText(MainWin, out string txth, out string txtt);
			RunAddH.Text	= txth;
			RunAddT.Text	= txtt;
		}
		/// <summary>
		/// Builds the text added to the name: nothing when AddName is off, otherwise the sequence
		/// number in the chosen number format or a date in the chosen format. The date is the
		/// image's capture date for DateGet and the current time otherwise. Number 12 with format
		/// "0000" gives "0012". The result goes into head or tail depending on AddHead, and the
		/// other one is null.
		/// </summary>
		internal static void GetRunAddText(MainWindow mw, out string head, out string tail)
		{
			CStgsSave	ss	= mw.StgsSave;
			// The same addition GetSavePath puts before or after the name base.
			string		add	= !ss.AddName ? null : ss.SaveAdd == ESAveAdd.Number ? ss.Number.ToString(NumFmts[ss.NumIndex]) :
				(ss.SaveAdd == ESAveAdd.DateGet ? mw.TgtDate : DateTime.Now).ToString(ss.DateIndex >= DateFmts.Length ? ss.DateCustom : DateFmts[ss.DateIndex]);
			head	= ss.AddHead ? add : null;
			tail	= ss.AddHead ? null : add;
		}
		private void SetRunExtText(EEncode code) => RunExt.Text = $".{code}";

		private void SetContextMenu() // ウインドウや項目、連携で設定する内容があるもの
		{
			// 「説明を表示する」 ContextMenu.Items・CxNameAdd.ContextMenu.Items・LbxPath.ContextMenu.Items 共用
			void MenuHelpClick(object sndr, RoutedEventArgs rea) => ShowHelp(EHelp.SaveFile);

			// 末尾に「説明を表示する」
			void AddMenuItemHelp(ItemCollection itc, bool sep)
			{
				// Appends the help item, with an optional separator before it, to the given menu;
				// the window, the name-addition box and the path list each get one.
				if (sep) itc.Add(new Separator());
				var	mi = new MenuItem { Header = "説明を表示する (_H)" };
				mi.Click += MenuHelpClick;
				itc.Add(mi);
			}
			// ウィンドウ
			ContextMenu	= new ContextMenu();
			AddMenuItemHelp(ContextMenu.Items, false);
			// ファイル名に日時等付加
			CxNameAdd.ContextMenu	= new ContextMenu();
			var				its		= CxNameAdd.ContextMenu.Items;
			MenuItem		miGet	= new MenuItem { Header = "画像取得日時 (_G)" }, 
							miSave	= new MenuItem { Header = "保存日時 (_S)" },
							miNum	= new MenuItem { Header = "連番 (_N)" };
			its.Add(miGet);
			its.Add(miSave);
			its.Add(miNum);
			its.Add(new Separator());
			MenuItem		mi		= new MenuItem { Header = "先頭に付加 (_A)", IsChecked = StgsSave.AddHead, ToolTip = "解除時は後部に付加" };
			// Toggling head placement also turns on the name addition, so the preview shows the
			// change at once.
			mi.Click += (s,e) => { CxNameAdd.IsChecked = true; StgsSave.AddHead = (s as MenuItem).IsChecked = !StgsSave.AddHead; SetRunAddText(); };
			its.Add(mi);
			MenuItem		miNs	= new MenuItem { ToolTip = "Shift+ 番号を 0 に" };
			its.Add(miNs);
			MenuItem		miDateFmt	= new MenuItem { Header = "日時書式 (_F)" };
			its.Add(miDateFmt);
			ItemCollection	itsf	= miDateFmt.Items;
			// An underscore in a menu header marks an access key, so underscores in the user's
			// format are doubled to show as plain text.
			string	ddtm	= "入力：" + StgsSave.DateCustom.Replace("_", "__");	// ここのみ「_」を含むので置き換え
			int		cur		= StgsSave.DateIndex;
			// One more item than there are fixed formats is created; the last one, index
			// DateFmts.Length, is the custom format entry. Each item's Tag holds its index for the
			// click handler.
			for (int i = 0; i <= DateFmts.Length; i++) {
				bool	input	= i == DateFmts.Length, on = i == cur;
				var	txt	= input ? ddtm : DateFmts[i];
				mi	= new MenuItem { Header= $"{txt} (_{Util.sSck(i, true)})", IsChecked = on, Tag = i,
					ToolTip = input ? "Shift+ 書式選択のみ" : null };
				mi.Click	+= (s,e) => {
					int idx	= (int)(s as MenuItem).Tag;
					// Clicking the custom entry without Shift opens an input box first; with Shift
					// it only selects the stored custom format.
					if (idx == DateFmts.Length && Keyboard.Modifiers != ModifierKeys.Shift) {
						string	msg	= "独自に指定する日時書式を入力します。\r\n\r\n日時書式の詳細はマイクロソフト社の技術文書を参照ください。\r\n"
										+ "（参考）「MSDN 日時書式」でネット検索すると見つかるでしょう。\r\n\r\n"
										+ "空白にすると参考用の「y年M月d日(ddd曜)H時m分s秒」に戻します。";
						if (MBox(new MBData { Owner = this, Msg = msg, TBox = StgsSave.DateCustom ?? "", Btns = MBBtns.OKCancel, MsgImg = MBImage.None,
							Pos = (MBDlg)(mb => {
								mb.Top	= cdOutScreen;
								mb.ContentRendered += (s1, e1) => SetDialogLoc(mb, MainWin, StgsSave.LocDateFmt);
								mb.Closing += (s1, e1) => {
									var	pt	= new Point(mb.Left, mb.Top);
									StgsSave.LocDateFmt	= pt;
									Stgs.LocCom			= pt;
								};
							}),
							OnBtClick = (mb,sndr,rea) => {
								if (sndr != mb.BtA) { mb.Close(); return; }
								string	nef	= mb.TbMsg.Text;
								// An empty entry is replaced by the sample format. The format is
								// tested by formatting the current time: "HH:mm" gives a time such
								// as "14:05", and its colon at the 3rd character makes the dialog
								// refuse it. An invalid format string throws and is reported
								// instead.
								if (nef == "") nef = "y年M月d日(ddd曜)H時m分s秒";
								try {
									string	dm	= DateTime.Now.ToString(nef);
									var	ix	= dm.IndexOfAny(Path.GetInvalidFileNameChars());
									if (ix != -1) {
										msg	= "入力された書式で変換した日時に、ファイル名に使用できない文字が含まれています。修正が必要です。"
												+ $"\r\n\r\n（変換例）「{dm}」の {ix + 1} 文字目「{dm[ix]}」はファイル名に使用できません。";
										MBox(mb, msg);
										return;
									}
								} catch (Exception ex) {
									MBox(mb, "書式が不正です。修正が必要です。\r\n\r\n" + ex.Message);
									return;
								}
								StgsSave.DateCustom		= nef;
								mb.MessageBoxResult		= MBResult.OK;
								mb.Close();
							} } ) != MBResult.OK)
							return;
						// The custom item's header is rebuilt with the new format while keeping
						// its access-key character.
						Util.SplitMenuText(s as MenuItem, out string sck);
						(s as MenuItem).Header	= "入力：" + StgsSave.DateCustom.Replace("_", "__") + $" (_{sck})";
					}
					CxNameAdd.IsChecked	= true;
					StgsSave.DateIndex	= idx;
					// Checks only the item whose Tag equals the chosen index, so one date format
					// stays checked.
					foreach (var j in itsf)
						if (j is MenuItem mj) mj.IsChecked = (int)mj.Tag == idx;
					SetRunAddText();
				};
				itsf.Add(mi);
			}
			MenuItem		miNumFmt	= new MenuItem { Header = "連番書式 (_F)" };
			its.Add(miNumFmt);
			for (int i = 0; i < NumFmts.Length; i++) {
				string	nm = NumFmts[i];
				mi	= new MenuItem { Header = $"{nm} (_{Util.sSck(i, true)})", Tag = i };
				mi.Click	+= (s,e) => {
					CxNameAdd.IsChecked	= true;
					StgsSave.NumIndex	= (int)(s as MenuItem).Tag;
					SetRunAddText();
					SetMenuNumChecked();
				};
				miNumFmt.Items.Add(mi);
			}
			SetMenuNumChecked();
			miNs.Click	+= (s,e) => {	// マウス右ボタンでなければ直接入力させる
				// Shift-clicking resets the sequence number to 0 without asking; a plain click
				// opens the input box.
				if (Keyboard.Modifiers == ModifierKeys.Shift) {
					CxNameAdd.IsChecked	= true;
					StgsSave.Number		= 0;
					SetMenuText();
					SetRunAddText();
					return;
				}
				string	msg	= "番号を入力します。\r\n書式は「番号」または「番号、増分」"
							+ "で、増分を指定しない場合は 1 です。\r\n保存する度に番号に増分が加算されます。";
				string	tbx	= $"{StgsSave.Number}{(StgsSave.NumInc == 1 ? null : $", {StgsSave.NumInc}")}";
				MBox(new MBData { Owner = this, Msg = msg, TBox = tbx, Btns = MBBtns.OKCancel, MsgImg = MBImage.None,
					OnBtClick = (mb,s1,e1) => {
						if (s1 == mb.BtA) {
							// Accepts "number" or "number, increment": "5, 2" sets Number 5 and
							// increment 2, "5" sets increment 1. More than two parts, unreadable
							// numbers, or an increment of 0 are refused and the box stays open.
							string[]	num	= Util.NormalizeString(mb.TbMsg.Text.Trim()).Split(',');
							if (num.Length > 2) { MBox(mb, "項目数が不正です。"); return; }
							if (!int.TryParse (num[0].Trim(), out int nm)) { MBox(mb, "番号を読み取れません。"); return; }
							int	incr	= 1;	// 増分無指定の時
							if (num.Length == 2 && !int.TryParse(num[1].Trim(), out incr)) { MBox(mb, "増分を読み取れません。"); return; }
							if (incr == 0) { MBox(mb, "増分が不正です。0 以外を指定します。"); return; }
							CxNameAdd.IsChecked	= true;
							StgsSave.Number		= nm;
							StgsSave.NumInc		= incr;
							SetMenuText();
							SetRunAddText();
						}
						mb.Close();
				} } );
			};
			// The three addition-type items share the same handler, which chooses the type from
			// the sender and refreshes the checks, the preview and the check box label.
			miGet	.Click	+= (s,e) => { CxNameAdd.IsChecked = true; StgsSave.SaveAdd = s == miGet ? ESAveAdd.DateGet : s == miSave ? ESAveAdd.DateSave : ESAveAdd.Number; SetMenuText(); SetRunAddText(); SetCxNameAddContent(); };
			miSave	.Click	+= (s,e) => { CxNameAdd.IsChecked = true; StgsSave.SaveAdd = s == miGet ? ESAveAdd.DateGet : s == miSave ? ESAveAdd.DateSave : ESAveAdd.Number; SetMenuText(); SetRunAddText(); SetCxNameAddContent(); };
			miNum	.Click	+= (s,e) => { CxNameAdd.IsChecked = true; StgsSave.SaveAdd = s == miGet ? ESAveAdd.DateGet : s == miSave ? ESAveAdd.DateSave : ESAveAdd.Number; SetMenuText(); SetRunAddText(); SetCxNameAddContent(); };
			SetMenuText();

			void SetMenuNumChecked()
			{
				int	idx	= StgsSave.NumIndex;
				for (int i = 0; i < NumFmts.Length; i++)
					(miNumFmt.Items[i] as MenuItem).IsChecked = idx == i;
			}
			void SetMenuText()
			{
				// Only one addition type is checked. The number items are enabled only for
				// numbering and the date-format item only for dates; the number header leaves out
				// the increment when it is 1.
				var	sa	= StgsSave.SaveAdd;
				bool	num	= sa == ESAveAdd.Number;
				miGet		.IsChecked	= sa == ESAveAdd.DateGet;
				miSave		.IsChecked	= sa == ESAveAdd.DateSave;
				miNum		.IsChecked	= num;
				int	incr	= StgsSave.NumInc;
				miNs		.Header		= $"連番番号 {StgsSave.Number}{(incr == 1 ? null : $",{incr}")} … (_E)";
				miNs		.IsEnabled	= num;
				miDateFmt	.IsEnabled	= !num;
				miNumFmt	.IsEnabled	= num;
			}
			AddMenuItemHelp(its, true);
			// パスリストボックス
			LbxPath.ContextMenu	= new ContextMenu();
			its					= LbxPath.ContextMenu.Items;
			var	miC	= new MenuItem { Header = "パスをコピー (_C)" };
			// Paths containing a space are copied inside double quotes.
			miC.Click	+= (s,e) => { if (LbxPath.SelectedItem is ListBoxItem lbc && lbc.Content is CLbxPath lpc) ClipboardSetText(lpc.Path.IndexOf(' ') >= 0 ? $"\"{lpc.Path}\"" : lpc.Path, "パスをコピーできません。", this, true); };
			its.Add(miC);
			var	miO	= new MenuItem { Header = "フォルダを開く (_O)" };
			ToolTipService.SetShowOnDisabled(miO, true);
			miO.Click	+= (s, e) => {	// shift キー 押下時はエクスプローラで場所を見せる
				if (!(LbxPath.SelectedItem is ListBoxItem lbi) || !(lbi.Content is CLbxPath lst)) return;
				string	dir	= Path.GetDirectoryName(lst.Path);
				if (!Directory.Exists(dir)) {
					MBox(this, $"フォルダが見つかりません。\r\n\r\n{dir}");
					return;
				}
				if (!Util.bOpenFolderSelect(lst.Path)) MBox(this, "フォルダを開けません。");
			};
			its.Add(miO);
			its.Add(new Separator());
			var				miR	= new MenuItem { Header = "この履歴を削除 (_R)" };
			// The list box shows history newest first (see SetLbxPath), so list box index idx maps
			// to history index Count - 1 - idx; with three entries, index 0 is history item 2.
			// Indexes at or past Count are the fixed entries and cannot be removed.
			List<CSaveHist>	ls	= StgsSave.LsHistory;
			miR.Click	+= (s,e) => {
				int	idx	= LbxPath.SelectedIndex;
				if (idx == -1 || idx >= ls.Count) { SystemSounds.Beep.Play(); return; }
				LbxPath.Items.RemoveAt(idx);
				ls.RemoveAt(ls.Count - 1 - idx);
			};
			its.Add(miR);
			var	miA	= new MenuItem { Header = "すべての履歴を削除 (_A)" };
			miA.Click	+= (s,e) => {
				if (ls.Count == 0 || MBox(this, "すべての画像保存履歴を削除します。", MBBtns.OKCancel) != MBResult.OK) return;
				// Each pass removes the top list box row and the newest history item, keeping both
				// in step until the history is empty; the fixed entries below stay.
				while (ls.Count > 0) {
					LbxPath.Items.RemoveAt(0);
					ls.RemoveAt(ls.Count - 1);
				}
			};
			its.Add(miA);
			AddMenuItemHelp(its, true);
				// Before the list menu opens, copy needs a selection, opening needs an existing
				// folder (shown in the tooltip), single removal needs a history row, and removing
				// all needs any history.
				LbxPath.ContextMenuOpening	+= (s,e) => {
					int		idx	= LbxPath.SelectedIndex;
					bool	sel = idx >= 0;
					miC.IsEnabled	= sel;
					bool	ok	= false;
					string	tip	= null;
					if (sel) {
						string	dir	= Path.GetDirectoryName(((LbxPath.Items[idx] as ListBoxItem).Content as CLbxPath).Path);
						ok	= Directory.Exists(dir);
						tip	= ok ? dir : "フォルダがありません。\r\n" + dir;
					}
					miO.IsEnabled	= ok;
					miO.ToolTip		= tip;
					miR.IsEnabled	= sel && idx < ls.Count;
					miA.IsEnabled	= ls.Count > 0;
				};
		}
		private void SetCxNameAddContent()
		{
			var	sv		= StgsSave.SaveAdd;
			CxNameAdd.Content	= sv == ESAveAdd.Number ? "名前に連番を付加" : sv == ESAveAdd.DateGet ? "名前に取得日時付加" : "名前に保存日時付加";
		}
		private void SetLbxPath()
		{
			ItemCollection its	= LbxPath.Items;
			// Each row holds a CLbxPath; the tooltip names the name option for entries saved with
			// generated names.
			void		AddLbxItem(CLbxPath clb, string tip) => its.Add(new ListBoxItem { Content = clb, ToolTip = tip });

			its.Clear();

			// The default and AppData entries use the default name base with a png extension.
			string	nmf	= CStgsSave.NameBaseDef() + $".{EEncode.png}";	// 拡張子は png 固定
			string	dlf	= MainWindow.Stgs.DropFileLast;

			List<CSaveHist>	lsh	= StgsSave.LsHistory;
			// Walks the history from its end, so the newest save appears first.
			for (int i = lsh.Count - 1; i >= 0; i--) {		// 保存ファイル履歴
				CSaveHist	hst	= lsh[i];
				EFileName	nm	= hst.Name;
				string		dsc	= nm != EFileName.Free ? $"{CxName.Content} " + (
									 nm == EFileName.HWnd ? RbNameHWnd.Content :
									 nm == EFileName.ProcName ? RbNameProc.Content : nm == EFileName.Fixed ? RbNameFixed.Content : RbNameNone.Content) : null;
				AddLbxItem(new CLbxPath(string.Format("{0:MM/dd HH:mm}", hst.Date), hst.Path, hst.NameBase, hst.Name), dsc);
			}
			AddLbxItem(new CLbxPath("既定",		Path.Combine(CStgsSave.DirDef(), nmf),	null, EFileName.Free), null);
			AddLbxItem(new CLbxPath("AppData",	Path.Combine(CMy.AppData, nmf),			null, EFileName.Free), null);
			if (dlf != null)	AddLbxItem(new CLbxPath("ドロップ", dlf,					null, EFileName.Free), null);
		}
		#endregion
		//==============================================================
		#region ユーティリティ

		private static EEncode EncodeFromFileExt(string ext)
			=> (EEncode)Array.FindIndex(Enum.GetNames(typeof(EEncode)), c => "." + c == ext);
		#endregion
		//==============================================================
		#region ウィンドウ枠のメニューの順番を変える

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			// The message hook can only be added here, once the window has its native handle.
			Magnify.SetControlBox(this);	// アイコン画像をメニューに追加
			((HwndSource)PresentationSource.FromVisual(this)).AddHook(WndHook);
		}
		private IntPtr WndHook(IntPtr hwnd,int msg,IntPtr wParam,IntPtr lParam,ref bool handled)
		{	// メニューの「ヘルプ」に対するメッセージなので「F1」キーヘルプ表示に流用
			// The low four bits of wParam are masked off before the command is compared. Returning
			// zero without setting handled lets every message, this one included, go on to default
			// processing.
			if (msg == 0x112 && ((int)wParam & 0xFFF0) == 0xF180) ShowHelp(EHelp.SaveFile, true);
			return IntPtr.Zero;
		}
		#endregion
	}
}
