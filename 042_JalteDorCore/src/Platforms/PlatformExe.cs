/*
 * Describes the plain-executable target, which accepts any feature set and answers
 * ActiveIfOtherAvailable without reading the licence names.
 */
using System;

using JalteDor.Core.Passes;
using JalteDor.Core.UI;


namespace JalteDor.Core.Platforms
{
	class PlatformExe : IProfilingPlatform
	{
		#region IProfilingPlatform implementation

		public PlatformType PlatformType { get { return PlatformType.exe; } }

		public bool SupportsFeatures (InstrumentFeatures features, ProfileOptions options)
		{
			return true;
		}

		public LicenseStatus CheckLicense (string [] licenses)
		{
			return LicenseStatus.ActiveIfOtherAvailable;
		}

		public Version GetMonoVersion ()
		{
			// The Mono version is read from a fixed framework path, not from the profiled app.
			return PlatformService.ParseMonoVersion ("/Library/Frameworks/Mono.framework/Versions/Current/bin/mono");
		}

		#endregion
	}
}
