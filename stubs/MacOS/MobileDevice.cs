// Stand-in for Apple's private MobileDevice framework (AMDevice functions), which the MacDev files
// call through the static class MobileDevice (the macOS host and its devices are not rebuilt): no
// device is attached here, so the framework has no text for an error code.
using System;

namespace Xamarin.MacDev {
	public static class MobileDevice {
		public static string AMDErrorString (uint error) => null;
	}
}
