using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Library.NativeMethods;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Library
{
	public static partial class Util
	{
		/// <summary> シェルのストック・アイコン（SHSTOCKICONID）の画像 </summary>
		public static BitmapSource ShStockIconBitmap(int siid, bool small)
		{
			if (siid < 0) return null;
			var info = new SHSTOCKICONINFO { cbSize = (uint)Marshal.SizeOf<SHSTOCKICONINFO>() };
			if (SHGetStockIconInfo(siid, 0x100 | (small ? 1u : 0u), ref info) != 0) return null;	// SHGSI_ICON
			try {
				BitmapSource bs = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				bs.Freeze();
				return bs;
			} finally { DestroyIcon(info.hIcon); }
		}

		/// <summary> System.Drawing.Bitmap から BitmapSource（アルファ付） </summary>
		public static BitmapSource ImageSourceFromBitmap(Bitmap bmp)
		{
			BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try {
				BitmapSource bs = BitmapSource.Create(bd.Width, bd.Height, 96, 96, PixelFormats.Bgra32, null, bd.Scan0, bd.Stride * bd.Height, bd.Stride);
				bs.Freeze();
				return bs;
			} finally { bmp.UnlockBits(bd); }
		}

		/// <summary> BitmapSource から System.Drawing.Bitmap（32bpp ARGB） </summary>
		public static Bitmap BitmapFromBitmapSource(BitmapSource src)
		{
			var cv = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
			var bmp = new Bitmap(cv.PixelWidth, cv.PixelHeight, PixelFormat.Format32bppArgb);
			BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try {
				cv.CopyPixels(Int32Rect.Empty, bd.Scan0, bd.Stride * bd.Height, bd.Stride);
			} finally { bmp.UnlockBits(bd); }
			return bmp;
		}

		/// <summary> rc の部分の新しいビットマップ </summary>
		public static Bitmap TrimBitmap(Bitmap bmp, Rectangle rc) => bmp.Clone(rc, bmp.PixelFormat);
		public static Bitmap TrimBitmap(Bitmap bmp, NativeMethods.RECT rc) => TrimBitmap(bmp, new Rectangle(rc.Left, rc.Top, rc.Width, rc.Height));

		/// <summary> scale 倍に拡大縮小した新しいビットマップ </summary>
		public static Bitmap StretchBitmap(Bitmap bmp, float scale)
		{
			var dst = new Bitmap((int)Math.Round(bmp.Width * scale), (int)Math.Round(bmp.Height * scale), PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(dst)) {
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.PixelOffsetMode = PixelOffsetMode.HighQuality;
				g.DrawImage(bmp, 0, 0, dst.Width, dst.Height);
			}
			return dst;
		}

		//━━━━━━━━━━━━━━━━━━━━━
		// クリップボード

		/// <summary> クリップボードの画像。PNG 形式があればアルファ付きでそれを、なければ DIB </summary>
		public static BitmapSource GetImageFromClipboard(out string error, out string warn)
		{
			error = warn = null;
			try {
				if (Clipboard.GetData("PNG") is MemoryStream ms) {
					try {
						BitmapFrame bf = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
						bf.Freeze();
						return bf;
					} catch (Exception e) { warn = "PNG 形式の画像を読めません。" + e.Message; }
				}
				if (!Clipboard.ContainsImage()) {
					error = "クリップボードに画像がありません。";
					return null;
				}
				BitmapSource bs = Clipboard.GetImage();
				if (bs == null) error = "クリップボードの画像を取得できません。";
				return bs;
			} catch (Exception e) {
				error = "クリップボードの画像を取得できません。" + e.Message;
				return null;
			}
		}

		/// <summary>
		/// 画像をクリップボードへ。alpha が null なら不透明でない画素があるか調べ、true なら PNG 形式も置く。e は例外、成功で null
		/// </summary>
		public static void ClipboardSetImage(BitmapSource bs, ref bool? alpha, out Exception e)
		{
			e = null;
			try {
				if (alpha == null) {
					alpha = false;
					var cv = new FormatConvertedBitmap(bs, PixelFormats.Bgra32, null, 0);
					var px = new byte[cv.PixelWidth * cv.PixelHeight * 4];
					cv.CopyPixels(px, cv.PixelWidth * 4, 0);
					for (int i = 3; i < px.Length && alpha == false; i += 4) alpha = px[i] != 0xFF;
				}
				var data = new DataObject();
				data.SetImage(bs);
				if (alpha == true) {
					var enc = new PngBitmapEncoder();
					enc.Frames.Add(BitmapFrame.Create(bs));
					var ms = new MemoryStream();
					enc.Save(ms);
					data.SetData("PNG", ms, false);
				}
				Clipboard.SetDataObject(data, true);
			} catch (Exception ex) { e = ex; }
		}
	}
}
