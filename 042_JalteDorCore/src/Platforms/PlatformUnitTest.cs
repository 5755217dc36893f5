/*
 * Test platform stub that accepts every feature request, always answers licenses with
 * ActiveIfOtherAvailable, and reports dll as its type while looking up the exe Mono version.
 */
using System;
using JalteDor.Core.Framework;

namespace JalteDor.Core.Platforms
{
	class PlatformUnitTest : IProfilingPlatform
	{
		public PlatformType PlatformType => PlatformType.dll;

		public bool SupportsFeatures (InstrumentFeatures features, ProfileOptions options)
		{
			return true;
		}

		public LicenseStatus CheckLicense (string[] licenses)
		{
			return LicenseStatus.ActiveIfOtherAvailable;
		}

		public Version GetMonoVersion ()
		{
			return PlatformService.GetMonoVersion (PlatformType.exe);
		}
	}
}
