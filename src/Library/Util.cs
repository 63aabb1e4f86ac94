using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Library
{
	/// <summary> 共通の関数 </summary>
	public static partial class Util
	{
		//━━━━━━━━━━━━━━━━━━━━━
		// メッセージ処理と待ち

		/// <summary> priority 以上のディスパッチャーの処理を済ませる </summary>
		public static void DoEvents() => DoEvents(DispatcherPriority.Background);
		public static void DoEvents(DispatcherPriority priority)
		{
			var frame = new DispatcherFrame();
			Dispatcher.CurrentDispatcher.BeginInvoke(priority, new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
			Dispatcher.PushFrame(frame);
		}

		public static Task Delay(int ms) => Task.Delay(ms);
		public static Task Delay(double ms) => Task.Delay(TimeSpan.FromMilliseconds(ms));

		/// <summary> メッセージを処理しながら ms ミリ秒待つ </summary>
		public static void Delay(int ms, DispatcherPriority priority)
		{
			bool cancel = false;
			Delay(ms, priority, ref cancel);
		}
		/// <summary> メッセージを処理しながら ms ミリ秒待つ。cancel が true になれば中止 </summary>
		public static void Delay(int ms, DispatcherPriority? priority, ref bool cancel)
		{
			DateTime end = DateTime.Now.AddMilliseconds(ms);
			while (!cancel) {
				DoEvents(priority ?? DispatcherPriority.Background);
				double rest = (end - DateTime.Now).TotalMilliseconds;
				if (rest <= 0) break;
				Thread.Sleep((int)Math.Min(rest, 10) + 1);
			}
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// エラー

		/// <summary> 最後の Win32 エラーの説明、エラーがなければ null </summary>
		public static string sWin32Error()
		{
			int code = Marshal.GetLastWin32Error();
			return code == 0 ? null : sWin32Error(code);
		}
		/// <summary> Win32 エラーか HRESULT の説明 </summary>
		public static string sWin32Error(int code) => $"{new Win32Exception(code).Message} (0x{code:X})";

		/// <summary> long とその下位 32 ビットの int の共用体 </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct UnionLongInt
		{
			[FieldOffset(0)] public long SInt64;
			[FieldOffset(0)] public int SInt32L;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// 色

		/// <summary> 人が感じる明るさ 0..1 </summary>
		public static double PerceivedBrightness(Color c) => Brightness(c.R, c.G, c.B);
		public static double PerceivedBrightness(int rgb) => Brightness((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
		static double Brightness(int r, int g, int b) => Math.Sqrt(0.299 * r * r + 0.587 * g * g + 0.114 * b * b) / 255;

		public static Color FromArgb(int argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		public static int ToArgb(Color c) => c.A << 24 | c.R << 16 | c.G << 8 | c.B;

		//━━━━━━━━━━━━━━━━━━━━━
		// 文字列

		/// <summary> 全角英数記号・空白を半角にする（NFKC） </summary>
		public static string NormalizeString(string s) => s?.Normalize(NormalizationForm.FormKC);

		/// <summary> 半角換算の幅 width 以下に切り詰め、切った時は ellipsis を付ける </summary>
		public static string LimitWidth(string s, int width, string ellipsis)
		{
			if (s == null || StringWidth.Count(s) <= width) return s;
			int max = width - StringWidth.Count(ellipsis), w = 0, i = 0;
			for (; i < s.Length; i++) {
				w += StringWidth.CharWidth(s[i]);
				if (w > max) break;
			}
			return s.Substring(0, i) + ellipsis;
		}

		/// <summary> 半角換算の文字列の幅（全角は 2） </summary>
		public static class StringWidth
		{
			internal static int CharWidth(char c) => c < 0x80 || c >= 0xFF61 && c <= 0xFF9F ? 1 : char.IsLowSurrogate(c) ? 0 : 2;
			public static int Count(string s)
			{
				int n = 0;
				if (s != null) foreach (char c in s) n += CharWidth(c);
				return n;
			}
			/// <summary> 行の幅の最大 </summary>
			public static int MaxCount(string s)
			{
				int n = 0;
				if (s != null) foreach (string a in s.Split('\n')) n = Math.Max(n, Count(a.TrimEnd('\r')));
				return n;
			}
		}

		/// <summary> 例 BytesStr(1536, "G3") = "1.5 KB" </summary>
		public static string BytesStr(long bytes, string fmt)
		{
			string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
			double v = bytes;
			int i = 0;
			while (Math.Abs(v) >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
			return v.ToString(fmt) + " " + units[i];
		}

		/// <summary>
		/// 時間の長さ。大きい単位から parts 個（例 "2 h 5 min", "1 時間 5 分"）、1 秒未満は小数の秒。sep は単位間（null は空白）
		/// </summary>
		public static string SpanStr(TimeSpan span, string sep, int parts, bool jp)
		{
			string sign = span < TimeSpan.Zero ? "-" : null;
			span = span.Duration();
			string[] units = jp ? new[] { "日", "時間", "分", "秒" } : new[] { "d", "h", "min", "s" };
			if (span.Ticks < TimeSpan.TicksPerSecond) return sign + span.TotalSeconds.ToString("0.###") + " " + units[3];
			long[] vs = { (long)span.TotalDays, span.Hours, span.Minutes, span.Seconds };
			var ls = new List<string>();
			for (int i = 0; i < vs.Length && ls.Count < parts; i++)
				if (ls.Count > 0 || vs[i] != 0) ls.Add($"{vs[i]:#,0} {units[i]}");
			return sign + string.Join(sep ?? " ", ls);
		}

		/// <summary> 「5 分前」など。now が null なら現在。detail なら 2 単位まで </summary>
		public static string Ago(DateTime date, DateTime? now = null, bool detail = false)
		{
			TimeSpan ts = (now ?? DateTime.Now) - date;
			return SpanStr(ts.Duration(), null, detail ? 2 : 1, true) + (ts < TimeSpan.Zero ? "後" : "前");
		}

		/// <summary> 日時と「何分前」。例「10:05:30（5 分前）」 </summary>
		public static string DateAgoStr(DateTime date, DateTime now, bool detail)
		{
			string fmt = date.Date == now.Date ? "HH:mm:ss" : date.Year == now.Year ? "M/dd HH:mm:ss" : "yyyy/MM/dd HH:mm:ss";
			return date.ToString(fmt) + "（" + Ago(date, now, detail) + "）";
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// メニューのアクセスキー

		const string SckChars = "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		/// <summary> index 番目の項目のアクセスキー文字。1..9,0 の後 alpha なら A..Z、足りなければ "" </summary>
		public static string sSck(int index, bool alpha) => sSck(index, alpha ? SckChars : SckChars.Substring(0, 10));
		public static string sSck(int index, string chars) => index >= 0 && index < chars.Length ? chars[index].ToString() : "";

		/// <summary> メニュー文字列からアクセスキーを除いた文字列。「保存 (_S)」なら「保存」、key は "S" </summary>
		public static string SplitMenuText(MenuItem mi, out string key) => SplitMenuText(mi?.Header?.ToString(), out key);
		public static string SplitMenuText(string text, out string key)
		{
			key = null;
			if (text == null) return null;
			Match m = Regex.Match(text, @"^(.*?)\s*\(_(.)\)$", RegexOptions.Singleline);
			if (m.Success) {
				key = m.Groups[2].Value;
				return m.Groups[1].Value;
			}
			int i = text.IndexOf('_');
			if (i < 0 || i + 1 >= text.Length) return text;
			key = text.Substring(i + 1, 1);
			return text.Remove(i, 1);
		}

		/// <summary> TextBlock の表示上の行 </summary>
		public static IEnumerable<string> GetLinesTextBlock(TextBlock tb)
		{
			TextPointer p = tb.ContentStart.GetLineStartPosition(0);
			if (p == null) {
				foreach (string a in new TextRange(tb.ContentStart, tb.ContentEnd).Text.Split('\n')) yield return a.TrimEnd('\r');
				yield break;
			}
			while (p != null) {
				TextPointer n = p.GetLineStartPosition(1);
				yield return new TextRange(p, n ?? tb.ContentEnd).Text.TrimEnd('\r', '\n');
				p = n;
			}
		}
	}
}
