/*
 * Queries Apple's developer service for the account's developer record, teams, app IDs and app
 * groups, and brings the local cache of roles, teams, certificates and stored assets in line with
 * the service's answers. Each query method builds a request, posts it through RequestPlist and
 * switches on the response's error code: 0 parses the property list, 8500 waits 500 ms and sends a
 * fresh request, and other codes go to ThrowResponseError. The cache-syncing methods first take a
 * snapshot of the cached rows. They then collect the primary keys of the fetched results and
 * delete every cached row whose key was not seen. Fetched items are appended to lists on the
 * shared context.
 */
using System;
using System.Linq;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http.Headers;

using Foundation;
using Security;

namespace Xamarin.MacDev {
	public static partial class AppleDeveloperServices
	{
		public static async Task ListTeamIdsAndFetchMissingProfiles (AppleDeveloperServicesContext ctx)
		{
			// ToList reads the cached roles and teams now, before the fetch below replaces
			// ctx.Teams, so the later sweep compares the old cache against the new answer.
			var roles = DeveloperPortal.GetRoles (ctx.Developer).ToList ();
			var teams = DeveloperPortal.GetTeams (roles).ToList ();
			var foundRoles = new HashSet<int> ();
			var foundTeams = new HashSet<int> ();
			// ctx.Teams is replaced, not merged, and the keys of its teams and their roles are the
			// ones that count as still valid.
			ctx.Teams = await ListTeams (ctx).ConfigureAwait (false);
			foreach (var team in ctx.Teams) {
				foreach (var role in team.Roles)
					foundRoles.Add (role.PrimaryKey);
				foundTeams.Add (team.PrimaryKey);
			}
			// A cached role whose key appears under no fetched team is deleted. For example,
			// cached role keys {1,2} with fetched {2} deletes role 1. Teams are swept the same
			// way.
			foreach (var role in roles)
				if (!foundRoles.Contains (role.PrimaryKey))
					DeveloperPortal.Delete (role);
			foreach (var team in teams)
				if (!foundTeams.Contains (team.PrimaryKey))
					DeveloperPortal.Delete (team);
		}

		/// <summary>
		/// Adds each fetched certificate's key to valid so a caller can later sweep the cache; a
		/// null result stores nothing and leaves valid unchanged.
		/// </summary>
		static async Task ListCertsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform, AppleCertificate.CertificateType certificateType, ISet<int> valid)
		{
			var certs = await ListCertsForTeam (ctx, team, platform, certificateType).ConfigureAwait (false);
			if (certs != null) {
				// The cache is updated for the whole batch before the keys are recorded and the
				// certificates appended to ctx.Certificates.
				DeveloperPortal.AddOrUpdateCertificates (certs, team);

				foreach (var cert in certs) {
					valid.Add (cert.PrimaryKey);
					ctx.Certificates.Add (cert);
				}
			}
		}

		public static async Task ListShoeboxesForTeam (AppleDeveloperServicesContext ctx, AppleTeam team)
		{
			var shoeboxes = DeveloperPortal.GetShoeboxes (team).ToList ();
			var found = new HashSet<int> ();

			// When the fetch returns null, found stays empty and the loop below deletes every
			// cached entry for the team.
			var list = await ListShoeboxIdsForTeam (ctx, team).ConfigureAwait (false);
			if (list != null) {
				foreach (var shoebox in list) {
					found.Add (shoebox.PrimaryKey);
					ctx.Shoeboxes.Add (shoebox);
				}
			}

			// Example: cached keys {1,2,3} with fetched keys {2,3} deletes only entry 1.
			foreach (var shoebox in shoeboxes) {
				if (found.Contains (shoebox.PrimaryKey))
					continue;

				DeveloperPortal.Delete (shoebox);
			}
		}

		public static async Task<AppleDeveloper> GetDeveloperInfoAsync (AppleDeveloperServicesContext ctx)
		{
			var uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "viewDeveloper", AppleClientId);

			// A new request is built on every pass; code 8500 waits 500 ms and loops again, with
			// no limit on retries.
			while (true) {
				var req = GenerateRequest ();

				var response = await RequestPlist (ctx, uri, req).ConfigureAwait (false);
				switch (response.ErrorCode) {
				case 0:
					PDictionary dict;
					AppleDeveloper developer;

					// Code 0 without a parsable developer dictionary throws instead of retrying;
					// parsing also uses ctx.UserName.
					if (!response.PropertyList.TryGetValue ("developer", out dict) || !AppleDeveloper.TryParse (dict, ctx.UserName, out developer))
						throw new Exception ("Failed to get the developer information for your Apple developer account.");

					return developer;
				case 8500:
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task<List<AppleTeam>> ListTeams (AppleDeveloperServicesContext ctx)
		{
			var uri = string.Format (AppleWebRequestActionUriFormat, AppleProtocolVersion, "listTeams", AppleClientId);
			var teams = new List<AppleTeam> ();

			while (true) {
				var req = GenerateRequest ();
				var response = await RequestPlist (ctx, uri, req).ConfigureAwait (false);

				switch (response.ErrorCode) {
				case 0:
					PArray array;
					// A missing teams array throws, while entries that are not dictionaries or
					// fail AppleTeam.TryParse are skipped, so the result can be shorter than the
					// array.
					if (!response.PropertyList.TryGetValue ("teams", out array))
						throw new Exception ("Failed to get a list of teams for your Apple developer account.");

					foreach (var data in array.OfType<PDictionary> ()) {
						AppleTeam team;

						if (!AppleTeam.TryParse (data, out team))
							continue;

						teams.Add (team);
					}

					return teams;
				case 8500:
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task<List<AppleApp>> ListAppsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			// The platform goes both into the URI and into the request body, and teamId picks the
			// team.
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listAppIds", AppleClientId);
			var apps = new List<AppleApp> ();

			while (true) {
				var req = GenerateRequest (platform.ToString ());
				req.Add ("teamId", new PString (team.Id));

				var response = await RequestPlist (ctx, uri, req).ConfigureAwait (false);
				switch (response.ErrorCode) {
				case 0:
					PArray array;
					if (!response.PropertyList.TryGetValue ("appIds", out array))
						throw new Exception ("Failed to get a list of AppIds associated with your Apple developer account.");

					foreach (var data in array.OfType<PDictionary> ()) {
						AppleApp app;

						if (!AppleApp.TryParse (data, team, out app))
							continue;

						apps.Add (app);
					}

					return apps;
				// Code 4100 returns the list untouched, which is always empty here because items
				// are added only under code 0, and that case returns at once.
				case 4100:
					return apps;
				case 8500:
					Thread.Sleep (500);
					break;
				default:
					ThrowResponseError (response);
					break;
				}
			}
		}

		public static async Task<List<AppleAppGroup>> ListAppGroupsForTeam (AppleDeveloperServicesContext ctx, AppleTeam team, ApplePlatform platform)
		{
			var uri = string.Format (AppleWebRequestPlatformActionUriFormat, AppleProtocolVersion, platform, "listApplicationGroups", AppleClientId);
			var groups = new List<AppleAppGroup> ();

			while (true) {
				var req = GenerateRequest (platform.ToString ());
				req.Add ("teamId", new PString (team.Id));

				var response = await RequestPlist (ctx, uri, req).ConfigureAwait (false);
				switch (response.ErrorCode) {
				case 0:
					PArray array;
					if (!response.PropertyList.TryGetValue ("applicationGroupList", out array))
						throw new Exception ("Failed to get a list of Application Groups associated with your Apple developer account.");

					foreach (var data in array.OfType<PDictionary> ()) {
						AppleAppGroup group;

						if (!AppleAppGroup.TryParse (data, team, out group))
							continue;

						groups.Add (group);
					}

					return groups;
				// As with app IDs, code 4100 yields an empty list rather than an error.
				case 4100:
					return groups;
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
