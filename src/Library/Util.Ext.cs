using System;

namespace Library
{
	/// <summary> Util の拡張メソッド版 </summary>
	public static class UtilExt
	{
		public static System.Windows.Media.Color FromArgb(this int argb) => Util.FromArgb(argb);
		public static int ToArgb(this System.Windows.Media.Color c) => Util.ToArgb(c);
		public static string NormalizeString(this string s) => Util.NormalizeString(s);
		public static bool In<T>(this T value, params T[] values) => Array.IndexOf(values, value) >= 0;
	}
}
