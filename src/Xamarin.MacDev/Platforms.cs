/*
 * Device families and platform names that the MacDev files switch on.
 */
using System;

namespace Xamarin.MacDev {
	/// <summary>Device families as flags; a UIDeviceFamily number N is the flag 1 &lt;&lt; (N - 1). The device sync lists
	/// each value, which must therefore all have a name in the portal's API (ToAppleApiString).</summary>
	[Flags]
	public enum AppleDeviceFamily {
		iPhone = 1 << 0,
		iPad = 1 << 1,
		TV = 1 << 2,
		Watch = 1 << 3,
		Pod = 1 << 4,
		Phone = iPhone,
		Pad = iPad,
		Tv = TV,
	}

	public enum PlatformName {
		None,
		MacOSX,
		iOS,
		WatchOS,
		TvOS,
	}

	/// <summary>The platforms of provisioning profiles, named as ApplePlatform.DisplayName names them.</summary>
	public enum MobileProvisionPlatform {
		Mac,
		iOS,
		tvOS,
	}
}
