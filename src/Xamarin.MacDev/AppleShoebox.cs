/*
 * Represents one app container identifier row, tied to a team through its ZTeam key. It is built
 * either from portal property-list data or from a typed string. The dictionary parser looks up the
 * stored row by its Id, overwrites Identifier and Name, then updates or adds the row through
 * DeveloperPortal. The string parser builds a detached object marked with ZTeam -1 and does not
 * store it. Equality and hashing use only PrimaryKey, so two unsaved instances that both have key
 * 0 compare equal.
 */
using System;
using System.Linq;
using Xamarin.MacDev.SQLite;
using Diagnostics = System.Diagnostics;

namespace Xamarin.MacDev
{
    [Table("ZSHOEBOXID")]
	public sealed class AppleShoebox : IEquatable<AppleShoebox>
	{
		/// <summary>
		/// Holds an explicit prefix; only the string parser sets it, and when null the team id is
		/// used instead.
		/// </summary>
		string prefix;

		public AppleShoebox ()
		{
			EntityType = DeveloperPortal.GetEntityType ("ShoeboxID");
		}

		AppleShoebox (AppleTeam team, string id) : this ()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		[Ignore]
		public AppleTeam Team
		{
			// A key of zero or less means there is no stored team, so null is returned without a
			// lookup.
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		#region Properties loaded from the database

        [Column("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column("Z_OPT")]
		public int Options { get; internal set; }		

		[Column("ZTEAM"), Indexed ("ZSHOEBOXID_ZTEAM_INDEX", 0)]
		public int ZTeam { get; internal set; }

		[Column ("ZIDENTIFIER"), Indexed ("ZSHOEBOXID_ZIDENTIFIER_INDEX", 0)]
		public string Identifier { get; internal set; }

		[Column("ZNAME")]
		public string Name { get; internal set; }

		[Column ("ZSHOEBOXID"), Indexed ("ZSHOEBOXID_ZSHOEBOXID_INDEX", 0)]
		public string Id { get; internal set; }

		#endregion

		#region Properties that are not persisted to the database

		[Ignore]
		public string Prefix
		{
            get { return prefix ?? Team.Id; }
            private set { prefix = value; }
		}

		#endregion

		public bool Equals (AppleShoebox other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleShoebox);
		}

		public override int GetHashCode ()
		{
			int hash = PrimaryKey;

			return hash.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[Shoebox: Team={0}, Identifier={1}, Name={2}, Id={3}]", ZTeam > 0 ? Team.Name : "", Identifier, Name, Id);
		}

		public PString ToPString ()
		{
            // The placeholder prefix is joined without a dot, so identifier "com.example.app"
            // gives "$(TeamIdentifierPrefix)com.example.app", while prefix "ABCDE12345" gives
            // "ABCDE12345.com.example.app".
            if (Prefix == "$(TeamIdentifierPrefix)")
                return new PString(Prefix + Identifier);
            else
                return new PString(Prefix + "." + Identifier);
		}

		#region Parsing

		public static bool TryParse (PDictionary plist, AppleTeam team, out AppleShoebox shoebox)
		{
			PString id, name, identifier;

			shoebox = null;

			if (!plist.TryGetValue ("shoeboxId", out id))
				return false;

			if (!plist.TryGetValue ("identifier", out identifier))
				return false;

			if (!plist.TryGetValue ("name", out name))
				return false;

			// Reuses the stored row with this shoebox id, so a refresh updates that row instead of
			// adding a second one.
			if ((shoebox = DeveloperPortal.GetShoeboxById (id.Value)) == null)
				shoebox = new AppleShoebox (team, id.Value);

			shoebox.Identifier = identifier.Value;
			shoebox.Name = name.Value;

			// A positive PrimaryKey means the row already exists in the database.
			if (shoebox.PrimaryKey > 0) {
				DeveloperPortal.Update (shoebox);
			} else {
				DeveloperPortal.Add (shoebox);
			}

			return true;
		}

		public static bool TryParse (string value, out AppleShoebox shoebox)
		{
            var prefixLength = value.IndexOf('.');
			shoebox = null;

			// Rejects a string with no dot, or with its first dot at the start or the end.
			if (prefixLength == -1 || prefixLength == 0 || prefixLength == value.Length - 1)
				return false;

			var isValid = false;

			// A prefix counts only if it is exactly ten characters long and each character is a
			// digit or an uppercase A to Z, since letters above 0x5A fail the test.
			if (prefixLength == 10) {
				isValid = true;

				for (int i = 0; i < 10; i++) {
					isValid = value[i] <= 0x5A && char.IsLetterOrDigit (value[i]);
					
					if (!isValid)
						break;
				}
			}

			string prefix, identifier;
            
			// For example, "ABCDE12345.com.example.app" splits into "ABCDE12345" and
			// "com.example.app", while "com.example.app" has a three-character prefix and is kept
			// whole under the placeholder prefix.
			if (isValid) {
				prefix = value.Substring (0, prefixLength);
				identifier = value.Substring (prefixLength + 1);
			} else {
				prefix = "$(TeamIdentifierPrefix)";
				identifier = value;
			}
			
			// ZTeam -1 marks the object as having no stored team, and ToString checks for that
			// value.
			shoebox = new AppleShoebox {
				Prefix = prefix,
				Identifier = identifier,
				ZTeam = -1
			};

			return true;
		}

		#endregion
	}
}
