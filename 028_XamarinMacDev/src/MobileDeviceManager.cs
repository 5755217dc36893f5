/*
 * Declares the callback and data types for device connection notifications coming from native
 * code.
 */
using System;
using Foundation;
using CoreFoundation;

namespace Xamarin.MacDev {
	public delegate void ApplicationsFetchedCallback (IntPtr numberA, NSSet applications, IntPtr numberB);

	internal delegate void DeviceNotificationDelegate (ref am_device_notification_callback_info info);

	internal enum am_device_notification_message : uint {
		Connected = 1,
		Disconnected = 2,
		Unsubscribed = 3
	}

	/// <summary>
	/// As a struct, its fields use sequential layout, so field order must match the native
	/// structure it is passed by reference as.
	/// </summary>
	internal struct am_device_notification_callback_info {
		internal IntPtr am_device;
		internal am_device_notification_message message;
	}
}
