/*
 * Wraps the developer portal's web endpoints as static async calls that share an
 * AppleDeveloperServicesContext, which carries the signed-in developer and the CSRF tokens stored
 * per result type. Certificate calls use form-encoded HTTP requests with JSON replies, while
 * provisioning-profile calls send property-list requests through RequestPlist.
 * GenerateCertificateAsync depends on ListCertsForTeam, because listing certificates is what
 * stores the certificate CSRF tokens that the submit request must send as headers. The profile
 * calls loop on the response error code, waiting and resending while the portal answers 8500.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Foundation;
using Newtonsoft.Json.Linq;

using Xamarin.MacDev;
using Newtonsoft.Json;

namespace Xamarin.MacDev
{
	/// <summary>
	/// Apple developer services (Certificates, Provisioning Profiles and Devices) for OS X apps and Xamarin.iOS apps built on OS X or Windows (using a remote OS X host).
	/// </summary>
	/// <reference>https://developer.apple.com/account/ios/certificate/</reference>
	/// <reference>https://developer.apple.com/library/prerelease/ios/documentation/IDEs/Conceptual/AppDistributionGuide/OverviewofKeysandCertificates/OverviewofKeysandCertificates.html#//apple_ref/doc/uid/TP40012582-CH6-DontLinkElementID_12</reference>
	/// <reference>https://developer.apple.com/library/prerelease/ios/documentation/IDEs/Conceptual/AppDistributionGuide/AddingCertificates/AddingCertificates.html</reference>
	public static class AppleDeveloperServices
	{
		/// <summary>
		/// AppleDeveloperServices login.
		/// </summary>
		/// <returns>The login.</returns>
		static async Task Login (AppleDeveloperServicesContext ctx) 
		{
			// Login must complete first, since the follow-up info request runs on the session that
			// LoginAsync sets up in the context.
			await LoginAsync (ctx).ConfigureAwait (false);
			// Only the DownloadMinimalThings set of account data is fetched here, not the full
			// account contents.
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.DownloadMinimalThings).ConfigureAwait (false);
		}

		/// <summary>
		/// Generates a CSR (Certificate Signing Request) and sends it to the Apple developer portal.
		/// Receives back an <see cref="AppleCertificate"/> describing the submitted request.
		/// </summary>
		/// <returns>A Tuple whose first item is the <see cref="AppleCertificate"/> and whose second item
		/// is the private key of the generated signing request.</returns>
		public static async Task<Tuple<AppleCertificate, AsymmetricAlgorithm>> GenerateCertificateAsync (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type)
		{
			// Both arguments are read while building the URL and fields, so they are checked
			// before any work starts.
			if (team == null) {
				throw new ArgumentNullException ("team");
			}

			if (type == null) {
				throw new ArgumentNullException ("type");
			}
				
			// Find the right URL and request object for the action we want to take
			string url = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, type.Platform, "certificate/submitCertificateRequest");

			// Create the CSR
			var csr = AppleCertificate.CreateCertSigningRequest(String.Format ("{0} {1}", ctx.Developer.FirstName, ctx.Developer.LastName), "US", ctx.Developer.Email);

			// machineId is a new GUID on every call, so each submission reports a different id,
			// while machineName comes from the local host's name.
			var fields = new Dictionary<string, string> () {
				{ "teamId", team.Id },
				{ "type", type.ToString () },
				{ "csrContent", csr.Request },
				{ "machineName", NSHost.Current.LocalizedName },
				{ "machineId", Guid.NewGuid ().ToString () }
			};

			// If we don't have any CSRF tokens go and get them
			if (!ctx.CsrfTokens.ContainsKey (typeof (AppleCertificate)) || ctx.CsrfTokens [typeof(AppleCertificate)] == null) {
				// Listing certificates has the side effect of saving CSRF tokens under
				// typeof(AppleCertificate) in ctx (see the end of ListCertsForTeam), which is how
				// the lookup on the next line gets its value on a first call.
				await AppleDeveloperServices.ListCertsForTeam (ctx, team, type.Platform, type).ConfigureAwait (false);
			}

			// The indexer expects the key to be present by now, either from an earlier listing or
			// from the call just above.
			var headers = ctx.CsrfTokens [typeof (AppleCertificate)];

			// Perform the POST
			var values = new FormUrlEncodedContent (fields);
			var postBody = await values.ReadAsStringAsync ().ConfigureAwait (false);

			// The CSRF tokens go out as request headers, and the form fields form the POST body.
			var response = await AppleDeveloperServices.Request (HttpMethod.Post, url, values, headers).ConfigureAwait (false);
			Stream stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false);

			AppleCertificate ret;

			// The whole reply is read into a string and parsed as a JSON object, so a reply that
			// is not JSON throws from JObject.Parse.
			using (var sr = new StreamReader (stream)) {

				string jsonContent = sr.ReadToEnd ();

				// Check to see if the response gave us a blank certRequest. 
				// If so, there was an error along the way and we need to report it
				var content = JObject.Parse (jsonContent);

				JToken certRequest;
				// A reply without a certRequest member is treated as an error reply and handed to
				// ProcessCreateCertError for reporting.
				if (!content.TryGetValue ("certRequest", out certRequest)) {
					ProcessCreateCertError (content);
				}

				// The certRequest member is re-serialised to text and then deserialised into
				// AppleCertificate.
				ret = JsonConvert.DeserializeObject<AppleCertificate>(certRequest.ToString());
			}

			// The private key is returned to the caller because it exists only in memory. A
			// certificate issued for this request pairs with this key, so the caller must keep it
			// to sign with that certificate.
			return new Tuple<AppleCertificate, AsymmetricAlgorithm>(ret, (AsymmetricAlgorithm)csr.PrivateKey);
		}


		/// <summary>
		/// Downloads the provided <see cref="AppleCertificate"/> and parses it into a <see cref="X509Certificate2"/>.
		/// </summary>
		/// <returns>The certificate.</returns>
		/// <param name="team">Team.</param>
		/// <param name="certificateId">Certificate.</param>
		/// <param name="type">Type.</param>
		public static async Task<X509Certificate2> DownloadCertificate (AppleTeam team, AppleCertificate.CertificateType type, string certificateId)
		{
			// certificateId is checked with IsNullOrEmpty, so an empty string is rejected with the
			// same ArgumentNullException as null.
			if (team == null) {
				throw new ArgumentNullException ("team");
			}

			if (type == null) {
				throw new ArgumentNullException ("type");
			}

			if (string.IsNullOrEmpty (certificateId)) {
				throw new ArgumentNullException ("certificateId");
			}

			// Find the right URL and request object for the action we want to take
			string url = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, type.Platform, "certificate/downloadCertificateContent");

			var fields = new Dictionary<string, string> () {
				{ "teamId", team.Id },
				{ "certificateId", certificateId },
				{ "type", type.ToString () }
			};
					
			// Build the query string
			var values = new FormUrlEncodedContent (fields);
			// The encoded form body is reused as the query string for the GET below.
			var postBody = await values.ReadAsStringAsync ().ConfigureAwait (false);

			// For example, the fields teamId=T1, certificateId=C1 and type X give the URL plus
			// "?teamId=T1&certificateId=C1&type=X", with each value URL-encoded.
			url = String.Format ("{0}?{1}", url, postBody);

			var response = await AppleDeveloperServices.Request (HttpMethod.Get, url).ConfigureAwait (false);

			// A non-success HTTP status fails here before the body is read as certificate bytes.
			if (!response.IsSuccessStatusCode) {
				throw new Exception (string.Format ("Failed to download certificate with ID: {0}", certificateId));
			}

			Stream stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false);

			using (stream)
			using (var sr = new MemoryStream ()) {
				// The response is copied into memory because the X509Certificate2 constructor used
				// below takes a byte array.
				stream.CopyTo (sr);
				var cer = sr.ToArray ();

				X509Certificate2 x509;

				// A body that is not a certificate, such as an HTML error page, raises
				// CryptographicException. It is rethrown as a plain Exception that keeps only the
				// original message.
				try {
					x509 = new X509Certificate2 (cer);
				} catch (CryptographicException e) {
					throw new Exception (String.Format ("Failed to convert Apple Developer portal response to valid certificate. Reason: {0}", e.Message));
				}
					
				return x509;
			}

		}

		/// <summary>
		/// Lists the certs available to use for each <see cref="AppleTeam"/> as requested by the <see cref="AppleCertificate.CertificateType"/>.
		/// </summary>
		/// <returns>The certs for team.</returns>
		/// <param name="team">Team.</param>
		/// <param name="platform">Platform.</param>
		/// <param name="certificateType">Certificate type.</param>
		static async Task<List<AppleCertificate>> ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, AppleCertificate.CertificateType certificateType)
		{
			// The single type is wrapped in a one-element array and sent through the overload that
			// takes many types.
			return await ListCertsForTeam (ctx, team, platform, new AppleCertificate.CertificateType[] { certificateType }).ConfigureAwait (false);
		}

		/// <summary>
		/// Lists the certs available to use for each <see cref="AppleTeam"/> as requested by the <see cref="AppleCertificate.CertificateType"/>.
		/// </summary>
		/// <returns>The certs for team.</returns>
		/// <param name="team">Team.</param>
		/// <param name="platform">Platform.</param>
		/// <param name="certificateTypes">Certificate types.</param>
		static async Task<List<AppleCertificate>> ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, IEnumerable<AppleCertificate.CertificateType> certificateTypes)
		{
			if (team == null) {
				throw new ArgumentNullException ("team");
			}

			if (platform == null) {
				throw new ArgumentNullException ("platform");
			}

			if (certificateTypes == null) {
				throw new ArgumentNullException ("certificateTypes");
			}

			// Unlike the profile calls, this uses the account URI format and a form-encoded POST
			// rather than a property list.
			var url = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, platform, "certificate/listCertRequests");

			var fields = new Dictionary<string, string>();
				
			fields.Add ("teamId", team.Id);
			
			// Request them all!
			fields.Add ("types", string.Join (",", certificateTypes));

			// Only page 1 is requested, with a page size of 500 and sorted by status code
			// ascending, so at most 500 certificate requests come back.
			fields.Add ("sort", "certRequestStatusCode=asc");
			fields.Add ("pageNumber", "1");
			fields.Add ("pageSize", "500");

			var values = new FormUrlEncodedContent (fields);

			var response = await AppleDeveloperServices.Request (HttpMethod.Post, url, values).ConfigureAwait (false);

			if (!response.IsSuccessStatusCode) {
				throw new Exception (string.Format ("Failed to list certificates for team: {0}", team.Name));
			}

			List<AppleCertificate> certificates = new List<AppleCertificate> ();

			Stream stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false);
			using (var sr = new StreamReader (stream)) {
				var jsonContent = sr.ReadToEnd ();
				
				var content = JObject.Parse (jsonContent);
				JToken certRequests;
				// The reply must contain a certRequests array; without it the call fails and the
				// CSRF tokens are not updated.
				if (!content.TryGetValue ("certRequests", out certRequests)) {
					throw new Exception (string.Format ("Failed to list certificates for team: {0}. Returned JSON has no required information.", team.Name));
				}

				certificates = JsonConvert.DeserializeObject<List<AppleCertificate>>(certRequests.ToString());
			}

			// The tokens are stored only after the list was read, under typeof(AppleCertificate),
			// and GenerateCertificateAsync reads them from that key.
			AppleDeveloperServices.UpdateCsrfTokens (ctx, typeof(AppleCertificate), response);

			return certificates;
		}


		/// <summary>
		/// Gets the remote provisioning profiles.
		/// </summary>
		/// <returns>The remote provisioning profiles.</returns>
		/// <param name="platform">Platform.</param>
		public static async Task<List<AppleProvisioningProfile>> GetRemoteProvisioningProfiles (
			AppleDeveloperServicesContext ctx, ApplePlatform platform, AppleTeam team, bool xcode = false)
		{
			// Profile calls use the platform-action URI format, which also carries AppleClientId.
			string url = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listProvisioningProfiles", AppleClientId);

			var profiles = new List<AppleProvisioningProfile> ();

			for (;;) {
				// The request dictionary is rebuilt on every pass, so a retry after a wait sends
				// fresh contents rather than reusing the previous object.
				var request = GenerateRequest (platform.ToString ());
				request.Add ("includeInactiveProfiles", new PBoolean (true));
				request.Add ("onlyCountLists", new PBoolean (true));
				request.Add ("teamId", new PString (team.Id));

				var response = await RequestPlist (ctx, url, request).ConfigureAwait (false);
				// Code 0 parses the list, 4100 returns the list as it stands, which is still empty
				// because only case 0 adds items, 8500 waits 500 ms and loops, and any other code
				// goes to ThrowResponseError.
				switch (response.ErrorCode) {
					
				case 0:
					PArray profileArray;
					if (!response.PropertyList.TryGetValue ("provisioningProfiles", out profileArray))
						throw new Exception ("Failed to get a list of provisioning profiles associated with your Apple developer account.");
					
					// Entries that are not dictionaries, or that TryParse rejects, are skipped
					// silently rather than failing the whole list.
					foreach (var profile in profileArray.OfType<PDictionary> ()) {
						AppleProvisioningProfile item;
						
						if (!AppleProvisioningProfile.TryParse (profile, team, out item))
							continue;

						//Skip any Managed XCode Profiles
						if (item.ManagingApp == "Xcode" && !xcode)
							continue;
						
						profiles.Add (item);
					}
					
					return profiles;

				case 4100:
					return profiles;
				case 8500:
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task<AppleProvisioningProfile> DownloadProvisioningProfile (AppleDeveloperServicesContext ctx, AppleProvisioningProfile profile)
		{
			// The platform and team come from the profile itself, so the profile passed in must
			// have both set.
			string url = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, profile.Platform, "downloadProvisioningProfile", AppleClientId);
			AppleTeam team = profile.Team;

			for (;;) {
				var request = GenerateRequest (profile.Platform);
				request.Add ("provisioningProfileId", new PString (profile.Id));
				request.Add ("teamId", new PString (team.Id));
				
				var response = await RequestPlist (ctx, url, request).ConfigureAwait (false);
				switch (response.ErrorCode) {
					
				case 0:
					PDictionary nodeDict;
					AppleProvisioningProfile item;
					
					// A reply with code 0 still fails if the provisioningProfile dictionary is
					// missing or cannot be parsed into a profile for this team.
					if (!response.PropertyList.TryGetValue("provisioningProfile", out nodeDict) || !AppleProvisioningProfile.TryParse (nodeDict, team, out item))
						throw new Exception ("Failed to download the requested provisioning profile associated with your Apple developer account.");

					return item;
				// Same wait-and-resend handling as in the profile listing: 8500 sleeps 500 ms and
				// repeats the request.
				case 8500:
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}
		
		public static async Task<AppleProvisioningProfile> DownloadTeamProvisioningProfile (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			// The team profile is requested by the app's id (appIdId) rather than by a profile id,
			// using the app's platform and team.
			string url = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "downloadTeamProvisioningProfile", AppleClientId);
			AppleTeam team = app.Team;

			for (;;) {
				var request = GenerateRequest (app.Platform);
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("teamId", new PString (team.Id));
				
				var response = await RequestPlist (ctx, url, request).ConfigureAwait (false);
				switch (response.ErrorCode) {
					
				case 0:
					PDictionary nodeDict;
					AppleProvisioningProfile item;
					
					// Both a missing provisioningProfile key and a failed parse lead to the same
					// exception, so the message does not tell the two cases apart.
					if (!response.PropertyList.TryGetValue("provisioningProfile", out nodeDict) || !AppleProvisioningProfile.TryParse (nodeDict, team, out item))
						throw new Exception ("Failed to download the requested team provisioning profile associated with your Apple developer account.");

					return item;
				case 8500:
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}
	}
}
