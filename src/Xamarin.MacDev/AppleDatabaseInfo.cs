/*
 * Maps the ZDATABASEINFO table, which records the current developer as an integer key and the time
 * of the last refresh. CurrentDeveloper turns that key into a developer through DeveloperPortal.
 * Equality and hashing use only the primary key.
 */
using System;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZDATABASEINFO")]
	class AppleDatabaseInfo : IEquatable<AppleDatabaseInfo>
	{
		[Ignore]
		public AppleDeveloper CurrentDeveloper {
			// A ZCurrentDeveloper of zero or less means no developer is set, so null is returned
			// without a lookup.
			get { return ZCurrentDeveloper > 0 ? DeveloperPortal.GetDeveloperByPrimaryKey (ZCurrentDeveloper) : null; }
		}

		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column ("Z_OPT")]
		public int Options { get; internal set; }

		[Column ("ZCURRENTDEVELOPER"), Indexed ("ZDATABASEINFO_ZCURRENTDEVELOPER_INDEX", 0)]
		public int ZCurrentDeveloper { get; set; }

		[Column ("ZLASTREFRESH")]
		public DateTime LastRefresh { get; set; }

		public bool Equals (AppleDatabaseInfo other)
		{
			// Two rows with the same primary key compare equal even if their developer or refresh
			// time differ.
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleDatabaseInfo);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}
	}
}
