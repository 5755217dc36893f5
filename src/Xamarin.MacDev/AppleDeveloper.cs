/*
 * Stores an Apple developer account as a database row and builds or refreshes it from a portal
 * property list. TryParse reads six required keys and reuses the stored developer with the same id
 * when DeveloperPortal has one. It then copies the fresh values over that developer and updates or
 * adds the row. Equality rests on the database key alone.
 */
using System;

using Newtonsoft.Json;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZDEVELOPER")]
	public sealed class AppleDeveloper : IEquatable<AppleDeveloper> {
		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column ("Z_OPT")]
		public int Options { get; internal set; }

		[Column ("ZPERSONID")]
		public int PersonId { get; internal set; }

		[Column ("ZDATABASEINFO"), Indexed ("ZDEVELOPER_ZDATABASEINFO_INDEX", 0)]
		public int DatabaseInfo { get; internal set; }

		[Column ("ZDEVELOPERID"), Indexed ("ZDEVELOPER_ZDEVELOPERID_INDEX", 0)]
		public string Id { get; internal set; }

		[Column ("ZDEVELOPERSTATUS")]
		public string Status { get; internal set; }

		[Column ("ZEMAIL")]
		public string Email { get; internal set; }

		[Column ("ZFIRSTNAME")]
		public string FirstName { get; internal set; }

		[Column ("ZLASTNAME")]
		public string LastName { get; internal set; }

		[Column ("ZUSERNAME")]
		public string UserName { get; internal set; }

		[Column ("ZPASSITEMID")]
		public string PassItemId { get; internal set; }

		[Column ("ZDESCRIPTION")]
		public string Description { get; set; }

		/// <summary>
		/// Sets EntityType for the "Developer" entity, and the private id constructor chains here
		/// to get the same value.
		/// </summary>
		public AppleDeveloper ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Developer");
		}

		AppleDeveloper (string id)
			: this ()
		{
			Id = id;
		}

		/// <summary>
		/// Compares only PrimaryKey, so two unsaved developers (key 0) are equal.
		/// </summary>
		public bool Equals (AppleDeveloper other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleDeveloper);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		#region ToString

		public override string ToString ()
		{
			return String.Format ("[Developer: PersonId={0}, Id={1}, Status={2}, Email={3}, FirstName={4}, LastName={5}]", PersonId, Id, Status, Email, FirstName, LastName);
		}

		#endregion

		/// <summary>
		/// Returns false with developer null, and writes nothing, as soon as personId, developerId,
		/// developerStatus, firstName, lastName or email is missing. personId is read as a number
		/// and the rest as strings.
		/// </summary>
		public static bool TryParse (PDictionary plist, string userName, Guid passItemId, out AppleDeveloper developer)
		{
			developer = null;

			PNumber personId;
			if (!plist.TryGetValue ("personId", out personId))
				return false;

			PString devId;
			if (!plist.TryGetValue ("developerId", out devId))
				return false;

			PString status;
			if (!plist.TryGetValue ("developerStatus", out status))
				return false;

			PString firstName;
			if (!plist.TryGetValue ("firstName", out firstName))
				return false;

			PString lastName;
			if (!plist.TryGetValue ("lastName", out lastName))
				return false;

			PString email;
			if (!plist.TryGetValue ("email", out email))
				return false;

			// Description, UserName and PassItemId are set only for a new developer, so an
			// existing row keeps its stored values for those three. For example, a developer
			// renamed on the portal gets a new FirstName and LastName but keeps the old
			// Description.
			if ((developer = DeveloperPortal.GetDeveloperById (devId.Value)) == null)
			{
				developer = new AppleDeveloper (devId.Value) {
					Description = $"{firstName.Value} {lastName.Value}",
					UserName = userName,
					PassItemId = passItemId.ToString ()
				};
			}

			developer.FirstName = firstName.Value;
			developer.LastName = lastName.Value;
			developer.PersonId = personId.Value;
			developer.Status = status.Value;
			developer.Email = email.Value;

			// A positive key means the row came from the database, so it is updated, while a new
			// developer still has key 0 and is added.
			if (developer.PrimaryKey > 0)
				DeveloperPortal.Update (developer);
			else
				DeveloperPortal.Add (developer);

			return true;
		}
	}
}
