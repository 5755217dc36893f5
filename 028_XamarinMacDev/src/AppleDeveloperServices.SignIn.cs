/*
 * Signs a user in to Apple's developer portal and sends it property-list requests, with every call
 * able to stop through the context's cancellation token. SendAsync posts or fetches a plist and
 * hands back the parsed dictionary with its numeric result code. LoginAsync sends the credentials
 * as JSON to an auth address built from a service key, which is downloaded once and then reused
 * from a file. When the portal asks for two-step verification, the user's code is posted with the
 * session headers and the session is then marked as trusted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using Foundation;
using Security;

using Newtonsoft.Json.Linq;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509.Store;

namespace Xamarin.MacDev {
	public static partial class AppleDeveloperServices {
		/// <summary>
		/// A null post means GET; otherwise the plist is sent as XML. Throws if the reply is not a
		/// dictionary or has no resultCode.
		/// </summary>
		public static async Task<PlistResponse> SendAsync (AppleDeveloperServicesContext ctx, string uri, PObject post)
		{
			// A new handler and client are built for each call, so headers added below apply to
			// this request only.
			var handler = new NSUrlSessionHandler ();
			handler.AllowAutoRedirect = true;

			var client = new HttpClient (handler);
			var headers = client.DefaultRequestHeaders;

			// add some headers that Xcode sends, just to be safe
			if (!headers.UserAgent.TryParseAdd ("Xcode"))
				throw new Exception ("Failed to add UserAgent header");
			if (!headers.Accept.TryParseAdd ("text/x-xml-plist"))
				throw new Exception ("Failed to add Accept header");
			headers.Add ("Connection", "Keep-Alive");

			// Cancellation is checked before sending and again once the response arrives.
			ctx.CancelToken.ThrowIfCancellationRequested ();

			HttpResponseMessage response;
			// Accept-Language and ExpectContinue are set only for POST requests.
			if (post != null) {
				headers.Add ("Accept-Language", "en-us");
				headers.ExpectContinue = false;

				var xml = post.ToXml ();

				// Note: Apple is stupid and uses text/x-xml-plist as the MIME type here...
				var content = new StringContent (xml, Encoding.UTF8, "text/x-xml-plist");
				response = await client.PostAsync (uri, content).ConfigureAwait (false);
			} else {
				response = await client.GetAsync (uri).ConfigureAwait (false);
			}

			using (client)
			using (response)
			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false)) {
				ctx.CancelToken.ThrowIfCancellationRequested ();

				using (var memory = new MemoryStream ()) {
					CopyTo (stream, memory, ctx.CancelToken);

					// The body was copied to the end of the memory stream, so it must be rewound
					// or the parser would read nothing.
					memory.Seek (0, SeekOrigin.Begin);

					var dict = PObject.FromStream (memory) as PDictionary;
					PObject resultCode;

					if (dict == null || !dict.TryGetValue ("resultCode", out resultCode))
						throw new Exception ("Invalid response from Apple's Developer Portal.");

					// Note: allowing it to be a string is a hack around Apple's stupidity.
					int code;

					// The code can arrive as a string, e.g. "0" parses to 0, or as a number; any
					// other type makes the cast throw.
					if (resultCode is PString)
						code = int.Parse (((PString) resultCode).Value);
					else
						code = ((PNumber) resultCode).Value;

					return new PlistResponse (dict, code);
				}
			}
		}

		/// <summary>
		/// Without a password, cancelling the source turns ThrowIfCancellationRequested into an
		/// OperationCanceledException, so callers see a cancellation rather than a login failure.
		/// </summary>
		public static async Task LoginAsync (AppleDeveloperServicesContext ctx)
		{
			// Do one with the password that the user provided...
			string passwd;

			if (!ctx.TryGetPassword (false, out passwd)) {
				ctx.CancelSource.Cancel ();
				ctx.CancelToken.ThrowIfCancellationRequested ();
			}

			await SendLoginRequest (ctx, passwd);

			// If the shared cookie storage holds no cookie whose name contains "myacinfo", the
			// request is sent once more; the result of that second attempt is not checked here.
			var cookies = NSHttpCookieStorage.SharedStorage.Cookies;
			var cookie = cookies.FirstOrDefault ((c) => c.Name.Contains ("myacinfo"));
			if (cookie == null) {
				await SendLoginRequest (ctx, passwd);
			}
		}

		static async Task SendLoginRequest (AppleDeveloperServicesContext ctx, string passwd)
		{
			var headers = new Dictionary<string, string> {
				{ "accept", string.Join (",", new [] { "application/json", "text/javascript" }) },
				{ "X-Requested-With", "XMLHttpRequest" }
			};

			ctx.CancelToken.ThrowIfCancellationRequested ();
			// Use the User's credentials to auth
			var dict = new JObject (new JProperty ("accountName", ctx.UserName),
			                        new JProperty ("password", passwd),
			                        new JProperty ("rememberMe", true));
			var content = new StringContent (dict.ToString (), Encoding.UTF8, "application/json");
			ctx.CancelToken.ThrowIfCancellationRequested ();
			// The key fills the placeholder in AppleDeveloperAuthUriFormat.
			var key = await GetiTunesConnectServiceKey (ctx);
			var uri = string.Format (AppleDeveloperAuthUriFormat, key);
			var response = await Request (HttpMethod.Post, uri, content, headers).ConfigureAwait (false);
			ctx.CancelToken.ThrowIfCancellationRequested ();
			// This GET runs before the status is checked, so it is sent even when the login fails.
			await Request (HttpMethod.Get, iTunesConnectWoaUri, null, null).ConfigureAwait (false);

			if (response.StatusCode == HttpStatusCode.Forbidden)
				throw new Exception (string.Format ("Invalid username and password combination. Used {0} as the username.", ctx.UserName));


			if (response.StatusCode != HttpStatusCode.OK) {
				IEnumerable<string> locationValue;
				// A Location header whose path is exactly "/auth" hands control to
				// HandleTwoStepAuth and skips the failure checks below.
				if (response.Headers.TryGetValues ("Location", out locationValue) && locationValue.Count () > 0) {
					var uriValue = new Uri (locationValue.FirstOrDefault ());
					if (uriValue.LocalPath == "/auth") {
						await HandleTwoStepAuth (ctx, response);
						return;
					}
				}

				IEnumerable<string> cookieValue;
				// Only the first Set-Cookie value is searched for "itctx".
				if (response.Headers.TryGetValues ("Set-Cookie", out cookieValue) && cookieValue.Count () > 0) {
					string cookieUplaod = cookieValue.FirstOrDefault ();
					if (cookieUplaod.Contains ("itctx"))
						throw new Exception ("Looks like your Apple ID is not enabled for iTunes Connect, make sure you can login at https://itunesconnect.apple.com.");
				}

				// A body containing invalid="true" also means bad credentials; any other non-OK
				// response returns without an exception.
				using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false)) {
					using (var reader = new StreamReader (stream)) {
						var content2 = reader.ReadToEnd ();
						if (content2.Contains ("invalid=\"true\""))
							throw new Exception (string.Format ("Invalid username and password combination. Used {0} as the username.", ctx.UserName));
					}
				}
			}
		}

		/// <summary>
		/// The security code's length is passed to the prompt, and the code is sent nested as
		/// {"securityCode":{"code":...}}. The reply text goes to HandleiTunesConnectResponse before
		/// the session is stored with the same scnt and session id.
		/// </summary>
		static async Task VerifySecurityCode (AppleDeveloperServicesContext ctx, TwoStepInfo twoSetpInfo, string appleIdSessionId, string scnt)
		{
			var securityCode = twoSetpInfo.SecurityCode;
			int length = securityCode.Lenght;
			string code;

			if (!ctx.TryGetSecurityCode (length, out code)) {
				ctx.CancelSource.Cancel ();
				ctx.CancelToken.ThrowIfCancellationRequested ();
			}

			var headers = new Dictionary<string, string> {
				{ "X-Apple-Id-Session-Id", appleIdSessionId },
				{ "scnt", scnt },
				{ "accept", "application/json" }
			};

			var data = new JObject (new JProperty ("securityCode", new JObject (new JProperty ("code", code))));
			var content = new StringContent (data.ToString (), Encoding.UTF8, "application/json");
			var response = await Request (HttpMethod.Post, AppleAuthSecurityCodeUri, content, headers).ConfigureAwait (false);

			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false)) {
				using (var reader = new StreamReader (stream)) {
					var text = reader.ReadToEnd ();
					HandleiTunesConnectResponse (text);
				}
			}

			await StoreSession (scnt, appleIdSessionId);
		}

		/// <summary>
		/// Sends a GET to the trust address with both session headers and discards the response.
		/// </summary>
		static async Task StoreSession (string scnt, string appleIdSessionId)
		{
			var headers = new Dictionary<string, string> {
				{ "X-Apple-Id-Session-Id", appleIdSessionId },
				{ "scnt", scnt }
			};

			await Request (HttpMethod.Get, AppleAuthTrustUri, null, headers).ConfigureAwait (false);
		}

		static async Task<string> GetiTunesConnectServiceKey (AppleDeveloperServicesContext ctx)
		{
			string key = string.Empty;

			// Once the file exists, its text is returned as is and is never downloaded again; read
			// errors are rethrown with their message.
			if (File.Exists (iTCServiceKeyFileName)) {
				try {
					return File.ReadAllText (iTCServiceKeyFileName);
				} catch (Exception ex) {
					throw new Exception (string.Format ("Failed to read iTunes Connect service key. Reason: {0}", ex.Message));
				}
			}

			// Asking for identity encoding keeps the body uncompressed, so the regex runs on plain
			// HTML.
			var headers = new Dictionary<string, string> {
				{ "accept-encoding", "identity" }
			};

			var response = await Request (HttpMethod.Get, iTunesConnectServiceKeyUri, null, headers).ConfigureAwait (false);

			using (var stream = await response.Content.ReadAsStreamAsync ().ConfigureAwait (false)) {
				using (var reader = new StreamReader (stream)) {
					var html = reader.ReadToEnd ();
					// The lazy group stops at the first closing quote, e.g. "itcServiceKey =
					// 'abc'; x = 'd'" captures "abc". Without a match nothing is written to the
					// file and an exception is thrown.
					var regex = new Regex ("itcServiceKey = '(.*?)'");
					var match = regex.Match (html);
					if (!match.Success)
						throw new Exception ("Failed to find iTunes Connect service key.");
					key = match.Groups [1].Value;

					try {
						File.WriteAllText (iTCServiceKeyFileName, key);
					} catch (Exception ex) {
						throw new Exception (string.Format ("Failed to write iTunes Connect service key. Reason: {0}", ex.Message));
					}
				}
			}

			return key;
		}
	}
}
