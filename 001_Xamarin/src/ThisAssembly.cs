/*
 * Build metadata held as compile-time string constants, grouped by nesting so callers read paths
 * such as ThisAssembly.Git.Commit or ThisAssembly.Git.SemVer.Major.
 */
namespace Xamarin {
	using System;
	/// <summary>
	/// Internal, so only this assembly sees it; because the members are const, each value is copied
	/// into the code that uses it at compile time rather than read at run time.
	/// </summary>
	internal class ThisAssembly {
		public const string SimpleVersion = "1.5.4";
		public const string Version = "1.5.4.11";
		public const string InformationalVersion = "1.5.4.11-d15-2+cefc048";
		public class Git {
			public const string Branch = "d15-2";
			public const string Commit = "cefc048";
			public const string Sha = "cefc048ad6673ebfe5fd3b5c8e972c9d5f609ce9";
			public const string Commits = "11";
			public const string Tag = "";
			public const string BaseTag = "";
			public class BaseVersion {
				public const string Major = "1";
				public const string Minor = "5";
				public const string Patch = "4";
			}
			public class SemVer {
				public const string Major = "1";
				public const string Minor = "5";
				public const string Patch = "15";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
