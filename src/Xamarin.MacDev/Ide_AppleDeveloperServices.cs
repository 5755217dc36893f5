/*
 * Defines the data carried through a developer-account session with Apple's web services.
 * Newtonsoft.Json models describe two-step sign-in details and iTunes Connect responses.
 * AppleDeveloperServicesContext holds one session's cookies, CSRF tokens, cancellation, credential
 * callbacks and the account data fetched so far. AppleProfileType and ProfileDistributionType are
 * closed sets of shared instances compared by name. ProvisioningProfileFilter narrows a profile
 * sequence by running its enabled checks one after another, each taking the previous check's
 * result.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.OpenSsl;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using Xamarin.MacDev;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Mono.Unix;
using Mono.Unix.Native;

namespace Xamarin.MacDev {
	/// <summary>
	/// Filled by Newtonsoft.Json from the JSON keys named in the JsonProperty attributes. A key
	/// absent from the payload leaves the property at its default: null for strings and objects,
	/// false for flags.
	/// </summary>
	public class TwoStepInfo {
		[JsonProperty ("authenticationType")]
		public string AuthenticationType {
			get;
			set;
		}
		[JsonProperty ("securityCode")]
		public SecurityCode SecurityCode {
			get;
			set;
		}
		[JsonProperty ("trustedPhoneNumber")]
		public TrustedPhoneNumber TrustedPhoneNumber {
			get;
			set;
		}
		[JsonProperty ("trustedPhoneNumbers")]
		public IEnumerable<TrustedPhoneNumber> TrustedPhoneNumbers {
			get;
			set;
		}
		[JsonProperty ("supportsRecovery")]
		public bool SupportsRecovery {
			get;
			set;
		}
		[JsonProperty ("recoveryUrl")]
		public string RecoveryUrl {
			get;
			set;
		}
		[JsonProperty ("hsa2Account")]
		public bool Hsa2Account {
			get;
			set;
		}
		[JsonProperty ("managedAccount")]
		public bool ManagedAccount {
			get;
			set;
		}
		[JsonProperty ("aboutTwoFactorAuthenticationUrl")]
		public string AboutTwoFactorAuthenticationUrl {
			get;
			set;
		}
		[JsonProperty ("repairPhoneNumberWebUrl")]
		public string RepairPhoneNumberWebUrl {
			get;
			set;
		}
		[JsonProperty ("repairPhoneNumberUrl")]
		public string RepairPhoneNumberUrl {
			get;
			set;
		}
		[JsonProperty ("recoveryWebUrl")]
		public string RecoveryWebUrl {
			get;
			set;
		}
		[JsonProperty ("cantUsePhoneNumberUrl")]
		public string CantUsePhoneNumberUrl {
			get;
			set;
		}
	}

	public class TrustedPhoneNumber {
		[JsonProperty ("verified")]
		public bool Verified {
			get;
			set;
		}
		[JsonProperty ("pending")]
		public bool Pending {
			get;
			set;
		}
		[JsonProperty ("lastTwoDigits")]
		public string LastTwoDigits {
			get;
			set;
		}
		[JsonProperty ("obfuscatedNumber")]
		public string ObfuscatedNumber {
			get;
			set;
		}
		[JsonProperty ("countryDialCode")]
		public string CountryDialCode {
			get;
			set;
		}
		[JsonProperty ("countryCode")]
		public string CountryCode {
			get;
			set;
		}
		[JsonProperty ("pushMode")]
		public string PushMode {
			get;
			set;
		}
		[JsonProperty ("number")]
		public string Number {
			get;
			set;
		}
		/// <summary>
		/// A missing date key leaves DateTime.MinValue in this and the other date properties.
		/// </summary>
		[JsonProperty ("updateDate")]
		public DateTime UpdateDate {
			get;
			set;
		}
		[JsonProperty ("createDate")]
		public DateTime CreateDate {
			get;
			set;
		}
		[JsonProperty ("rawNumber")]
		public string RawNumber {
			get;
			set;
		}
		[JsonProperty ("numberWithDialCode")]
		public string NumberWithDialCode {
			get;
			set;
		}
		[JsonProperty ("verifiedDate")]
		public DateTime VerifiedDate {
			get;
			set;
		}
		[JsonProperty ("id")]
		public int Id {
			get;
			set;
		}
	}

	public class SecurityCode {
		/// <summary>
		/// The JSON key is "length"; the property name Lenght plays no part in parsing, so renaming
		/// it does not change deserialization while the attribute stays.
		/// </summary>
		[JsonProperty ("length")]
		public int Lenght {
			get;
			set;
		}
		[JsonProperty ("tooManyCodesSent")]
		public bool TooManyCodesSent {
			get;
			set;
		}
		[JsonProperty ("tooManyCodesLock")]
		public bool TooManyCodesLock {
			get;
			set;
		}
		[JsonProperty ("tooManyCodesValidated")]
		public bool TooManyCodesValidated {
			get;
			set;
		}
		[JsonProperty ("securityCodeLocked")]
		public bool SecurityCodeLocked {
			get;
			set;
		}
	}


	/// <summary>
	/// Per-session state shared by the service calls. The constructor stores the caller's window
	/// object, user name and callbacks, and creates a fresh cookie jar and cancellation source. It
	/// starts every account list empty except Teams, which stays null until assigned, as does
	/// Developer.
	/// </summary>
	public class AppleDeveloperServicesContext
	{
		public CancellationTokenSource CancelSource {
			get;
			private set;
		}

		/// <summary>
		/// Read from CancelSource on each access. CancelSource is set only in the constructor, so
		/// the token is the same for the whole session.
		/// </summary>
		public CancellationToken CancelToken {
			get {
				return CancelSource.Token;
			}
		}

		/// <summary>
		/// The session stores no password or code itself; it asks these callbacks each time
		/// TryGetPassword or TryGetSecurityCode runs.
		/// </summary>
		public delegate bool PasswordRequestDelegate (Guid passItemId, out string passwd);
		public delegate bool SecurityCodeRequestDelegate (object transientFor, string userName, int codeLenght, out string code);

		readonly PasswordRequestDelegate requestPassword;
		readonly SecurityCodeRequestDelegate requestSecurityCode;
		public CookieContainer Cookies {
			get;
			private set;
		}

		/// <summary>
		/// Keyed by a Type, each entry holding name/value token pairs. The initializer supplies an
		/// empty dictionary, and the internal setter lets other code in the assembly replace it.
		/// </summary>
		public Dictionary<Type, IDictionary<string, string>> CsrfTokens {
			get;
			internal set;
		} = new Dictionary<Type, IDictionary<string, string>> ();

		public object TransientFor {
			get;
			private set;
		}

		public string UserName {
			get;
			private set;
		}

		public AppleTeam SpecificTeam {
			get;
			set;
		}

		public Guid PassItemId {
			get;
			set;
		}

		/// <summary>
		/// Cancel(true) waits on this task, so it must be assigned before a waiting cancel.
		/// </summary>
		public Task Task {
			get;
			set;
		}

		public AppleDeveloperServicesContext (object transientFor, string userName,  PasswordRequestDelegate passwordRequestDelegate, SecurityCodeRequestDelegate requestSecurityCodeDelegate)
		{
			requestSecurityCode = requestSecurityCodeDelegate;
			requestPassword = passwordRequestDelegate;
			CancelSource = new CancellationTokenSource ();
			Cookies = new CookieContainer ();
			TransientFor = transientFor;
			UserName = userName;
			ProvisioningProfiles = new List<AppleProvisioningProfile> ();
			RootCertificates = new List<X509Certificate2> ();
			Certificates = new List<AppleCertificate> ();
			ApplicationGroups = new List<AppleAppGroup> ();
			Merchants = new List<AppleMerchant> ();
			Shoeboxes = new List<AppleShoebox> ();
			Devices = new List<AppleDevice> ();
			Apps = new List<AppleApp> ();
		}

		/// <summary>
		/// Signals the token first. Then, only if wait is true, it blocks until Task ends. An
		/// AggregateException from a canceled or faulted task is swallowed, so cancelling returns
		/// normally.
		/// </summary>
		public void Cancel (bool wait)
		{
			CancelSource.Cancel ();

			if (!wait) return;

			try {
				Task.Wait ();
			} catch (AggregateException) {

			};
		}

		internal bool TryGetPassword (out string passwd)
		{
			// Passes PassItemId, so PassItemId should be set before the first call. Both the
			// result and the password come straight from the callback.
			return requestPassword (PassItemId, out passwd);
		}

		internal bool TryGetSecurityCode (int codeLenght, out string code)
		{
			// Supplies the TransientFor object and UserName given at construction, together with
			// the code length asked for.
			return requestSecurityCode (TransientFor, UserName, codeLenght, out code);
		}

		public AppleDeveloper Developer {
			get;
			internal set;
		}

		public List<AppleTeam> Teams {
			get;
			internal set;
		}

		public List<AppleApp> Apps {
			get;
			internal set;
		}

		public List<AppleDevice> Devices {
			get;
			internal set;
		}

		public List<AppleMerchant> Merchants {
			get;
			internal set;
		}

		public List<AppleShoebox> Shoeboxes {
			get;
			internal set;
		}

		public List<AppleAppGroup> ApplicationGroups {
			get;
			internal set;
		}

		public List<AppleCertificate> Certificates {
			get;
			internal set;
		}

		public List<X509Certificate2> RootCertificates {
			get;
			internal set;
		}

		public List<AppleProvisioningProfile> ProvisioningProfiles {
			get;
			internal set;
		}

		/// <summary>
		/// Single-item slots with internal setters, kept beside the lists; the constructor leaves
		/// all of them null.
		/// </summary>
		public AppleAppGroup AddedApplicationGroup {
			get;
			internal set;
		}

		public AppleMerchant AddedMerchant {
			get;
			internal set;
		}

		public AppleDevice AddedDevice {
			get;
			internal set;
		}

		public AppleApp UpdatedApp {
			get;
			internal set;
		}

		public X509Certificate2 CreatedCertificate {
			get;
			internal set;
		}

		public AppleProvisioningProfile CreatedProfile {
			get;
			internal set;
		}
	}

	/// <summary>
	/// Response envelope from iTunes Connect. Data carries section keys and validation errors,
	/// while Messages carries plain error, warn and info lists; both expose Errors, Warnings and
	/// Info under different JSON keys.
	/// </summary>
	public class iTunesConnectResponse {
		[JsonProperty ("data")]
		public iTunesConnectResponseData Data {
			get;
			set;
		}
		[JsonProperty ("messages")]
		public iTunesConnectResponseMessages Messages {
			get;
			set;
		}
		[JsonProperty ("statusCode")]
		public string StatusCode {
			get;
			set;
		}
	}

	public class iTunesConnectResponseData {
		[JsonProperty ("sectionErrorKeys")]
		public IEnumerable<string> Errors {
			get;
			set;
		}
		[JsonProperty ("sectionWarningKeys")]
		public IEnumerable<string> Warnings {
			get;
			set;
		}
		[JsonProperty ("sectionInfoKeys")]
		public IEnumerable<string> Info {
			get;
			set;
		}
		[JsonProperty ("validationErrors")]
		public IEnumerable<string> ValidationErrors {
			get;
			set;
		}
	}

	public class iTunesConnectResponseMessages {
		[JsonProperty ("error")]
		public IEnumerable<string> Errors {
			get;
			set;
		}
		[JsonProperty ("warn")]
		public IEnumerable<string> Warnings {
			get;
			set;
		}
		[JsonProperty ("info")]
		public IEnumerable<string> Info {
			get;
			set;
		}
	}

	public class CertificateSigningRequest {
		public RSA PrivateKey {
			get;
			set;
		}

		public string Request {
			get;
			set;
		}
	}

	public class AppleProfileType : IEquatable<AppleProfileType> {
		/// <summary>
		/// watchOS shares the iOS profile types, so TryParse(watchOS, true) gives iOSDistribution.
		/// Safari, a null platform or any other instance returns false with profileType null. The
		/// == here is ApplePlatform's value equality, so a separately built but equal instance also
		/// matches.
		/// </summary>
		static public bool TryParse (ApplePlatform platform, bool isDistribution, out AppleProfileType profileType)
		{
			profileType = null;
			if (platform == ApplePlatform.iOS || platform == ApplePlatform.watchOS) {
				profileType = isDistribution ? iOSDistribution : iOSDevelopment;
				return true;
			} else if (platform == ApplePlatform.tvOS) {
				profileType = isDistribution ? tvOSDistribution : tvOSDevelopment;
				return true;
			} else if (platform == ApplePlatform.Mac) {
				profileType = isDistribution ? MacDistribution : MacDevelopment;
				return true;
			}

			return false;
		}

		static public bool TryParse (string profileTypeDescription, out AppleProfileType profileType)
		{
			if (string.IsNullOrEmpty (profileTypeDescription)) {
				profileType = null;
				return false;
			}

			// Matching here is exact and case-sensitive, unlike Equals: "iOS Development" parses,
			// but "ios development" returns false.
			switch (profileTypeDescription) {
			case "iOS Development":
				profileType = iOSDevelopment;
				return true;
			case "iOS Distribution":
				profileType = iOSDistribution;
				return true;
			case "tvOS Development":
				profileType = tvOSDevelopment;
				return true;
			case "tvOS Distribution":
				profileType = tvOSDistribution;
				return true;
			case "Mac Development":
				profileType = MacDevelopment;
				return true;
			case "Mac Distribution":
				profileType = MacDistribution;
				return true;
			}

			profileType = null;
			return false;
		}

		static public AppleProfileType iOSDevelopment {
			get;
		} = new AppleProfileType ("iOS Development", ProfileDistributionType.Development, ApplePlatform.iOS);

		static public AppleProfileType iOSDistribution {
			get;
		} = new AppleProfileType ("iOS Distribution", ProfileDistributionType.Distribution, ApplePlatform.iOS);

		static public AppleProfileType tvOSDevelopment {
			get;
		} = new AppleProfileType ("tvOS Development", ProfileDistributionType.Development, ApplePlatform.tvOS);


		static public AppleProfileType tvOSDistribution {
			get;
		} = new AppleProfileType ("tvOS Distribution", ProfileDistributionType.Distribution, ApplePlatform.tvOS);

		static public AppleProfileType MacDevelopment {
			get;
		} = new AppleProfileType ("Mac Development", ProfileDistributionType.Development, ApplePlatform.Mac);


		static public AppleProfileType MacDistribution {
			get;
		} = new AppleProfileType ("Mac Distribution", ProfileDistributionType.Distribution, ApplePlatform.Mac);



		public ApplePlatform Platform {
			get;
			private set;
		}

		public ProfileDistributionType DistributionType {
			get;
			private set;
		}

		public bool IsDistribution {
			get {
				return DistributionType == ProfileDistributionType.Distribution;
			}
		}

		readonly string profileType;

		/// <summary>
		/// Private, so the six static instances are the only ones. Each of them passes a platform,
		/// even though the parameter allows null.
		/// </summary>
		AppleProfileType (string profileType, ProfileDistributionType distributionType, ApplePlatform platform = null)
		{
			if (string.IsNullOrEmpty (profileType))
				throw new ArgumentException ("profileType");

			this.profileType = profileType;
			DistributionType = distributionType;
			Platform = platform;
		}

		public static bool operator == (AppleProfileType left, AppleProfileType right)
		{
			if ((object) left == null || (object) right == null)
				return (object) left == (object) right;
			return left.Equals (right);
		}

		public static bool operator != (AppleProfileType left, AppleProfileType right)
		{
			return !(left == right);
		}

		public bool Equals (AppleProfileType other)
		{
			// Compares only the name string, ignoring case; Platform and DistributionType take no
			// part. other must not be null.
			return String.Equals (profileType, other.profileType, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals (object obj)
		{
			var m = obj as AppleProfileType;
			return m != null && Equals (m);
		}

		public override int GetHashCode ()
		{
			return profileType.GetHashCode ();
		}

		public override string ToString ()
		{
			return profileType;
		}
	}

	public class ProfileDistributionType : IEquatable<ProfileDistributionType> {
		/// <summary>
		/// The constructor is private, so these three are the only instances. Their strings
		/// "limited", "store" and "unknown" are what ToString returns and what equality compares,
		/// ignoring case.
		/// </summary>
		static public ProfileDistributionType Development = new ProfileDistributionType ("limited");
		static public ProfileDistributionType Distribution = new ProfileDistributionType ("store");
		static public ProfileDistributionType Nan = new ProfileDistributionType ("unknown");

		readonly string distributionType;

		private ProfileDistributionType (string distributionType) {
			// An empty string also throws ArgumentNullException here, not ArgumentException.
			if (string.IsNullOrEmpty (distributionType))
				throw new ArgumentNullException ("distributionType");

			this.distributionType = distributionType;
		}

		public static bool operator == (ProfileDistributionType left, ProfileDistributionType right)
		{
			if ((object) left == null || (object) right == null)
				return (object) left == (object) right;
			return left.Equals (right);
		}

		public static bool operator != (ProfileDistributionType left, ProfileDistributionType right)
		{
			return !(left == right);
		}

		public bool Equals (ProfileDistributionType other)
		{
			return String.Equals (distributionType, other.distributionType, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals (object obj)
		{
			var m = obj as ProfileDistributionType;
			return m != null && Equals (m);
		}

		public override int GetHashCode ()
		{
			return distributionType.GetHashCode ();
		}

		public override string ToString ()
		{
			return distributionType;
		}
	}

	/// <summary>
	/// Holds a fixed profile type and bundle id plus four switches, all false by default. With no
	/// switch set, Apply returns the input sequence unchanged.
	/// </summary>
	public class ProvisioningProfileFilter {
		public bool ExcludeExpiredProfiles {
			get;
			set;
		}

		public bool ExcludeInvalidProfiles {
			get;
			set;
		}

		public bool ExcludeProfilesByType {
			get;
			set;
		}

		public bool ExcludeProfilesByBundleId {
			get;
			set;
		}

		readonly AppleProfileType profileType;
		readonly string bundleIdentifier;

		public ProvisioningProfileFilter (AppleProfileType type, string bundleId) {
			profileType = type;
			bundleIdentifier = bundleId;
		}

		public IEnumerable<AppleProvisioningProfile> Apply (IEnumerable<AppleProvisioningProfile> profiles)
		{
			if (profiles == null)
				throw new ArgumentNullException ("profiles");

			// The order is expiry, then status, then type, then bundle id. Each enabled step runs
			// over the previous step's result and builds a new List, so the caller's sequence is
			// never modified.
			if (ExcludeExpiredProfiles)
				profiles = FilterOutExpiredProfiles (profiles);
			if (ExcludeInvalidProfiles)
				profiles = FilterOutInvalidProfiles (profiles);
			if (ExcludeProfilesByType)
				profiles = FilterOutProfilesByType (profiles, profileType);
			if (ExcludeProfilesByBundleId)
				profiles = FilterOutProfilesByBundleId (profiles, bundleIdentifier);

			return profiles;
		}

		List<AppleProvisioningProfile> FilterOutExpiredProfiles (IEnumerable<AppleProvisioningProfile> profiles)
		{
			// Compares against local DateTime.Now; a profile expiring exactly now counts as
			// expired and is removed.
			return profiles.Where (p => p.ExpirationDate > DateTime.Now).ToList ();
		}

		List<AppleProvisioningProfile> FilterOutInvalidProfiles (IEnumerable<AppleProvisioningProfile> profiles)
		{
			// Keeps only profiles whose Status is Active; every other status is dropped.
			return profiles.Where (p => p.Status == AppleProvisioningProfile.ProfileStatus.Active).ToList ();
		}

		List<AppleProvisioningProfile> FilterOutProfilesByType (IEnumerable<AppleProvisioningProfile> profiles, AppleProfileType type)
		{
			// Keeps, rather than removes, the profiles whose Type equals the filter's type, using
			// AppleProfileType's case-insensitive name compare. A null filter type keeps only
			// profiles whose Type is null.
			return profiles.Where (p => p.Type == type).ToList ();
		}

		List<AppleProvisioningProfile> FilterOutProfilesByBundleId (IEnumerable<AppleProvisioningProfile> profiles, string bundleId)
		{
			List<AppleProvisioningProfile> matchingProfiles = new List<AppleProvisioningProfile> ();
			profiles.ToList ().ForEach (profile => {
				// Profiles with no App never match and are dropped.
				if (profile.App == null)
					return;
				// The app identifier is used as a regular expression, and "*" becomes ".+". For
				// example, identifier "*" with bundleId "com.a.b" matches and the profile is kept,
				// while an empty bundleId fails ".+" and drops it. Other identifiers are matched
				// literally against the whole bundleId, with a "*" matching any run of characters.
				string pattern = "^" + (profile.App.Identifier == "*" ? ".+" : Regex.Escape (profile.App.Identifier).Replace ("\\*", ".*")) + "$";
				var r = new Regex(pattern);
				var m = r.Match(bundleId);
				// A successful match has one capture and a failed one has none, so this tests
				// whether the match succeeded.
				if (m.Captures.Count != 0)
					matchingProfiles.Add (profile);
			});
			return matchingProfiles;
		}
	}

	/// <summary>
	/// Members take implicit values from 0 in declaration order, so inserting a member shifts the
	/// number of every later one.
	/// </summary>
	public enum AppleCertificateStatus {
		Expired,
		NotInKeychain,
		PrivateKeyIsMissing,
		Valid,
	}

	public enum AppleEntitlement {
		ApplePay,
		ApplicationGroups,
		AssociatedDomains,
		DataProtection,
		GameCenter,
		HealthKit,
		HomeKit,
		iCloud,
		InAppPurchase,
		InterAppAudio,
		KeychainAccess,
		NetworkExtensions,
		Maps,
		PassBook,
		Push,
		PersonalVPN,
		SiriKit,
		WirelessAccessoryConfiguration,
	}
}
