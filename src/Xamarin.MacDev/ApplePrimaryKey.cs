/*
 * Maps the Z_PRIMARYKEY table, which has rows keyed by entity number with a name, a Super value
 * and a Max value.
 */
using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("Z_PRIMARYKEY")]
	class ApplePrimaryKey {
		[Column ("Z_ENT"), PrimaryKey, AutoIncrement]
		public int EntityType { get; set; }

		[Column ("Z_NAME")]
		public string Name { get; set; }

		[Column ("Z_SUPER")]
		public int Super { get; set; }

		[Column ("Z_MAX")]
		public int Max { get; set; }
	}
}
