using System;
using System.IO;
using System.Reflection;

namespace Library
{
	/// <summary> この実行ファイルのビルド日時（PE ヘッダのタイムスタンプ） </summary>
	public static class VersionDate
	{
		public static DateTime Date { get; } = Read(Assembly.GetExecutingAssembly().Location);

		static DateTime Read(string path)
		{
			using BinaryReader br = new BinaryReader(File.OpenRead(path));
			// The DOS header keeps the offset of the PE signature at 0x3C.
			br.BaseStream.Position = 0x3C;
			br.BaseStream.Position = br.ReadInt32() + 8;	// "PE\0\0", Machine, NumberOfSections の後
			// TimeDateStamp is Unix seconds in UTC, shown here in local time.
			return DateTimeOffset.FromUnixTimeSeconds(br.ReadUInt32()).LocalDateTime;
		}
	}
}
