/*
 * Caches a provisioning profile as a ZPROVISIONINGPROFILE row and reports which of a team's cached
 * profiles are installed on this machine. GetLocalProvisioningProfiles joins the team's database
 * rows with the installed mobile provisions by UUID and can narrow them with a filter.
 * TryGetProfileByName picks one profile from that list by name. TryParse fills a new or stored
 * profile from a portal property-list entry but writes nothing to the database. App and Team are
 * looked up by foreign key on each read.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Xamarin.MacDev
{
	[SQLite.Table ("ZPROVISIONINGPROFILE")]
	public sealed class AppleProvisioningProfile : IEquatable<AppleProvisioningProfile> {
		public enum ProfileStatus {
			Active,
			Invalid,
			Unknown
		}

		public static List<AppleProvisioningProfile> GetLocalProvisioningProfiles (AppleTeam team, ApplePlatform platform, ProvisioningProfileFilter filter = null)
		{
			if (team == null)
				throw new ArgumentNullException (nameof (team));

			if (platform == null)
				throw new ArgumentNullException (nameof (platform));

			var xcodeType = platform.DisplayName;
			MobileProvisionPlatform xcodePlatform;

			// Enum.TryParse is case-sensitive, so the platform's DisplayName must spell a
			// MobileProvisionPlatform member exactly; otherwise a plain Exception is thrown.
			if (!Enum.TryParse (xcodeType, out xcodePlatform))
				throw new Exception ("Can't identify platform");
			var initalProfiles = MobileProvisionIndex.GetMobileProvisions (xcodePlatform, true, false);
			IEnumerable<AppleProvisioningProfile> all = DeveloperPortal.GetProvisioningProfiles (team);
			// A database profile is kept only if some installed provision has the same Uuid. The
			// query is deferred until ToList and scans the installed list once per profile.
			all = all.Where (dbProfile => initalProfiles.FirstOrDefault (c => c.Uuid == dbProfile.Uuid) != null);

			if (filter != null)
				all = filter.Apply (all);

			return all.ToList ();
		}

		public static bool TryGetProfileByName (
			string profileName,
			AppleTeam team,
			ApplePlatform platform,
			out AppleProvisioningProfile profile)
		{
			// A null or empty name returns false before team and platform are checked, so this
			// path raises no ArgumentNullException.
			if (string.IsNullOrEmpty (profileName)) {
				profile = null;
				return false;
			}

			var profiles = GetLocalProvisioningProfiles (team, platform);

			// The name comparison is exact and case-sensitive; if several profiles share a name,
			// the first in list order wins.
			profile = profiles.FirstOrDefault (p => p.Name == profileName);

			return profile != null;
		}

		[SQLite.Ignore]
		public AppleApp App {
			get { return ZAppId > 0 ? DeveloperPortal.GetAppIdByPrimaryKey (ZAppId) : null; }
		}

		[SQLite.Ignore]
		[Newtonsoft.Json.JsonProperty ("certificates")]
		public List<AppleCertificate> Certificates { get; internal set; }
		
		[SQLite.Ignore]
		public AppleTeam Team {
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[SQLite.Ignore]
		[Newtonsoft.Json.JsonProperty ("devices")]
		public List<AppleDevice> Devices { get; internal set; }

		[SQLite.Column ("Z_PK"), SQLite.PrimaryKey, SQLite.AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[SQLite.Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[SQLite.Column ("Z_OPT")]
		public int Options { get; internal set; }
		
		[SQLite.Column ("ZAPPID"), SQLite.Indexed ("ZPROVISIONINGPROFILE_ZAPPID_INDEX", 0)]
		public int ZAppId { get; internal set; }

		[SQLite.Column ("ZTEAM"), SQLite.Indexed ("ZPROVISIONINGPROFILE_ZTEAM_INDEX", 0)]
		public int ZTeam { get; internal set; }

		[SQLite.Column ("ZDATEEXPIRE")]
		[Newtonsoft.Json.JsonProperty ("dateExpire")]
		public DateTime ExpirationDate { get; internal set; }

		[SQLite.Column ("ZNAME")]
		[Newtonsoft.Json.JsonProperty ("name")]
		public string Name { get; internal set; }

		[SQLite.Column ("ZPROPROPLATFORM")]
		[Newtonsoft.Json.JsonProperty ("proProPlatform")]
		public string Platform { get; internal set; }

		[SQLite.Column ("ZPROPROSUBPLATFORM")]
		[Newtonsoft.Json.JsonProperty ("proProSubPlatform")]
		public string SubPlatform { get; internal set; }

		[SQLite.Column ("ZPROVISIONINGPROFILEID")]
		[Newtonsoft.Json.JsonProperty ("provisioningProfileId")]
		public string Id { get; internal set; }

		/// <summary>
		/// Parsed case-sensitively from RawStatus: "Active" gives Active, while "active", null or
		/// any other text gives Unknown.
		/// </summary>
		[SQLite.Ignore]
		public ProfileStatus Status {
			get {
				ProfileStatus val;
				return Enum.TryParse (RawStatus, out val) ? val : ProfileStatus.Unknown;
			}
		}

		[SQLite.Column ("ZSTATUS")]
		[Newtonsoft.Json.JsonProperty("status")]
		public string RawStatus { get; internal set; }

		/// <summary>
		/// Returns whatever AppleProfileType.TryParse writes into val; its success flag is not
		/// checked.
		/// </summary>
		[SQLite.Ignore]
		public AppleProfileType Type {
			get {
				AppleProfileType val;
				AppleProfileType.TryParse (RawType, out val);
				return val;
			}
		}

		[SQLite.Column ("ZTYPE")]
		[Newtonsoft.Json.JsonProperty("type")]
		public string RawType { get; internal set; }

		[SQLite.Column ("ZUUID"), SQLite.Indexed ("ZPROVISIONINGPROFILE_ZUUID_INDEX", 0)]
		[Newtonsoft.Json.JsonProperty("UUID")]
		public string Uuid { get; internal set; }

		[SQLite.Column ("ZVERSION")]
		[Newtonsoft.Json.JsonProperty("version")]
		public string Version { get; internal set; }

		[SQLite.Column ("ZPROFILEDATA")]
		public byte[] ProfileData { get; internal set; }

		[SQLite.Column ("ZMANAGINGAPP")]
		public string ManagingApp { get; internal set; }

		public AppleProvisioningProfile ()
		{
			EntityType = DeveloperPortal.GetEntityType ("ProvisioningProfile");
		}

		AppleProvisioningProfile (AppleApp app, AppleTeam team, string id) : this ()
		{
			ZAppId = app.PrimaryKey;
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		#region IEquatable implementation
		/// <summary>
		/// Profiles are equal when their Uuid strings match, so two profiles with a null Uuid
		/// compare equal.
		/// </summary>
		public bool Equals (AppleProvisioningProfile other)
		{
			return other != null && other.Uuid == Uuid;
		}
		#endregion

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleProvisioningProfile);
		}

		public override int GetHashCode ()
		{
			return Uuid != null ? Uuid.GetHashCode () : 0;
		}

		public override string ToString ()
		{
			return string.Format ("[ProvisioningProfile: App={0}, Team={1}, Name={2}, Platform={3}, Id={4}, Status={5}, Type={6}, Uuid={7}]", App?.Identifier, Team?.Name, Name, Platform, Id, RawStatus, RawType, Uuid);
		}

		public static bool TryParse (PDictionary plist, AppleTeam team, out AppleProvisioningProfile profile)
		{
			byte[] profileData = null;

			profile = null;

			// Required keys are provisioningProfileId, name, status, type, proProPlatform, UUID,
			// version, dateExpire and a parsable appId. If any is missing, the method returns
			// false and profile stays null.
			PString provisioningProfileId;
			if (!plist.TryGetValue ("provisioningProfileId", out provisioningProfileId))
				return false;

			PString name;
			if (!plist.TryGetValue ("name", out name))
				return false;

			PString status;
			if (!plist.TryGetValue ("status", out status))
				return false;

			PString type;
			if (!plist.TryGetValue ("type", out type))
				return false;

			PString proProPlatform;
			if (!plist.TryGetValue ("proProPlatform", out proProPlatform))
				return false;

			PString proProSubPlatform;
			// proProSubPlatform is optional; when it is absent, SubPlatform becomes null.
			plist.TryGetValue ("proProSubPlatform", out proProSubPlatform);

			PString UUID;
			if (!plist.TryGetValue ("UUID", out UUID))
				return false;

			PString version;
			if (!plist.TryGetValue ("version", out version))
				return false;

			PDate dateExpire;
			if (!plist.TryGetValue ("dateExpire", out dateExpire))
				return false;

			PDictionary appId;
			AppleApp app;
			// The app is parsed before the lookup but is used only when a new profile is created;
			// a stored profile keeps its ZAppId.
			if (!plist.TryGetValue ("appId", out appId) || !AppleApp.TryParse (appId, team, out app))
				return false;

			PData data;
			// encodedProfile is optional; without it profileData stays null.
			if (plist.TryGetValue ("encodedProfile", out data))
				profileData = data.Value;

			PString managingApp;
			plist.TryGetValue ("managingApp", out managingApp);

			// Profiles are matched by portal id, not by UUID. A new profile takes its team and app
			// keys from the arguments.
			if ((profile = DeveloperPortal.GetProvisioningProfileById (provisioningProfileId.Value)) == null)
				profile = new AppleProvisioningProfile (app, team, provisioningProfileId.Value);

			// This must run before Uuid is overwritten below. New bytes always replace the cache.
			// Without new bytes, the cached bytes survive only if the UUID is unchanged: a stored
			// profile with UUID A that receives UUID B and no encodedProfile gets ProfileData
			// null, so bytes of the old UUID are not kept.
			if (profileData != null || profile.Uuid != UUID.Value)
				profile.ProfileData = profileData;
			profile.ExpirationDate = dateExpire.Value;
			profile.Platform = proProPlatform.Value;
			profile.SubPlatform = proProSubPlatform?.Value;
			profile.Version = version.Value;
			profile.RawStatus = status.Value;
			profile.Uuid = UUID.Value;
			profile.RawType = type.Value;
			profile.Name = name.Value;
			// A missing managingApp is stored as an empty string rather than null.
			profile.ManagingApp = managingApp?.Value ?? string.Empty;

			return true;
		}
	}

	public class AppleProvisioningProfileEventArgs : EventArgs
	{
		public AppleProvisioningProfile ProvisioningProfile { get; private set; }

		public AppleProvisioningProfileEventArgs (AppleProvisioningProfile profile)
		{
			ProvisioningProfile = profile;
		}
	}
}
