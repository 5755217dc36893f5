/*
 * Represents a team member row, found by its member id and linked to a developer by person id and
 * to a team by the ZTeam key. TryParse fills and saves the member but does not set ZTeam, so the
 * caller sets it and saves the member again. Equality and hashing use only PrimaryKey.
 */
using System;
using System.Linq;
using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev
{
    [Table("ZTEAMMEMBER")]
	public sealed class AppleTeamMember : IEquatable<AppleTeamMember>
	{
		public AppleTeamMember ()
		{
			EntityType = DeveloperPortal.GetEntityType ("TeamMember");
		}
		
		AppleTeamMember (string teamMemberId) : this ()
		{
			TeamMemberId = teamMemberId;
		}

		[Ignore]
		public AppleTeam Team
		{
			// A team key of zero or less means the member is not linked yet, so null is returned
			// without a lookup.
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[Ignore]
		public AppleDeveloper AppleDeveloper
		{
			// A person id of zero or less returns null without a lookup.
			get { return ZPersonId > 0 ? DeveloperPortal.GetDeveloperByPersonId (ZPersonId) : null; }
		}
		
		#region Properties loaded from the database

        [Column("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column("Z_OPT")]
		public int Options { get; internal set; }		

        [Indexed("ZTEAMMEMBER_ZTEAMMEMBERID_INDEX", 0), Column("ZTEAMMEMBERID")]
		public string TeamMemberId { get; set; }

        [Column("ZPERSONID")]
		public int ZPersonId { get; set; }

		[Column("ZTEAM")]
		public int ZTeam { get; set; }

		#endregion

		#region Properties that are not persisted to the database

		/// <summary>
		/// Filled only by TryParse from the dictionary's role names; a row read back from the
		/// database does not carry them.
		/// </summary>
		[Ignore]
		public string [] Roles { get; set; }

		#endregion

		public override string ToString ()
		{
			return string.Format ("[TeamMember: TeamMemberId={0}, PersonId={1}, Roles={2}]", TeamMemberId, ZPersonId, string.Join (",", Roles ?? new string [0]));
		}

		#region Parsing

		public static bool TryParse (PDictionary plist, out AppleTeamMember member)
		{
			member = null;

			PString id;

			// teamMemberId, personId and roles must all be present, or false is returned before
			// any lookup.
			if (!plist.TryGetValue ("teamMemberId", out id))
				return false;

			PNumber personId;

			if (!plist.TryGetValue ("personId", out personId))
				return false;

			PArray roles;

			if (!plist.TryGetValue ("roles", out roles))
				return false;

			// Reuses the stored row with this member id, so parsing the same member again updates
			// one row.
			if ((member = DeveloperPortal.GetTeamMemberById (id.Value)) == null)
				member = new AppleTeamMember (id.Value);

			member.ZPersonId = personId.Value;
			member.Roles = roles.ToStringArray ();

			if (member.PrimaryKey > 0) {
				DeveloperPortal.Update (member);
			} else {
				DeveloperPortal.Add (member);
			}

			return true;
		}

		#endregion
		public bool Equals (AppleTeamMember other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleTeamMember);
		}

		public override int GetHashCode ()
		{
			int hash = PrimaryKey;

			return hash.GetHashCode ();
		}
	}
}
