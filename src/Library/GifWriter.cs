using System.Collections.Generic;
using System.Drawing;

namespace Library
{
	/// <summary> アニメーション GIF の書き出し。書き出し中のフレームを保持する </summary>
	public static class GifWriter
	{
		static List<Bitmap> Frames;

		public static bool IsPlaying() => Frames != null;

		/// <summary> 保持しているフレームを解放する </summary>
		public static void Uninitialize()
		{
			if (Frames == null) return;
			foreach (Bitmap bmp in Frames) bmp.Dispose();
			Frames = null;
		}
	}
}
