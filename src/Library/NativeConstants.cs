namespace Library
{
	/// <summary> Win32 の定数（NativeMethods と同じ値） </summary>
	public static class NativeConstants
	{
		public const int GWL_STYLE = NativeMethods.GWL_STYLE;
		public const int GWL_EXSTYLE = NativeMethods.GWL_EXSTYLE;
	}
}
