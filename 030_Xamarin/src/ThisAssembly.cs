/*
 * Holds constant strings for the product version and its source-control state, nested by Git, base
 * version and semantic version; const values are copied into callers when they compile.
 */
namespace Xamarin {
	class ThisAssembly {
		public const string SimpleVersion = "1.6.0";
		public const string Version = "1.6.0.21";
		public const string InformationalVersion = "1.6.0.21-d15-5+9c2c483e9";

		public class Git {
			public const string Branch = "d15-5";
			public const string Commit = "9c2c483e9";
			public const string Sha = "9c2c483e9017e4d9b8ee84a904277ec7c824d4d0";
			public const string Commits = "21";
			public const string Tag = "";
			public const string BaseTag = "";

			public class BaseVersion {
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "0";
			}

			public class SemVer {
				public const string Major = "1";
				public const string Minor = "6";
				/// <summary>
				/// Patch equals Commits (21), not BaseVersion Patch (0).
				/// </summary>
				public const string Patch = "21";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
