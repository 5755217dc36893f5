/*
 * Decides from one line of licence-tool output whether the given product has an unexpired licence,
 * logging the outcome.
 */
using System;

using JalteDor.Core.Framework;

namespace JalteDor.Core.Platforms
{
	public static class ProfilingPlatformExtensions
	{
		public static LicenseStatus CheckLicenseOutput (string licenseOutput, string product, string [] licensesToCheck)
		{
			if (!string.IsNullOrEmpty (licenseOutput)) {
				//License: Enterprise-Platform-Yearly expires 2018-10-08
				//License: Pro-Platform-Yearly expires 2018-10-08
				// $ mono-profilers/lic-MLPD-10.1 
				//License: MLPD-10.1 expires 2018-04-30

				var tokens = licenseOutput.Split (' ');
				// Splitting on single spaces must give exactly four tokens: tokens[1] must equal
				// product exactly, tokens[3] is the expiry date and tokens[2] is searched for a
				// licence name.
				if (tokens.Length == 4) {
					if (tokens [1] == product) {
						// DateTime.Parse throws on an unreadable fourth token rather than
						// returning Inactive.
						if (DateTime.Parse (tokens [3]) > DateTime.Now) {
							foreach (var lt in licensesToCheck) {
								// A case-insensitive substring match is enough, and the first
								// matching name wins.
								if (tokens [2].IndexOf (lt, StringComparison.OrdinalIgnoreCase) >= 0) {
									LoggingService.LogInfo ("found valid license for {0}", product);
									return LicenseStatus.Active;
								}
							}
						}
					}
				}
			}

			LoggingService.LogError ("couldn't find valid license for {0}", product);
			return LicenseStatus.Inactive;
		}
	}
}
