/*
 * Talks to the Apple developer web services by posting form-encoded requests and parsing
 * property-list replies, then fills the shared AppleDeveloperServicesContext and its AppleTeam
 * objects with teams, certificates, merchants and other records. The listing and creation methods
 * send their calls through ExecutePlistRequest, which builds a fresh HttpClient, encodes a
 * PDictionary as key=value pairs, reads back a plist and records csrf response headers on the
 * context. The listing methods read ctx.Teams, which LoadTeams fills, so LoadTeams runs first in
 * DownloadAllTheThingsAsync and DownloadMinimalThingsAsync. CreateCertificate generates an RSA key
 * pair with Bouncy Castle, sends a CSR, downloads the issued certificate, attaches the private key
 * and adds the PKCS#12 data to the keychain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.Pkcs;



namespace Xamarin.MacDev
{
	/// <summary>
	/// Interacts with apple developer center.
	/// </summary>
	public static partial class AppleDeveloperServices
	{
		/// <summary>
		/// Path of a text file under Library/Xamarin, built from the Personal special folder at
		/// type initialisation.
		/// </summary>
		private static readonly string iTCServiceKeyFileName = Path.Combine (
			Environment.GetFolderPath (Environment.SpecialFolder.Personal),
			"Library",
			"Xamarin",
			"itc_service_key.txt");

		private static readonly object staticLock = new object ();

		/// <summary>
		/// Works in two passes: first it fetches the merchant list of every team and folds the
		/// replies into one PDictionary, then it walks the combined "merchants" array and adds each
		/// merchant to the per-platform Merchants list of every team that has a list for that
		/// platform.
		/// </summary>
		public static async Task ListMerchantsAsync (AppleDeveloperServicesContext ctx)
		{
			PDictionary merchants = null;

			// Teams are queried one after another; each request is awaited before the next team
			// starts.
			foreach (var team in ctx.Teams) {
				Console.WriteLine ("merchants and team: {0} {1}", merchants, team);
				var teamMerchantResponse = await ExecutePlistRequest (ctx, AppleMerchant.ListMechantsUri,
									      new PDictionary {
					{ "teamId", team.TeamId }
				});
				Console.WriteLine ("teamMerchantResponse: {0}", teamMerchantResponse);

				// The first team's reply becomes the base dictionary; each later reply is combined
				// into it with Merge, passing true.
				if (merchants != null) {
					Console.WriteLine ("merchants and teamMerchantResponse.PropertyList: {0}  {1}", merchants, teamMerchantResponse.PropertyList);
					merchants = (PDictionary)merchants.Merge (teamMerchantResponse.PropertyList, true);
					Console.WriteLine ("new merchants: {0}", merchants);
				} else {
					Console.WriteLine ("new teamMerchantResponse.PropertyList: {0}", teamMerchantResponse.PropertyList);
					merchants = teamMerchantResponse.PropertyList;
				}
			}

			// Second pass over the combined "merchants" array; each element is cast to
			// PDictionary, so a non-dictionary element throws InvalidCastException.
			foreach (PDictionary merchantDict in merchants.Get<PArray> ("merchants")) {
				foreach (var team in ctx.Teams) {
					IList<AppleMerchant> list;

					// PRODUCT_PLATFORM is parsed case-insensitively, so "ios" or "IOS" both give
					// ApplePlatform.iOS; a string that names no ApplePlatform makes Enum.Parse
					// throw ArgumentException. Teams with no list for that platform are skipped.
					if (!team.Merchants.TryGetValue ((ApplePlatform)Enum.Parse (typeof (ApplePlatform), merchantDict.Get<PString> ("PRODUCT_PLATFORM"), true), out list))
						continue;
					// A merchant whose identifier is already in the list is not added again, so
					// calling this method twice does not duplicate entries.
					if (list.Any (m => m.Identifier == merchantDict.Get<PString> ("identifier")))
						continue;
					Console.WriteLine ("about to make a new AppleMerchant...");
					// Des and Identifier are both filled from the same "identifier" value.
					list.Add (new AppleMerchant { MerchantId = merchantDict.Get<PString> ("merchantId"),
								      Des = merchantDict.Get<PString> ("identifier"),
								      Identifier = merchantDict.Get<PString> ("identifier"),
								      Name = merchantDict.Get<PString> ("name") });
					Console.WriteLine ("merchant platform: {0}", merchantDict.Get<PString> ("PRODUCT_PLATFORM"));
					Console.WriteLine ("merchant Id: {0}", merchantDict.Get<PString> ("merchantId"));
					Console.WriteLine ("merchant dictionary: {0}", merchantDict.Get<PString> ("identifier"));
					Console.WriteLine ("merchant name: {0}", merchantDict.Get<PString> ("identifier"));
				}


			}
		}

		/// <summary>
		/// Posts the team id, then turns each dictionary value under "shoeboxes" into an
		/// AppleShoebox from its "shoebox", "schema" and "environment" strings.
		/// </summary>
		private static async Task<List<AppleShoebox>> ListShoeboxIdsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			PDictionary ckSymbolsResponse = null;
			var ckSymbols = new List<AppleShoebox> ();

			ckSymbolsResponse = (await ExecutePlistRequest (ctx, AppleShoebox.ListCKWebServiceSymbolsUri, new PDictionary {
						{ "teamId", team.TeamId }
					}).ConfigureAwait (false)).PropertyList;

			Console.WriteLine ("response value: {0}", ckSymbolsResponse.Get<PDictionary> ("shoeboxes").Values);

			// OfType drops any value that is not a PDictionary instead of throwing, so a mixed
			// dictionary yields only the well-formed entries.
			foreach (var val in ckSymbolsResponse.Get<PDictionary> ("shoeboxes").Values.OfType<PDictionary>()) {
				ckSymbols.Add (new AppleShoebox {
					Container = val.Get<PString> ("shoebox"),
					Schema = val.Get<PString> ("schema"),
					Environment = val.Get<PString> ("environment"),
				});
			}

			return ckSymbols;

		}


		/// <summary>
		/// Gathers the AppleShoebox entries of all teams in order; the combined list is written to
		/// the console and is not stored on ctx or on the teams.
		/// </summary>
		public static async Task ListShoeboxIdsAsync (AppleDeveloperServicesContext ctx)
		{
			var ckSymbols = new List<AppleShoebox> ();

			foreach (var team in ctx.Teams)
				ckSymbols.AddRange (await ListShoeboxIdsForTeam (ctx, team));

			Console.WriteLine ("ckSymbols: {0}", ckSymbols);
		}


		/// <summary>
		/// For each platform in Platforms it asks for every certificate type in
		/// AppleCertificate.TypeMap; ListCertsForTeam skips types whose TypeMap platform differs,
		/// so a Mac-only type contributes an empty list during the iOS pass.
		/// </summary>
		public static async Task ListCertificatesAsync (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			if (team == null)
				throw new ArgumentNullException ("team");

			foreach (var platform in Platforms) {
				Console.WriteLine ("our platform: {0}", platform);
				var certs = new List<AppleCertificate> ();

				foreach (var kvp in AppleCertificate.TypeMap) {
					certs.AddRange (await ListCertsForTeam (ctx, team, platform, kvp.Key));

					Console.WriteLine ("initial certs: {0}", certs);

				}
				Console.WriteLine ("all certs: {0}", certs);

				// The list for the platform is replaced, not appended to, so repeated calls do not
				// accumulate certificates.
				team.Certs [platform] = certs;
			}

		}

		/// <summary>
		/// Public entry point that runs CreateCertificate and discards the returned certificate and
		/// key pair.
		/// </summary>
		public static async Task CreateNewCertificate (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type)
		{
			Console.WriteLine ("AppleDeveloperServices, CreateNewCertificate, ctx, team, and type: {0}   {1}  {2}", ctx, team, type);
			await CreateCertificate (ctx, team, type);

			Console.WriteLine ("CreateNewCertificate, ctx, team, type: {0}   {1}   {2}", ctx, team, type);
		}

		/// <summary>
		/// Steps, in order: generate an RSA key, send a CSR, add the returned AppleCertificate to
		/// the team in ctx, download the signed certificate, attach the private key and store the
		/// PKCS#12 data in the keychain. The private key exists only in memory until that keychain
		/// add.
		/// </summary>
		private static async Task<Tuple<AppleCertificate, AsymmetricAlgorithm>> CreateCertificate (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type)
		{

			if (team == null)
				throw new ArgumentNullException (nameof (team));

			// The type must be a key of AppleCertificate.TypeMap; its details supply the service
			// type string and the platform list that receives the new certificate.
			if (!AppleCertificate.TypeMap.TryGetValue (type, out CertificateTypeDetails ourTypeDetails))
				throw new ArgumentOutOfRangeException ($"Invalid certificate type '{type}'");
			
			// A fresh 2048-bit RSA key pair from a new SecureRandom is made for every certificate
			// request.
			var kpg = (RsaKeyPairGenerator)GeneratorUtilities.GetKeyPairGenerator ("RSA");
			kpg.Init (new KeyGenerationParameters (new SecureRandom (), 2048));

			var authKeyPair = kpg.GenerateKeyPair ();

			// The PKCS#10 request uses SHA-256 with RSA, subject CN "Developer: ", and is signed
			// with the new private key; NetDataFromBC yields the bytes that are base64 encoded
			// into csrContent.
			var authCsr = NetDataFromBC (new Pkcs10CertificationRequest ($"SHA256WITHRSA", new X509Name ("CN=Developer: "), authKeyPair.Public, null, authKeyPair.Private));

			var requestData = new PDictionary {
				{ "type", ourTypeDetails.CertificateType },
				{ "csrContent", Convert.ToBase64String (authCsr) },
				{ "teamId", team.TeamId },
				{ "serialNumber", "1446148653869"}
			};

			Console.WriteLine ("our createCertificateUri: {0}", AppleCertificate.CreateCertificateUri.ToString ());
			Console.WriteLine ("our request data: {0}", requestData);
			var responseData = (await ExecutePlistRequest (ctx, AppleCertificate.CreateCertificateUri, requestData).ConfigureAwait (false)).PropertyList;

			Console.WriteLine ("our response data: {0}", responseData.ToString ());

			// ProcessCreateCertError always throws, so the code below runs only when resultCode is
			// 0.
			if (responseData.Get<PNumber> ("resultCode").Value != 0) {
				ProcessCreateCertError (new JObject {
					{ "resultCode", responseData.Get<PNumber> ("resultCode").Value.ToString () },
					{ "userString", responseData.Get<PString> ("userString")?.Value }
				});
			}

			// The returned "certRequest" dictionary is tagged with the type string under
			// "CertType", the same key ListCertsForTeam adds, before it is wrapped.
			var cert = responseData.Get<PDictionary> ("certRequest");
			cert.Add ("CertType", ourTypeDetails.CertificateType);
			var apiCert = new AppleCertificate (cert);

			// Single throws unless ctx.Teams holds exactly one team with this id, and Certs for
			// the type's platform must already be a list, as ListCertificatesAsync leaves it.
			ctx.Teams.Single (t => t.TeamId == team.TeamId).Certs [ourTypeDetails.Platform].Add (apiCert);

			// Fetches the issued certificate by the id the service just returned.
			var x509Certificate = await DownloadCertificate (ctx, team, type, apiCert.CertificateId).ConfigureAwait (false);
			Tuple<AppleCertificate, AsymmetricAlgorithm> certificatePair;

			// Copies the Bouncy Castle CRT key into .NET RSAParameters. Note the naming: Bouncy
			// Castle's Exponent is the private exponent and becomes D, PublicExponent becomes
			// Exponent, and QInv becomes InverseQ; ToByteArrayUnsigned drops the sign byte of each
			// big integer.
			var certificatePrivateKey = authKeyPair.Private;
			var certificatePrivateKeyParams = (RsaPrivateCrtKeyParameters)certificatePrivateKey;

			var privKey = new RSAParameters ();
			privKey.Modulus = certificatePrivateKeyParams.Modulus.ToByteArrayUnsigned ();
			privKey.Exponent = certificatePrivateKeyParams.PublicExponent.ToByteArrayUnsigned ();
			privKey.P = certificatePrivateKeyParams.P.ToByteArrayUnsigned ();
			privKey.Q = certificatePrivateKeyParams.Q.ToByteArrayUnsigned ();
			privKey.DP = certificatePrivateKeyParams.DP.ToByteArrayUnsigned ();
			privKey.DQ = certificatePrivateKeyParams.DQ.ToByteArrayUnsigned ();
			privKey.InverseQ = certificatePrivateKeyParams.QInv.ToByteArrayUnsigned ();
			privKey.D = certificatePrivateKeyParams.Exponent.ToByteArrayUnsigned ();


			RSA rsa = RSA.Create ();
			rsa.ImportParameters (privKey);

			certificatePair = new Tuple<AppleCertificate, AsymmetricAlgorithm> (apiCert, rsa);

			// Attaching the key is what makes the PKCS#12 export below carry the private key
			// together with the certificate.
			x509Certificate.PrivateKey = rsa;

			// Exported with a null password.
			var certificateData = x509Certificate.Export (X509ContentType.Pkcs12, (string)null);
			// The byte array is pinned so the garbage collector cannot move it while
			// NSData.FromBytes reads from the raw pointer; the handle is freed right after the
			// keychain add.
			System.Runtime.InteropServices.GCHandle pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc (certificateData, System.Runtime.InteropServices.GCHandleType.Pinned);
			IntPtr pointer = pinnedArray.AddrOfPinnedObject ();

			// The keychain record is labelled with the certificate's simple name and uses its
			// serial number as Account, which is the key the query below uses.
			SecKeyChain.Add (new SecRecord (SecKind.Certificate) {
				Label = x509Certificate.GetNameInfo (X509NameType.SimpleName, false),
				Account = x509Certificate.SerialNumber,
				ValueData = NSData.FromBytes (pointer, (uint)certificateData.Length),
				Accessible = SecAccessible.Always,

			});
			pinnedArray.Free ();
			// Looks the record up again by the same serial number that was stored as Account.
			var certificate = SecKeyChain.QueryAsConcreteType (new SecRecord (SecKind.Certificate) {
				Account = x509Certificate.SerialNumber
			}, out SecStatusCode sscc);

			Console.WriteLine ("CreateCertificate - ctx, team, type: {0}   {1}   {2}", ctx, team, type);
			Console.WriteLine ("returning this certificate pair: {0}", certificatePair);
			// Returns the API certificate together with the RSA key that matches it.
			return certificatePair;
		}


		/// <summary>
		/// Always throws. resultCode "7460" gets a fixed message about the per-type certificate
		/// limit; any other code uses the service's userString, which is null when the reply had
		/// none.
		/// </summary>
		private static void ProcessCreateCertError (JObject responseJson)
		{
			if (responseJson.TryGetValue ("resultCode", out JToken code) && code.ToString () == "7460")
				throw new Exception ("You reached the limit for certificates of this type. Revoke an old certificate to make " +
						     "room for a new one.");
			responseJson.TryGetValue ("userString", out JToken description);
			throw new Exception (description?.ToString ());
		}



		/// <summary>
		/// Posts the certificate id and team id and builds an X509Certificate2 from the raw bytes
		/// under "certContent".
		/// </summary>
		private static async Task<X509Certificate2> DownloadCertificate (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type, string certificateId)
		{

			Console.WriteLine ("our type in DownloadCert: {0}", type);
			// The TypeMap indexer throws KeyNotFoundException for a type that is not in the map.
			Console.WriteLine ("our ourTypeDetails in DownloadCert: {0}", AppleCertificate.TypeMap [type]);
			var requestData = new PDictionary {
				{ "certificateId", certificateId },
				{ "teamId", team.TeamId },
				{ "serialNumber", "1446148653869"}
			};
			var teamD = (await ExecutePlistRequest (ctx, AppleCertificate.DownloadCertificateUri, requestData).ConfigureAwait (false)).PropertyList;
			Console.WriteLine ("what is in downloadCert? {0}", teamD);

			X509Certificate2 cert;
			using (var certData = new MemoryStream (teamD.Get<PData> ("certContent").Value))
				cert = new X509Certificate2 (certData.ToArray ());


			Console.WriteLine ("what is returned from downloadCert and async? {0}", cert);

			return cert;
		}


		/// <summary>
		/// Single-type overload that wraps the type in a one-element array for the main overload.
		/// </summary>
		private static async Task<List<AppleCertificate>> ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, AppleCertificate.CertificateType certificateType)
		{
			Console.WriteLine ("our cert type: {0}", certificateType.ToString ());
			var platformCerts = await ListCertsForTeam (ctx, team, platform, new [] { certificateType }).ConfigureAwait (false);
			Console.WriteLine ("all certs, platforms: {0}", platformCerts);

			return platformCerts;
		}

		/// <summary>
		/// Lists certificates of the given types for one team and platform, one service call per
		/// type, attaching csrf headers taken from ctx.
		/// </summary>
		private static async Task<List<AppleCertificate>> ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, IEnumerable<AppleCertificate.CertificateType> certificateTypes)
		{
			if (team == null)
				throw new ArgumentNullException (nameof (team));
			if (certificateTypes == null)
				throw new ArgumentNullException (nameof (certificateTypes));

			var certs = new List<AppleCertificate> ();

			foreach (var certificateType in certificateTypes) {
				// Types missing from TypeMap, and types that belong to another platform, are
				// skipped without a request.
				if (!AppleCertificate.TypeMap.TryGetValue (certificateType, out CertificateTypeDetails ourTypeDetails))
					continue;
				if (platform != ourTypeDetails.Platform)
					continue;
				// When no csrf headers are stored yet, a provisioning-profile listing is made
				// first; its reply passes through ExecutePlistRequestCore, which calls
				// UpdateCsrfTokens and records the csrf headers read again on the next line.
				if (!ctx.CsrfTokens.TryGetValue (typeof (AppleCertificate), out IDictionary<string, string> csrfHeaders) || csrfHeaders.Count == 0) {
					await ListProvisioningProfilesForTeam (ctx, team, platform, xcode: ourTypeDetails.Xcode).ConfigureAwait (false);
				}

				ctx.CsrfTokens.TryGetValue (typeof (AppleCertificate), out csrfHeaders);

				var responseData = (await ExecutePlistRequest (ctx, AppleCertificate.ListCertificatesUri, new PDictionary {
					{ "types", ourTypeDetails.CertificateType },
					{ "teamId", team.TeamId }
				}, csrfHeaders).ConfigureAwait (false)).PropertyList;

				// A nonzero resultCode becomes an AppleApiException, with a fixed message when the
				// reply has no userString.
				if (responseData.Get<PNumber> ("resultCode").Value != 0)
					throw new AppleApiException (responseData.Get<PNumber> ("resultCode").Value, responseData.Get<PString> ("userString")?.Value ?? "Failure listing certificates");

				var apiCerts = responseData.Get<PArray> ("certRequests");

				// Select is lazy, but AddRange enumerates it at once, so the per-certificate
				// header copying below happens during this call.
				certs.AddRange (apiCerts.Cast<PDictionary> ().Select (cert => {
					Console.WriteLine ("csrfheaders, team, ctx: {0}   {1}   {2}", csrfHeaders, team, ctx);
					// When the shared headers hold a "myacinfo" value, it is copied into the
					// team's own AppleCertificate header set, only if that set exists and lacks
					// the key.
					if (csrfHeaders.TryGetValue ("myacinfo", out string csrfToken)) {
						ctx.Teams.Single (t => t.TeamId == team.TeamId).CsrfTokens.TryGetValue (typeof (AppleCertificate), out IDictionary<string, string> csrfHeaderss);


						if (csrfHeaderss != null && !csrfHeaderss.ContainsKey ("myacinfo"))
							csrfHeaderss ["myacinfo"] = csrfToken;
					}
					cert.Add ("CertType", ourTypeDetails.CertificateType);
					return new AppleCertificate (cert);
				}));
			}

			return certs;

		}

		/// <summary>
		/// Copies the "csrf" and "csrf_ts" response headers into a dictionary, joining repeated
		/// values with commas, e.g. values "a" and "b" give "a,b". The result is filed under the
		/// AppleCertificate key only when no entry, or an empty one, exists for that key, so the
		/// first dictionary reply with tokens decides the stored tokens; a reply with neither
		/// header stores an empty dictionary, which a later reply may replace.
		/// </summary>
		private static void UpdateCsrfTokens (AppleDeveloperServicesContext ctx, Type appleEntity, HttpResponseMessage response)
		{

			Dictionary<string, string> entityDict = new Dictionary<string, string> ();

			if (response.Headers.TryGetValues ("csrf", out IEnumerable<string> csrftokens)) {
				entityDict ["csrf"] = String.Join (",", csrftokens);
			}
			if (response.Headers.TryGetValues ("csrf_ts", out IEnumerable<string> csrftstokens)) {
				entityDict ["csrf_ts"] = String.Join (",", csrftstokens);
			}

			if (!ctx.CsrfTokens.TryGetValue (typeof (AppleCertificate), out IDictionary<string, string> entityToken) || entityToken.Count == 0) {
				ctx.CsrfTokens [typeof (AppleCertificate)] = entityDict;
			}
		}


		/// <summary>
		/// Platforms that ListCertificatesAsync and DownloadSigningIdentities iterate, iOS first.
		/// </summary>
		private static readonly IEnumerable<ApplePlatform> Platforms = new [] { ApplePlatform.iOS, ApplePlatform.Mac };

		/// <summary>
		/// The xcode flag chooses both the field name and its value: false sends
		/// profileType=second_party for iOS or mac_second_party for Mac, true sends
		/// xcodeProfile=limited for iOS or mac_limited for Mac. Each returned dictionary becomes an
		/// AppleProvisioningProfile tagged with the platform.
		/// </summary>
		private static async Task<List<AppleProvisioningProfile>> ListProvisioningProfilesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, bool xcode = false)
		{
			if (team == null)
				throw new ArgumentNullException (nameof (team));

			var responseData = (await ExecutePlistRequest (ctx, AppleProvisioningProfile.ListProvisioningProfilesUri, new PDictionary {
				{ "teamId", team.TeamId },
				{ xcode ? "xcodeProfile" : "profileType", platform == ApplePlatform.iOS ? xcode ? "limited" : "second_party" : xcode ? "mac_limited" : "mac_second_party" }
			}).ConfigureAwait (false)).PropertyList;

			if (responseData.Get<PNumber> ("resultCode").Value != 0)
				throw new AppleApiException (responseData.Get<PNumber> ("resultCode").Value, responseData.Get<PString> ("userString")?.Value ?? "Failure listing provisioning profiles");

			var apiProfiles = responseData.Get<PArray> ("provisioningProfiles");
			var profiles = new List<AppleProvisioningProfile> (apiProfiles.Cast<PDictionary> ().Select (profile => new AppleProvisioningProfile (profile, platform)));
			Console.WriteLine ("profiles: {0} , and api results: {1}", profiles, apiProfiles);


			return profiles;
		}

		/// <summary>
		/// Posts the profile and team ids and checks resultCode; only the result code of the reply
		/// is read, and the same profile object passed in is returned.
		/// </summary>
		private static async Task<AppleProvisioningProfile> DownloadProvisioningProfile (AppleDeveloperServicesContext ctx, AppleProvisioningProfile profile)
		{
			if (profile == null)
				throw new ArgumentNullException (nameof (profile));

			var requestData = new PDictionary {
				{ "provisioningProfileId", profile.ProvisioningProfileId },
				{ "teamId", profile.TeamId }
			};
			var responseData = (await ExecutePlistRequest (ctx, AppleProvisioningProfile.DownloadProvisioningProfileUri, requestData).ConfigureAwait (false)).PropertyList;

			if (responseData.Get<PNumber> ("resultCode").Value != 0)
				throw new AppleApiException (responseData.Get<PNumber> ("resultCode").Value, responseData.Get<PString> ("userString")?.Value ?? "Failure downloading provisioning profile");

			return profile;
		}

		/// <summary>
		/// Reads the local profile file ~/Library/MobileDevice/Provisioning
		/// Profiles/&lt;AppID.Id&gt;.mobileprovision as a PDictionary, then picks the listed team
		/// profile whose UDID equals that file's "UUID". Guid.Parse throws FormatException on a
		/// malformed UUID, and when no profile matches FirstOrDefault gives null, which makes
		/// DownloadProvisioningProfile throw ArgumentNullException.
		/// </summary>
		private static async Task<AppleProvisioningProfile> DownloadTeamProvisioningProfile (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			var directory = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			var fileName = Path.Combine (directory, "Library", "MobileDevice", "Provisioning Profiles", app.AppID.Id + ".mobileprovision");
			PDictionary provision = (PDictionary)PObject.FromFile (fileName);

			var profiles = await ListProvisioningProfilesForTeam (ctx, app.Team, app.AppID.Platform).ConfigureAwait (false);
			var pushProfiles = await ListProvisioningProfilesForTeam (ctx, app.Team, app.AppID.Platform, true).ConfigureAwait (false);

			return await DownloadProvisioningProfile (ctx, profiles.FirstOrDefault (prof => prof.UDID == Guid.Parse (provision.Get<PString> ("UUID")))).ConfigureAwait (false);
		}


		/// <summary>
		/// Loads teams, then fetches certificates and iOS profiles of both kinds for the first team
		/// only; First throws InvalidOperationException when LoadTeams added no team.
		/// </summary>
		public static async Task DownloadMinimalThingsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoadTeams (ctx).ConfigureAwait (false);
			await ListCertificatesAsync (ctx, ctx.Teams.First ()).ConfigureAwait (false); // for certs
			await ListProvisioningProfilesForTeam (ctx, ctx.Teams.First (),
							       ApplePlatform.iOS).ConfigureAwait (false); // for profiles
			await ListProvisioningProfilesForTeam (ctx, ctx.Teams.First (),
							       ApplePlatform.iOS, true).ConfigureAwait (false); // for push profiles
		}


		/// <summary>
		/// Like DownloadMinimalThingsAsync but skips the xcode profile listing and adds merchants
		/// and shoebox entries for every team, while certificates and profiles still cover only the
		/// first team.
		/// </summary>
		public static async Task DownloadAllTheThingsAsync (AppleDeveloperServicesContext ctx)
		{

			await LoadTeams (ctx).ConfigureAwait (false);
			await ListCertificatesAsync (ctx, ctx.Teams.First ()).ConfigureAwait (false);
			await ListProvisioningProfilesForTeam (ctx, ctx.Teams.First (), ApplePlatform.iOS).ConfigureAwait (false);
			await ListMerchantsAsync (ctx).ConfigureAwait (false);
			await ListShoeboxIdsAsync (ctx).ConfigureAwait (false);
		}

		/// <summary>
		/// Posts team id, name and identifier, and builds an AppleAppGroup from the reply's
		/// "applicationGroup" dictionary. Result codes 35 and 8520 both mean the identifier is
		/// taken and raise AppleApiException with that message.
		/// </summary>
		private static async Task<AppleAppGroup> AddApplicationGroupForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			var requestData = new PDictionary {
				{ "teamId",  team.TeamId },
				{ "name", name  },
				{ "identifier", identifier }
			};


			var responseData = await ExecutePlistRequest (ctx, AppleAppGroup.CreateApplicationGroupUri, requestData).ConfigureAwait (false);

			if (responseData.ErrorCode != 0) {
				if (responseData.ErrorCode == 35 || responseData.ErrorCode == 8520)
					throw new AppleApiException (responseData.ErrorCode, "Identifier '" + identifier + "' has already been used. Please choose another.");
				throw new AppleApiException (responseData.ErrorCode, responseData.PropertyList?.Get<PString> ("userString")?.Value ?? "Failure creating application group");
			}


			var apigr = responseData.PropertyList.Get<PDictionary> ("applicationGroup");
			var group = new AppleAppGroup (apigr);
			return group;
		}


		/// <summary>
		/// Public wrapper that discards the created group.
		/// </summary>
		public static async Task AddApplicationGroupAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			await AddApplicationGroupForTeam (ctx, team, platform, name, identifier).ConfigureAwait (false);
		}

		/// <summary>
		/// Sends the app's display id with the chosen group ids joined by commas, e.g. groups "G1"
		/// and "G2" give "G1,G2"; a null group list becomes an empty list and so sends an empty
		/// string. The reply is only logged.
		/// </summary>
		private static async Task AssignApplicationGroupsToAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			if (app == null)
				throw new ArgumentNullException (nameof (app));


			if (app.AppID == null)
				throw new ArgumentNullException (nameof (app.AppID));

			if (app.Team == null)
				throw new ArgumentNullException (nameof (app.AppID.Team));

			if (groups == null)
				groups = Enumerable.Empty<AppleAppGroup> ();

			var requestData = new PDictionary {
				{ "teamId", app.Team.TeamId },
				{ "displayId", app.AppID.Id },
				{ "applicationGroups", string.Join (",", groups.Select (t => t.AppGroupId.ToString ()).ToArray ()) }
			};

			Console.WriteLine ("our assign application groups requestdata: {0}", requestData);

			var response = await ExecutePlistRequest (ctx, AppleApp.AssignApplicationGroupsUri, requestData).ConfigureAwait (false);
			Console.WriteLine ("our assign all franken-credentials together: {0}", response);
		}

		public static async Task AssignApplicationGroupsToAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			await AssignApplicationGroupsToAppId (ctx, app, groups).ConfigureAwait (false);
		}

		/// <summary>
		/// Registers a device under the given name and device number, sending a fixed deviceClasses
		/// dictionary with the request; a nonzero result code goes to ProcessResponseError.
		/// </summary>
		private static async Task<AppleDevice> AddDeviceForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string serialNumber)
		{
			var deviceClasses = new PDictionary {
				{ "iPhone5", "(iPhone 5/5C/5S)" },
				{ "iPhone6", "(iPhone 6, 6 Plus, 6S, 6S Plus)" },
				{ "iPhone7", "(iPhone 7, 7 Plus, iPhone 8, 8 Plus, X)" },
				{ "iPhoneXS", "(iPhone Xs, Xs Max, Xr)" },
				{ "mac", "(Mac)" },
				{ "iPod5", "(iPod Touch 5th Gen)" },
				{ "iPod7", "(iPod Touch 7th Gen)" },
				{ "ipad", "(iPad 2/3/4, Air, Air 2, Mini, Mini 2/3, Pro (9.7-inch), 2017 1st Gen)" },
				{ "ipadPro", "(iPad Pro)" },
			};

			var requestData = new PDictionary {
				{ "teamId", team.TeamId },
				{ "name", name },
				{ "deviceNumber", serialNumber }
			};

			requestData.Add ("deviceClasses", deviceClasses);

			var responseData = await ExecutePlistRequest (ctx, AppleDevice.AddDeviceUri, requestData).ConfigureAwait (false);

			if (responseData.ErrorCode != 0)
				ProcessResponseError (responseData.PropertyList, responseData.ErrorCode);

			// The returned AppleDevice is built from an empty dictionary plus the caller's name
			// and serial number, not from the service reply.
			var apidev = new PDictionary ();
			var device = new AppleDevice (apidev, name, serialNumber);
			return device;
		}

		/// <summary>
		/// With an app, the app's Team is used instead of the team argument and the new device is
		/// added to app.AppID.Team.Devices; without one, the created device is discarded.
		/// </summary>
		public static async Task AddDeviceAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string serialNumber, AppleApp app = null)
		{
			if (app != null) {
				var response = await AddDeviceForTeam (ctx, app.Team, platform, name, serialNumber).ConfigureAwait (false);
				app.AppID.Team.Devices.Add (response);
			} else
				await AddDeviceForTeam (ctx, team, platform, name, serialNumber).ConfigureAwait (false);
		}

		private static async Task<AppleMerchant> AddMerchantForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			var kpg = (RsaKeyPairGenerator)GeneratorUtilities.GetKeyPairGenerator ("RSA");
			kpg.Init (new KeyGenerationParameters (new SecureRandom (), 2048));
			var authKeyPair = kpg.GenerateKeyPair ();
			Pkcs10CertificationRequest authCertSigningRequest = new Pkcs10CertificationRequest ("SHA256WITHRSA", new X509Name ("CN=Developer: "), authKeyPair.Public, null, authKeyPair.Private);

			var requestData = new PDictionary {
				{ "teamId", team.TeamId },
				{ "name", name },
				{ "csr", Convert.ToBase64String (authCertSigningRequest.GetDerEncoded ()) },
				{ "identifier", identifier }
			};

			var responseData = await ExecutePlistRequest (ctx, AppleMerchant.AddMerchantUri, requestData).ConfigureAwait (false);
			var merchApp = new PDictionary ();

			var merchant = new AppleMerchant (merchApp, name, identifier);
			return merchant;
		}

		public static async Task AddMerchantAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			await AddMerchantForTeam (ctx, team, platform, name, identifier).ConfigureAwait (false);
		}

		/// <summary>
		/// Validates the app, its AppID and Team, then posts the merchant ids joined by commas,
		/// e.g. "M1,M2". A null merchant list throws here, unlike the group method above, which
		/// treats null as empty.
		/// </summary>
		private static async Task AddMerchantsForAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			if (app == null)
				throw new ArgumentNullException (nameof (app));

			if (app.AppID == null)
				throw new ArgumentNullException (nameof (app.AppID));

			if (app.Team == null)
				throw new ArgumentNullException (nameof (app.AppID.Team));

			if (merchants == null)
				throw new ArgumentNullException (nameof (merchants));

			var requestData = new PDictionary {
				{ "teamId", app.Team.TeamId },
				{ "displayId", app.AppID.Id },
				{ "merchantIds", string.Join (",", merchants.Select (t => t.MerchantId.ToString ()).ToArray ()) }
			};

			var uri = new Uri (string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addOMCsForAppId", AppleClientId));
			var responseData = await ExecutePlistRequest (ctx, uri, requestData).ConfigureAwait (false);
		}

		public static async Task AddMerchantsForAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			await AddMerchantsForAppId (ctx, app, merchants).ConfigureAwait (false);
		}

		/// <summary>
		/// Posts the fields produced by app.ToPlist() as the form body.
		/// </summary>
		private static async Task<AppleApp> AddAppId (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			if (app == null)
				throw new ArgumentNullException ("app");

			var requestData = app.ToPlist ();

			var responseData = await ExecutePlistRequest (ctx, AppleApp.AddAppIdUri, requestData).ConfigureAwait (false);

			return null;

		}

		public static async Task AddAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			var appResult = await AddAppId (ctx, app).ConfigureAwait (false);
			var response = new PDictionary ();
			var newapp = new AppleApp (response, app.Team);
		}

		/// <summary>
		/// Sends one feature change for the app; for four specific feature names an explanatory
		/// text is placed under "notifications" with the feature name as key, and any other feature
		/// sends that dictionary empty. A nonzero result code goes to ProcessResponseError;
		/// otherwise the same app object is returned.
		/// </summary>
		private static async Task<AppleApp> UpdateAppId (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			if (app == null)
				throw new ArgumentNullException ("app");

			PDictionary largeEntryDictionary = new PDictionary ();



			var requestData = new PDictionary {
				{ "displayId", app.AppID.Id },
				{ "teamId", app.Team.TeamId },
				{ "featureType", feature },
				{"featureValue", value},
				{"notifications", largeEntryDictionary}

			};

			if (feature == "DATA_PROTECTION_INCLUDE_CLASS_KEY") {
				largeEntryDictionary.Add ("DATA_PROTECTION_INCLUDE_CLASS_KEY", "DATA_PROTECTION_PERMISSION_LEVEL_UNAVAILABLE");
			} else if (feature == "INAPP_PURCHASE") {
				largeEntryDictionary.Add ("INAPP_PURCHASE", "subscription, multi-component consumable features or time-sensitive consumable features that you delivery to users on multiple devices via server to server communication");
			} else if (feature == "SYSTEM_EXTENSION_INSTALL") {
				largeEntryDictionary.Add ("SYSTEM_EXTENSION_INSTALL", "any change in the use of this feature may affect your continued participation in the loyalty program followed by your region-specific applicable End Use Agreement");
			} else if (feature == "WEB_AUTHN_ASSOCIATED_DOMAINS") {
				largeEntryDictionary.Add ("WEB_AUTHN_ASSOCIATED_DOMAINS", "Deprecated: please use the \"Associated Domains\" service.This service should be enabled in order to use the \"WebAuthN\" Feature List.");
			}
			Console.WriteLine ("what is largeEntryDictionary if set? {0}", largeEntryDictionary);
			var responseData = await ExecutePlistRequest (ctx, AppleApp.UpdateAppIdUri, requestData).ConfigureAwait (false);

			if (responseData.ErrorCode != 0)
				ProcessResponseError (responseData.PropertyList, responseData.ErrorCode);

			Console.WriteLine ("what is responseData from UpdateApp? {0}", responseData.ErrorCode);
			return app;


		}

		public static async Task UpdateAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			Console.WriteLine ("what is our app and feature?  {0}  {1}", app, feature);
			await UpdateAppId (ctx, app, feature, value).ConfigureAwait (false);
		}

		/// <summary>
		/// Pairs a parsed reply with its resultCode. ErrorCode is 0 when the reply has no
		/// resultCode, and PropertyList is null when the reply was not a dictionary.
		/// </summary>
		private class PlistResponse
		{
			public readonly PDictionary PropertyList;
			public readonly int ErrorCode;

			public PlistResponse (PDictionary plist, int code)
			{
				PropertyList = plist;
				ErrorCode = code;
			}
		}

		/// <summary>
		/// Sends through the shared Client; only GET and POST are accepted. DefaultRequestHeaders
		/// are cleared and refilled on every call, so headers from one call do not carry into the
		/// next.
		/// </summary>
		private static async Task<HttpResponseMessage> Request (HttpMethod method, string url, IDictionary<string, string> headers, string requestId = null, HttpContent content = null)
		{
			if (method != HttpMethod.Get && method != HttpMethod.Post) {
				throw new Exception ("Unsupported http method");
			}

			Client.DefaultRequestHeaders.Clear ();
			if (headers != null)
				headers.ToList ().ForEach (header => Client.DefaultRequestHeaders.Add (header.Key, header.Value));

			// TryAddWithoutValidation is used so the User-Agent value is not rejected by header
			// parsing.
			Client.DefaultRequestHeaders.TryAddWithoutValidation ("User-Agent", "Xamarin Studio");

			var request = new HttpRequestMessage (method, url);

			if (content != null) {
				request.Content = content;

			}

			return await Client.SendAsync (request).ConfigureAwait (false);
		}

		/// <summary>
		/// Each call makes its own NSUrlSessionHandler and HttpClient. Every entry of the post
		/// dictionary becomes key=value with the value escaped by Uri.EscapeDataString and the
		/// pairs joined by "&amp;", e.g. teamId "AB C" gives "teamId=AB%20C"; keys are not escaped.
		/// The cast to PDictionary throws when post is another PObject kind.
		/// </summary>
		private static async Task<PlistResponse> ExecutePlistRequestCore (AppleDeveloperServicesContext ctx,
										  string uri, PObject post, IDictionary<string, string> headers)
		{
			var httphandler = new Foundation.NSUrlSessionHandler ();
			var httpclient = new HttpClient (httphandler);
			var httpHeaders = httpclient.DefaultRequestHeaders;
			Console.WriteLine ("our plist request headers? {0}", headers);

			// headers must not be null; ExecutePlistRequest replaces null with an empty dictionary
			// before calling here.
			foreach (var header in headers)
				httpHeaders.Add (header.Key, header.Value);
			
			var requestC2 = string.Join ("&",
				from kvp in (PDictionary)post
				let key = kvp.Key
				let value = Uri.EscapeDataString (kvp.Value.ToString ())
				select $"{key}={value}");

			Console.WriteLine ("what is the post string from PDict and how it compares to ctx: {0}  {1}", post.ToString (), ctx);

			HttpResponseMessage response;
			using (var content = new StringContent (requestC2, Encoding.UTF8, "application/x-www-form-urlencoded")) {
				response = await httpclient.PostAsync (uri, content).ConfigureAwait (false);
			}

			PObject q;
			using (var dataStream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
				q = PObject.FromStream (dataStream);
			response.Dispose ();
			httpclient.Dispose ();

			// Only dictionary replies update the stored csrf tokens and supply a resultCode, which
			// defaults to 0 when absent.
			var p = q as PDictionary;
			if (p != null) {
				UpdateCsrfTokens (ctx, null, response);
				return new PlistResponse (p, p.Get<PNumber> ("resultCode")?.Value ?? 0);
			}
			return new PlistResponse (q as PDictionary, 0);
		}


		/// <summary>
		/// Normalises headers to a non-null dictionary and passes the Uri as a string to
		/// ExecutePlistRequestCore.
		/// </summary>
		private static async Task<PlistResponse> ExecutePlistRequest (AppleDeveloperServicesContext ctx, Uri uri, PDictionary post, IDictionary<string, string> headers = null)
		{
			var ourHeaders = (headers ?? new Dictionary<string, string> ());
			return await ExecutePlistRequestCore (ctx, uri.ToString (), post, ourHeaders).ConfigureAwait (false);
		}


		/// <summary>
		/// Single HttpClient over NSUrlSessionHandler, so its requests go through the macOS URL
		/// loading system; Request uses it.
		/// </summary>
		private static HttpClient Client { get; } = new HttpClient (new NSUrlSessionHandler ());


		/// <summary>
		/// Download locations of two Apple certificate authority certificates.
		/// </summary>
		static readonly string[] RootCAs = new [] {
			"https://developer.apple.com/certificationauthority/DeveloperIDCA.cer",
			"https://developer.apple.com/certificationauthority/AppleWWDRCA.cer",
		};

		/// <summary>
		/// Builds a certificate-kind SecRecord and writes it to the console; the method has no
		/// await, so its task is already complete when returned.
		/// </summary>
		public static async Task LoadCertificateSigningRequest (AppleDeveloperServicesContext ctx)
		{
			var secRecordForCerts = new SecRecord (SecKind.Certificate);

			Console.WriteLine ("our cert signing requests: {0}", secRecordForCerts);

		}


		/// <summary>
		/// Posts an empty form, then turns each dictionary in the reply's "teams" array into an
		/// AppleTeam appended to ctx.Teams unless a team with that id is already there; existing
		/// entries are kept. A non-dictionary reply
		/// yields a null PropertyList and only a console line.
		/// </summary>
		public static async Task LoadTeams (AppleDeveloperServicesContext ctx)
		{
			var response = (await ExecutePlistRequest (ctx, AppleTeam.ListTeamswUri, new PDictionary ()).ConfigureAwait (false)).PropertyList;

			var teams = new List<AppleTeam> ();
			Console.WriteLine ("response at the start: {0}", response);
			if (response != null) {
				// The cast throws InvalidCastException when "teams" holds something other than an
				// array.
				var teamResults = (PArray)response ["teams"];

				Console.WriteLine ("teams, and team results: {0}      {1}", response ["teams"], teamResults);
				foreach (PDictionary team in teamResults.Cast<PDictionary> ()) {
					Console.WriteLine ("ctx teams: {0} ", team);
					if (ctx.Teams.Any (t => t.TeamId == team.Get<PString> ("teamId")))
						continue;
					ctx.Teams.Add (new AppleTeam {
						TeamId = team.Get<PString> ("teamId"),
						Status = team.Get<PString> ("status"),
						Name = team.Get<PString> ("name"),
						StatusColor = team.Get<PString> ("statusColor"),
						StatusLongDescription = team.Get<PString> ("statusLongDescription"),
						StatusTitle = team.Get<PString> ("statusTitle"),
						StatusShortDescription = team.Get<PString> ("statusShortDescription")


					});
					System.Console.WriteLine ("our teams thus far: {0}", ctx.Teams);
				}
			} else {
				Console.WriteLine ("response? {0}", response);
			}
		}
		/// <summary>
		/// ourTeams starts empty, so the check below always switches to ctx.Teams. For every team
		/// and platform it fills whatever is still missing: certificates, devices, app ids, then
		/// profiles when profile services report Ready.
		/// </summary>
		public static async Task DownloadSigningIdentities (AppleDeveloperServicesContext ctx)
		{
			var ourTeams = new List<AppleTeam> ();

			Console.WriteLine ("our teams? {0}", ourTeams.Count);
			if (ourTeams.Count == 0)
				ourTeams = ctx.Teams;
			if (ourTeams == null)
				throw new ArgumentNullException ("teams");
			foreach (var ourTeam in ourTeams) {
				foreach (var platform in Platforms) {
					// ListCertificatesAsync fills Certs for both iOS and Mac, so after the iOS
					// pass sets them this branch is skipped on the Mac pass.
					if (ourTeam.Certs [platform] == null) {
						LoadCertificateSigningRequest (ctx).ConfigureAwait (false);
						await ListCertificatesAsync (ctx, ourTeam).ConfigureAwait (false);
					}

					if (ourTeam.Devices [platform] == null)
						await ListDevicesAsync (ctx, ourTeam).ConfigureAwait (false);

					if (ourTeam.AppIDs [platform] == null) {
						// Picks the label passed as identifiersStr; for example, with Certs[iOS]
						// already set and ProfileServicesStatus[iOS] equal to Ready, ident is
						// "profiles", and with Certs[iOS] still null it is "certs".
						string ident = ourTeam.Certs [platform] == null ? "certs" : ourTeam.Certs [platform] == null ? "IDs" : ctx.ProfileServicesStatus [platform] == PlatformServiceStatus.Ready ? "profiles" : "stub";
						UpdateRequirements (ctx, AppleAppIdentifier.ListAppIdsUri.ToString (), downloadingStr: "App Ids", identifiersStr: ident);
						await ListApplicationsAsync (ctx, ourTeam).ConfigureAwait (false);
					}

					// Profiles are listed on every pass where the platform status is Ready,
					// whether or not they were loaded before.
					if (ctx.ProfileServicesStatus [platform] == PlatformServiceStatus.Ready)
						await ListProvisioningProfilesAsync (ctx, ourTeam).ConfigureAwait (false);
				}
			}
		}
	}
}
