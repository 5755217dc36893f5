/*
 * Holds build facts as compile-time constants in nested classes: top-level version strings, then
 * source-control details under Git, with base and semantic version parts as separate string
 * fields. Nothing is computed at run time, and callers read the constants directly.
 */
using System;

namespace Xamarin {
	internal class ThisAssembly {
		public const string SimpleVersion = "1.6.9";
		/// <summary>
		/// The fourth part of this version matches Git.Commits, 390.
		/// </summary>
		public const string Version = "1.6.9.390";
		public const string InformationalVersion = "1.6.9.390-d16-0-p1+0b449e6a9";

		public ThisAssembly () { }
		public class Git {
			public const bool IsDirty = false;
			/// <summary>
			/// Text form of IsDirty, for callers that need a string.
			/// </summary>
			public const string IsDirtyString = "false";
			public const string Branch = "d16-0-p1";
			public const string Commit = "0b449e6a9";
			public const string Sha = "0b449e6a95e5cd69930c2b4338ebf9aa750ee185";
			public const string Commits = "390";
			public const string Tag = "profiler-1.6.3-400-release-412-g0b449e6a9";
			public const string BaseTag = "profiler-1.6.3-400-release";

			public Git () { }
			public class BaseVersion {
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "9";

				public BaseVersion () { }
			}
			public class SemVer {
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "399";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";

				public SemVer () { }
			}
		}
	}
}
