/*
 * Holds one membership entry read from a portal property list. TryParse needs all five string keys
 * and, unlike the developer parser, stores nothing in the database.
 */
namespace Xamarin.MacDev {
	public sealed class AppleMembership {
		public string Id { get; internal set; }
		public string ProductId { get; internal set; }
		public string Name { get; internal set; }
		public string Status { get; internal set; }
		public string Platform { get; internal set; }

		public override string ToString ()
		{
			return string.Format ("[Membership: Name={0}, Platform={1}, Status={2}]", Name, Platform, Status);
		}

		/// <summary>
		/// Returns false with membership null as soon as membershipId, membershipProductId, name,
		/// status or platform is absent, so a partly filled membership is never returned.
		/// </summary>
		public static bool TryParse (PDictionary plist, out AppleMembership membership)
		{
			membership = null;

			PString id;
			if (!plist.TryGetValue ("membershipId", out id))
				return false;

			PString productId;
			if (!plist.TryGetValue ("membershipProductId", out productId))
				return false;

			PString name;
			if (!plist.TryGetValue ("name", out name))
				return false;

			PString status;
			if (!plist.TryGetValue ("status", out status))
				return false;

			PString platform;
			if (!plist.TryGetValue ("platform", out platform))
				return false;

			membership = new AppleMembership () {
				ProductId = productId.Value,
				Platform = platform.Value,
				Status = status.Value,
				Name = name.Value,
				Id = id.Value
			};

			return true;
		}
	}
}
