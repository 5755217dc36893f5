/*
 * Names the kinds of device event: added, removed or unknown.
 */
using Foundation;
using ObjCRuntime;
using CoreFoundation;
using Mono.Unix.Native;

namespace Xamarin.MacDev {
	public enum DeviceEventKind {
		Added,
		Removed,
		Unknown
	}
}
