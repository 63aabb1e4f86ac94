using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Dynamic;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Contexts;
using Library;
using ColorMine.ColorSpaces;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WinImage
{
    public partial class App : Application
    {
        #region "Field"

        internal const string        csSplash = "+sp";
        internal const string     csSplashNone = "-sp";
        internal const string      csSplashKey = "SplashScreen";
        internal const string       csSplashOn = "SplashScreenON";
        internal const string      csSplashOff = "SplashScreenOFF";

        internal static SplashScreen     Splash;
        private  static Configuration   Config;

        #endregion

        #region "Property"

        internal static string[] Args { get; private set; }

        #endregion

        #region "Method"

        //アプリケーション向け設定
        //https://docs.microsoft.com/ja-jp/dotnet/api/system.windows.application?view=net-5.0

        public App()
        {
            // アプリケーションの初回例外ハンドラ
            if (!Debugger.IsAttached)
                AppDomain.CurrentDomain.UnhandledException += AppUnhandledException;
        }

        /// <summary>
        /// Crash handler, registered only when no debugger is attached. It shows a dialog with the
        /// exception details and then ends the process with exit code 1.
        /// </summary>
        private static void AppUnhandledException(object sender, UnhandledExceptionEventArgs ueea)
        {
            string er = "予期しない例外エラーを検知しました。終了します。";
            if (ueea.ExceptionObject is Exception ex)
            {
                string st = ex.StackTrace;
                bool stE = string.IsNullOrEmpty(st);
                if (!stE)
                {
                    // スタックトレースが非常に冗長になる場合があるため、ダイアログに表示する行数を制限する

                    // 10行に制限
                    int cut = 0;
                    // After this loop, cut points just past the tenth newline. If the trace has
                    // fewer than ten newlines, cut is reset to 0, which means no cut. For example,
                    // a 25-line trace keeps its first 10 lines plus "...".
                    for (int i1 = 0; i1 < 10; i1++)  // 今回行数
                    {
                        int nl = st.IndexOf("\n", cut);
                        if (nl == -1)    // 見つからない
                        {
                            cut = 0;
                            break;
                        }
                        cut = nl + 1;
                    }

                    // cut equals st.Length when the tenth newline is the last character, so nothing
                    // would be cut.
                    if (cut != 0 && cut != st.Length)   // 行数に制限が掛かった
                    {
                        st = st.Substring(0, cut) + "...";
                    }
                }

                string msg = "TargetSite: " + ex.TargetSite.Name + "\r\n" +
                                "Message: " + ex.Message + (stE ? null : "\r\n" + st);

                // Copying to the clipboard is best effort. The note saying the text was copied is
                // added only when SetText succeeds.
                try
                {
                    Clipboard.SetText(msg);
                    er += "（下記内容はクリップボードにコピー済み）";
                }
                catch { }
                er += ("\r\n" + msg);
            }

            MsgBoxB.MBox(new MsgBoxB.MBData()
            {
                Msg = er,
                Title = CMy.Name,
                WiMax = 1024,
                DateTitle = DateTime.Now
            });
            // The dialog is shown before this exit, so it is closed before the process ends.
            Environment.Exit(1);
        }

        //失敗 当処理を待たず終了する可能性があるので、Main() で指定する
        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 既定のスクリーンチップの表示時間 (既定値 5000ms)
            // Overriding the metadata on DependencyObject makes 20000 ms the default tooltip
            // duration for every element.
            ToolTipService.ShowDurationProperty.OverrideMetadata
                (typeof(DependencyObject), new FrameworkPropertyMetadata(20000));

            // スタートアップ・ウィンドウ
            var win = new MainWindow(null, out bool stat);
            // The main window is shown only when its constructor reports success through stat.
            if (stat) win.Show();
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Args = args;

            // スタートアップで使用するオプションを処理
            bool argSucc = WinImage.MainWindow.ReadArgPre();

            // On a parse error the app exits before any splash screen or window appears.
            if (!argSucc)
            {
                // パース・エラーのためスプラッシュ・スクリーンや画面を開かずに終了
                Environment.Exit(1);
                return;
            }

            // スプラッシュ・スクリーン制御
            // スプラッシュ・スクリーンON/OFF切り替え
            if (CArg.SplashOnOff is not null)
            {
                // The value is passed as toOff, so true writes "OFF".
                bool toOff = CArg.SplashOnOff.GetValueOrDefault();

                // Only an administrator run switches the setting, and that run then exits whether
                // or not the switch succeeded. A non-administrator run falls through to normal
                // startup.
                if (Principal.IsAdministrator())
                {
                    SwitchSplashScreen(toOff, out string er);
                    if (er != null)
                        Library.MessageBox.Show("スプラッシュ・スクリーンの" + (toOff ? "非表記" : "表示") + "切り替えに失敗しまた。\r\n\r\n" + er);
                    Environment.Exit(1);
                    return;
                }
            }

            // This is a ref alias, so assignments below go directly into MainWindow.Splash.
            ref bool splash_On = ref WinImage.MainWindow.Splash;
            // A command-line option takes precedence, and the config file is read only when no
            // option is given.
            if (CArg.Splash is not null)    // 以下で読む前に、オプション上書き
                splash_On = CArg.Splash.GetValueOrDefault();
            else
            {
                // An invalid config value throws here, which ends startup.
                splash_On = ReadSplashConfig(out string er);
                if (er is not null)
                    throw new ApplicationException(er);
            }

            if (splash_On)
            {
                #region "面倒だから独立させる"
                string f = CArg.Cmd switch
                {
                    ECmd.PickColor => "WinImageSp4PC.png",
                    ECmd.MakeColor => "WinImageSp4MC.png",
                    _ => "WinImageSp4.png",
                };

                //SplashScreen
                Splash = new SplashScreen(f);
                // The splash screen does not close automatically and is not topmost. It stays up
                // until CloseSplashIf is called.
                Splash?.Show(false, false);

                #endregion
            }

            var app = new App();
            app.InitializeComponent();
            // Run blocks until the application shuts down, and cleanup follows.
            app.Run();

            // 終了処理
            // 設定は先に終了処理済み

            CMy.Proc?.Dispose();
            CMy.Proc = null;
        }

        /// <summary>
        /// Can be called repeatedly. TimeSpan.Zero closes the splash screen without a fade.
        /// </summary>
        internal static void CloseSplashIf()
        {
            if (Splash is null) return;
            Splash.Close(TimeSpan.Zero);
            Splash = null;
        }
        #endregion

        #region "Local"

        private static void OpenRefreshExeConfigNG()
        {
            if (Config == null)
            {
                Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return;
            }
            ConfigurationManager.RefreshSection(Config.AppSettings.SectionInformation.SectionName);
        }

        private static void OpenExeConfig()
        {

            Config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        }

        /// <summary>
        ///  WinImage.exe.config appSettings
        /// </summary>
        internal static void SwitchSplashScreen(bool toOff, out string err)
        {
            try
            {
                // The config is reopened on every call, so the current file contents are edited.
                OpenExeConfig();

                var sets = Config.AppSettings.Settings;
                var key = sets[csSplashKey];
                string val = toOff ? "OFF" : "ON";

                if (key == null)
                    sets.Add(csSplashKey, val);
                else
                    sets[csSplashKey].Value = val;

                // Main calls this only when running as administrator.
                Config.Save(ConfigurationSaveMode.Modified);
                err = null;
            }
            catch (Exception ex)
            {
                // The file path is included only when the config was opened before the failure.
                err = (Config == null ? null : Config.FilePath + "\r\n") + ex.Message;
            }
        }

        /// <summary>
        ///  WinImage.exe.config appSettings
        /// </summary>
        /// <param name="err"></param>
        /// <returns></returns>
        internal static bool ReadSplashConfig(out string err)
        {
            err = null;
            string ErHeader() => Config == null
                ? "WinImage.exe.config appSettings"
                : Config.FilePath + " " + Config.AppSettings.SectionInformation.SectionName;

            string val = null;
            bool splash_On = false;

            try
            {
                OpenExeConfig();

                var key = Config.AppSettings.Settings[csSplashKey];
                if (key is not null)
                    val = key.Value;
            }
            catch (Exception ex)
            {
                err = ErHeader() + " Key SplashScreen の読み込みに失敗しました。\r\n" + ex.Message;
                return splash_On;
            }

            // Matching ignores case and surrounding spaces, so " on " is read as ON.
            if (val is not null)
                val = val.Trim().ToUpper();

            switch (val)
            {

                case "ON": case "1": splash_On = true; break;

                case "OFF": case "0": splash_On = false; break;


                // A missing key means splash off, with no error.
                case null: break;

                // An unrecognized value sets err and returns false.
                default: err = ErHeader() + " Key SplashScreen " + val + " が不正です。"; break;
            }

            return splash_On;
        }

        #endregion
    }
}
