/*
 * Maps a Z_METADATA row holding a version, a UUID string and raw property-list bytes.
 */
using System;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("Z_METADATA")]
	class AppleMetaData {
		[Column ("Z_VERSION"), PrimaryKey, AutoIncrement]
		public int Version { get; set; }

		[Column ("Z_UUID"), MaxLength (255)]
		public string Uuid { get; set; }

		[Column ("Z_PLIST")]
		public byte[] PList { get; set; }

		public AppleMetaData ()
		{
			// Each new instance gets a fresh random GUID as its UUID, even when it is loaded
			// rather than created.
			Uuid = Guid.NewGuid ().ToString ();
		}
	}
}
