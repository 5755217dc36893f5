/*
 * Wraps a non-empty platform name so it can be compared as a value. Three shared instances, iOS,
 * Mac and Safari, carry a display text that is separate from the name. Equality ignores the case
 * of the name, and ToString returns the name as it was given.
 */
using System;
using System.Diagnostics;

namespace Xamarin.MacDev
{
	public class ApplePlatform : IEquatable<ApplePlatform>
	{
		readonly string platform;
		
		/// <summary>
		/// Throws ArgumentException for a null or empty name, so every instance holds a usable
		/// name.
		/// </summary>
		public ApplePlatform (string platform)
		{
			if (string.IsNullOrEmpty (platform))
				throw new ArgumentException ("platform");
			
			this.platform = platform;
		}
		
		public static ApplePlatform iOS {
			get { return ios; }
		}
		
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		static ApplePlatform ios = new ApplePlatform ("ios") {
			DisplayName = "iOS",
		};
		
		public static ApplePlatform Mac {
			get { return mac; }
		}
		
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		static ApplePlatform mac = new ApplePlatform ("mac") {
			DisplayName = "Mac",
		};
		
		public static ApplePlatform Safari {
			get { return safari; }
		}
		
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		static ApplePlatform safari = new ApplePlatform ("safari") {
			DisplayName = "Safari",
		};

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		string displayName; public string DisplayName {
			get { return displayName; }
			set { displayName = value; }
		}
		
		public static bool operator == (ApplePlatform left, ApplePlatform right)
		{
			// Null operands are compared by reference, so two nulls are equal and null never
			// equals an instance; otherwise new ApplePlatform ("IOS") == ApplePlatform.iOS is
			// true.
			return ReferenceEquals (left, null) || ReferenceEquals (right, null) ? ReferenceEquals (left, right) : left.Equals (right);
		}
		
		public static bool operator != (ApplePlatform left, ApplePlatform right)
		{
			return !(left == right);
		}
		
		public bool Equals (ApplePlatform other)
		{
			// OrdinalIgnoreCase compares characters without culture rules, so "MAC" matches "mac".
			return string.Equals (platform, other.platform, StringComparison.OrdinalIgnoreCase);
		}
		
		public override bool Equals (object obj)
		{
			var platform = obj as ApplePlatform;
			
			// Returns false for null or for any other type before the typed overload runs.
			return !ReferenceEquals (platform, null) && Equals (platform);
		}

		public override int GetHashCode ()
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode (platform);
		}
		
		public override string ToString ()
		{
			return platform;
		}
	}
}
