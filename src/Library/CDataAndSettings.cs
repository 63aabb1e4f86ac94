using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Library
{
	/// <summary>設定ファイル (DataContract) の読み書き。バイナリは拡張子なし、XML は ".xml"</summary>
	public static class CDataAndSettings
	{
		private const string XmlExt = ".xml", PrevExt = ".prev";

		/// <summary>dir\name (バイナリ) か dir\name.xml の新しい方を読む。ファイルがなければ null（error も null）</summary>
		/// <param name="binary">読んだ形式。ファイルがなければバイナリ</param>
		/// <param name="error">読めない時のエラー内容</param>
		public static object Load(string dir, string name, Type type, out bool binary, out string error)
		{
			error = null;
			string path = Path.Combine(dir, name), pathXml = path + XmlExt;
			bool bin = File.Exists(path), xml = File.Exists(pathXml);
			binary = bin && (!xml || File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(pathXml)) || !xml;
			if (!bin && !xml) return null;
			if (!binary) path = pathXml;
			try {
				using (var fs = File.OpenRead(path))
				using (var rd = binary ? XmlDictionaryReader.CreateBinaryReader(fs, XmlDictionaryReaderQuotas.Max)
											 : XmlDictionaryReader.CreateTextReader(fs, XmlDictionaryReaderQuotas.Max))
					return new DataContractSerializer(type).ReadObject(rd);
			}
			catch (Exception ex) {
				error = "設定ファイルを読み込めません。\n" + path + "\n" + ex.Message;
				return null;
			}
		}

		/// <summary>path (バイナリ) または path.xml に書く</summary>
		/// <param name="savePrev">既存のファイルを ".prev" を付けて残す</param>
		/// <param name="error">書けない時のエラー内容</param>
		public static void Save(string path, object data, bool binary, bool savePrev, out string error)
		{
			error = null;
			if (!binary) path += XmlExt;
			try {
				if (savePrev && File.Exists(path)) File.Copy(path, path + PrevExt, true);
				using (var fs = File.Create(path))
				using (var wr = binary ? XmlDictionaryWriter.CreateBinaryWriter(fs)
											 : XmlWriter.Create(fs, new XmlWriterSettings { Indent = true }))
					new DataContractSerializer(data.GetType()).WriteObject(wr, data);
			}
			catch (Exception ex) {
				error = "設定ファイルを保存できません。\n" + path + "\n" + ex.Message;
			}
		}
	}
}
