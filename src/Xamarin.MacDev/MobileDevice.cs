/*
 * Declares shared types for physical devices and simulators: a native device-notification callback
 * shape and an added/removed event kind. It also declares the IMobileDevice interface and flag
 * enums for install targets, simulator features and simulator models.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.MacDev {
	internal delegate void DeviceNotificationDelegate (ref am_device_notification_callback_info info);
	public enum DeviceEventKind {
		Added,
		Removed,
		Unknown
	}

	[Flags]
	public enum IPhoneInstallTarget {
		None = 0,
		iOSDevice	= 1 << 0,
		WatchOSDevice	= 1 << 1,
		/// <summary>
		/// All is 1 | 2 = 3.
		/// </summary>
		All		= iOSDevice | WatchOSDevice,
	}

	public interface IDumpable {
		void Dump (string indent);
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

	public enum IPhoneInterfaceType {
		Usb = 1,
		WiFi = 2,
	}

	[Flags]
	public enum IOSSimulatorFeatures {
		Default = 0,
		Watch = 1 << 0,
	}

	[Flags]
	public enum IPhoneSimulatorType {
		/// <summary>
		/// Each phone and iPad member ORs its own bit with the previous model's value. So IPhone5 =
		/// 2 | 1 = 3 and IPhone5s = 4 | 3 = 7, and HasFlag(IPhone5) holds for every later phone.
		/// Watch and TV members carry a single bit each.
		/// </summary>
		None = 0,
		IPhone4s = 1 << 0,
		IPhone5 = 1 << 1 | IPhone4s,
		IPhone5s = 1 << 2 | IPhone5,
		IPhone6 = 1 << 3 | IPhone5s,
		IPhone6Plus = 1 << 4 | IPhone6,
		IPhone6s = 1 << 5 | IPhone6Plus,
		IPhone6sPlus = 1 << 6 | IPhone6s,
		/// <summary>
		/// IPhoneSE builds on IPhone6s, not IPhone6sPlus, so it lacks the 1 &lt;&lt; 6 bit.
		/// </summary>
		IPhoneSE = 1 << 7 | IPhone6s,
		IPad2 = 1 << 10,
		IPadRetina = 1 << 11 | IPad2,
		IPadAir = 1 << 12 | IPadRetina,
		IPadAir2 = 1 << 13 | IPadAir,
		IPadPro = 1 << 14 | IPadAir2,
		IPadPro97inch = 1 << 15 | IPadPro,
		AppleWatch38mm = 1 << 20,
		AppleWatch42mm = 1 << 21,
		AppleTV1080p = 1 << 25,
		/// <summary>
		/// ResizableIPhone carries every phone bit up to IPhone6sPlus, but not IPhoneSE's 1
		/// &lt;&lt; 7.
		/// </summary>
		ResizableIPhone = 1 << 30 | IPhone6sPlus,
		ResizableIPad = unchecked ((int)(1u << 31)) | 7168 | 15360 | 31744 | 64512,
	}

}
