/*
 * Represents a shoebox identifier, either cached as a ZSHOEBOXID row from portal property-list
 * data or parsed from a prefixed string. The plist TryParse updates or inserts the row found by
 * shoebox id. The string TryParse builds an unsaved object with ZTeam -1 and an explicit prefix,
 * and ToPString joins prefix and identifier back into one string.
 */
using System;

namespace Xamarin.MacDev
{
	[SQLite.Table ("ZSHOEBOXID")]
	public sealed class AppleShoebox : IEquatable<AppleShoebox> {
		string prefix;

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

		[SQLite.Column ("ZTEAM"), SQLite.Indexed ("ZSHOEBOXID_ZTEAM_INDEX", 0)]
		public int ZTeam { get; internal set; }

		[SQLite.Column ("ZIDENTIFIER"), SQLite.Indexed ("ZSHOEBOXID_ZIDENTIFIER_INDEX", 0)]
		public string Identifier { get; internal set; }

		[SQLite.Column ("ZNAME")]
		public string Name { get; internal set; }

		[SQLite.Column ("ZSHOEBOXID"), SQLite.Indexed ("ZSHOEBOXID_ZSHOEBOXID_INDEX", 0)]
		public string Id { get; internal set; }

		/// <summary>
		/// Only the string parser sets prefix; objects built by the plist parser or loaded from the
		/// table fall back to the team's Id.
		/// </summary>
		[SQLite.Ignore]
		public string Prefix {
			get { return prefix ?? Team.Id; }
			private set { prefix = value; }
		}

		public AppleShoebox ()
		{
			EntityType = DeveloperPortal.GetEntityType ("ShoeboxID");
		}

		AppleShoebox (AppleTeam team, string id) : this ()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		#region IEquatable implementation
		public bool Equals (AppleShoebox other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}
		#endregion

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleShoebox);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[Shoebox: Team={0}, Identifier={1}, Name={2}, Id={3}]", ZTeam != -1 ? Team.Name : "", Identifier, Name, Id);
		}

		public PString ToPString ()
		{
			// The placeholder prefix is joined without a dot, giving
			// "$(TeamIdentifierPrefix)com.example", while a team prefix gives
			// "ABCDE12345.com.example".
			if (Prefix == "$(TeamIdentifierPrefix)")
				return new PString (Prefix + Identifier);
			return new PString (Prefix + "." + Identifier);
		}

		public static bool TryParse (PDictionary plist, AppleTeam team, out AppleShoebox shoebox)
		{
			shoebox = null;

			PString shoeboxId;
			if (!plist.TryGetValue ("shoeboxId", out shoeboxId))
				return false;

			PString identifier;
			if (!plist.TryGetValue ("identifier", out identifier))
				return false;

			PString name;
			if (!plist.TryGetValue ("name", out name))
				return false;

			// A stored row is reused by shoebox id and keeps its team; only a new one takes ZTeam
			// from the team argument.
			if ((shoebox = DeveloperPortal.GetShoeboxById (shoeboxId.Value)) == null)
				shoebox = new AppleShoebox (team, shoeboxId.Value);

			shoebox.Identifier = identifier.Value;
			shoebox.Name = name.Value;

			if (shoebox.PrimaryKey > 0)
				DeveloperPortal.Update (shoebox);
			else
				DeveloperPortal.Add (shoebox);

			return true;
		}

		public static bool TryParse (string value, out AppleShoebox shoebox)
		{
			// A dot that is missing, first or last makes the value invalid.
			var index = value.IndexOf ('.');

			shoebox = null;

			if (index == -1 || index == 0 || index == value.Length - 1)
				return false;

			var valid = false;

			// A prefix counts only if the first dot is at index 10 and all ten characters before
			// it are at most 'Z' and letters or digits, which leaves only 0-9 and A-Z. For
			// example, "ABCDE12345.com.example" splits into "ABCDE12345" and "com.example", while
			// "abcde12345.x" fails on 'a'.
			if (index == 10) {
				valid = true;

				for (int i = 0; i < 10; i++) {
					if (!(valid = value[i] <= 'Z' && Char.IsLetterOrDigit (value[i])))
						break;
				}
			}

			string prefix, identifier;

			if (valid) {
				prefix = value.Substring (0, index);
				identifier = value.Substring (index + 1);
			} else {
				prefix = "$(TeamIdentifierPrefix)";
				identifier = value;
			}

			shoebox = new AppleShoebox {
				Prefix = prefix,
				Identifier = identifier,
				ZTeam = -1
			};

			return true;
		}
	}

	public class AppleShoeboxEventArgs : EventArgs
	{
		public AppleShoebox Shoebox { get; private set; }

		public AppleShoeboxEventArgs (AppleShoebox shoebox)
		{
			Shoebox = shoebox;
		}
	}
}
