/*
 * Registers an app identifier, changes one feature on it, or links merchant identifiers to it on
 * the developer portal. RegisterAppId and AddAppGroupToAppId follow the same path. They log in,
 * list the team's app identifiers into ctx.Apps, and reuse the match or create one with AddAppId.
 * They then store the result in ctx.UpdatedApp and download its team provisioning profile. Each
 * portal call builds its request inside a loop, sleeps half a second and retries while the
 * response reports error code 8500. It hands any other nonzero code to ThrowResponseError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.MacDev {
	public static partial class AppleDeveloperServices {
		/// <summary>
		/// Each list or download bit also carries ListTeams (bit 0), and ListProvisioningProfiles
		/// also carries ListAppIds, so one requested action pulls in what it depends on. For
		/// example, DownloadProvisioningProfiles sets bits 10, 9, 1 and 0. The write actions from
		/// bit 16 up carry no such extra bits.
		/// </summary>
		[Flags]
		enum AppleDeveloperServiceActions {
			ListTeams                        = (1 <<  0),
			ListAppIds                       = (1 <<  1) | ListTeams,
			ListDevices                      = (1 <<  2) | ListTeams,
			ListMerchants					 = (1 <<  3) | ListTeams,
			ListShoeboxIds					 = (1 <<  4) | ListTeams,
			ListApplicationGroups            = (1 <<  5) | ListTeams,
			DownloadDevelopmentCerts         = (1 <<  6) | ListTeams,
			DownloadDistributionCerts        = (1 <<  7) | ListTeams,
			DownloadInstallerCerts           = (1 <<  8) | ListTeams,
			DownloadAllCertificates          = DownloadDevelopmentCerts | DownloadDistributionCerts | DownloadInstallerCerts,
			ListProvisioningProfiles         = (1 <<  9) | ListAppIds,
			DownloadProvisioningProfiles     = (1 << 10) | ListProvisioningProfiles,
			DownloadTeamProvisioningProfiles = (1 << 11) | ListProvisioningProfiles,
			
			/// <summary>
			/// Leaves out app identifiers, certificates and profiles, while DownloadAllTheThings
			/// includes all of them.
			/// </summary>
			DownloadMinimalThings            = ListTeams | ListDevices | ListMerchants | ListShoeboxIds | ListApplicationGroups,
			DownloadAllTheThings             = ListTeams | ListAppIds | ListDevices | ListProvisioningProfiles | ListMerchants | ListShoeboxIds | ListApplicationGroups | DownloadAllCertificates | DownloadProvisioningProfiles | DownloadTeamProvisioningProfiles,
			
			AddDevice                        = (1 << 16),
			AddAppId                         = (1 << 17),
			UpdateAppId                      = (1 << 18),
			AddApplicationGroup              = (1 << 19),
			AssignApplicationGroupToAppId    = (1 << 20),
			AddMerchant						 = (1 << 21),
			AddMerchantForAppId				 = (1 << 22),
		}
		
		/// <summary>
		/// Sends all merchant Ids as one comma-joined string, so merchants with Ids A and B become
		/// "A,B". RegisterMerchantsForAppId logs in before calling this.
		/// </summary>
		async static Task AddMerchantsForAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			string uri, value;
			PDictionary request;
			PlistResponse response;
			
			uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addOMCsForAppId", AppleClientId);
			value = string.Join (",", merchants.Select (merchant => merchant.Id));
			
			// A new request dictionary is generated on every pass, so each retry sends its own
			// copy of the three fields.
			do {
				request = GenerateRequest (app.Platform);
				request.Add ("appIdId", (PObject) new PString (app.Id));
				request.Add ("omcIds", (PObject) new PString (value));
				request.Add ("teamId", (PObject) new PString (app.Team.Id));
				
				response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				
				switch (response.ErrorCode) {
				case 0:
					break;
				case 8500:
					// This happens for reason but usually goes away after a couple retries...
					Thread.Sleep (500);
					break;
				// The loop condition lets only ErrorCode 0 end the loop normally, so any code
				// besides 0 and 8500 must leave through ThrowResponseError.
				default:
					ThrowResponseError (response);
					break;
				}
			} while (response.ErrorCode != 0);
		}
		
		async static Task RegisterMerchantsForAppId (AppleDeveloperServicesContext ctx, AppleApp app, IEnumerable<AppleMerchant> merchants)
		{
			await LoginAsync (ctx).ConfigureAwait (false);
			await AddMerchantsForAppId (ctx, app, merchants).ConfigureAwait (false);
		}
		
		/// <summary>
		/// Uses the app's Name for both name fields and sends an empty entitlements array. It
		/// returns the record parsed from the response under the caller's team, not the input app.
		/// </summary>
		async static Task<AppleApp> AddAppId (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			string uri;
			PDictionary request;
			PlistResponse response;
			
			uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "addAppId", AppleClientId);
			
			do {
				request = GenerateRequest (app.Platform);
				request.Add ("name", (PObject) new PString (app.Name));
				request.Add ("appIdName", (PObject) new PString (app.Name));
				request.Add ("entitlements", new PArray ());
				request.Add ("identifier", (PObject) new PString (app.Identifier));
				request.Add ("teamId", (PObject) new PString (app.Team.Id));
				
				response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				
				switch (response.ErrorCode) {
				case 0:
					PDictionary appIdPlist;
					AppleApp appId;
					
					if (response.PropertyList.TryGetValue<PDictionary> ("appId", out appIdPlist) && AppleApp.TryParse (appIdPlist, app.Team, out appId))
						return appId;
					
					// A success response whose appId entry is missing or does not parse throws
					// here instead of retrying.
					throw new Exception ("Failed to add the specified AppId to your Apple developer account.");
				case 8500:
					// This happens for reason but usually goes away after a couple retries...
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			} while (response.ErrorCode != 0);
			
			return null;
		}
		
		/// <summary>
		/// ctx.Apps is only usable after the ListAppIds fetch, which must follow login.
		/// </summary>
		async static Task RegisterAppId (AppleDeveloperServicesContext ctx, AppleApp app)
		{
			bool hasAppId = false;
			
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListAppIds).ConfigureAwait (false);
			
			foreach (var appId in ctx.Apps) {
				// Matches on team, platform and identifier only, so an existing identifier with a
				// different name is reused as is; the first match wins.
				if (appId.ZTeam == app.ZTeam && appId.Platform == app.Platform && appId.Identifier == app.Identifier) {
					ctx.UpdatedApp = appId;
					hasAppId = true;
					break;
				}
			}
			
			if (!hasAppId) {
				// Create a new AppId first...
				ctx.UpdatedApp = await AddAppId (ctx, app).ConfigureAwait (false);
			}
			
			// ctx.UpdatedApp is either the listed record or the one AddAppId returned.
			await DownloadTeamProvisioningProfile (ctx, ctx.UpdatedApp).ConfigureAwait (false);
		}
		
		/// <summary>
		/// Sends one feature key with a clone of value and returns the updated record parsed from
		/// the response. It skips the request entirely when the app already holds that feature with
		/// an equal Boolean or String value.
		/// </summary>
		async static Task<AppleApp> UpdateAppId (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			string uri;
			PDictionary request;
			PlistResponse response;
			
			uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, app.Platform, "updateAppId", AppleClientId);
			
			if (feature != null) {
				// Takes the first Features entry with the same key, or null when the app lacks it.
				PObject current = app.Features
					.Where (x => x.Key == feature)
					.Select (x => x.Value)
					.FirstOrDefault ();
				
				// Already has the feature...
				if (current != null && current.Type == value.Type) {
					// For example, if the feature is currently true and value is true, no request
					// is sent; if it is false, the update goes out. Values of any other type are
					// always resent.
					if (value.Type == PObjectType.Boolean && ((PBoolean) current).Value == ((PBoolean) value).Value)
						return app;
					
					if (value.Type == PObjectType.String && ((PString) current).Value == ((PString) value).Value)
						return app;
				}
			}
			
			do {
				request = GenerateRequest (app.Platform);
				request.Add (feature, value.Clone ());
				request.Add ("appIdId", (PObject) new PString (app.Id));
				request.Add ("teamId", (PObject) new PString (app.Team.Id));
				
				response = await RequestPlist (ctx, uri, request).ConfigureAwait (false);
				
				switch (response.ErrorCode) {
				case 0:
					PDictionary appIdPlist;
					AppleApp appId;
					
					if (response.PropertyList.TryGetValue<PDictionary> ("appId", out appIdPlist) && AppleApp.TryParse (appIdPlist, app.Team, out appId))
						return appId;
					
					throw new Exception ("Failed to update the specified AppId associated with your Apple developer account.");
				case 8500:
					// This happens for reason but usually goes away after a couple retries...
					Thread.Sleep (500);
					break;
				// Returns the caller's app unchanged rather than a parsed record, so
				// ctx.UpdatedApp then holds the input.
				case 9310: // An AppId with Identifier '....' is not available. Please enter a different string.
					// success? It'll theoretically be added by the call to AddAppId() at the top of AddAppGroupToAppId()...
					return app;
				default:
					// assume all other errors are fatalErrors
					ThrowResponseError (response);
					break;
				}
			} while (response.ErrorCode != 0);
			
			return null;
		}
		
		/// <summary>
		/// Unlike RegisterAppId, the matched or created record replaces the local app before
		/// UpdateAppId runs, so the update sends that record's Id as appIdId.
		/// </summary>
		async static Task AddAppGroupToAppId (AppleDeveloperServicesContext ctx, AppleApp app, string feature, PObject value)
		{
			bool hasAppId = false;
			
			await LoginAsync (ctx).ConfigureAwait (false);
			await GetRequestedInfo (ctx, AppleDeveloperServiceActions.ListAppIds).ConfigureAwait (false);
			
			foreach (var appId in ctx.Apps) {
				if (appId.ZTeam == app.ZTeam && appId.Platform == app.Platform && appId.Identifier == app.Identifier) {
					app = appId;
					hasAppId = true;
					break;
				}
			}
			
			if (!hasAppId) {
				// Create a new AppId first...
				app = await AddAppId (ctx, app).ConfigureAwait (false);
			}
			
			// Only the result of the update is stored, and that result is what the provisioning
			// profile is downloaded for.
			ctx.UpdatedApp = await UpdateAppId (ctx, app, feature, value).ConfigureAwait (false);
			
			await DownloadTeamProvisioningProfile (ctx, ctx.UpdatedApp).ConfigureAwait (false);
		}
	}
}
