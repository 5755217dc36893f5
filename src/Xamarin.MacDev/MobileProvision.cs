/*
 * Installed provisioning profiles: a profile file is a CMS (PKCS#7) signed message whose content
 * is a property list; the profiles of this user stand in ~/Library/MobileDevice/Provisioning Profiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Cms;

namespace Xamarin.MacDev {
	public class MobileProvision {
		public static string ProfileDirectory { get; } = Path.Combine (
			Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "MobileDevice", "Provisioning Profiles");

		public string Uuid { get; private set; }
		public string Name { get; private set; }
		public string[] TeamIdentifierPrefix { get; private set; }
		public string[] Platforms { get; private set; }
		public DateTime ExpirationDate { get; private set; }
		public PDictionary Data { get; private set; }

		public static string GetFileExtension (MobileProvisionPlatform platform)
		{
			return platform == MobileProvisionPlatform.Mac ? ".provisionprofile" : ".mobileprovision";
		}

		public static MobileProvision LoadFromFile (string path)
		{
			var signed = new CmsSignedData (File.ReadAllBytes (path));
			var data = PDictionary.FromByteArray ((byte[]) signed.SignedContent.GetContent ());
			PDate expires;
			return new MobileProvision {
				Data = data,
				Uuid = data.GetString ("UUID")?.Value,
				Name = data.GetString ("Name")?.Value,
				TeamIdentifierPrefix = Strings (data, "TeamIdentifierPrefix"),
				Platforms = Strings (data, "Platform"),
				ExpirationDate = data.TryGetValue ("ExpirationDate", out expires) ? expires.Value : DateTime.MaxValue,
			};
		}

		static string[] Strings (PDictionary data, string key)
		{
			PArray array;
			return data.TryGetValue (key, out array) ? array.ToStringArray () : new string[0];
		}

		/// <summary>The platform as profiles name it in their Platform list.</summary>
		static string PlatformKey (MobileProvisionPlatform platform)
		{
			return platform == MobileProvisionPlatform.Mac ? "OSX" : platform.ToString ();
		}

		/// <summary>Reads the profiles of the platform in ProfileDirectory; files that do not parse are skipped.</summary>
		public static IList<MobileProvision> GetAllInstalledProvisions (MobileProvisionPlatform platform, bool includeExpired)
		{
			var result = new List<MobileProvision> ();
			if (!Directory.Exists (ProfileDirectory))
				return result;
			foreach (var file in Directory.EnumerateFiles (ProfileDirectory, "*" + GetFileExtension (platform))) {
				MobileProvision provision;
				try {
					provision = LoadFromFile (file);
				} catch (Exception ex) when (ex is CmsException || ex is FormatException || ex is InvalidCastException || ex is IOException) {
					LoggingService.LogWarning ("Could not read the provisioning profile {0}: {1}", file, ex.Message);
					continue;
				}
				if (!provision.Platforms.Contains (PlatformKey (platform)))
					continue;
				if (includeExpired || provision.ExpirationDate > DateTime.Now)
					result.Add (provision);
			}
			return result;
		}
	}

	public static class MobileProvisionIndex {
		/// <summary>The profile folder is read at each call, so every answer is fresh whatever <paramref name="refresh"/> says.</summary>
		public static IList<MobileProvision> GetMobileProvisions (MobileProvisionPlatform platform, bool includeExpired, bool refresh)
		{
			return MobileProvision.GetAllInstalledProvisions (platform, includeExpired);
		}
	}
}
