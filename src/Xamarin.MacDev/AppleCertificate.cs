/*
 * Models a developer portal certificate as a database row and as a JSON object from portal
 * responses, and ties it to what the local keychain holds. GetAppleCertsInKeychain builds a static
 * list of Apple-issued keychain certificates, shared by all instances. The list is rebuilt only
 * when the keychain file's write time moves past the last time seen. CommonName,
 * GetCertificateStatus and TryGetCertificateByCommonName all read that list and match its entries
 * to portal records by serial number. The nested CertificateType maps portal type identifiers and
 * signing identity names to a platform and a distribution flag. CreateCertSigningRequest makes a
 * new RSA key pair and returns a PEM request together with the private key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using BouncyCastle = Org.BouncyCastle;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZCERTIFICATE")]
	public sealed class AppleCertificate : IEquatable<AppleCertificate> {
		/// <summary>
		/// Equality, hashing and ToString use only the identifier string, compared
		/// case-insensitively in Equals, so Platform and IsDistribution play no part in matching
		/// two types.
		/// </summary>
		public class CertificateType : IEquatable<CertificateType> {
			public static CertificateType iOSDevelopment {
				get;
			} = new CertificateType ("5QPB9NHCEI", ApplePlatform.iOS, false);

			public static CertificateType iOSDistribution {
				get;
			} = new CertificateType ("R58UK2EWSO", ApplePlatform.iOS, true);

			public static CertificateType InHouse {
				get;
			} = new CertificateType ("9RQEK7MSXA", ApplePlatform.iOS, true);

			public static CertificateType Certificate {
				get;
			} = new CertificateType ("LA30L5BJEU", ApplePlatform.iOS, false);

			public static CertificateType DevelopmentPush {
				get;
			} = new CertificateType ("BKLRAVXMGM", ApplePlatform.iOS, false);

			public static CertificateType ProductionPush = new CertificateType ("UPV3DW712I", ApplePlatform.iOS, false);

			public static CertificateType Passbook {
				get;
			} = new CertificateType ("Y3B2F3TYSI", ApplePlatform.iOS, false);

			public static CertificateType WebsitePush {
				get;
			} = new CertificateType ("3T2ZP62QW8", ApplePlatform.iOS, false);

			public static CertificateType VoipPush {
				get;
			} = new CertificateType ("E5D663CMZW", ApplePlatform.iOS, false);

			public static CertificateType ApplePay {
				get;
			} = new CertificateType ("4APLUP237T", ApplePlatform.iOS, false);

			public static CertificateType MacDevelopment {
				get;
			} = new CertificateType ("749Y1QAGU7", ApplePlatform.Mac, false);

			public static CertificateType MacAppDistribution {
				get;
			} = new CertificateType ("HXZEUKP0FP", ApplePlatform.Mac, true);

			public static CertificateType MacInstallerDistribution {
				get;
			} = new CertificateType ("2PQI8IDXNH", ApplePlatform.Mac, true);

			public static CertificateType MacDeveloperIDInstaller {
				get;
			} = new CertificateType ("OYVN2GW35E", ApplePlatform.Mac, true);

			public static CertificateType MacDeveloperIDApplication {
				get;
			} = new CertificateType ("W0EURJRMC5", ApplePlatform.Mac, true);

			public static CertificateType MacProductionPush {
				get;
			} = new CertificateType ("CDZ7EMXIZ1", ApplePlatform.Mac, false);

			public static CertificateType MacDevelopmentPush {
				get;
			} = new CertificateType ("HQ4KP3I34R", ApplePlatform.Mac, false);

			/// <summary>
			/// Must stay after the type properties above, because static initializers run in text
			/// order and moving it earlier would fill the dictionary with nulls. Only these seven
			/// types can be found by TryParse, so push, Passbook, Apple Pay and certificate types
			/// other than these are absent.
			/// </summary>
			public static readonly Dictionary<string, CertificateType> SigningIdentityNames = new Dictionary<string, CertificateType> {
				{ "iOS Development", iOSDevelopment },
				{ "iOS Distribution", iOSDistribution },
				{ "Mac Development", MacDevelopment },
				{ "Mac App Distribution", MacAppDistribution },
				{ "Mac Installer Distribution", MacInstallerDistribution },
				{ "Developer ID Application", MacDeveloperIDApplication },
				{ "Developer ID Installer", MacDeveloperIDInstaller },
			};
		
			private readonly string certificateType;

			/// <summary>
			/// Looks first for an exact display name key, then for a type in the dictionary whose
			/// identifier equals the text exactly. For example, "Mac Development" succeeds at the
			/// first step, while the identifier of DevelopmentPush fails both steps because that
			/// type is not in the dictionary. A null certDescription reaches ContainsKey, which
			/// throws.
			/// </summary>
			public static bool TryParse (string certDescription, out CertificateType certType)
			{
				if (SigningIdentityNames.ContainsKey (certDescription)) 
				{
					certType = SigningIdentityNames [certDescription];
					return true;
				}
				else
				{
					// This identifier match is ordinal and case-sensitive, unlike Equals, so a
					// differently cased identifier is not found here.
					certType = SigningIdentityNames.Values.FirstOrDefault (v => v.certificateType == certDescription);
					if (certType != null)
						return true;

					return false;
				}
			}

			public ApplePlatform Platform { get; private set; }
			public bool IsDistribution { get; private set; }

			/// <summary>
			/// Rejects a null or empty identifier and a null platform with ArgumentException, and
			/// isDistribution defaults to false.
			/// </summary>
			public CertificateType (string certificateType, ApplePlatform platform, bool isDistribution = false)
			{
				if (string.IsNullOrEmpty (certificateType))
					throw new ArgumentException ("certificateType");

				this.certificateType = certificateType;
				Platform = platform ?? throw new ArgumentException ("platform");
				IsDistribution = isDistribution;
			}

			public static bool operator == (CertificateType left, CertificateType right)
			{
				// Casting to object compares references, so this null test does not call the
				// operator again. Two nulls are equal, and one null is equal to nothing.
				if ((object)left == null || (object)right == null)
					return (object)left == (object)right;

				return left.Equals (right);
			}

			public static bool operator != (CertificateType left, CertificateType right)
			{
				return !(left == right);
			}

			public bool Equals (CertificateType other)
			{
				return string.Equals (certificateType, other.certificateType, StringComparison.OrdinalIgnoreCase);
			}

			public override bool Equals (object obj)
			{
				var type = obj as CertificateType;
				return type != null && Equals (type);
			}

			public override int GetHashCode ()
			{
				return StringComparer.OrdinalIgnoreCase.GetHashCode (certificateType);
			}

			public override string ToString ()
			{
				return certificateType;
			}
		}

		/// <summary>
		/// Returned by reference from GetAppleCertsInKeychain, so every caller sees the same list
		/// until a rebuild swaps in a new one.
		/// </summary>
		static List<AppleCodeSigningIdentity> AppleCertsInKeychainCache = new List<AppleCodeSigningIdentity> ();

		/// <summary>
		/// Each call generates a fresh 2048-bit RSA key pair and builds a PKCS#10 request for
		/// subject CN, C and EmailAddress, signed with SHA-1 with RSA. It returns the PEM text
		/// along with the private key converted to a .NET RSA object. This method keeps no other
		/// copy of the key, so the caller must hold on to it.
		/// </summary>
		public static CertificateSigningRequest CreateCertSigningRequest (string name, string countryCode, string email)
		{
			if (string.IsNullOrEmpty (name))
				throw new ArgumentNullException ("name");

			if (string.IsNullOrEmpty (countryCode))
				throw new ArgumentNullException ("countryCode");

			if (string.IsNullOrEmpty (email))
				throw new ArgumentNullException ("email");

			var name1 = new BouncyCastle.Asn1.X509.X509Name ($"CN={name}, C={countryCode}, EmailAddress={email}");
			var kpgen = new BouncyCastle.Crypto.Generators.RsaKeyPairGenerator ();
			kpgen.Init (new BouncyCastle.Crypto.KeyGenerationParameters (new BouncyCastle.Security.SecureRandom (), 2048));
			var kp = kpgen.GenerateKeyPair ();
			var asf = new BouncyCastle.Crypto.Operators.Asn1SignatureFactory ("SHA1WITHRSA", kp.Private, new BouncyCastle.Security.SecureRandom ());
			var key = (BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)kp.Private;
			var rsa = System.Security.Cryptography.RSA.Create (BouncyCastle.Security.DotNetUtilities.ToRSAParameters (key));

			var pkcs10CertificationRequest = new BouncyCastle.Pkcs.Pkcs10CertificationRequest (asf, name1, kp.Public, null, kp.Private);
			var sb = new StringBuilder ();
			var pemWriter = new BouncyCastle.OpenSsl.PemWriter (new System.IO.StringWriter (sb));
			pemWriter.WriteObject (pkcs10CertificationRequest);
			pemWriter.Writer.Flush ();

			return new CertificateSigningRequest {
				PrivateKey = rsa,
				Request = sb.ToString ()
			};
		}

		/// <summary>
		/// Keychain write time seen at the last rebuild. It starts at DateTime.MinValue, so the
		/// first check always reports the cache as stale.
		/// </summary>
		static DateTime LastTimeModified { get; set; }

		/// <summary>
		/// Reading this property has a side effect: when the file is newer, it records the new time
		/// and returns false, so a second read returns true even if no rebuild happened. Its caller
		/// must therefore rebuild whenever it sees false. Times are compared as local time.
		/// </summary>
		static bool KeychainCacheIsUpToDate {
			get
			{
				string file = Keychain.Default.GetKeychainPath ();
				DateTime lastWrite = File.GetLastWriteTime (file);
				if (lastWrite > LastTimeModified)
				{
					LastTimeModified = lastWrite;
					return false;
				}
				return true;
			}
		}

		public static List<AppleCodeSigningIdentity> GetAppleCertsInKeychain ()
		{
			if (KeychainCacheIsUpToDate)
				return AppleCertsInKeychainCache;

			var all = new Security.SecRecord (Security.SecKind.Certificate);
			Security.SecStatusCode ret;
			var records = Security.SecKeyChain.QueryAsRecord (all, int.MaxValue, out ret);
			var appleCertsInKeychain = new List<AppleCodeSigningIdentity> ();
			foreach (var i in records)
			{
				var cert1 = new X509Certificate2 (i.ValueData.ToArray ());
				// Keeps only certificates whose issuer text contains "Apple Inc". The
				// HasPrivateKey value taken here is replaced for any certificate that also appears
				// as a signing identity.
				if (!cert1.Issuer.Contains ("Apple Inc"))
				{
					continue;
				}
				appleCertsInKeychain.Add (new AppleCodeSigningIdentity (cert1, cert1.HasPrivateKey));
			}
			var certificates = Keychain.Default.GetAllSigningIdentities ();
			var certificates2 = certificates.Where (i => i.Certificate.IssuerName.Name.Contains ("Apple Inc")).ToList ();
			// Swaps each entry for the default keychain's signing identity with the same serial
			// number, if one exists. Serials here are compared as exact strings, unlike the
			// substring matches used elsewhere in this class.
			for (int i = 0; i < appleCertsInKeychain.Count; i++)
			{
				var by = certificates2.FirstOrDefault (c => c.Certificate.SerialNumber == appleCertsInKeychain[i].Certificate.SerialNumber);
				if (by != null)
					appleCertsInKeychain[i] = by;
			}
			// Assigns a new list instead of editing the old one, so lists handed out earlier stay
			// as they were.
			AppleCertsInKeychainCache = appleCertsInKeychain;
			return appleCertsInKeychain;
		}

		/// <summary>
		/// First finds the keychain certificate with exactly this common name, then fetches the
		/// team's portal certificates and picks the first whose serial contains the keychain serial
		/// as a substring. The portal fetch happens only after a keychain hit, and false comes back
		/// with a null certificate when either step finds nothing.
		/// </summary>
		public static bool TryGetCertificateByCommonName (string commonName, AppleTeam team, out AppleCertificate certificate)
		{
			certificate = null;
			var appleCertsInKeychain = GetAppleCertsInKeychain ();
			var certInKeychain = appleCertsInKeychain.FirstOrDefault (cert => cert.CommonName == commonName);
			if (certInKeychain == null)
				return false;

			var certs = DeveloperPortal.GetCertificates (team);
			certificate = certs.FirstOrDefault (cert => cert.SerialNumber.Contains (certInKeychain.Certificate.SerialNumber));
			return certificate != null;
		}


		string commonName;
		[Ignore]
		public AppleTeam Team {
			// Looked up on every read rather than cached, and a ZTeam of zero or less gives null.
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[Ignore]
		public string DisplayName {
			get {
				// For example, Name "iOS Development" with no MachineName gives "iOS Development
				// ()".
				return $"{Name} ({MachineName ?? string.Empty})";
			}
		}

		[Ignore]
		public string CommonName {
			// Caches the name in commonName once found, and while it is null or empty the keychain
			// is searched again on each read. The match checks whether the keychain serial
			// contains this SerialNumber, and GetCertificateStatus also fills the same field.
			get {
				if (string.IsNullOrEmpty (commonName))
				{
					var appleCertsInKeychain = GetAppleCertsInKeychain ();
					var certInKeychain = appleCertsInKeychain.FirstOrDefault (cert => cert.Certificate.SerialNumber.Contains (SerialNumber));
					commonName = certInKeychain?.CommonName;
				}
				return commonName;
			}
		}

		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column ("Z_OPT")]
		public int Options { get; internal set; }

		[Column ("ZTEAM"), Indexed ("ZCERTIFICATE_ZTEAM_INDEX", 0)]
		public int ZTeam { get; set; }

		/// <summary>
		/// JsonProperty names map fields of portal responses, and Column names map the ZCERTIFICATE
		/// table, which these attributes must match exactly.
		/// </summary>
		[Column ("ZCREATIONDATE"), JsonProperty ("dateCreated")]
		public DateTime CreationDate { get; internal set; }

		[Column ("ZEXPIRATIONDATE"), JsonProperty ("expirationDate")]
		public DateTime ExpirationDate { get; internal set; }

		[Column ("ZCERTIFICATEID"), Indexed ("ZCERTIFICATE_ZCERTIFICATEID_INDEX", 0), JsonProperty ("certificateId")]
		public string Id { get; internal set; }

		[Column ("ZCERTIFICATEPLATFORM"), JsonProperty ("csrPlatform")]
		public string Platform { get; internal set; }

		[Column ("ZCERTIFICATENAME"), JsonProperty ("name")]
		public string Name { get; internal set; }

		[Column ("ZSERIALNUMBER"), Indexed ("ZCERTIFICATE_ZSERIALNUMBER_INDEX", 0), JsonProperty ("serialNum")]
		public string SerialNumber { get; internal set; }

		/// <summary>
		/// Has no JsonProperty, so JSON reading leaves it unset and it moves only through the
		/// database.
		/// </summary>
		[Column ("ZCERTCONTENT")]
		public byte [] Content { get; internal set; }

		[Column ("ZCANDOWNLOAD"), JsonProperty ("canDownload")]
		public bool CanDownload { get; internal set; }

		[Column ("ZOWNERTYPE"), JsonProperty ("ownerType")]
		public string OwnerType { get; internal set; }

		[Column ("ZOWNERNAME"), JsonProperty ("ownerName")]
		public string OwnerName { get; internal set; }

		[Column ("ZOWNERID"), JsonProperty ("ownerId")]
		public string OwnerId { get; internal set; }

		[Column ("ZTYPEDISPLAYID"), JsonProperty ("certificateTypeDisplayId")]
		public string TypeDisplayId { get; internal set; }

		[Column ("ZMACHINENAME"), JsonProperty ("machineName")]
		public string MachineName { get; internal set; }

		/// <summary>
		/// Sets EntityType for the "Certificate" entity, and the private team-and-id constructor
		/// chains here to get the same value.
		/// </summary>
		public AppleCertificate ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Certificate");
		}

		AppleCertificate (AppleTeam team, string id) :
			this ()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		/// <summary>
		/// Identity is the database key alone, so two unsaved certificates (PrimaryKey 0) compare
		/// equal whatever their fields hold.
		/// </summary>
		public bool Equals (AppleCertificate other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleCertificate);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		/// <summary>
		/// Checks run in a fixed order and stop at the first failure: expiry against local
		/// DateTime.Now, then presence in the keychain by serial containment, then the private key.
		/// An expired certificate reports Expired even if it is missing from the keychain. Passing
		/// keychainItems lets a caller check many certificates against one snapshot.
		/// </summary>
		public AppleCertificateStatus GetCertificateStatus (IList<AppleCodeSigningIdentity> keychainItems = null)
		{
			keychainItems = keychainItems ?? GetAppleCertsInKeychain ();

			if (DateTime.Now >= ExpirationDate)
				return AppleCertificateStatus.Expired;

			var certInKeychain = keychainItems.FirstOrDefault (cert => cert.Certificate.SerialNumber.Contains (SerialNumber));
			if (certInKeychain == null)
				return AppleCertificateStatus.NotInKeychain;

			// Refreshes the cached common name as a side effect, even when the private key check
			// then fails.
			commonName = certInKeychain.CommonName;
			if (!certInKeychain.HasPrivateKey)
				return AppleCertificateStatus.PrivateKeyIsMissing;

			return AppleCertificateStatus.Valid;
		}

		/// <summary>
		/// Returns null when TypeDisplayId is neither a key nor a listed identifier in
		/// SigningIdentityNames, such as for push certificate types.
		/// </summary>
		public CertificateType GetCertType ()
		{
			CertificateType certType;
			if (CertificateType.TryParse (TypeDisplayId, out certType))
			{
				return certType;
			}

			return null;
		}
	}
}
