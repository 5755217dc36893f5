using System;

namespace Xamarin
{
	/// <summary>
	/// Version information about this assembly and the commit it was built from.
	/// </summary>
	class ThisAssembly
	{
		/// <summary>
		/// Simple version (Major.Minor.Patch)
		/// </summary>
		public const string SimpleVersion = "1.5.3";

		/// <summary>
		/// Full version (SimpleVersion.COMMITS)
		/// </summary>
		public const string Version = "1.5.3.10";

		/// <summary>
		/// InformationalVersion (Version-BRANCH+COMMIT)
		/// </summary>
		public const string InformationalVersion = "1.5.3.10-d15-2+afa1a55";

		/// <summary>
		/// Info about the latest commit
		/// </summary>
		public class Git
		{
			/// <summary>
			/// Current branch the build is based on
			/// </summary>
			public const string Branch = "d15-2";

			/// <summary>
			/// Current commit the build is baseD on
			/// </summary>
			public const string Commit = "afa1a55";

			/// <summary>
			/// Current SHA the build is baseD on
			/// </summary>
			public const string Sha = "afa1a55de8665a3015a7bbbd240c44dc5749c473";

			/// <summary>
			/// Number of commits
			/// </summary>
			public const string Commits = "10";

			/// <summary>
			/// Current commit the release was tagged with (if any).
			/// </summary>
			public const string Tag = "";

			/// <summary>
			/// Base tag to build the version from, minus the "v" prefix (if any).
			/// </summary>
			public const string BaseTag = "";

			/// <summary>
			/// SimpleVersion split into its Major, Minor and Patch parts, each kept as a string.
			/// </summary>
			public class BaseVersion
			{
				public const string Major = "1";
				public const string Minor = "5";
				public const string Patch = "3";
			}

			/// <summary>
			/// Semantic-version parts as string constants. Unlike BaseVersion, it also carries
			/// label fields and a Source value.
			/// </summary>
			public class SemVer
			{
				public const string Major = "1";
				public const string Minor = "5";
				public const string Patch = "13";
				public const string Label = "";
				public const string DashLabel = "";
				public const string Source = "File";
			}
		}
	}
}
