/*
 * Caches a developer team as a ZTEAM row, together with the current member's roles in it. TryParse
 * reads a portal property-list entry and reuses or creates the team by team id. It parses
 * memberships into memory only, inserts a new team, then records the current member and one ZROLE
 * row per role that member holds. Finally it updates the team row.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Xamarin.MacDev
{
	[SQLite.Table ("ZTEAM")]
	public sealed class AppleTeam : IEquatable<AppleTeam> {
		AppleRole[] roles;

		[SQLite.Ignore]
		public AppleRole[] Roles {
			// A roles array set by TryParse is returned as is; otherwise each read queries the
			// database again.
			get { return roles ?? DeveloperPortal.GetRoles (this).ToArray (); }
			private set { roles = value; }
		}

		[SQLite.Ignore]
		public AppleMembership[] Memberships { get; set; }

		[SQLite.Column ("Z_PK"), SQLite.PrimaryKey, SQLite.AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[SQLite.Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[SQLite.Column ("Z_OPT")]
		public int Options { get; internal set; }

		[SQLite.Column ("ZENHANCEDDEVELOPMENTFORMEMBERS")]
		public bool EnhancedDevelopmentForMembers { get; internal set; }

		[SQLite.Column ("ZISFREEPROVISIONINGTEAM")]
		public bool IsFreeProvisioningTeam { get; internal set; }

		[SQLite.Column ("ZNAME")]
		public string Name { get; internal set; }

		[SQLite.Column ("ZSTATUS")]
		public string Status { get; internal set; }

		[SQLite.Column ("ZTEAMID"), SQLite.Indexed ("ZTEAM_ZTEAMID_INDEX", 0)]
		public string Id { get; internal set; }

		[SQLite.Column ("ZTYPE")]
		public string Type { get; internal set; }

		public AppleTeam ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Team");
		}

		AppleTeam (string id) : this ()
		{
			Id = id;
		}

		#region IEquatable implementation
		public bool Equals (AppleTeam other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}
		#endregion

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleTeam);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[Team: Name={0}, Status={1}, Id={2}, Type={3}]", Name, Status, Id, Type);
		}

		public static bool TryParse (PDictionary plist, out AppleTeam team)
		{
			var memberships = new List<AppleMembership> ();
			var roles = new List<AppleRole> ();

			team = null;

			PString teamId;
			// Six keys are required; a missing one returns false before any database write.
			if (!plist.TryGetValue ("teamId", out teamId))
				return false;

			PString name;
			if (!plist.TryGetValue ("name", out name))
				return false;

			PString status;
			if (!plist.TryGetValue ("status", out status))
				return false;

			PString type;
			if (!plist.TryGetValue ("type", out type))
				return false;

			PArray memberships_;
			if (!plist.TryGetValue ("memberships", out memberships_))
				return false;

			PDictionary currentTeamMember;
			if (!plist.TryGetValue ("currentTeamMember", out currentTeamMember))
				return false;

			if ((team = DeveloperPortal.GetTeamById (teamId.Value)) == null)
				team = new AppleTeam (teamId.Value);

			// The flag is reset first so that a team whose member lost the free role is cleared;
			// only an XCODE_FREE_USER role below sets it again.
			team.IsFreeProvisioningTeam = false;
			team.Status = status.Value;
			team.Type = type.Value;
			team.Name = name.Value;

			// Non-dictionary entries and memberships that fail to parse are skipped without
			// failing the team.
			foreach (var dict in memberships_.OfType<PDictionary> ()) {
				AppleMembership membership;

				if (AppleMembership.TryParse (dict, out membership))
					memberships.Add (membership);
			}

			team.Memberships = memberships.ToArray ();

			// New teams (PrimaryKey 0) are added here, ahead of the member step that copies
			// team.PrimaryKey into member.ZTeam and into new roles.
			if (team.PrimaryKey == 0)
				DeveloperPortal.Add (team);

			AppleTeamMember member;

			if (AppleTeamMember.TryParse (currentTeamMember, out member)) {

				member.ZTeam = team.PrimaryKey;

				DeveloperPortal.Update (member);

				var developer = DeveloperPortal.GetDeveloperByPersonId (member.ZPersonId);

				// If no developer is stored for the member's person id, no roles are collected and
				// team.roles becomes an empty array, which Roles then returns instead of querying.
				if (developer != null) {
					foreach (var role in member.Roles) {
						if (role == "XCODE_FREE_USER")
							team.IsFreeProvisioningTeam = true;

						// An existing role row for this developer, team and role name is reused;
						// otherwise a new one is created and inserted.
						var r = DeveloperPortal.GetRole (developer, team, role);

						if (r == null) {
							r = new AppleRole (developer, team, role);
							DeveloperPortal.Add (r);
						}

						roles.Add (r);
					}
				}
			}

			team.roles = roles.ToArray ();

			// This final update saves the free-provisioning flag and the fields set above, for new
			// and existing teams alike.
			DeveloperPortal.Update (team);

			return true;
		}
	}

	public class AppleTeamEventArgs : EventArgs
	{
		public AppleTeam Team { get; private set; }

		public AppleTeamEventArgs (AppleTeam team)
		{
			Team = team;
		}
	}
}
