/*
 * Maps the Z_METADATA table row, keyed by an auto-incremented version, with a UUID string and raw
 * property-list bytes.
 */
using System;
using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev
{
    [Table("Z_METADATA")]
	class AppleMetaData
	{
		public AppleMetaData()
		{
			// Each new instance gets a freshly generated random UUID string.
			Uuid = Guid.NewGuid().ToString();
		}
		[Column("Z_VERSION"), PrimaryKey, AutoIncrement]
		public int Version { get; set; }

        [Column("Z_UUID"), MaxLength(255)]
		public string Uuid { get; set; }

        [Column("Z_PLIST")]
		public byte [] PList { get; set; }
	}
}
