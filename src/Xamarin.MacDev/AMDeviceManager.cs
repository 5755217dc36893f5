/*
 * Defines the native-layout record and the message kinds for device connect, disconnect and
 * unsubscribe notifications.
 */
using System;
using System.Runtime.InteropServices;
using CoreFoundation;
using Foundation;
using Mono.Unix;
using ObjCRuntime;
using ThreadingTask = System.Threading.Tasks.Task;

using NativeHandle = System.IntPtr;

namespace Xamarin.MacDev {
	/// <summary>
	/// Sequential layout keeps the fields in declared order, device pointer first, which native
	/// marshaling relies on.
	/// </summary>
	[StructLayout (LayoutKind.Sequential)]
	unsafe struct am_device_notification_callback_info {
		internal IntPtr am_device;
		internal am_device_notification_message message;
	};

	/// <summary>
	/// Backed by uint, so the message field takes 32 bits in the record.
	/// </summary>
	enum am_device_notification_message : uint {
		Connected = 1,
		Disconnected = 2,
		Unsubscribed = 3
	}
}
