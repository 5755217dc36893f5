/*
 * Maps a simulator device type to the command-line argument that picks that device, and to its
 * CoreSimulator device type identifier, through two extension methods built on switch statements.
 * Newer device types get a ":v2:" argument that joins a runtime identifier with the device type
 * identifier, while older ones get a fixed "-device=" flag list. Any value without a case gives
 * null, so callers must handle a null result.
 */
using System;

namespace Xamarin.MacDev {
	public static class IPhoneSimulatorTypeUtils {
		[Obsolete ("Please tell me no one is using this...")]
		public static string ToDeviceString (this IPhoneSimulatorType type, IPhoneSdkVersion version)
		{
			// The ":v2:" branches put the SDK version into the runtime identifier with dots turned
			// into dashes; a version whose ToString gives "9.2" yields "SimRuntime.iOS-9-2". The
			// fixed-string branches never read the version.
			switch (type) {
			case IPhoneSimulatorType.ResizableIPad:
				// The runtime family (iOS, watchOS or tvOS) is chosen by each case, so the same
				// version object is read as a version of that family.
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.iOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.Resizable-iPad", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.IPhone4s:
				// These older types take comma-separated flags rather than a runtime and device
				// type pair: "retina", "tall" and "64" are added per model.
				return "-device=iphone,retina";
			case IPhoneSimulatorType.IPhone5:
				return "-device=iphone,retina,tall";
			case IPhoneSimulatorType.IPhone5s:
				return "-device=iphone,retina,tall,64";
			case IPhoneSimulatorType.IPhone6:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.iOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.iPhone-6", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.IPhone6Plus:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.iOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.iPhone-6-Plus", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.IPhone6s:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.iOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.iPhone-6s", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.IPhone6sPlus:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.iOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.iPhone-6s-Plus", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.ResizableIPhone:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.iOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.Resizable-iPhone", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.IPad2:
				return "-device=ipad";
			case IPhoneSimulatorType.IPadRetina:
				return "-device=ipad,retina";
			// IPadAir, IPadAir2 and IPadPro fall through to one shared argument, so they cannot be
			// told apart by this string.
			case IPhoneSimulatorType.IPadAir:
			case IPhoneSimulatorType.IPadAir2:
			case IPhoneSimulatorType.IPadPro:
				return "-device=ipad,retina,64";
			// Both watch sizes build a watchOS runtime identifier, so the version passed here is
			// formatted into "SimRuntime.watchOS-…".
			case IPhoneSimulatorType.AppleWatch38mm:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.watchOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.Apple-Watch-38mm", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.AppleWatch42mm:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.watchOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.Apple-Watch-42mm", version.ToString ().Replace ('.', '-'));
			case IPhoneSimulatorType.AppleTV1080p:
				return string.Format ("-device=:v2:runtime=com.apple.CoreSimulator.SimRuntime.tvOS-{0},devicetype=com.apple.CoreSimulator.SimDeviceType.Apple-TV-1080p", version.ToString ().Replace ('.', '-'));
			// Any enum value not listed above returns null instead of throwing.
			default:
				return null;
			}
		}

		[Obsolete ("Please tell me no one is using this...")]
		public static string ToSimDeviceType (this IPhoneSimulatorType type)
		{
			// Returns only the device type identifier, with no runtime part, so no SDK version is
			// needed.
			switch (type) {
			case IPhoneSimulatorType.ResizableIPad:
				return "com.apple.CoreSimulator.SimDeviceType.Resizable-iPad";
			case IPhoneSimulatorType.IPhone4s:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-4s";
			case IPhoneSimulatorType.IPhone5:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-5";
			case IPhoneSimulatorType.IPhone5s:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-5s";
			case IPhoneSimulatorType.IPhone6:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-6";
			case IPhoneSimulatorType.IPhone6Plus:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-6-Plus";
			case IPhoneSimulatorType.IPhone6s:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-6s";
			case IPhoneSimulatorType.IPhone6sPlus:
				return "com.apple.CoreSimulator.SimDeviceType.iPhone-6s-Plus";
			case IPhoneSimulatorType.ResizableIPhone:
				return "com.apple.CoreSimulator.SimDeviceType.Resizable-iPhone";
			case IPhoneSimulatorType.IPad2:
				return "com.apple.CoreSimulator.SimDeviceType.iPad-2";
			case IPhoneSimulatorType.IPadRetina:
				return "com.apple.CoreSimulator.SimDeviceType.iPad-Retina";
			case IPhoneSimulatorType.IPadAir:
				return "com.apple.CoreSimulator.SimDeviceType.iPad-Air";
			case IPhoneSimulatorType.IPadAir2:
				return "com.apple.CoreSimulator.SimDeviceType.iPad-Air-2";
			case IPhoneSimulatorType.IPadPro:
				return "com.apple.CoreSimulator.SimDeviceType.iPad-Pro";
			// AppleTV1080p and the two watch sizes have cases here, matching ToDeviceString.
			case IPhoneSimulatorType.AppleWatch38mm:
				return "com.apple.CoreSimulator.SimDeviceType.Apple-Watch-38mm";
			case IPhoneSimulatorType.AppleWatch42mm:
				return "com.apple.CoreSimulator.SimDeviceType.Apple-Watch-42mm";
			case IPhoneSimulatorType.AppleTV1080p:
				return "com.apple.CoreSimulator.SimDeviceType.Apple-TV-1080p";
			// Unlisted values return null.
			default:
				return null;
			}
		}
	}
}
