/*
 * Maps rows of the Z_PRIMARYKEY table, keyed by entity type number, each holding a name and the
 * integers Super and Max.
 */
using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev
{
    [Table("Z_PRIMARYKEY")]
	class ApplePrimaryKey
	{
        public ApplePrimaryKey()
        {
        }

		[Column("Z_ENT"), PrimaryKey, AutoIncrement]
		public int EntityType { get; set; }

        [Column("Z_NAME")]
		public string Name { get; set; }

        [Column("Z_SUPER")]
		public int Super { get; set; }

		[Column("Z_MAX")]
		public int Max { get; set; }

	}
}
