/*
 * Maps a developer portal certificate both to a row of the ZCERTIFICATE table and to the portal's
 * JSON fields, so one object serves for storage and for parsing. Two certificates are equal when
 * they share a primary key, and the owning team is looked up from a stored key.
 * CreateCertSigningRequest builds a fresh 2048-bit RSA key pair and a PEM-encoded PKCS#10 request
 * for it, and returns the request with the private key as a .NET RSA object. The nested
 * CertificateType names the known certificate kinds by ID string, platform and distribution flag,
 * and TryParse maps a signing identity name or an ID string back to a kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZCERTIFICATE")]
	public sealed class AppleCertificate : IEquatable<AppleCertificate> {
		/// <summary>
		/// Every instance starts with EntityType from the lookup for the "Certificate" entity name,
		/// and the private constructor chains here so it gets the same value.
		/// </summary>
		public AppleCertificate ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Certificate");
		}

		/// <summary>
		/// Stores only the team's primary key; Team resolves it back to an object on each read.
		/// </summary>
		AppleCertificate (AppleTeam team, string id) : this ()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		/// <summary>
		/// Each argument must be non-empty, and an empty string also raises ArgumentNullException
		/// naming that argument.
		/// </summary>
		public static CertificateSigningRequest CreateCertSigningRequest (string name, string countryCode, string email)
		{
			if (string.IsNullOrEmpty (name))
				throw new ArgumentNullException ("name");
			if (string.IsNullOrEmpty (countryCode))
				throw new ArgumentNullException ("countryCode");
			if (string.IsNullOrEmpty (email))
				throw new ArgumentNullException ("email");

			// Arguments are inserted unescaped, so each must be free of commas and equals signs
			// for the subject to hold just these three attributes.
			var subjectName = new X509Name (string.Format ("CN={0}, C={1}, EmailAddress={2}", name, countryCode, email));

			var generator = new RsaKeyPairGenerator ();
			// A new key pair is generated on every call, so no two requests share a key.
			generator.Init (new KeyGenerationParameters (new SecureRandom (), 2048));
			var pair = generator.GenerateKeyPair ();

			// The request is signed with SHA-1 and RSA under the new private key.
			var signatureFactory = new Asn1SignatureFactory ("SHA1WITHRSA", pair.Private, new SecureRandom ());
			var rsaSpec = (RsaPrivateCrtKeyParameters)pair.Private;
			// The cast holds because RsaKeyPairGenerator yields CRT private parameters; the
			// returned key is the only copy of the private half, since the request carries only
			// the public key.
			RSA rsaKeyPair = DotNetUtilities.ToRSA (rsaSpec);

			// Passing null adds no extra attributes to the request.
			var pkHolder = new Pkcs10CertificationRequest (signatureFactory, subjectName, pair.Public, null, pair.Private);

			var pemString = new StringBuilder ();
			var writer = new PemWriter (new StringWriter (pemString));
			writer.WriteObject (pkHolder);
			// Flushing moves the PEM text into pemString before it is read; without it the
			// returned request could be cut short.
			writer.Writer.Flush ();

			return new CertificateSigningRequest {
				PrivateKey = rsaKeyPair,
				Request = pemString.ToString ()
			};
		}

		[Ignore]
		public AppleTeam Team {
			// A ZTeam of zero or less means no team and returns null without a lookup.
			get {
				return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null;
			}
		}

		/// <summary>
		/// The database assigns this key on insert, so it is 0 until then, and Equals treats all
		/// unsaved certificates as equal.
		/// </summary>
		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column ("Z_OPT")]
		public int Options { get; internal set; }

		[Column ("ZTEAM"), Indexed ("ZCERTIFICATE_ZTEAM_INDEX", 0)]
		public int ZTeam { get; set; }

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

		[Column ("ZSTATUS"), JsonProperty ("statusString")]
		public string Status { get; internal set; }

		/// <summary>
		/// Has no JsonProperty, so JSON deserialization leaves it unset.
		/// </summary>
		[Column ("ZCERTCONTENT")]
		public byte[] Content { get; internal set; }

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
		/// Compares only primary keys, so two objects for the same row are equal even when their
		/// other fields differ.
		/// </summary>
		public bool Equals (AppleCertificate other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleCertificate);
		}

		/// <summary>
		/// Uses the same key as Equals; a certificate whose key changes after it is put into a hash
		/// set or dictionary will no longer be found there.
		/// </summary>
		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		/// <summary>
		/// A kind is identified by its ID string, compared without regard to case; platform and
		/// distribution flag take no part in equality.
		/// </summary>
		public class CertificateType : IEquatable<CertificateType> {
			public static CertificateType iOSDevelopment { get; } = new CertificateType ("5QPB9NHCEI", ApplePlatform.iOS);
			public static CertificateType iOSDistribution { get; } = new CertificateType ("R58UK2EWSO", ApplePlatform.iOS, isDistribution: true);
			public static CertificateType InHouse { get; } = new CertificateType ("9RQEK7MSXA", ApplePlatform.iOS, isDistribution: true);

			public static CertificateType Certificate { get; } = new CertificateType ("LA30L5BJEU", ApplePlatform.iOS);
			public static CertificateType DevelopmentPush { get; } = new CertificateType ("BKLRAVXMGM", ApplePlatform.iOS);
			public static CertificateType ProductionPush = new CertificateType ("UPV3DW712I", ApplePlatform.iOS);
			public static CertificateType Passbook { get; } = new CertificateType ("Y3B2F3TYSI", ApplePlatform.iOS);
			public static CertificateType WebsitePush { get; } = new CertificateType ("3T2ZP62QW8", ApplePlatform.iOS);
			public static CertificateType VoipPush { get; } = new CertificateType ("E5D663CMZW", ApplePlatform.iOS);
			public static CertificateType ApplePay { get; } = new CertificateType ("4APLUP237T", ApplePlatform.iOS);

			public static CertificateType MacDevelopment { get; } = new CertificateType ("749Y1QAGU7", ApplePlatform.Mac);
			public static CertificateType MacAppDistribution { get; } = new CertificateType ("HXZEUKP0FP", ApplePlatform.Mac, isDistribution: true);
			public static CertificateType MacInstallerDistribution { get; } = new CertificateType ("2PQI8IDXNH", ApplePlatform.Mac, isDistribution: true);
			public static CertificateType MacDeveloperIDInstaller { get; } = new CertificateType ("OYVN2GW35E", ApplePlatform.Mac, isDistribution: true);
			public static CertificateType MacDeveloperIDApplication { get; } = new CertificateType ("W0EURJRMC5", ApplePlatform.Mac, isDistribution: true);
			public static CertificateType MacProductionPush { get; } = new CertificateType ("CDZ7EMXIZ1", ApplePlatform.Mac);
			public static CertificateType MacDevelopmentPush { get; } = new CertificateType ("HQ4KP3I34R", ApplePlatform.Mac);

			/// <summary>
			/// Only these seven kinds have identity names, so TryParse can return no other kind,
			/// and push, pay, pass and in-house kinds never match.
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

			/// <summary>
			/// The portal's ID string for this kind, used for equality, hashing and ToString.
			/// </summary>
			readonly string certificateType;

			/// <summary>
			/// First tries an exact, case-sensitive lookup by identity name, then compares the
			/// input with the ID strings of the same seven kinds; "Mac Development" matches in the
			/// first step, and MacDevelopment.ToString() matches in the second. On failure certType
			/// is null, and a null input throws from ContainsKey.
			/// </summary>
			public static bool TryParse (string certDescription, out CertificateType certType)
			{
				if (SigningIdentityNames.ContainsKey (certDescription)) {
					certType = SigningIdentityNames [certDescription];
					return true;
				}
				certType = SigningIdentityNames.Values.FirstOrDefault (v => v.certificateType == certDescription);
				if (certType != null)
					return true;

				return false;
			}

			/// <summary>
			/// The ID must be non-empty and the platform non-null, or ArgumentException is thrown.
			/// </summary>
			public CertificateType (string certificateType, ApplePlatform platform, bool isDistribution = false)
			{
				if (string.IsNullOrEmpty (certificateType)) {
					throw new ArgumentException ("certificateType");
				}

				if (platform == null) {
					throw new ArgumentException ("platform");
				}

				this.certificateType = certificateType;
				Platform = platform;
				IsDistribution = isDistribution;
			}

			public ApplePlatform Platform { get; private set; }
			public bool IsDistribution { get; private set; }

			/// <summary>
			/// The casts to object stop this operator from calling itself, so null equals only null
			/// and is never passed to Equals.
			/// </summary>
			public static bool operator == (CertificateType left, CertificateType right)
			{
				if ((object) left == null || (object) right == null)
					return ReferenceEquals (left, right);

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
				var other = obj as CertificateType;
				return !ReferenceEquals (other, null) && Equals (other);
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
	}
}
