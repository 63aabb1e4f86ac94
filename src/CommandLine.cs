using System;

namespace WinImage {
	// 入力項目の読み取り（モニター設定など）
	internal static class CommandLine {
		internal static class CCommand {
			internal enum EValid { Invalid, Default, Ripple, Valid }
		}
		// 横位置 L, C, R と縦位置 T, C, B。C は縦横共通なので X_C == Y_C
		internal enum EMoniXY { X_L = 1, X_C = 2, X_R = 3, Y_T = 4, Y_C = 2, Y_B = 6 }
		internal struct CPixels {
			internal double Value;
			internal CCommand.EValid valid;
		}

		// a の i 番目の項目（前後の空白を除く）。無ければ null
		internal static string FGet(string[] a, int i) => a != null && i >= 0 && i < a.Length ? a[i].Trim() : null;

		// 大きさ（画素数）。数値なら true、範囲 ±1000 内なら valid は Valid
		internal static bool ParsePixels(string s, out CPixels v) {
			v = new CPixels { valid = CCommand.EValid.Invalid };
			if (!double.TryParse(s, out double d) || double.IsNaN(d)) return false;
			v.Value = Round2(d);
			if (Math.Abs(d) <= 1000) v.valid = CCommand.EValid.Valid;
			return true;
		}
		internal static double Round2(double d) => Math.Round(d, 2);
		internal static string FormatPixels(double d) => MainWindow.FormatValue(d);

		// 隙間（画素数、0 以上）
		internal static bool ParseGap(string s, out double v)
			=> double.TryParse(s, out v) && v >= 0 && v <= 1000;
		// 倍率、不透明度（0 以上の有限値）。text は読み取った文字列
		internal static bool ParseFactor(string s, out double v, out string text) {
			text = s?.Trim();
			return double.TryParse(text, out v) && v >= 0 && !double.IsInfinity(v);
		}
		internal static bool MoniXY(string s, out EMoniXY xy) {
			switch (s?.Trim().ToUpper()) {
				case "L": xy = EMoniXY.X_L; return true;
				case "C": xy = EMoniXY.X_C; return true;
				case "R": xy = EMoniXY.X_R; return true;
				case "T": xy = EMoniXY.Y_T; return true;
				case "B": xy = EMoniXY.Y_B; return true;
			}
			xy = 0;
			return false;
		}
	}
}
