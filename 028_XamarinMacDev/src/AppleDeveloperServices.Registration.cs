/*
 * Registers devices, merchant identifiers and application groups with a team, reusing an entry
 * that already matches. It can also attach groups to an app ID, or find or create an app ID and
 * fetch its team profile. Each public method first calls LoginAsync, then asks GetRequestedInfo
 * for the lists it needs, and scans the context's collections before posting anything new. Results
 * are left on the shared context object rather than returned. The private helpers build a plist
 * request for the platform, post it through RequestPlist and branch on the response's error code.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace Xamarin.MacDev {
	public static partial class AppleDeveloperServices {
		#region AppleDeveloperAPIAbstraction (wraps web requests)

		/// <summary>
		/// Logs in, then requests every list at once through the DownloadAllTheThings action, so
		/// the context's collections can all be read afterwards.
		/// </summary>
		public static async Task RefreshAllAsync (AppleDeveloperServicesContext ctx)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.DownloadAllTheThings).ConfigureAwait (false);
		}

		/// <summary>
		/// Sets ctx.AddedMerchant to an existing merchant whose team ID and identifier both match;
		/// the name plays no part in the match. Only when no merchant matches is a new one posted.
		/// </summary>
		public static async Task AddMerchantForTeamIdAsync (AppleDeveloperServicesContext ctx, string identifier, string name, AppleTeam team, string platform)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListMerchants).ConfigureAwait (false);

			foreach (var omc in ctx.Merchants) {
				if (omc.Team.Id == team.Id && omc.Identifier == identifier) {
					ctx.AddedMerchant = omc;
					return;
				}
			}

			ctx.AddedMerchant = await AddMerchantForTeam (ctx, team, platform, name, identifier).ConfigureAwait (false);
		}

		/// <summary>
		/// Works the same way as AddMerchantForTeamIdAsync, but for application groups. A group
		/// counts as existing when its team ID and identifier match, and the name is ignored.
		/// </summary>
		public static async Task AddApplicationGroupForTeamIdAsync (AppleDeveloperServicesContext ctx, string identifier, string name, AppleTeam team, string platform)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListApplicationGroups).ConfigureAwait (false);

			foreach (var group in ctx.ApplicationGroups) {
				if (group.Team.Id == team.Id && group.Identifier == identifier) {
					ctx.AddedApplicationGroup = group;
					return;
				}
			}

			ctx.AddedApplicationGroup = await AddApplicationGroupForTeam (ctx, team, platform, name, identifier).ConfigureAwait (false);
		}

		/// <summary>
		/// Skips the list lookup. The app and groups are sent as given, so the caller must already
		/// hold their IDs, for example from an earlier refresh.
		/// </summary>
		public static async Task AssociateAppGroupsWithAppAsync (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await AssignApplicationGroupsToAppId (ctx, app, groups).ConfigureAwait (false);
		}

		/// <summary>
		/// Despite the name, an app ID that already exists is only reused, never changed. Device
		/// lookup always runs; with a null app only the device list is requested, and the method
		/// returns once the device is set.
		/// </summary>
		public static async Task CreateOrUpdateAppIdAsync (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string serialNumber, string name, AppleApp app)
		{
			var actions = AppleDeveloperServiceActions.ListDevices;
			var found = false;

			// Flag union, so a single GetRequestedInfo call fetches both devices and app IDs when
			// an app is given.
			if (app != null)
				actions |= AppleDeveloperServiceActions.ListAppIds;

			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, actions).ConfigureAwait (false);

			foreach (var device in ctx.Devices) {
				// A device matches only when team, platform and serial number all match, so one
				// serial can be registered separately per platform.
				if (device.Team.Id == team.Id && device.Platform == platform && device.SerialNumber == serialNumber) {
					ctx.AddedDevice = device;
					found = true;
					break;
				}
			}

			if (found == false)
				ctx.AddedDevice = await AddDeviceForTeam (ctx, team, platform, name, serialNumber).ConfigureAwait (false);

			if (app == null)
				return;

			found = false;
			foreach (var appId in ctx.Apps) {
				// App IDs are compared on ZTeam, Platform and Identifier.
				if (appId.ZTeam == app.ZTeam && appId.Platform == app.Platform && appId.Identifier == app.Identifier) {
					ctx.UpdatedApp = appId;
					found = true;
					break;
				}
			}

			if (found == false)
				ctx.UpdatedApp = await AddAppId (ctx, app).ConfigureAwait (false);

			// Runs for a reused app ID as well as a newly added one.
			await DownloadTeamProvisioningProfile (ctx, ctx.UpdatedApp).ConfigureAwait (false);
		}
		#endregion AppleDeveloperAPIAbstraction (wraps web requests)

		#region PostWithCSRF madness

		async static Task<AppleAppGroup> AddApplicationGroupForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			string urlStub = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addApplicationGroup", AppleClientId);
		// Each pass rebuilds the request dictionary from GenerateRequest before resending.
		retry:
			var requestDictionary = GenerateRequest (platform);
			requestDictionary.Add ("identifier", new PString (identifier));
			requestDictionary.Add ("name", new PString (name));
			requestDictionary.Add ("teamId", new PString (team.Id));

			var response = await RequestPlist (ctx, urlStub, requestDictionary).ConfigureAwait (false);
			switch (response.ErrorCode) {
				case 0:
					PDictionary omcDict;
					AppleAppGroup group;

					// A success code alone is not enough: the reply must carry an omcId dictionary
					// that AppleAppGroup.TryParse accepts, or an exception is thrown.
					if (!response.PropertyList.TryGetValue<PDictionary> ("omcId", out omcDict) || !AppleAppGroup.TryParse (omcDict, team, out group))
						throw new Exception ("Failed to add the merchant to your Apple developer account.");
					return group;
				// Error 8500 blocks the current thread for 500 ms and then resends, with no cap on
				// the number of attempts.
				case 8500:
					Thread.Sleep (500); // throttle back since Apple might be throttling us
					goto retry; // retry the request??? WAT?
				default:
					ThrowResponseError (response);
					// This goto is reached only if ThrowResponseError returns instead of throwing.
					goto retry;
			}
		}

		async static Task<AppleDevice> AddDeviceForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string serialNumber)
		{
			string urlStub = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addDevice", AppleClientId);
		retry:
			var requestDictionary = GenerateRequest (platform);
			// The serial number is sent under the deviceNumber key.
			requestDictionary.Add ("deviceNumber", new PString (serialNumber));
			requestDictionary.Add ("name", new PString (name));
			requestDictionary.Add ("teamId", new PString (team.Id));

			var response = await RequestPlist (ctx, urlStub, requestDictionary).ConfigureAwait (false);
			switch (response.ErrorCode) {
				case 0:
					PDictionary deviceDict;
					AppleDevice device;

					// The new device is parsed from the reply's device dictionary against the
					// given team.
					if (!response.PropertyList.TryGetValue<PDictionary> ("device", out deviceDict) || !AppleDevice.TryParse (deviceDict, team, out device))
						throw new Exception ("Failed to add the device to your Apple developer account.");
					return device;
				case 8500:
					Thread.Sleep (500); // throttle back since Apple might be throttling us
					goto retry; // retry the request??? WAT?
				default:
					ThrowResponseError (response);
					goto retry;
			}
		}

		async static Task AssignApplicationGroupsToAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleAppGroup> groups)
		{
			string urlStub = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "assignApplicationGroupsToAppId", AppleClientId);
			// Computed once, outside the retry loop. For groups with IDs A1 and B2 it yields
			// "A1,B2"; an empty sequence yields an empty string.
			var combined = string.Join(",", groups.Select(group => group.Id));
		retry:
			var requestDictionary = GenerateRequest (app.Platform);
			requestDictionary.Add ("appIdId", new PString (app.Id));
			requestDictionary.Add ("applicationGroups", new PString(combined));
			// The team comes from app.Team, so every group is assigned within the app's own team.
			requestDictionary.Add ("teamId", new PString (app.Team.Id));

			var response = await RequestPlist (ctx, urlStub, requestDictionary).ConfigureAwait (false);

			switch (response.ErrorCode) {
				case 0:
					return;
				case 8500:
					Thread.Sleep (500); // throttle back since Apple might be throttling us
					goto retry; // retry the request??? WAT?
				default:
					ThrowResponseError (response);
					goto retry;
			}
		}
	
		async static Task<AppleMerchant> AddMerchantForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, string platform, string name, string identifier)
		{
			// Uses the addOMC action. Its request carries the same identifier, name and teamId
			// keys as the group request.
			string urlStub = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "addOMC", AppleClientId);
		retry:
			var requestDictionary = GenerateRequest (platform);
			requestDictionary.Add ("identifier", new PString (identifier));
			requestDictionary.Add ("name", new PString (name));
			requestDictionary.Add ("teamId", new PString (team.Id));

			var response = await RequestPlist (ctx, urlStub, requestDictionary).ConfigureAwait (false);
			switch (response.ErrorCode) {
				case 0:
					PDictionary omcDict;
					AppleMerchant omc;

					// The merchant is read from the reply's omcId dictionary and parsed with
					// AppleMerchant.TryParse.
					if (!response.PropertyList.TryGetValue<PDictionary> ("omcId", out omcDict) || !AppleMerchant.TryParse (omcDict, team, out omc))
						throw new Exception ("Failed to add the merchant to your Apple developer account.");
					return omc;
				case 8500:
					Thread.Sleep (500); // throttle back since Apple might be throttling us
					goto retry; // retry the request??? WAT?
				default:
					ThrowResponseError (response);
					goto retry;
			}
		}

		#endregion PostWithCSRF madness

	}
}
