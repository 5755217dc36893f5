/*
 * Describes the saved-log-file target, which accepts any features, answers ActiveIfOtherAvailable
 * without reading licences, and reports a stored Mono version instead of probing an installation.
 */
using System;

using JalteDor.Core.Passes;
using JalteDor.Core.UI;


namespace JalteDor.Core.Platforms
{
	class PlatformMlpd : IProfilingPlatform
	{
		#region IProfilingPlatform implementation

		public PlatformType PlatformType { get { return PlatformType.mlpd; } }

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
			return PlatformService.Mono_5_4_Version;
		}


		#endregion
	}
}
