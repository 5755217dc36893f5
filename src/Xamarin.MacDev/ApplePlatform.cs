/*
 * Models each Apple platform as one shared instance reached through static properties, with
 * lookups from the PlatformName enum or from free text. Instances compare by value, not reference.
 * Equality joins the base platform string with SubPlatform and ignores case. ToString returns only
 * the base string, so iOS, tvOS and watchOS all print as "ios".
 */
using System;

namespace Xamarin.MacDev {
	public class ApplePlatform : IEquatable<ApplePlatform> {
		/// <summary>
		/// Maps the PlatformName enum onto the shared instances; any other value yields null and
		/// false. This method never returns Safari, which is reached only through TryParse.
		/// </summary>
		static public bool TryGetPlatformForName (PlatformName name, out ApplePlatform platform)
		{
			switch (name) {
			case PlatformName.MacOSX:
				platform = ApplePlatform.Mac;
				return true;
			case PlatformName.WatchOS:
				platform = ApplePlatform.watchOS;
				return true;
			case PlatformName.TvOS:
				platform = ApplePlatform.tvOS;
				return true;
			case PlatformName.iOS:
				platform = ApplePlatform.iOS;
				return true;
			default:
				platform = null;
				return false;
			}
		}

		static public bool TryParse (string platformDescription, out ApplePlatform platform)
		{
			// Lower-cases the description first, so matching ignores case: "WatchOS" becomes
			// "watchos" and yields watchOS. The description must not be null, since ToLower is
			// called on it.
			switch (platformDescription.ToLower ()) {
			case "ios":
			case "iphonesimulator":
			case "iphone":
				platform = ApplePlatform.iOS;
				return true;
			case "watch":
			case "watchos":
				platform = ApplePlatform.watchOS;
				return true;
			case "tvos":
				platform = ApplePlatform.tvOS;
				return true;
			case "mac":
				platform = ApplePlatform.Mac;
				return true;
			case "safari":
				platform = ApplePlatform.Safari;
				return true;
			default:
				platform = null;
				return false;
			}
		}

		/// <summary>
		/// The three "ios" instances differ only by SubPlatform, which Equals appends to the base
		/// string: iOS compares as "ios", tvOS as "iostvos" and watchOS as "ioswatch", so none of
		/// them equals another.
		/// </summary>
		static public ApplePlatform iOS {
			get;
		} = new ApplePlatform ("ios") { DisplayName = "iOS" };

		static public ApplePlatform tvOS {
			get;
		} = new ApplePlatform ("ios") { DisplayName = "tvOS", SubPlatform = "tvOS" };

		static public ApplePlatform watchOS {
			get;
		} = new ApplePlatform ("ios") { DisplayName = "watchOS", SubPlatform = "watch" };

		static public ApplePlatform Mac {
			get;
		} = new ApplePlatform ("mac") { DisplayName = "Mac" };
		static public ApplePlatform Safari {
			get;
		} = new ApplePlatform ("safari") { DisplayName = "Safari" };

		public string DisplayName {
			get;
			private set;
		}

		public string SubPlatform {
			get;
			private set;
		}

		readonly string platform;

		public ApplePlatform (string platform)
		{
			// A null or empty platform string throws, so every instance has a usable base string
			// for ToString and GetHashCode.
			if (string.IsNullOrEmpty (platform))
				throw new ArgumentException ("platform");

			this.platform = platform;
		}
		public static bool operator == (ApplePlatform left, ApplePlatform right)
		{
			// The casts to object keep this from calling the operator again. Two nulls are equal,
			// and a single null is unequal.
			if ((object) left == null || (object) right == null)
				return (object) left == (object) right;
			return left.Equals (right);
		}

		public static bool operator != (ApplePlatform left, ApplePlatform right)
		{
			return !(left == right);
		}

		public bool Equals (ApplePlatform other)
		{
			return String.Equals (platform + SubPlatform, other.platform + other.SubPlatform, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals (object obj)
		{
			var m = obj as ApplePlatform;
			return m != null && Equals (m);
		}

		public override int GetHashCode ()
		{
			// Hashes only the base string, so iOS, tvOS and watchOS share a hash code even though
			// they compare unequal.
			return StringComparer.OrdinalIgnoreCase.GetHashCode (platform);
		}

		public override string ToString ()
		{
			return platform;
		}
	}
}
