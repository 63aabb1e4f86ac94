using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WinImage
{
    /// <summary>
    /// BackPlate.xaml の相互作用ロジック
    /// </summary>
    public partial class BackPlate : System.Windows.Window, INotifyPropertyChanged
    {
        #region "Field"

        internal IntPtr Handle;
        internal bool IsShown;
        internal bool Cancel;

        #endregion

        #region "Event"

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region "Method"

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public BackPlate()
        {
            this.InitializeComponent();
        }

        private void BackPlateLoaded(object sender, RoutedEventArgs e)
        {
            // ウィンドウハンドルの初期化は遅い
            // SourceInitializedでも駄目
            // invokeを待たないと駄目

            // 再度待機
            Library.Util.DoEvents(DispatcherPriority.Background);

            // The handle is read only after the Background-priority pump, because it is not ready
            // any earlier.
            Handle = new WindowInteropHelper(this).Handle;

            Library.NativeMethods.SetLastError(0);  // .NET Framework は成功時に前のエラーを残す
            var flag = Library.Util.GetWindowExStyle(Handle);
            string er = Library.Util.sWin32Error();
            // On failure the status is reported and the extended style is left unchanged.
            if (er != null)
            {
                MainWindow.MainWin0.WriteStatus("BackPlateLoaded(): " + "GetWindowExStyle() " + er, true, true);
                return;
            }

            // OR keeps the existing style bits and adds only the tool-window flag.
            flag |= (
                    Library.NativeMethods.WS_EX_TOOLWINDOW     // ALT+TABから追い出せる
                 ); // タスクスイッチから消える
            _ = Library.NativeMethods.SetWindowLongPtr(Handle, Library.NativeMethods.GWL_EXSTYLE, flag);

            er = Library.Util.sWin32Error();
            if (er != null)
            {
                MainWindow.MainWin0.WriteStatus("BackPlateLoaded(): " + "SetWindowLongPtr() " + er, true, true);
                return;
            }
        }

        internal void Hide()
        {
            // The plate is moved far off-screen instead of being hidden. Its size is kept and it
            // is not activated.
            _ = Library.NativeMethods.SetWindowPos(Handle, IntPtr.Zero, -30000, -30000, 0, 0,
                Library.NativeMethods.SWP_NOSIZE |
                Library.NativeMethods.SWP_NOACTIVATE);
        }

        internal void Lay(IntPtr hWnd, out string error)
        {
            var rc = Library.Util.WindowRECT(hWnd, out _, out error);
            if (error != null) return;

            Lay(hWnd, rc, out error);
        }

        /// <summary>
        /// Passing hWnd as the insert-after window places the plate directly behind hWnd with the
        /// same rectangle.
        /// </summary>
        internal void Lay(IntPtr hWnd, Library.NativeMethods.RECT rc, out string error)
        {
            if (!Library.NativeMethods.SetWindowPos(Handle, hWnd, rc.Left, rc.Top, rc.Width, rc.Height,
                Library.NativeMethods.SWP_NOACTIVATE)
                )
            {
                error = "SetWindowPos(Z, X, Y, W, H): " + Library.Util.sWin32Error();
                // After a failed placement the plate is moved off-screen, so it is not left in a
                // stale position.
                Hide();
                return;
            }

            // 以下1回だとshow非同期
            Library.Util.Delay(100, DispatcherPriority.Background);
            error = null;
        }

        /// <summary>
        /// Polls every 50 ms until the handle exists and content has rendered, for at most about 3
        /// seconds. A null bp counts as shown.
        /// </summary>
        internal static void WaitShown(BackPlate bp)
        {
            // 表示完了 (ハンドル取得済みかつ描画済み) まで待機する。最大3秒

            var t0 = DateTime.Now;

            double elapsed;
            bool limitOver, isShow;
            do
            {
                Library.Util.DoEvents(DispatcherPriority.Background);
                Library.Util.Delay(50d).Wait();

                elapsed = (DateTime.Now - t0).TotalMilliseconds;
                limitOver = elapsed > 3000;

                // && binds tighter than ||, so this reads as null, or (handle set and shown).
                isShow = (bp is null
                        || bp.Handle != IntPtr.Zero
                    && bp.IsShown);


            } while (!(isShow || limitOver)); // ディスプレイ配置変わるので、そのまま

            // A timeout is logged only in the development environment.
            if (limitOver && CMy.DevEnv)
                MainWindow.WriteDbg(string.Format("Lay show elapsed {0:#,0} ms.", elapsed), true);
        }

        //LocationChangedはWindowがコントロールを持たない

        private void BackPlateContentRendered(object sender, EventArgs e)
        {
            // Set once, on the first render. WaitShown polls this flag.
            IsShown = true;
        }

        #endregion
    }
}
