/*
 * Represents a developer team row and refreshes it from one portal property-list dictionary,
 * together with its memberships, current member and that member's roles. TryParse reuses the
 * stored team found by its team id and saves it first so it has a PrimaryKey. It then links and
 * saves the current member, and looks up or creates a role row for each of the member's role
 * names. The free-provisioning flag is worked out again on every parse from those role names, and
 * the team is saved once more at the end.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev
{
    [Table("ZTEAM")]
	public sealed class AppleTeam : IEquatable<AppleTeam>
	{
        /// <summary>
        /// Role cache filled by TryParse; while it is null, each read of Roles queries the database
        /// again.
        /// </summary>
        AppleRole [] roles;

		public AppleTeam ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Team");
		}

		AppleTeam (string id) : this ()
		{
			Id = id;
        }

		[Ignore]
		public AppleRole [] Roles
		{
			get { return roles ?? DeveloperPortal.GetRoles (this).ToArray (); }
            private set { roles = value; }
		}

		/// <summary>
		/// Set by TryParse from the dictionary's memberships and not stored in the database.
		/// </summary>
		[Ignore]
		public AppleMembership [] Memberships
		{
			get; set;
		}

		#region Properties loaded from the database

        [Column("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column("Z_OPT")]
		public int Options { get; internal set; }		

		[Column ("ZENHANCEDDEVELOPMENTFORMEMBERS")]
		public bool EnhancedDevelopmentForMembers { get; internal set; }

		[Column ("ZISFREEPROVISIONINGTEAM")]
		public bool IsFreeProvisioningTeam { get; internal set; }

		[Column ("ZNAME")]
		public string Name { get; internal set; }

		[Column ("ZSTATUS")]
		public string Status { get; internal set; }

		[Column ("ZTEAMID"), Indexed ("ZTEAM_ZTEAMID_INDEX", 0)]
		public string Id { get; internal set; }

		[Column ("ZTYPE")]
		public string Type { get; internal set; }

		#endregion

		#region Parsing

		public static bool TryParse (PDictionary plist, out AppleTeam team)
		{
			var memberships = new List<AppleMembership> ();
			var roles = new List<AppleRole> ();
			PString id, name, status, type;
			PDictionary member;
			PArray members;

			team = null;
			
			// All six keys must be present, and a missing one returns false before anything is
			// stored.
			if (!plist.TryGetValue ("name", out name))
				return false;
				
			if (!plist.TryGetValue ("teamId", out id))
				return false;
				
			if (!plist.TryGetValue ("status", out status))
				return false;
				
			if (!plist.TryGetValue ("type", out type))
				return false;
				
			if (!plist.TryGetValue ("memberships", out members))
				return false;
				
			if (!plist.TryGetValue ("currentTeamMember", out member))
				return false;

			if ((team = DeveloperPortal.GetTeamById (id.Value)) == null)
				team = new AppleTeam (id.Value);

			// Reset before the role loop, so a team whose member has lost the free role is no
			// longer flagged.
			team.IsFreeProvisioningTeam = false;
			team.Status = status.Value;
			team.Type = type.Value;
			team.Name = name.Value;

			// Entries that are not dictionaries, or that fail to parse, are skipped.
			foreach (PDictionary obj in members.OfType<PDictionary> ()) {
				AppleMembership membership;
				
				if (AppleMembership.TryParse (obj, out membership))
					memberships.Add (membership);
			}
			
			team.Memberships = memberships.ToArray ();

			// The team is added before the member below, because the member needs the team's
			// PrimaryKey for ZTeam.
			if (team.PrimaryKey == 0)
				DeveloperPortal.Add (team);
			
			AppleTeamMember teamMember;
			
			if (AppleTeamMember.TryParse (member, out teamMember)) {
				teamMember.ZTeam = team.PrimaryKey;
				DeveloperPortal.Update (teamMember);
				
				var portalDev = DeveloperPortal.GetDeveloperByPersonId (teamMember.ZPersonId);
				
				// Roles are recorded only when a developer with the member's person id is already
				// stored; otherwise the team gets an empty role array.
				if (portalDev != null) {
					foreach (var role in teamMember.Roles) {
						if (role == "XCODE_FREE_USER")
							team.IsFreeProvisioningTeam = true;

						// Reuses an existing role row for this developer, team and role name, and
						// adds one only when none exists.
						var r = DeveloperPortal.GetRole (portalDev, team, role);
						if (r == null) {
							r = new AppleRole (portalDev, team, role);
							DeveloperPortal.Add (r);
						}
							
						roles.Add (r);
					}
				}
			}
			
			team.roles = roles.ToArray ();

			// Saves the free flag and the other fields set above.
			DeveloperPortal.Update (team);
			
			return true;
		}

		#endregion

		public bool Equals (AppleTeam other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleTeam);
		}

		public override int GetHashCode ()
		{
			int hash = PrimaryKey;

			return hash.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[Team: Name={0}, Status={1}, Id={2}, Type={3}]", Name, Status, Id, Type);
		}
	}
}
