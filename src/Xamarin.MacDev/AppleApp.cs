/*
 * Holds a developer-portal app ID as a row of the ZAPPID table, with each capability as a column.
 * TryParse reads a portal property-list dictionary, reuses the stored row with the same appIdId or
 * creates a new one, fills the fields and feature flags, and then writes it through
 * DeveloperPortal.Update or Add, depending on whether a primary key has been assigned. Team is
 * resolved from ZTeam on each read, and Entitlements turns the set flags into AppleEntitlement
 * values. Equality and hashing look only at PrimaryKey.
 */
using System;
using System.Collections.Generic;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZAPPID")]
	public sealed class AppleApp : IEquatable<AppleApp> {
		/// <summary>
		/// Assigned by the database; it stays 0 until the row is stored, and TryParse uses a value
		/// above 0 to choose an update over an insert.
		/// </summary>
		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey {
			get; internal set;
		}

		[Ignore]
		public AppleTeam Team {
			// Looked up anew on every read; a ZTeam of 0 or less means no team and gives null.
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[Column ("Z_ENT")]
		public int EntityType {
			get; internal set;
		}

		[Column ("Z_OPT")]
		public int Options {
			get; internal set;
		}

		[Column ("ZAPPLEPAY")]
		public bool ApplePay {
			get; set;
		}

		[Column ("ZAPPLICATIONGROUPS")]
		public bool ApplicationGroups {
			get; set;
		}

		[Column ("ZASSOCIATEDDOMAINS")]
		public bool AssociatedDomains {
			get; set;
		}

		[Column ("ZCLOUDKITVERSION")]
		public int CloudKitVersion {
			get; set;
		}

		/// <summary>
		/// A null value means no data protection. Entitlements tests for null, while ToString tests
		/// for null or empty, so an empty string yields the entitlement but no ToString entry.
		/// </summary>
		[Column ("ZDATAPROTECTION")]
		public string DataProtection {
			get; set;
		}

		[Column ("ZGAMECENTER")]
		public bool GameCenter {
			get; set;
		}

		[Column ("ZHEALTHKIT")]
		public bool HealthKit {
			get; set;
		}

		[Column ("ZHOMEKIT")]
		public bool HomeKit {
			get; set;
		}

		[Column ("ZICLOUD")]
		public bool iCloud {
			get; set;
		}

		[Column ("ZINAPPPURCHASE")]
		public bool InAppPurchase {
			get; set;
		}

		[Column ("ZINTERAPPAUDIO")]
		public bool InterAppAudio {
			get; set;
		}

		[Column ("ZMAPS")]
		public bool Maps {
			get; set;
		}

		[Column ("ZNETWORKEXTENSIONS")]
		public bool NetworkExtensions {
			get; set;
		}

		[Column ("ZPASSBOOK")]
		public bool PassBook {
			get; set;
		}

		[Column ("ZPUSH")]
		public bool Push {
			get; set;
		}

		[Column ("ZVPNLITE")]
		public bool PersonalVPN {
			get; set;
		}

		[Column ("ZSIRIKIT")]
		public bool SiriKit {
			get; set;
		}

		[Column ("ZWAC")]
		public bool WirelessAccessoryConfiguration {
			get; set;
		}

		/// <summary>
		/// Holds the owning team's PrimaryKey, which is the link Team follows.
		/// </summary>
		[Column ("ZTEAM"), Indexed ("ZAPPID_ZTEAM_INDEX", 0)]
		public int ZTeam {
			get; internal set;
		}

		[Column ("ZAPPIDID"), Indexed ("ZAPPID_ZAPPIDID_INDEX", 0)]
		public string Id {
			get; internal set;
		}

		[Column ("ZAPPIDPLATFORM")]
		public string Platform {
			get; internal set;
		}

		[Column ("ZIDENTIFIER")]
		public string Identifier {
			get; internal set;
		}

		[Column ("ZNAME")]
		public string Name {
			get; internal set;
		}

		[Column ("ZPREFIX")]
		public string Prefix {
			get; internal set;
		}

		/// <summary>
		/// Not mapped to a column; it is set only by TryParse, to the parsed features dictionary
		/// itself.
		/// </summary>
		[Ignore]
		public PDictionary Features { get; private set; }

		public AppleApp ()
		{
			// Every other constructor chains here, so each instance gets the entity type that
			// DeveloperPortal gives for "AppID".
			EntityType = DeveloperPortal.GetEntityType ("AppID");
		}

		AppleApp (AppleTeam team, string id) : this ()
		{
			// Links the row to the team and copies the team's Id as Prefix; TryParse later
			// overwrites Prefix with the plist value.
			ZTeam = team.PrimaryKey;
			Prefix = team.Id;
			Id = id;
		}

		/// <summary>
		/// Chains with a null id, so Id stays null for apps built this way.
		/// </summary>
		public AppleApp (AppleTeam team, string platform, string name, string identifier) : this (team, (string) null)
		{
			Identifier = identifier;
			Platform = platform;
			Name = name;
		}

		public bool Equals (AppleApp other)
		{
			// Two unsaved instances both have key 0 and so compare equal.
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleApp);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		public IEnumerable<AppleEntitlement> Entitlements {
			// Re-evaluated on each enumeration from the current flags, in this fixed order;
			// DataProtection counts whenever it is non-null.
			get {
				if (ApplePay)
					yield return AppleEntitlement.ApplePay;
				if (ApplicationGroups)
					yield return AppleEntitlement.ApplicationGroups;
				if (AssociatedDomains)
					yield return AppleEntitlement.AssociatedDomains;
				if (DataProtection != null)
					yield return AppleEntitlement.DataProtection;
				if (GameCenter)
					yield return AppleEntitlement.GameCenter;
				if (HealthKit)
					yield return AppleEntitlement.HealthKit;
				if (HomeKit)
					yield return AppleEntitlement.HomeKit;
				if (iCloud)
					yield return AppleEntitlement.iCloud;
				if (InAppPurchase)
					yield return AppleEntitlement.InAppPurchase;
				if (InterAppAudio)
					yield return AppleEntitlement.InterAppAudio;
				if (NetworkExtensions)
					yield return AppleEntitlement.NetworkExtensions;
				if (Maps)
					yield return AppleEntitlement.Maps;
				if (PassBook)
					yield return AppleEntitlement.PassBook;
				if (Push)
					yield return AppleEntitlement.Push;
				if (PersonalVPN)
					yield return AppleEntitlement.PersonalVPN;
				if (SiriKit)
					yield return AppleEntitlement.SiriKit;
				if (WirelessAccessoryConfiguration)
					yield return AppleEntitlement.WirelessAccessoryConfiguration;
			}
		}

		public override string ToString ()
		{
			// Lists only a subset of the flags and leaves out entitlements such as ApplePay or
			// HealthKit.
			var features = new List<string> ();

			if (GameCenter)
				features.Add ("GameCenter");
			if (iCloud)
				features.Add ("iCloud");
			if (InAppPurchase)
				features.Add ("In-App-Purchase");
			if (InterAppAudio)
				features.Add ("Inter-App-Audio");
			if (Maps)
				features.Add ("Maps");
			if (PassBook)
				features.Add ("PassBook");
			if (Push)
				features.Add ("Push");
			if (!string.IsNullOrEmpty (DataProtection))
				features.Add ("DataProtection=" + DataProtection);

			return string.Format ("[App: Team={0}, Platform={1}, Identifier={2}, Name={3}, Prefix={4}, Features={5}]",
				Team != null ? Team.Name : null, Platform, Identifier, Name, Prefix, string.Join (",", features));
		}

		public static bool TryParse (PDictionary plist, AppleTeam team, out AppleApp app)
		{
			// The six keys appIdPlatform, identifier, appIdId, prefix, name and features are all
			// required; if any is missing the method returns false with app null and nothing is
			// stored.
			app = null;

			PString platform, id, identifier, prefix, name;

			if (!plist.TryGetValue ("appIdPlatform", out platform))
				return false;

			if (!plist.TryGetValue ("identifier", out identifier))
				return false;

			if (!plist.TryGetValue ("appIdId", out id))
				return false;

			if (!plist.TryGetValue ("prefix", out prefix))
				return false;

			if (!plist.TryGetValue ("name", out name))
				return false;

			PDictionary features;

			if (!plist.TryGetValue ("features", out features))
				return false;

			// Looking up by appIdId first makes a repeated parse of the same app update its row
			// instead of adding a duplicate.
			if ((app = DeveloperPortal.GetAppIdById (id.Value)) == null)
				app = new AppleApp (team, id.Value);

			app.Identifier = identifier.Value;
			app.Platform = platform.Value;
			app.Prefix = prefix.Value;
			app.Name = name.Value;

			PBoolean b;

			// Each feature key is optional; a present value overwrites the flag, and an absent one
			// leaves the current value, which on a reused row is the stored one.
			if (features.TryGetValue ("OM633U5T5G", out b))
				app.ApplePay = b.Value;

			if (features.TryGetValue ("APG3427HIY", out b))
				app.ApplicationGroups = b.Value;

			if (features.TryGetValue ("SKC3T5S89Y", out b))
				app.AssociatedDomains = b.Value;

			PNumber n;

			if (features.TryGetValue ("cloudKitVersion", out n))
				app.CloudKitVersion = n.Value;

			PString s;

			if (features.TryGetValue ("dataProtection", out s))
				app.DataProtection = s.Value;

			if (features.TryGetValue ("gameCenter", out b))
				app.GameCenter = b.Value;

			if (features.TryGetValue ("HK421J6T7P", out b))
				app.HealthKit = b.Value;

			if (features.TryGetValue ("homeKit", out b))
				app.HomeKit = b.Value;

			if (features.TryGetValue ("iCloud", out b))
				app.iCloud = b.Value;

			if (features.TryGetValue ("inAppPurchase", out b))
				app.InAppPurchase = b.Value;

			if (features.TryGetValue ("IAD53UNK2F", out b))
				app.InterAppAudio = b.Value;

			// Maps is read from the plist only when Platform is "mac"; for any other platform, for
			// example "ios", it is set to true whatever the features dictionary holds.
			if (app.Platform == "mac") {
				if (features.TryGetValue ("MP85KH35N7", out b))
					app.Maps = b.Value;
			} else {
				app.Maps = true;
			}

			if (features.TryGetValue ("NWEXT04537", out b))
				app.NetworkExtensions = b.Value;

			if (features.TryGetValue ("passbook", out b))
				app.PassBook = b.Value;

			if (features.TryGetValue ("V66P55NK2I", out b))
				app.PersonalVPN = b.Value;

			if (features.TryGetValue ("push", out b))
				app.Push = b.Value;

			if (features.TryGetValue ("SI015DKUHP", out b))
				app.SiriKit = b.Value;

			if (features.TryGetValue ("WC421J6T7P", out b))
				app.WirelessAccessoryConfiguration = b.Value;

			app.Features = features;

			// A positive key means the row came from DeveloperPortal.GetAppIdById and is updated;
			// a new instance still has key 0 and is added.
			if (app.PrimaryKey > 0)
				DeveloperPortal.Update (app);
			else
				DeveloperPortal.Add (app);

			return true;
		}
	}
}
