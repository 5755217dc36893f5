/*
 * Gives each device notification kind a fixed unsigned number, one through three.
 */
using CoreFoundation;
using Foundation;

namespace Xamarin.MacDev {
	enum am_device_notification_message : uint {
		Connected = 1,
		Disconnected = 2,
		Unsubscribed = 3
	}

}
