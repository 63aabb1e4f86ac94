using System;
using System.IO;

namespace Library
{
	/// <summary> PE ファイル（exe, dll）の DllCharacteristics（ASLR, DEP, CF Guard など） </summary>
	public static class PeDllCharacteristics
	{
		[Flags]
		public enum IMAGE_DLLCHARACTERISTICS : ushort
		{
			HIGH_ENTROPY_VA = 0x0020,
			DYNAMIC_BASE = 0x0040,
			NX_COMPAT = 0x0100,
			GUARD_CF = 0x4000,
		}

		/// <summary> 読めないか PE でなければ 0 </summary>
		public static IMAGE_DLLCHARACTERISTICS Read(string path)
		{
			try {
				using BinaryReader br = new BinaryReader(File.OpenRead(path));
				if (br.ReadUInt16() != 0x5A4D) return 0;		// "MZ"
				br.BaseStream.Position = 0x3C;
				br.BaseStream.Position = br.ReadInt32();		// e_lfanew
				if (br.ReadUInt32() != 0x00004550) return 0;	// "PE\0\0"
				// COFF ヘッダ (20) の後の Optional ヘッダの 70 バイト目（PE32, PE32+ 共通）
				br.BaseStream.Position += 20 + 70;
				return (IMAGE_DLLCHARACTERISTICS)br.ReadUInt16();
			} catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
				return 0;
			}
		}
	}
}
