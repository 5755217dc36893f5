/*
 * Stores a registered device as a database row, filled either from portal JSON or from a connected
 * device. The owning team is kept as a key that is resolved through DeveloperPortal on each read.
 * Family and Platform are derived on each read from the raw DeviceClass and RawPlatform strings.
 */
using System;

using Newtonsoft.Json;

using Xamarin.MacDev.SQLite;

namespace Xamarin.MacDev {
	[Table ("ZDEVICE")]
	public sealed class AppleDevice : IEquatable<AppleDevice> {
		[Ignore]
		public AppleTeam Team {
			get { return ZTeam > 0 ? DeveloperPortal.GetTeamByPrimaryKey (ZTeam) : null; }
		}

		[Column ("Z_PK"), PrimaryKey, AutoIncrement]
		public int PrimaryKey { get; internal set; }

		[Column ("Z_ENT")]
		public int EntityType { get; internal set; }

		[Column ("Z_OPT")]
		public int Options { get; internal set; }

		[Column ("ZTEAM"), Indexed ("ZDEVICE_ZTEAM_INDEX", 0)]
		public int ZTeam { get; set; }

		[Column ("ZDEVICECLASS"), JsonProperty ("deviceClass")]
		public string DeviceClass { get; internal set; }

		[Column ("ZDEVICEID"), Indexed ("ZDEVICE_ZDEVICEID_INDEX", 0), JsonProperty ("deviceId")]
		public string Id { get; internal set; }

		[Column ("ZDEVICENUMBER"), Indexed ("ZDEVICE_ZDEVICENUMBER_INDEX", 0), JsonProperty ("deviceNumber")]
		public string SerialNumber { get; internal set; }

		[Column ("ZDEVICEPLATFORM"), JsonProperty ("devicePlatform")]
		public string RawPlatform { get; internal set; }

		[Column ("ZMODEL"), JsonProperty ("model")]
		public string Model { get; internal set; }

		[Column ("ZNAME"), JsonProperty ("name")]
		public string Name { get; internal set; }

		[Column ("ZSTATUS"), JsonProperty ("status")]
		public string Status { get; set; }

		/// <summary>
		/// Matching is case-insensitive: "iPad" gives iPad, "tvOS" or "TV" gives TV, and any other
		/// class, such as "iPod", falls to iPhone. DeviceClass must not be null, since ToLower is
		/// called on it.
		/// </summary>
		[Ignore]
		public AppleDeviceFamily Family
		{
			get
			{
				switch (DeviceClass.ToLower ())
				{
				case "watch":
					return AppleDeviceFamily.Watch;
				case "ipad":
					return AppleDeviceFamily.iPad;
				case "tvos":
				case "tv":
					return AppleDeviceFamily.TV;
				default:
					return AppleDeviceFamily.iPhone;
				}
			}
		}

		[Ignore]
		public ApplePlatform Platform {
			get {
				ApplePlatform platform;
				// The success result is not checked, so an unrecognized platform string yields
				// whatever TryParse leaves in its out value.
				ApplePlatform.TryParse (RawPlatform, out platform);

				return platform;
			}
		}

		public AppleDevice ()
		{
			EntityType = DeveloperPortal.GetEntityType ("Device");
		}

		// Used when adding a new device from IPhoneDevice
		public AppleDevice (AppleTeam team, IMobileDevice device) : this()
		{
			// Puts the device UDID into SerialNumber and the family name into DeviceClass, while
			// Id stays unset.
			ZTeam = team.PrimaryKey;
			SerialNumber = device.Udid;
			Name = device.Name;
			DeviceClass = device.DeviceFamily.ToString ();
		}

		public AppleDevice (AppleTeam team, string id) : this()
		{
			ZTeam = team.PrimaryKey;
			Id = id;
		}

		/// <summary>
		/// Compares only PrimaryKey, so two unsaved devices (key 0) are equal.
		/// </summary>
		public bool Equals (AppleDevice other)
		{
			return other != null && other.PrimaryKey == PrimaryKey;
		}

		public override bool Equals (object obj)
		{
			return Equals (obj as AppleDevice);
		}

		public override int GetHashCode ()
		{
			return PrimaryKey.GetHashCode ();
		}

		#region ToString

		public override string ToString ()
		{
			// Reads Team.Name, so ZTeam must refer to a stored team for this to work.
			return string.Format (String.Format ("[Device: Team={0}, Id={1}, SerialNumber={2}, Platform={3}, Name={4}]", Team.Name, Id, SerialNumber, Platform, Name));
		}

		#endregion
	}
}
