/*
 * Holds a developer-portal app group as a row of the ZAPPLICATIONGROUP table. TryParse reads a
 * portal property-list dictionary, reuses the stored group with the same applicationGroup id or
 * creates one tied to the team, copies its fields, and then saves it through
 * DeveloperPortal.Update or Add. Prefix is not a column: it lives in a field and falls back to the
 * team's Id. Equality and hashing use only PrimaryKey.
 */
using System;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZAPPLICATIONGROUP")]
	public class AppleAppGroup : IEquatable<AppleAppGroup> {
		/// <summary>
		/// Set only by TryParse; while it is null, Prefix reads the team's Id.
		/// </summary>
		string prefix;

		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey {
			get; internal set;
		}

		[Ignore]
		public AppleTeam Team {
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[Column ("Z_ENT")]
		public int EntityType {
			get; internal set;
		}

		[Column ("Z_OPT")]
		public int Options {
			get; internal set;
		}

		[Column ("ZTEAM"), Indexed ("ZAPPLICATIONGROUP_ZTEAM_INDEX", 0)]
		public int ZTeam {
			get; internal set;
		}

		[Column ("ZAPPLICATIONGROUP"), Indexed ("ZAPPLICATIONGROUP_ZAPPLICATIONGROUP_INDEX", 0)]
		public string Id {
			get; internal set;
		}

		[Column ("ZIDENTIFIER"), Indexed ("ZAppGroup_ZIDENTIFIER_INDEX", 0)]
		public string Identifier {
			get; internal set;
		}

		[Column ("ZNAME")]
		public string Name {
			get; internal set;
		}

		[Column ("ZSTATUS")]
		public string Status {
			get; set;
		}

		[Ignore]
		public string Prefix {
			// When the prefix field is null, this reads Team.Id, so a group with neither a prefix
			// nor a resolvable team throws here.
			get { return prefix ?? Team.Id; }
			private set { prefix = value; }
		}

		public AppleAppGroup ()
		{
			EntityType = DeveloperPortal.GetEntityType ("AppGroup");
		}

		/// <summary>
		/// Sets only the team link and the id; the remaining fields are filled in by TryParse.
		/// </summary>
		AppleAppGroup (AppleTeam team, string id) : this ()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		public bool Equals (AppleAppGroup other)
		{
			// Unsaved groups all share key 0 and so compare equal to one another.
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleAppGroup);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[AppGroup: Id={0}, Identifier={1}, Name={2}, Status={3}]", Id, Identifier, Name, Status);
		}

		public static bool TryParse (PDictionary plist, AppleTeam team, out AppleAppGroup group)
		{
			// The keys applicationGroup, identifier, prefix, status and name are all required; if
			// any is missing the method returns false with group null and nothing is written.
			group = null;

			PString id, identifier, prefix, name;

			if (!plist.TryGetValue ("applicationGroup", out id))
				return false;

			if (!plist.TryGetValue ("identifier", out identifier))
				return false;

			if (!plist.TryGetValue ("prefix", out prefix))
				return false;

			PString status;

			if (!plist.TryGetValue ("status", out status))
				return false;

			if (!plist.TryGetValue ("name", out name))
				return false;

			// Reusing the stored group with the same id makes a repeated parse update its row
			// instead of adding a second one.
			if ((group = DeveloperPortal.GetApplicationGroupById (id.Value)) == null)
				group = new AppleAppGroup (team, id.Value);

			group.Identifier = identifier.Value;
			group.Prefix = prefix.Value;
			group.Status = status.Value;
			group.Name = name.Value;

			// A key above 0 marks a row already in the database; a new group still has key 0 and
			// is added.
			if (group.PrimaryKey > 0)
				DeveloperPortal.Update (group);
			else
				DeveloperPortal.Add (group);

			return true;
		}
	}
}
