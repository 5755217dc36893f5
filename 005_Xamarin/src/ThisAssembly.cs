/*
 * Holds compile-time constants describing the build: its version strings, the Git branch, commit
 * and tag it came from, and its version split into separate parts.
 */
namespace Xamarin
{
	class ThisAssembly
	{
		public const string SimpleVersion = "1.6.1";

		public const string Version = "1.6.1.483";

		public const string InformationalVersion = "1.6.1.483-d15-6+0390e1d17";

		public class Git
		{
			public const bool IsDirty = false;

			/// <summary>
			/// Gives the IsDirty value as text.
			/// </summary>
			public const string IsDirtyString = "false";

			public const string Branch = "d15-6";

			public const string Commit = "0390e1d17";

			/// <summary>
			/// The full hash that Commit shortens.
			/// </summary>
			public const string Sha = "0390e1d17549db1e161d56fdbbaca07501ed7c3e";

			public const string Commits = "483";

			public const string Tag = "profiler-0.33.2-release-2554-g0390e1d17";

			public const string BaseTag = "profiler-0.33.2-release";

			public class BaseVersion
			{
				public const string Major = "1";

				public const string Minor = "6";

				public const string Patch = "1";
			}

			public class SemVer
			{
				public const string Major = "1";

				public const string Minor = "6";

				public const string Patch = "484";

				public const string Label = "";

				public const string DashLabel = "";

				public const string Source = "File";
			}
		}
	}
}
