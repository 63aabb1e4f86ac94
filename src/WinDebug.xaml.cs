/*
 * Lists timestamped debug messages in a window owned by the main window and shows a clock that
 * ticks every second. AddItem keeps the list within the count from the shared settings and scrolls
 * to the newest entry. Closing stops the timer and clears the main window's reference to this
 * window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace WinImage;

public partial class WinDebug : Window, INotifyPropertyChanged {

  internal void OnPropertyChanged(string name)
    => PropertyChanged?.Invoke(this, new(name));
  public event PropertyChangedEventHandler? PropertyChanged;

  public ObservableCollection<CDbgItem> LsDebug { get; set; } = [];

  private const string csDateFmt = "MM/dd HH:mm:ss";

  private CStgs Stgs;
  private DispatcherTimer TmDate;

  public WinDebug() {
    InitializeComponent();
    Owner = MainWindow.PcDirect;
    this.DataContext = this;
    Stgs = MainWindow.Stgs;
    // IsEnabled=true starts the timer at construction.
    TmDate = new() { Interval = TimeSpan.FromSeconds(1), IsEnabled=true, };
    TmDate.Tick += delegate { TblkDate.Text = DateTime.Now.ToString(csDateFmt); };
  }

  private void WinDebugLoaded(object sender, RoutedEventArgs e) {
  }

  private void DebugWinClosing(object sender, CancelEventArgs e) {
    TmDate.Stop();
    MainWindow.WinDbg = null;
  }

  internal void AddItem(DateTime date, string desc) {
    // With DbgLog 100 and 100 entries, 101 exceeds the limit, so the oldest entry is removed and
    // 100 remain.
    if( LsDebug.Count + 1 > Stgs.DbgLog ) LsDebug.RemoveAt(0);
    LsDebug.Add(new CDbgItem() { Date = new CDate() { V = date }, Desc = desc });
    var n = LVDebug.Items.Count;
    if( n > 0 ) LVDebug.ScrollIntoView(LVDebug.Items[n - 1]);
  }

  private void MenuInputIntClick(object sender, RoutedEventArgs e) {
    MainWindow.MainWin0.MenuInputClick(sender, e);
  }

  private void MenuClearClick(object sender, RoutedEventArgs e) {
    LsDebug.Clear();
    TblkDsc.Text = null;
  }

  public class CDate {
    public DateTime V { get; set; }
    /// <summary>
    /// Uses the same format as the clock, so list dates match it.
    /// </summary>
    public override string ToString() => V.ToString(csDateFmt);
  }

  public class CDbgItem : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    internal void OnPropertyChanged(string name)
      => PropertyChanged?.Invoke(this, new(name));
    public CDate Date { get; set; } = null!;
    public string Desc { get; set; } = null!;
  }
}
