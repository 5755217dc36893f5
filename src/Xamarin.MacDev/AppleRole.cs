/*
 * Stores one role name that a developer holds in a team as a ZROLE row, pointing to its developer
 * and team by primary key. Developer and Team are fetched from the database on each read and are
 * null when their key is 0 or less. AppleTeam.TryParse builds roles through the internal
 * constructor.
 */
using System;

namespace Xamarin.MacDev
{
	[SQLite.Table ("ZROLE")]
	public sealed class AppleRole : IEquatable<AppleRole> {
		[SQLite.Ignore]
		public AppleDeveloper Developer {
			get { return ZDeveloper > 0 ? DeveloperPortal.GetDeveloperByPrimaryKey (ZDeveloper) : null; }
		}

		[SQLite.Ignore]
		public AppleTeam Team {
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[SQLite.Column ("Z_PK"), SQLite.PrimaryKey, SQLite.AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[SQLite.Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[SQLite.Column ("Z_OPT")]
		public int Options { get; internal set; }

		[SQLite.Column ("ZDEVELOPER"), SQLite.Indexed ("ZROLE_ZDEVELOPER_INDEX", 0)]
		public int ZDeveloper { get; internal set; }

		[SQLite.Column ("ZTEAM"), SQLite.Indexed ("ZROLE_ZTEAM_INDEX", 0)]
		public int ZTeam { get; internal set; }

		[SQLite.Column ("ZROLE")]
		public string Role { get; internal set; }

		public AppleRole ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Role");
		}

		/// <summary>
		/// Both developer and team must already have primary keys, because only their keys are
		/// copied.
		/// </summary>
		internal AppleRole (AppleDeveloper developer, AppleTeam team, string role) : this ()
		{
			ZDeveloper = developer.PrimaryKey;
			ZTeam = team.PrimaryKey;
			Role = role;
		}

		#region IEquatable implementation
		/// <summary>
		/// Identity is the ZROLE primary key alone; the role text is not compared.
		/// </summary>
		public bool Equals (AppleRole other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}
		#endregion

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleRole);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[Role: Developer={0}, Team={1}, Role={2}]", Developer.Email, Team.Name, Role);
		}
	}

	public class AppleRoleEventArgs : EventArgs
	{
		public AppleRole Role { get; private set; }

		public AppleRoleEventArgs (AppleRole role)
		{
			Role = role;
		}
	}
}
