/*
 * Caches a team's merchant identifier as a ZMERCHANT row. TryParse reads one portal property-list
 * entry, reuses the row stored under the same merchant id or creates one tied to the team, copies
 * the other fields in, then updates or inserts it through DeveloperPortal.
 */
using System;

namespace Xamarin.MacDev
{
	[SQLite.Table ("ZMERCHANT")]
	public class AppleMerchant : IEquatable<AppleMerchant> {
		string prefix;

		[SQLite.Ignore]
		public AppleTeam Team {
			// A ZTeam of 0 or less means there is no team row, so null is returned without a
			// query.
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[SQLite.Column ("Z_PK"), SQLite.PrimaryKey, SQLite.AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[SQLite.Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[SQLite.Column ("Z_OPT")]
		public int Options { get; internal set; }

		[SQLite.Column ("ZTEAM"), SQLite.Indexed ("ZMERCHANT_ZTEAM_INDEX", 0)]
		public int ZTeam { get; internal set; }

		[SQLite.Column ("ZMERCHANTID"), SQLite.Indexed ("ZMERCHANT_ZMERCHANTID_INDEX", 0)]
		public string Id { get; internal set; }

		[SQLite.Column ("ZIDENTIFIER"), SQLite.Indexed ("ZMERCHANT_ZIDENTIFIER_INDEX", 0)]
		public string Identifier { get; internal set; }

		[SQLite.Column ("ZNAME")]
		public string Name { get; internal set; }

		[SQLite.Column ("ZSTATUS")]
		public string Status { get; set; }
	
		/// <summary>
		/// Prefix is marked Ignore, so SQLite-net neither stores nor loads it; when it was never
		/// set on this object, the getter falls back to the team's Id, which needs a team to exist.
		/// </summary>
		[SQLite.Ignore]
		public string Prefix {
			get { return prefix ?? Team.Id; }
			private set { prefix = value; }
		}

		public AppleMerchant ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Merchant");
		}

		AppleMerchant (AppleTeam team, string id) : this ()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		#region IEquatable implementation
		public bool Equals (AppleMerchant other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}
		#endregion

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleMerchant);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		public override string ToString ()
		{
			return string.Format ("[Merchant: Id={0}, Identifier={1}, Name={2}, Status={3}]", Id, Identifier, Name, Status);
		}

		public static bool TryParse (PDictionary plist, AppleTeam team, out AppleMerchant merchant)
		{
			merchant = null;

			PString omcId;
			// All five keys are required; a missing one returns false with merchant still null and
			// nothing written.
			if (!plist.TryGetValue ("omcId", out omcId))
				return false;

			PString identifier;
			if (!plist.TryGetValue ("identifier", out identifier))
				return false;

			PString prefix;
			if (!plist.TryGetValue ("prefix", out prefix))
				return false;

			PString status;
			if (!plist.TryGetValue ("status", out status))
				return false;

			PString name;
			if (!plist.TryGetValue ("name", out name))
				return false;

			// An existing row keeps its primary key and team; only a new merchant takes ZTeam from
			// the team argument, so that team must already have a primary key.
			if ((merchant = DeveloperPortal.GetMerchantById (omcId.Value)) == null)
				merchant = new AppleMerchant (team, omcId.Value);

			merchant.Identifier = identifier.Value;
			merchant.Prefix = prefix.Value;
			merchant.Status = status.Value;
			merchant.Name = name.Value;

			// A positive key means the row came from the database and is updated; a new object
			// still has key 0 and is inserted.
			if (merchant.PrimaryKey > 0)
				DeveloperPortal.Update (merchant);
			else
				DeveloperPortal.Add (merchant);

			return true;
		}
	}

	public class AppleMerchantEventArgs : EventArgs
	{
		public AppleMerchant Merchant { get; private set; }

		public AppleMerchantEventArgs (AppleMerchant merchant)
		{
			Merchant = merchant;
		}
	}
}
