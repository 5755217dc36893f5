/*
 * Fetches a team's devices, merchant identifiers and pass identifiers from the developer portal.
 * It also runs login-first flows that list groups, merchants and pass identifiers, refresh
 * certificates, or create and import a signing identity. The three list methods share one loop.
 * Each pass posts a request carrying the team id. Code 0 collects the entries that parse, 4100
 * returns the list, 8500 waits and retries, and any other code goes to ThrowResponseError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.MacDev {
	public static partial class AppleDeveloperServices {
		public static async Task<List<AppleDevice>> ListDevices (AppleDeveloperServicesContext ctx, ApplePlatform platform, AppleTeam team)
		{
			// The URL is built once and reused on every retry; only the request body is rebuilt
			// each pass.
			var url = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listDevices", AppleClientId);
			var devices = new List<AppleDevice> ();
			PlistResponse response;

			// The loop repeats only while the server answers 8500, so a success pass or any other
			// code leaves it after one round.
			do {
				var request = GenerateRequest (platform.ToString ());
				request.Add ("teamId", new PString (team.Id));

				response = await RequestPlist (ctx, url, request).ConfigureAwait (false);

				switch (response.ErrorCode) {
				case 0: // Success
					// Entries that are not dictionaries, or that fail TryParse, are skipped. A
					// success reply without a "devices" key throws instead of returning an empty
					// list.
					if (response.PropertyList.TryGetValue ("devices", out PArray devicesArray)) {
						foreach (var plistDevice in devicesArray.OfType<PDictionary> ()) {
							if (!AppleDevice.TryParse (plistDevice, team, out AppleDevice device))
								continue;

							devices.Add (device);
						}
					} else {
						throw new Exception ("Failed to get a list of devices associated with your Apple developer account.");
					}
					break;
				// Entries are added only on a success pass, which ends the loop, so 4100 returns
				// an empty list here.
				case 4100:
					return devices;
				case 8500:
					// Sleep 1/2 second and then try again...
					Thread.Sleep (500);
					break;
				default:
					// If this returns without throwing, the loop still ends because the code is
					// not 8500, and an empty list is returned.
					ThrowResponseError (response);
					break;
				}
			} while (response.ErrorCode == 8500);

			return devices;
		}

		public static async Task<List<AppleMerchant>> ListMerchants (AppleDeveloperServicesContext ctx, ApplePlatform platform, AppleTeam team)
		{
			var url = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listOMCs", AppleClientId);
			var merchants = new List<AppleMerchant> ();
			PlistResponse response;

			do {
				var request = GenerateRequest (platform.ToString ());
				request.Add ("teamId", new PString (team.Id));
				response = await RequestPlist (ctx, url, request).ConfigureAwait (false);

				switch (response.ErrorCode) {
				case 0: // Success
					if (response.PropertyList.TryGetValue<PArray> ("identifierList", out PArray merchantsArray)) {
						foreach (var plistIdentifier in merchantsArray.OfType<PDictionary> ()) {
							if (!AppleMerchant.TryParse (plistIdentifier, team, out AppleMerchant merchant))
								continue;

							merchants.Add (merchant);
						}
					}
					else {
						throw new Exception ("Failed to get a list of Merchant identifiers associated with your Apple developer account.");
					}
					break;
				case 4100:
					return merchants;
				case 8500:
					// Sleep 1/2 second and then try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			} while (response.ErrorCode == 8500);

			return merchants;
		}

		public static async Task<List<AppleShoebox>> ListShoeboxIds (AppleDeveloperServicesContext ctx, ApplePlatform platform, AppleTeam team)
		{
			// Unlike the other two lists, neither the URL nor the request (GenerateRequest(null))
			// carries a platform.
			var url = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "listShoeboxIds", AppleClientId);
			var shoeboxes = new List<AppleShoebox> ();
			PlistResponse response;

			do {
				var request = GenerateRequest (null);
				request.Add ("teamId", new PString (team.Id));
				response = await RequestPlist (ctx, url, request).ConfigureAwait (false);

				switch (response.ErrorCode) {
				case 0: // Success
					if (response.PropertyList.TryGetValue ("shoeboxIdList", out PArray shoeboxArray)) {
						foreach (var plistIdentifier in shoeboxArray.OfType<PDictionary> ()) {
							if (!AppleShoebox.TryParse (plistIdentifier, team, out AppleShoebox shoebox))
								continue;

							shoeboxes.Add (shoebox);
						}
					}
					else {
						throw new Exception ("Failed to get a list of PassBook Identifiers associated with your Apple developer account.");
					}
					break;
				case 4100:
					return shoeboxes;
				case 8500:
					// Sleep 1/2 second and then try again...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			} while (response.ErrorCode == 8500);

			return shoeboxes;
		}

		public static async Task ListApplicationGroupsAsync (AppleDeveloperServicesContext ctx)
		{
			// Login has to come first so the request that follows runs in an authenticated
			// context.
			await LoginAsync (ctx).ConfigureAwait (false);

			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListApplicationGroups).ConfigureAwait (false);
		}

		public static async Task ListMerchantsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListMerchants).ConfigureAwait (false);
		}

		public static async Task ListShoeboxIdsAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListShoeboxIds).ConfigureAwait (false);
		}

		public static async Task DownloadWWDRCertificates (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			await SyncAlotOfCertificates (ctx, team, AppleDeveloperServiceActions.DownloadAllCertificates).ConfigureAwait (false);
		}

		public static async Task CreateCertificateSigningIdentity (AppleDeveloperServicesContext ctx, AppleTeam team, AppleCertificate.CertificateType type)
		{
			await LoginAsync (ctx).ConfigureAwait (false);

			// The developer record is fetched before anything else because its first and last
			// names label the exported P12.
			ctx.Developer = await ViewDeveloper (ctx).ConfigureAwait (false);

			// Item1 is the created certificate, whose Id is used for the download below. Item2 is
			// the private key, which is attached after the download.
			var result = await CreateCertificate (ctx, team, type).ConfigureAwait (false);

			ctx.CreatedCertificate = await DownloadCertificate (ctx, team, type, result.Item1.Id).ConfigureAwait (false);

			// The key is attached before export so the P12 holds a full identity rather than just
			// the certificate.
			ctx.CreatedCertificate.PrivateKey = result.Item2;

			// One random GUID string serves both as the P12 password and as the passphrase given
			// to the keychain import, so the two always match.
			var name = Guid.NewGuid ();
			var data = ctx.CreatedCertificate.ExportAsP12 (name.ToString (), string.Format ("{0} {1}", ctx.Developer.FirstName, ctx.Developer.LastName));

			// staticLock serialises keychain imports across concurrent calls.
			lock (staticLock)
				Security.SecIdentity.Import (data, name.ToString ());

			// The team's certificates are synced again after the import so the newly created one
			// is picked up.
			await SyncAlotOfCertificates (ctx, team, AppleDeveloperServiceActions.DownloadAllCertificates).ConfigureAwait (false);
		}
	}
}
