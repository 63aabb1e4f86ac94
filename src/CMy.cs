using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Library;
using static Library.Util;
using Microsoft.Win32;
using MessageBox = Library.MessageBox;
// ReSharper disable RedundantNameQualifier
// ReSharper disable MemberCanBePrivate.Local
// ReSharper disable CheckNamespace
// ReSharper disable RedundantDefaultMemberInitializer
// ReSharper disable ArrangeStaticMemberQualifier
// ReSharper disable VariableHidesOuterVariable
// ReSharper disable ArrangeRedundantParentheses
// ReSharper disable BadParensSpaces
// ReSharper disable PossiblyImpureMethodCallOnReadonlyVariable

namespace WinImage {
	public partial class MainWindow : Window, INotifyPropertyChanged, ICommand {
		#region CMy co., etc.

		#pragma warning disable 0169
		/// <summary>
		/// Wraps a single count field; automatic layout lets the runtime order the struct's members
		/// as it chooses.
		/// </summary>
		[StructLayout(LayoutKind.Auto)]
		private struct ItemCount {
			public int len;
		}
		#pragma warning restore 0169

		#pragma warning disable 0169
		[StructLayout(LayoutKind.Auto)]
		private struct ItemValues {
			public double[] dva;
		}
		#pragma warning restore 0169

		#pragma warning disable 0169
		[StructLayout(LayoutKind.Auto)]
		private struct CopyColorMode {
			public ECopyColor cpy;
		}
		#pragma warning restore 0169

		#pragma warning disable 0169
		[StructLayout(LayoutKind.Auto)]
		private struct ScaleFactor {
			public double multi;
		}
		#pragma warning restore 0169

		#endregion CMy co., etc.
	}

	/// <summary>
	/// Image control that switches its own bitmap scaling mode to high quality each time it
	/// renders, so scaled images are drawn smoothly.
	/// </summary>
	public class FantScalingImage : System.Windows.Controls.Image {
		protected override void OnRender(DrawingContext dc) {
			this.VisualBitmapScalingMode = BitmapScalingMode.HighQuality;
			// The base implementation draws the Source bitmap, so omitting this call would leave
			// the control blank.
			base.OnRender(dc);  // 忘れずに
		}
	}

	/// <summary>
	/// Holds constant application metadata plus static process and path values; Set must run before
	/// any path or process field is read, and DataBinary must be assigned before SetDataPathWithExt
	/// is called.
	/// </summary>
	internal static class CMy {
		internal const string Title = "画像取得";
		internal const string Description = "画像を取得します（加えて、色採取、色作成、測長、QR/BAR）";
		internal const string Configuration = "Release";
		internal const string Company = "Example Works";
		internal const string Product = "WinImage";
		internal const string Copyright = "Copyright 2021-2025 Example Works";
		internal const string Trademark = "";
		internal const string Culture = "";
		internal const string Version = "2.3.1.6";
		internal const string NameSpace = "http://schemas.datacontract.org/2004/07/WinImage";
		internal const string Guid = "DDB0A085-3963-4CD4-9B09-3D35B64BAFDD";

		internal static string ExePath;
		internal static string Name;
		internal static string AppData;
		internal static string DataPath;
		internal static string DataPathWithExt;
		internal static bool DataBinary;
		internal static bool DevEnv;
		internal static Process Proc;
		internal static bool Error = false;
		internal static DateTime BuildDate = DateTime.MinValue;
		internal static DateTime VersionDate = Library.VersionDate.Date;
		internal static string LatestInfoUrl;
		internal static bool Administrator = false;
		internal static bool Elevated = false;
		internal static DateTime Start;

		/// <summary>
		/// Order matters: Proc is captured first because start time, executable path and name all
		/// come from it, and DataPath is built from AppData and Name set just above.
		/// </summary>
		internal static void Set() {
			Proc = Process.GetCurrentProcess();
			Start = Proc.StartTime;
			ExePath = Proc.MainModule.FileName;
			Name = Proc.ProcessName;
			AppData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Product);
			DataPath = System.IO.Path.Combine(AppData, Name + CArg.StgsFileNameApp);
			// True only when a folder named after the process exists under the user's Documents
			// folder in "VS Projects".
			DevEnv = Directory.Exists(System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VS Projects"), Name));
			Administrator = Principal.IsAdministrator();
			// Requires both administrator membership and a full elevation token; a limited or
			// default token leaves Elevated false.
			Elevated = Administrator && Principal.GetTokenElevationType() == NativeMethods.TOKEN_ELEVATION_TYPE.TokenElevationTypeFull;
			// The address embeds the lowercased Product name.
			LatestInfoUrl = "https://app-info.example/" + Product.ToLower() + "/#New";
		}

		internal static void SetDataPathWithExt() {
			// Binary mode keeps DataPath unchanged; otherwise its last extension is replaced with
			// ".xml", so a hypothetical "a.bin" becomes "a.xml", and a name without an extension
			// gets ".xml" appended.
			DataPathWithExt = DataBinary ? DataPath : System.IO.Path.ChangeExtension(DataPath, ".xml");
		}
	}
}
