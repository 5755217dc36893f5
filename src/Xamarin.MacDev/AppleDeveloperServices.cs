/*
 * Signs in to Apple's developer portal and keeps the local DeveloperPortal store and the caller's
 * AppleDeveloperServicesContext in step with the account. Each public method calls LoginAsync
 * before any portal request, then runs GetRequestedInfo with a bitmask of
 * AppleDeveloperServiceActions or calls one list, create or update routine directly. Every HTTP
 * call goes through Request, which serializes calls on one static HttpClient. Plist endpoints
 * return a resultCode and are retried on 8500. Form-encoded JSON endpoints need CSRF headers
 * cached in the context by an earlier list call. Sync routines snapshot stored rows, fetch current
 * ones and delete rows not seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Foundation;
using Security;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.MacDev {
	public static class AppleDeveloperServices {
		// Two step auth info
		const string AppleDeveloperAuthFormDataFormat = "appIdKey={0}&userLocale=en_US&protocolVersion=A1234&appleId={1}&password={2}&format=plist";
		/// <summary>
		/// The {0} slot takes the widget key returned by GetiTunesConnectServiceKey, so building
		/// the sign-in URL needs that key first, from the cache file or from the script download.
		/// </summary>
		const string AppleDeveloperAuthUriFormat = "https://idmsa.apple.com/appleauth/auth/signin?widgetKey={0}";
		/// <summary>
		/// SendLoginRequest sends a GET here after every sign-in POST, whatever the POST returned,
		/// and discards the response.
		/// </summary>
		const string iTunesConnectWoaUri = "https://itunesconnect.apple.com/WebObjects/iTunesConnect.woa/wa";
		/// <summary>
		/// GetiTunesConnectServiceKey downloads this script and pulls the key out of it with a
		/// regex, so the key depends on the script's exact text.
		/// </summary>
		const string iTunesConnectServiceKeyUri = "https://itunesconnect.apple.com/itc/static-resources/controllers/login_cntrl.js";

		// Two factor auth info
		const string AppleAuthSecurityCodeUri = "https://idmsa.apple.com/appleauth/auth/verify/trusteddevice/securitycode";
		/// <summary>
		/// StoreSession sends a GET here after the security code has been accepted, carrying the
		/// same session id and scnt headers as the code request.
		/// </summary>
		const string AppleAuthTrustUri = "https://idmsa.apple.com/appleauth/auth/2sv/trust";
		/// <summary>
		/// HandleTwoStepAuth sends a GET here to read the two-step info, including the trusted
		/// phone numbers and the expected code length.
		/// </summary>
		const string AppleAuthUri = "https://idmsa.apple.com/appleauth/auth";
		const string AppleDeveloperAuthUri = "https://idmsa.apple.com/IDMSWebAuth/clientDAW.cgi";

		/// <summary>
		/// The service key is cached in this file and read back on later sign-ins. A missing
		/// Library/Xamarin folder is created before the write.
		/// </summary>
		readonly static string iTCServiceKeyFileName = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Library", "Xamarin", "itc_service_key.txt");

		/// <summary>
		/// Slots: protocol version, platform, action name, client id. For example,
		/// ListAppIdsForTeam fills them with AppleProtocolVersion, the platform, "listAppIds" and
		/// AppleClientId. Endpoints built from this format take a plist POST through RequestPlist.
		/// </summary>
		const string AppleWebRequestPlatformActionUriFormat = "https://developerservices2.apple.com/services/{0}/{1}/{2}.action?clientId={3}";
		/// <summary>
		/// Slots: protocol version, platform, and an action path such as "device/listDevices".
		/// These endpoints take form-encoded bodies and answer with JSON. Some of them also need
		/// CSRF headers taken from the context.
		/// </summary>
		const string AppleWebRequestServiceAccountUriFormat = "https://developer.apple.com/services-account/{0}/account/{1}/{2}.action";

		/// <summary>
		/// Same as the platform format but without a platform slot. ViewDeveloper, ListTeams and
		/// ListShoeboxIdsForTeam use it.
		/// </summary>
		const string AppleWebRequestActionUriFormat = "https://developerservices2.apple.com/services/{0}/{1}.action?clientId={2}";

		const string AppleXcodeAppIdKey = "YOUR_XCODE_APP_ID_KEY";
		const string AppleClientId = "YOUR_APPLE_CLIENT_ID";
		const string AppleProtocolVersion = "QH65B2";

		/// <summary>
		/// The platforms walked by the per-team sync routines. Safari is handled in
		/// HasAccessToPlatform but is never iterated here.
		/// </summary>
		static readonly IEnumerable<ApplePlatform> Platforms = new ApplePlatform [] { ApplePlatform.iOS, ApplePlatform.Mac };

		/// <summary>
		/// DownloadRootCertificates fetches each of these URLs in array order and turns the body
		/// into an X509Certificate2.
		/// </summary>
		static readonly string [] RootCAs = new string [] {
			"https://developer.apple.com/certificationauthority/DeveloperIDCA.cer",
			"https://developer.apple.com/certificationauthority/AppleWWDRCA.cer"
		};

		/// <summary>
		/// Initial and maximum count of 1, so only one Request runs at a time. This keeps one
		/// call's default headers from being swapped out by another call before its send completes.
		/// </summary>
		static SemaphoreSlim SemaphoreSlim { get; } = new SemaphoreSlim (1, 1);

		/// <summary>
		/// One client for the whole process. Headers are set per call on its DefaultRequestHeaders,
		/// which is why Request must hold the semaphore.
		/// </summary>
		static HttpClient Client { get; } = new HttpClient (new NSUrlSessionHandler ());

		/// <summary>
		/// Serializes SecIdentity.Import calls from CreateNewCertificate across concurrent callers.
		/// </summary>
		static readonly object staticLock = new object ();

		/// <summary>
		/// Every List/Download value sets bit 1 (ListTeams) on top of its own bits, and the
		/// Add/Update values are single bits above 65535. HasFlag is true only when all bits of the
		/// argument are set. Example: 33 (ListApplicationGroups) passes HasFlag(ListTeams) but
		/// fails HasFlag(ListDevices = 5), because bit 4 is missing.
		/// </summary>
		[Flags]
		enum AppleDeveloperServiceActions : int {
			ListTeams = 1,
			/// <summary>
			/// 3 = 2 + 1. ListProvisioningProfiles (1027) and the other profile values also contain
			/// bit 2, so asking for them also satisfies HasFlag(ListAppIds).
			/// </summary>
			ListAppIds = 3,
			ListDevices = 5,
			ListMerchants = 9,
			ListShoeboxIds = 17,
			ListApplicationGroups = 33,
			DownloadDevelopmentCerts = 65,
			DownloadDistributionCerts = 129,
			DownloadRootCerts = 257,
			DownloadInstallerCerts = 513,
			/// <summary>
			/// 705 = 512 + 128 + 64 + 1. It covers DownloadInstallerCerts (513),
			/// DownloadDistributionCerts (129) and DownloadDevelopmentCerts (65), but not
			/// DownloadRootCerts (257), because bit 256 is absent.
			/// </summary>
			DownloadAllCertificates = 705,
			ListProvisioningProfiles = 1027,
			DownloadProvisioningProfiles = 3075,
			DownloadTeamProvisioningProfiles = 5123,
			/// <summary>
			/// 61 = 32 + 16 + 8 + 4 + 1. It covers teams, devices, merchants, shoebox ids and
			/// application groups. It lacks bit 2 (so no app ids or profiles) and bit 64 (so no
			/// development certificates).
			/// </summary>
			DownloadMinimalThings = 61,
			/// <summary>
			/// 8191 sets bits 0 through 12, so it covers every List/Download value above but none
			/// of the Add/Update bits.
			/// </summary>
			DownloadAllTheThings = 8191,
			AddDevice = 65536,
			AddAppId = 131072,
			UpdateAppId = 262144,
			AddApplicationGroup = 524288,
			AssignApplicationGroupToAppId = 1048576,
			AddMerchant = 2097152,
			AddMerchantForAppId = 4194304,
		}

		/// <summary>
		/// Sends one GET or POST on the shared client while holding the semaphore. It returns the
		/// raw response, which the caller must dispose. Cookies are not handled here; callers read
		/// them back from NSHttpCookieStorage.SharedStorage.
		/// </summary>
		static async Task<HttpResponseMessage> Request (HttpMethod method, string url, HttpContent content = null, IDictionary<string, string> headers = null)
		{
			// Any other method is rejected before the semaphore is taken, so no lock is held when
			// this throws.
			if (method != HttpMethod.Get && method != HttpMethod.Post)
				throw new Exception ("Unsupported http method");

			await SemaphoreSlim.WaitAsync ();
			try {
				// Clearing first makes each call start from an empty header set, so headers from
				// the previous caller, such as CSRF tokens or session ids, do not carry over.
				Client.DefaultRequestHeaders.Clear ();
				headers?.ToList ().ForEach ((header) => Client.DefaultRequestHeaders.Add (header.Key, header.Value));

				// To be able to fetch certificates that have been revoked/expired and delete them.
				Client.DefaultRequestHeaders.UserAgent.TryParseAdd ("Xamarin Studio");

				var requestMessage = new HttpRequestMessage (method, url);
				if (content != null)
					requestMessage.Content = content;

				// The semaphore is released only after SendAsync completes, so the headers set
				// above stay in place for the whole send.
				return await Client.SendAsync (requestMessage).ConfigureAwait (false);
			} finally {
				SemaphoreSlim.Release ();
			}
		}

		/// <summary>
		/// Pairs a parsed plist response with its resultCode converted to int. The retry loops
		/// switch on ErrorCode and read PropertyList only on success or for the error text.
		/// </summary>
		class PlistResponse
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
		/// Builds the common body for plist requests: optional DTDK_Platform, client id, protocol
		/// version, a locale array and a requestId. Callers rebuild it on every retry, so each
		/// attempt carries a new GUID requestId.
		/// </summary>
		static PDictionary GenerateRequest (string platform = null)
		{
			var request = new PDictionary ();
			var array = new PArray { new PString ("en_US") };

			if (platform != null)
				request.Add ("DTDK_Platform", new PString (platform));
			request.Add ("clientId", new PString (AppleClientId));
			request.Add ("protocolVersion", new PString (AppleProtocolVersion));
			request.Add ("requestId", new PString (Guid.NewGuid ().ToString ()));
			request.Add ("userLocale", array);

			return request;
		}

		/// <summary>
		/// Copies in 4096-byte chunks and checks the token after each read, so a cancelled download
		/// stops within one chunk. A zero-length read ends the loop, so an empty body produces an
		/// empty destination.
		/// </summary>
		static void CopyTo (Stream from, Stream to, CancellationToken cancellationToken)
		{
			var buf = new byte[4096];
			long total = 0;
			int n;

			while ((n = from.Read (buf, 0, buf.Length)) > 0) {
				cancellationToken.ThrowIfCancellationRequested ();

				total += n;
				to.Write (buf, 0, n);
			}
		}

		/// <summary>
		/// POSTs the plist as XML when post is non-null, and otherwise sends a GET with no extra
		/// headers. It reads the whole body into memory, parses it as a plist dictionary and
		/// extracts resultCode. Missing structure raises a generic "Invalid response" exception
		/// instead of a result code.
		/// </summary>
		static async Task<PlistResponse> RequestPlist (AppleDeveloperServicesContext ctx, string uri, PObject post)
		{
			var headers = new Dictionary<string, string> { { "accept", "text/x-xml-plist" }, { "Connection", "Keep-Alive" } };
			HttpResponseMessage response;

			// Checked before sending so a login that was already cancelled makes no network call.
			ctx.CancelToken.ThrowIfCancellationRequested ();

			if (post != null) {
				// Note: if this changes to "application/x-plist", then we'll get plist error 522.
				headers.Add ("Accept-Language", "en-us");

				var xml = post.ToXml ();

				using (var content = new StringContent (xml, Encoding.UTF8, "text/x-xml-plist")) {
					response = await Request (HttpMethod.Post, uri, content, headers).ConfigureAwait (false);
				}
			} else {
				response = await Request (HttpMethod.Get, uri).ConfigureAwait (false);
			}

			// The body is buffered into a MemoryStream first because PObject.FromStream parses
			// from the start of a stream. The Seek back to 0 rewinds after the copy.
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false)) {
				ctx.CancelToken.ThrowIfCancellationRequested ();

				using (var memory = new MemoryStream ()) {
					CopyTo (stream, memory, ctx.CancelToken);
					memory.Seek (0, SeekOrigin.Begin);

					if (!(PObject.FromStream (memory) is PDictionary plist))
						throw new Exception ("Invalid response from Apple's Developer Portal.");

					PObject resultCode;
					if (!plist.TryGetValue<PObject> ("resultCode", out resultCode))
						throw new Exception ("Invalid response from Apple's Developer Portal.");

					int code;
					// The portal sends resultCode either as a string or as a number. A string that
					// is not an integer makes int.Parse throw FormatException. Any other plist
					// type fails the PNumber cast.
					if (resultCode is PString) {
						code = int.Parse (((PString) resultCode).Value);
					} else {
						code = ((PNumber) resultCode).Value;
					}

					response.Dispose ();

					return new PlistResponse (plist, code);
				}
			}
		}

		/// <summary>
		/// Always throws. It carries the response's userString, or "Unknown error." when that key
		/// is missing, together with the numeric code, so callers can branch on
		/// AppleDeveloperServicesException.ErrorCode.
		/// </summary>
		static void ThrowResponseError (PlistResponse response)
		{
			PString userString;
			if (!response.PropertyList.TryGetValue ("userString", out userString))
				userString = new PString ("Unknown error.");

			throw new AppleDeveloperServicesException (userString.Value, response.ErrorCode);
		}

		/// <summary>
		/// Send required requests for signing in to Apple.
		/// </summary>
		/// <param name="ctx">Apple Developer Services context.</param>
		/// <param name="passwd">Apple ID password.</param>
		/// <returns>Task representing the asynchronous operation</returns>
		static async Task SendLoginRequest (AppleDeveloperServicesContext ctx, string passwd)
		{
			// Get the first cookie that contains DES

			var importantCookie = NSHttpCookieStorage.SharedStorage.Cookies.FirstOrDefault (c => c.Name.Contains ("DES"));
			string escapedImportantCookie = string.Empty;
			if (importantCookie != null)
				escapedImportantCookie = $"{importantCookie.Name}=\"{importantCookie.Value}\"";

			var headers = new Dictionary<string, string> {
				["accept"] = string.Join (",", new string [] { "application/json", "text/javascript" }),
				["X-Requested-With"] = "XMLHttpRequest"
			};

			ctx.CancelToken.ThrowIfCancellationRequested ();

			// JSON body for the sign-in POST. The password travels only in this body, which is
			// sent to the sign-in URL built below.
			var body = new JObject {
				new JProperty ("accountName", ctx.UserName),
				new JProperty ("password", passwd),
				new JProperty ("rememberMe", true)
			};

			var content = new StringContent (body.ToString (), Encoding.UTF8, "application/json");

			ctx.CancelToken.ThrowIfCancellationRequested ();

			// Must come before the POST because the key becomes the widgetKey query value in the
			// sign-in URL.
			var serviceKey = await GetiTunesConnectServiceKey ();
			var authUrl = string.Format (AppleDeveloperAuthUriFormat, serviceKey);
			var response = await Request (HttpMethod.Post, authUrl, content, headers).ConfigureAwait (false);

			ctx.CancelToken.ThrowIfCancellationRequested ();

			// Initial login request and grabbing important cookies (myacct)
			(await Request (HttpMethod.Get, iTunesConnectWoaUri).ConfigureAwait (false)).Dispose ();

			// With captcha: X-Apple-Auth-Attributes
			// 401: not valid authorization (or empty)
			// 403: Incorrect username or password
			// 200 -> new cookies and redirects


			if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized) {
				response.Dispose ();
				throw new Exception ("Invalid combination of username and password.");
			}

			// wrong sa_auth: message: "Authentication required"
			// 200 -> new cookies and redirects
			if (response.StatusCode == HttpStatusCode.OK) {
				response.Dispose ();
				return;
			}
			// 401 with X-Apple-Id-Session-Id and Set-Cookie headers (Stating that 2FA is enabled for the account!)
			// Also "location" header with "https://idmsa.apple.com/appleauth/auth" if 2FA is enabled. 
			// When you include scnt and the X-Apple-Id-Session-Id in the request headers you can get a list of trusted numbers from their servers.

			if (response.Headers.TryGetValues ("Location", out var headerValues) && headerValues.Any ()) {
				// Only a Location whose path is exactly "/appleauth/auth" switches to two-step handling.
				// After that flow the method returns without checking the Set-Cookie header or the
				// body.
				var location = new Uri (headerValues.FirstOrDefault ());
				if (location.LocalPath == "/appleauth/auth") {
					await HandleTwoStepAuth (ctx, response);
					response.Dispose ();
					return;
				}
			}

			// Only the first Set-Cookie value is inspected. An itctx cookie there makes the method
			// throw.
			if (response.Headers.TryGetValues ("Set-Cookie", out headerValues) && headerValues.Any ()) {
				string setCookieHeader = headerValues.FirstOrDefault ();
				if (setCookieHeader.Contains ("itctx")) {
					response.Dispose ();
					throw new Exception ("Looks like your Apple ID is not enabled for iTunes Connect, make sure you can login at https://itunesconnect.apple.com.");
				}
			}
			
			// The sign-in body is scanned as text. Any occurrence of invalid="true" is treated as
			// bad credentials, and the exception message includes ctx.UserName.
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				if (responseBody.Contains ("invalid=\"true\"")) {
					response.Dispose ();
					throw new Exception ($"Invalid username and password combination. Used {ctx.UserName} as the username.");
				}
			}
			
			response.Dispose ();
		}

		/// <summary>
		/// Handles two step authentication.
		/// </summary>
		/// <param name="ctx">Apple Developer Services context.</param>
		/// <param name="response">Response from iTunes Connect when trying to login.</param>
		/// <returns>Task representing the asynchronous operation</returns>
		static async Task HandleTwoStepAuth (AppleDeveloperServicesContext ctx, HttpResponseMessage response)
		{
			// Both values default to empty strings when the header is missing, so the follow-up
			// requests still send the header names with empty values.
			string appleIdSessionId = string.Empty;
			string scnt = string.Empty;
			if (response.Headers.TryGetValues ("x-apple-id-session-id", out var headerValues) && headerValues.Any ())
				appleIdSessionId = headerValues.FirstOrDefault ();
			if (response.Headers.TryGetValues ("scnt", out headerValues) && headerValues.Any ())
				scnt = headerValues.FirstOrDefault ();

			var headers = new Dictionary<string, string> {
				["X-Apple-Id-Session-Id"] = appleIdSessionId,
				["scnt"] = scnt,
				["accept"] = string.Join (",", new string [] { "application/json" })
			};

			// Asks for the second-factor details using the session id and scnt from the sign-in
			// response. The JSON is deserialized into TwoStepInfo.
			var r = await Request (HttpMethod.Get, AppleAuthUri, headers: headers).ConfigureAwait (false);
			using (var stream = await r.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				TwoStepInfo twoStepInfo = JsonConvert.DeserializeObject<TwoStepInfo> (responseBody);
				// Without trusted phone numbers nothing more is sent, and the caller carries on as
				// if sign-in had finished.
				if (twoStepInfo.TrustedPhoneNumbers != null)
					await HandleTwoFactor (ctx, twoStepInfo, scnt, appleIdSessionId).ConfigureAwait (false);
			}

			r.Dispose ();
		}

		/// <summary>
		/// Handles two factor authentication.
		/// </summary>
		/// <param name="ctx">Apple Developer Services context.</param>
		/// <param name="twoSetpInfo">Two step info from iTunes Connect.</param>
		/// <param name="scnt">Scnt.</param>
		/// <param name="appleIdSessionId">Apple identifier session identifier.</param>
		/// <returns>Task representing the asynchronous operation</returns>
		static async Task HandleTwoFactor (AppleDeveloperServicesContext ctx, TwoStepInfo twoSetpInfo, string scnt, string appleIdSessionId)
		{
			// The portal states how many digits the code has. That length goes to
			// TryGetSecurityCode so the prompt can ask for the right size.
			var securityCode = twoSetpInfo.SecurityCode;
			var lenght = securityCode.Lenght;

			// Returning false cancels ctx.CancelSource and then checks ctx.CancelToken. The return
			// below is reached only if that token does not observe the cancellation.
			if (!ctx.TryGetSecurityCode (lenght, out var code)) {
				// The user didn't provide the code, stop here.
				ctx.CancelSource.Cancel ();
				ctx.CancelToken.ThrowIfCancellationRequested ();
				return;
			}

			var headers = new Dictionary<string, string> {
				["X-Apple-Id-Session-Id"] = appleIdSessionId,
				["scnt"] = scnt,
				["accept"] = string.Join (",", new string [] { "application/json" })
			};

			// Produces {"securityCode":{"code":"<entered code>"}}, sent with the same session
			// headers as the two-step info request.
			var body = new JObject {
				{"securityCode", new JObject { new JProperty ("code", code) }}
			};

			var content = new StringContent (body.ToString (), Encoding.UTF8, "application/json");

			var response = await Request (HttpMethod.Post, AppleAuthSecurityCodeUri, content, headers).ConfigureAwait (false);
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				// An empty body counts as success. Otherwise HandleiTunesConnectResponse throws
				// when the body lists errors, and StoreSession is then never called.
				HandleiTunesConnectResponse (responseBody);
			}

			response.Dispose ();
			await StoreSession (scnt, appleIdSessionId);
		}

		/// <summary>
		/// Stores the session when using 2FA.
		/// </summary>
		/// <param name="scnt">Scnt.</param>
		/// <param name="appleIdSessionId">Apple identifier session identifier.</param>
		/// <returns>Task representing the asynchronous operation</returns>
		static async Task StoreSession (string scnt, string appleIdSessionId)
		{
			// Only the session id and scnt go with this request. No accept header is set, and the
			// response is not read.
			var headers = new Dictionary<string, string> {
				["X-Apple-Id-Session-Id"] = appleIdSessionId,
				["scnt"] = scnt
			};

			await Request (HttpMethod.Get, AppleAuthTrustUri, headers: headers).ConfigureAwait (false);
		}

		/// <summary>
		/// Handles the iTunes Connect response.
		/// </summary>
		/// <param name="responseBody">Response body from iTunes Connect.</param>
		static void HandleiTunesConnectResponse (string responseBody)
		{
			// A null or empty body is treated as success, with nothing logged.
			if (string.IsNullOrEmpty (responseBody))
				return;

			// The early return below needs all four lists to be present and empty. A null list
			// makes its "?.Count () == 0" test false, so the code goes on to collect errors and
			// log warnings and info.
			var iTunesConnectResponse = JsonConvert.DeserializeObject<iTunesConnectResponse> (responseBody);

			// Seems like everything is fine if all of the followings are empty
			if (iTunesConnectResponse.Data.Errors?.Count () == 0 && iTunesConnectResponse.Data.Info?.Count () == 0 && 
				iTunesConnectResponse.Data.Warnings?.Count () == 0 && iTunesConnectResponse.Data.ValidationErrors?.Count () == 0)
				return;

			// Errors come from three places: Data.Errors, Data.ValidationErrors and
			// Messages.Errors. Data.Info and Data.Warnings are only logged and never cause a
			// throw.
			var allCombinedErrors = new List<string> ();
			if (iTunesConnectResponse.Data.Errors != null)
				allCombinedErrors.AddRange (iTunesConnectResponse.Data.Errors);
			if (iTunesConnectResponse.Data.ValidationErrors != null)
				allCombinedErrors.AddRange (iTunesConnectResponse.Data.ValidationErrors);
			if (iTunesConnectResponse.Messages.Errors != null)
				allCombinedErrors.AddRange (iTunesConnectResponse.Messages.Errors);
			if (allCombinedErrors.Any ()) {
				// A single error is special-cased. Text containing "try again later" is rethrown
				// as is, and text containing "Forbidden" becomes a permission message. Two or more
				// errors fall through to the newline-joined message.
				if (allCombinedErrors.Count == 1 && allCombinedErrors.First ().Contains ("try again later"))
					throw new Exception (allCombinedErrors.First ());
				if (allCombinedErrors.Count == 1 && allCombinedErrors.First ().Contains ("Forbidden"))
					throw new Exception ("User doesn't have enough permissions for the following action.");
				throw new Exception (string.Join ("\n", allCombinedErrors));
			}

			if (iTunesConnectResponse.Data.Warnings != null)
				foreach (var warning in iTunesConnectResponse.Data.Warnings)
					LoggingService.LogWarning (warning);

			if (iTunesConnectResponse.Data.Info != null)
				foreach (var info in iTunesConnectResponse.Data.Info)
					LoggingService.LogInfo (info);
		}

		/// <summary>
		/// Gets the iTunes Connect service key.
		/// </summary>
		/// <returns>iTunes Connect service key asynchronous operation.</returns>
		static async Task<string> GetiTunesConnectServiceKey ()
		{
			// Returns the key from the cache file when it exists, without checking its contents.
			// Otherwise it downloads the login script, extracts the key, writes the cache and
			// returns the key. Read and write failures become plain Exceptions carrying the IO
			// message.
			var serviceKey = string.Empty;

			// Caching means faster login into ITC
			if (File.Exists (iTCServiceKeyFileName)) {
				try {
					return File.ReadAllText (iTCServiceKeyFileName);
				} catch (Exception e) {
					throw new Exception ($"Failed to read iTunes Connect service key. Reason: {e.Message}");
				}
			}

			// Asking for identity encoding keeps the script body uncompressed, so the regex below
			// can run on plain text.
			var headers = new Dictionary<string, string> {
				["accept-encoding"] = "identity"
			};

			var response = await Request (HttpMethod.Get, iTunesConnectServiceKeyUri, headers: headers).ConfigureAwait (false);
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				// The lazy ".*?" captures up to the first closing quote. A failed match gives an
				// empty group value, which is returned but not cached.
				var regex = new System.Text.RegularExpressions.Regex ("itcServiceKey = '(.*?)'");
				var match = regex.Match (responseBody);
				serviceKey = match.Groups [1].Value;

				try {
					if (!string.IsNullOrEmpty (serviceKey)) {
						Directory.CreateDirectory (Path.GetDirectoryName (iTCServiceKeyFileName));
						File.WriteAllText (iTCServiceKeyFileName, serviceKey);
					}
				} catch (Exception e) {
					throw new Exception ($"Failed to write iTunes Connect service key. Reason: {e.Message}");
				}

				response.Dispose ();
				return serviceKey;
			}
		}

		/// <summary>
		/// Signs in with the password from the context. The myacinfo cookie is used as the success
		/// signal: it is deleted first, and a second sign-in attempt is made only when the first
		/// one did not create it again.
		/// </summary>
		static async Task LoginAsync (AppleDeveloperServicesContext ctx)
		{
			string passwd;

			// With no password, the context's source is cancelled and its token is checked, which
			// ends the whole operation before any network call.
			if (!ctx.TryGetPassword (out passwd)) {
				// The user didn't provide the password, stop here.
				ctx.CancelSource.Cancel ();
				ctx.CancelToken.ThrowIfCancellationRequested ();
			}

			// Removing the old cookie makes the check after the first attempt reflect only that
			// attempt, not an earlier session.
			var myacinfo = NSHttpCookieStorage.SharedStorage.Cookies.FirstOrDefault (c => c.Name.Contains ("myacinfo"));
			if (myacinfo != null)
				NSHttpCookieStorage.SharedStorage.DeleteCookie (myacinfo);
			
			// Within this method, our setup is in a pretty hacky state, but the point 
			// is that you should always send the request again if it fails
			await SendLoginRequest (ctx, passwd).ConfigureAwait (false);

			// If we already have a myacinfo cookie, we're done
			if (NSHttpCookieStorage.SharedStorage.Cookies.FirstOrDefault (c => c.Name.Contains ("myacinfo")) != null)
				return;

			// We need to send the login request twice, the first one is for setting the cookies
			await SendLoginRequest (ctx, passwd).ConfigureAwait (false);
		}

		/// <summary>
		/// Refreshes ctx.Teams from the portal and deletes stored roles and teams whose primary
		/// keys no longer appear. It does not add or update teams or roles in the store.
		/// </summary>
		static async Task SyncAlotOfTeams (AppleDeveloperServicesContext ctx)
		{
			// Developer portal is opened
			var oldRoles = DeveloperPortal.GetRoles (ctx.Developer).ToList ();
			var oldTeams = DeveloperPortal.GetTeams (oldRoles).ToList ();

			var validRoles = new HashSet<int> ();
			var validTeams = new HashSet<int> ();
			// ctx.Teams is replaced with the fresh list, not merged, so later per-team loops see
			// only the teams the portal returned.
			ctx.Teams = await ListTeams (ctx).ConfigureAwait (false);
			foreach (var team in ctx.Teams) {
				foreach (var role in team.Roles)
					validRoles.Add (role.PrimaryKey);
				validTeams.Add (team.PrimaryKey);
			}

			// Roles are deleted before teams, and a role's key survives only when some current
			// team lists it.
			foreach (var role in oldRoles) {
				if (!validRoles.Contains (role.PrimaryKey))
					DeveloperPortal.Delete (role);
			}

			foreach (var team in oldTeams) {
				if (!validTeams.Contains (team.PrimaryKey))
					DeveloperPortal.Delete (team);
			}
		}

		/// <summary>
		/// Maps a platform to the role names that grant access. AGENT grants every platform.
		/// Example: a team whose only role is MAC_PROGRAM_TEAM_MEMBER passes for Mac and fails for
		/// iOS. Any platform other than iOS, Mac or Safari returns false.
		/// </summary>
		static bool HasAccessToPlatform (AppleTeam team, ApplePlatform platform)
		{
			if (platform == ApplePlatform.iOS)
				return team.Roles.Any (x => x.Role == "TEAM_MEMBER" || x.Role == "TEAM_ADMIN" || x.Role == "AGENT");
			else if (platform == ApplePlatform.Mac)
				return team.Roles.Any (x => x.Role == "MAC_PROGRAM_TEAM_MEMBER" || x.Role == "MAC_PROGRAM_TEAM_ADMIN" || x.Role == "AGENT");
			else if (platform == ApplePlatform.Safari)
				return team.Roles.Any (x => x.Role == "SAFARI_PROGRAM_TEAM_MEMBER" || x.Role == "SAFARI_PROGRAM_TEAM_ADMIN" || x.Role == "AGENT");
			else
				return false;
		}

		/// <summary>
		/// Lists devices once for every AppleDeviceFamily value, adds or updates each one in the
		/// store and in ctx.Devices, and then deletes stored devices of the team that were not
		/// seen. When one family's listing fails, that family's stored devices are not added to
		/// valid, so they are deleted at the end.
		/// </summary>
		static async Task SyncAlotOfDevices (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var oldDevices = DeveloperPortal.GetDevices (team).ToList ();
			var valid = new HashSet<int> ();

			foreach (AppleDeviceFamily deviceFamily in Enum.GetValues (typeof (AppleDeviceFamily))) {
				try {
					var devices = await ListDevicesForTeam (ctx, team, deviceFamily).ConfigureAwait (false);
					if (devices == null)
						continue;

					foreach (var device in devices) {
						// The device is tagged with the team's store key before the store call, so
						// the saved row belongs to this team.
						device.ZTeam = team.PrimaryKey;

						// Matching is by portal Id against the snapshot taken at the start, so a
						// device listed under two families is looked up against that same snapshot
						// both times.
						var deviceInDB = oldDevices.FirstOrDefault (d => d.Id == device.Id);

						if (deviceInDB == null) {
							DeveloperPortal.Add (device);
						} else {
							device.PrimaryKey = deviceInDB.PrimaryKey;
							DeveloperPortal.Update (device);
						}

						// PrimaryKey is read after the store call, so the recorded key is whatever
						// the object holds once Add or Update has run.
						valid.Add (device.PrimaryKey);
						ctx.Devices.Add (device);
					}

				} catch (AppleDeveloperServicesException e) {
					// Only AppleDeveloperServicesException is caught here. The plain Exception
					// thrown by ProcessCreateCertError in ListDevicesForTeam escapes to the
					// caller.
					LoggingService.LogWarning ($"Error listing devices for {deviceFamily} {team.Type}: {e.Message}");
				}
			}

			
			foreach (var device in oldDevices) {
				if (!valid.Contains (device.PrimaryKey))
					DeveloperPortal.Delete (device);
			}
		}

		/// <summary>
		/// Collects the team's app ids per accessible platform into ctx.Apps and deletes stored app
		/// ids whose keys were not returned. It never adds or updates app ids in the store.
		/// </summary>
		static async Task SyncAlotOfAppIds (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var oldAppIds = DeveloperPortal.GetAppIds (team).ToList ();
			var valid = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (!HasAccessToPlatform (team, platform))
					continue;

				// Extensions don't have any AppIDs, and currently (May 21st 2018) for some reason
				// if we query https://developerservices2.apple.com/services/QH65B2/MAC/listAppIds.action
				// the result is the same to querying https://developerservices2.apple.com/services/QH65B2/IOS/listAppIds.action.
				// So avoid querying for app ids for all 'In-House' teams... it's a hack, but it's what we want.
				if (platform == ApplePlatform.Mac && team.Type == "In-House") {
					continue;
				}

				try {
					var apps = await ListAppIdsForTeam (ctx, team, platform).ConfigureAwait (false);
					if (apps == null)
						continue;
					
					// A platform whose listing failed or was skipped adds no keys, so its stored
					// app ids are deleted below.
					foreach (var app in apps) {
						valid.Add (app.PrimaryKey);
						ctx.Apps.Add (app);
					}
				} catch (AppleDeveloperServicesException e) {
					LoggingService.LogWarning ($"Error listing AppIDs for {platform.DisplayName} {team.Type}: {e.Message}");
				}
			}

			
			foreach (var app in oldAppIds) {
				if (!valid.Contains (app.PrimaryKey))
					DeveloperPortal.Delete (app);
			}
		}

		/// <summary>
		/// Lists application groups for iOS only, since Mac is always skipped, adds them to
		/// ctx.ApplicationGroups and deletes stored groups that were not returned.
		/// </summary>
		static async Task SyncAlotOfApplicationGroups (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var oldGroups = DeveloperPortal.GetApplicationGroups (team).ToList ();
			var valid = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (platform == ApplePlatform.Mac) {
					// 'listApplicationGroups' don't work for the MAC platform, use iOS instead
					// Set the command on <SDKUNDERTEST>/iPhoneOS.platform/Developer/Library/Xcode/PrivatePlugIns/IDEProvisioningAccounts.framework/Versions/Current/PlugIns/IDEProvisioningTeamManager.ideplugin/Contents/Resources/commands.plist
					continue;
				}

				if (!HasAccessToPlatform (team, platform))
					continue;

				try {
					var groups = await ListApplicationGroupsForTeam (ctx, team, platform).ConfigureAwait (false);
					if (groups == null)
						continue;

					foreach (var group in groups) {
						valid.Add (group.PrimaryKey);
						ctx.ApplicationGroups.Add (group);
					}
				} catch (AppleDeveloperServicesException e) {
					LoggingService.LogWarning ($"Error listing application groups for {platform.DisplayName} {team.Type}: {e.Message}");
				}
			}

			foreach (var group in oldGroups) {
				if (!valid.Contains (group.PrimaryKey))
					DeveloperPortal.Delete (group);
			}
		}

		/// <summary>
		/// Same pattern as the application groups sync: only iOS is queried, results go to
		/// ctx.Merchants, and unseen stored merchants are deleted.
		/// </summary>
		static async Task SyncAlotOfMerchants (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var oldMerchants = DeveloperPortal.GetMerchants (team).ToList ();
			var valid = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (platform == ApplePlatform.Mac) {
					// MAC platforms don't have support for merchants, use iOS instead
					continue;
				}

				if (!HasAccessToPlatform (team, platform))
					continue;

				try {
					var merchants = await ListMerchantsForTeam (ctx, team, platform).ConfigureAwait (false);
					if (merchants == null)
						continue;

					foreach (var merchant in merchants) {
						valid.Add (merchant.PrimaryKey);
						ctx.Merchants.Add (merchant);
					}
				} catch (AppleDeveloperServicesException e) {
					LoggingService.LogWarning ($"Error listing merchants for {platform.DisplayName} {team.Type}: {e.Message}");
				}
			}

			foreach (var merchant in oldMerchants) {
				if (!valid.Contains (merchant.PrimaryKey))
					DeveloperPortal.Delete (merchant);
			}
		}

		/// <summary>
		/// Shoebox ids are listed once per team with no platform, and the call has no try/catch, so
		/// any failure propagates to the caller. A null list leaves valid empty, which deletes
		/// every stored shoebox of the team.
		/// </summary>
		static async Task SyncAlotOfShoeboxes (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var oldShoeboxes = DeveloperPortal.GetShoeboxes (team).ToList ();
			var valid = new HashSet<int> ();
			var shoeboxes = await ListShoeboxIdsForTeam (ctx, team).ConfigureAwait (false);
			if (shoeboxes != null) {
				foreach (var shoebox in shoeboxes) {
					valid.Add (shoebox.PrimaryKey);
					ctx.Shoeboxes.Add (shoebox);
				}
			}

			foreach (var shoebox in oldShoeboxes) {
				if (!valid.Contains (shoebox.PrimaryKey))
					DeveloperPortal.Delete (shoebox);
			}
		}

		/// <summary>
		/// Lists one certificate type, saves the whole batch in one AddOrUpdateCertificates call,
		/// then records each key in the shared valid set and in ctx.Certificates. A null list
		/// changes nothing.
		/// </summary>
		static async Task CollectCertificatesForTeam (AppleDeveloperServicesContext ctx, ISet<int> valid, AppleTeam team, ApplePlatform platform, AppleCertificate.CertificateType certificateType)
		{
			var certificates = await ListCertsForTeam (ctx, team, platform, certificateType).ConfigureAwait (false);
			if (certificates == null)
				return;

			DeveloperPortal.AddOrUpdateCertificates (certificates, team);

			foreach (var certificate in certificates) {
				valid.Add (certificate.PrimaryKey);
				ctx.Certificates.Add (certificate);
			}
		}

		/// <summary>
		/// Determines if we can download certificates based on Apple Developer Portal Team Type/Role combination.
		/// </summary>
		/// <returns><c>true</c>, if team and username combination derived from context is valid, <c>false</c> otherwise.</returns>
		/// <param name="team">The team for the current context.</param>
		/// <param name="platform">The platform for the current context.</param>
		static bool CanDownloadCertificates (AppleTeam team, ApplePlatform platform)
		{
			// Stricter than HasAccessToPlatform: only admins and AGENT qualify, so a plain team
			// member still gets development certificates but none of the distribution, installer
			// or Developer ID ones.
			if (platform == ApplePlatform.iOS)
				return team.Roles.Any (x => x.Role == "TEAM_ADMIN" || x.Role == "AGENT");
			else if (platform == ApplePlatform.Mac)
				return team.Roles.Any (x => x.Role == "MAC_PROGRAM_TEAM_ADMIN" || x.Role == "AGENT");
			else
				return false;
		}

		/// <summary>
		/// Fetches each root CA from RootCAs and appends it to ctx.RootCertificates. Nothing is
		/// deduplicated, so calling this once per team, as GetRequestedInfo does, with two teams
		/// leaves four entries.
		/// </summary>
		static async Task DownloadRootCertificates (AppleDeveloperServicesContext ctx)
		{
			var headers = new Dictionary<string, string> {
				{ "Accept-Language", "en-US" },
				{ "Accept", "*/*" }
			};

			foreach (var url in RootCAs) {
				ctx.CancelToken.ThrowIfCancellationRequested ();

				using (var response = await Request (HttpMethod.Get, url, headers: headers).ConfigureAwait (false))
				using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false)) {
					ctx.CancelToken.ThrowIfCancellationRequested ();

					using (var memory = new MemoryStream ()) {
						CopyTo (stream, memory, ctx.CancelToken);

						ctx.RootCertificates.Add (new X509Certificate2 (memory.ToArray ()));
					}
				}
			}
		}

		/// <summary>
		/// For each accessible platform, lists the certificate types selected by the action bits.
		/// Distribution, installer and Developer ID types need CanDownloadCertificates. Each list
		/// failure is logged and the next type is tried.
		/// </summary>
		static async Task SyncAlotOfCertificates (AppleDeveloperServicesContext ctx, AppleTeam team, AppleDeveloperServices.AppleDeveloperServiceActions actions)
		{
			var oldCertificates = DeveloperPortal.GetCertificates (team).ToList ();
			var valid = new HashSet<int> ();

			foreach (var platform in Platforms) {
				if (!HasAccessToPlatform (team, platform))
					continue;

				// With actions = 705 every HasFlag check in this method is true. With 33
				// (application groups only) they are all false, so the loop makes no requests and
				// nothing is deleted.
				if (actions.HasFlag (AppleDeveloperServiceActions.DownloadDevelopmentCerts)) {
					try {
						var devCertType = platform == ApplePlatform.iOS
							? AppleCertificate.CertificateType.iOSDevelopment
							: AppleCertificate.CertificateType.MacDevelopment;
						await CollectCertificatesForTeam (ctx, valid, team, platform, devCertType).ConfigureAwait (false);
					} catch (AppleDeveloperServicesException ex) {
						LoggingService.LogWarning ($"Error listing development certificates for {platform} {team.Type}: {ex.Message}");
					}
				}

				if (actions.HasFlag (AppleDeveloperServiceActions.DownloadDistributionCerts) && CanDownloadCertificates (team, platform)) {
					try {
						var distrCertType = platform == ApplePlatform.iOS
							? AppleCertificate.CertificateType.iOSDistribution
							: AppleCertificate.CertificateType.MacAppDistribution;
						await CollectCertificatesForTeam (ctx, valid, team, platform, distrCertType).ConfigureAwait (false);
					} catch (AppleDeveloperServicesException ex) {
						LoggingService.LogWarning ($"Error downloading {platform.DisplayName} Distribution certificates: {ex}");
					}
				}

				// Mac adds up to three more types when the role allows: installer distribution and
				// Developer ID installer under the installer bit, and Developer ID application
				// under the distribution bit.
				if (platform == ApplePlatform.Mac && CanDownloadCertificates (team, platform)) {
					if (actions.HasFlag (AppleDeveloperServiceActions.DownloadInstallerCerts)) {
						try {
							await CollectCertificatesForTeam (ctx, valid, team, platform,
								AppleCertificate.CertificateType.MacInstallerDistribution).ConfigureAwait (false);
						} catch (AppleDeveloperServicesException ex) {
							LoggingService.LogWarning ($"Error downloading Mac Installer certificates: {ex.Message}");
						}
					}

					// components can be signed with the developer ID Application certificate
					if (actions.HasFlag (AppleDeveloperServiceActions.DownloadDistributionCerts)) {
						try {
							await CollectCertificatesForTeam (ctx, valid, team, platform,
								AppleCertificate.CertificateType.MacDeveloperIDApplication).ConfigureAwait (false);
						} catch (AppleDeveloperServicesException ex) {
							LoggingService.LogWarning ($"Error downloading Mac Direct Distribution certificates: {ex.Message}");
						}
					}

					// components can be signed with the developer ID Installer certificate
					if (actions.HasFlag (AppleDeveloperServiceActions.DownloadInstallerCerts)) {
						try {
							await CollectCertificatesForTeam (ctx, valid, team, platform,
								AppleCertificate.CertificateType.MacDeveloperIDInstaller).ConfigureAwait (false);
						} catch (AppleDeveloperServicesException ex) {
							LoggingService.LogWarning ($"Error downloading Mac Direct Installer certificates: {ex.Message}");
						}
					}
				}
			}

			// Stored certificates are deleted only when every certificate bit is set. A partial
			// request such as development only cannot remove certificates of types it did not
			// list.
			if (actions.HasFlag (AppleDeveloperServiceActions.DownloadAllCertificates)) {
				foreach (var certificate in oldCertificates) {
					if (!valid.Contains (certificate.PrimaryKey))
						DeveloperPortal.Delete (certificate);
				}
			}
		}

		/// <summary>
		/// Prunes stored profiles missing on disk, lists current profiles per accessible platform,
		/// adds or updates them in the store, and deletes stored ones not listed. Unless
		/// skipDownloading is set, it then downloads the content of profiles that have none and
		/// writes it to disk.
		/// </summary>
		static async Task SyncAlotOfProvisioningProfiles (AppleDeveloperServicesContext ctx, AppleTeam team, bool skipDownloading = false)
		{
			// Runs first so the snapshot below already excludes profiles deleted from disk.
			PruneManuallyDeletedProfiles (team);

			// This result is not copied into a list. It is enumerated only in the deletion loop,
			// after the adds and updates above.
			var oldProvisioningProfiles = DeveloperPortal.GetProvisioningProfiles (team);
			var valid = new HashSet<int> ();
			var listedProfiles = new List<AppleProvisioningProfile> ();

			foreach (var platform in Platforms) {
				if (!HasAccessToPlatform (team, platform))
					continue;

				try {
					var profiles = await ListProvisioningProfilesForTeam (ctx, team, platform).ConfigureAwait (false);
					// here we set valid ids and collecting Provisioning profiles for containers
					profiles.ForEach (p =>
					{
						// A positive PrimaryKey means the profile is already stored, so it is
						// updated. Otherwise it is added, and its key is read afterwards.
						if (p.PrimaryKey > 0)
							DeveloperPortal.Update (p);
						else
							DeveloperPortal.Add (p);
						valid.Add (p.PrimaryKey);
					});
					// ctx.ProvisioningProfiles keeps the listed objects. Downloaded replacements
					// below are saved to the store and disk but do not replace entries in the
					// context.
					ctx.ProvisioningProfiles.AddRange (profiles);
					listedProfiles.AddRange (profiles);
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ($"Error getting a list of {platform.DisplayName} Team Provisioning Profiles: {ex.Message}");
				}
			}

			foreach (var profile in oldProvisioningProfiles) {
				if (!valid.Contains (profile.PrimaryKey))
					DeveloperPortal.Delete (profile);
			}

			if (skipDownloading)
				return;

			// downloading every profile whose data is empty
			// newly downloaded profile (downloadedProfile) is being used since it contains all required details (profile data).
			for (int i = 0; i < listedProfiles.Count; i++) {
				var profile = listedProfiles [i];

				try {
					// Only profiles whose ProfileData is null are downloaded. The downloaded
					// object, not the listed one, is saved, because it is the one carrying the
					// bytes.
					if (profile.ProfileData == null) {
						var downloadedProfile = await DownloadProvisioningProfile (ctx, team, profile).ConfigureAwait (false);
						if (downloadedProfile != null) {
							profile = downloadedProfile;
							DeveloperPortal.Update (profile);
							await SaveProvisioningProfile (profile).ConfigureAwait (false);
						}
					}
				} catch (AppleDeveloperServicesException ex) {
					LoggingService.LogWarning ($"Error downloading Provisioning Profile with UUID {profile.Uuid}: {ex}");
				}
			}
		}

		/// <summary>
		/// Deletes the profiles of the team from the DB that do not exist on disk.
		/// This is needed because we could potentially have some profiles on disk that we manually deleted
		/// by running "rm ~/Library/MobileDevice/Provisioning Profiles/*.mobileprovision" and these profiles
		/// were not deleted from DB.
		/// Team equality is done via Team ID. Team ID is defined on profile creation thus profiles
		/// created from other tools will include their Team IDs.
		/// </summary>
		/// <param name="team">The team that prefixes the profiles</param>
		static void PruneManuallyDeletedProfiles (AppleTeam team)
		{
			// Deletes stored profiles of this team that no installed provisioning file accounts
			// for. Installed files are matched to the team when their TeamIdentifierPrefix
			// contains team.Id, and a stored profile survives only if its Uuid is among those files'
			// UUIDs.
			var dbProfiles = DeveloperPortal.GetProvisioningProfiles (team);

			var existingProfileIds = new HashSet<string> ();
			foreach (MobileProvisionPlatform p in Enum.GetValues(typeof(MobileProvisionPlatform))) {
				// fetch all profiles for the team, regardless of their expiration date
				IList<MobileProvision> provisions = MobileProvisionIndex.GetMobileProvisions (p, true, false);
				// A substring test: any prefix containing the team id counts, whatever else it
				// contains.
				List<string> uuids = provisions.Where (prov => prov.TeamIdentifierPrefix.Contains (team.Id))
											   .Select(prov => prov.Uuid)
											   .ToList();
				existingProfileIds.UnionWith (uuids);
			}

			foreach (AppleProvisioningProfile profile in dbProfiles) {
				if (!existingProfileIds.Contains (profile.Uuid))
					DeveloperPortal.Delete (profile);
			}
		}

		/// <summary>
		/// Reads the developer, optionally refreshes teams, then runs the selected sync steps for
		/// the chosen team or all teams. Errors from one team are held back so the remaining teams
		/// still sync, and only the first one is rethrown after the loop.
		/// </summary>
		static async Task GetRequestedInfo (AppleDeveloperServicesContext ctx, AppleDeveloperServices.AppleDeveloperServiceActions actions)
		{
			// Always runs, whatever the actions, so a failing developer lookup stops the method
			// before any team work.
			ctx.Developer = await ViewDeveloper (ctx).ConfigureAwait (false);

			// Every List/Download value contains bit 1, so any of them makes this check pass and
			// teams are refreshed first.
			if (actions.HasFlag (AppleDeveloperServiceActions.ListTeams))
				await SyncAlotOfTeams (ctx).ConfigureAwait (false);

			List<AppleTeam> teams;
			// Picks at most one team using Equals against ctx.Teams. When nothing matches, the
			// list stays empty and no per-team step runs.
			if (ctx.SpecificTeam != null) {
				// if team is specified then perform actions on this team only.
				teams = new List<AppleTeam> ();
				foreach (var team in ctx.Teams) {
					if (team.Equals (ctx.SpecificTeam)) {
						teams.Add (team);
						break;
					}
				}
			}
			else {
				// otherwise perform actions on all teams.
				teams = ctx.Teams;
			}

			// See comment below
			Exception caught = null;

			foreach (var team in teams) {
				try {
					if (actions.HasFlag (AppleDeveloperServiceActions.ListDevices))
						await SyncAlotOfDevices (ctx, team).ConfigureAwait (false);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListAppIds))
						await SyncAlotOfAppIds (ctx, team).ConfigureAwait (false);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListMerchants))
						await SyncAlotOfMerchants (ctx, team).ConfigureAwait (false);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListShoeboxIds))
						await SyncAlotOfShoeboxes (ctx, team).ConfigureAwait (false);

					if (actions.HasFlag (AppleDeveloperServiceActions.ListApplicationGroups))
						await SyncAlotOfApplicationGroups (ctx, team).ConfigureAwait (false);

					// Inside the team loop, so root certificates are fetched once per team.
					if (actions.HasFlag (AppleDeveloperServiceActions.DownloadRootCerts))
						await DownloadRootCertificates (ctx).ConfigureAwait (false);

					// A bitwise test on 705, not HasFlag. Any action containing bit 1 passes it
					// and enters SyncAlotOfCertificates, which then does work only for the bits
					// that are really set.
					if ((actions & AppleDeveloperServiceActions.DownloadAllCertificates) != 0)
						await SyncAlotOfCertificates (ctx, team, actions).ConfigureAwait (false);

					// Listing never downloads profile content. DownloadProvisioningProfilesAsync
					// is the path that fills in content.
					if (actions.HasFlag (AppleDeveloperServiceActions.ListProvisioningProfiles))
						await SyncAlotOfProvisioningProfiles (ctx, team, skipDownloading:true).ConfigureAwait (false);

				} catch (Exception ex) {
					// Ignore errors from this specific AppleTeam, but save the
					// exception so we can rethrow it.
					//
					// With teams that we don't have the correct access to administer,
					// Apple will sometimes return errors, but the information we request
					// will still be in the output. This means that we don't want to simply
					// fail on the first error and miss the ones we could get.
					if (caught == null)
						caught = ex;
				}
			}

			// In effect we're only throwing the first encountered error
			if (caught != null)
				throw caught;
		}

		/// <summary>
		/// Polls viewDeveloper until the resultCode is not 8500. Code 0 is parsed with the
		/// context's user name and PassItemId, and any other code is thrown via ThrowResponseError.
		/// </summary>
		static async Task<AppleDeveloper> ViewDeveloper (AppleDeveloperServicesContext ctx)
		{
			var uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "viewDeveloper", AppleClientId);

			while (true) {
				PDictionary request = GenerateRequest ();
				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
				case 0:
					AppleDeveloper developer;

					if (!response.PropertyList.TryGetValue ("developer", out dict) || !AppleDeveloper.TryParse (dict, ctx.UserName, ctx.PassItemId, out developer))
						throw new Exception ("Failed to get the developer information for your Apple developer account.");

					return developer;
				// Thread.Sleep blocks the calling thread for 500 ms. There is no retry limit, so a
				// portal that keeps answering 8500 keeps this loop running.
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Returns every team dictionary that parses. The list is filled only on code 0, so 8500
		/// retries never leave partial entries in it.
		/// </summary>
		static async Task<List<AppleTeam>> ListTeams (AppleDeveloperServicesContext ctx)
		{
			var uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "listTeams", AppleClientId);
			var teams = new List<AppleTeam> ();

			while (true) {
				PDictionary request = GenerateRequest ();
				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PArray array;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("teams", out array))
						throw new Exception ("Failed to get a list of teams for your Apple developer account.");

					// OfType silently drops array entries that are not dictionaries, and
					// dictionaries that fail TryParse are skipped, so malformed teams vanish
					// instead of raising.
					foreach (PDictionary dict in array.OfType<PDictionary> ()) {
						AppleTeam team;

						if (!AppleTeam.TryParse (dict, out team))
							continue;

						teams.Add (team);
					}

					return teams;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Lists app ids for one team and platform. Code 4100 returns an empty list instead of an
		/// error, which the sync routine treats like a team with no ids.
		/// </summary>
		static async Task<List<AppleApp>> ListAppIdsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			// The platform is formatted through ToString into the path and again into
			// DTDK_Platform, so both carry the same text.
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listAppIds", AppleClientId);
			var appIds = new List<AppleApp> ();

			while (true) {
				PDictionary request = GenerateRequest (platform.ToString ());
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PArray array;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("appIds", out array))
						throw new Exception ("Failed to get a list of AppIds associated with your Apple developer account.");

					foreach (PDictionary dict in array.OfType<PDictionary> ()) {
						AppleApp appId;

						if (!AppleApp.TryParse (dict, team, out appId))
							continue;

						appIds.Add (appId);
					}

					return appIds;
				case 4100:
					// null/inconsistent state. This probably means AppIds do not enable the provided platform
					// ex: iOS for a Mac-only company
					return appIds;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Same polling pattern as ListAppIdsForTeam, reading applicationGroupList and parsing each
		/// entry against the team.
		/// </summary>
		static async Task<List<AppleAppGroup>> ListApplicationGroupsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listApplicationGroups", AppleClientId);
			var groups = new List<AppleAppGroup> ();

			while (true) {
				PDictionary request = GenerateRequest (platform.ToString ());
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PArray array;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("applicationGroupList", out array))
						throw new Exception ("Failed to get a list of Application Groups associated with your Apple developer account.");

					foreach (PDictionary dict in array.OfType<PDictionary> ()) {
						AppleAppGroup group;

						if (!AppleAppGroup.TryParse (dict, team, out group))
							continue;

						groups.Add (group);
					}

					return groups;
				case 4100:
					// null/inconsistent state. This probably means AppIds do not enable the provided platform
					// ex: iOS for a Mac-only company
					return groups;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task ListApplicationGroupsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListApplicationGroups).ConfigureAwait (false);
		}

		/// <summary>
		/// Lists up to 500 devices of one family through the JSON service and records CSRF headers
		/// for AppleDevice. A response without a "devices" key ends in ProcessCreateCertError,
		/// which always throws.
		/// </summary>
		static async Task<List<AppleDevice>> ListDevicesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, AppleDeviceFamily family)
		{
			if (team == null)
				throw new ArgumentNullException ("team");

			// Always built with the iOS platform, whatever device family is asked for. The family
			// only goes into the deviceClasses parameter.
			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, ApplePlatform.iOS, "device/listDevices");

			// Only page 1 with pageSize 500 is requested, so a family with more than 500 devices
			// is cut off at 500.
			var parameters = new Dictionary<string, string> {
				{ "teamId", team.Id }, // set team id
				{ "pageNumber", "1" }, // get the first page
				{ "pageSize", "500" }, // set amount of devices at once to the max value available to fetch everything at once
				{ "sort", "name=asc" }, // sort by name ascending
				{ "deviceClasses", family.ToAppleApiString() } // necessary for filtering
			};

			var devices = new List<AppleDevice> ();

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content).ConfigureAwait (false))
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				var json = JObject.Parse (responseBody);
				if (!json.TryGetValue ("devices", out var jsonDevices))
					ProcessCreateCertError (json);

				devices = JsonConvert.DeserializeObject<List<AppleDevice>> (jsonDevices.ToString ());
				// Stores tokens only the first time an AppleDevice entry is missing.
				// AddDeviceAsync relies on this call to get tokens before it posts.
				UpdateCsrfTokens (ctx, typeof (AppleDevice), response);
			}

			return devices;
		}
	
		/// <summary>
		/// Merchant ids are sent as the "OMC" actions and read from identifierList. Otherwise this
		/// follows the same polling and 4100 handling as the other plist lists.
		/// </summary>
		static async Task<List<AppleMerchant>> ListMerchantsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listOMCs", AppleClientId);
			var merchants = new List<AppleMerchant> ();

			while (true) {
				PDictionary request = GenerateRequest (platform.ToString ());
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PArray array;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("identifierList", out array))
						throw new Exception ("Failed to get a list of Merchant identifiers associated with your Apple developer account.");

					foreach (PDictionary dict in array.OfType<PDictionary> ()) {
						AppleMerchant merchant;

						if (!AppleMerchant.TryParse (dict, team, out merchant))
							continue;

						merchants.Add (merchant);
					}

					return merchants;
				case 4100:
					// null/inconsistent state. This probably means AppIds do not enable the provided platform
					// ex: iOS for a Mac-only company
					return merchants;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task ListMerchantsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListMerchants).ConfigureAwait (false);
		}

		/// <summary>
		/// Sends no platform: GenerateRequest gets null, so DTDK_Platform is left out and the URL
		/// uses the platform-less format.
		/// </summary>
		static async Task<List<AppleShoebox>> ListShoeboxIdsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "listShoeboxIds", AppleClientId);
			var shoeboxes = new List<AppleShoebox> ();

			while (true) {
				PDictionary request = GenerateRequest ();
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PArray array;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("shoeboxIdList", out array))
						throw new Exception ("Failed to get a list of PassBook Identifiers associated with your Apple developer account.");

					foreach (PDictionary dict in array.OfType<PDictionary> ()) {
						AppleShoebox shoebox;

						if (!AppleShoebox.TryParse (dict, team, out shoebox))
							continue;

						shoeboxes.Add (shoebox);
					}

					return shoeboxes;
				case 4100:
					// null/inconsistent state. This probably means AppIds do not enable the provided platform
					// ex: iOS for a Mac-only company
					return shoeboxes;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task ListShoeboxIdsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListShoeboxIds).ConfigureAwait (false);
		}

		/// <summary>
		/// Get a list of certificates for the specified team and save them to the local developer portal store.
		/// </summary>
		/// <param name="ctx">The Apple Developer Services context.</param>
		/// <returns>The task.</returns>
		/// <param name="team"> The team for the current context.</param>
		public static async Task ListCertificatesAsync (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			// Calls SyncAlotOfCertificates directly, without ViewDeveloper or team refresh, for
			// just this team. Actions = 705 allows every type and the deletion of unseen
			// certificates.
			await LoginAsync (ctx).ConfigureAwait (false);
			await SyncAlotOfCertificates (ctx, team, AppleDeveloperServiceActions.DownloadAllCertificates).ConfigureAwait (false);
		}

		public static async Task ListDevicesAsync (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			// Needs no developer info because device sync only uses the team, so no ViewDeveloper
			// call is made.
			await SyncAlotOfDevices (ctx, team).ConfigureAwait (false);
		}

        /// <summary>
        /// Get the Team Provisioning Profile by profile uuid from a Team Provisinig Profiles list.
        /// </summary>
        /// <param name="ctx">The Apple Developer Services context.</param>
        /// <returns>The task.</returns>
        /// <param name="team"> The team for the current context.</param>
        /// <param name="profile"> Profile with uuid.</param>
        public static async Task GetProvisioningProfileDetails (AppleDeveloperServicesContext ctx, AppleTeam team, AppleProvisioningProfile profile)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			// The TryParse result is not checked. Whatever it leaves in platform is passed on, and
			// the callee throws ArgumentNullException when that is null.
			ApplePlatform.TryParse (profile.Platform, out var platform);
			await GetProvisioningProfileDetails (team, profile, platform).ConfigureAwait (false);
		}

		/// <summary>
		/// Syncs a big alot of Team Provisioning Profiles. 
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">The Apple Developer Services context.</param>
		/// <param name="team"> The team for the current context.</param>
		public static async Task RefreshProvisioningProfilesAsync (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			// Lists and stores profiles but downloads no content. Use
			// DownloadProvisioningProfilesAsync when the files on disk must be written.
			await SyncAlotOfProvisioningProfiles (ctx, team, skipDownloading:true).ConfigureAwait (false);
		}

		/// <summary>
		/// Syncs a big alot of Team Provisioning Profiles and downloads the content of those that have none. 
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">The Apple Developer Services context.</param>
		/// <param name="team"> The team for the current context.</param> 
		public static async Task DownloadProvisioningProfilesAsync (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await SyncAlotOfProvisioningProfiles (ctx, team, skipDownloading:false).ConfigureAwait (false);
		}

		/// <summary>
		/// Downloads the content of a specific provisioning profile.
		/// </summary>
		/// <param name="ctx">The Apple Developer Services context.</param>
		/// <param name="team">The Team of the specified profile.</param>
		/// <param name="profile">The profile to be downloaded.</param>
		/// <returns>The task.</returns>
		public static async Task DownloadProvisioningProfileAsync (AppleDeveloperServicesContext ctx,
			AppleTeam team, AppleProvisioningProfile profile)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			// Returning null skips the store update and the file write. The passed profile is left
			// as it was.
			var downloadedProfile = await DownloadProvisioningProfile (ctx, team, profile).ConfigureAwait (false);
			if (downloadedProfile != null) {
				profile = downloadedProfile;
				DeveloperPortal.Update (profile);
				await SaveProvisioningProfile (profile).ConfigureAwait (false);
			}
		}

		/// <summary>
		/// Updates and regenerates a provisioning profile
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">Apple Developer Services context</param>
		/// <param name="profile">The profile to update.</param>
		/// <param name="certsToAdd">The certificates to add. Used for WatchKit support.</param>
		/// <param name="devicesToAdd">The devices to add. Used for any needed scnearios.</param>
		public static async Task UpdateProvisioningProfile (AppleDeveloperServicesContext ctx, AppleProvisioningProfile profile,
			IEnumerable<AppleCertificate> certsToAdd = null, IEnumerable<AppleDevice> devicesToAdd = null)
		{
			// DownloadProvisioningProfileAsync signs in again, so this path runs LoginAsync twice.
			await LoginAsync (ctx).ConfigureAwait (false);
			var regeneratedProfile = await RegenerateProvisioningProfile (ctx, profile, certsToAdd, devicesToAdd).ConfigureAwait (false);
			// The profile returned by the regenerate call is the one downloaded. It is paired with
			// the original profile's Team.
			await DownloadProvisioningProfileAsync(ctx, profile.Team, regeneratedProfile).ConfigureAwait (false);
		}

		/// <summary>
		/// Creates a provisioning profile.
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">Apple Developer Services context</param>
		/// <param name="app">The AppId for the provisioning profile</param>
		/// <param name="certs">The certificates to add. Used for WatchKit support.</param>
		/// <param name="devices">The devices to add. Used for any needed scnearios.</param>
		/// <param name="type">The type of the profile.</param>
		public static async Task CreateProvisioningProfileAsync (AppleDeveloperServicesContext ctx, AppleApp app,
			IEnumerable<AppleCertificate> certs, IEnumerable<AppleDevice> devices, AppleProfileType type)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			// ctx.CreatedProfile receives the object returned by the create call, not the
			// downloaded copy that was saved to the store and disk.
			AppleProvisioningProfile newProfile = await CreateProvisioningProfile (ctx, app, certs, devices, type);
			await DownloadProvisioningProfileAsync (ctx, app.Team, newProfile).ConfigureAwait (false);
			ctx.CreatedProfile = newProfile;
		}


		/// <summary>
		/// Creates a signing certificate with the specified developer.
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">Apple Developer Services context</param>
		/// <param name="team">Team Provisioning Team</param>
		/// <param name="type">The certificate type.</param>
		public static async Task CreateNewCertificate (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			// Get the developer info
			ctx.Developer = await ViewDeveloper (ctx).ConfigureAwait (false);

			// Needs ctx.Developer from the line above, because the CSR subject uses the
			// developer's first name, last name and email.
			var certificateInfo = await CreateCertificate (ctx, team, type).ConfigureAwait (false);

			// ... and download the resulting development certificate
			ctx.CreatedCertificate = await DownloadCertificate (ctx, team, type, certificateInfo.Item1.Id).ConfigureAwait (false);
			// Attach the private key
			ctx.CreatedCertificate = ctx.CreatedCertificate.CopyWithPrivateKey ((RSA) certificateInfo.Item2);

			// Import cert and private key
			var password = Guid.NewGuid ();
			// The certificate and its in-memory private key are packed into a P12 under a random
			// GUID password. That password exists only for this export and the import right after
			// it.
			var p12data = ctx.CreatedCertificate.ExportAsP12 (password.ToString (), $"{ctx.Developer.FirstName} {ctx.Developer.LastName}");

			lock (staticLock) {
				Security.SecIdentity.Import (p12data, password.ToString ());
			}
			// Re-syncs all certificate types for the team, so the new certificate reaches the
			// store and ctx.Certificates through the normal list path.
			await SyncAlotOfCertificates (ctx, team, AppleDeveloperServiceActions.DownloadAllCertificates).ConfigureAwait (false);
		}

		/// <summary>
		/// Submits a fresh CSR and returns the portal's certificate request together with the
		/// private key generated for it. The private key is returned only in this tuple and is
		/// never sent.
		/// </summary>
		static async Task<Tuple<AppleCertificate, AsymmetricAlgorithm>> CreateCertificate (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type)
		{
			if (team == null)
				throw new ArgumentNullException ("team");
			if (type == null)
				throw new ArgumentNullException ("type");

			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, type.Platform, "certificate/submitCertificateRequest");
			// The CSR subject is the developer's full name with country "US" and the account
			// email.
			var csrAndPrivatKey = AppleCertificate.CreateCertSigningRequest ($"{ctx.Developer.FirstName} {ctx.Developer.LastName}",
				"US", ctx.Developer.Email);

			var parameters = new Dictionary<string, string> {
				// these are our needed parameters
				{"teamId", team.Id },
				{"type", type.ToString () },
				{"csrContent", csrAndPrivatKey.Request },

				// just some dummy default data, since they don't mean or make any difference		
				{"machineName", Foundation.NSHost.Current.LocalizedName},
				{"machineId", Guid.NewGuid().ToString()}
			};

			// CSRF headers are needed for this POST. If none are cached for AppleCertificate, a
			// list call is made just for its side effect of caching them, and the listed
			// certificates are discarded.
			if (!ctx.CsrfTokens.ContainsKey (typeof (AppleCertificate)) || ctx.CsrfTokens [typeof (AppleCertificate)] == null)
				await ListCertsForTeam (ctx, team, type.Platform, type).ConfigureAwait (false);

			var content = new FormUrlEncodedContent (parameters);
			IDictionary<string, string> headers = ctx.CsrfTokens [typeof (AppleCertificate)];

			var parametersString = await content.ReadAsStringAsync ().ConfigureAwait (false);

			// Create the new development certificate
			var response = await Request (HttpMethod.Post, uri, content, headers).ConfigureAwait (false);

			AppleCertificate certificate;
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				var json = JObject.Parse (responseBody);

				// ProcessCreateCertError always throws, so the line after this check runs only
				// when certRequest was present.
				if (!json.TryGetValue ("certRequest", out var certificateRequest))
					ProcessCreateCertError (json);

				certificate = JsonConvert.DeserializeObject<AppleCertificate> (certificateRequest.ToString ());
			}

			response.Dispose ();

			return new Tuple<AppleCertificate, AsymmetricAlgorithm> (certificate, csrAndPrivatKey.PrivateKey);
		}

		/// <summary>
		/// Always throws. resultCode 7460 gets a fixed message about the certificate limit.
		/// Otherwise the message is the userString, or null when that key is missing.
		/// </summary>
		static void ProcessCreateCertError (JObject responseJson)
		{
			if (responseJson.TryGetValue ("resultCode", out var errCode) && errCode.ToString () == "7460")
				throw new Exception ("You reached the limit for certificates of this type. Revoke an old certificate to make room for a new one.");

			responseJson.TryGetValue ("userString", out var errString);
			throw new Exception (errString?.ToString ());
		}

		/// <summary>
		/// Fetches the issued certificate's bytes by id with a GET and parses them as
		/// X509Certificate2. Parse failures become a plain Exception carrying the
		/// CryptographicException message.
		/// </summary>
		static async Task<X509Certificate2> DownloadCertificate (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type, string certificateId)
		{
			if (team == null)
				throw new ArgumentNullException ("team");
			if (type == null)
				throw new ArgumentNullException ("type");
			if (string.IsNullOrEmpty (certificateId))
				throw new ArgumentNullException ("certificateId");

			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, type.Platform, "certificate/downloadCertificateContent");
			var parameters = new Dictionary<string, string> {
				{ "teamId", team.Id },
				{ "certificateId", certificateId},
				{ "type", type.ToString () }
			};

			// The form content is used only to URL-encode the parameters into a query string for
			// the GET. Example: teamId=T&certificateId=C&type=X.
			using (var content = new FormUrlEncodedContent (parameters)) {
				var parametersString = await content.ReadAsStringAsync ().ConfigureAwait (false);
				uri = $"{uri}?{parametersString}";
			}

			var response = await Request (HttpMethod.Get, uri).ConfigureAwait (false);
			if (!response.IsSuccessStatusCode) {
				response.Dispose ();
				throw new Exception ($"Failed to download certificate with ID: {certificateId}");
			}

			X509Certificate2 certificate;
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var memoryStream = new MemoryStream ()) {
				stream.CopyTo (memoryStream);

				var rawData = memoryStream.ToArray ();
				try {
					certificate = new X509Certificate2 (rawData);
				} catch (CryptographicException ex) {
					throw new Exception ($"Failed to convert Apple Developer portal response to valid certificate. Reason: {ex.Message}");
				}
			}

			response.Dispose ();
			return certificate;
		}

		/// <summary>
		/// Wraps a single type in an array for the multi-type overload.
		/// </summary>
		static async Task<List<AppleCertificate>> ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, AppleCertificate.CertificateType certificateType)
		{
			return await ListCertsForTeam (ctx, team, platform, new [] { certificateType }).ConfigureAwait (false);
		}

		/// <summary>
		/// Lists certificates of the given types for one team through the JSON service and caches
		/// CSRF headers for AppleCertificate on success.
		/// </summary>
		static async Task<List<AppleCertificate>> ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform,
			IEnumerable<AppleCertificate.CertificateType> certificateTypes)
		{
			if (team == null)
				throw new ArgumentNullException ("team");
			if (platform == null)
				throw new ArgumentNullException ("platform");
			if (certificateTypes == null)
				throw new ArgumentNullException ("certificateTypes");

			var certificates = new List<AppleCertificate> ();
			
			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, platform, "certificate/listCertRequests");

			// Types are joined with commas using each CertificateType's ToString. Only page 1 of
			// up to 500 entries is requested.
			var parameters = new Dictionary<string, string> {
				{ "teamId", team.Id }, // set team id
				{ "types", string.Join (",", certificateTypes) }, // necessary for filtering
				{ "sort", "certRequestStatusCode=asc" }, // sort by validity
				{ "pageNumber", "1" }, // get the first page
				{ "pageSize", "500" } // set amount of certificates at once to the max value available to fetch everything at once
			};

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content).ConfigureAwait (false))
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();

				var json = JObject.Parse (responseBody);

				// When certRequests is missing, the portal's userString is used as the message
				// when present, and otherwise a message naming the team.
				if (!json.TryGetValue ("certRequests", out var certificateRequests)) {
					json.TryGetValue ("userString", out var userString);

					throw new Exception (userString == null ?
						$"Failed to list certificates for team: {team.Name}. Returned JSON has no required information." :
						userString.ToString ());
				}

				certificates = JsonConvert.DeserializeObject<List<AppleCertificate>> (certificateRequests.ToString ());
				UpdateCsrfTokens (ctx, typeof (AppleCertificate), response);
			}

			return certificates;
		}

		/// <summary>
		/// Builds a header dictionary from the response's csrf and csrf_ts values, joining repeated
		/// values with commas. It stores the dictionary only when the context has no entry for that
		/// entity type.
		/// </summary>
		static void UpdateCsrfTokens (AppleDeveloperServicesContext ctx, Type appleEntity, HttpResponseMessage response)
		{
			var tokens = new Dictionary<string, string> ();
			if (response.Headers.TryGetValues ("csrf", out var headerValues))
				tokens ["csrf"] = string.Join (",", headerValues);
			if (response.Headers.TryGetValues ("csrf_ts", out headerValues))
				tokens ["csrf_ts"] = string.Join (",", headerValues);

			// The first tokens captured for a type are kept for the rest of the context's life. An
			// empty dictionary is stored as well when both headers are missing, and the callers'
			// null checks then never fetch again.
			if (!ctx.CsrfTokens.TryGetValue (appleEntity, out var csrfToken))
				ctx.CsrfTokens [appleEntity] = tokens;
		}

		/// <summary>
		/// Fetches one profile's certificates and devices and writes them onto the passed profile
		/// in place. Other fields on the profile are not changed.
		/// </summary>
		static async Task GetProvisioningProfileDetails (AppleTeam team, AppleProvisioningProfile profile, ApplePlatform platform)
		{
			if (team == null)
				throw new ArgumentNullException ("team");
			if (profile == null)
				throw new ArgumentNullException ("profile");
			if (platform == null)
				throw new ArgumentNullException ("platform");

			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, platform, "profile/getProvisioningProfile");
			var parameters = new Dictionary<string, string> {
				// actions params
				{ "teamId", team.Id },
				{ "provisioningProfileId", profile.Id }
			};

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content).ConfigureAwait (false))
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				var json = JObject.Parse (responseBody);

				if (!json.TryGetValue ("provisioningProfile", out var profileData)) {
					json.TryGetValue ("userString", out var userString);
					throw new Exception (userString == null ?
						$"Failed to get additional details for profile: {profile.Name}. Returned JSON has no required information." :
						userString.ToString ());
				}

				var profileWithDetails = JsonConvert.DeserializeObject<AppleProvisioningProfile> (profileData.ToString ());
				// assign required content

				profile.Certificates = profileWithDetails.Certificates;
				profile.Devices = profileWithDetails.Devices;
			}
		}

		/// <summary>
		/// Makes a one-item profile list request only to capture CSRF headers for
		/// AppleProvisioningProfile. The body is never read, so pageSize 1 keeps the response
		/// small.
		/// </summary>
		static async Task GetCsrfTokensForProfiles (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, platform, "profile/listProvisioningProfiles");
			var parameters = new Dictionary<string, string> {
				{ "teamId", team.Id }, // set team id
				{ "pageNumber", "1" }, // get the first page
				{ "pageSize", "1" },
				{ "sort", "name=asc" } // sort by name ascending
			};

			var profiles = new List<AppleProvisioningProfile> ();

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content).ConfigureAwait (false)) {
				if (!response.IsSuccessStatusCode)
					throw new Exception ($"Failed to list provisioning profiles for team: {team.Name}.");

				UpdateCsrfTokens (ctx, typeof (AppleProvisioningProfile), response);
			}
		}

		/// <summary>
		/// Lists profiles through the plist endpoint, including inactive ones. Profiles whose
		/// ManagingApp matches the literal checked below are left out, so they are never stored or
		/// deleted by the sync.
		/// </summary>
		static async Task<List<AppleProvisioningProfile>> ListProvisioningProfilesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listProvisioningProfiles", AppleClientId);
			var profiles = new List<AppleProvisioningProfile> ();

			while (true) {
				PDictionary request = GenerateRequest (platform.ToString ());
				request.Add ("includeInactiveProfiles", new PBoolean (true));
				request.Add ("onlyCountLists", new PBoolean (true));
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PArray array;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("provisioningProfiles", out array))
						throw new Exception ("Failed to get a list of provisioning profiles associated with your Apple developer account.");

					foreach (PDictionary dict in array.OfType<PDictionary> ()) {
						AppleProvisioningProfile profile;

						if (!AppleProvisioningProfile.TryParse (dict, team, out profile))
							continue;

						// check and skip Xcode managed profiles
						if (profile.ManagingApp == "Xcode") {
							continue;
						}

						profiles.Add (profile);
					}

					return profiles;
				case 4100:
					// null/inconsistent state. This probably means Profiles do not enable the provided platform
					// ex: iOS for a Mac-only company
					return profiles;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Downloads one profile by id for its own Platform string and returns a newly parsed
		/// object. The passed profile is not modified.
		/// </summary>
		static async Task<AppleProvisioningProfile> DownloadProvisioningProfile (AppleDeveloperServicesContext ctx, AppleTeam team, AppleProvisioningProfile profile)
		{
			if (ctx == null)
				throw new ArgumentNullException (nameof (ctx));
			if (team == null)
				throw new ArgumentNullException (nameof (team));
			if (profile == null)
				throw new ArgumentNullException (nameof (profile));

			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, profile.Platform, "downloadProvisioningProfile", AppleClientId);

			while (true) {
				PDictionary request = GenerateRequest (profile.Platform);
				request.Add ("provisioningProfileId", new PString (profile.Id));
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("provisioningProfile", out dict) || !AppleProvisioningProfile.TryParse (dict, team, out var downloaded))
						throw new Exception ("Failed to download the requested provisioning profile associated with your Apple developer account.");
					
					return downloaded;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Writes the profile's bytes to the provisioning profile directory as UUID plus extension,
		/// creating the directory if needed. Missing ProfileData is rejected before any file is
		/// touched.
		/// </summary>
		static async Task SaveProvisioningProfile (AppleProvisioningProfile profile)
		{
			if (profile == null)
				throw new ArgumentNullException ("profile");

			if (profile.ProfileData == null)
				throw new Exception ("Can't save empty profile. Make sure to download profile's content first.");

			// Only the exact lowercase "mac" gets the Mac extension. Any other value, including
			// "MAC", is saved as a mobile provision.
			var extension = profile.Platform == "mac" ? ".provisionprofile" : ".mobileprovision";

			if (!Directory.Exists (MobileProvision.ProfileDirectory))
				Directory.CreateDirectory (MobileProvision.ProfileDirectory);

			var path = Path.Combine (MobileProvision.ProfileDirectory, profile.Uuid + extension);

			// Resetting attributes, such as read-only, lets FileMode.Create overwrite a profile
			// that already exists.
			if (File.Exists (path))
				File.SetAttributes (path, FileAttributes.Normal);

			using (var stream = new FileStream (path, FileMode.Create, FileAccess.Write)) {
				await stream.WriteAsync (profile.ProfileData, 0, profile.ProfileData.Length).ConfigureAwait (false);
				stream.Flush ();
			}
		}

		/// <summary>
		/// Regenerates a profile with its current certificates and devices plus the ones given. The
		/// passed profile is changed in place and the portal's new profile is returned.
		/// </summary>
		static async Task<AppleProvisioningProfile> RegenerateProvisioningProfile (AppleDeveloperServicesContext ctx, AppleProvisioningProfile profile,
			IEnumerable<AppleCertificate> certs, IEnumerable<AppleDevice> devices)
		{
			if (profile == null)
				throw new ArgumentNullException ("profile");

			// The platform is lowercased for this path, while other JSON calls format
			// ApplePlatform values directly.
			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, profile.Platform.ToLowerInvariant (), "profile/regenProvisioningProfile");
			var parameters = new Dictionary<string, string> {
				// actions params
				{ "teamId", profile.Team.Id }, //set team id
				{ "provisioningProfileId", profile.Id },
				{ "provisioningProfileName", profile.Name },
				{ "appIdId", profile.App.Id },
				{ "distributionType", profile.Type.DistributionType.ToString() }
			};

			if (!string.IsNullOrEmpty (profile.Type.Platform.SubPlatform))
				parameters.Add ("subPlatform", profile.Type.Platform.SubPlatform);

			// When either list is missing, the details call fills both lists first, so AddRange
			// below has lists to work on.
			if (profile.Certificates == null || profile.Devices == null) {
				await GetProvisioningProfileDetails (profile.Team, profile, profile.Type.Platform).ConfigureAwait (false);
			}

			var certIdsString = string.Empty;
			// The given items are appended to the profile's own lists without removing duplicates.
			// Example: existing A,B plus C gives certificateIds "A,B,C". Adding B again gives
			// "A,B,B".
			if (certs != null)
				profile.Certificates.AddRange (certs);
			var certIdsList = profile.Certificates.Select (cert => cert.Id).ToList ();
			certIdsString = string.Join (",", certIdsList);
			parameters.Add ("certificateIds", certIdsString);

			var deviceIdsString = string.Empty;
			if (devices != null)
				profile.Devices.AddRange (devices);
			var deviceIdsList = profile.Devices.Select (device => device.Id).ToList ();
			deviceIdsString = string.Join (",", deviceIdsList);
			parameters.Add ("deviceIds", deviceIdsString);

			// Cached profile CSRF headers are reused. Otherwise a one-item list call fetches them
			// for the profile's team and platform.
			if (!ctx.CsrfTokens.ContainsKey (typeof (AppleProvisioningProfile)) || ctx.CsrfTokens [typeof (AppleProvisioningProfile)] == null)
				await GetCsrfTokensForProfiles (ctx, profile.Team, profile.Type.Platform).ConfigureAwait (false);

			IDictionary<string, string> headers = ctx.CsrfTokens [typeof (AppleProvisioningProfile)];

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content, headers).ConfigureAwait (false))
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				var json = JObject.Parse (responseBody);

				if (!json.TryGetValue ("provisioningProfile", out var provisioningProfileToken)) {
					json.TryGetValue ("userString", out var userString);
					throw new Exception (userString?.ToString ());
				}

				var provisioningProfile = JsonConvert.DeserializeObject<AppleProvisioningProfile> (provisioningProfileToken.ToString ());
				return provisioningProfile;
			}
		}

		/// <summary>
		/// Creates a profile for an app id with optional certificate and device lists and returns
		/// the portal's profile. The caller downloads its content afterwards.
		/// </summary>
		static async Task<AppleProvisioningProfile> CreateProvisioningProfile (AppleDeveloperServicesContext ctx, AppleApp app,
			IEnumerable<AppleCertificate> certs, IEnumerable<AppleDevice> devices, AppleProfileType profileType)
		{
			if (app == null)
				throw new ArgumentNullException ("app");
			if (profileType == null)
				throw new ArgumentNullException ("profileType");

			// The app's Platform string must parse to an ApplePlatform, because the URL and the
			// CSRF lookup both need it.
			if (!ApplePlatform.TryParse (app.Platform, out var platform))
				throw new Exception ("Failed to parse appId's platform");
			
			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, platform, "profile/createProvisioningProfile");

			var certIdsString = string.Empty;
			if (certs != null) {
				var certIdsList = certs.Select (cert => cert.Id).ToList ();
				certIdsString = string.Join (",", certIdsList);
			}

			var deviceIdsString = string.Empty;
			if (devices != null) {
				var deviceIdsList = devices.Select (device => device.Id).ToList ();
				deviceIdsString = string.Join (",", deviceIdsList);
			}

			// The name is a fixed prefix, the app name, and "Development" or "Distribution" taken
			// from the profile type's distribution type.
			var parameters = new Dictionary<string, string> {
				// actions params
				{ "teamId", app.Team.Id }, // set team id
				{ "provisioningProfileName", $"Visual Studio: {app.Name} {(profileType.DistributionType == ProfileDistributionType.Development ? "Development" : "Distribution")}" },
				{ "appIdId", app.Id }, // The iTunes app identifier, encrypted, retrieved when the identifier is created, but can be retrieved later by listing all app ids
				{ "distributionType", profileType.DistributionType.ToString() },
			};

			// An empty id list omits the parameter entirely instead of sending an empty value.
			if (!string.IsNullOrEmpty (certIdsString))
				parameters.Add ("certificateIds", certIdsString);

			if (!string.IsNullOrEmpty (deviceIdsString))
				parameters.Add ("deviceIds", deviceIdsString);

			if (!string.IsNullOrEmpty (profileType.Platform.SubPlatform))
				parameters.Add ("subPlatform", profileType.Platform.SubPlatform);

			if (!ctx.CsrfTokens.ContainsKey (typeof (AppleProvisioningProfile)) || ctx.CsrfTokens [typeof (AppleProvisioningProfile)] == null)
				await GetCsrfTokensForProfiles (ctx, app.Team, platform).ConfigureAwait (false);

			IDictionary<string, string> headers = ctx.CsrfTokens [typeof (AppleProvisioningProfile)];

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content, headers).ConfigureAwait (false))
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				var json = JObject.Parse (responseBody);

				if (!json.TryGetValue ("provisioningProfile", out var provisioningProfileToken)) {
					json.TryGetValue ("userString", out var userString);
					throw new Exception (userString?.ToString ());
				}

				return JsonConvert.DeserializeObject<AppleProvisioningProfile> (provisioningProfileToken.ToString ());
			}
		}

		/// <summary>
		/// Download Team Provisioning Profile regardless of profile state (valid profile or missing)
		/// </summary>
		static async Task<AppleProvisioningProfile> DownloadTeamProvisioningProfile (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			// Requests the team profile for one app id through the plist endpoint. It is not
			// written to the store or to disk here, and AddAppIdAsync discards the returned
			// object.
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "downloadTeamProvisioningProfile", AppleClientId);
			var team = app.Team;

			while (true) {
				PDictionary request = GenerateRequest (app.Platform);
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("provisioningProfile", out dict) || !AppleProvisioningProfile.TryParse (dict, team, out var downloaded))
						throw new Exception ("Failed to download the requested team provisioning profile associated with your Apple developer account.");

					return downloaded;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Downloads minimal things required for building STORE + ADHOC things with proper provisioning profiles.
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">The Apple Developer Services context.</param>
		public static async Task DownloadMinimalThingsAsync (AppleDeveloperServicesContext ctx)
		{
			// Actions 61 covers teams, devices, merchants, shoebox ids and application groups. Its
			// only certificate bit is bit 1, so certificate sync runs without requests and no
			// profiles are listed.
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.DownloadMinimalThings).ConfigureAwait (false);
		}

		/// <summary>
		/// Gets all things available in the iOS provisioning portal.
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">The Apple Developer Services context.</param>
		public static async Task DownloadAllTheThingsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			// Actions 8191 covers every List/Download step, including root certificates per team
			// and every certificate type, while profiles are still listed without their content.
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.DownloadAllTheThings).ConfigureAwait (false);
		}

		#region Application Groups
		/// <summary>
		/// Adds the application group for team.
		/// </summary>
		static async Task<AppleAppGroup> AddApplicationGroupForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			// Creates an application group through the plist endpoint and parses the result from
			// the omcId key of the response against the team.
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addApplicationGroup", AppleClientId);

			while (true) {
				PDictionary request = GenerateRequest (platform);
				request.Add ("identifier", new PString (identifier));
				request.Add ("name", new PString (name));
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("omcId", out dict) || !AppleAppGroup.TryParse (dict, team, out var added))
						throw new Exception ("Failed to add the merchant to your Apple developer account.");

					return added;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Refreshes the application group list first and reuses a group with the same team Id and
		/// identifier, so repeated calls do not create duplicates. Only when none matches is a new
		/// group created.
		/// </summary>
		public static async Task AddApplicationGroupAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			// Technically, our hands are tied on setting these. We cannot
			// edit them. Therefore, it is important that we do not assume
			// they should look a certain way, but look up the correct state
			// and default to it if something already exists. This will prevent
			// users from having extraneous AppGroups every time they create/update
			// a Universal application.
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListApplicationGroups).ConfigureAwait (false);

			// Does the AppGroup already exist?
			foreach (var group in ctx.ApplicationGroups) {
				// Matching ignores name and platform. An existing group with the identifier is
				// returned even if its name differs from the requested one.
				if (group.Team.Id == team.Id && group.Identifier == identifier) {
					ctx.AddedApplicationGroup = group;
					return;
				}
			}

			ctx.AddedApplicationGroup = await AddApplicationGroupForTeam (ctx, team, platform, name, identifier).ConfigureAwait (false);
		}
		#endregion

		#region Application Group assignment
		/// <summary>
		/// Replaces or sets the app id's groups in one call using a comma-joined list of group Ids.
		/// Success returns nothing, and no local store is updated.
		/// </summary>
		static async Task AssignApplicationGroupsToAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "assignApplicationGroupsToAppId", AppleClientId);
			var identifiers = string.Join (",", groups.Select (group => group.Id));

			while (true) {
				PDictionary request = GenerateRequest (app.Platform);
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("applicationGroups", new PString (identifiers));
				request.Add ("teamId", new PString (app.Team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);

				switch (response.ErrorCode) {
				case 0:
					return;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task AssignApplicationGroupsToAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await AssignApplicationGroupsToAppId (ctx, app, groups).ConfigureAwait (false);
		}
		#endregion

		#region Devices
        /// <summary>
        /// Registers one device for a team with the JSON service, then adds or updates it in the
        /// store and sets ctx.AddedDevice. Null arguments are rejected before signing in.
        /// </summary>
        public static async Task AddDeviceAsync(AppleDeveloperServicesContext ctx, AppleTeam team, AppleDevice device)
        {
			if (team == null)
				throw new ArgumentNullException ("team");

			if (device == null)
				throw new ArgumentNullException ("device");

			await LoginAsync (ctx).ConfigureAwait (false);
			var uri = string.Format (AppleWebRequestServiceAccountUriFormat, AppleProtocolVersion, ApplePlatform.iOS, "device/addDevices");

			var parameters = new Dictionary<string, string> {
				{ "teamId", team.Id }, // set team id
				{ "deviceClasses", device.Family.ToAppleApiString() },
				{ "deviceNumbers", device.SerialNumber}, // UDID
				{ "deviceNames", device.Name},
				{ "register", "signle"}
			};

			// When no device CSRF headers are cached, a device list for this device's family is
			// made just to cache them.
			if (!ctx.CsrfTokens.ContainsKey (typeof (AppleDevice)) || ctx.CsrfTokens [typeof (AppleDevice)] == null)
				await ListDevicesForTeam (ctx, team, device.Family).ConfigureAwait (false);

			IDictionary<string, string> headers = ctx.CsrfTokens [typeof (AppleDevice)];

			using (var content = new FormUrlEncodedContent (parameters))
			using (var response = await Request (HttpMethod.Post, uri, content, headers).ConfigureAwait (false))
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false))
			using (var streamReader = new StreamReader (stream)) {
				string responseBody = streamReader.ReadToEnd ();
				var json = JObject.Parse (responseBody);

				json.TryGetValue ("devices", out var addedDevice);

                // Only the first device in the returned list is used, even if the response holds
                // several.
                device = addedDevice == null ? null : JsonConvert.DeserializeObject<List<AppleDevice>>(addedDevice.ToString())?.FirstOrDefault();
				if (device == null) {
					// The first entry's validationUserMessage is added to the exception message,
					// so the portal's reason reaches the user.
					if (json.TryGetValue ("validationMessages", out var validationMessages)) {
						var erroMessage = validationMessages.First.Value<string> ("validationUserMessage");
						throw new Exception ($"Failed to add new device for team: {team.Name}. {erroMessage}");
					}
					throw new Exception ($"Failed to add new device for team: {team.Name}. Returned JSON has no required information.");
				}

				device.ZTeam = team.PrimaryKey;
						
				// Looks the device up in the whole store by Id, not within the team snapshot that
				// the sync routines use.
				var deviceInDB = DeveloperPortal.GetDeviceById (device.Id);
				if (deviceInDB == null) {
					DeveloperPortal.Add (device);
				} else {
					DeveloperPortal.Update (device);
				}

				ctx.AddedDevice = device;
			}
		}
		#endregion

		#region Merchants
		/// <summary>
		/// Adds the merchant for team.
		/// </summary>
		static async Task<AppleMerchant> AddMerchantForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			// Creates a merchant id through the plist "addOMC" action and parses the result from
			// the omcId key against the team.
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addOMC", AppleClientId);

			while (true) {
				PDictionary request = GenerateRequest (platform);
				request.Add ("identifier", new PString (identifier));
				request.Add ("name", new PString (name));
				request.Add ("teamId", new PString (team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
					case 0:
						if (!response.PropertyList.TryGetValue ("omcId", out dict) || !AppleMerchant.TryParse (dict, team, out var added))
							throw new Exception ("Failed to add the merchant to your Apple developer account.");

						return added;
					case 8500:
						// throttle and try again
						Thread.Sleep (500);
						break;
					default:
						ThrowResponseError (response);
						break;
				}
			}
		}

		/// <summary>
		/// Lists merchants first and reuses one with the same team Id and identifier. Only when
		/// none matches is a new merchant created.
		/// </summary>
		public static async Task AddMerchantAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			// Technically, our hands are tied on setting these. We cannot
			// edit them. Therefore, it is important that we do not assume
			// they should look a certain way, but look up the correct state
			// and default to it if something already exists.
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListMerchants).ConfigureAwait (false);

			// Does the Merchant already exist?
			foreach (var merchant in ctx.Merchants) {
				if (merchant.Team.Id == team.Id && merchant.Identifier == identifier) {
					ctx.AddedMerchant = merchant;
					return;
				}
			}

			ctx.AddedMerchant = await AddMerchantForTeam (ctx, team, platform, name, identifier).ConfigureAwait (false);
		}
		#endregion

		#region Merchant assignment
		/// <summary>
		/// Links the app id to the merchants in one call using their comma-joined Ids. The local
		/// store is not changed.
		/// </summary>
		static async Task AddMerchantsForAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addOMCsForAppId", AppleClientId);
			var identifiers = string.Join (",", merchants.Select (merchant => merchant.Id));

			while (true) {
				PDictionary request = GenerateRequest (app.Platform);
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("omcIds", new PString (identifiers));
				request.Add ("teamId", new PString (app.Team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);

				switch (response.ErrorCode) {
					case 0:
						return;
					case 8500:
						// throttle and try again
						Thread.Sleep (500);
						break;
					default:
						ThrowResponseError (response);
						break;
				}
			}
		}

		public static async Task AddMerchantsForAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await AddMerchantsForAppId (ctx, app, merchants).ConfigureAwait (false);
		}
		#endregion

		#region App Ids
		/// <summary>
		/// Add App ID on Apple Developer Portal.
		/// </summary>
		static async Task<AppleApp> AddAppId (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			// Creates an explicit app id with an empty entitlements array through the plist
			// endpoint and returns the parsed app id for the same team.
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addAppId", AppleClientId);

			while (true) {
				PDictionary request = GenerateRequest (app.Platform);
				request.Add ("type", new PString ("explicit"));
				request.Add ("name", new PString ($"Visual Studio: {app.Name}"));
				request.Add ("appIdName", new PString (app.Name));
				request.Add ("entitlements", new PArray ());
				request.Add ("identifier", new PString (app.Identifier));
				request.Add ("teamId", new PString (app.Team.Id));

				PlistResponse response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("appId", out dict) || !AppleApp.TryParse (dict, app.Team, out var added))
						throw new Exception ("Failed to add the specified AppId to your Apple developer account.");

					return added;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Adds the App ID to Apple Developer Portal, but only if it does not exist. Downloads it's team provisioning profile afterwards.
		/// </summary>
		/// <returns>The task.</returns>
		/// <param name="ctx">Context.</param>
		/// <param name="app">App.</param>
		public static async Task AddAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			// Reuses an app id already listed for the same team key, platform and identifier, or
			// creates one. Either way it then requests the team provisioning profile for
			// ctx.UpdatedApp.
			bool exists = false;
			
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListAppIds).ConfigureAwait (false);

			foreach (var remoteApp in ctx.Apps) {
				// Matching compares ZTeam keys, so the passed app must carry the store key of its
				// team to match a listed one.
				if (remoteApp.ZTeam == app.ZTeam && remoteApp.Platform == app.Platform && remoteApp.Identifier == app.Identifier) {
					ctx.UpdatedApp = remoteApp;
					exists = true;
					break;
				}
			}

			if (!exists) {
				ctx.UpdatedApp = await AddAppId (ctx, app).ConfigureAwait (false);
			}

			await DownloadTeamProvisioningProfile (ctx, ctx.UpdatedApp).ConfigureAwait (false);
		}

		/// <summary>
		/// Sets one feature on an app id. Unchanged Boolean or String values return the passed app
		/// with no request, code 9310 also returns it, and other successes return the newly parsed
		/// app id.
		/// </summary>
		static async Task<AppleApp> UpdateAppId (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "updateAppId", AppleClientId);

			// The shortcut covers only Boolean and String values of the same type as the current
			// one. Any other type is always sent.
			if (feature != null) {
				var currentValue = app.Features.Where (x => x.Key == feature).Select (x => x.Value).FirstOrDefault ();
				if (currentValue != null && currentValue.Type == value.Type) {
					switch (value.Type) {
					case PObjectType.Boolean:
						if (((PBoolean) currentValue).Value == ((PBoolean) value).Value)
							return app;
						break;
					case PObjectType.String:
						if (((PString) currentValue).Value == ((PString) value).Value)
							return app;
						break;
					}
				}
			}

			while (true) {
				PDictionary request = GenerateRequest (app.Platform);
				// The feature name is the request key and a clone of the value is sent, so the
				// caller's PObject is not attached to this request.
				request.Add (feature, value.Clone ());
				request.Add ("appIdId", new PString (app.Id));
				request.Add ("teamId", new PString (app.Team.Id));

				PlistResponse response = await RequestPlist(ctx, uri, request).ConfigureAwait (false);
				PDictionary dict;

				switch (response.ErrorCode) {
				case 0:
					if (!response.PropertyList.TryGetValue ("appId", out dict) || !AppleApp.TryParse (dict, app.Team, out var updated))
						throw new Exception ("Failed to update the specified AppId associated with your Apple developer account.");

					return updated;
				case 8500:
					// throttle and try again
					Thread.Sleep (500);
					break;
				case 9310:
					return app; // No need to do the update
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		/// <summary>
		/// Finds or creates the app id, then applies the feature only when a feature name is given.
		/// ctx.UpdatedApp ends up holding the app as it stands after the last step.
		/// </summary>
		public static async Task UpdateAppIdAsync (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			var appIdExists = false;

			// we call this 2X when updating entitlements or app settings
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListAppIds).ConfigureAwait (false);

			// if the App ID exists already, then it may have different entitlements etc,
			// so we update it, if not, then just add
			foreach (var remoteApp in ctx.Apps) {
				if (remoteApp.ZTeam == app.ZTeam && remoteApp.Platform == app.Platform && remoteApp.Identifier == app.Identifier) {
					app = remoteApp;
					appIdExists = true;
					break;
				}
			}

			// For a new app id, ctx.UpdatedApp is set here and then set again on the next line,
			// either to the same app or to the updated result.
			if (!appIdExists)
				ctx.UpdatedApp = app = await AddAppId (ctx, app).ConfigureAwait (false);
			ctx.UpdatedApp = string.IsNullOrEmpty (feature) ? app : await UpdateAppId (ctx, app, feature, value).ConfigureAwait (false);
		}
		#endregion
	}
}
