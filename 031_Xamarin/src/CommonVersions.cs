/*
 * Fixed build identity constants, split across partial declarations of ThisAssembly: the top-level
 * version strings are built by compile-time concatenation, while the nested Git class and its
 * BaseVersion and SemVer classes hold branch, commit, tag and version parts as strings. Being
 * const, each value is copied into any assembly that reads it when that assembly is compiled.
 */
namespace Xamarin {
	partial class ThisAssembly {
		public const string SimpleVersion = "1.6.1";
		public const string Version = SimpleVersion + ".462";
		public const string InformationalVersion = Version + "-d15-6+3982ba0d8";
	}
}
namespace Xamarin
{
	partial class ThisAssembly
	{
		/// <summary>
		/// Provides information from the git repository at the time of building.
		/// </summary>
		public partial class Git
		{
			/// <summary>
			/// Indicates if there were uncommitted changes at the time of building.
			/// </summary>
			public const bool IsDirty = false;
			/// <summary>
			/// Same as <see cref="IsDirty"/>, but as a string value.
			/// </summary>
			public const string IsDirtyString = "false";
			/// <summary>
			/// The current branch name at build time.
			/// </summary>
			public const string Branch = "d15-6";
			/// <summary>
			/// The current commit (short hash) at build time.
			/// </summary>
			public const string Commit = "3982ba0d8";
			/// <summary>
			/// The full SHA at build time.
			/// </summary>
			public const string Sha = "3982ba0d8004220e84f17183599e9be48b3b2282";
			/// <summary>
			/// The commit distance since the base tag commit (which is likely the version tag).
			/// </summary>
			public const string Commits = "462";
			/// <summary>
			/// The complete tag for the build.
			/// </summary>
			public const string Tag = "profiler-0.33.2-release-2533-g3982ba0d8";
			/// <summary>
			/// The base tag used for computing the commit distance.
			/// </summary>
			public const string BaseTag = "profiler-0.33.2-release";
			
			/// <summary>
			/// Provides information about the base version, according to the base tag.
			/// </summary>
			public partial class BaseVersion
			{
				/// <summary>
				/// These parts are strings, not numbers, so callers must parse them to compare
				/// versions.
				/// </summary>
				public const string Major = "1";
				public const string Minor = "6";
				public const string Patch = "1";
			}

			/// <summary>
			/// Provides information about the SemVer 2.0 compliant version, based 
			/// on the base tag and the commit distance.
			/// </summary>
			public partial class SemVer
			{
				public const string Major = "1";
				public const string Minor = "6";
				/// <summary>
				/// Differs from both BaseVersion.Patch and Git.Commits, so these three values are
				/// not interchangeable.
				/// </summary>
				public const string Patch = "463";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
