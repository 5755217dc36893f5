/*
 * An SDK or OS version such as 8.0 or 9.3.1, compared part by part; the empty version stands for
 * "use the default".
 */
using System;
using System.Linq;

namespace Xamarin.MacDev {
	public class IPhoneSdkVersion : IComparable<IPhoneSdkVersion>, IEquatable<IPhoneSdkVersion> {
		/// <summary>
		/// The array is kept exactly as passed. A version has any number of parts, and none means
		/// UseDefault.
		/// </summary>
		readonly int[] parts;

		public IPhoneSdkVersion (params int[] parts)
		{
			this.parts = parts;
		}

		public static readonly IPhoneSdkVersion UseDefault = new IPhoneSdkVersion ();
		public static readonly IPhoneSdkVersion V8_0 = new IPhoneSdkVersion (8, 0);

		public bool IsUseDefault => parts.Length == 0;

		public static IPhoneSdkVersion Parse (string s)
		{
			IPhoneSdkVersion version;
			if (!TryParse (s, out version))
				throw new FormatException ($"'{s}' is not a version.");
			return version;
		}

		/// <summary>
		/// For example, "9.3.1" gives the parts 9, 3 and 1. Null or empty text, an empty part as in
		/// "9..1", a part that is not an int, or a negative part returns false with version null.
		/// </summary>
		public static bool TryParse (string s, out IPhoneSdkVersion version)
		{
			version = null;
			if (string.IsNullOrEmpty (s))
				return false;
			var parts = s.Split ('.');
			var numbers = new int[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				if (!int.TryParse (parts[i], out numbers[i]) || numbers[i] < 0)
					return false;
			version = new IPhoneSdkVersion (numbers);
			return true;
		}

		/// <summary>
		/// A missing part counts as 0, so 8 equals 8.0. For 9.3 against 9.3.1, the first two parts
		/// match, then 0 against 1 at the third part gives -1. Any version sorts above null.
		/// </summary>
		public int CompareTo (IPhoneSdkVersion other)
		{
			if (other is null)
				return 1;
			for (int i = 0; i < Math.Max (parts.Length, other.parts.Length); i++) {
				int a = i < parts.Length ? parts[i] : 0, b = i < other.parts.Length ? other.parts[i] : 0;
				if (a != b)
					return a.CompareTo (b);
			}
			return 0;
		}

		public bool Equals (IPhoneSdkVersion other) => CompareTo (other) == 0;
		public override bool Equals (object obj) => Equals (obj as IPhoneSdkVersion);
		/// <summary>
		/// Trailing zero parts are skipped, so 8 and 8.0, which compare equal, also hash alike.
		/// </summary>
		public override int GetHashCode () => parts.Reverse ().SkipWhile (p => p == 0).Aggregate (17, (h, p) => h * 31 + p);
		public override string ToString () => string.Join (".", parts);

		public static bool operator < (IPhoneSdkVersion a, IPhoneSdkVersion b) => Compare (a, b) < 0;
		public static bool operator > (IPhoneSdkVersion a, IPhoneSdkVersion b) => Compare (a, b) > 0;
		public static bool operator <= (IPhoneSdkVersion a, IPhoneSdkVersion b) => Compare (a, b) <= 0;
		public static bool operator >= (IPhoneSdkVersion a, IPhoneSdkVersion b) => Compare (a, b) >= 0;

		/// <summary>
		/// Null sorts below every version, and two nulls are equal, so the operators never call
		/// CompareTo on null.
		/// </summary>
		static int Compare (IPhoneSdkVersion a, IPhoneSdkVersion b) => a is null ? (b is null ? 0 : -1) : a.CompareTo (b);
	}
}
