using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Library;

namespace WinImage
{
    public partial class MainWindow
    {
        #region    // 色辞書

        /// <summary>型の Color 型の静的プロパティを色名称セットにする（Windows 色、システム色）</summary>
        private static CColor[] ColorsOf(Type type)
        {
            // A trailing "Color" is dropped from names, so "ControlColor" lists as "Control"; a
            // property named just "Color" keeps its name.
            return type.GetProperties()
                .Where(pi => pi.PropertyType == typeof(Color))
                .Select(pi => new CColor
                {
                    Name = pi.Name.EndsWith("Color") && pi.Name != "Color" ? pi.Name.Substring(0, pi.Name.Length - 5) : pi.Name,
                    Argb = ((Color)pi.GetValue(null)).ToArgb(),
                })
                .ToArray();
        }

        #endregion // 色辞書

        #region    // 入力ダイアログ

        /// <summary>入力ダイアログの数値の設定値を書く（空白時は既定値）</summary>
        private void SetInput(EInput inp, int v)
        {
            switch (inp)
            {
                case EInput.ShadowTrimStep: ShadowTrimStep = v; OnPropertyChanged(nameof(ShadowTrimStepTip)); break;
                case EInput.StatusMax:
                    Stgs.StatusLog = v;
                    // 記録を新しい最大数に合わせ、ツールチップの行は次に開く時に作り直す
                    LsSet(mw => { while (mw.LsStatus.Count > v) mw.LsStatus.RemoveAt(0);
                        foreach (TextBlock tb in mw.SpStatusTt.Children) tb.Visibility = System.Windows.Visibility.Collapsed; });
                    break;
                case EInput.DbgMax: Stgs.DbgLog = v; break;
                case EInput.WindowDelay: Stgs.WindowDelay = v; break;
                case EInput.ShowAdjustMax: Stgs.MakeColor.ShowAdjustMax = v; break;
                case EInput.GridCols: Stgs.MakeColor.GridCols = v; break;
                case EInput.RepeatMax: Stgs.RepeatMax = v; break;
                case EInput.RepeatFree: Stgs.RepeatFree = v; break;
                // -16777216 is 0xFF000000, so the edge colour is always opaque: 0x123456 becomes
                // 0xFF123456.
                case EInput.TestWinEdgeC: WinTest.TestData.EdgeArgb = v | -16777216; break;
                case EInput.TestWinEdgeW: WinTest.TestData.EdgeWidth = v; break;
                case EInput.Padding: StgsQrBar.MarginS = $"{v}"; break;
                case EInput.PaddingArgb: StgsQrBar.MarginRgb = v; break;
            }
        }

        /// <summary>入力ダイアログのボタン押下。Click は OK で 1、TBox は入力値。CanClose に入れた判定はその場で行い、結果を Close に持つ。</summary>
        private sealed class CInputClick
        {
            internal MsgBoxB Mb;
            internal int Click;
            internal string TBox;
            internal object Tag => Mb.Data.Tag;
            internal bool Close = true;
            /// <summary>
            /// Assigning runs the check at once on this instance and overwrites Close with its
            /// result.
            /// </summary>
            internal Func<CInputClick, bool> CanClose { set => Close = value(this); }
        }

        /// <summary>入力ダイアログの OnBtClick。CanClose が false なら閉じない。</summary>
        private static MsgBoxB.MBDlgOnBtClick InputClick(Action<CInputClick> onClick) => (mb, sndr, ea) =>
        {
            if (!(sndr is Button bt && bt.Tag is MsgBoxB.MBResult res))
                return;
            // Only OK gives Click 1; every other result, including Yes, gives 0.
            var ic = new CInputClick { Mb = mb, Click = res == MsgBoxB.MBResult.OK ? 1 : 0, TBox = mb.TbMsg.Text.Trim() };
            onClick(ic);
            // Close stays true unless onClick assigned a CanClose check that returned false, or
            // cleared it.
            if (!ic.Close)
                return;
            // The result is set before Close so that code reading MessageBoxResult after the
            // dialog closes sees the pressed button.
            mb.MessageBoxResult = res;
            mb.Close();
        };

        /// <summary>値が不正なので閉じない。</summary>
        private static bool CanCloseInvalid(CInputClick ic)
        {
            MsgBoxB.MBox(ic.Mb, "値が正しくありません。");
            return false;
        }

        /// <summary>OK の場合は実行して閉じる。それ以外は閉じるだけ。</summary>
        private static Func<CInputClick, bool> CanClose(Action act) => ic =>
        {
            if (ic.Click == 1)
                act();
            // Non-OK buttons still close, but without running act.
            return true;
        };

        /// <summary>実行して閉じる。</summary>
        private static Func<CInputClick, bool> CanCloseX(Action act) => ic =>
        {
            act();
            return true;
        };

        /// <summary>入力書式の説明を添えて不正を知らせ、閉じない。</summary>
        private static void SetCanCloseStr(ref string msg, ref CInputClick ic)
        {
            MsgBoxB.MBox(ic.Mb, "値が正しくありません。\r\n\r\n" + msg);
            ic.Close = false;
        }

        #endregion // 入力ダイアログ
    }
}
