/*
 * Names the two ways a device connects: USB (1) and Wi-Fi (2).
 */
using Foundation;
using ObjCRuntime;
using Mono.Unix;

namespace Xamarin.MacDev {
	public enum IPhoneInterfaceType {
		Usb = 1,
		WiFi = 2
	}
}
