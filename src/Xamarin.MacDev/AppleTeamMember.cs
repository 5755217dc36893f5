/*
 * Maps a team member to a row of the ZTEAMMEMBER table and builds or refreshes members from
 * property-list dictionaries. TryParse reuses the stored record that has the same team member id,
 * or creates a new one, then saves it through DeveloperPortal. Team and AppleDeveloper resolve
 * their integer foreign keys only when read, and equality rests on the primary key alone.
 */
using System;
using System.Linq;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZTEAMMEMBER")]
	public sealed class AppleTeamMember : IEquatable<AppleTeamMember>
	{
		[Ignore]
		public AppleTeam Team {
			// A ZTeam of zero or less means no team is linked, so null is returned without a
			// lookup.
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[Ignore]
		public AppleDeveloper AppleDeveloper {
			get { return ZPersonId > 0 ? DeveloperPortal.GetDeveloperByPersonId (ZPersonId) : null; }
		}

		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column ("Z_OPT")]
		public int Options { get; internal set; }

		[Column ("ZTEAMMEMBERID"), Indexed ("ZTEAMMEMBER_ZTEAMMEMBERID_INDEX", 0)]
		public string TeamMemberId { get; set; }

		[Column ("ZPERSONID")]
		public int ZPersonId { get; set; }

		[Column ("ZTEAM")]
		public int ZTeam { get; set; }

		/// <summary>
		/// Roles is not a column, so it is not persisted and holds only what TryParse last assigned
		/// to this instance.
		/// </summary>
		[Ignore]
		public string[] Roles { get; set; }

		public AppleTeamMember()
		{
			// Each new instance gets its entity number from DeveloperPortal by entity name.
			EntityType = DeveloperPortal.GetEntityType ("TeamMember");
		}

		AppleTeamMember(string teamMemberId) : this()
		{
			TeamMemberId = teamMemberId;
		}

		public override string ToString ()
		{
			return string.Format("[TeamMember: TeamMemberId={0}, PersonId={1}, Roles={2}]", TeamMemberId, ZPersonId, string.Join(",", Roles ?? new string[0]));
		}

		/// <summary>
		/// Returns false, leaving member null and saving nothing, when any of teamMemberId,
		/// personId or roles is missing, because all three are checked before any lookup or write.
		/// </summary>
		public static bool TryParse (PDictionary plist, out AppleTeamMember member)
		{
			member = null;

			PString id;
			if (!plist.TryGetValue ("teamMemberId", out id))
				return false;

			PNumber personId;
			if (!plist.TryGetValue ("personId", out personId))
				return false;

			PArray rolesValue;
			if (!plist.TryGetValue ("roles", out rolesValue))
				return false;

			// Reusing the existing record keeps its primary key, so the check below updates that
			// row instead of adding a duplicate.
			if ((member = DeveloperPortal.GetTeamMemberById (id.Value)) == null)
				member = new AppleTeamMember(id.Value);

			member.ZPersonId = personId.Value;
			member.Roles = rolesValue.ToStringArray ();

			// A primary key of zero means the record was never stored. For example, a member made
			// by the private constructor has PrimaryKey 0 and goes to Add.
			if (member.PrimaryKey > 0)
				DeveloperPortal.Update (member);
			else
				DeveloperPortal.Add (member);

			return true;
		}

		public bool Equals (AppleTeamMember other)
		{
			// Two unsaved members both have PrimaryKey 0 and so compare equal.
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleTeamMember);
		}

		public override int GetHashCode()
		{
			return PrimaryKey.GetHashCode ();
		}
	}

	public class AppleTeamMemberEventArgs : EventArgs
	{
		public AppleTeamMember TeamMember { get; private set; }

		public AppleTeamMemberEventArgs (AppleTeamMember teamMember)
		{
			TeamMember = teamMember;
		}
	}
}
