/*
 * Builds a barcode or QR image with ZXing from the text in TbContent, using the format, size,
 * margin and options held in the owner MainWindow's shared CQrBar settings. The constructor
 * borrows MainWindow's encode-settings menu items into this window's context menu, and WinClosing
 * gives them back. UpdateQrBarContent keeps QrBarContent (optionally unescaped) and the status
 * line current as the text or format changes. OK validates size and margin, encodes into the
 * static Result, and saves the inputs back to settings only when encoding succeeds, then closes
 * with DialogResult true.
 */
namespace WinImage {
using System;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Library;
using ZXing;
using ZXing.Common;
using ZXing.Presentation;
using BarcodeWriter = ZXing.Presentation.BarcodeWriter;

public partial class QrBarEncode : Window, INotifyPropertyChanged {

/// <summary>
/// Set in the constructor and cleared in WinClosing, so it is non-null only while a dialog instance
/// is open.
/// </summary>
internal static QrBarEncode This;

/// <summary>
/// Bitmap produced by the OK button; set to null when encoding throws. It is static so the caller
/// can read it after the dialog has closed.
/// </summary>
internal static WriteableBitmap Result;

/// <summary>
/// Combo items are created in this order; the item equal to the saved EncFormat becomes the
/// selection.
/// </summary>
private static readonly BarcodeFormat[] EncFormats =
	{
		BarcodeFormat.AZTEC,
		BarcodeFormat.CODABAR,
		BarcodeFormat.CODE_39,
		BarcodeFormat.CODE_93,
		BarcodeFormat.CODE_128,
		BarcodeFormat.DATA_MATRIX,
		BarcodeFormat.EAN_8,
		BarcodeFormat.EAN_13,
		BarcodeFormat.ITF,
		BarcodeFormat.PDF_417,
		BarcodeFormat.QR_CODE,
		BarcodeFormat.UPC_A,
		BarcodeFormat.UPC_E,
		BarcodeFormat.MSI,
		BarcodeFormat.PLESSEY,
	};

private static readonly PropertyPath PropPathFg = new PropertyPath("Foreground");	//n.b. readonly

/// <summary>
/// Separators accepted between width and height in the size box: comma variants and x-like
/// characters, so "300x150" or "300,150" both split into two parts.
/// </summary>
private static readonly char[] ChSep =
	{
		','	//[ 0]
	,	'、'	//[ 1]
	,	'，'	//[ 2]
	,	'､'	//[ 3]
	,	'x'	//[ 4]
	,	'ｘ'	//[ 5]
	,	'X'	//[ 6]
	,	'Ｘ'	//[ 7]
	,	'✕'	//[ 8]
	,	'Ⅹ'	//[ 9]
	,	'✖'	//[10]
	};

private CQrBar StgsQrBar;

/// <summary>
/// Equals TbContent text, or its Regex.Unescape result when EncEscape is on; this is what gets
/// encoded.
/// </summary>
private string QrBarContent;	//実際のエンコード文字列

public event PropertyChangedEventHandler? PropertyChanged;
public void OnPropertyChanged(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

//MainWindow それ自体のバインド用
public MainWindow MainWin	//n.b. short-cut でないと Window.Owner とバッティング
	{ get; set; }

//_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/_/

public QrBarEncode(MainWindow mw) {
	this.InitializeComponent();
	QrBarEncode.This = this;

	this.MainWin = mw;
	this.Owner = mw;
	this.StgsQrBar = mw.StgsQrBar;
	this.DataContext = this;
	this.Title = "QR/BAR 作成" + (mw.Number == 0 ? null : $"{mw.Number}");

	// Must be undone by MoveContextMenuItem(true) in WinClosing, or the items stay out of
	// MainWindow's menu.
	this.MoveContextMenuItem(false);
	this.SetCmbFormat();
	this.UpdateQrBarContent();
	int width = this.StgsQrBar.EncWidth, height = this.StgsQrBar.EncHeight;
	// Square sizes show one number (200x200 gives "200"), others two (300x150 gives "300, 150"),
	// which BtOkClick parses back.
	this.TbSize.Text = width == height ? $"{width}" : $"{width}, {height}";
	this.TbMargin.Text = $"{this.StgsQrBar.EncMargin}";
	this.TbContent.Text = this.StgsQrBar.EncContent;
	}

private void WinLoaded(object sender, RoutedEventArgs e) {
	MainWindow.SetDialogLoc(this, this.MainWin, this.StgsQrBar.EncLoc);
	}

private void WinClosing(object? sender, CancelEventArgs e) {
	this.MoveContextMenuItem(true);
	// The position is stored both for this dialog and as the common dialog location.
	Point pt = new(this.Left, this.Top);
	this.StgsQrBar.EncLoc = pt;
	MainWindow.Stgs.LocCom = pt;
	QrBarEncode.This = null;
	}

//ウィンドウ上で何かキー押下げ
private void WinKeyUp(object sender, KeyEventArgs e) {
	ModifierKeys mod = Keyboard.Modifiers;
	// Return and Escape act only with no modifier keys and when the source is neither CmbFormat
	// nor a TextBox; F1 always opens help.
	bool Valid()
		{ return mod == ModifierKeys.None
			&& e.Source != this.CmbFormat && e.Source is not TextBox ; 	//エンコード形式->TextChanged で処理
		}
	switch(e.Key) {
		case Key.Return:
			if(Valid()) this.BtOkClick(null, null);	//本当の発生源は何でも（TextBox も）よい
			break;
		case Key.Escape:
			if(Valid()) this.BtCancelClick(null, null);
			break;
		case Key.F1:
			MainWindow.ShowHelp(EHelp.QrBarEncode, true);
			break;
		default:
			return;
		}
	// Reached only for the three handled keys; other keys return earlier and stay unhandled.
	e.Handled = true;
	}

//Window のマウス左ボタン解放では Source が TextBox などになることがあるので、
//それらのうち Enabled な Button にフォーカスを当てる
private void WinMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
	this.BtOk.Focus();
	}

//エンコード形式の項目を作る（フォア色は MainWindow に合わせる）
private void SetCmbFormat() {
	// One OneWay binding is shared by every item, so each item's Foreground follows
	// MainWin.Foreground.
	Binding bind = new Binding() {
		Mode = BindingMode.OneWay,
		Source = this.MainWin,
		Path = PropPathFg,
		UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
		NotifyOnTargetUpdated = true,
		};
	foreach(BarcodeFormat fmt in EncFormats) {
		ComboBoxItem item = new ComboBoxItem() {
			Content = fmt,
			};
		BindingOperations.SetBinding(item, ForegroundProperty, bind);
		this.CmbFormat.Items.Add(item);
		if(fmt == this.StgsQrBar.EncFormat)
			this.CmbFormat.SelectedItem = item;
		}
	}

private void BtOkClick(object? sender, RoutedEventArgs? e) {
	//作成状態を作る
	BarcodeFormat fmt = (BarcodeFormat)((ComboBoxItem)this.CmbFormat.SelectedItem).Content;
	// -1 marks a value not yet accepted; any failed parse leaves it there and fails the checks
	// below.
	int width = -1, height = -1, margin = -1;
	int val;
	string[] ss = this.TbSize.Text.Trim().Split(QrBarEncode.ChSep);
	int num = ss.Length;
	// "200" gives one part, so width = height = 200; "300x150" gives 300 and 150; "5", "300x"
	// (empty second part) or "1,2,3" all end in the size error.
	if(num == 1 || num == 2) {	//1 個のときは正方形に
		if(int.TryParse(Util.NormalizeString(ss[0]), out val) && val >= 10) width = val;
		if(num == 1) height = width;
		else if(int.TryParse(Util.NormalizeString(ss[1]), out val) && val >= 10) height = val;
		}
	if(width < 10 || height < 10) {
		MsgBoxB.MBox(this, "サイズが不正です。");
		return;
		}
	// A margin of 0 is accepted; negative or unparsable text is rejected.
	if(int.TryParse(Util.NormalizeString(this.TbMargin.Text.Trim()), out val) && val >= 0) margin = val;
	if(margin < 0) {
		MsgBoxB.MBox(this, "マージンが不正です。");
		return;
		}
	EncodingOptions opt = new EncodingOptions() {
		Width = width,
		Height = height,
		Margin = margin,
		GS1Format = this.StgsQrBar.EncGS1Format,
		NoPadding = this.StgsQrBar.EncNoPadding,
		PureBarcode = this.StgsQrBar.EncPureBarcode,
		};
	// CharSet index 0 selects the system default encoding's web name; any other index is looked up
	// in MainWindow.CharSets.
	string charSet = this.StgsQrBar.CharSet == 0 ? Encoding.Default.WebName : MainWindow.CharSets[this.StgsQrBar.CharSet];
	opt.Hints.Add(EncodeHintType.CHARACTER_SET, charSet);
	BarcodeWriter wr = new BarcodeWriter() {
		Format = fmt,
		Options = opt,
		};
	// opt is the same object assigned to Options, so adding this hint after building the writer
	// still affects Write.
	if(fmt == BarcodeFormat.QR_CODE) {
		opt.Hints.Add(EncodeHintType.ERROR_CORRECTION, this.StgsQrBar.EncQrEcl.ToString());
		}

	Exception? exc = null;
	try {
		// Encodes QrBarContent, i.e. the unescaped text when escaping is on, not the raw box text.
		Result = wr.Write(this.QrBarContent);
		}
	catch(Exception ex) {
		exc = ex;
		Result = null;
		}

	if(exc != null) {
		string? excMsg = exc.Message, msg = null;
		// Line breaks are flattened for the one-line status text; the message box keeps the
		// original message.
		if(excMsg != null) msg = excMsg.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
		this.SetTblkStatus(msg);
		string mbmsg = $"{fmt} を作成できません。設定の修正が必要です。";
		if(excMsg != null) mbmsg += "\r\n\r\n" + excMsg;
		MsgBoxB.MBox(this, mbmsg);
		return;
		}

	// Settings change only after a successful encode; EncContent stores the raw text before
	// unescaping.
	this.StgsQrBar.EncFormat = fmt;
	this.StgsQrBar.EncWidth = width;
	this.StgsQrBar.EncHeight = height;
	this.StgsQrBar.EncMargin = margin;
	this.StgsQrBar.EncContent = this.TbContent.Text;

	this.DialogResult = true;
	}

private void BtCancelClick(object? sender, RoutedEventArgs? e) {
	this.DialogResult = false;
	}

private void TbContentTextChanged(object sender, TextChangedEventArgs e) {
	this.UpdateQrBarContent();
	}

//QrBarContent と TblkContent の文字数更新
internal void UpdateQrBarContent() {
	string cont = this.TbContent.Text;	//エスケープ前
	this.QrBarContent = cont;
	string? err = null;
	// Empty text skips unescaping. On failure QrBarContent stays as the raw text, the error shows
	// in the status and OK is disabled.
	if(cont != "" && this.StgsQrBar.EncEscape) {
		try {
			this.QrBarContent = Regex.Unescape(cont);	//エスケープ後
			}
		catch(Exception ex) {
			// Exception details are appended only when CMy.DevEnv is set.
			err = "エスケープ不正" + (CMy.DevEnv ? "：" + ex.Message : null);
			}
		}
	this.SetTblkStatus(err);
	this.BtOk.IsEnabled = err == null;
	// The count is of the unescaped string: typing a, backslash, n, b (4 characters) shows 3 with
	// escaping on.
	this.TblkContent.Text = "内容" + (this.StgsQrBar.EncEscape ? "(エスケープ)" : null)
				+ $"：{this.QrBarContent.Length} 文字";	//エスケープ後
	}

private void SetTblkStatus(string? err) {
	this.TblkStatus.Text = err;
	this.TblkStatus.ToolTip = err;
	}

//「内容」のダブルクリックでテキストを消す、Shift キーを伴うときはエスケープ処理切り替え
private void TblkContentDoubleClick(object sender, MouseButtonEventArgs e) {
	if(Keyboard.Modifiers == ModifierKeys.Shift){
		// Flips the setting on MainWin rather than on this window's copy.
		this.MainWin.EncEscape = !this.MainWin.EncEscape;
		return;
		}
	// Clearing the text raises TextChanged, which refreshes the count and status.
	this.TbContent.Text = null;
	}

//メニューには厚みがあるので、ウィンドウのコンテキストメニューと MainWindow の「エンコード」メニューを移し変える
//（コンテキストメニューはマウスに近い位置に現れるので、一致することが期待される）；
//back==true のとき MainWindow 側から移す
//Key && Mouse 共通メニューと Key も同じ１個の項目を共有しているので、ContextMenu と Menu で同時に画面表示しないこと
private void MoveContextMenuItem(bool back) {
	// back chooses direction: false moves MainWindow's items into this context menu, true moves
	// them back.
	ItemCollection from = back ? this.ContextMenu.Items : this.MainWin.MenuEncStg.Items;
	ItemCollection to = !back ? this.ContextMenu.Items : this.MainWin.MenuEncStg.Items;
	int cnt = from.Count;
	// Always takes index 0, since removal shifts the rest down; the count is captured first and
	// the items keep their order in the target.
	for(int i = 0; i < cnt; i++) {
		object item = from[0];
		from.RemoveAt(0);
		to.Add(item);
		((Control)item).DataContext = this.MainWin;
		}
	}

private void CmbFormatSelectionChanged(object sender, SelectionChangedEventArgs e) {
	// Re-runs the escape check and status update for the new format.
	this.UpdateQrBarContent();	//エスケープの副作用
	BarcodeFormat fmt = (BarcodeFormat)((ComboBoxItem)this.CmbFormat.SelectedItem).Content;
	// The margin label gives an extra hint only for UPC_A.
	this.TblkMargin.Text = fmt == BarcodeFormat.UPC_A ? "作成した UPC_A を直接読み取る場合は 3 以上に"
				: "コード画素（形式ごとに異なる）";
	}

} //end of class QrBarEncode

} //end of namespace WinImage
