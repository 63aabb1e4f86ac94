using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static Library.NativeMethods;

namespace Library
{
	/// <summary> システムのサスペンド・レジュームの通知。通知はシステムのスレッドで来る </summary>
	public static class SuspendResume
	{
		static DeviceNotifyCallbackRoutine Routine;	// GC されないように保持
		static Action<bool> OnSuspendResume;
		static bool DevEnv;

		/// <summary> suspend: サスペンドで true、レジュームで false。解除用ハンドルを返す（PowerUnregisterSuspendResumeNotification）。err は Win32 エラー </summary>
		public static IntPtr RegisterNotification(Action<bool> suspend, bool devEnv, out int err)
		{
			OnSuspendResume = suspend;
			DevEnv = devEnv;
			Routine = Callback;
			// 登録中は参照されうるので、解放しないメモリに置く
			IntPtr prm = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS)));
			Marshal.StructureToPtr(new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS { Callback = Routine }, prm, false);
			err = (int)PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, prm, out IntPtr handle);
			return handle;
		}

		static uint Callback(IntPtr context, uint type, IntPtr setting)
		{
			if (DevEnv) Trace.WriteLine($"SuspendResume: PBT 0x{type:X}");
			if (type == PBT_APMSUSPEND) OnSuspendResume(true);
			else if (type == PBT_APMRESUMEAUTOMATIC) OnSuspendResume(false);
			return 0;
		}
	}
}
