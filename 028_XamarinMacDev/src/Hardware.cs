/*
 * Declares enums for simulator models, simulator features, install targets and launch modes, and
 * the interfaces that device objects and dumpable objects implement.
 */
using System;
using System.Xml.Serialization;
using System.Net.Cache;
using System.Threading.Tasks;
using System.Xml.XPath;
using CoreFoundation;
using Foundation;
using ObjCRuntime;
using Mono.Unix.Native;

namespace Xamarin.MacDev {
	/// <summary>
	/// Many values are cumulative masks, not single bits. IPhone5 (0x3) contains IPhone4s's bit
	/// 0x1, so HasFlag(IPhone4s) is true for IPhone5. ResizableIPhone is bit 0x40000000 plus 0x7F.
	/// ResizableIPad as a 32-bit pattern is 0x8000FC00: the sign bit plus the iPad bits 0x400
	/// through 0x8000.
	/// </summary>
	[Flags]
	public enum IPhoneSimulatorType {
		None = 0,
		IPhone4s = 0x1,
		IPhone5 = 0x3,
		IPhone5s = 0x7,
		IPhone6 = 0xF,
		IPhone6Plus = 0x1F,
		IPhone6s = 0x3F,
		IPhone6sPlus = 0x7F,
		IPhoneSE = 0xBF,
		IPad2 = 0x400,
		IPadRetina = 0xC00,
		IPadAir = 0x1C00,
		IPadAir2 = 0x3C00,
		IPadPro = 0x7C00,
		IPadPro97inch = 0xFC00,
		AppleWatch38mm = 0x100000,
		AppleWatch42mm = 0x200000,
		AppleTV1080p = 0x2000000,

		ResizableIPhone = 0x4000007F,
		ResizableIPad = -0x7FFF0400,
	}

	[Flags]
	public enum IOSSimulatorFeatures {
		Default = 0,
		Watch = 1
	}

	[Flags]
	public enum IPhoneInstallTarget {
		None = 0,
		iOSDevice = 1,
		WatchOSDevice = 2,
		/// <summary>
		/// Combines both targets into the value 3.
		/// </summary>
		All = iOSDevice | WatchOSDevice
	}

	internal delegate void ProgressCallback (IntPtr dict, IntPtr context);

	/// <summary>
	/// Values 1 to 3 are sequential, so WatchOS2 (3) equals Default | WatchOS1. The watch modes 32
	/// and 64 are separate bits that mode &amp; WatchModeMask isolates, and this yields 0
	/// (WatchDefault) when neither is set.
	/// </summary>
	[Flags]
	public enum LaunchMode {
		Default = 1,
		WatchOS1 = 2,
		WatchOS2 = 3,

		WatchDefault = 0,
		WatchGlance = 32,
		WatchNotification = 64,
		WatchModeMask = WatchGlance | WatchNotification
	}

	public interface IMobileDevice {
		AppleDeviceFamily DeviceFamily { get; }
		bool IsSimulator { get; }
		string Name { get; }
		string OSVersionString { get; }
		IPhoneSdkVersion OSVersion { get; }
		string Udid { get; }

		bool SupportsFeature (string service);

		Task<DTXConnection> GetPrimaryInstrumentsServerAsync ();
		Task MountDeveloperDiskImageAsync ();

		IMobileDevice GetContainerDevice ();
		Task<IMobileDevice> GetContainerDeviceAsync ();

		IMobileDevice GetWatchDevice ();
		Task<IMobileDevice> GetWatchDeviceAsync ();
	}

	public interface IDumpable {
		void Dump (string indent);
	}
}
